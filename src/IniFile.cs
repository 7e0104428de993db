using System;
using System.Collections.Generic;
using System.IO;

namespace FenriLix
{
    // The game's config.ini. Set changes one key in place and keeps every other line as it was;
    // a missing file reads as empty.
    internal class IniFile
    {
        private readonly string _path;
        private readonly List<string> _lines;

        public IniFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        public string Get(string section, string key)
        {
            int line = Find(section, key);
            return line < 0 ? null : _lines[line].Substring(_lines[line].IndexOf('=') + 1).Trim();
        }

        public void Set(string section, string key, string value)
        {
            int line = Find(section, key);
            if (line >= 0) { _lines[line] = key + "=" + value; return; }
            int end = SectionEnd(section);
            if (end < 0)
            {
                _lines.Add("[" + section + "]");
                end = _lines.Count;
            }
            _lines.Insert(end, key + "=" + value);
        }

        public void Save()
        {
            File.WriteAllLines(_path, _lines);
        }

        private int Find(string section, string key)
        {
            int end = SectionEnd(section);
            for (int i = end - 1; i >= 0 && !IsHeader(_lines[i]); i--)
            {
                string line = _lines[i];
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) { return i; }
            }
            return -1;
        }

        // The index after the section's last key line (before its trailing blank lines), or -1
        // when the file has no such section.
        private int SectionEnd(string section)
        {
            int start = _lines.FindIndex(delegate (string l) { return string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase); });
            if (start < 0) { return -1; }
            int end = start + 1;
            for (int i = start + 1; i < _lines.Count && !IsHeader(_lines[i]); i++)
            {
                if (_lines[i].Trim().Length > 0) { end = i + 1; }
            }
            return end;
        }

        private static bool IsHeader(string line)
        {
            return line.TrimStart().StartsWith("[");
        }
    }
}
