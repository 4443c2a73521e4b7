/*
 * Drives processing of the MetSat ready directory and store. ProcessReadyDirectory hands each
 * product subfolder to its handler by folder name; handlers such as AVHRR.Run call
 * LoadFilenameInfo to split file names into fields. ClearStore removes data items older than a
 * number of days, deleting their stored and cached files before their database rows. The static
 * constructor reads the ready and store paths and creates the @MetSat database access once for all
 * these methods.
 */
using System;
using System.IO;
using System.Data;
using System.Web;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Data.SqlClient;

using Dorranor.Drawing;
using Dorranor.Io;
using Dorranor.Data;


namespace Dorranor.MetSat
{
    public class Process
    {

        public static String _ReadyDirectory;
        public static String _StoreDirectory;
        public static IDAL _Database;

        static Process()
        {
            _ReadyDirectory = Config.Get("MetSat.Ready");
            _StoreDirectory = Config.Get("MetSat.Store");
            _Database = Data.DAL.Create("@MetSat");
        }

        public static void ProcessReadyDirectory()
        {
            // Each entry maps a folder name to the three strings Reflections.Invoke takes to find
            // the handler, and every handler is called with the folder path. All SEVIRI and
            // cloud-mask folders go to XRIT.Run, and the EARS-AVHRR folder goes to AVHRR.Run.
            Dictionary<String, String[]> roster = new Dictionary<string, string[]>();

            //
            // Product Roster
            //

            roster.Add("EO_EUM_DAT_MSG_LRSEVIRI", new string[] { "Dorranor.MetSat", "Dorranor.MetSat.XRIT", "Run" });

            // High Resolution Level 1 Earth Imagery
            roster.Add("EO_EUM_DAT_MSG_HRSEVIRI", new string[] { "Dorranor.MetSat", "Dorranor.MetSat.XRIT", "Run" });
            roster.Add("EO_EUM_DAT_MSG_HRSEVIRI-IODC", new string[] { "Dorranor.MetSat", "Dorranor.MetSat.XRIT", "Run" });

            // EARS-AVHRR
            roster.Add("EO_EUM_DAT_MULT_EARS-AVHRR", new string[] { "Dorranor.MetSat", "Dorranor.MetSat.AVHRR", "Run" });

            // Cloud Mask High Resolution, Level 1 Earth Imagery
            roster.Add("EO_EUM_DAT_MSG_CLM", new string[] { "Dorranor.MetSat", "Dorranor.MetSat.XRIT", "Run" });
            roster.Add("EO_EUM_DAT_MSG_CLM-IODC", new string[] { "Dorranor.MetSat", "Dorranor.MetSat.XRIT", "Run" });

            List<String> unknownNames = new List<string>();

            foreach (String directory in Directory.GetDirectories(_ReadyDirectory))
            {
                String name = Path.GetFileName(directory);

                if (roster.ContainsKey(name))
                {
                    String[] target = roster[name];

                    try
                    {
                        // A failing handler stops the scan: later folders are not processed, and
                        // the error is rethrown with the folder path in its message.
                        Reflections.Invoke(target[0], target[1], target[2], new Object[] { directory }, null);
                    }
                    catch (Exception exception)
                    {
                        throw new ApplicationException("MetSat.Process; Error in product Directory:\t" + directory + ", " + exception.Message, exception);
                    }
                }
                else
                {
                    unknownNames.Add(name);
                }
            }

            // Unknown folders are reported once, after the scan, and are left in place.
            if (unknownNames.Count > 0)
            {
                Log.Warning("MetSat.Process; Unknown product directories:\t", new Object[] { unknownNames.ToArray() });
            }
        }


