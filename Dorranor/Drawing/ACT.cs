using System;
using System.IO;

namespace Dorranor.Drawing
{
    /// <summary>
    /// Adobe colour tables (.act) from the Palettes folder beside the assembly.
    /// </summary>
    public class ACT
    {
        /// <summary>
        /// The 768 bytes of red, green, blue triples of Palettes/&lt;name&gt;.act.
        /// </summary>
        public byte[] Get(string name)
        {
            // CodeBase, not Location: a test host may run a shadow copy of the assembly.
            string folder = Path.GetDirectoryName(new Uri(typeof(ACT).Assembly.CodeBase).LocalPath);
            byte[] data = File.ReadAllBytes(Path.Combine(Path.Combine(folder, "Palettes"), name + ".act"));

            byte[] rgb = new byte[768];
            Array.Copy(data, rgb, 768);
            return rgb;
        }
    }
}
