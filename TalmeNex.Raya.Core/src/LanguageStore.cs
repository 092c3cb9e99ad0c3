using System;
using System.IO;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Prosty magazyn wybranego języka panelu (lokalnie w %LOCALAPPDATA%\Raya\lang.txt).
    /// </summary>
    public static class LanguageStore
    {
        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya");
        private static string LangFile => Path.Combine(Dir, "lang.txt");

        /// <summary>Zapisany język (zawsze jeden z RayaLanguage.Supported) albo null.</summary>
        public static string Load()
        {
            // Resolve maps whatever is stored to a supported code, so a hand-edited or stale file
            // still yields one of RayaLanguage.Supported; only a missing or unreadable file yields
            // null.
            try { return File.Exists(LangFile) ? RayaLanguage.Resolve(File.ReadAllText(LangFile).Trim()) : null; }
            catch { return null; }
        }

        public static void Save(string lang)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // The value is resolved before writing, so an unsupported code is persisted as
                // "en" rather than stored as given.
                File.WriteAllText(LangFile, RayaLanguage.Resolve(lang));
            }
            catch { /* best-effort */ }
        }
    }
}
