/*
 * Renders a cloud-mask GRIB message into a 3712 × 3712 indexed PNG. The data section is read as
 * packed 2-bit values, four per byte with the highest bit pair first. Each value is inverted and
 * written into the image rotated by 180 degrees. The byte-array overload parses the message with
 * GRIB first.
 */
using System;
using System.Drawing;
using System.Web;
using System.Drawing.Imaging;
using System.Data.SqlClient;

using Dorranor.Drawing;
using Dorranor.Io;
using Dorranor.Data;

namespace Dorranor.MetSat
{
    public class CLM
    {
        public static void ProcessGRIB(byte[] gribData, String targetFilename)
        {
            ProcessGRIB(new GRIB(gribData), targetFilename);
        }

        public static void ProcessGRIB(GRIB grib, String targetFilename)
        {
            PixelFormat pixelFormat = PixelFormat.Format8bppIndexed;

            int width = 3712; // pixels
            int height = 3712; // pixels

            Color[] palette = new Color[256];
            for (int p = 0; p < 256; p++)
            {
                palette[p] = Color.Yellow;
            }
            // Only indexes 0 to 3 can occur, since each value is two bits, so the yellow fill in
            // the other entries never shows.
            palette[0] = Color.Black;
            palette[1] = Color.White;
            palette[2] = Color.Green;
            palette[3] = Color.Blue;

            using (Bitmap bitmap = new Bitmap(width, height, pixelFormat))
            {
                Bitmaps.SetPalette(bitmap, palette);

                byte[] rasterData = Bitmaps.ReadBitmapData(bitmap, pixelFormat);

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Trace for pixel 5: bit 10, byte 1, pair 1, mask 0x30 and shift 4, giving
                        // bits 5 and 4 of byte 1; a raw 3 then becomes index 0, black. Data must
                        // hold at least 3,444,736 bytes, or the indexing throws.
                        Int32 bitPosition = ((y * width) + x) * 2;
                        Int32 byteIndex = bitPosition / 8;

                        Int32 bitOffset = bitPosition % 8;
                        bitOffset /= 2;

                        int pixelBits = 3 << ((3 - bitOffset) * 2);

                        int value = grib.Data[byteIndex];
                        value &= pixelBits;
                        value >>= (3 - bitOffset) * 2;
                        value = 3 - value; // Dark is high

                        // Flipping both y and x puts the first data value in the bottom-right
                        // corner of the image.
                        Int32 rasterIndex = (((height - 1) - y) * width) + ((width - 1) - x);

                        rasterData[rasterIndex] = (byte)value;
                    }
                }

                Bitmaps.WriteBitmapData(bitmap, rasterData, pixelFormat);

                bitmap.Save(targetFilename, ImageFormat.Png);
            }
        }
    }
}
