/*
 * Holds one HttpClient for the whole process and wraps it in helpers that call the service at
 * RayaConfig.BaseUrl. PostJsonAsync and GetJsonAsync build a request from a path and hand it to
 * SendJsonAsync. SendJsonAsync reads the body, throws on a non-success status and returns a
 * detached copy of the JSON root. ReachableAsync probes the panel address and records why it
 * failed. The client has no timeout of its own, so every limit comes from the caller's
 * cancellation token.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core
{
    // Współdzielony HttpClient + podstawowe wywołania JSON do serwisu.
    public static class RayaHttp
    {
        private static HttpClient Create()
        {
            // Adds TLS 1.2 to the process-wide allowed protocols; a failure here is ignored and
            // the client is built anyway.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            var handler = new HttpClientHandler { AllowAutoRedirect = true };
            var client = new HttpClient(handler);
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan; // kontrolujemy limit per-request przez CancellationToken
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Raya/1.0.0"); // generyczny — bez identyfikowania klienta
            return client;
        }

        /// <summary>
        /// Created once, when the class is first used. SetUserAgent changes its default headers for
        /// every later request, including those other classes send through Shared.
        /// </summary>
        private static readonly HttpClient _client = Create();
        public static HttpClient Shared => _client;

        /// <summary>Nadpisuje User-Agent współdzielonego klienta.</summary>
        public static void SetUserAgent(string product)
        {
            if (string.IsNullOrWhiteSpace(product)) return;
            try { _client.DefaultRequestHeaders.UserAgent.Clear(); _client.DefaultRequestHeaders.UserAgent.ParseAdd(product); } catch { }
        }

        // Ostatni powód nieudanej sondy (null, gdy OK).
        public static string LastProbeError { get; private set; }

        /// <summary>
        /// True, gdy serwer odpowiada na żądanie HEAD panelu dowolnym statusem HTTP;
        /// błąd sieci (timeout/DNS) daje false i zapisuje powód w <see cref="LastProbeError"/>.
        /// </summary>
        public static async Task<bool> ReachableAsync(int timeoutSec = 3)
        {
            // Any HTTP response counts as reachable, since every status code is positive. Only
            // exceptions, the timeout cancellation among them, return false. The recorded text
            // pairs the outer exception's type with the innermost message.
            try {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                using (var req = new HttpRequestMessage(HttpMethod.Head, RayaConfig.BaseUrl + RayaConfig.RemotePanelPath))
                using (var resp = await _client.SendAsync(req, cts.Token).ConfigureAwait(false))
                { LastProbeError = null; return ((int)resp.StatusCode) > 0; }
            } catch (Exception e) { var inner = e; while (inner.InnerException != null) inner = inner.InnerException; LastProbeError = e.GetType().Name + ": " + inner.Message; return false; }
        }

        public static async Task<JsonElement> PostJsonAsync(string path, object body, CancellationToken ct = default(CancellationToken))
        {
            // path must begin with / because it is appended directly to BaseUrl.
            var url = RayaConfig.BaseUrl + path;
            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                req.Headers.Accept.ParseAdd("application/json");
                return await SendJsonAsync(req, ct).ConfigureAwait(false);
            }
        }

        public static async Task<JsonElement> GetJsonAsync(string path, CancellationToken ct = default(CancellationToken))
        {
            var url = RayaConfig.BaseUrl + path;
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.Accept.ParseAdd("application/json");
                return await SendJsonAsync(req, ct).ConfigureAwait(false);
            }
        }

        private static async Task<JsonElement> SendJsonAsync(HttpRequestMessage req, CancellationToken ct)
        {
            using (var resp = await _client.SendAsync(req, ct).ConfigureAwait(false))
            {
                // The body is read before the status check. On failure EnsureSuccessStatusCode
                // throws HttpRequestException and the body is dropped; a body that is not valid
                // JSON throws from Parse.
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                using (var doc = JsonDocument.Parse(body))
                {
                    // Clone is needed because the document is disposed when this block ends; the
                    // copy stays valid afterwards.
                    return doc.RootElement.Clone();
                }
            }
        }
    }
}
