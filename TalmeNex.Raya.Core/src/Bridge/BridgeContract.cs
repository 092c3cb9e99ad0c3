namespace TalmeNex.Raya.Core.Bridge
{
    // Message types exchanged with the panel, plus a shim script that installs a
    // `window.sketchup` object posting `{type, payload}` JSON via
    // window.chrome.webview.postMessage.
    public static class BridgeContract
    {
        // Message-type strings — must stay byte-for-byte identical to the panel side.
        public const string PanelReady        = "panelReady";
        /// <summary>
        /// The shim below posts these same strings, so renaming one here requires changing the shim
        /// as well.
        /// </summary>
        public const string CaptureView       = "captureView";
        public const string ApiRequest        = "apiRequest";
        public const string ChangeLanguage    = "changeLanguage";
        public const string Logout            = "logout";
        public const string OpenUrl           = "openUrl";
        public const string OpenVideoExternal = "openVideoExternal";
        public const string PreviewResult     = "previewResult";
        public const string RetryPanel        = "retryPanel";
        /// <summary>
        /// The host still defines this type even though the shim never posts it.
        /// </summary>
        public const string DownloadResult    = "downloadResult";
        // Panel-side JS failures forwarded to diagnostics. Deliberately NOT a window.sketchup
        // method: underscore-prefixed + absent from the shim means bridgeHas('_clientError')
        // is always false, so the panel can never branch on (or depend on) this channel.
        public const string ClientError       = "_clientError";

        /// <summary>
        /// Inside this verbatim string, double quotes would need doubling, which is why the script
        /// uses only single quotes.
        /// </summary>
        public const string ShimJs = @"(function(){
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
})();";
    }
}
