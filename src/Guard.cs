using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FenriLix
{
    // The launcher's anti-cheat checks.
    internal static class Guard
    {
        // Process names of memory editors, speed hacks and debuggers, without ".exe".
        private static readonly string[] Forbidden = { "cheatengine", "cheatengine-x86_64", "cheatengine-i386", "artmoney", "speedhack", "wpepro", "ollydbg", "x64dbg", "x32dbg" };

        public static string FindCheat()
        {
            foreach (Process process in Process.GetProcesses())
            {
                string name;
                try { name = process.ProcessName; }
                catch { continue; }
                if (Forbidden.Contains(name, StringComparer.OrdinalIgnoreCase)) { return name; }
            }
            return null;
        }

        public static string FindModifiedFile(string baseDir, Manifest manifest)
        {
            foreach (ManifestFile file in manifest.Files ?? Enumerable.Empty<ManifestFile>())
            {
                if (file.Keep || string.IsNullOrEmpty(file.Path)) { continue; }
                string local = Path.Combine(baseDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(local)) { continue; }
                if (new FileInfo(local).Length != file.Size || !string.Equals(Hash.File(local), file.Sha256, StringComparison.OrdinalIgnoreCase)) { return file.Path; }
            }
            return null;
        }

        public static void Log(string baseDir, string message)
        {
            File.AppendAllText(Path.Combine(baseDir, "guard.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
        }
    }
}
