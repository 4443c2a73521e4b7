using System;
using System.Collections.Generic;
using System.IO;

namespace Dorranor.Io
{
    /// <summary>
    /// Runs the xrit2pic program that the setting Xrit2Pic names; a .exe runs under mono off
    /// Windows.
    /// </summary>
    public static class Xrit2Pic
    {
        /// <summary>
        /// Joins raw AVHRR (HRPT) files into one source file in outFolder. Returns the files made.
        /// </summary>
        public static string[] RahAVHRR(string[] files, string outFolder)
        {
            return Run(files, outFolder, "-avhrr");
        }

        /// <summary>
        /// Runs xrit2pic with options on the files, writing into outFolder. Returns the files made.
        /// </summary>
        public static string[] Run(string[] files, string outFolder, string options)
        {
            outFolder = Files.PlatformPath(outFolder);
            List<string> before = new List<string>(Directory.GetFiles(outFolder));

            string program = Config.Get("Xrit2Pic");
            string arguments = options + " -o " + Archive.Quote(outFolder);
            foreach (string file in files)
                arguments += " " + Archive.Quote(Files.PlatformPath(file));

            if (Path.DirectorySeparatorChar == '/' && program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                arguments = Archive.Quote(program) + " " + arguments;
                program = "mono";
            }

            Archive.Run(program, arguments);

            List<string> made = new List<string>();
            foreach (string file in Directory.GetFiles(outFolder))
            {
                if (!before.Contains(file))
                    made.Add(file);
            }

            return made.ToArray();
        }
    }
}
