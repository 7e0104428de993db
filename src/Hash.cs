using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace FenriLix
{
    internal static class Hash
    {
        // The lowercase hex SHA-256 of a file, as the manifest lists it.
        public static string File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = System.IO.File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }

    // launcher.cache: one line per game file, "path<TAB>size<TAB>last write ticks<TAB>sha256". A
    // recorded hash is trusted while the file keeps its size and last write time.
    internal class HashCache
    {
        private readonly string _path;
        private readonly Dictionary<string, string[]> _entries = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public HashCache(string path)
        {
            _path = path;
            if (!File.Exists(path)) { return; }
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                if (parts.Length == 4) { _entries[parts[0]] = parts; }
            }
        }

        public string GetHash(string relativePath, string localPath)
        {
            FileInfo info = new FileInfo(localPath);
            string size = info.Length.ToString();
            string time = info.LastWriteTimeUtc.Ticks.ToString();
            string[] entry;
            if (_entries.TryGetValue(relativePath, out entry) && entry[1] == size && entry[2] == time) { return entry[3]; }
            string hash = Hash.File(localPath);
            _entries[relativePath] = new[] { relativePath, size, time, hash };
            return hash;
        }

        public void Clear()
        {
            _entries.Clear();
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (string[] entry in _entries.Values) { lines.Add(string.Join("\t", entry)); }
            File.WriteAllLines(_path, lines);
        }
    }
}
