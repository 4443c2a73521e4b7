using System;
using System.Diagnostics;
using System.IO;

namespace Dorranor.Io
{
    /// <summary>
    /// 7z archives, made and read by the 7z program.
    /// </summary>
    public static class Archive
    {
        /// <summary>
        /// Packs a file or a folder; a folder goes in as itself, so extracting gives that one folder.
        /// With overwrite an archive already there is replaced rather than added to.
        /// </summary>
        public static void Create(string archive, string fileOrFolder, bool overwrite)
        {
            archive = Files.PlatformPath(archive);
            if (overwrite && File.Exists(archive))
                File.Delete(archive);

            SevenZip("a -t7z -y " + Quote(archive) + " " + Quote(Files.PlatformPath(fileOrFolder)));
        }

        public static void Extract(string archive, string folder)
        {
            SevenZip("x -y -o" + Quote(Files.PlatformPath(folder)) + " " + Quote(Files.PlatformPath(archive)));
        }

        internal static void SevenZip(string arguments)
        {
            Run("7z", arguments);
        }

        /// <summary>
        /// Runs a program and waits for it; a non-zero exit throws with what it wrote.
        /// </summary>
        internal static void Run(string program, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process process = Process.Start(startInfo))
            {
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                    throw new ApplicationException(program + " " + arguments + "; exit " + process.ExitCode + ": " + output + error.Result);
            }
        }

        internal static string Quote(string argument)
        {
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }
}
