using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Dorranor.Io;

namespace Dorranor.Drawing
{
    public static class Bitmaps
    {
        /// <summary>
        /// A grey ramp, black at 0 and white at 255.
        /// </summary>
        public static void SetPalette(Bitmap bitmap)
        {
            Color[] colours = new Color[256];
            for (int i = 0; i < colours.Length; i++)
                colours[i] = Color.FromArgb(i, i, i);

            SetPalette(bitmap, colours);
        }

        /// <summary>
        /// From 768 bytes of red, green, blue triples, as in an Adobe colour table.
        /// </summary>
        public static void SetPalette(Bitmap bitmap, byte[] rgb)
        {
            Color[] colours = new Color[256];
            for (int i = 0; i < colours.Length; i++)
                colours[i] = Color.FromArgb(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]);

            SetPalette(bitmap, colours);
        }

        public static void SetPalette(Bitmap bitmap, Color[] colours)
        {
            ColorPalette palette = bitmap.Palette;
            for (int i = 0; i < palette.Entries.Length && i < colours.Length; i++)
                palette.Entries[i] = colours[i];

            bitmap.Palette = palette;
        }

        /// <summary>
        /// The bitmap's bits as they are: stride times height bytes.
        /// </summary>
        public static byte[] ReadBitmapData(Bitmap bitmap, PixelFormat pixelFormat)
        {
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, pixelFormat);
            try
            {
                byte[] data = new byte[Math.Abs(bitmapData.Stride) * bitmap.Height];
                Marshal.Copy(bitmapData.Scan0, data, 0, data.Length);
                return data;
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }

        public static void WriteBitmapData(Bitmap bitmap, byte[] data, PixelFormat pixelFormat)
        {
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, pixelFormat);
            try
            {
                Marshal.Copy(data, 0, bitmapData.Scan0, Math.Min(data.Length, Math.Abs(bitmapData.Stride) * bitmap.Height));
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }

        public static Size Dimensions(string filename)
        {
            using (Image image = Image.FromFile(Files.PlatformPath(filename)))
            {
                return image.Size;
            }
        }

        /// <summary>
        /// Draws the image at the given size into a new bitmap and saves it at the dpi.
        /// </summary>
        public static void Resize(string sourceFilename, Size size, string targetFilename, ImageFormat format, PixelFormat pixelFormat, float dpi)
        {
            using (Image source = Image.FromFile(Files.PlatformPath(sourceFilename)))
            {
                Draw(source, new Rectangle(0, 0, source.Width, source.Height), size, targetFilename, format, pixelFormat, dpi);
            }
        }

        /// <summary>
        /// Saves the part of the image at x, y, width by height as a PNG at the dpi.
        /// </summary>
        public static void Crop(string sourceFilename, string targetFilename, int x, int y, int width, int height, float dpi)
        {
            using (Image source = Image.FromFile(Files.PlatformPath(sourceFilename)))
            {
                Draw(source, new Rectangle(x, y, width, height), new Size(width, height), targetFilename, ImageFormat.Png, PixelFormat.Format24bppRgb, dpi);
            }
        }

        private static void Draw(Image source, Rectangle sourceRectangle, Size size, string targetFilename, ImageFormat format, PixelFormat pixelFormat, float dpi)
        {
            using (Bitmap target = new Bitmap(size.Width, size.Height, pixelFormat))
            {
                target.SetResolution(dpi, dpi);

                using (Graphics graphics = Graphics.FromImage(target))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, new Rectangle(0, 0, size.Width, size.Height), sourceRectangle, GraphicsUnit.Pixel);
                }

                target.Save(Files.PlatformPath(targetFilename), format);
            }
        }
    }
}
