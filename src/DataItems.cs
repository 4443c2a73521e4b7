/*
 * Saves a data item together with its files. Callers get a files table from MakeFilesTable, add
 * one row per output file through MakeFileRow, write each file to the temp path carried in that
 * row, then call SaveDataItem once. SaveDataItem inserts the item and its file rows in one
 * transaction and moves each file to a store path keyed on its new file id. Afterwards it hands
 * each stored file to the thumbnail helper and recompresses 7z archives. Each row's Filename
 * carries "tempPath@name" until the save, and only the name after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Web;
using System.Drawing.Imaging;
using System.Data.SqlClient;

using Dorranor.Io;
using Dorranor.Data;
using System.Data.OleDb;

using Dorranor.Drawing;

namespace Dorranor.MetSat
{
    public class DataItems
    {
        private IDAL DAL;

        private DAL.CommandInfo Insert_DataItems;
        private DAL.CommandInfo Insert_DataItemFiles;

        private string FileStoreRoot;
        private ThumbNails ThumbNails;

        public DataItems()
        {
            SetUp("@MetSat", Config.Get("MetSat.Store"), "MetSat.Thumbs");
        }

        private void SetUp(String connectionString, String fileStoreRoot, String thumbnailsConfigKey)
        {
            DAL = Data.DAL.Create(connectionString);
            Insert_DataItems = DAL.MakeInserter("DataItems");
            Insert_DataItemFiles = DAL.MakeInserter("DataItemFiles");
            this.FileStoreRoot = fileStoreRoot;
            ThumbNails = new ThumbNails(thumbnailsConfigKey);
        }

        public void SaveDataItem(
            Schema.DataItemFilesDataTable filesTable,
            String satIntDesId,
            String dataProductId,
            DateTime captureTime,
            String dataItemName
            )
        {
            Schema.DataItemsDataTable dataItemsTable = new Schema.DataItemsDataTable();

            Schema.DataItemsRow dataItemsRow = dataItemsTable.NewDataItemsRow();
            dataItemsRow.ImportSourceId = "";
            dataItemsRow.SatIntdesId = satIntDesId;
            dataItemsRow.DataProductId = dataProductId;
            dataItemsRow.CaptureTime = captureTime;
            dataItemsRow.Name = dataItemName;

            // Store files already moved, with the temp path each came from.
            Dictionary<String, String> movedFiles = new Dictionary<String, String>();

            DAL.Begin();
            try
            {
                // The item id returned by this insert is copied to every file row before that row
                // is inserted.
                dataItemsRow.DataItemId = DAL.Insert(Insert_DataItems, dataItemsRow);

                foreach (Schema.DataItemFilesRow filesRow in filesTable.Rows)
                {
                    // Splitting at the first '@' only means a name containing '@' stays whole; the
                    // temp path goes to sourcePath and only the name is stored in the database.
                    String[] parts = ((String)filesRow["Filename"]).Split(new char[] { '@' }, 2);
                    String sourcePath = parts[0];

                    filesRow["Filename"] = parts[1];
                    filesRow.DataItemId = dataItemsRow.DataItemId;
                    filesRow.DataItemFileId = DAL.Insert(Insert_DataItemFiles, filesRow);

                    // The store path is derived from the inserted file id and extension, so a file
                    // can only be moved after its row has been inserted.
                    String targetPath = FileStore.FilePath(filesRow.DataItemFileId, FileStoreRoot, filesRow.StoreExtention, true);

                    // File moves are not undone by a rollback, so the catch moves them back.
                    File.Move(sourcePath, targetPath);
                    movedFiles.Add(targetPath, sourcePath);
                }


                DAL.Commit();
            }
            catch
            {
                DAL.Rollback();
                foreach (KeyValuePair<String, String> movedFile in movedFiles)
                    File.Move(movedFile.Key, movedFile.Value);
                throw;
            }

            //
            // Move transient files
            //
            foreach (Schema.DataItemFilesRow filesRow in filesTable.Rows)
            {
                // This runs only after commit, so a thumbnail or recompression failure throws
                // without undoing the saved item or moving its files back.
                String targetPath = FileStore.FilePath(filesRow.DataItemFileId, FileStoreRoot, filesRow.StoreExtention, false);

                ThumbNails.WebAndFilePath(targetPath, true);

                if (filesRow.StoreExtention == ".7z")
                {
                    Compress.ReCompress(targetPath);
                }
            }
        }


        /// <summary>
        /// The id column is made writable and the item id nullable so rows can be filled in before
        /// either id exists; SaveDataItem later sets both from the inserts.
        /// </summary>
        public Schema.DataItemFilesDataTable MakeFilesTable()
        {
            Schema.DataItemFilesDataTable filesTable = new Schema.DataItemFilesDataTable();

            filesTable.DataItemFileIdColumn.ReadOnly = false;
            filesTable.DataItemIdColumn.AllowDBNull = true;

            return filesTable;
        }

        /// <summary>
        /// Adds a file row with placeholder checksum, size and dimensions, which the image writers
        /// overwrite after saving. The extension of name selects both the format (image/png or
        /// application/octet-stream) and the store extension. name is cut down to its file name
        /// part, and a temp name under the store root is made with the same extension.
        /// </summary>
        public Schema.DataItemFilesRow MakeFileRow(Schema.DataItemFilesDataTable filesTable, String dataItemFileTypeId, String name, String channel)
        {
            Schema.DataItemFilesRow filesRow = filesTable.NewDataItemFilesRow();

            name = Path.GetFileName(name);
            String ext = Path.GetExtension(name);

            String format = "application/octet-stream";
            if (ext == ".png") format = "image/png";

            String tempPath = FileStore.TempName(FileStoreRoot, ext);

            filesRow.DataItemFileTypeId = dataItemFileTypeId;
            filesRow.Filename = tempPath + "@" + name;
            filesRow.CheckSum = "";
            filesRow.Size = 0;
            filesRow.Width = 0;
            filesRow.Height = 0;
            filesRow.Pixels = 0;
            filesRow.Channel = channel;
            filesRow.Format = format;
            filesRow.StoreExtention = ext;

            filesTable.Rows.Add(filesRow);

            return filesRow;
        }
    }
}
