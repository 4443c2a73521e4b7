/*
 * Tests for the archive side: reading XRIT segment files (report, histogram, drawing one segment),
 * naming the product of a received file, listing products, querying stored items by time, and
 * clearing old items. The constructor resets the shared database and folders in TestRun. Each test
 * then builds its inputs with Make (files in a ready folder) or TestRun.Item (database rows with
 * stored files), and checks what the code under test prints, returns or leaves on disk. Item and
 * file ids restart at 1 after each reset, and some expected paths depend on that.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Dorranor.Drawing;
using Dorranor.Io;
using Xunit;

namespace Dorranor.MetSat.Tests
{
    public class ArchiveTests
    {
        /// <summary>
        /// Fixed capture time, so the expected group names in the asserted report lines are known
        /// in advance.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2026, 12, 10, 12, 0, 0);

        public ArchiveTests()
        {
            // xUnit makes a new instance for each test, so this reset runs before every test in
            // the class.
            TestRun.Reset();
        }

        [Fact]
        public void ReportHistogramAndWrite_ReadTheSegments()
        {
            // Two segments of 2 at Time form a complete group. The single segment at Time plus 15
            // minutes is the last group, and it is still incomplete.
            string folder = TestRun.Folder("report");
            Make.Segment(folder, "MSG4", "MSG4", "IR_108", 1, 2, Time);
            Make.Segment(folder, "MSG4", "MSG4", "IR_108", 2, 2, Time);
            Make.Segment(folder, "MSG4", "MSG4", "IR_108", 1, 2, Time.AddMinutes(15));

            // Report writes to the console, so its text is captured and searched.
            string output = TestRun.Output(() => XRIT.Report(folder));

            Assert.Contains("Complete MSG4________-202612101200 True", output);
            Assert.Contains("XRIT Last Group Incomplete skipping: MSG4________-202612101215", output);

            // The sequence field is padded to nine characters, so this pattern picks segment 1 of
            // both times: two files.
            string[] firstSegments = Directory.GetFiles(folder, "*-000001___-*");
            // Each segment holds 16 x 4 samples.
            DataTable counts = XRIT.Histogram(firstSegments);
            // 100 + 10 y + x: 100 once a segment, 112 twice (y 0, x 12 and y 1, x 2).
            Assert.Equal(2, counts.Rows.Find(100)["Count"]);
            // Rows.Find only works if Histogram keys its table on the sample value.
            Assert.Equal(4, counts.Rows.Find(112)["Count"]);
            // 64 samples a file times two files gives 128 in all.
            Assert.Equal(128, counts.Rows.Cast<DataRow>().Sum(r => (int)r["Count"]));

            // Turned half round: the top left pixel is the last sample, 200 + 30 + 15.
            string png = Path.Combine(TestRun.Root, "segment.png");
            // Single also checks that only one file in the folder has sequence 000002.
            XRIT.Write(XRIT.LoadFile(Directory.GetFiles(folder, "*-000002___-*").Single()), png, 300);
            Assert.Equal(245, TestRun.Indexes(png)[0]);

            // Segment 3 holds 300 and up: drawn at scale 1, they stay white.
            Make.Segment(TestRun.Root, "MSG4", "MSG4", "IR_108", 3, 4, Time);
            // Segment 3 is written outside the ready folder, so the report folder is unchanged.
            // The same PNG path is overwritten.
            XRIT.Write(XRIT.LoadFile(Directory.GetFiles(TestRun.Root, "*-000003___-*").Single()), png, 300);
            Assert.Equal(255, TestRun.Indexes(png)[0]);
        }

        [Fact]
        public void DetermineProduct_NamesEachKindOfFile()
        {
            // An H name from MSG4 with its own product field is the high rate product.
            Assert.Equal("EO_EUM_DAT_MSG_HRSEVIRI", ProductIdentify.DetermineProduct(Make.Name("H", "MSG4", "MSG4", "IR_108", "000001", Time)));
            // An _IODC product field selects the -IODC variant.
            Assert.Equal("EO_EUM_DAT_MSG_HRSEVIRI-IODC", ProductIdentify.DetermineProduct(Make.Name("H", "MSG2", "MSG2_IODC", "IR_108", "000001", Time)));
            Assert.Equal("EO_EUM_DAT_MSG_LRSEVIRI", ProductIdentify.DetermineProduct(Make.Name("L", "MSG4", "MSG4", "IR_108", "000001", Time)));
            Assert.Equal("EO_EUM_DAT_MSG_LRSEVIRI", ProductIdentify.DetermineProduct(Make.Name("L", "MSG3", "MSG3", "IR_108", "000001", Time)));
            Assert.Equal("EO_EUM_DAT_MSG_CLM", ProductIdentify.DetermineProduct(Make.Name("L", "MSG4", "MPEF", "CLMK", "000001", Time)));
            Assert.Equal("EO_EUM_DAT_MSG_CLM-IODC", ProductIdentify.DetermineProduct(Make.Name("L", "MSG2", "MPEF_IODC", "CLMK", "000001", Time)));
            // Names not in the XRIT layout are matched by their own patterns.
            Assert.Equal("EO_EUM_DAT_MULT_EARS-AVHRR", ProductIdentify.DetermineProduct("avhrr_20261210_100000_noaa19.hrp"));
            Assert.Equal("EO_EUM_DAT_METOP_IASI_SST_", ProductIdentify.DetermineProduct("IASI_SST_20261210"));
            Assert.Equal("S_HSAF_03", ProductIdentify.DetermineProduct("S-HSAF-h03_20261210.bz2"));
            // When no pattern matches, the result is an empty string rather than an exception.
            Assert.Equal("", ProductIdentify.DetermineProduct(Make.Name("H", "GOES16", "GOES16", "IR_108", "000001", Time)));

            // L- and H- names lose their date before matching; other names do not.
            Assert.Equal("EO_EUM_DAT_MSG_HRSEVIRI", ProductIdentify.DetermineProduct(Make.Name("H", "MSG4", "MSG4", "IR_108", "000001", new DateTime(2099, 1, 1))));
            // This name is not an L- or H- name, so its date survives and matches the test
            // product's -2099 alternative.
            Assert.Equal("TEST_OVERLAP", ProductIdentify.DetermineProduct("other-209901010000"));

            // MSG1 names match both the 0 degree pattern and the test's overlapping one.
            ApplicationException exception = Assert.Throws<ApplicationException>(() => ProductIdentify.DetermineProduct(Make.Name("H", "MSG1", "MSG1", "IR_108", "000001", Time)));
            // Two products matching the same name is an error, not a first-match choice.
            Assert.StartsWith("Multiple match", exception.Message);
        }

        [Fact]
        public void ViewProducts_ListsStarredNamesFirst()
        {
            // Products returns a typed table; only the Name column is checked here.
            string[] names = View.Products().Rows.Cast<Schema.DataProductsRow>().Select(r => r.Name).ToArray();

            // Only the first two names carry the trailing star.
            Assert.Equal(new[] { true, true, false }, names.Take(3).Select(n => n.EndsWith("*")));
            // The starred names come in ordinal order among themselves.
            Assert.Equal(names.Take(2).OrderBy(n => n, StringComparer.Ordinal), names.Take(2));
        }

        [Fact]
        public void ViewQuery_ListsItemsInTheHalfOpenRangeWithLinks()
        {
            // The items sit one minute before the day, at its start, and at the start of the next
            // day. Only the middle one is inside [day, next day).
            DateTime day = Time.Date;
            TestRun.Item("EO_EUM_DAT_MSG_CLM", day.AddMinutes(-1), "CH", "CLM", 10);
            // This item has two files: an SA file with no level (a small non-image .7z) and a CH
            // PNG of grey level 10.
            long inRange = TestRun.Item("EO_EUM_DAT_MSG_CLM", day, "SA", "", null, "CH", "CLM", 10);
            TestRun.Item("EO_EUM_DAT_MSG_CLM", day.AddDays(1), "CH", "CLM", 10);

            DataSet result = View.Query("EO_EUM_DAT_MSG_CLM", day, day.AddDays(1));

            Assert.Equal(new object[] { inRange }, result.Tables[0].Rows.Cast<DataRow>().Select(r => r["DataItemId"]));
            DataRow[] files = result.Tables[1].Rows.Cast<DataRow>().ToArray();
            Assert.Equal(2, files.Length);
            // The non-image file gets no thumbnail, so Thumb is an empty string.
            Assert.Equal("", files[0]["Thumb"]);
            // The PNG's thumbnail uses the /thumbs/ web path from the test config.
            Assert.StartsWith("/thumbs/000000/", (string)files[1]["Thumb"]);
            Assert.StartsWith("Generic.aspx?FILE=", (string)files[1]["FileDirect"]);
            // File is FileDirect plus the stored Filename, which TestRun.Item always sets to 'f'.
            Assert.Equal(files[1]["FileDirect"] + "&FILENAME=f", files[1]["File"]);

            // Filtering is by product as well as by time.
            Assert.Empty(View.Query("EO_EUM_DAT_MSG_HRSEVIRI", day, day.AddDays(1)).Tables[0].Rows);
        }

        [Fact]
        public void ClearStore_DeletesOlderItemsWithFilesAndThumbnailsOnly()
        {
            // Constructed with the same settings prefix that the config gives thumbnail file and
            // web paths under.
            ThumbNails thumbNails = new ThumbNails("MetSat.Thumbs");
            // The old item is 6 days back and has a non-image and a PNG; the kept item is 4 days
            // back with one PNG. After reset the file ids are 1, 2 and 3 in that order.
            long old = TestRun.Item("EO_EUM_DAT_MSG_CLM", DateTime.Today.AddDays(-6), "SA", "", null, "CH", "CLM", 10);
            long kept = TestRun.Item("EO_EUM_DAT_MSG_CLM", DateTime.Today.AddDays(-4), "CH", "CLM", 10);
            // An id past 32 bits whose low half is the kept item's.
            TestRun.Database.ExecuteNonQuery("UPDATE DataItems SET DataItemId = @N WHERE DataItemId = @O; UPDATE DataItemFiles SET DataItemId = @N WHERE DataItemId = @O", kept + (1L << 32), old);
            // Ordered by file id, the rows are the old item's two files, then the kept item's.
            DataTable files = TestRun.Database.Select("SELECT DataItemFileId, StoreExtention FROM DataItemFiles ORDER BY DataItemFileId");
            string[] paths = files.Rows.Cast<DataRow>().Select(r => FileStore.FilePath((long)r[0], TestRun.Store, (string)r[1], false)).ToArray();
            // Element 1 of WebAndFilePath is the thumbnail's file path.
            string[] thumbs = paths.Select(p => thumbNails.WebAndFilePath(p, p.EndsWith(".png"))[1]).ToArray();

            // With 5 days, the item at -6 days goes and the item at -4 days stays. The old item
            // now has id kept + 2^32. If deletion compared only the low 32 bits, the kept item
            // would also go.
            Process.ClearStore(5);

            Assert.Equal(1, TestRun.Count("SELECT COUNT(*) FROM DataItems"));
            Assert.Equal(1, TestRun.Count("SELECT COUNT(*) FROM DataItemFiles"));
            Assert.Equal(new[] { false, false, true }, paths.Select(File.Exists));
            // The first path is the .7z, which has no thumbnail, so it is skipped.
            Assert.Equal(new[] { false, true }, thumbs.Skip(1).Select(File.Exists));
        }
    }
}
