/*
 * Builds a self-contained HTML page in one of five languages, with inline styles, an inline
 * star-shaped logo and a retry button. The page makes no network requests. Its button calls
 * window.sketchup.retryPanel only when the host exposes that object, so anywhere else it does
 * nothing.
 */
namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Statyczna strona wyświetlana, gdy panel zdalny jest nieosiągalny.
    /// Komunikaty w języku lang ("en"|"pl"|"es"|"it"|"de", domyślnie en);
    /// przycisk wywołuje window.sketchup.retryPanel().
    /// </summary>
    public static class OfflineSplash
    {
        /// <summary>
        /// Returns the whole document as one string; any lang, null included, yields a page.
        /// </summary>
        public static string Html(string lang)
        {
            string title, sub, retry;
            // Matching is exact and case-sensitive, so "PL" or "pl-PL" falls to the English
            // default. A value from RayaLanguage.Resolve is always one of the five handled codes.
            switch (lang)
            {
                case "pl":
                    (title, sub, retry) = ("Brak połączenia", "Nie można połączyć się z panel-host.example. Sprawdź połączenie z internetem i spróbuj ponownie.", "Ponów");
                    break;
                case "es":
                    (title, sub, retry) = ("Sin conexión", "No se puede conectar con panel-host.example. Verifica tu conexión a internet e inténtalo de nuevo.", "Reintentar");
                    break;
                case "it":
                    (title, sub, retry) = ("Nessuna connessione", "Impossibile raggiungere panel-host.example. Controlla la connessione a internet e riprova.", "Riprova");
                    break;
                case "de":
                    (title, sub, retry) = ("Keine Verbindung", "panel-host.example ist nicht erreichbar. Prüfe deine Internetverbindung und versuche es erneut.", "Erneut versuchen");
                    break;
                // Null and every unrecognised code land here.
                default:
                    (title, sub, retry) = ("No connection", "Can't reach panel-host.example. Check your internet connection and try again.", "Retry");
                    break;
            }

            // The three strings are joined into the markup without escaping, so new text for them
            // must not contain HTML-special characters such as < or &.
            return "<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><style>\n" +
                "*{margin:0;padding:0;box-sizing:border-box}\n" +
                "html,body{width:100%;height:100%;background:#F4EFE8;color:#272A44;font-family:Arial,Helvetica,sans-serif;-webkit-user-select:none;user-select:none}\n" +
                "#wrap{height:100%;display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center;padding:32px}\n" +
                "h1{font-size:18px;font-weight:600;margin-bottom:12px;color:#272A44}\n" +
                "p{font-size:14px;line-height:1.5;max-width:340px;color:rgba(39,42,68,0.6);margin-bottom:24px}\n" +
                "button{background:#FF6B35;color:#fff;border:0;border-radius:8px;padding:10px 28px;font-size:14px;font-weight:600;cursor:pointer}\n" +
                "button:hover{background:#E85A25}\n" +
                "svg{height:40px;width:auto;display:block;margin:0 auto 28px}\n" +
                "</style></head><body><div id=\"wrap\">\n" +
                "<svg viewBox=\"0 0 400 400\" xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M200,4L238,162L395,199L238,237L200,395L162,238L4,199L162,161L200,4Z\" style=\"fill:rgb(253,185,52)\"/></svg>\n" +
                "<h1>" + title + "</h1><p>" + sub + "</p><button onclick=\"doRetry()\">" + retry + "</button>\n" +
                "</div><script>function doRetry(){if(window.sketchup&&window.sketchup.retryPanel)window.sketchup.retryPanel();}</script>\n" +
                "</body></html>";
        }
    }
}
