/*
 * Turns a directory of AVHRR instrument files into stored data items. Run reads each file name
 * into satellite, date and time fields. It then splits each satellite's files into passes wherever
 * consecutive sensing times are three or more minutes apart, and holds back the newest pass of
 * each satellite. LoadGroup handles one pass at a time: Load, LoadFile, ProcessFrame and ReadShort
 * unpack fixed-size frames into five 8-bit channel buffers, which OutputChannels and OutputColour
 * render as PNGs alongside two 7z archives of the source. DataItems collects all of these as file
 * rows and saves them together, and the source files are deleted only once that save returns.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Drawing;
using System.Web;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Data.SqlClient;

using Dorranor.Drawing;
using Dorranor.Io;
using Dorranor.Data;

namespace Dorranor.MetSat
{
    public class AVHRR
    {
        /// <summary>
        /// Each entry gives a column name, then the start index and length of the part of a file's
        /// base name that fills that column, separated by tabs. Process.LoadFilenameInfo rejects an
        /// entry that does not split into exactly three parts. For example, SensDat takes the 8
        /// characters from index 6, which Run later joins with the 6-character SensTim to parse as
        /// yyyyMMddHHmmss.
        /// </summary>
        static string[] ColumnLayouts = new string[]
        {
            "InId\t\t0\t\t5",   // white space may be in this
            "SensDat\t6\t\t8",
            "SensTim\t15\t\t6",
            "SatId\t\t22\t\t6",
            "Lev\t\t29\t\t3",
        };

        /// <summary>
        /// Reads the AVHRR subfolder of the configured MetSat.Ready directory.
        /// </summary>
        public static void Run()
        {
            Run(Config.Get("MetSat.Ready") + @"\AVHRR");
        }

        public static void Run(string directory)
        {
            // A gap of this many minutes or more between consecutive files of one satellite starts
            // a new pass.
            int GapBetweenGroupsMinutes = 3;

            // The upper-cased folder name becomes the data product id of every data item saved
            // from this run.
            String productName = Path.GetFileName(directory).ToUpper();
            String[] filenames = Directory.GetFiles(directory);
            // Returns one row per file, keyed on the full path, with the ColumnLayouts fields cut
            // from the file name; a name too short for a layout makes Substring throw in that
            // call.
            DataTable filenameTable = Process.LoadFilenameInfo(ColumnLayouts, filenames);

            filenameTable.Columns.Add("SatIntDesId", typeof(String));
            filenameTable.Columns.Add("SensingTime", typeof(DateTime));
            filenameTable.Columns.Add("Group", typeof(String));

            //
            // Determine SatIntDesId and SensingTime
            //
            List<String> SatIntDesIdList = new List<string>();

            foreach (DataRow row in filenameTable.Rows)
            {
                // The satellite comes from the file name, so each satellite's passes group apart.
                string SatIntDesId = (String)row["SatId"];

                row["SatIntDesId"] = SatIntDesId;

                if (SatIntDesIdList.Contains(SatIntDesId) == false)
                {
                    SatIntDesIdList.Add(SatIntDesId);
                }

                // Date and time are joined and parsed exactly, so a name whose fields do not fit
                // yyyyMMddHHmmss throws and stops the whole run before any group is processed.
                row["SensingTime"] = DateTime.ParseExact(
                    (String)row["SensDat"] + (String)row["SensTim"],
                    "yyyyMMddHHmmss",
                    null
                    );
            }

            // This sort only fixes the order in which satellites are visited; groupNames is sorted
            // again after all satellites are named.
            SatIntDesIdList.Sort();

            //
            // Create group names, iterate in SatId SensingTime
            //
            List<String> groupNames = new List<string>();

            // index, prev and groupName restart for each satellite, so every satellite's passes
            // are numbered from 0000.
            foreach (String SatIntDesId in SatIntDesIdList)
            {
                Int32 index = 0;
                DateTime prev = DateTime.MinValue;
                String groupName = null;

                // Rows come back ordered by sensing time, which the gap test below relies on.
                foreach (DataRow row in filenameTable.Select("SatIntDesId = '" + SatIntDesId + "'", "SensingTime"))
                {
                    DateTime sensingTime = (DateTime)row["SensingTime"];

                    // The first file of a satellite has no predecessor, so it always joins group
                    // 0000.
                    if (prev != DateTime.MinValue)
                    {
                        double diffMin = (sensingTime - prev).TotalMinutes;
                        // Trace: files at 0, 1 and 5 minutes give gaps of 1 and 4, so they land in
                        // groups 0000, 0000 and 0001.
                        if (diffMin >= GapBetweenGroupsMinutes)
                        {
                            index++;
                        }
                        // A gap above one minute but below the threshold keeps the files in the
                        // same group and only logs a warning; gaps of one minute or less pass
                        // silently.
                        if (diffMin > 1 && diffMin < GapBetweenGroupsMinutes)
                        {
                            Log.Warning("AVHRR; Gap between file sensing times looks large, min:" + diffMin.ToString());
                        }
                    }

                    // For example, the third group of noaa19 is "noaa19-0002".
                    groupName = SatIntDesId + "-" + index.ToString("0000");

                    row["Group"] = groupName;

                    prev = sensingTime;

                    // Each name is added once, on its first file, so the list holds this
                    // satellite's names in increasing index order.
                    if (groupNames.Contains(groupName) == false)
                    {
                        groupNames.Add(groupName);
                    }
                }


                // Remove last continuation group, assume its just the end of a broken scan 
                if (groupName != null)
                {
                    // The newest pass of this satellite is dropped: its rows lose their group and
                    // are never loaded. LoadGroup therefore does not delete their files, and a
                    // later run, with more files present, sees them again.
                    foreach (DataRow row in filenameTable.Select("Group = '" + groupName + "'", "SensingTime"))
                    {
                        row["Group"] = null;
                    }

                    // The last name added is the one just cleared, because names are appended in
                    // index order within this satellite.
                    groupNames.RemoveAt(groupNames.Count - 1);
                }
            }

            // Zero-padded indexes make text order match numeric order: "x-0009" sorts before
            // "x-0010", whereas unpadded "x-10" would sort before "x-9".
            groupNames.Sort();

            Log.Report("AVHRR " + directory + "; Source Files in Groups", new Object[] { filenameTable });


            //
            // Process Group
            //
            DataItems dataItems = new DataItems();

            // A single DataItems instance serves every group, and each group is saved as its own
            // data item before the next one is loaded.
            foreach (String groupName in groupNames)
            {
                DataRow[] filesRows = filenameTable.Select("Group = '" + groupName + "'", "SensingTime");

                // If a group throws, the exception leaves Run, so later groups wait for another
                // run and the failing group's files stay in place.
                LoadGroup(filesRows, productName, dataItems);

                Log.Report("AVHRR " + directory + "; Group:" + groupName + ", Files:" + filesRows.Length.ToString(), new Object[] { filesRows });
            }
        }

        /// <summary>
        /// Builds and saves one data item from the files of one pass, which must be non-empty and
        /// in sensing-time order; the first file supplies the satellite and the capture time.
        /// Outputs are written in a fixed order, each to the temp path of a new file row: source
        /// archive (SA), combined source (CS), five channel images (CH) and one false-colour image
        /// (FC).
        /// </summary>
        static void LoadGroup(DataRow[] rows, String dataProductId, DataItems dataItems)
        {
            String satIntDesId = (String)rows[0]["SatIntDesId"];
            DateTime sensingTime = (DateTime)rows[0]["SensingTime"];
            String dataItemName = "SatId - AVHRR - " + Text.TimeStamp(sensingTime);
            Schema.DataItemFilesDataTable filesTable = dataItems.MakeFilesTable();

            // All intermediate copies live in this temporary directory while the group is being
            // built.
            using (TempDirectory tempDirectory = new TempDirectory())
            {
                //
                // Load Filenames
                //
                List<String> filenames = new List<string>();
                foreach (DataRow row in rows)
                {
                    filenames.Add((String)row["Filename"]);
                }

                //
                // Load data
                //
                byte[][] data = Load(rows);

                //
                // Source Archive
                //
                {
                    String name = dataItemName + "-SourceArchive";

                    String sourceArchivePath = tempDirectory + @"\" + name;
                    Directory.CreateDirectory(sourceArchivePath);

                    foreach (String filename in filenames)
                    {
                        // Source files are copied, not moved, so the originals remain in the ready
                        // directory until the item is saved.
                        File.Copy(filename, sourceArchivePath + @"\" + Path.GetFileName(filename));
                    }

                    // MakeFileRow stores "tempPath@name" in Filename; the part before '@' is where
                    // the archive must be written before SaveDataItem moves it into the store.
                    String archiveFileName = ((String)dataItems.MakeFileRow(filesTable, "SA", name + ".7z", "")["Filename"]).Split('@')[0];

                    Archive.Create(archiveFileName, sourceArchivePath, true);
                }

                //
                // Process: Combined source
                //
                {
                    String name = dataItemName + "-CombinedSource";

                    //
                    // Extract Data
                    //
                    String[] combinedSourceFilenames = Xrit2Pic.RahAVHRR(filenames.ToArray(), tempDirectory.Path);

                    // Exactly one output file is required; any other count aborts the group before
                    // the combined source is archived.
                    if (combinedSourceFilenames.Length != 1)
                        throw new ApplicationException("AVHRR; Xrit2pic.RahAVHRR did not result in one file.");

                    //
                    // Save Combined source
                    //
                    Archive.Create(((String)dataItems.MakeFileRow(filesTable, "CS", name + ".7z", "")["Filename"]).Split('@')[0], combinedSourceFilenames[0], true);
                }

                //
                // Process: Channels
                //
                {
                    String name = dataItemName + "-Channel";
                    // Each of the five channel buffers becomes its own PNG file row.
                    OutputChannels(data, name, dataItems, filesTable);
                }

                //
                // Process: False Colour
                //
                {
                    String name = dataItemName + "-FalseColour";
                    OutputColour(data, name, dataItems, filesTable);
                }

                //
                // Save
                //
                dataItems.SaveDataItem(filesTable, satIntDesId, dataProductId, sensingTime, dataItemName);

                //
                // Remove Source data
                //
                foreach (String filename in filenames)
                {
                    // Deletion comes only after SaveDataItem returns; if any earlier step throws,
                    // the sources stay in the ready directory for another try.
                    File.Delete(filename);
                }
            }
        }

        /// <summary>
        /// Unpacks all files of a pass into five channel buffers, each 2048 bytes wide, with 360
        /// lines per file stacked in row order. For 3 files, each buffer holds 2048 × 1080 =
        /// 2,211,840 bytes, and file 2 starts at byte 1,474,560.
        /// </summary>
        static byte[][] Load(DataRow[] rows)
        {
            int LinesPerFile = 360;
            int SamplesPerLine = 2048;
            // Despite its name, this is the total line count of the pass, 360 per file.
            int SamplesPerFile = LinesPerFile * rows.Length;

            int Channels = 5;

            byte[][] data = new byte[Channels][];

            for (int i = 0; i < Channels; i++)
            {
                // New buffers start at zero, so a file with fewer than 360 frames leaves its
                // remaining lines at zero in every channel.
                data[i] = new byte[SamplesPerLine * SamplesPerFile];
            }

            for (int f = 0; f < rows.Length; f++)
            {
                String filename = (String)rows[f]["Filename"];

                int offset = f * (SamplesPerLine * LinesPerFile);

                LoadFile(filename, data, offset);
            }

            return data;
        }


        static void LoadFile(String filename, byte[][] data, int offset)
        {
            using (FileStream fileStream = new FileStream(filename, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(fileStream, Encoding.Default))
                {
                    // 22180 bytes is 11090 big-endian 16-bit words per frame.
                    byte[] frame = new Byte[22180];

                    int actual = 0;

                    int line = 0;

                    while ((actual = reader.Read(frame, 0, frame.Length)) == frame.Length)
                    {
                        ProcessFrame(frame, line, data, offset);
                        line++;
                    }

                    if (actual != 0)
                    {
                        throw new ApplicationException("Bad Frame");
                    }
                }
            }
        }

        /// <summary>
        /// Scales one frame's samples into the five channel buffers at one image line. Samples
        /// start at word 751 and interleave channels, so pixel x of channel c is word 751 + c + 5x.
        /// The last one, x = 2047 and c = 4, is word 10990, inside the 11090-word frame.
        /// </summary>
        static void ProcessFrame(byte[] frame, int line, byte[][] data, int offset)
        {
            double frameMultiplier = 1D;
            double linearResponse = 1024D;

            // 255 / 1024 maps a 10-bit count onto 0–255: 1023 gives 254.75, rounded to 255, and
            // 512 gives 127.5, which Math.Round's default to-even rule makes 128.
            double multiplier = 255 / (linearResponse * frameMultiplier);

            int channels = 5;
            int width = 2048;

            for (int x = 0; x < width; x++)
            {
                for (int c = 0; c < channels; c++)
                {
                    byte[] theData = data[c];

                    int targetIndex = (line * width) + x + offset;

                    double value = ReadShort(frame, (750 + 1) + c + (x * channels));
                    value *= multiplier;
                    value = Math.Round(value, 0);

                    // Counts above 1024 would scale past 255 and are clamped; for example, 1100
                    // gives 273.9 and is stored as 255.
                    if (value > 255) value = 255;

                    theData[targetIndex] = (byte)value;
                }
            }
        }

        /// <summary>
        /// Reads a big-endian 16-bit word by 1-based word position, so position 1 covers bytes 0
        /// and 1. Swapping the bytes before BitConverter, which follows the host's byte order,
        /// gives a big-endian read on a little-endian host: bytes 0x01 and 0x02 read as 258.
        /// </summary>
        static short ReadShort(byte[] frame, int position)
        {
            int o = (position - 1) * 2;

            return BitConverter.ToInt16(new byte[] { frame[o + 1], frame[o + 0] }, 0);
        }

        /// <summary>
        /// Writes one 8-bit indexed PNG per channel buffer, with names ending -01 to -05, and
        /// records size and dimensions on each file row. Size is read after Save because the file
        /// must exist first; SaveDataItem later inserts these values into the database.
        /// </summary>
        static void OutputChannels(byte[][] data, String name, DataItems dataItems, Schema.DataItemFilesDataTable filesTable)
        {
            for (int c = 0; c < data.Length; c++)
            {
                int Width = 2048;
                // Height comes from the buffer length, which is 360 lines per source file.
                int Height = data[0].Length / Width;

                PixelFormat pixelFormat = PixelFormat.Format8bppIndexed;

                using (Bitmap bitmap = new Bitmap(Width, Height, pixelFormat))
                {
                    Bitmaps.SetPalette(bitmap);

                    byte[] imageData = Bitmaps.ReadBitmapData(bitmap, pixelFormat);

                    // A 2048-byte row is already a multiple of four bytes, so no stride padding
                    // separates rows and the flat copy lines up with the image.
                    for (int i = 0; i < Width * Height; i++)
                    {
                        imageData[i] = data[c][i];
                    }

                    Bitmaps.WriteBitmapData(bitmap, imageData, pixelFormat);

                    String channel = (c + 1).ToString("00");

                    Schema.DataItemFilesRow dataItemFilesRow = dataItems.MakeFileRow(filesTable, "CH", name +"-"+ channel + ".png", channel);

                    // Only the temp path before '@' is written to; the name after it stays on the
                    // row for SaveDataItem.
                    String[] parts = ((String)dataItemFilesRow["Filename"]).Split ('@');

                    bitmap.Save(parts[0], ImageFormat.Png);

                    dataItemFilesRow.Size = (int)Dorranor.Io.Files.FileLength (parts[0]);
                    dataItemFilesRow.Width = bitmap.Width;
                    dataItemFilesRow.Height = bitmap.Height;
                    dataItemFilesRow.Pixels = bitmap.Width * bitmap.Height;
                }
            }
        }

        /// <summary>
        /// Builds one 24-bit composite from channels 1, 2 and 4, leaving out channels 3 and 5, and
        /// adds it as a single FC file row. At 3 bytes per pixel, a row is 6144 bytes, which is
        /// also a multiple of four, so index i * 3 addresses pixel i directly.
        /// </summary>
        static void OutputColour(byte[][] data, String name, DataItems dataItems, Schema.DataItemFilesDataTable filesTable)
        {
            int Width = 2048;
            int Height = data[0].Length / Width;

            PixelFormat pixelFormat = PixelFormat.Format24bppRgb;

            using (Bitmap bitmap = new Bitmap(Width, Height, pixelFormat))
            {
                byte[] imageData = Bitmaps.ReadBitmapData(bitmap, pixelFormat);

                for (int i = 0; i < Width * Height; i++)
                {
                    byte B = data[0][i];
                    byte G = data[1][i];
                    byte R = data[3][i];

                    // GDI+ 24bpp keeps each pixel as blue, green, red.
                    imageData[(i * 3) + 0] = B;
                    imageData[(i * 3) + 1] = G;
                    imageData[(i * 3) + 2] = R;
                }

                Bitmaps.WriteBitmapData(bitmap, imageData, pixelFormat);

                Schema.DataItemFilesRow dataItemFilesRow = dataItems.MakeFileRow(filesTable, "FC", name + ".png", "");

                String[] parts = ((String)dataItemFilesRow["Filename"]).Split('@');

                bitmap.Save(parts[0], ImageFormat.Png);

                dataItemFilesRow.Size = (int)Dorranor.Io.Files.FileLength (parts[0]);
                dataItemFilesRow.Width = bitmap.Width;
                dataItemFilesRow.Height = bitmap.Height;
                dataItemFilesRow.Pixels = bitmap.Width * bitmap.Height;
            }

        }
    }
}
