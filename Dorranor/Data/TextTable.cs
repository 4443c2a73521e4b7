using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Dorranor.Data
{
    public static class TextTable
    {
        /// <summary>
        /// A table from tab-separated lines (a run of tabs is one separator): line 1 the column
        /// names, line 2 their types (String, Int32, Double, ...; a trailing '*' puts the column
        /// in the primary key), then one line a row.
        /// </summary>
        public static DataTable ReadText(params string[] lines)
        {
            DataTable table = new DataTable();

            string[] names = Text.Split(lines[0], '\t', true, true);
            string[] types = Text.Split(lines[1], '\t', true, true);

            List<DataColumn> key = new List<DataColumn>();
            for (int i = 0; i < names.Length; i++)
            {
                string typeName = types[i].TrimEnd('*');
                DataColumn column = table.Columns.Add(names[i], Type.GetType("System." + typeName, true));
                if (types[i].EndsWith("*"))
                    key.Add(column);
            }

            if (key.Count > 0)
                table.PrimaryKey = key.ToArray();

            for (int l = 2; l < lines.Length; l++)
            {
                string[] parts = Text.Split(lines[l], '\t', true, true);
                object[] values = new object[table.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                    values[i] = Convert.ChangeType(parts[i], table.Columns[i].DataType, CultureInfo.InvariantCulture);
                table.Rows.Add(values);
            }

            return table;
        }
    }
}
