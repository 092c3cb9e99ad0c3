/*
 * Keeps the login token in two files under the local Raya folder. The token is encrypted with
 * Windows DPAPI for the current user, and its expiry is stored as round-trip ISO text. Load
 * returns the token only while both files exist and the expiry is in the future. ExpiresAtUtc
 * reads the expiry on its own, even after it has passed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Przechowuje token DeviceCode w profilu bieżącego użytkownika, szyfrowany DPAPI
    /// (zakres CurrentUser), wraz z datą wygaśnięcia.
    /// </summary>
    public static class TokenStore
    {
        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya");
        private static string TokenFile => Path.Combine(Dir, "token.dat");
        private static string ExpiryFile => Path.Combine(Dir, "token.exp");

        // Stała entropia DPAPI.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TalmeNex.Raya.token.v1");

        /// <summary>
        /// Not wrapped in a try, so disk or DPAPI errors reach the caller. Decrypting later needs
        /// the same Windows user and the same Entropy bytes.
        /// </summary>
        public static void Save(string token, DateTime expiresAtUtc)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(ExpiryFile, expiresAtUtc.ToUniversalTime().ToString("o"));
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TokenFile, encrypted);
        }

        /// <summary>Zwraca token, jeżeli jest zapisany i nie wygasł, albo null.</summary>
        public static string Load()
        {
            try
            {
                if (!File.Exists(TokenFile)) return null;
                if (!File.Exists(ExpiryFile)) return null;
                if (!DateTime.TryParse(File.ReadAllText(ExpiryFile), null,
                                       System.Globalization.DateTimeStyles.RoundtripKind, out var exp)) return null;
                // RoundtripKind keeps the Z that the "o" format writes, so exp is UTC and compares
                // correctly with UtcNow.
                if (exp < DateTime.UtcNow) return null; // wygasło
                var enc = File.ReadAllBytes(TokenFile);
                var plain = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }

        /// <summary>True, gdy istnieje ważny token.</summary>
        public static bool HasValidToken => !string.IsNullOrEmpty(Load());

        /// <summary>Kiedy wygasa; null, gdy brak pliku wygaśnięcia lub nie da się go odczytać.</summary>
        public static DateTime? ExpiresAtUtc
        {
            get
            {
                try
                {
                    if (!File.Exists(ExpiryFile)) return null;
                    if (!DateTime.TryParse(File.ReadAllText(ExpiryFile), null,
                                           System.Globalization.DateTimeStyles.RoundtripKind, out var exp)) return null;
                    return exp.ToUniversalTime();
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Each file is deleted separately, so a failure on one still lets the other be removed.
        /// </summary>
        public static void Clear()
        {
            try { if (File.Exists(TokenFile)) File.Delete(TokenFile); } catch { }
            try { if (File.Exists(ExpiryFile)) File.Delete(ExpiryFile); } catch { }
        }
    }
}
