/*
 * Builds web images from stored satellite files for two views: daily contact-sheet PDFs, hourly
 * false-colour images and 3-hourly single-channel images, each with JPEG thumbnails, and prunes
 * old output. The Start methods queue jobs by method name. Each job method passes a folder,
 * product id and caption to one of four workers. The workers read the last _DaysBack days and key
 * the rows by capture time, plus channel where needed, keeping the last-returned duplicate. They
 * then walk the distinct days and skip any output already on disk, so a rerun only fills gaps.
 * Outputs get their capture time as last-write time, and CleanUp ages files by that time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using Dorranor.Data;
using Dorranor.Printing;
using Dorranor.Io;

namespace Dorranor.MetSat
{
    public class WebImagesBack
    {
        public static string _ImageRootDirectory = Config.Get("MetSatWeb.FilePath");
        public static string _MetSatStoreDireectory = Config.Get("MetSat.Store");

        public static string _ConnectionString = "@MetSat";
        /// <summary>
        /// When true, each worker stops after its first output. FalseColourProcess also keeps an
        /// uncropped copy.
        /// </summary>
        public static bool _TestMode = false;
        /// <summary>
        /// Start of the query window, counted from midnight. With 14, a run on any day reads
        /// captures from midnight fourteen days earlier onward.
        /// </summary>
        public static int _DaysBack = 14;

        public static string _LogoFilename = Config.Get("MetSatWeb.Logo");

        /// <summary>
        /// Methods are queued by name, so every string here must match a public static method of
        /// this class exactly. CleanUp is queued before the four sheet jobs.
        /// </summary>
        public static void StartDailyProcesses()
        {
            Call.Queue(Environment.MachineName, "Dorranor.MetSat", "Dorranor.MetSat.WebImagesBack", "CleanUp");

            string[] dailyProcesses = { "CloudMaskDaySheet", "ChannelsDaySheet", "IndianOceanCloudMaskDaySheet", "IndianOceanChannelsDaySheet" };

            foreach (string dailyProcess in dailyProcesses)
            {
                Call.Queue(Environment.MachineName, "Dorranor.MetSat", "Dorranor.MetSat.WebImagesBack", dailyProcess);
            }
        }

        /// <summary>
        /// Same naming rule as the daily list; each entry names one of the image job methods below.
        /// </summary>
        public static void StartRegularProcesses()
        {
            string[] regularProcesses = { "FalseColour", "FalseColourCrop", "WaterVapour", "IndianOceanFalseColour", "IndianOceanFalseColourCrop", "IndianOceanWaterVapour" };

            foreach (string regularProcess in regularProcesses)
            {
                Call.Queue(Environment.MachineName, "Dorranor.MetSat", "Dorranor.MetSat.WebImagesBack", regularProcess);
            }
        }

        /// <summary>
        /// Each job method only chooses a target subfolder of _ImageRootDirectory, a product id,
        /// and a caption. The caption with its spaces removed also becomes the start of every
        /// output file name.
        /// </summary>
        public static void CloudMaskDaySheet()
        {
            CloudMaskSheets(_ImageRootDirectory + @"\CloudMaskDaySheet", "EO_EUM_DAT_MSG_CLM", "Dorranor - EUMETSAT - Meteosat 11 - 0 Degrees - SEVIRI - Cloud Mask Day Sheet - ");
        }

        public static void ChannelsDaySheet()
        {
            ChannelsSheets(_ImageRootDirectory + @"\ChannelsDaySheet", "EO_EUM_DAT_MSG_HRSEVIRI", "Dorranor - EUMETSAT - Meteosat 11 - 0 Degrees - SEVIRI - Channels Day Sheet - ");
        }

        public static void FalseColour()
        {
            FalseColourBitmap(_ImageRootDirectory + @"\FalseColour", "EO_EUM_DAT_MSG_HRSEVIRI", "Dorranor - EUMETSAT - Meteosat 11 - 0 Degrees - SEVIRI - False Colour - ", false, false);
        }

        public static void FalseColourCrop()
        {
            FalseColourBitmap(_ImageRootDirectory + @"\FalseColourCrop", "EO_EUM_DAT_MSG_HRSEVIRI", "Dorranor - EUMETSAT - Meteosat 11 - 0 Degrees - SEVIRI - HRV False Colour Crop - ", true, false);
        }

        public static void WaterVapour()
        {
            ChannelBitmap(_ImageRootDirectory + @"\WaterVapour", "EO_EUM_DAT_MSG_HRSEVIRI", "WV_062", "Dorranor - EUMETSAT - Meteosat 11 - 0 Degrees - SEVIRI - Water Vapour");
        }

        public static void IndianOceanCloudMaskDaySheet()
        {
            CloudMaskSheets(_ImageRootDirectory + @"\IndianOceanCloudMaskDaySheet", "EO_EUM_DAT_MSG_CLM-IODC", "Dorranor - EUMETSAT - Meteosat 11 - 41.5 Degrees - SEVIRI - Cloud Mask Day Sheet - ");
        }

        public static void IndianOceanChannelsDaySheet()
        {
            ChannelsSheets(_ImageRootDirectory + @"\IndianOceanChannelsDaySheet", "EO_EUM_DAT_MSG_HRSEVIRI-IODC", "Dorranor - EUMETSAT - Meteosat 11 - 41.5 Degrees - SEVIRI - Channels Day Sheet - ");
        }

        public static void IndianOceanFalseColour()
        {
            FalseColourBitmap(_ImageRootDirectory + @"\IndianOceanFalseColour", "EO_EUM_DAT_MSG_HRSEVIRI-IODC", "Dorranor - EUMETSAT - Meteosat 11 - 41.5 Degrees - SEVIRI - False Colour - ", false, true);
        }

        public static void IndianOceanFalseColourCrop()
        {
            FalseColourBitmap(_ImageRootDirectory + @"\IndianOceanFalseColourCrop", "EO_EUM_DAT_MSG_HRSEVIRI-IODC", "Dorranor - EUMETSAT - Meteosat 11 - 41.5 Degrees - SEVIRI - HRV False Colour Crop - ", true, true);
        }

        public static void IndianOceanWaterVapour()
        {
            ChannelBitmap(_ImageRootDirectory + @"\IndianOceanWaterVapour", "EO_EUM_DAT_MSG_HRSEVIRI-IODC", "WV_062", "Dorranor - EUMETSAT - Meteosat 11 - 41.5 Degrees - SEVIRI - Water Vapour - ");
        }

        /// <summary>
        /// Makes one A3 PDF per past day: a 12 by 8 grid of the 96 quarter-hour slots. Each slot
        /// holds the resized image or an empty box. Today's date is skipped, and so is any day
        /// whose PDF already exists.
        /// </summary>
        public static void CloudMaskSheets(string targetDirectory, string productId, string fullText)
        {
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            // Spaces are removed and the date is appended below; "A - B - " gives "A-B-" followed
            // by the yyyy-MM-dd date and ".pdf".
            string fileLabel = fullText.Replace(" ", "");

            int dpi = 300;

            DateTime setionStartDate = (DateTime.Now.Date).AddDays(-_DaysBack);

            DataTable table = DAL.Create(_ConnectionString).Select("SELECT DataItems.CaptureTime, DataItemFiles.* FROM DataItems INNER JOIN DataItemFiles ON DataItems.DataItemId = DataItemFiles.DataItemId WHERE((DataItems.DataProductId = @DataProductId) AND (DataItemFiles.DataItemFileTypeId = 'CH') AND (DataItems.CaptureTime >= @CaptureTime)) ORDER BY DataItems.CaptureTime",
                productId, setionStartDate
                );

            // The key on CaptureTime is what lets Rows.Find look up a slot by its exact time
            // below.
            table = SetKeyRemovingDupRows(table, new string[] { "CaptureTime" }, true);

            float overallOuterPad = 3;
            float overallInnerPad = 18;
            float imageBoxSide = 32;
            float innerPad = 1.25F;
            // The grid pitch is 32 + 2 × 1.25 = 34.5 mm per cell.
            float imageBoxSidePlusPad = imageBoxSide + (innerPad * 2F);

            // Images are resized to the box size at the 300 dpi used for the sheet before placing.
            int pixels = PageSizes.MillimetersToPixels(imageBoxSide, dpi);
            Size resizedTargetSize = new Size(pixels, pixels);

            foreach (DateTime captureDate in GetCaptureDates(table))
            {
                if (captureDate.Date == DateTime.Now.Date)
                    continue;

                string targetFilename = targetDirectory + @"\" + fileLabel + captureDate.ToString("yyyy-MM-dd") + ".pdf";
                if (File.Exists(targetFilename))
                    continue;

                using (TempDirectory tempDirectory = new TempDirectory())
                {
                    PrintDoc printDoc = new PrintDoc("A3*");
                    printDoc.Text(fullText + captureDate.ToShortDateString(), "Arial, 24, Bold, Underline", 4, 4);

                    for (int i = 0; i < 96; ++i)
                    {
                        // i % 12 gives the column and i / 12 the row. For i = 13 that is column 1,
                        // row 1, at x = 3 + 1.25 + 34.5 = 38.75 and y = 18 + 1.25 + 34.5 = 53.75.
                        int modX = i % 12;
                        int modY = i / 12;

                        float posX = overallOuterPad + innerPad + (modX * imageBoxSidePlusPad);
                        float posY = overallInnerPad + innerPad + (modY * imageBoxSidePlusPad);

                        // Slot i is i × 15 minutes after midnight, so i = 13 is 03:15. Find needs
                        // an exact key match, so a capture stamped even a second off the quarter
                        // hour shows as an empty box.
                        DateTime itemDate = captureDate.AddMinutes(i * 15);
                        DataRow imageRow = table.Rows.Find(itemDate);
                        if (imageRow != null)
                        {
                            string sourceExt = imageRow.Field<string>("StoreExtention");
                            string sourceFilename = FileStore.FilePath(imageRow.Field<long>("DataItemFileId"), _MetSatStoreDireectory, sourceExt, false);
                            // The timestamp in the name keeps each slot's resized file separate
                            // within the temporary directory, which is removed with its contents
                            // at the end of the using block.
                            string resizedTarget = tempDirectory.Path + @"\" + Text.TimeStamp(itemDate) + sourceExt;
                            Drawing.Bitmaps.Resize(sourceFilename, resizedTargetSize, resizedTarget, System.Drawing.Imaging.ImageFormat.Png, System.Drawing.Imaging.PixelFormat.Format24bppRgb, dpi);
                            printDoc.Place(resizedTarget, posX, posY, 1F, 1);
                        }
                        else
                        {
                            // A missing capture is drawn as a plain box with Color.Black instead
                            // of an image.
                            printDoc.Rectangle(posX, posY, imageBoxSide, imageBoxSide, 0F, Color.Empty, Color.Black);
                        }

                        // Every cell gets a red frame 1.25 mm outside the image box, whether or
                        // not an image was found.
                        printDoc.Rectangle(posX - innerPad, posY - innerPad, imageBoxSidePlusPad, imageBoxSidePlusPad, 1F, Color.Red, Color.Empty);
                    }

                    Printer.Print(printDoc, "pdf", targetFilename, true);
                    // The last-write time is midnight of the sheet's day, which CleanUp later
                    // compares against its 45-day cutoff.
                    File.SetLastWriteTime(targetFilename, captureDate);

                    SaveThumbnalsFromDocument(printDoc, targetFilename, captureDate);
                }

                if (_TestMode)
                    break;
            }
        }

        /// <summary>
        /// Makes one A3 PDF per past day. It has 8 rows at 3-hour steps and one column per channel,
        /// with the same skipping rules, cell pitch and empty-box handling as CloudMaskSheets.
        /// </summary>
        public static void ChannelsSheets(string targetDirectory, string productId, string fullText)
        {
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            int dpi = 300;

            string fileLabel = fullText.Replace(" ", "");

            DateTime setionStartDate = (DateTime.Now.Date).AddDays(-_DaysBack);
            DataTable table = DAL.Create(_ConnectionString).Select("SELECT DataItems.CaptureTime, DataItemFiles.* FROM DataItems INNER JOIN DataItemFiles ON DataItems.DataItemId = DataItemFiles.DataItemId WHERE((DataItems.DataProductId = @DataProductId) AND (DataItemFiles.DataItemFileTypeId = 'CH') AND (DataItems.CaptureTime >= @CaptureTime)) ORDER BY DataItems.CaptureTime, DataItemFiles.Channel",
                productId, setionStartDate
                );

            // The composite key (CaptureTime, Channel) keeps one file per channel per time and
            // lets Find take both values together.
            table = SetKeyRemovingDupRows(table, new string[] { "CaptureTime", "Channel" }, true);

            DateTime[] captureDates = GetCaptureDates(table);

            // Array order sets the column order, and each name must equal a stored Channel value
            // exactly or its column stays empty.
            string[] channels = new string[] { "IR_016", "IR_039", "IR_087", "IR_097", "IR_108", "IR_120", "IR_134", "VIS006", "VIS008", "WV_062", "WV_073" };

            float channelColumnWidth = 20;
            float timeRowHeight = 18;

            float imageBoxSide = 32;
            float innerPad = 1.25F;
            float imageBoxSidePlusPad = imageBoxSide + (innerPad * 2F);

            int pixels = PageSizes.MillimetersToPixels(imageBoxSide, dpi);
            Size resizedTargetSize = new Size(pixels, pixels);

            foreach (DateTime captureDate in captureDates)
            {
                if (captureDate.Date == DateTime.Now.Date)
                    continue;

                string targetFilename = targetDirectory + @"\" + fileLabel + captureDate.ToString("yyyy-MM-dd") + ".pdf";
                if (File.Exists(targetFilename))
                    continue;

                using (TempDirectory tempDirectory = new TempDirectory())
                {
                    PrintDoc printDoc = new PrintDoc("A3*");
                    printDoc.Text(fullText + captureDate.ToShortDateString(), "Arial, 24, Bold, Underline", 4, 4);

                    for (int timeSlotIndex = 0; timeSlotIndex < 8; ++timeSlotIndex)
                    {
                        for (int channelIndex = 0; channelIndex < channels.Length; ++channelIndex)
                        {
                            string channel = channels[channelIndex];

                            // Columns start after a 20 mm margin. For channelIndex 10 the x
                            // position is 20 + 1.25 + 10 × 34.5 = 366.25.
                            float posX = channelColumnWidth + innerPad + (channelIndex * imageBoxSidePlusPad);
                            float posY = timeRowHeight + innerPad + (timeSlotIndex * imageBoxSidePlusPad);

                            // Rows are 00:00, 03:00 and so on through 21:00; timeSlotIndex 5 is
                            // 15:00.
                            DateTime itemDate = captureDate.AddHours(timeSlotIndex * 3);

                            DataRow imageRow = table.Rows.Find(new object[] { itemDate, channel });
                            if (imageRow != null)
                            {
                                string sourceExt = imageRow.Field<string>("StoreExtention");
                                string sourceFilename = FileStore.FilePath(imageRow.Field<long>("DataItemFileId"), _MetSatStoreDireectory, sourceExt, false);
                                // The channel is part of the name because the eleven files of one
                                // time slot share the same timestamp.
                                string resizedTarget = tempDirectory.Path + @"\" + Text.TimeStamp(itemDate) + "-" + channel + sourceExt;
                                Drawing.Bitmaps.Resize(sourceFilename, resizedTargetSize, resizedTarget, System.Drawing.Imaging.ImageFormat.Png, System.Drawing.Imaging.PixelFormat.Format24bppRgb, dpi);
                                printDoc.Place(resizedTarget, posX, posY, 1F, 1);
                            }
                            else
                            {
                                printDoc.Rectangle(posX, posY, imageBoxSide, imageBoxSide, 0F, Color.Empty, Color.Black);
                            }

                            printDoc.Rectangle(posX - innerPad, posY - innerPad, imageBoxSidePlusPad, imageBoxSidePlusPad, 1F, Color.Red, Color.Empty);
                        }
                    }

                    Printer.Print(printDoc, "pdf", targetFilename, true);
                    File.SetLastWriteTime(targetFilename, captureDate);

                    SaveThumbnalsFromDocument(printDoc, targetFilename, captureDate);
                }

                if (_TestMode)
                    break;
            }
        }

        /// <summary>
        /// For each listed hour of each day, makes a stamped full-size image, a JPEG and
        /// thumbnails. A failure is logged and the loop goes on to the next hour. Returns the
        /// number of images made.
        /// </summary>
        public static int FalseColourBitmap(string targetDirectory, string productId, string fullText, bool cropHrv, bool indian)
        {
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            // Hours are offsets from midnight of each capture day. The second view uses a window
            // that starts three hours earlier.
            int[] hours;
            if (!indian)
            {
                hours = new int[] { 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 };
            }
            else
            {
                hours = new int[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
            }

            string fileLabel = fullText.Replace(" ", "");

            DateTime setionStartDate = (DateTime.Now.Date).AddDays(-_DaysBack);
            // Unlike the sheets, this reads files of type 'SA' and keys them by time only.
            DataTable table = DAL.Create(_ConnectionString).Select("SELECT DataItems.CaptureTime, DataItemFiles.* FROM DataItems INNER JOIN DataItemFiles ON DataItems.DataItemId = DataItemFiles.DataItemId WHERE((DataItems.DataProductId = @DataProductId) AND (DataItemFiles.DataItemFileTypeId = 'SA') AND (DataItems.CaptureTime >= @CaptureTime)) ORDER BY DataItems.CaptureTime",
                productId, setionStartDate
                );

            table = SetKeyRemovingDupRows(table, new string[] { "CaptureTime" }, true);

            DateTime[] captureDates = GetCaptureDates(table);

            int count = 0;

            // Full images are stamped with the time alone; only the crops carry the caption too.
            if (!cropHrv)
                fullText = "";

            foreach (DateTime captureDate in captureDates)
            {
                foreach (int hour in hours)
                {
                    DateTime captureHour = captureDate.AddHours(hour);

                    DataRow sourceRow = table.Rows.Find(new object[] { captureHour });
                    if (sourceRow != null)
                    {
                        string filename = fileLabel + captureHour.ToString("yyyy-MM-dd-HH");
                        string text = fullText + captureHour.ToString();

                        string sourceExt = sourceRow.Field<string>("StoreExtention");
                        string sourceFilename = FileStore.FilePath(sourceRow.Field<long>("DataItemFileId"), _MetSatStoreDireectory, sourceExt, false);

                        // Each hour goes through three files. The .master.png comes from
                        // FalseColourProcess and the .png is the stamped copy; both are deleted
                        // below. Only the .jpg is kept, and its existence marks the hour as done.
                        string tempFilename = targetDirectory + @"\" + filename + ".master.png";

                        string pgmTemporary = targetDirectory + @"\" + filename + ".png";

                        string thumbTarget = targetDirectory + @"\" + filename + ".jpg";

                        if (!File.Exists(thumbTarget))
                        {
                            // x is the left edge of the crop and is used only when cropHrv is set.
                            // It is 946 at 15:00 and 3784 at 18:00 for the first view, and 2838 at
                            // 15:00 for the other. Every other hour crops from 0.
                            int x = 0;
                            if (!indian)
                            {
                                if (hour == 15)
                                    x = 946;
                                if (hour == 18)
                                    x = 3784;
                            }
                            else
                            {
                                if (hour == 15)
                                    x = 2838;
                            }

                            try
                            {
                                FalseColourProcess(sourceFilename, tempFilename, x, cropHrv);

                                StampImage(tempFilename, pgmTemporary, _LogoFilename, text, Color.DeepSkyBlue);

                                Size doSize = Drawing.Bitmaps.Dimensions(pgmTemporary);
                                // Resizing to its own dimensions only re-encodes the stamped PNG
                                // as a 300 dpi JPEG.
                                Drawing.Bitmaps.Resize(pgmTemporary, doSize, thumbTarget, ImageFormat.Jpeg, PixelFormat.Format24bppRgb, 300);

                                File.SetLastWriteTime(thumbTarget, captureHour);

                                SaveTumbnailsFromBitmap(pgmTemporary, captureHour);

                                count++;
                            }
                            catch (Exception e)
                            {
                                // A failed hour is logged and not counted. No .jpg is written, so
                                // the next run tries it again.
                                Log.Error("FalseColourBitmap: " + captureHour.ToString() + ", " + sourceFilename, e);
                            }

                            // This runs after both success and failure, so no intermediate PNG is
                            // left behind.
                            if (File.Exists(tempFilename))
                                File.Delete(tempFilename);

                            if (File.Exists(pgmTemporary))
                                File.Delete(pgmTemporary);

                            // This returns after the first attempted hour, even one that failed.
                            if (_TestMode)
                                return count;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Unpacks one archive into a temporary directory and runs Xrit2Pic over its single inner
        /// folder. It converts the one result file to a 600 dpi PNG, then crops or copies it to
        /// targetFilename. Fewer or more than one subfolder or result throws ApplicationException,
        /// which FalseColourBitmap catches and logs. Everything temporary goes with the
        /// TempDirectory at the end.
        /// </summary>
        private static void FalseColourProcess(string sourceArchiveFilename, string targetFilename, int x, bool hrvlum)
        {
            int dpi = 600;

            using (TempDirectory tempDirectory = new TempDirectory())
            {
                string sourcePath = tempDirectory + @"\source";
                Directory.CreateDirectory(sourcePath);

                string resultPath = tempDirectory + @"\processed";
                Directory.CreateDirectory(resultPath);

                string targetPath = tempDirectory + @"\image";
                Directory.CreateDirectory(targetPath);

                Archive.Extract(sourceArchiveFilename, sourcePath);

                string[] innerPaths = Directory.GetDirectories(sourcePath);
                if (innerPaths.Length != 1)
                    throw new ApplicationException("Not one sub Directory");

                sourcePath = innerPaths[0];

                string[] sourceFiles = Directory.GetFiles(sourcePath);

                string compose = "-compose";
                // hrvlum adds the "-hrvlum" option and also selects cropping below.
                if (hrvlum)
                {
                    compose += " -hrvlum";
                }

                Xrit2Pic.Run(Directory.GetFiles(sourcePath), resultPath, compose);

                string[] resultFiles = Directory.GetFiles(resultPath);

                if (resultFiles.Length != 1)
                    throw new ApplicationException("Not one result file: " + resultFiles.Length);

                string resultFilename = resultFiles[0];

                string pgmTarget = targetPath + @"\" + Path.GetFileNameWithoutExtension(resultFilename) + ".png";

                Drawing.PGM.Convert(resultFilename, pgmTarget, ImageFormat.Png, dpi);

                if (_TestMode)
                {
                    if (hrvlum)
                        File.Copy(pgmTarget, targetFilename + ".FULL.png");
                }

                if (hrvlum)
                {
                    // The crop is 3840 by 2160 pixels from (x, 0); with x = 946 it covers columns
                    // 946 to 4785.
                    Drawing.Bitmaps.Crop(pgmTarget, targetFilename, x, 0, 3840, 2160, dpi);
                }
                else
                {
                    // File.Copy without overwrite throws if the target exists. The caller deletes
                    // its .master.png after every attempt, so the target is normally absent.
                    File.Copy(pgmTarget, targetFilename);
                }
            }
        }

        /// <summary>
        /// Stamps every 3-hourly image of one channel with the logo and its time, then writes the
        /// JPEG and thumbnails. Returns the number of images made.
        /// </summary>
        public static int ChannelBitmap(string targetDirectory, string productId, string channel, string fullText)
        {
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            string fileLabel = fullText.Replace(" ", "");

            DateTime setionStartDate = (DateTime.Now.Date).AddDays(-_DaysBack);
            // Rows are selected by channel rather than by file type, one keyed row per capture
            // time.
            DataTable table = DAL.Create(_ConnectionString).Select("SELECT DataItems.CaptureTime, DataItemFiles.* FROM DataItems INNER JOIN DataItemFiles ON DataItems.DataItemId = DataItemFiles.DataItemId WHERE((DataItems.DataProductId = @DataProductId) AND (DataItemFiles.Channel = @Channel) AND (DataItems.CaptureTime >= @CaptureTime)) ORDER BY DataItems.CaptureTime",
                productId, channel, setionStartDate
                );

            table = SetKeyRemovingDupRows(table, new string[] { "CaptureTime" }, true);

            DateTime[] captureDates = GetCaptureDates(table);

            int count = 0;

            int[] hours = new int[] { 0, 3, 6, 9, 12, 15, 18, 21 };

            foreach (DateTime captureDate in captureDates)
            {
                foreach (int hour in hours)
                {
                    DateTime captureHour = captureDate.AddHours(hour);

                    DataRow sourceRow = table.Rows.Find(new object[] { captureHour });
                    if (sourceRow != null)
                    {
                        string filename = fileLabel + captureHour.ToString("yyyy-MM-dd-HH");
                        // Only the time is stamped; fullText here serves just as the file-name
                        // label.
                        string text = captureHour.ToString();

                        string sourceExt = sourceRow.Field<string>("StoreExtention");
                        string sourceFilename = FileStore.FilePath(sourceRow.Field<long>("DataItemFileId"), _MetSatStoreDireectory, sourceExt, false);

                        string pgmTemporary = targetDirectory + @"\" + filename + ".png";

                        string thumbTarget = targetDirectory + @"\" + filename + ".jpg";

                        if (!File.Exists(thumbTarget))
                        {
                            // The size is read from the source, so the JPEG keeps the source's
                            // pixel size even if the stamped PNG differs.
                            Size doSize = Drawing.Bitmaps.Dimensions(sourceFilename);

                            // Unlike FalseColourBitmap there is no catch here, so an exception
                            // ends the whole run.
                            StampImage(sourceFilename, pgmTemporary, _LogoFilename, text, Color.Yellow);

                            Drawing.Bitmaps.Resize(pgmTemporary, doSize, thumbTarget, ImageFormat.Jpeg, PixelFormat.Format24bppRgb, 300);

                            File.SetLastWriteTime(thumbTarget, captureHour);

                            SaveTumbnailsFromBitmap(pgmTemporary, captureHour);

                            File.Delete(pgmTemporary);

                            count++;

                            if (_TestMode)
                                return count;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Lays the source image out on a 210 mm page. The logo goes 2.5 mm from the top-left
        /// corner, and the text sits in a right-aligned box from 45 mm to 207.5 mm, that is 210 −
        /// 2.5. The page is printed as a 600 dpi bitmap. The printer takes the file name and dpi as
        /// one comma-separated string.
        /// </summary>
        public static void StampImage(string sourceFilename, string targetFilename, string logoFilename, string text, Color colour)
        {
            int targetDpi = 600;
            float paperSizeMm = 210;

            PrintDoc printDoc = new PrintDoc(sourceFilename, paperSizeMm);

            float pad = 2.5F;

            printDoc.Place(logoFilename, pad, pad, 1F, 1);

            printDoc.TextBox(text, "Rockwell, 12", 45, pad, paperSizeMm - (45 + pad), 50, colour, StringAlignment.Far);

            Printer.Print(printDoc, "bitmap", targetFilename + ", " + targetDpi, true);
        }

        /// <summary>
        /// Renders the document twice, at a dpi chosen so its width comes out 960 and then 480
        /// pixels wide. The extension is replaced, so "sheet.pdf" gives "sheet.thumb960.jpg" and
        /// "sheet.thumb480.jpg". A name with no dot makes Substring throw.
        /// </summary>
        public static void SaveThumbnalsFromDocument(PrintDoc doc, string filename, DateTime lastWriteTime)
        {
            int[] sizes = new int[] { 960, 480 };

            string filenameSansExtention = filename.Substring(0, filename.LastIndexOf("."));
            foreach (int size in sizes)
            {
                string thumFilename = filenameSansExtention + ".thumb" + size + ".jpg";

                float dpi = PageSizes.MillimetersToDpi(doc.Width, size);

                Printer.Print(doc, "bitmap", thumFilename + ", " + dpi, true);

                File.SetLastWriteTime(thumFilename, lastWriteTime);
            }
        }

        /// <summary>
        /// Scales to widths of 960 and 480, keeping the aspect ratio. A 3840 × 2160 source gives
        /// 960 × 540 and 480 × 270. Decimal arithmetic with Math.Round rounds a half pixel to the
        /// even neighbour. Files are named like those of SaveThumbnalsFromDocument and written at
        /// 72 dpi.
        /// </summary>
        public static void SaveTumbnailsFromBitmap(string filename, DateTime lastWriteTime)
        {
            int[] sizes = new int[] { 960, 480 };

            string filenameSansExtention = filename.Substring(0, filename.LastIndexOf("."));

            Size sourceSize = Drawing.Bitmaps.Dimensions(filename);

            foreach (int size in sizes)
            {
                decimal targetHeightD = sourceSize.Height * (size / (decimal)sourceSize.Width);

                Size targetSize = new Size(size, (int)Math.Round(targetHeightD, 0));

                string thumFilename = filenameSansExtention + ".thumb" + size + ".jpg";

                Drawing.Bitmaps.Resize(filename, targetSize, thumFilename, ImageFormat.Jpeg, PixelFormat.Format24bppRgb, 72);

                File.SetLastWriteTime(thumFilename, lastWriteTime);
            }
        }

        /// <summary>
        /// Returns each distinct midnight date in the table, ascending. An empty table gives an
        /// empty array, and the workers then produce nothing.
        /// </summary>
        public static DateTime[] GetCaptureDates(DataTable table)
        {
            List<DateTime> dates = new List<DateTime>();
            foreach (DataRow row in table.Rows)
            {
                DateTime date = ((DateTime)row["CaptureTime"]).Date;
                if (!dates.Contains(date))
                    dates.Add(date);
            }

            dates.Sort();

            return dates.ToArray();
        }

        /// <summary>
        /// Copies rows into a keyed table, keeping the first row seen for each key value. Reversing
        /// first means the last row in query order wins. If rows at 12:00 come back as A then B, B
        /// is imported and A is skipped.
        /// </summary>
        public static DataTable SetKeyRemovingDupRows(DataTable table, string[] keyColumnNames, bool importRowsFromEnd)
        {
            // Clone to a plain DataTable so we can add PK

            DataTable newTable = table.Clone();

            DataColumn[] dataColumns = new DataColumn[keyColumnNames.Length];
            for (int i = 0; i < keyColumnNames.Length; ++i)
            {
                dataColumns[i] = newTable.Columns[keyColumnNames[i]];
            }

            // Clone copies only the schema, so setting the key here cannot fail on existing
            // duplicates.
            newTable.PrimaryKey = dataColumns;

            List<DataRow> rows = new List<DataRow>();

            foreach (DataRow row in table.Rows)
                rows.Add(row);

            if (importRowsFromEnd)
                rows.Reverse();

            // One array is reused for every row; Find reads it straight away, so no earlier values
            // linger.
            object[] keyValues = new object[keyColumnNames.Length];

            foreach (DataRow row in rows)
            {
                for (int i = 0; i < keyValues.Length; ++i)
                {
                    keyValues[i] = row[keyColumnNames[i]];
                }

                if (newTable.Rows.Find(keyValues) == null)
                    newTable.ImportRow(row);
            }

            return newTable;
        }

        /// <summary>
        /// Deletes files whose last-write time is before midnight 45 days ago. It looks in the
        /// direct subfolders of _ImageRootDirectory only, not in the root or deeper. Because the
        /// workers set last-write times to capture times, age is measured from capture, not from
        /// creation.
        /// </summary>
        public static void CleanUp()
        {
            DateTime now = DateTime.Now.Date;
            DateTime oldestDate = now.AddDays(-45);

            int count = 0;
            foreach (string directoryPath in Directory.GetDirectories(_ImageRootDirectory))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);

                foreach (FileInfo fileInfo in dirInfo.GetFiles())
                {
                    if (fileInfo.LastWriteTime < oldestDate)
                    {
                        fileInfo.Delete();
                        ++count;
                    }

                }
            }

            Log.Finish("Web Images Back, Clean Up, Deleted: " + count);
        }
    }
} 
