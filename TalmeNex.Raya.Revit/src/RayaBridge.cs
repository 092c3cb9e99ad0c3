/*
 * Connects a WebView2-hosted web panel to the Revit add-in. AttachAsync injects a script that
 * defines bridge functions on window.sketchup; each one posts a JSON message with a "type" and a
 * "payload", and OnWebMessage dispatches on that type. API requests go through ApiProxy with the
 * stored token and a timeout chosen by endpoint. Results and errors go back to named page
 * functions through Exec, and image and video fields from successful responses are cached for
 * later preview and external opening. The host reacts through the four Action properties, and
 * Dispose cancels requests still running and unhooks the message handler.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalmeNex.Raya.Core;
using TalmeNex.Raya.Core.Api;
using TalmeNex.Raya.Core.Auth;
using Microsoft.Web.WebView2.Core;

namespace TalmeNex.Raya.Revit
{
    internal sealed class RayaBridge : IDisposable
    {
        /// <summary>
        /// Target of both directions: page messages arrive through its WebMessageReceived event,
        /// and replies are pushed back with ExecuteScriptAsync.
        /// </summary>
        private readonly CoreWebView2 _core;
        /// <summary>
        /// Resolved language code, changed by changeLanguage messages and SetLanguage, and pushed
        /// to the page again on every panelReady.
        /// </summary>
        private string _language;
        private readonly string _hostVersion;

        /// <summary>
        /// Host callbacks, raised for the logout, panelReady, retryPanel and previewResult
        /// messages; an unset callback is simply skipped.
        /// </summary>
        public Action OnLogoutRequested { get; set; }
        public Action OnPanelReady { get; set; }
        public Action OnReloadRequested { get; set; }
        public Action<string, string> OnPreviewRequested { get; set; }

        // Set when the host window closes so in-flight API requests stop.
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Image from the last generate, edit or upscale response, kept so that previewResult can
        /// show it without another request.
        /// </summary>
        private string _lastImageBase64;
        private string _lastImageMime = "image/png";
        /// <summary>
        /// Video URL and generation id from the last /api/video response, read by
        /// HandleOpenVideoExternal.
        /// </summary>
        private string _lastVideoUrl;
        private string _lastVideoGenId;

        /// <summary>
        /// Nothing is hooked up here; AttachAsync must be awaited before the page can reach the
        /// bridge.
        /// </summary>
        public RayaBridge(CoreWebView2 core, string language, string hostVersion)
        { _core = core; _language = language; _hostVersion = hostVersion; }

        public async Task AttachAsync()
        {
            // The script is registered for every new document, so window.sketchup exists again
            // after each navigation or reload, before the page's own scripts run. Each bridge call
            // posts a payload, using {} when none is given. Error reports are cut to 500
            // characters, and the wrapped console.error still calls the original.
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(@"(function(){
  function post(type, payload){
    try { window.chrome.webview.postMessage({ type: type, payload: payload || {} }); } catch (e) {}
  }
  window.sketchup = {
    panelReady: function(){ post('panelReady'); },
    captureView: function(){ post('captureView'); },
    apiRequest: function(endpoint, body, reqId, method){ post('apiRequest', { endpoint: endpoint, body: body, reqId: reqId, method: method }); },
    changeLanguage: function(lang){ post('changeLanguage', { lang: lang }); },
    logout: function(){ post('logout'); },
    openUrl: function(url){ post('openUrl', { url: url }); },
    openVideoExternal: function(){ post('openVideoExternal'); },
    previewResult: function(){ post('previewResult'); },
    retryPanel: function(){ post('retryPanel'); }
    // NOTE: no downloadResult — WebView2 (Chromium) handles <a download> natively,
    // unlike SketchUp's CEF. The panel falls back to the native download when the
    // bridge method is absent (bridgeHas('downloadResult') === false).
  };

  // Diagnostics: forward panel-side JS failures to the host log. NOT part of window.sketchup,
  // so bridgeHas() never sees it and the panel can't feature-detect (or depend on) it.
  function report(msg){
    try { post('_clientError', { message: String(msg).slice(0, 500) }); } catch (e) {}
  }
  window.addEventListener('error', function(ev){
    var where = ((ev && ev.filename) || '') + ':' + ((ev && ev.lineno) || 0);
    report(((ev && ev.message) || 'error') + ' @' + where);
  });
  var _consoleError = console.error;
  console.error = function(){
    report(Array.prototype.map.call(arguments, String).join(' '));
    try { _consoleError.apply(console, arguments); } catch (e) {}
  };
})();");
            // Subscribed only after the script is registered.
            _core.WebMessageReceived += OnWebMessage;
        }

        /// <summary>
        /// Messages from sources that fail the origin check are dropped. Malformed JSON, or JSON
        /// with no "type" (GetProperty throws), is swallowed by the catch. If the payload is absent
        /// it stays default (Undefined), so Str returns null for every key.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only trusted origins may drive the bridge.
            if (!RayaConfig.IsTrustedMessageSource(e.Source)) return;
            string type; JsonElement payload;
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                type = doc.RootElement.GetProperty("type").GetString() ?? string.Empty;
                // Clone keeps the payload usable after the JsonDocument is disposed at the end of
                // the using scope.
                payload = doc.RootElement.TryGetProperty("payload", out var p) ? p.Clone() : default;
            }
            catch { return; }

            // Unknown types fall through. _clientError is accepted but not acted on.
            switch (type)
            {
                case "panelReady":
                    // Re-apply current locale/version.
                    Exec("if(typeof setLanguage==='function')setLanguage(" + JsEnc(_language) + ")");
                    Exec("if(typeof setBridgeInfo==='function')setBridgeInfo(" + JsEnc(_hostVersion) + ")");
                    OnPanelReady?.Invoke();
                    break;
                case "changeLanguage": HandleChangeLanguage(payload); break;
                case "captureView":
                    // Revit's API is not thread-safe: must call from Revit context!
                    RevitCapture.Request((b64, mime) => SendCapture(b64, mime));
                    break;
                case "apiRequest": await HandleApiRequestAsync(payload); break;
                case "logout":
                    // The stored credentials are cleared before the host is told, so a reload by
                    // the host starts signed out.
                    await DeviceCodeAuth.LogoutAsync();
                    OnLogoutRequested?.Invoke();
                    break;
                case "openUrl": HandleOpenUrl(payload); break;
                case "previewResult":
                    // Same cached image the panel just got.
                    if (!string.IsNullOrEmpty(_lastImageBase64))
                        OnPreviewRequested?.Invoke(_lastImageBase64, _lastImageMime);
                    break;
                case "openVideoExternal": HandleOpenVideoExternal(); break;
                case "retryPanel":
                    OnReloadRequested?.Invoke();
                    break;
                case "_clientError":
                    break;
            }
        }

        /// <summary>
        /// A request with no reqId is dropped, because there is nothing to route a reply to. The
        /// body defaults to "{}" and the method to "POST". The endpoint allow-list is checked
        /// before the token.
        /// </summary>
        private async Task HandleApiRequestAsync(JsonElement payload)
        {
            var endpoint = Str(payload, "endpoint");
            var bodyJson = Str(payload, "body") ?? "{}";
            var reqId = Str(payload, "reqId");
            var method = Str(payload, "method") ?? "POST";
            if (string.IsNullOrEmpty(reqId)) return;

            if (!RayaConfig.IsAllowedEndpoint(endpoint)) { SendError(reqId, "Invalid endpoint"); return; }
            var token = TokenStore.Load();
            if (string.IsNullOrEmpty(token)) { SendError(reqId, "Not authenticated"); return; }

            // Timeout in seconds by prefix: "/api/video/status" gets 430, "/api/upscale" gets 300,
            // and "/api/edit" gets 120.
            var timeout = endpoint.StartsWith("/api/video", StringComparison.Ordinal) ? 430
                : (endpoint.StartsWith("/api/generate", StringComparison.Ordinal) || endpoint.StartsWith("/api/upscale", StringComparison.Ordinal)) ? 300 : 120;
            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
                // Cancels on whichever comes first, the timeout or Dispose.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, timeoutCts.Token);
                var resp = await ApiProxy.ExecuteAsync(endpoint, bodyJson, method, token, cts.Token);
                // The result is cached before it is sent, so a previewResult that follows the
                // panel's receipt finds the new image.
                CacheResult(endpoint, resp);
                SendResponse(reqId, resp);
            }
            catch (ApiException apiEx)
            {
                // A 401 clears the stored token, so later requests fail early with "Not
                // authenticated" until the user signs in again.
                if (apiEx.StatusCode == 401) TokenStore.Clear();
                SendError(reqId, apiEx.Message);
            }
            catch (OperationCanceledException)
            {
                // Host is closing — no panel to send to.
                if (_lifetime.IsCancellationRequested) return;
                // Surface a timeout as a request error rather than a silent hang.
                SendError(reqId, "Request timed out. Please try again.");
            }
            catch (Exception ex) { SendError(reqId, ex.Message); }
        }

        /// <summary>
        /// The language is saved and persisted but not pushed back with setLanguage, since the page
        /// itself asked for the change. A missing "lang" passes null to Resolve.
        /// </summary>
        private void HandleChangeLanguage(JsonElement payload)
        {
            var lang = RayaLanguage.Resolve(Str(payload, "lang"));
            _language = lang;
            LanguageStore.Save(lang);
        }

        /// <summary>
        /// Host-side change: the page is updated, but the language is not persisted with
        /// LanguageStore.
        /// </summary>
        public void SetLanguage(string lang)
        {
            _language = RayaLanguage.Resolve(lang);
            Exec("if(typeof setLanguage==='function')setLanguage(" + JsEnc(_language) + ")");
        }

        // Only opens https URLs on the product's own hosts.
        private static void HandleOpenUrl(JsonElement payload)
        {
            // The prefix match is exact and case-sensitive, and any other URL is ignored. With
            // UseShellExecute the URL goes to the shell's default handler, and launch failures are
            // swallowed.
            var url = Str(payload, "url");
            if (url == null) return;
            if (!url.StartsWith("https://www.panel-site.example/", StringComparison.Ordinal)
                && !url.StartsWith("https://panel-site.example/", StringComparison.Ordinal))
                return;
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { }
        }

        private void HandleOpenVideoExternal()
        {
            // Fall back to the allow-listed video URL when no usable generation id is cached.
            string videoUrl = null;
            // The id must be 8–64 hex digits or hyphens. A 36-character GUID such as 3f2a…-…
            // passes; "abc" (too short) or an id containing "/" does not.
            if (!string.IsNullOrEmpty(_lastVideoGenId)
                && System.Text.RegularExpressions.Regex.IsMatch(_lastVideoGenId, "^[0-9a-fA-F-]{8,64}$"))
                videoUrl = RayaConfig.AccountVideoUrl(_language, _lastVideoGenId);
            else if (RayaConfig.IsAllowedExternalVideoUrl(_lastVideoUrl))
                videoUrl = _lastVideoUrl;
            if (videoUrl == null) return;
            try { Process.Start(new ProcessStartInfo { FileName = videoUrl, UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Only string values replace cached fields. Responses that fail to parse or are not
        /// objects leave the cache as it was. The mime type is reset whenever an image object is
        /// present, falling back to image/png.
        /// </summary>
        private void CacheResult(string endpoint, string respJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(respJson);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                if ((endpoint.StartsWith("/api/generate", StringComparison.Ordinal)
                     || endpoint.StartsWith("/api/edit", StringComparison.Ordinal)
                     || endpoint.StartsWith("/api/upscale", StringComparison.Ordinal))
                    && root.TryGetProperty("image", out var img) && img.ValueKind == JsonValueKind.Object)
                {
                    if (img.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String)
                        _lastImageBase64 = d.GetString();
                    _lastImageMime = img.TryGetProperty("mimeType", out var m) && m.ValueKind == JsonValueKind.String
                        ? m.GetString() : "image/png";
                }
                if (endpoint.StartsWith("/api/video", StringComparison.Ordinal))
                {
                    if (root.TryGetProperty("videoUrl", out var vu) && vu.ValueKind == JsonValueKind.String)
                        _lastVideoUrl = vu.GetString();
                    if (root.TryGetProperty("generationId", out var vg) && vg.ValueKind == JsonValueKind.String)
                        _lastVideoGenId = vg.GetString();
                }
            }
            catch { }
        }

        /// <summary>
        /// dataJson arrives in the page as a string literal, not as an object, so the page receives
        /// the raw response text.
        /// </summary>
        private void SendResponse(string reqId, string dataJson) =>
            Exec($"if(typeof receiveApiResponse==='function')receiveApiResponse({JsEnc(reqId)},{JsEnc(dataJson)})");

        private void SendError(string reqId, string msg) =>
            Exec($"if(typeof receiveApiError==='function')receiveApiError({JsEnc(reqId)},{JsEnc(msg)})");

        /// <summary>
        /// A null or empty capture is reported as receiveCapture(null,null), which the page can
        /// treat as failure.
        /// </summary>
        private void SendCapture(string base64, string mime)
        {
            if (string.IsNullOrEmpty(base64))
                Exec("if(typeof receiveCapture==='function')receiveCapture(null,null)");
            else
                Exec($"if(typeof receiveCapture==='function')receiveCapture({JsEnc(base64)},{JsEnc(mime)})");
        }

        /// <summary>
        /// JSON string serialization yields a quoted and escaped JavaScript literal, so a value
        /// like a"b becomes "a\"b" and cannot break out of the call. Null becomes "".
        /// </summary>
        private static string JsEnc(string s) => JsonSerializer.Serialize(s ?? string.Empty);

        /// <summary>
        /// Returns null when the element is not an object, the key is missing, or the value is not
        /// a string (for example the number 5).
        /// </summary>
        private static string Str(JsonElement o, string key)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var v)
                || v.ValueKind != JsonValueKind.String) return null;
            return v.GetString();
        }

        /// <summary>
        /// Fire-and-forget: callers do not wait, and script errors are discarded. The typeof guards
        /// in callers make a missing page function a no-op.
        /// </summary>
        private async void Exec(string js) { try { await _core.ExecuteScriptAsync(js); } catch { } }

        public void Dispose()
        {
            // Cancelling first lets requests still awaiting see _lifetime cancelled, so they
            // return without sending to a panel that is going away.
            try { _lifetime.Cancel(); } catch { }
            try { _core.WebMessageReceived -= OnWebMessage; } catch { }
            _lifetime.Dispose();
        }
    }
}
