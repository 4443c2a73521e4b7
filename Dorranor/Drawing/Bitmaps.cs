/*
 * Gives bitmaps their palettes, copies their raw bits in and out, and writes resized or cropped
 * copies of image files. Resize and Crop both open the source and pass to Draw, which renders the
 * chosen source rectangle into a new bitmap of the target size and resolution. Every file that is
 * written goes through Save. For a PNG, Save re-encodes in memory and inserts a pHYs chunk that
 * carries the bitmap's dpi, with its CRC computed by Crc32. Paths pass through Files.PlatformPath
 * before GDI+ sees them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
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
            // Entry i is grey i, so a pixel byte reads as its own brightness.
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
            // The palette that the getter returns takes effect only once it is assigned back
            // below.
            ColorPalette palette = bitmap.Palette;
            // Stops at the shorter of the two lengths, so extra colours are dropped and entries
            // past the array keep their old colour.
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
                // Stride counts each row with its padding to 4 bytes: 10 pixels at 8 bits give a
                // stride of 12, so a height of 5 gives 60 bytes.
                byte[] data = new byte[Math.Abs(bitmapData.Stride) * bitmap.Height];
                Marshal.Copy(bitmapData.Scan0, data, 0, data.Length);
                return data;
            }
            finally
            {
                // Unlocked in finally, so a failed copy does not leave the bitmap locked.
                bitmap.UnlockBits(bitmapData);
            }
        }

        public static void WriteBitmapData(Bitmap bitmap, byte[] data, PixelFormat pixelFormat)
        {
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, pixelFormat);
            try
            {
                // Copies no more than the locked buffer holds; a shorter array fills only the
                // first bytes.
                Marshal.Copy(data, 0, bitmapData.Scan0, Math.Min(data.Length, Math.Abs(bitmapData.Stride) * bitmap.Height));
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }

        public static Size Dimensions(string filename)
        {
            // The using releases the file as soon as the size has been read.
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
                // A crop always becomes a 24-bit PNG whose size matches the cut.
                Draw(source, new Rectangle(x, y, width, height), new Size(width, height), targetFilename, ImageFormat.Png, PixelFormat.Format24bppRgb, dpi);
            }
        }

        private static void Draw(Image source, Rectangle sourceRectangle, Size size, string targetFilename, ImageFormat format, PixelFormat pixelFormat, float dpi)
        {
            using (Bitmap target = new Bitmap(size.Width, size.Height, pixelFormat))
            {
                target.SetResolution(dpi, dpi);

                // Graphics.FromImage takes no indexed pixel format, so pixelFormat has to be a
                // non-indexed one here.
                using (Graphics graphics = Graphics.FromImage(target))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Maps the source rectangle onto the whole target and scales it to fit.
                    graphics.DrawImage(source, new Rectangle(0, 0, size.Width, size.Height), sourceRectangle, GraphicsUnit.Pixel);
                }

                Save(target, targetFilename, format);
            }
        }

        /// <summary>
        /// Saves the bitmap; a PNG keeps its dpi in a pHYs chunk, which libgdiplus does not write.
        /// </summary>
        internal static void Save(Bitmap bitmap, string filename, ImageFormat format)
        {
            filename = Files.PlatformPath(filename);

            // Other formats are saved as GDI+ writes them.
            if (!format.Equals(ImageFormat.Png))
            {
                bitmap.Save(filename, format);
                return;
            }

            byte[] png;
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, format);
                png = stream.ToArray();
            }

            // Signature (8) and IHDR (4 length, 4 type, 13 data, 4 CRC) come first.
            const int afterHeader = 33;
            // Dots per inch to dots per metre: 72 dpi is 72 / 0.0254 = 2834.6, which rounds to
            // 2835. The horizontal value serves for both axes.
            uint pixelsPerMetre = (uint)Math.Round(bitmap.HorizontalResolution / 0.0254);

            // 4 bytes of length, 4 of type, 9 of data (X and Y pixels per metre and the unit) and
            // 4 of CRC give 21.
            byte[] chunk = new byte[21];
            WriteBigEndian(chunk, 0, 9);
            Encoding.ASCII.GetBytes("pHYs", 0, 4, chunk, 4);
            WriteBigEndian(chunk, 8, pixelsPerMetre);
            WriteBigEndian(chunk, 12, pixelsPerMetre);
            chunk[16] = 1; // the unit is the metre
            // The CRC covers the type and data, 4 + 9 = 13 bytes from offset 4, but not the
            // length.
            WriteBigEndian(chunk, 17, Crc32(chunk, 4, 13));

            using (FileStream file = File.Create(filename))
            {
                // The chunk goes straight after IHDR, before the image data, which is where PNG
                // puts pHYs.
                file.Write(png, 0, afterHeader);
                file.Write(chunk, 0, chunk.Length);
                file.Write(png, afterHeader, png.Length - afterHeader);
            }
        }

        private static void WriteBigEndian(byte[] data, int offset, uint value)
        {
            // Most significant byte first, as PNG orders its integers: 9 becomes 00 00 00 09.
            for (int i = 0; i < 4; i++)
                data[offset + i] = (byte)(value >> (24 - 8 * i));
        }

        private static uint Crc32(byte[] data, int offset, int count)
        {
            // The CRC-32 that PNG uses: it starts at all ones, shifts out the low bit with the
            // reflected polynomial 0xEDB88320, and is complemented at the end.
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
