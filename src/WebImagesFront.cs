/*
 * Lists the newest generated images of one product folder for web pages. It finds *.thumb960.jpg
 * files, derives the sibling thumbnail and target names from each, and maps them to URLs under the
 * configured web root. SetLinkImage uses the newest entry to set a hyperlink's image and tooltip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Web;

using Dorranor;
using Dorranor.Data;
using Dorranor.Printing;
using Dorranor.Io;
using Dorranor.Drawing;

namespace Dorranor.MetSat
{
    public class WebImagesFront
    {
        public static string _ImageRootDirectory = Config.Get("MetSatWeb.FilePath");
        public static string _ImageRootUrl = Config.Get("MetSatWeb.WebPath");

        /// <summary>
        /// Rows come newest first, up to maxCount. Only the first maxTargetCount rows get a target
        /// URL; the rest get "". The title is the file name with every "-" spaced out, so
        /// "Sheet-Day" becomes "Sheet - Day".
        /// </summary>
        public static DataTable ProductImagesTable(string product, string targetExtention, int maxCount, int maxTargetCount)
        {
            string thumb960Ext = ".thumb960.jpg";

            string[] files = GetDescendingFilenames(product, "*" + thumb960Ext, maxCount);

            DataTable table = TextTable.ReadText(new string[] { "Thumb960\tThumb480\tTarget\tTitle", "String\t\tString\t\tString\tString" });

            foreach (string file in files)
            {
                // Removing ".thumb960.jpg" leaves the shared prefix from which the other names are
                // rebuilt.
                string targetPrefix = file.Substring(0, file.Length - thumb960Ext.Length);
                string targetPath = targetPrefix + targetExtention;
                string thumb480 = targetPrefix + ".thumb480.jpg";
                string thumb960 = targetPrefix + ".thumb960.jpg";

                string thumb480Url = MapUrl(thumb480);
                string thumb960Url = MapUrl(thumb960);

                string targetUrl = "";
                if (table.Rows.Count < maxTargetCount)
                    targetUrl = MapUrl(targetPath);

                string title = Path.GetFileName(targetPrefix).Replace("-", " - ");

                table.Rows.Add(thumb960Url, thumb480Url, targetUrl, title);

            }

            return table;
        }

        public static string MapUrl(string filename)
        {
            // The path must lie under _ImageRootDirectory. The root and the separator after it are
            // cut off, then backslashes become slashes. Root + "\FalseColour\a.jpg" becomes
            // WebPath + "FalseColour/a.jpg"; no slash is inserted, so WebPath supplies any needed
            // separator.
            string sub = filename.Substring(_ImageRootDirectory.Length + 1);
            return _ImageRootUrl + sub.Replace(@"\", "/");
        }

        /// <summary>
        /// Takes names from the end of the sorted list, so with date-stamped names sharing a prefix
        /// the newest come first. Because the check follows an add, a count of 0 never matches and
        /// every file is returned. A missing folder returns an empty array.
        /// </summary>
        public static string[] GetDescendingFilenames(string product, string pattern, int count)
        {
            string path = _ImageRootDirectory + @"\" + product;

            if (!Directory.Exists(path))
                return new string[0];

            List<string> files = new List<string>(Directory.GetFiles(path, pattern));

            files.Sort();

            List<string> results = new List<string>();
            for (int i = files.Count - 1; i >= 0; --i)
            {
                results.Add(files[i]);

                if (results.Count == count)
                    break;
            }

            return results.ToArray();
        }

        public static void SetLinkImage(System.Web.UI.WebControls.HyperLink hyperLink, string product, int size)
        {
            // Only the newest row is needed. size must be 960 or 480, since it selects the
            // "Thumb960" or "Thumb480" column; if the product has no images the link is left
            // unchanged.
            DataTable table = ProductImagesTable(product, ".dat", 1, 1);

            if (table.Rows.Count == 0)
                return;

            DataRow row = table.Rows[0];

            hyperLink.ImageUrl = (string)row["Thumb" + size];
            hyperLink.ToolTip = (string)row["Title"];
        }
    }
}
