/*
 * Asks the service whether a newer build exists for a given host and turns the answer into an
 * UpdateInfo, or null. State lives in two per-host files under the local Raya folder. One holds a
 * Unix timestamp that suppresses repeat checks for 24 hours; the other holds a skipped version.
 * SaveSkipped hides that exact version from later checks, while RemindLater deletes the timestamp
 * so the next CheckAsync asks again. Every failure, from file access to network to JSON, becomes
 * null.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Plain carrier for one update offer. Strings are null when the response lacked them, and
    /// FileSizeBytes is 0 when the size is missing or not an integer.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version;
        public string DownloadUrl;
        public string ReleaseNotes;
        public string Os;
        public string MinHost;
        public long FileSizeBytes;
    }

    /// <summary>
    /// Sprawdza aktualizacje przez /api/plugin/version (najwyżej raz na 24 h na host),
    /// który zwraca { update_available, version, download_url, release_notes, os, min_host, file_size_bytes }.
    /// </summary>
    public static class RayaUpdate
    {
        /// <summary>
        /// A separate client with an 8-second limit, so RayaHttp.SetUserAgent does not affect it;
        /// the User-Agent is set on each request instead.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        private static readonly TimeSpan Throttle = TimeSpan.FromHours(24);

        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya");
        private static string LastCheckFile(string host) => Path.Combine(Dir, host + "-lastupdatecheck.txt");
        private static string SkippedFile(string host) => Path.Combine(Dir, host + "-skipped.txt");

        /// <summary>
        /// null = brak aktualizacji, pominięta wersja, sprawdzenie zbyt wcześnie LUB błąd.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(string host, string currentVersion, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                try
                {
                    var cf = LastCheckFile(host);
                    // Example: a stored 1000 with now at 1000 + 3600 gives 3600, below 86400, so
                    // the check is skipped. An unreadable or non-numeric file is ignored and the
                    // check goes ahead.
                    if (File.Exists(cf) && long.TryParse(File.ReadAllText(cf).Trim(), out var ts))
                        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts < (long)Throttle.TotalSeconds) return null;
                }
                catch { }

                var url = RayaConfig.BaseUrl + "/api/plugin/version?host=" + Uri.EscapeDataString(host) + "&current=" + Uri.EscapeDataString(currentVersion);
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // User-Agent z nazwą hosta i bieżącą wersją.
                    req.Headers.TryAddWithoutValidation("User-Agent", "Raya-" + host + "/" + currentVersion);
                    using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) return null;
                        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                        // The timestamp is written after any success status and before parsing. An
                        // answer with no update, or one that fails to parse, therefore still
                        // starts the 24-hour pause.
                        try { Directory.CreateDirectory(Dir); File.WriteAllText(LastCheckFile(host), DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()); } catch { }

                        using (var doc = JsonDocument.Parse(json))
                        {
                            var r = doc.RootElement;
                            if (!r.TryGetProperty("update_available", out var a) || a.ValueKind != JsonValueKind.True) return null;
                            var ver = GetStr(r, "version");
                            var dl = GetStr(r, "download_url");
                            if (string.IsNullOrEmpty(ver) || string.IsNullOrEmpty(dl)) return null;
                            // The comparison is exact after trimming, so skipping 1.2.0 does not
                            // hide 1.2.1.
                            try { var sf = SkippedFile(host); if (File.Exists(sf) && File.ReadAllText(sf).Trim() == ver) return null; } catch { }
                            return new UpdateInfo
                            {
                                Version = ver, DownloadUrl = dl, ReleaseNotes = GetStr(r, "release_notes"),
                                Os = GetStr(r, "os"), MinHost = GetStr(r, "min_host"),
                                FileSizeBytes = r.TryGetProperty("file_size_bytes", out var sz) && sz.TryGetInt64(out var n) ? n : 0,
                            };
                        }
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Pomija wskazaną wersję przy kolejnych sprawdzeniach.</summary>
        public static void SaveSkipped(string host, string version)
        {
            try { Directory.CreateDirectory(Dir); File.WriteAllText(SkippedFile(host), version ?? string.Empty); } catch { }
        }

        public static void RemindLater(string host)
        {
            try { var f = LastCheckFile(host); if (File.Exists(f)) File.Delete(f); } catch { }
        }

        private static string GetStr(JsonElement e, string prop)
        {
            return e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
    }
}
