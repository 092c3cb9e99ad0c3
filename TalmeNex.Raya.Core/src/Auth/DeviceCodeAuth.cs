/*
 * Runs a device-code login against the service and keeps the resulting token in TokenStore.
 * LoginAsync posts to the init endpoint and opens the returned approval page. It then polls every
 * five seconds with the request id and verifier until the server says approved or expired, or five
 * minutes pass. RefreshIfNeededAsync swaps a token close to expiry for a new one. LogoutAsync
 * wipes the local copy before asking the server to revoke it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core.Auth
{
    /// <summary>
    /// Przepływ logowania DeviceCode: klient otwiera stronę zatwierdzenia w przeglądarce,
    /// a następnie odpytuje backend, aż zwróci token.
    /// </summary>
    public static class DeviceCodeAuth
    {
        /// <summary>
        /// With the 300-second window below, this allows roughly 60 polls (300 / 5) when each
        /// answer comes back quickly.
        /// </summary>
        private const int PollIntervalMs = 5000;
        private const int PollTimeoutSec = 300; // 5 min na zatwierdzenie

        public static bool IsLoggedIn => TokenStore.HasValidToken;
        public static string CurrentToken => TokenStore.Load();

        /// <summary>
        /// Przeprowadza pełne logowanie. Zwraca true po sukcesie (token jest wtedy dostępny
        /// przez <see cref="CurrentToken"/>).
        /// </summary>
        public static async Task<bool> LoginAsync(string deviceName, CancellationToken ct = default(CancellationToken))
        {
            // 1) inicjalizacja
            CancellationTokenSource initCts;
            var initToken = Timeout(30, ct, out initCts);
            JsonElement init;
            // Init failures (network, non-success status, missing fields) are not caught and
            // propagate to the caller, unlike the poll errors below; the source is disposed either way.
            using (initCts)
                init = await RayaHttp.PostJsonAsync(
                    "/api/plugin/auth/init",
                    new { deviceName = deviceName },
                    initToken).ConfigureAwait(false);

            // GetProperty throws if a field is absent, so a malformed init answer ends the login
            // with an exception before any browser is opened.
            var requestId = init.GetProperty("requestId").GetString();
            var codeVerifier = init.GetProperty("codeVerifier").GetString(); // never shown or logged
            var authUrl = init.GetProperty("authUrl").GetString();

            // 2) otwarcie domyślnej przeglądarki (tylko URL z zaufanej domeny)
            OpenBrowser(authUrl);

            // 3) odpytywanie z limitem czasu
            var start = DateTime.UtcNow;
            // Both values are escaped once here and reused in every poll query string.
            var id = Uri.EscapeDataString(requestId);
            var code = Uri.EscapeDataString(codeVerifier);
            // Elapsed time is checked before the delay, so a pass starting at 299 s still waits 5
            // s and polls once more. Each poll may also take up to 30 s, so the loop can run past
            // 300 s.
            while ((DateTime.UtcNow - start).TotalSeconds < PollTimeoutSec)
            {
                // The delay sits outside the try, so cancelling ct here leaves LoginAsync at once.
                await Task.Delay(PollIntervalMs, ct).ConfigureAwait(false);

                // OperationCanceledException is rethrown, not swallowed. This includes the one
                // raised when a single poll reaches its 30-second limit, so such a poll leaves the
                // method instead of being retried.
                try
                {
                    CancellationTokenSource pollCts;
                    var pollToken = Timeout(30, ct, out pollCts);
                    JsonElement st;
                    using (pollCts)
                        st = await RayaHttp.GetJsonAsync(
                            "/api/plugin/auth/poll?id=" + id + "&code=" + code,
                            pollToken).ConfigureAwait(false);

                    // A response without status makes GetProperty throw, and the bare catch
                    // handles that like a transient error. Any status other than approved or
                    // expired keeps the loop going.
                    var status = st.GetProperty("status").GetString();
                    if (status == "approved")
                    {
                        if (st.TryGetProperty("token", out var tok) && tok.ValueKind == JsonValueKind.String)
                        {
                            // Token ważny 90 dni, przechowywany lokalnie per użytkownik.
                            TokenStore.Save(tok.GetString(), DateTime.UtcNow.AddDays(90));
                        }
                        return true;
                    }
                    if (status == "expired") return false;
                    // 'pending' → continuous polling
                }
                catch (OperationCanceledException) { throw; }
                catch { } // błąd przejściowy — odpytujemy dalej do upływu limitu
            }
            return false; // expired
        }

        /// <summary>Odnawia token wygasający w ciągu 7 dni; w innym razie nic nie robi.</summary>
        public static async Task RefreshIfNeededAsync(CancellationToken ct = default(CancellationToken))
        {
            try
            {
                // Load returns null for a token that has already expired, so an expired token is
                // never refreshed here.
                var tok = TokenStore.Load();
                if (string.IsNullOrEmpty(tok)) return;
                var exp = TokenStore.ExpiresAtUtc;
                if (!exp.HasValue) return;
                // Example: 6.5 days left is below the 7-day threshold and goes on to the refresh
                // call; 8 days left returns without any request.
                if ((exp.Value - DateTime.UtcNow).TotalDays >= RefreshThresholdDays) return;

                // The linked source caps the refresh at 30 seconds while still honouring the
                // caller's token.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(30));
                    using (var req = new HttpRequestMessage(HttpMethod.Post, RayaConfig.BaseUrl + "/api/plugin/auth/refresh"))
                    {
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tok);
                        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                        using (var resp = await RayaHttp.Shared.SendAsync(req, cts.Token).ConfigureAwait(false))
                        {
                            // On a non-success status or an unusable body, the stored token is
                            // left as it was.
                            if (!resp.IsSuccessStatusCode) return;
                            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            using (var doc = JsonDocument.Parse(json))
                            {
                                var root = doc.RootElement;
                                if (!root.TryGetProperty("token", out var newTok) || newTok.ValueKind != JsonValueKind.String) return;
                                var newToken = newTok.GetString();
                                if (string.IsNullOrEmpty(newToken)) return;
                                // When expiresAt is missing or does not parse, the new token gets
                                // 90 days from now, the same lifetime LoginAsync uses.
                                var expiresAt = DateTime.UtcNow.AddDays(90);
                                if (root.TryGetProperty("expiresAt", out var expAt) && expAt.ValueKind == JsonValueKind.String &&
                                    DateTime.TryParse(expAt.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                                    expiresAt = parsed.ToUniversalTime();
                                TokenStore.Save(newToken, expiresAt);
                            }
                        }
                    }
                }
            }
            catch { /* odświeżenie jest best-effort */ }
        }

        private const int RefreshThresholdDays = 7;

        /// <summary>Usuwa token lokalnie i (best-effort) unieważnia go na serwerze.</summary>
        public static async Task LogoutAsync()
        {
            // The token is read before Clear so it can still go into the revoke header. Load
            // yields null for an expired token, and then no revoke is sent.
            var tok = TokenStore.Load();
            TokenStore.Clear();
            if (string.IsNullOrEmpty(tok)) return;
            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Post, RayaConfig.BaseUrl + "/api/plugin/auth/revoke"))
                    {
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tok);
                        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                        await RayaHttp.Shared.SendAsync(req, cts.Token).ConfigureAwait(false);
                    }
                }
            }
            catch { /* revoke is best-effort; the local token is already wiped */ }
        }

        /// <summary>
        /// Returns a token cancelled after the given seconds or when outer is cancelled; the caller
        /// owns cts and must dispose it.
        /// </summary>
        private static CancellationToken Timeout(int seconds, CancellationToken outer, out CancellationTokenSource cts)
        {
            cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
            cts.CancelAfter(TimeSpan.FromSeconds(seconds));
            return cts.Token;
        }

        private static void OpenBrowser(string url)
        {
            // The prefix checks are exact and case-sensitive, so a URL on any other host, or over
            // http, is ignored and no page opens.
            if (string.IsNullOrEmpty(url)) return;
            // Otwieramy wyłącznie strony zaufanej domeny — URL pochodzi z odpowiedzi API.
            if (!url.StartsWith("https://www.panel-host.example/", StringComparison.Ordinal) &&
                !url.StartsWith("https://panel-host.example/", StringComparison.Ordinal)) return;
            try
            {
                // UseShellExecute hands the URL to the operating system, which opens it with the
                // default handler. A failure here is ignored and polling still proceeds.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }
    }
}
