using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Dorranor.Drawing;
using Dorranor.Io;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Dorranor.Printing
{
    public static class Printer
    {
        /// <summary>
        /// A PDF page is one raster image at this dpi, so its text is not selectable.
        /// </summary>
        private const float PdfDpi = 300;

        /// <summary>
        /// Prints the page to "pdf" (target: the file) or to "bitmap" (target: "file, dpi"; the
        /// format from the extension). Without overwrite a file already there throws.
        /// </summary>
        public static void Print(PrintDoc doc, string printer, string target, bool overwrite)
        {
            if (printer == "pdf")
            {
                string filename = Files.PlatformPath(target);
                CheckOverwrite(filename, overwrite);

                using (TempDirectory tempDirectory = new TempDirectory())
                {
                    // The .jpg extension makes Render write JPEG.
                    string page = Path.Combine(tempDirectory.Path, "page.jpg");
                    Render(doc, page, PdfDpi);

                    using (PdfDocument pdf = new PdfDocument())
                    {
                        PdfPage pdfPage = pdf.AddPage();
                        pdfPage.Width = XUnit.FromMillimeter(doc.Width);
                        pdfPage.Height = XUnit.FromMillimeter(doc.Height);

                        using (XGraphics graphics = XGraphics.FromPdfPage(pdfPage))
                        using (XImage image = XImage.FromFile(page))
                        {
                            // The image is stretched to the whole page in points, so the page size
                            // follows doc, not the image.
                            graphics.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                        }

                        pdf.Save(filename);
                    }
                }
            }
            else if (printer == "bitmap")
            {
                // The last comma splits the target, so the file name may hold commas. Without a
                // comma, Substring throws ArgumentOutOfRangeException.
                int comma = target.LastIndexOf(',');
                string filename = Files.PlatformPath(target.Substring(0, comma).Trim());
                float dpi = float.Parse(target.Substring(comma + 1).Trim(), CultureInfo.InvariantCulture);

                // A malformed target throws before the file is checked.
                CheckOverwrite(filename, overwrite);
                Render(doc, filename, dpi);
            }
            else
            {
                throw new ArgumentException("Printer; unknown printer: " + printer);
            }
        }

        private static void CheckOverwrite(string filename, bool overwrite)
        {
            if (!overwrite && File.Exists(filename))
                throw new IOException("Printer; file exists: " + filename);
        }

        private static void Render(PrintDoc doc, string filename, float dpi)
        {
            int width = PageSizes.MillimetersToPixels(doc.Width, dpi);
            int height = PageSizes.MillimetersToPixels(doc.Height, dpi);

            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                // The dpi is stored in the image file along with the pixels.
                bitmap.SetResolution(dpi, dpi);

                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // Parts of the page with no items stay white.
                    graphics.Clear(Color.White);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The graphics stays in pixels. For example, 300 dpi gives 11.81 pixels per
                    // millimetre.
                    doc.Render(graphics, dpi / 25.4F);
                }

                string extention = Path.GetExtension(filename).ToLowerInvariant();
                // Any other extension, or none, gives JPEG.
                ImageFormat format = extention == ".png" ? ImageFormat.Png : extention == ".bmp" ? ImageFormat.Bmp : ImageFormat.Jpeg;
                Bitmaps.Save(bitmap, filename, format);
            }
        }
    }
}
