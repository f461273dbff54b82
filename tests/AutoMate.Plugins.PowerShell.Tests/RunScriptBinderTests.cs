/*
 * Checks ParseUserAndDomain on the backslash form, the at form and a bare name. The bare name must
 * return false and leave both outputs null.
 */
using System;
using AutoMate.Plugins.PowerShell.Binders.PowerShell;
using Xunit;

namespace AutoMate.Plugins.PowerShell.Tests
{
    public class RunScriptBinderTests
    {
        [Theory]
        [InlineData("DOMAIN\\user", true, "user", "DOMAIN")]
        [InlineData("user@domain", true, "user", "domain")]
        [InlineData("user", false, null, null)]
        public void ParseUserAndDomainSplitsBothForms(String value, bool parsed, String username, String domain)
        {
            String actualUsername;
            String actualDomain;
            Assert.Equal(parsed, new RunScriptBinder().ParseUserAndDomain(value, out actualUsername, out actualDomain));
            Assert.Equal(username, actualUsername);
            Assert.Equal(domain, actualDomain);
        }
    }
}
