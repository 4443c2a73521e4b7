/*
 * Runs SQL against one SQLite database through a single connection that Connection opens at first
 * use and then keeps. Every command is built by Command, which binds the values to the @names of
 * the SQL and joins the transaction that Begin opened, until Commit or Rollback clears it. Fill
 * and Select read rows and ExecuteNonQuery writes. MakeInserter builds an insert from the table's
 * schema, and Insert runs that insert once for each row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Dorranor.Data
{
    /// <summary>
    /// IDAL on SQLite, through Mono.Data.Sqlite, on one connection opened at first use.
    /// </summary>
    public class DAL : IDAL
    {
        public class CommandInfo
        {
            public string Sql;
            public string[] Columns;
        }

        private readonly string _ConnectionString;
        private SqliteConnection _Connection;
        private SqliteTransaction _Transaction;

        /// <summary>
        /// A name that starts with '@' is the setting that holds the connection string; any other
        /// string is the connection string itself.
        /// </summary>
        public static IDAL Create(string connectionString)
        {
            // A leading '@' names a setting, so "@Main" reads the setting Main.
            if (connectionString.StartsWith("@"))
                connectionString = Config.Get(connectionString.Substring(1));

            return new DAL(connectionString);
        }

        private DAL(string connectionString)
        {
            _ConnectionString = connectionString;
        }

        private SqliteConnection Connection()
        {
            if (_Connection == null)
            {
                _Connection = new SqliteConnection(_ConnectionString);
                _Connection.Open();
            }

            return _Connection;
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            // _Transaction is null outside Begin and Commit or Rollback, so the command then runs
            // on its own.
            SqliteCommand command = new SqliteCommand(sql, Connection(), _Transaction);

            List<string> names = new List<string>();
            // Each distinct @name counts once, at its first place: "a = @a OR b = @a AND c = @c"
            // gives @a and @c, and so takes two values.
            foreach (Match match in Regex.Matches(sql, @"@\w+"))
            {
                if (!names.Contains(match.Value))
                    names.Add(match.Value);
            }

            if (values.Length != names.Count)
                throw new ArgumentException("DAL; " + names.Count + " parameters in the SQL, " + values.Length + " values given: " + sql);

            // A null value binds as DBNull, which SQLite stores as NULL.
            for (int i = 0; i < names.Count; i++)
                command.Parameters.AddWithValue(names[i], values[i] ?? DBNull.Value);

            return command;
        }

        public void Fill(DataTable table, string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
            {
                adapter.Fill(table);
            }
        }

        public DataTable Select(string sql, params object[] values)
        {
            DataTable table = new DataTable();
            Fill(table, sql, values);
            return table;
        }

        public int ExecuteNonQuery(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public void Begin()
        {
            _Transaction = Connection().BeginTransaction();
        }

        public void Commit()
        {
            _Transaction.Commit();
            _Transaction = null;
        }

        public void Rollback()
        {
            // With no open transaction this only clears the field.
            if (_Transaction != null)
                _Transaction.Rollback();
            _Transaction = null;
        }

        public CommandInfo MakeInserter(string tableName)
        {
            List<string> columns = new List<string>();

            // table_info gives one row for each column, with its name, declared type and pk, which
            // is its place in the primary key counted from 1, or 0 outside it.
            foreach (DataRow column in Select("PRAGMA table_info(" + tableName + ")").Rows)
            {
                // A column at pk 1 that is declared INTEGER, in any case, is left out so that
                // SQLite gives it the row id.
                bool rowId = Convert.ToInt64(column["pk"]) == 1 && ((string)column["type"]).ToUpperInvariant() == "INTEGER";
                if (!rowId)
                    columns.Add((string)column["name"]);
            }

            CommandInfo commandInfo = new CommandInfo();
            commandInfo.Columns = columns.ToArray();
            // For id INTEGER PRIMARY KEY, name TEXT this gives "INSERT INTO t (name) VALUES
            // (@name); SELECT last_insert_rowid();", and the SELECT is what Insert's ExecuteScalar
            // returns.
            commandInfo.Sql = "INSERT INTO " + tableName + " (" + string.Join(", ", columns) + ") VALUES (@" + string.Join(", @", columns) + "); SELECT last_insert_rowid();";
            return commandInfo;
        }

        public long Insert(CommandInfo commandInfo, DataRow row)
        {
            object[] values = new object[commandInfo.Columns.Length];
            // A column that the row's table lacks is inserted as NULL.
            for (int i = 0; i < values.Length; i++)
                values[i] = row.Table.Columns.Contains(commandInfo.Columns[i]) ? row[commandInfo.Columns[i]] : DBNull.Value;

            using (SqliteCommand command = Command(commandInfo.Sql, values))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }
    }
}
