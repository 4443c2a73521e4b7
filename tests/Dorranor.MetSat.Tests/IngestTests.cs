/*
 * Tests for ingesting received files: Process.ProcessReadyDirectory is run over product folders in
 * the ready folder, which Make fills with SEVIRI XRIT segment groups, cloud mask segments carrying
 * a GRIB message, and AVHRR HRPT passes. Results are read back by joining DataItems to
 * DataItemFiles, and each stored file is found from its id with FileStore.FilePath. Other tests
 * cover the pieces below that step: the rollback in SaveDataItem, the group completeness rule in
 * IsComplete, 10-bit unpacking in Values, and the checks in the GRIB constructor. Each test starts
 * from a state emptied by TestRun.Reset.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Dorranor.Io;
using Xunit;

namespace Dorranor.MetSat.Tests
{
    public class IngestTests
    {
        private static readonly DateTime Time = new DateTime(2026, 12, 10, 12, 0, 0);

        public IngestTests()
        {
            TestRun.Reset();
        }

        private static DataTable Files(string product)
        {
            // The ordering by capture time, satellite and file id keeps row positions such as
            // Rows[1] stable within an item.
            return TestRun.Database.Select("SELECT DataItemFiles.*, CaptureTime, SatIntdesId FROM DataItems INNER JOIN DataItemFiles ON DataItems.DataItemId = DataItemFiles.DataItemId WHERE DataProductId = @P ORDER BY CaptureTime, SatIntdesId, DataItemFileId", product);
        }

        private static string StorePath(DataRow row)
        {
            // Rebuilds a stored file's path from its id, the store root and its extension, the
            // same way TestRun.Item finds where to write.
            return FileStore.FilePath((long)row["DataItemFileId"], TestRun.Store, (string)row["StoreExtention"], false);
        }

        [Fact]
        public void ProcessReadyDirectory_StoresCompleteSeviriGroupAndLeavesLastIncompleteOne()
        {
            string folder = TestRun.Folder("EO_EUM_DAT_MSG_HRSEVIRI");
            // Segments 1 to 4 of 4 at Time, plus the epilogue, make the complete group.
            for (int k = 1; k <= 4; k++)
                Make.Segment(folder, "MSG4", "MSG4", "IR_108", k, 4, Time);
            Make.Epilogue(folder, "MSG4", "MSG4", Time);
            string blank = Make.Name("H", "MSG4", "MSG4", "", "", Time);
            // A group file with empty channel and sequence fields (all underscores), file type
            // 128, and only the annotation header.
            File.WriteAllBytes(Path.Combine(folder, blank), Make.Xrit(128, new byte[] { 1 }, 8, Make.Header(4, blank)));
            // Two of four segments at plus 15 minutes: the last group, which is incomplete and
            // must be left in place.
            Make.Segment(folder, "MSG4", "MSG4", "IR_108", 1, 4, Time.AddMinutes(15));
            Make.Segment(folder, "MSG4", "MSG4", "IR_108", 2, 4, Time.AddMinutes(15));
            // A ready folder whose name is no known product; it is reported, not processed.
            TestRun.Folder("NOT_A_PRODUCT");

            // A method group converts to the Action that Output takes.
            string output = TestRun.Output(Process.ProcessReadyDirectory);

            Assert.Contains("Unknown product directories", output);
            Assert.Contains("NOT_A_PRODUCT", output);

            DataTable files = Files("EO_EUM_DAT_MSG_HRSEVIRI");
            // One item gets two files: the SA source first, then the CH image.
            Assert.Equal(new[] { "SA", "CH" }, files.Rows.Cast<DataRow>().Select(r => (string)r["DataItemFileTypeId"]));
            Assert.Equal(Time, (DateTime)files.Rows[0]["CaptureTime"]);

            using (TempDirectory temp = new TempDirectory())
            {
                Archive.Extract(StorePath(files.Rows[0]), temp.Path);
                // The archive holds one folder with 6 files: 4 segments, the epilogue and the
                // blank file.
                Assert.Equal(6, Directory.GetFiles(Directory.GetDirectories(temp.Path).Single()).Length);
            }

            // Sample (x, y) of segment k is 100 k + 10 y + x, times the IR_108 brightness 0.3, turned
            // half round with segment 1 at the bottom of the 16 x 16 composite.
            DataRow png = files.Rows[1];
            Assert.Equal("IR_108", png["Channel"]);
            // Four segments of 4 lines each give 16 lines.
            Assert.Equal(16L, png["Height"]);
            byte[] pixels = TestRun.Indexes(StorePath(png));
            // The bottom right pixel is sample (0, 0) of segment 1: 100 x 0.3 = 30. The top left
            // is segment 4's last sample: 445 x 0.3 rounds to 134.
            Assert.Equal(30, pixels[15 * 16 + 15]);
            Assert.Equal((int)Math.Round((400 + 30 + 15) * 0.3), pixels[0]);
            // A thumbnail is written for the stored image.
            Assert.True(File.Exists(new Drawing.ThumbNails("MetSat.Thumbs").WebAndFilePath(StorePath(png), false)[1]));

            // Only the two files of the incomplete group stay; the complete group's six files, the
            // blank one included, are gone.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            Assert.All(Directory.GetFiles(folder), f => Assert.Contains("202612101215", f));
        }

        [Fact]
        public void ProcessReadyDirectory_JoinsCloudMaskSegmentsIntoOneGribAndDrawsTheMask()
        {
            // Every byte holds the 2-bit values 0, 1, 2, 3.
            byte[] data = Enumerable.Repeat((byte)0x1B, 3712 * 3712 / 4).ToArray();
            // 3712 x 3712 two-bit values take 3712 x 3712 / 4 bytes. The message is cut in two so
            // that it spans two segments.
            byte[] message = Make.Grib(data);
            string folder = TestRun.Folder("EO_EUM_DAT_MSG_CLM");

            int half = message.Length / 2;
            byte[][] parts = { message.Take(half).ToArray(), message.Skip(half).ToArray() };
            foreach (DateTime time in new[] { Time, Time.AddMinutes(15) })
                for (int k = 1; k <= (time == Time ? 2 : 1); k++)
                {
                    string name = Make.Name("L", "MSG4", "MPEF", "CLMK", k.ToString("000000"), time);
                    // The header 128 fields are 324, channel 0, k, 1 and 2, matching a group of
                    // two planned segments. The data bit count is the payload length times 8.
                    File.WriteAllBytes(Path.Combine(folder, name), Make.Xrit(0, parts[k - 1], parts[k - 1].Length * 8L,
                        Make.Header(4, name), Make.Header(128, (ushort)324, (byte)0, (ushort)k, (ushort)1, (ushort)2, (byte)0)));
                }
            // A file of the group whose sequence field is all underscores.
            string blank = Make.Name("L", "MSG4", "MPEF", "CLMK", "", Time);
            File.WriteAllBytes(Path.Combine(folder, blank), Make.Xrit(0, new byte[] { 1 }, 8, Make.Header(4, blank)));

            Process.ProcessReadyDirectory();

            DataTable files = Files("EO_EUM_DAT_MSG_CLM");
            // The first group gives one item with two files, so Rows[1] is the second file, the
            // mask image.
            Assert.Equal(2, files.Rows.Count);
            DataRow mask = files.Rows[1];
            Assert.Equal(3712L, mask["Width"]);
            byte[] pixels = TestRun.Indexes(StorePath(mask));
            // Value v shows as 3 - v, the image turned half round.
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, pixels.Skip(pixels.Length - 4).ToArray());
            // Only the segment of the incomplete group stays.
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void SaveDataItem_MovesStoredFilesBackWhenALaterFileFails()
        {
            // Ids past 32 bits.
            TestRun.Database.ExecuteNonQuery("INSERT INTO sqlite_sequence VALUES ('DataItems', 4294967296), ('DataItemFiles', 4294967296)");
            // The sequence insert above makes the next ids 2^32 + 1, so paths and rows are built
            // from ids past 32 bits.
            DataItems dataItems = new DataItems();
            Schema.DataItemFilesDataTable filesTable = dataItems.MakeFilesTable();
            // The Filename value holds, before its '@', the path the source file is read from. The
            // test writes the file there.
            string moved = ((string)dataItems.MakeFileRow(filesTable, "SA", "a.bin", "")["Filename"]).Split('@')[0];
            File.WriteAllText(moved, "source");
            // The second file was never written, so its move fails.
            dataItems.MakeFileRow(filesTable, "CH", "b.png", "");

            // The second row's source does not exist, so the save fails after the first file has
            // moved.
            Assert.Throws<FileNotFoundException>(() => dataItems.SaveDataItem(filesTable, "MSG4", "EO_EUM_DAT_MSG_CLM", Time, "Item"));

            // The first file is back at its source path.
            Assert.True(File.Exists(moved));
            // No file rows remain from the failed save.
            Assert.Equal(0, TestRun.Count("SELECT COUNT(*) FROM DataItemFiles"));

            // The next item gets the same ids, and its file moves in.
            filesTable = dataItems.MakeFilesTable();
            // Same ids as the failed attempt, since no file rows were kept from it.
            File.WriteAllText(((string)dataItems.MakeFileRow(filesTable, "SA", "a.bin", "")["Filename"]).Split('@')[0], "source");
            dataItems.SaveDataItem(filesTable, "MSG4", "EO_EUM_DAT_MSG_CLM", Time, "Item");
            Assert.True(File.Exists(StorePath(Files("EO_EUM_DAT_MSG_CLM").Rows[0])));
        }

        [Fact]
        public void ProcessReadyDirectory_StoresEachFinishedAvhrrPassPerSatellite()
        {
            string folder = TestRun.Folder("EO_EUM_DAT_MULT_EARS-AVHRR");
            // The files are one frame each, except where the count passed says otherwise.
            DateTime start = new DateTime(2026, 12, 10, 10, 0, 0);
            // noaa19: 10:00 and 10:02 are one pass, 10:05 starts the next (3 minutes), 10:20 waits.
            foreach (int minute in new[] { 0, 2, 5, 20 })
                Make.Hrpt(folder, "noaa19", start.AddMinutes(minute), 1);
            // metop1 at the same time is its own pass; 10:30 waits.
            Make.Hrpt(folder, "metop1", start, 2);
            // This file is 30 minutes after the first metop1 file, so it starts a second pass,
            // still waiting.
            Make.Hrpt(folder, "metop1", start.AddMinutes(30), 1);

            Process.ProcessReadyDirectory();

            DataTable items = TestRun.Database.Select("SELECT SatIntdesId, CaptureTime FROM DataItems ORDER BY SatIntdesId, CaptureTime");
            // The noaa19 file at 10:02 joins the 10:00 pass, so only two noaa19 items come from
            // its four files.
            Assert.Equal(new[] { "metop1 10:00", "noaa19 10:00", "noaa19 10:05" },
                items.Rows.Cast<DataRow>().Select(r => r[0] + " " + ((DateTime)r[1]).ToString("HH:mm")));

            DataTable files = Files("EO_EUM_DAT_MULT_EARS-AVHRR");
            // Three items with 8 files each: SA, CS, five CH images and FC.
            Assert.Equal(24, files.Rows.Count);

            DataRow[] noaa = files.Select("SatIntdesId = 'noaa19'", "DataItemFileId");
            Assert.Equal("SA,CS,CH,CH,CH,CH,CH,FC", string.Join(",", noaa.Take(8).Select(r => r["DataItemFileTypeId"])));
            using (TempDirectory temp = new TempDirectory())
            {
                Archive.Extract(StorePath(noaa[1]), temp.Path);
                // The noaa19 10:00 pass is its 10:00 and 10:02 files, one 22180-byte frame each,
                // joined into one file.
                Assert.Equal(2 * 22180, new FileInfo(Directory.GetFiles(temp.Path).Single()).Length);
            }

            // 10-bit samples become 8-bit: sample 10 of channel c is 200 c + 10, times 255 / 1024.
            Func<int, int> scaled = c => (int)Math.Round((200 * c + 10) * 255 / 1024.0);
            // Files 2 to 6 are the channel images 01 to 05, in that order.
            for (int c = 0; c < 5; c++)
            {
                // Index 10 is pixel x = 10 of the first row. For c = 3 the sample is 610, and 610
                // x 255 / 1024 rounds to 152.
                Assert.Equal(scaled(c), TestRun.Indexes(StorePath(noaa[2 + c]))[10]);
                Assert.Equal((c + 1).ToString("00"), noaa[2 + c]["Channel"]);
            }

            using (Bitmap colour = new Bitmap(StorePath(noaa[7])))
                Assert.Equal(Color.FromArgb(scaled(3), scaled(1), scaled(0)), colour.GetPixel(10, 0));

            // The files left are noaa19 at 10:20 and metop1 at 10:30.
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void ProcessReadyDirectory_RefusesAPartialAvhrrFrame()
        {
            string folder = TestRun.Folder("EO_EUM_DAT_MULT_EARS-AVHRR");
            // One and a half frames: 22180 + 11090 bytes.
            Make.Hrpt(folder, "noaa19", Time, 1.5);
            // A file 10 minutes on lets the first pass count as finished, so its partial frame is
            // read.
            Make.Hrpt(folder, "noaa19", Time.AddMinutes(10), 1);

            ApplicationException exception = Assert.Throws<ApplicationException>(() => Process.ProcessReadyDirectory());

            Assert.Contains("Bad Frame", exception.Message);
            // The exception stops the run before any item is saved.
            Assert.Equal(0, TestRun.Count("SELECT COUNT(*) FROM DataItems"));
        }

        [Fact]
        public void IsComplete_NeedsTheEpilogueOrEveryPlannedSegment()
        {
            // Channel 9 has one segment of the planned 1 to 2; channel 5 has two.
            DataTable table = new DataTable();
            table.Columns.Add("FileTypeCode", typeof(byte));
            table.Columns.Add("Spectral_Channel_ID", typeof(byte));
            table.Columns.Add("Planned_Start_Segm_Seq_No", typeof(ushort));
            table.Columns.Add("Planned_End_Segm_Seq_No", typeof(ushort));
            table.Rows.Add((byte)0, (byte)9, (ushort)1, (ushort)2);
            table.Rows.Add((byte)0, (byte)5, (ushort)1, (ushort)2);
            table.Rows.Add((byte)0, (byte)5, (ushort)1, (ushort)2);

            // Channel 9 is missing a segment.
            Assert.False(XRIT.IsComplete(table));

            table.Rows.Add((byte)0, (byte)9, (ushort)1, (ushort)2);
            // Both channels now have two segments.
            Assert.True(XRIT.IsComplete(table));

            // Deleting a row that was only added removes it, so channel 9 is short again. The
            // epilogue row (file type 129) makes the group complete anyway.
            table.Rows[3].Delete();
            table.Rows.Add((byte)129, DBNull.Value, DBNull.Value, DBNull.Value);
            Assert.True(XRIT.IsComplete(table));

            table.Rows.Add((byte)129, DBNull.Value, DBNull.Value, DBNull.Value);
            // A second epilogue in one group is an error.
            Assert.Throws<ApplicationException>(() => XRIT.IsComplete(table));
        }

        [Fact]
        public void Values_Unpacks10BitSamplesAcrossByteBoundaries()
        {
            // Values chosen so that the 10-bit samples straddle byte boundaries, including all
            // ones, zero and alternating bits.
            int[] samples = { 1023, 0, 513, 7, 300, 682, 341, 1 };
            XRIT.XritFile file = new XRIT.XritFile
            {
                Structure = new XRIT.ImageStructureRecord { BitsPerPixel = 10, Columns = 8, Lines = 1 },
                Data = Make.Pack10(samples),
            };

            // Eight samples of 10 bits fill exactly 10 bytes.
            Assert.Equal(samples, XRIT.Values(file));
        }

        [Fact]
        public void Grib_RefusesBadMarkerLengthAndEnd()
        {
            byte[] good = Make.Grib(new byte[] { 1, 2, 3 });
            // Data returns the section 7 payload.
            Assert.Equal(new byte[] { 1, 2, 3 }, new GRIB(good).Data);

            byte[] marker = (byte[])good.Clone();
            // Index 3 is the 'B' of the opening GRIB marker.
            marker[3] = (byte)'X';
            Assert.Equal("Not a GRIB", Assert.Throws<ApplicationException>(() => new GRIB(marker)).Message);

            // One byte more than the length written in the header.
            byte[] longer = good.Concat(new byte[] { 0 }).ToArray();
            Assert.StartsWith("GRIB Bad File length", Assert.Throws<ApplicationException>(() => new GRIB(longer)).Message);

            byte[] end = (byte[])good.Clone();
            // The last byte of the closing 7777.
            end[end.Length - 1] = (byte)'6';
            Assert.Equal("GRIB Bad End", Assert.Throws<ApplicationException>(() => new GRIB(end)).Message);
        }
    }
}
