using System;
using System.IO;

namespace Dorranor.Io
{
    public static class Files
    {
        public static long FileLength(string path)
        {
            return new FileInfo(path).Length;
        }

        /// <summary>
        /// The path with the platform's separator, for GDI+ and other programs, which do not take
        /// the backslashes that the callers join paths with.
        /// </summary>
        internal static string PlatformPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
