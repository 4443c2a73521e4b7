using System;
using System.IO;

namespace Dorranor.Io
{
    /// <summary>
    /// A new folder under the system's temporary folder, deleted with all it holds on Dispose.
    /// </summary>
    public class TempDirectory : IDisposable
    {
        public string Path { get; private set; }

        public TempDirectory()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Dorranor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public override string ToString()
        {
            return Path;
        }

        public void Dispose()
        {
            if (Directory.Exists(Path))
                Directory.Delete(Path, true);
        }
    }
}
