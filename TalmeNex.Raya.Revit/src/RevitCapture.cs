/*
 * Exports the active Revit view to a temporary PNG and hands it back base64-encoded through a
 * callback. Init creates one shared ExternalEvent and handler, and it must run before Request.
 * Request stores the caller's callback on the handler and raises the event, after which Revit
 * calls Execute. Only one capture can be pending: a Request before Init, or while a callback is
 * still stored, gets (null, null) at once.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalmeNex.Raya.Revit
{
    /// <summary>
    /// Captures the active Revit view as PNG via ExternalEvent.
    /// Result is returned via callback on Revit's thread.
    /// </summary>
    internal sealed class CaptureHandler : IExternalEventHandler
    {
        /// <summary>
        /// Non-null means a capture is pending. Request sets it and Execute clears it.
        /// </summary>
        public Action<string, string> Callback { get; set; }

        public void Execute(UIApplication app)
        {
            // The callback is taken and cleared before any export work, so a new Request is
            // accepted even if this run throws. Every path invokes it once.
            var cb = Callback;
            Callback = null;
            string b64 = null, mime = null;
            try
            {
                var uiDoc = app.ActiveUIDocument;
                if (uiDoc == null) { cb?.Invoke(null, null); return; }
                var doc = uiDoc.Document;
                var tmpDir = Path.Combine(Path.GetTempPath(), "RayaCapture");
                Directory.CreateDirectory(tmpDir);
                // The "N" GUID format gives 32 hex digits, so each capture gets its own name.
                // Exported files are found by this prefix plus "*.png", because the written name
                // may carry a suffix after the given path.
                var tmpPath = Path.Combine(tmpDir, "view_" + Guid.NewGuid().ToString("N"));
                // PixelSize 1600 with a horizontal fit gives an image 1600 pixels wide.
                var options = new ImageExportOptions
                {
                    FilePath = tmpPath,
                    ExportRange = ExportRange.CurrentView,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 1600,
                    FitDirection = FitDirectionType.Horizontal
                };
                doc.ExportImage(options);
                var exported = Directory.GetFiles(
                    Path.GetDirectoryName(tmpPath),
                    Path.GetFileName(tmpPath) + "*.png");
                // The first match is returned, every match is deleted, and a failed delete is
                // ignored. With no match the callback gets nulls.
                if (exported.Length > 0)
                {
                    b64 = Convert.ToBase64String(File.ReadAllBytes(exported[0]));
                    mime = "image/png";
                    foreach (var f in exported) { try { File.Delete(f); } catch { } }
                }
            }
            catch { b64 = null; mime = null; }
            cb?.Invoke(b64, mime);
        }

        public string GetName() => "Raya Capture";
    }

    internal static class RevitCapture
    {
        private static CaptureHandler _handler;
        private static ExternalEvent _event;

        public static void Init()
        {
            _handler = new CaptureHandler();
            _event = ExternalEvent.Create(_handler);
        }

        public static void Request(Action<string, string> callback)
        {
            if (_event == null) { callback?.Invoke(null, null); return; }
            // A capture is already in flight, so this caller is answered with nulls at once
            // instead of replacing the pending callback.
            if (_handler.Callback != null) { callback?.Invoke(null, null); return; }
            _handler.Callback = callback;
            _event.Raise();
        }
    }
}
