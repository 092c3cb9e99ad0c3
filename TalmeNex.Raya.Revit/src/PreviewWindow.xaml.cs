/*
 * Decodes a base64 image into a frozen bitmap, then keeps one matrix that wheel zoom, drag pan and
 * resets all edit. Apply copies that matrix to Xform, so the view follows it. Zoom stays between
 * 1x and 8x. Zooming to 1x or below, a double-click, or a viewport resize returns the matrix to
 * identity.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeNex.Raya.Revit;

/// <summary>One generation's original image in its own window:
/// wheel = zoom, double-click = reset, drag = pan.
/// WPF UI thread. :D</summary>
public partial class PreviewWindow : Window
{
    /// <summary>
    /// Only uniform scales and translations are applied, so M11 is read as the current zoom factor.
    /// </summary>
    private Matrix _m = Matrix.Identity;
    private BitmapSource? _bmp;
    private const double MaxZoomFactor = 8.0;
    private bool _panning;
    private Point _lastPos;

    public PreviewWindow(string base64, string mime)
    {
        InitializeComponent();
        try
        {
            byte[] bytes = Convert.FromBase64String(base64);
            var bi = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed right after.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
            }
            bi.Freeze();
            _bmp = bi;
            Img.Source = bi;
        }
        catch { /* undecodable data → an empty window; no UI tantrum over one image */ }

        Viewport.SizeChanged += (_, _) => ResetView(); // window resized → reset zoom
    }

    private void ResetView()
    {
        _m = Matrix.Identity;
        Apply();
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (_bmp == null) return;
        double cur = _m.M11;
        // At 1.0, a wheel-up gives 1.15; a wheel-down from 1.15 gives 1.0, which hits the reset
        // below and clears any pan too.
        double target = cur * (e.Delta > 0 ? 1.15 : 1 / 1.15);
        if (target <= 1.0)
        {
            ResetView();
            return;
        }
        // At 7.5, a wheel-up gives 8.625, clamped to 8, so f is about 1.067; already at 8, f is 1
        // and nothing changes.
        if (target > MaxZoomFactor) target = MaxZoomFactor;
        double f = target / cur;
        if (Math.Abs(f - 1.0) < 1e-6) return;
        var p = e.GetPosition(Viewport);
        // Scaling about the cursor keeps the pixel under it fixed.
        _m.ScaleAt(f, f, p.X, p.Y);
        Apply();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            ResetView();
            return;
        }
        _panning = true;
        _lastPos = e.GetPosition(Viewport);
        // Capture keeps move and up events arriving after the cursor leaves the viewport.
        Viewport.CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var p = e.GetPosition(Viewport);
        // The offset is in viewport pixels and is added after scaling, so the image follows the
        // cursor 1:1 at any zoom.
        _m.Translate(p.X - _lastPos.X, p.Y - _lastPos.Y);
        _lastPos = p;
        Apply();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        _panning = false;
        Viewport.ReleaseMouseCapture();
    }

    private void Apply() => Xform.Matrix = _m;
}
