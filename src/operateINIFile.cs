using System;
using System.Collections.Generic;
using System.IO;

namespace HydraDownloaderUI
{
    /// <summary>
    /// Reads and writes an ini file the way the Windows profile-string calls do: a missing file,
    /// section or key reads as an empty string; a write creates what is missing or replaces the
    /// value and keeps every other line. Names are compared without regard to case.
    /// </summary>
    public class operateINIFile
    {
        private String path;

        public operateINIFile(String iniPath)
        {
            path = iniPath;
        }

        public String IniReadValue(String section, String key)
        {
            if (!File.Exists(path))
            {
                return String.Empty;
            }
            String[] lines = File.ReadAllLines(path);
            int index = findKey(lines, findSection(lines, section), key);
            return index < 0 ? String.Empty : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void IniWriteValue(String section, String key, String value)
        {
            List<String> lines = new List<String>();
            if (File.Exists(path))
            {
                lines.AddRange(File.ReadAllLines(path));
            }
            String line = key + "=" + value;
            int start = findSection(lines.ToArray(), section);
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(line);
            }
            else
            {
                int index = findKey(lines.ToArray(), start, key);
                if (index >= 0)
                {
                    lines[index] = line;
                }
                else
                {
                    // after the last non-blank line of the section
                    int last = start;
                    for (int i = start + 1; i < lines.Count && !isSection(lines[i]); i++)
                    {
                        if (lines[i].Trim().Length > 0)
                        {
                            last = i;
                        }
                    }
                    lines.Insert(last + 1, line);
                }
            }
            File.WriteAllLines(path, lines.ToArray());
        }

        private static bool isSection(String line)
        {
            return line.Trim().StartsWith("[");
        }

        // index of the [section] line, or -1
        private static int findSection(String[] lines, String section)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                String s = lines[i].Trim();
                if (isSection(s) && s.EndsWith("]") && String.Compare(s.Substring(1, s.Length - 2).Trim(), section, true) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        // index of the key's line inside the section that starts at start, or -1
        private static int findKey(String[] lines, int start, String key)
        {
            for (int i = start + 1; start >= 0 && i < lines.Length && !isSection(lines[i]); i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && String.Compare(lines[i].Substring(0, eq).Trim(), key, true) == 0)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
