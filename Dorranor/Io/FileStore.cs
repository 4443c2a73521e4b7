using System;
using System.IO;

namespace Dorranor.Io
{
    /// <summary>
    /// A store of files named by their id, a thousand to a folder.
    /// </summary>
    public static class FileStore
    {
        /// <summary>
        /// e.g. id 1234 with ".png": root/000001/000001234.png.
        /// </summary>
        public static string FilePath(long id, string root, string extention, bool createFolder)
        {
            string folder = Path.Combine(Files.PlatformPath(root), (id / 1000).ToString("000000"));

            if (createFolder)
                Directory.CreateDirectory(folder);

            return Path.Combine(folder, id.ToString("000000000") + extention);
        }

        /// <summary>
        /// A new file name in the store's Temp folder, on the store's own file system so that the
        /// file can be moved into the store.
        /// </summary>
        public static string TempName(string root, string extention)
        {
            string folder = Path.Combine(Files.PlatformPath(root), "Temp");
            Directory.CreateDirectory(folder);

            return Path.Combine(folder, Guid.NewGuid().ToString("N") + extention);
        }
    }
}
