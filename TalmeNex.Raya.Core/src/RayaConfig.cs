using System;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Adresy serwisu oraz kontrole zaufanych źródeł: <see cref="IsTrustedMessageSource"/>,
    /// <see cref="IsAllowedNavigation"/>, <see cref="IsAllowedEndpoint"/> i
    /// <see cref="IsAllowedExternalVideoUrl"/> porównują dokładne originy / hosty, a nie podciągi.
    /// </summary>
    public static class RayaConfig
    {
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("RAYA_BASE_URL") ?? "https://www.panel-host.example";
        public const string RemotePanelPath = "/api/plugin/ui";

        // Zaufane originy: apex + www.
        public static readonly string[] AllowedOrigins = new[]
        {
            "https://panel-host.example",
            "https://www.panel-host.example",
        };

        // Dozwolone prefiksy ścieżek API — sprawdzane przez IsAllowedEndpoint.
        public static readonly string[] ApiAllowedPrefixes = new[]
        {
            "/api/generate",
            "/api/generate-3d",
            "/api/edit",
            "/api/video",
            "/api/upscale",
            "/api/credits",
        };

        public static string PanelUrl(string version)
        {
            // The version is appended without escaping, so it must already be URL-safe (e.g.
            // "1.2.0").
            return BaseUrl + RemotePanelPath + "?v=" + version;
        }

        /// <summary>
        /// Slug strony konta per język, używany w ścieżce <c>/{lang}/{slug}?generation=…</c>.
        /// </summary>
        public static string AccountPath(string lang)
        {
            // Both "pl" and "de" map to "konto"; "it" has no case and falls back to "account".
            switch (lang)
            {
                case "pl": return "konto";
                case "de": return "konto";
                case "es": return "cuenta";
                default:   return "account";
            }
        }

        /// <summary>
        /// Pełny URL strony konta z przewijaniem do danej generacji wideo.
        /// </summary>
        public static string AccountVideoUrl(string lang, string generationId)
        {
            var path = AccountPath(lang);
            // Neither lang nor generationId is escaped; lang should come from RayaLanguage.Resolve
            // and the id must be URL-safe.
            return BaseUrl + "/" + lang + "/" + path + "?generation=" + generationId;
        }

        /// <summary>
        /// Akceptuje ścieżkę tylko wtedy, gdy:
        ///   - path == prefiks,
        ///   - path zaczyna się od "prefiks/",
        ///   - path zaczyna się od "prefiks?".
        /// Inne przypadki (np. "/api/generatesomething") są odrzucane.
        /// </summary>
        public static bool IsAllowedEndpoint(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint)) return false;
            foreach (var prefix in ApiAllowedPrefixes)
            {
                // Boundary check: "/api/generate" or "/api/generate/x" or "/api/generate?a=1"
                // pass, "/api/generatesomething" does not. Ordinal, so case must match exactly.
                if (endpoint == prefix) return true;
                if (endpoint.StartsWith(prefix + "/", StringComparison.Ordinal)) return true;
                if (endpoint.StartsWith(prefix + "?", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Źródło wiadomości JS musi mieć origin dokładnie równy jednemu z <see cref="AllowedOrigins"/>
        /// (puste, data: i about: są dozwolone).
        /// </summary>
        public static bool IsTrustedMessageSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return true; // puste jest ok
            // Strony wbudowane: about:blank, about:srcdoc, data:…
            if (source.StartsWith("data:", StringComparison.Ordinal)) return true;
            if (source.StartsWith("about:", StringComparison.Ordinal)) return true;
            try
            {
                string origin = new Uri(source).GetLeftPart(UriPartial.Authority);
                // A malformed or relative string makes the Uri constructor throw, which the catch
                // turns into false.
                return Array.IndexOf(AllowedOrigins, origin) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Ogranicza nawigację do zaufanych originów oraz data:/about:.
        /// </summary>
        public static bool IsAllowedNavigation(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return true;
            if (uri.StartsWith("data:", StringComparison.Ordinal)) return true;
            if (uri.StartsWith("about:", StringComparison.Ordinal)) return true;
            foreach (var origin in AllowedOrigins)
                if (uri.StartsWith(origin + "/", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// URL wideo generacji musi być https i pochodzić z zaufanej domeny lub *.r2.dev.
        /// </summary>
        public static bool IsAllowedExternalVideoUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            Uri u;
            try { u = new Uri(url); } catch { return false; }
            if (u.Scheme != "https") return false;
            var host = u.Host;
            // The leading dot in ".r2.dev" keeps a host like "evilr2.dev" from matching, while any
            // subdomain depth of r2.dev is accepted.
            return host == "panel-host.example" || host == "www.panel-host.example" || host.EndsWith(".r2.dev", StringComparison.Ordinal);
        }
    }
}
