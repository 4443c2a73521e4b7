using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Dorranor.Io;

namespace Dorranor.Drawing
{
    /// <summary>
    /// Small JPEG copies of store images, under the folder and URL that the settings
    /// key + ".FilePath" and key + ".WebPath" give.
    /// </summary>
    public class ThumbNails
    {
        private const int Side = 200;

        private readonly string _FilePath;
        private readonly string _WebPath;

        public ThumbNails(string configKey)
        {
            _FilePath = Config.Get(configKey + ".FilePath");
            _WebPath = Config.Get(configKey + ".WebPath");
        }

        /// <summary>
        /// {thumbnail URL, thumbnail file} of a store file, named by its folder and name in the
        /// store. A file that is no image has neither: "" and null. With create the thumbnail is
        /// made.
        /// </summary>
        public string[] WebAndFilePath(string storePath, bool create)
        {
            string extention = Path.GetExtension(storePath).ToLowerInvariant();
            if (extention != ".png" && extention != ".jpg" && extention != ".jpeg" && extention != ".gif" && extention != ".bmp")
                return new string[] { "", null };

            storePath = Files.PlatformPath(storePath);
            string folder = Path.GetFileName(Path.GetDirectoryName(storePath));
            string name = Path.GetFileNameWithoutExtension(storePath) + ".jpg";

            string file = Path.Combine(Path.Combine(Files.PlatformPath(_FilePath), folder), name);
            string url = _WebPath + folder + "/" + name;

            if (create)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));

                Size size = Bitmaps.Dimensions(storePath);
                double scale = Math.Min(1.0, (double)Side / Math.Max(size.Width, size.Height));
                Size thumbSize = new Size(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));

                Bitmaps.Resize(storePath, thumbSize, file, ImageFormat.Jpeg, PixelFormat.Format24bppRgb, 72);
            }

            return new string[] { url, file };
        }
    }
}
