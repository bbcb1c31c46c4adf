using System;
using System.Collections.Generic;
using System.IO;

namespace JaldeNia
{
    /// <summary>
    /// Reads and writes one key of an ini file in place; every other line is left as it is.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string iniPath)
        {
            path = iniPath;
        }

        /// <summary>The value of the key in the section, or "" when there is none.</summary>
        public string Read(string key, string section)
        {
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            int index = FindKey(lines, key, section, out _);
            return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void Write(string key, string value, string section)
        {
            List<string> lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            int index = FindKey(lines.ToArray(), key, section, out int sectionEnd);
            if (index >= 0) lines[index] = key + "=" + value;
            else if (sectionEnd >= 0) lines.Insert(sectionEnd, key + "=" + value);
            else lines.AddRange(new[] { "[" + section + "]", key + "=" + value });
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// The line of the key in the section, or -1; sectionEnd is where a new key of the section
        /// goes, or -1 when the section is absent.
        /// </summary>
        private static int FindKey(string[] lines, string key, string section, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    if (inSection) return -1;
                    inSection = line.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                    if (inSection) sectionEnd = i + 1;
                }
                else if (inSection)
                {
                    if (line != "") sectionEnd = i + 1;
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
            return -1;
        }
    }
}
