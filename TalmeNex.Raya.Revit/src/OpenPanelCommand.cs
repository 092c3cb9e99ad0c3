using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TalmeNex.Raya.Core.Auth;

namespace TalmeNex.Raya.Revit;

/// <summary>Button click → log in (once, from now on persistent) → open the panel
/// window. Without a Revit document it's still an API context — no element mutation.</summary>
[Transaction(TransactionMode.Manual)]
public class OpenPanelCommand : IExternalCommand
{
    private static PanelWindow? _window;
    private static int _loginInFlight;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Runs on every click but only the first per session starts a check.
        RayaApp.CheckForUpdates(commandData.Application);

        if (_window != null)
        {
            // Already open — bring it to the front.
            try { _window.Activate(); } catch { }
            // Activation failures are ignored; a second window is never created while one is
            // tracked.
            return Result.Succeeded;
        }

        // Captured here because the login continuation runs later, outside this API call.
        IntPtr owner = commandData.Application.MainWindowHandle;

        if (DeviceCodeAuth.IsLoggedIn)
        {
            OpenWindow(owner);
            return Result.Succeeded;
        }

        // The first click starts logging in; the panel opens once the login succeeds.
        // Clicks before login finishes do nothing — the button must not open piles of dialogs.
        if (Interlocked.CompareExchange(ref _loginInFlight, 1, 0) != 0)
            return Result.Succeeded;

        // Captured on the calling UI thread so the window can be created back on it after the
        // background login.
        var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Fire-and-forget: Execute returns at once so Revit is not blocked while the user
        // completes device-code sign-in.
        _ = Task.Run(async () =>
        {
            bool ok;
            try { ok = await DeviceCodeAuth.LoginAsync(DeviceName()); }
            catch { ok = false; }
            finally { Interlocked.Exchange(ref _loginInFlight, 0); }

            dispatcher.Invoke(() =>
            {
                if (ok) OpenWindow(owner);
                else TaskDialog.Show("Raya Design",
                    "Logowanie nie powiodło się lub wygasło. Kliknij przycisk Raya ponownie, aby spróbować jeszcze raz.");
            });
        });
        return Result.Succeeded;
    }

    /// <summary>A language button on the ribbon is pressed while this panel
    /// is open: push the change into the panel over the bridge.</summary>
    internal static void PushLanguageToOpenPanel(string lang)
    {
        // Local copy: the Closed handler can null _window between the check and the Invoke.
        var w = _window;
        if (w == null) return;
        // Marshalled to the window's dispatcher; exceptions from a closing window are swallowed.
        w.Dispatcher.Invoke(() => { try { w.SetLanguage(lang); } catch { } });
    }

    private static void OpenWindow(IntPtr owner)
    {
        _window = new PanelWindow();
        // Clearing the static reference on close lets the next click open a new window instead of
        // activating a dead one.
        _window.Closed += (_, _) => _window = null;
        // Owning the window by Revit's main handle keeps it above Revit and minimized with it; the
        // helper is needed only for this assignment.
        new System.Windows.Interop.WindowInteropHelper(_window).Owner = owner;
        _window.Show();
    }

    /// <summary>Device name for the backend audit log: letters, digits,
    /// spaces, parentheses, hyphens and underscores only; "Revit" when
    /// nothing is left.</summary>
    private static string DeviceName()
    {
        // Example: machine "WS-01" gives "WS-01 (Revit)"; every character outside the allowed set
        // is dropped.
        string raw = Environment.MachineName + " (Revit)";
        var sb = new System.Text.StringBuilder();
        foreach (char ch in raw)
            if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '(' || ch == ')' || ch == '-' || ch == '_') sb.Append(ch);
        string s = sb.ToString().Trim();
        // Falls back to "Revit" when stripping and trimming leave nothing.
        return string.IsNullOrEmpty(s) ? "Revit" : s;
    }
}
