using System;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Obsługiwane języki panelu; en jako domyślny.
    /// </summary>
    public static class RayaLanguage
    {
        public static readonly string[] Supported = new[] { "en", "pl", "es", "it", "de" };

        /// <summary>Nieznany / pusty język ⇒ en.</summary>
        public static string Resolve(string twoLetterIso)
        {
            // Only lower-cased, not trimmed: " pl" resolves to "en". Null and empty give "en".
            var l = (twoLetterIso ?? string.Empty).ToLowerInvariant();
            return Array.IndexOf(Supported, l) >= 0 ? l : "en";
        }
    }
}
