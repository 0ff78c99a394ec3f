using System;
using System.Collections.Generic;
using System.IO;

namespace SelmeVex
{
    /// <summary>
    /// Reads and writes one INI file. The file is read anew on every call, since the caller program
    /// writes into the stat file while a transfer runs. Section and key names match without
    /// regard to case.
    /// </summary>
    class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Gives "" for a missing file, section or key.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(_path)) return "";
            List<string> lines = new List<string>(File.ReadAllLines(_path));
            int line = FindKey(lines, section, key);
            return line < 0 ? "" : lines[line].Substring(lines[line].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Creates the file, the section or the key as needed and replaces an existing value; every
        /// other line stays as it was.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
            int line = FindKey(lines, section, key);
            if (line >= 0)
            {
                lines[line] = key + "=" + value;
            }
            else
            {
                int start = FindSection(lines, section);
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }
                int end = start + 1;
                while (end < lines.Count && !IsSection(lines[end])) end++;
                // The new key goes after the section's last non-blank line.
                while (end - 1 > start && lines[end - 1].Trim() == "") end--;
                lines.Insert(end, key + "=" + value);
            }
            File.WriteAllLines(_path, lines);
        }

        private static bool IsSection(string line)
        {
            return line.TrimStart().StartsWith("[");
        }

        private static int FindSection(List<string> lines, string section)
        {
            return lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            int start = FindSection(lines, section);
            if (start < 0) return -1;
            for (int i = start + 1; i < lines.Count && !IsSection(lines[i]); i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
