using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selmemex
{
    // The [Section] / key=value text file (UTF-8), read and written in managed code.
    public class IniFile
    {
        private readonly string path;

        public IniFile(string iniPath)
        {
            path = iniPath;
        }

        private List<string> Lines()
        {
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).ToList() : new List<string>();
        }

        // The line of the key in the section, or -1; end is the line after the section's last entry,
        // or -1 when the section is missing.
        private static int Find(List<string> lines, string key, string section, out int end)
        {
            end = -1;
            bool inside = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (inside) return -1;
                    inside = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inside) end = i + 1;
                }
                else if (inside && line.Length > 0)
                {
                    end = i + 1;
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
            return -1;
        }

        public string Read(string Key, string Section)
        {
            List<string> lines = Lines();
            int i = Find(lines, Key, Section, out _);
            return i < 0 ? "" : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        public void Write(string Key, string Value, string Section)
        {
            List<string> lines = Lines();
            int i = Find(lines, Key, Section, out int end);
            if (i >= 0)
            {
                lines[i] = Key + "=" + Value;
            }
            else if (end >= 0)
            {
                lines.Insert(end, Key + "=" + Value);
            }
            else
            {
                lines.Add("[" + Section + "]");
                lines.Add(Key + "=" + Value);
            }
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
        }

        public bool KeyExists(string Key, string Section)
        {
            return Find(Lines(), Key, Section, out _) >= 0;
        }
    }
}
