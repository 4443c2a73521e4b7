/*
 * Converts a binary grey map file into an image file. It reads the whole file, takes four header
 * tokens (magic, width, height and maximum value) while skipping white space and # comments, and
 * refuses anything but P5 with a maximum of 255 or less. It then copies the tightly packed rows
 * into an 8-bit indexed bitmap with a grey palette and saves it through Bitmaps.Save, so a PNG
 * keeps its dpi.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Dorranor.Io;

namespace Dorranor.Drawing
{
    public static class PGM
    {
        /// <summary>
        /// A binary (P5) grey map with values up to 255 to an indexed grey image at the dpi.
        /// </summary>
        public static void Convert(string pgmFilename, string targetFilename, ImageFormat format, float dpi)
        {
            byte[] data = File.ReadAllBytes(Files.PlatformPath(pgmFilename));

            int position = 0;
            string[] header = new string[4];
            for (int i = 0; i < header.Length; i++)
                header[i] = Token(data, ref position);

            if (header[0] != "P5" || int.Parse(header[3]) > 255)
                throw new ApplicationException("PGM; not an 8-bit binary grey map: " + pgmFilename);

            int width = int.Parse(header[1]);
            int height = int.Parse(header[2]);
            // Token stops on the white space after the maximum value without taking it. Only that
            // one byte is skipped, because the pixel bytes that follow may themselves have
            // white-space values such as 10 or 32.
            position++; // the single white space before the pixels

            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed))
            {
                bitmap.SetResolution(dpi, dpi);
                Bitmaps.SetPalette(bitmap);

                // The bits are read first to get a buffer that already has the bitmap's padded
                // stride.
                byte[] pixels = Bitmaps.ReadBitmapData(bitmap, PixelFormat.Format8bppIndexed);
                // E.g. width 10 gives a stride of 12: row y is copied to y * 12, and its last 2
                // bytes stay padding.
                int stride = pixels.Length / height;
                for (int y = 0; y < height; y++)
                    Array.Copy(data, position + y * width, pixels, y * stride, width);

                Bitmaps.WriteBitmapData(bitmap, pixels, PixelFormat.Format8bppIndexed);
                Bitmaps.Save(bitmap, targetFilename, format);
            }
        }

        private static string Token(byte[] data, ref int position)
        {
            while (true)
            {
                // Each pass skips white space. When a '#' follows, the pass runs to the '\n' and
                // then loops, since the '\n' is white space that the next pass skips.
                while (char.IsWhiteSpace((char)data[position]))
                    position++;

                if (data[position] != '#')
                    break;

                while (data[position] != '\n')
                    position++;
            }

            StringBuilder token = new StringBuilder();
            while (!char.IsWhiteSpace((char)data[position]))
                token.Append((char)data[position++]);

            return token.ToString();
        }
    }
}
