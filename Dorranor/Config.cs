using System;
using System.Collections.Generic;
using System.IO;

namespace Dorranor
{
    /// <summary>
    /// Settings from a plain file of "key&lt;TAB(s)&gt;value" lines: the file named by the
    /// environment variable DORRANOR_CONFIG, else Dorranor.config beside the program.
    /// </summary>
    public static class Config
    {
        private static Dictionary<string, string> _Values;

        /// <summary>
        /// The value of a key, or null where the file does not hold it.
        /// </summary>
        public static string Get(string key)
        {
            if (_Values == null)
                _Values = Load();

            string value;
            return _Values.TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, string> Load()
        {
            string path = Environment.GetEnvironmentVariable("DORRANOR_CONFIG");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dorranor.config");

            Dictionary<string, string> values = new Dictionary<string, string>();

            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = Text.Split(line, '\t', true, true);
                if (parts.Length == 2 && !parts[0].StartsWith("#"))
                    values[parts[0]] = parts[1];
            }

            return values;
        }
    }
}
