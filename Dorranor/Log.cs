using System;
using System.Collections;
using System.Data;

namespace Dorranor
{
    /// <summary>
    /// Writes messages to standard output. Tables, views, rows and arrays attached to a message are
    /// written row by row below it.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Info, Report, Warning and Finish differ only in the level word written on the line.
        /// </summary>
        public static void Info(string message, object[] attachments = null)
        {
            Write("Info", message, attachments);
        }

        public static void Report(string message, object[] attachments = null)
        {
            Write("Report", message, attachments);
        }

        public static void Warning(string message, object[] attachments = null)
        {
            Write("Warning", message, attachments);
        }

        public static void Finish(string message, object[] attachments = null)
        {
            Write("Finish", message, attachments);
        }

        public static void Error(string message, Exception exception)
        {
            // An exception reaches the plain branch of WriteObject and is written with its
            // ToString, so the stack trace follows the message.
            Write("Error", message, new object[] { exception });
        }

        private static void Write(string level, string message, object[] attachments)
        {
            // Fields are tab-separated so the log can be split by column. The time is local.
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + level + "\t" + message);

            if (attachments != null)
            {
                foreach (object attachment in attachments)
                    WriteObject(attachment);
            }
        }

        private static void WriteObject(object value)
        {
            // DataView must be tested before IEnumerable, or each of its rows would be written
            // only as its type name.
            if (value is DataTable)
            {
                DataTable table = (DataTable)value;
                WriteColumns(table);
                foreach (DataRow row in table.Rows)
                    Console.WriteLine(string.Join("\t", row.ItemArray));
            }
            else if (value is DataView)
            {
                DataView view = (DataView)value;
                // The header comes from the underlying table, but only the rows the view filters
                // and sorts are written.
                WriteColumns(view.Table);
                foreach (DataRowView row in view)
                    Console.WriteLine(string.Join("\t", row.Row.ItemArray));
            }
            else if (value is DataRow)
            {
                Console.WriteLine(string.Join("\t", ((DataRow)value).ItemArray));
            }
            else if (value is IEnumerable && !(value is string))
            {
                // Nested collections are written item by item. A null item gives an empty line.
                foreach (object item in (IEnumerable)value)
                    WriteObject(item);
            }
            else
            {
                Console.WriteLine(value);
            }
        }

        private static void WriteColumns(DataTable table)
        {
            string[] names = new string[table.Columns.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = table.Columns[i].ColumnName;

            Console.WriteLine(string.Join("\t", names));
        }
    }
}
