// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;
using System.Collections.Generic;

namespace AutoMate.Plugins.Types
{
    /// <summary>
    /// A table of strings that a step hands to the workflow.
    /// </summary>
    public class DataSet
    {
        public DataSet(String[] columns)
        {
            Columns = columns;
        }

        public String[] Columns { get; }

        public IList<String[]> Rows { get; } = new List<String[]>();

        public void AddRow(String[] row)
        {
            Rows.Add(row);
        }
    }
}