        /// <summary>
        /// Builds one row per file with its full path as primary key, its last write time, its
        /// length and one trimmed string column per layout entry cut from the base name. A
        /// duplicate path throws on Rows.Add because of the key. With the AVHRR layouts, for
        /// example, Lev takes the 3 characters starting at index 29.
        /// </summary>
        public static DataTable LoadFilenameInfo(String[] columnLayouts, String[] filenames)
        {
            DataTable table = new DataTable();

            table.Columns.Add("Filename", typeof(String));
            table.PrimaryKey = new DataColumn[] { table.Columns["Filename"] };

            table.Columns.Add("LastWriteTime", typeof(DateTime));
            table.Columns.Add("Length", typeof(Int64));

            List<String[]> columns = new List<string[]>();

            foreach (String columnLayout in columnLayouts)
            {
                String[] parts = Text.Split(columnLayout, '\t', true, false);

                if (parts.Length != 3) throw new ApplicationException("Bad column Layout Line.");

                columns.Add(parts);

                table.Columns.Add(parts[0], typeof(String));
            }

            foreach (String filename in filenames)
            {
                DataRow row = table.NewRow();

                row["Filename"] = filename;
                row["LastWriteTime"] = File.GetLastWriteTime(filename);
                row["Length"] = Files.FileLength(filename);

                String baseName = Path.GetFileName(filename);

                foreach (String[] column in columns)
                {
                    String name = column[0];

                    int start = int.Parse(column[1]);
                    int length = int.Parse(column[2]);

                    // A length of 0 takes everything from start to the end of the name; a start or
                    // length beyond the name makes Substring throw.
                    if (length == 0)
                    {
                        row[name] = baseName.Substring(start).Trim();
                    }
                    else
                    {
                        row[name] = baseName.Substring(start, length).Trim();
                    }
                }

                table.Rows.Add(row);
            }

            return table;
        }


        /// <summary>
        /// Deletes every data item captured before local midnight today minus days; for example,
        /// days = 7 removes items before midnight seven days back, whatever the current hour. Files
        /// go first, from the store and the thumbnail cache, with their bytes totalled for the log.
        /// The file rows and item rows are then deleted in one transaction.
        /// </summary>
        public static void ClearStore(Int32 days)
        {
            ThumbNails thumbNails = new ThumbNails("MetSat.Thumbs");

            DateTime date = DateTime.Now.Date;

            DateTime captureTime = date.AddDays(-days);

            DataTable dataItemsTable = _Database.Select("SELECT DataItemId FROM DataItems WHERE (CaptureTime < @CaptureTime)", captureTime);

            if (dataItemsTable.Rows.Count == 0)
            {
                Log.Report("MetSat.Process; Clear, Nothing to clear.");
                return;
            }

            List<Int64> ids = new List<long>();

            foreach (DataRow row in dataItemsTable.Rows)
            {
                ids.Add((Int64)row["DataItemId"]);
            }

            // Sorting gives the lowest and highest id for a single range query over DataItemFiles.
            ids.Sort();

            Int64 minDataItemId = ids[0];
            Int64 maxDataItemId = ids[ids.Count - 1];

            DataTable dataItemFilesTable = _Database.Select(
                "SELECT DataItemFileId, DataItemId, StoreExtention FROM DataItemFiles WHERE (DataItemId >= @Min) AND (DataItemId <= @Max)", minDataItemId, maxDataItemId
                );

            Int64 deleteBytesStore = 0;
            Int64 deleteBytesCache = 0;

            foreach (DataRow row in dataItemFilesTable.Rows)
            {
                // The id range may include newer items that fall between the old ids, so only rows
                // whose item is in the list are touched.
                if (ids.Contains((Int64)row["DataItemId"]))
                {
                    Int64 id = (Int64)row["DataItemFileId"];
                    String extention = (String)row["StoreExtention"];

                    String path = FileStore.FilePath(id, _StoreDirectory, extention, false);
                    // The second element is the cached file's path; it may be null, in which case
                    // only the stored file is deleted.
                    String webPath = thumbNails.WebAndFilePath(path, false)[1];

                    // Files already gone are skipped and not counted in the totals.
                    if (File.Exists(path)) { deleteBytesStore += Files.FileLength(path); File.Delete(path); }
                    if (webPath != null)
                    {
                        if (File.Exists(webPath)) { deleteBytesCache += Files.FileLength(webPath); File.Delete(webPath); }
                    }
                }
            }

            _Database.Begin();
            try
            {
                foreach (long id in ids)
                {
                    // For each id, the file rows are deleted before their item row.
                    _Database.ExecuteNonQuery("DELETE FROM DataItemFiles WHERE DataItemId = " + id.ToString());
                    _Database.ExecuteNonQuery("DELETE FROM DataItems WHERE DataItemId = " + id.ToString());
                }

                _Database.Commit();
            }
            catch
            {
                _Database.Rollback();
                throw;
            }

            Log.Report("MetSat.Process; Clear " + Text.DataSize(deleteBytesStore) + ", " + Text.DataSize(deleteBytesCache), new Object[] { dataItemsTable });
        }
    }
}
