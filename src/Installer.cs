using System.IO;

namespace FenriLix
{
    internal static class Installer
    {
        // The older client started from main.exe; FenriLixGame.exe replaces it.
        public static void RemoveLegacyGame(string baseDir)
        {
            string legacy = Path.Combine(baseDir, "main.exe");
            if (File.Exists(legacy)) { File.Delete(legacy); }
        }
    }
}
