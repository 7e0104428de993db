using System.IO;

namespace FenriLix
{
    internal static class Config
    {
        public const string Section = "GAME SETTINGS";

        // Sets the game's language to English the first time only. The mark is kept in config.ini
        // itself, so a language chosen later in SETTINGS stays, and a fresh config.ini is set again.
        public static void EnglishOnce(string baseDir)
        {
            IniFile ini = new IniFile(Path.Combine(baseDir, "config.ini"));
            if (ini.Get("LAUNCHER", "EnglishSet") == "1") { return; }
            ini.Set(Section, "Language", "English");
            ini.Set("LAUNCHER", "EnglishSet", "1");
            ini.Save();
        }
    }
}
