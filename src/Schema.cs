using System;
using System.Data;

namespace Dorranor.MetSat
{
    /// <summary>
    /// The typed DataSet of the MetSat archive: DataProducts, DataItems and DataItemFiles, with the
    /// columns of Schema.sql. Ids are negative until the database gives them.
    /// </summary>
    public class Schema : DataSet
    {
        public Schema()
        {
            // Tables[0], [1] and [2] follow this order.
            Tables.Add(new DataProductsDataTable());
            Tables.Add(new DataItemsDataTable());
            Tables.Add(new DataItemFilesDataTable());
        }

        private static DataColumn Key(DataTable table, string name)
        {
            DataColumn column = table.Columns.Add(name, typeof(Int64));
            column.AutoIncrement = true;
            // New rows get -1, -2, -3 and so on, so negative ids mark rows the database has not
            // yet numbered.
            column.AutoIncrementSeed = -1;
            column.AutoIncrementStep = -1;
            // This stays read-only for DataItemFiles. DataItems turns it off again so that ids can
            // be written.
            column.ReadOnly = true;
            // A primary key makes the column unique and not null.
            table.PrimaryKey = new DataColumn[] { column };
            return column;
        }

        public class DataProductsDataTable : DataTable
        {
            public DataProductsDataTable() : base("DataProducts")
            {
                // This key is a string given by the caller and is never generated.
                PrimaryKey = new DataColumn[] { Columns.Add("DataProductId", typeof(String)) };
                Columns.Add("Name", typeof(String));
                Columns.Add("Match", typeof(String));
            }

            /// <summary>
            /// Together with NewRowFromBuilder, this makes NewRow and Rows give typed rows. The
            /// casts in the NewXRow methods rely on it.
            /// </summary>
            protected override Type GetRowType() { return typeof(DataProductsRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new DataProductsRow(builder); }
        }

        public class DataProductsRow : DataRow
        {
            internal DataProductsRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Each typed getter casts directly, so reading a DBNull column throws
            /// InvalidCastException.
            /// </summary>
            public String DataProductId { get { return (String)this["DataProductId"]; } set { this["DataProductId"] = value; } }
            public String Name { get { return (String)this["Name"]; } set { this["Name"] = value; } }
            public String Match { get { return (String)this["Match"]; } set { this["Match"] = value; } }
        }

        public class DataItemsDataTable : DataTable
        {
            public DataItemsDataTable() : base("DataItems")
            {
                DataItemIdColumn = Key(this, "DataItemId");
                DataItemIdColumn.ReadOnly = false;
                Columns.Add("ImportSourceId", typeof(String));
                Columns.Add("SatIntdesId", typeof(String));
                Columns.Add("DataProductId", typeof(String));
                Columns.Add("CaptureTime", typeof(DateTime));
                Columns.Add("Name", typeof(String));
            }

            public DataColumn DataItemIdColumn { get; private set; }

            /// <summary>
            /// This gives a detached row; add it with Rows.Add.
            /// </summary>
            public DataItemsRow NewDataItemsRow() { return (DataItemsRow)NewRow(); }

            protected override Type GetRowType() { return typeof(DataItemsRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new DataItemsRow(builder); }
        }

        public class DataItemsRow : DataRow
        {
            internal DataItemsRow(DataRowBuilder builder) : base(builder) { }

            public Int64 DataItemId { get { return (Int64)this["DataItemId"]; } set { this["DataItemId"] = value; } }
            public String ImportSourceId { get { return (String)this["ImportSourceId"]; } set { this["ImportSourceId"] = value; } }
            public String SatIntdesId { get { return (String)this["SatIntdesId"]; } set { this["SatIntdesId"] = value; } }
            public String DataProductId { get { return (String)this["DataProductId"]; } set { this["DataProductId"] = value; } }
            public DateTime CaptureTime { get { return (DateTime)this["CaptureTime"]; } set { this["CaptureTime"] = value; } }
            public String Name { get { return (String)this["Name"]; } set { this["Name"] = value; } }
        }

        public class DataItemFilesDataTable : DataTable
        {
            public DataItemFilesDataTable() : base("DataItemFiles")
            {
                DataItemFileIdColumn = Key(this, "DataItemFileId");
                DataItemIdColumn = Columns.Add("DataItemId", typeof(Int64));
                // Every file row must name an item, though no DataRelation to DataItems is set up
                // here.
                DataItemIdColumn.AllowDBNull = false;
                Columns.Add("DataItemFileTypeId", typeof(String));
                Columns.Add("Filename", typeof(String));
                Columns.Add("CheckSum", typeof(String));
                // The column is Int32, so it holds at most 2147483647.
                Columns.Add("Size", typeof(Int32));
                Columns.Add("Width", typeof(Int32));
                Columns.Add("Height", typeof(Int32));
                Columns.Add("Pixels", typeof(Int32));
                Columns.Add("Channel", typeof(String));
                Columns.Add("Format", typeof(String));
                Columns.Add("StoreExtention", typeof(String));
            }

            public DataColumn DataItemFileIdColumn { get; private set; }
            public DataColumn DataItemIdColumn { get; private set; }

            public DataItemFilesRow NewDataItemFilesRow() { return (DataItemFilesRow)NewRow(); }

            protected override Type GetRowType() { return typeof(DataItemFilesRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new DataItemFilesRow(builder); }
        }

        public class DataItemFilesRow : DataRow
        {
            internal DataItemFilesRow(DataRowBuilder builder) : base(builder) { }

            public Int64 DataItemFileId { get { return (Int64)this["DataItemFileId"]; } set { this["DataItemFileId"] = value; } }
            public Int64 DataItemId { get { return (Int64)this["DataItemId"]; } set { this["DataItemId"] = value; } }
            public String DataItemFileTypeId { get { return (String)this["DataItemFileTypeId"]; } set { this["DataItemFileTypeId"] = value; } }
            public String Filename { get { return (String)this["Filename"]; } set { this["Filename"] = value; } }
            public String CheckSum { get { return (String)this["CheckSum"]; } set { this["CheckSum"] = value; } }
            public Int32 Size { get { return (Int32)this["Size"]; } set { this["Size"] = value; } }
            public Int32 Width { get { return (Int32)this["Width"]; } set { this["Width"] = value; } }
            public Int32 Height { get { return (Int32)this["Height"]; } set { this["Height"] = value; } }
            public Int32 Pixels { get { return (Int32)this["Pixels"]; } set { this["Pixels"] = value; } }
            public String Channel { get { return (String)this["Channel"]; } set { this["Channel"] = value; } }
            public String Format { get { return (String)this["Format"]; } set { this["Format"] = value; } }
            public String StoreExtention { get { return (String)this["StoreExtention"]; } set { this["StoreExtention"] = value; } }
        }
    }
}
