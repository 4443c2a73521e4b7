/*
 * Unpacks the archive into a temporary folder and packs its contents again at -mx=9 into a new
 * archive in that same folder. The new archive then replaces the original, and disposing the
 * TempDirectory removes the unpacked files.
 */
using System;
using System.IO;

namespace Dorranor.Io
{
    public static class Compress
    {
        /// <summary>
        /// Packs a .7z archive again at the highest compression, in place.
        /// </summary>
        public static void ReCompress(string path)
        {
            path = Files.PlatformPath(path);

            using (TempDirectory tempDirectory = new TempDirectory())
            {
                string contents = Path.Combine(tempDirectory.Path, "contents");
                Archive.Extract(path, contents);

                string packed = Path.Combine(tempDirectory.Path, "packed.7z");

                string arguments = "a -t7z -mx=9 -y " + Archive.Quote(packed);
                // Each top-level entry is added by itself, so the new archive has the same root as
                // the original and not an extra "contents" folder.
                foreach (string entry in Directory.GetFileSystemEntries(contents))
                    arguments += " " + Archive.Quote(entry);

                Archive.SevenZip(arguments);

                File.Delete(path);
                File.Move(packed, path);
            }
        }
    }
}
