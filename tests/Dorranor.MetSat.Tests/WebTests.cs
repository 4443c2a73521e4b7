/*
 * Tests for the web image side: day sheets, dropping duplicate rows by key, false colour and
 * channel images, the scheduled job starters, and the front-end listing of the newest images.
 * Inputs come either from TestRun.Item (solid grey PNGs, white at level 255) or from real
 * ingestion with Process.ProcessReadyDirectory. Each job writes into its own folder under
 * TestRun.Web. Tests check file names, image sizes and sampled pixel colours, where bright means
 * an image was placed and dark means an empty slot. Each test starts from a state emptied by
 * TestRun.Reset.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace Dorranor.MetSat.Tests
{
    public class WebTests
    {
        /// <summary>
        /// Two days back, so the day is finished and the sheet makers take it, unlike today.
        /// </summary>
        private static readonly DateTime Day = DateTime.Today.AddDays(-2);

        public WebTests()
        {
            TestRun.Reset();
        }

        private static Color Pixel(string jpeg, int x, int y)
        {
            // The bitmap is disposed after reading. Color is a value, so it stays valid.
            using (Bitmap bitmap = new Bitmap(jpeg))
                return bitmap.GetPixel(x, y);
        }

        [Fact]
        public void DaySheets_PlaceImagesInTheirSlotsForFinishedDaysOnly()
        {
            // A white cloud mask at 00:00 of Day. Today's item belongs to an unfinished day and
            // must give no sheet.
            TestRun.Item("EO_EUM_DAT_MSG_CLM", Day, "CH", "CLM", 255);
            TestRun.Item("EO_EUM_DAT_MSG_CLM", DateTime.Today, "CH", "CLM", 255);
            // A white IR_108 image at 03:00, plus a non-image SA file.
            TestRun.Item("EO_EUM_DAT_MSG_HRSEVIRI", Day.AddHours(3), "CH", "IR_108", 255, "SA", "", null);

            WebImagesBack.CloudMaskDaySheet();
            WebImagesBack.ChannelsDaySheet();

            string[] sheets = Directory.GetFiles(Path.Combine(TestRun.Web, "CloudMaskDaySheet"));
            string name = "Dorranor-EUMETSAT-Meteosat11-0Degrees-SEVIRI-CloudMaskDaySheet-" + Day.ToString("yyyy-MM-dd");
            // Exactly one PDF and two thumbnails, all for Day; nothing is made for today.
            Assert.Equal(new[] { ".pdf", ".thumb480.jpg", ".thumb960.jpg" }.Select(e => name + e), sheets.Select(Path.GetFileName).OrderBy(n => n));
            Assert.StartsWith("%PDF", File.ReadAllText(sheets.Single(s => s.EndsWith(".pdf"))));

            // The 960 pixel thumbnail of the 420 mm page: slot 00:00 holds the white image, 00:15 is
            // a black box.
            string thumb = sheets.Single(s => s.EndsWith(".thumb960.jpg"));
            Assert.Equal(960, Drawing.Bitmaps.Dimensions(thumb).Width);
            // Pixel (46, 80) falls in the 00:00 slot, which shows the white image; (125, 80) is in
            // the empty 00:15 slot.
            Assert.True(Pixel(thumb, 46, 80).R > 200);
            Assert.True(Pixel(thumb, 125, 80).R < 50);

            // Channels: IR_108 is column 4, 03:00 is row 1.
            string channels = Directory.GetFiles(Path.Combine(TestRun.Web, "ChannelsDaySheet"), "*.thumb960.jpg").Single();
            // Column 4 at row 1 holds the white IR_108 image; the same column at row 0 is empty.
            Assert.True(Pixel(channels, 400, 159).R > 200);
            Assert.True(Pixel(channels, 400, 80).R < 50);

            // A day whose sheet exists is not made again.
            File.Delete(thumb);
            WebImagesBack.CloudMaskDaySheet();
            Assert.False(File.Exists(thumb));
        }

        [Fact]
        public void SetKeyRemovingDupRows_KeepsOneRowPerKey()
        {
            DataTable table = new DataTable();
            table.Columns.Add("CaptureTime", typeof(DateTime));
            table.Columns.Add("Name", typeof(string));
            table.Rows.Add(Day, "first");
            table.Rows.Add(Day, "last");
            table.Rows.Add(Day.AddHours(1), "other");

            // With true, the last row of each key is kept; with false, the first.
            DataTable fromEnd = WebImagesBack.SetKeyRemovingDupRows(table, new[] { "CaptureTime" }, true);
            DataTable fromStart = WebImagesBack.SetKeyRemovingDupRows(table, new[] { "CaptureTime" }, false);

            // Three rows with two distinct times leave two.
            Assert.Equal(2, fromEnd.Rows.Count);
            // Rows.Find needs the key columns set as the primary key, which the method does.
            Assert.Equal("last", fromEnd.Rows.Find(Day)["Name"]);
            Assert.Equal("first", fromStart.Rows.Find(Day)["Name"]);
        }

        [Fact]
        public void FalseColourAndWaterVapour_StampEachListedHourOnce()
        {
            string folder = TestRun.Folder("EO_EUM_DAT_MSG_HRSEVIRI");
            // Both channels at 12:00 share one epilogue, so ingestion stores one complete group.
            foreach (string channel in new[] { "IR_108", "WV_062" })
                for (int k = 1; k <= 4; k++)
                    Make.Segment(folder, "MSG4", "MSG4", channel, k, 4, Day.AddHours(12));
            Make.Epilogue(folder, "MSG4", "MSG4", Day.AddHours(12));
            Process.ProcessReadyDirectory();

            string falseColour = Path.Combine(TestRun.Web, "FalseColour");
            // The first call makes one image; the second finds it already made and makes none.
            Assert.Equal(1, WebImagesBack.FalseColourBitmap(falseColour, "EO_EUM_DAT_MSG_HRSEVIRI", "Title - ", false, false));
            Assert.Equal(0, WebImagesBack.FalseColourBitmap(falseColour, "EO_EUM_DAT_MSG_HRSEVIRI", "Title - ", false, false));

            // The title's " - " becomes "-" in the file name, followed by the date and the hour.
            string stamped = Path.Combine(falseColour, "Title-" + Day.ToString("yyyy-MM-dd") + "-12.jpg");
            // The 16 x 16 composite on a 210 mm page at 600 dpi.
            Assert.Equal(new Size(4961, 4961), Drawing.Bitmaps.Dimensions(stamped));
            Assert.Equal(new Size(960, 960), Drawing.Bitmaps.Dimensions(Path.ChangeExtension(stamped, ".thumb960.jpg")));
            // The image and its two thumbnails, and nothing else.
            Assert.Equal(new[] { ".jpg", ".thumb480.jpg", ".thumb960.jpg" }.Length, Directory.GetFiles(falseColour).Length);

            string waterVapour = Path.Combine(TestRun.Web, "WaterVapour");
            // The channel image keeps the composite's 16 x 16 size.
            Assert.Equal(1, WebImagesBack.ChannelBitmap(waterVapour, "EO_EUM_DAT_MSG_HRSEVIRI", "WV_062", "Water"));
            Assert.Equal(new Size(16, 16), Drawing.Bitmaps.Dimensions(Path.Combine(waterVapour, "Water" + Day.ToString("yyyy-MM-dd") + "-12.jpg")));
        }

        [Fact]
        public void ScheduledStarts_CleanUpAndRunEveryQueuedJob()
        {
            string old = Path.Combine(TestRun.Web, "Old");
            Directory.CreateDirectory(old);
            // Files aged 46 and 44 days, set through their last write times.
            foreach (int days in new[] { 46, 44 })
            {
                string file = Path.Combine(old, days + ".jpg");
                File.WriteAllText(file, "");
                File.SetLastWriteTime(file, DateTime.Today.AddDays(-days));
            }
            // An IODC cloud mask item gives the Indian Ocean day sheet something to draw.
            TestRun.Item("EO_EUM_DAT_MSG_CLM-IODC", Day, "CH", "CLM", 255);

            WebImagesBack.StartDailyProcesses();

            // The 46-day file is removed and the 44-day one kept.
            Assert.Equal(new[] { "44.jpg" }, Directory.GetFiles(old).Select(Path.GetFileName));
            Assert.Single(Directory.GetFiles(Path.Combine(TestRun.Web, "IndianOceanCloudMaskDaySheet"), "*.pdf"));

            WebImagesBack.StartRegularProcesses();

            foreach (string job in new[] { "FalseColour", "FalseColourCrop", "WaterVapour", "IndianOceanFalseColour", "IndianOceanFalseColourCrop", "IndianOceanWaterVapour" })
                Assert.True(Directory.Exists(Path.Combine(TestRun.Web, job)), job);
        }

        [Fact]
        public void WebImagesFront_ListsNewestImagesWithTargetsOnTheFirstOnly()
        {
            string product = Path.Combine(TestRun.Web, "Sheets");
            Directory.CreateDirectory(product);
            // Three days, each with a PDF and two thumbnails.
            foreach (string day in new[] { "2026-12-01", "2026-12-02", "2026-12-03" })
                foreach (string extention in new[] { ".pdf", ".thumb960.jpg", ".thumb480.jpg" })
                    File.WriteAllText(Path.Combine(product, "Sheet-" + day + extention), "");

            // Two rows are asked for, newest first.
            DataTable table = WebImagesFront.ProductImagesTable("Sheets", ".pdf", 2, 1);

            Assert.Equal(2, table.Rows.Count);
            // A row is the 960 thumbnail, the 480 thumbnail, the PDF and a title in which each '-'
            // becomes " - ".
            Assert.Equal(new object[] { "/web/Sheets/Sheet-2026-12-03.thumb960.jpg", "/web/Sheets/Sheet-2026-12-03.thumb480.jpg", "/web/Sheets/Sheet-2026-12-03.pdf", "Sheet - 2026 - 12 - 03" }, table.Rows[0].ItemArray);
            // Only the first row gets a Target.
            Assert.Equal("", table.Rows[1]["Target"]);
            // A missing folder yields an empty list rather than an exception.
            Assert.Empty(WebImagesFront.GetDescendingFilenames("Nothing", "*", 5));

            System.Web.UI.WebControls.HyperLink link = new System.Web.UI.WebControls.HyperLink();
            // The link shows the newest 480 thumbnail, with its title as the tooltip.
            WebImagesFront.SetLinkImage(link, "Sheets", 480);
            Assert.Equal("/web/Sheets/Sheet-2026-12-03.thumb480.jpg", link.ImageUrl);
            Assert.Equal("Sheet - 2026 - 12 - 03", link.ToolTip);
        }
    }
}
