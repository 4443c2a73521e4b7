/*
 * Reads the data-product list and, for one product and time window, the matching data items and
 * their files from the "@MetSat" data source, returning them as typed tables. Products fills a
 * single table in two passes so that starred names come first. Query fills two tables in one
 * DataSet and then adds three string columns of web links to each file row. It builds those links
 * from the store directory and thumbnail helper held in the static fields at the end of the class.
 */
using System;
using System.Data;
using System.IO;

using Dorranor;
using Dorranor.Data;
using Dorranor.Drawing;

namespace Dorranor.MetSat
{
    public class View
    {
        public static Schema.DataProductsDataTable Products()
        {
            Schema.DataProductsDataTable productsTable = new Schema.DataProductsDataTable();
            IDAL dal = DAL.Create("@MetSat");

            // The two WHERE clauses pick disjoint rows: names ending in '*' first, then all
            // others. Filling the same table in this order lists starred products ahead of the
            // rest, each group sorted by name.
            dal.Fill(productsTable, "select * from DataProducts WHERE (Name LIKE '%*') ORDER BY Name");
            dal.Fill(productsTable, "select * from DataProducts WHERE (Name NOT LIKE '%*') ORDER BY Name");

            return productsTable;
        }

        /// <summary>
        /// The window is half-open: startDate is included and beforeEndDate is excluded. Both
        /// queries take the same three values in the same order, so every file row belongs to an
        /// item row in the first table.
        /// </summary>
        public static DataSet Query(string dataProductId, DateTime startDate, DateTime beforeEndDate)
        {
            DataSet dataSet = new DataSet();

            Schema.DataItemsDataTable dataItemsTable = new Schema.DataItemsDataTable();
            dataSet.Tables.Add(dataItemsTable);

            Schema.DataItemFilesDataTable dataItemFileTable = new Schema.DataItemFilesDataTable();
            dataSet.Tables.Add(dataItemFileTable);

            string sqlSelectItms = "SELECT * FROM DataItems WHERE ((DataProductId = @DataProductId) AND (CaptureTime >= @StartDate) AND (CaptureTime < @BeforeEndDate)) ORDER BY CaptureTime, DataProductId";
            _Database.Fill(dataItemsTable, sqlSelectItms, dataProductId, startDate, beforeEndDate);

            string sqlSelectItemFiles = "SELECT DataItemFiles.* FROM DataItems INNER JOIN DataItemFiles ON DataItems.DataItemId = DataItemFiles.DataItemId WHERE ((DataProductId = @DataProductId) AND (CaptureTime >= @StartDate) AND (CaptureTime < @BeforeEndDate)) ORDER BY DataItemFiles.DataItemId, DataItemFiles.DataItemFileId";
            _Database.Fill(dataItemFileTable, sqlSelectItemFiles, dataProductId, startDate, beforeEndDate);

            // These columns are added after both fills, so they hold nothing from the database and
            // are set only by the loop below.
            dataItemFileTable.Columns.Add("File", typeof(string));
            dataItemFileTable.Columns.Add("Thumb", typeof(string));
            dataItemFileTable.Columns.Add("FileDirect", typeof(string));

            foreach (Schema.DataItemFilesRow row in dataItemFileTable.Rows)
            {
                string filePath = Dorranor.Io.FileStore.FilePath(row.DataItemFileId, _StoreDirectory, row.StoreExtention, false);
                // Every value is URL-encoded so that backslashes, spaces or ampersands in a path,
                // MIME type or name cannot break the query string. "File" adds the download
                // filename to the link; "FileDirect" is the same link without it.
                string fileLink = "Generic.aspx?FILE=" + System.Web.HttpUtility.UrlEncode(filePath) + "&MIME=" + System.Web.HttpUtility.UrlEncode(row.Format);
                string fileLinkWithFilename = fileLink + "&FILENAME=" + System.Web.HttpUtility.UrlEncode(row.Filename);
                // Only the first element of the array returned by WebAndFilePath is kept, as the
                // thumbnail value.
                string thumb = _ThumbNails.WebAndFilePath(filePath, false)[0];
                row["File"] = fileLinkWithFilename;
                row["Thumb"] = thumb;
                row["FileDirect"] = fileLink;
            }

            return dataSet;
        }

        /// <summary>
        /// Shared by every call to Query and set once by static initializers.
        /// </summary>
        public static IDAL _Database = DAL.Create("@MetSat");
        public static string _StoreDirectory = Config.Get("MetSat.Store");
        public static ThumbNails _ThumbNails = new ThumbNails("MetSat.Thumbs");
    }
}
