using System;

namespace Dorranor.Printing
{
    public static class PageSizes
    {
        public static int MillimetersToPixels(float millimeters, float dpi)
        {
            return (int)Math.Round(millimeters / 25.4 * dpi);
        }

        /// <summary>
        /// The dpi at which the length in millimetres takes the given pixels.
        /// </summary>
        public static float MillimetersToDpi(float millimeters, int pixels)
        {
            return (float)(pixels / (millimeters / 25.4));
        }
    }
}
