/*
 * Covers the stored language choice and the localized offline page; codes are resolved to a
 * supported language, with English as the fallback.
 */
using System;
using System.IO;
using Xunit;

namespace TalmeNex.Raya.Core.Tests
{
    [Collection("core")]
    public class LanguageAndSplashTests
    {
        [Fact]
        public void StoredLanguageComesBackResolved()
        {
            // Codes are lower-cased on save.
            LanguageStore.Save("PL");
            Assert.Equal("pl", LanguageStore.Load());

            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya", "lang.txt");
            LanguageStore.Save("fr");
            // An unsupported code is written to the file as en.
            Assert.Equal("en", File.ReadAllText(file));

            // A file written by hand is resolved on load too.
            File.WriteAllText(file, "DE\n");
            // Upper case and the trailing newline in a hand-edited file do not survive loading.
            Assert.Equal("de", LanguageStore.Load());
        }

        [Fact]
        public void OfflineSplashSpeaksEachLanguageAndCallsRetry()
        {
            Assert.Contains("<h1>Brak połączenia</h1>", OfflineSplash.Html("pl"));
            Assert.Contains("<h1>Sin conexión</h1>", OfflineSplash.Html("es"));
            Assert.Contains("<h1>Nessuna connessione</h1>", OfflineSplash.Html("it"));
            Assert.Contains("<h1>Keine Verbindung</h1>", OfflineSplash.Html("de"));
            Assert.Contains("<h1>No connection</h1>", OfflineSplash.Html("en"));
            // An unknown code gives exactly the English page.
            Assert.Equal(OfflineSplash.Html("en"), OfflineSplash.Html("xx"));
            Assert.Contains("window.sketchup.retryPanel()", OfflineSplash.Html("de"));
        }
    }
}
