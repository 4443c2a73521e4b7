using System;
using System.Data;

namespace Dorranor.Data
{
    /// <summary>
    /// Data access on one database. Values bind to the @names of the SQL in the order the names
    /// first appear.
    /// </summary>
    public interface IDAL
    {
        void Fill(DataTable table, string sql, params object[] values);

        DataTable Select(string sql, params object[] values);

        int ExecuteNonQuery(string sql, params object[] values);

        void Begin();

        void Commit();

        void Rollback();

        /// <summary>
        /// An insert of a row into the named table, leaving out its INTEGER PRIMARY KEY.
        /// </summary>
        DAL.CommandInfo MakeInserter(string tableName);

        /// <summary>
        /// Inserts the row's values for the inserter's columns; returns the new row's id.
        /// </summary>
        long Insert(DAL.CommandInfo commandInfo, DataRow row);
    }
}
