using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using TalmeNex.Raya.Core;

namespace TalmeNex.Raya.Revit;

/// <summary>Raya button on the Revit ribbon.
///
/// Revit UI thread. :D</summary>
public class RayaApp : IExternalApplication
{
    /// <summary>Language of the Revit UI, taken once at startup; used
    /// wherever no language was saved yet.</summary>
    internal static string HostLanguage { get; private set; } = "en";

    public Result OnStartup(UIControlledApplication app)
    {
        // Registered first so later code in startup can load dependencies from the add-in folder.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveFromAddinFolder;
        RayaHttp.SetUserAgent("Raya-Revit/" + RayaVersion.Value);
        // Init is called once here; the comment says it registers Idling at startup.
        RevitCapture.Init(); // registers UIApplication.Idling once, here
        // Captured once; a later change of Revit's UI language is not picked up in this session.
        HostLanguage = MapRevitLanguage(app.ControlledApplication.Language);

        RibbonPanel panel = app.CreateRibbonPanel("Raya Design");
        string asmPath = Assembly.GetExecutingAssembly().Location;

        // The logo is drawn in code at the needed size (see StarBitmap).
        var button = new PushButtonData(
            "RayaOpenPanel",
            "Raya",
            asmPath,
            "TalmeNex.Raya.Revit.OpenPanelCommand")
        {
            ToolTip = "Open the Raya Design AI visualization panel",
            Image = StarBitmap(16),
            LargeImage = StarBitmap(16),
        };
        // Stacked items need the data objects; the pulldown caption starts at the stored or host
        // language.

        // Language is a pulldown of five buttons, stacked under the Raya
        // button; each executes a command that saves the choice.
        var langDrop = new PulldownButtonData("RayaLanguage", LanguageRibbon.Label(LanguageStore.Load() ?? HostLanguage))
        {
            ToolTip = "Raya panel language",
        };
        // Both items are created in one stacked slot, the language pulldown being second.
        var stacked = panel.AddStackedItems(button, langDrop);

        // Items and Attach happen only if the second stacked item really is a pulldown; otherwise
        // the ribbon has no language menu and Apply skips the caption.
        if (stacked.Count > 1 && stacked[1] is PulldownButton pdl)
        {
            AddLangItem(pdl, asmPath, "en", "English", nameof(SetLanguageEn));
            AddLangItem(pdl, asmPath, "pl", "Polski", nameof(SetLanguagePl));
            AddLangItem(pdl, asmPath, "es", "Español", nameof(SetLanguageEs));
            AddLangItem(pdl, asmPath, "it", "Italiano", nameof(SetLanguageIt));
            AddLangItem(pdl, asmPath, "de", "Deutsch", nameof(SetLanguageDe));
            LanguageRibbon.Attach(pdl);
        }

        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;

    // ── Update check (window shown from the Idling event) ──
    private static UIApplication? _updateUiApp;
    /// <summary>
    /// Started from the click context; the dialog is shown later from Idling, where UI can be
    /// opened safely.
    /// </summary>
    private static Task<UpdateInfo?>? _updateCheck;
    private static bool _updateStarted;

    /// <summary>Called from the Raya button click (an API context, so the
    /// UIApplication is available): kicks off the one-per-session update
    /// check; the Idling event below waits for its result.</summary>
    internal static void CheckForUpdates(UIApplication uiapp)
    {
        // Once per session: the flag is set before the check starts and is never cleared.
        if (_updateStarted || uiapp == null) return;
        _updateStarted = true;
        _updateUiApp = uiapp;
        _updateCheck = RayaUpdate.CheckAsync("revit", RayaVersion.Value);
        // Not awaited; Idling polls the task instead of blocking the click.
        uiapp.Idling += OnIdlingCheckUpdate;
    }

    private static void OnIdlingCheckUpdate(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        // Idling fires constantly — only react once the result is ready.
        if (_updateCheck == null || !_updateCheck.IsCompleted) return;
        // Unsubscribed before the dialog is shown so the prompt appears at most once.
        if (_updateUiApp != null) _updateUiApp.Idling -= OnIdlingCheckUpdate;

        UpdateInfo? info = null;
        // A faulted check is treated as no update.
        try { info = _updateCheck.Result; } catch { }
        if (info != null) ShowUpdateDialog(info);
    }

    /// <summary>The 3-button update window in the panel's language.</summary>
    private static void ShowUpdateDialog(UpdateInfo info)
    {
        // Read at display time so a language changed after the click is honoured.
        string lang = LanguageStore.Load() ?? HostLanguage;
        string message, released, download, later, skip;
        // Unknown or English codes fall to the default English texts.
        switch (lang)
        {
            case "pl": message = $"Dostępna nowa wersja wtyczki Raya: {info.Version}"; released = $"Masz wersję {RayaVersion.Value}."; download = "Pobierz nową wersję"; later = "Przypomnij później"; skip = "Pomiń tę wersję"; break;
            case "es": message = $"Hay una nueva versión del complemento Raya: {info.Version}"; released = $"Tienes la versión {RayaVersion.Value}."; download = "Descargar la nueva versión"; later = "Recordar más tarde"; skip = "Omitir esta versión"; break;
            case "it": message = $"È disponibile una nuova versione del plugin Raya: {info.Version}"; released = $"Hai la versione {RayaVersion.Value}."; download = "Scarica la nuova versione"; later = "Ricordamelo più tardi"; skip = "Salta questa versione"; break;
            case "de": message = $"Eine neue Version des Raya-Plugins ist verfügbar: {info.Version}"; released = $"Du hast Version {RayaVersion.Value}."; download = "Neue Version herunterladen"; later = "Später erinnern"; skip = "Diese Version überspringen"; break;
            default: message = $"A new version of the Raya plugin is available: {info.Version}"; released = $"You have version {RayaVersion.Value}."; download = "Download the new version"; later = "Remind me later"; skip = "Skip this version"; break;
        }
        // Release notes are appended after a blank line when present.
        if (!string.IsNullOrEmpty(info.ReleaseNotes)) released += "\n\n" + info.ReleaseNotes;

        var win = new UpdateWindow(message, released, download, later, skip);
        if (_updateUiApp != null)
            new System.Windows.Interop.WindowInteropHelper(win).Owner = _updateUiApp.MainWindowHandle;
        // Modal: the choice is read only after the window closes.
        win.ShowDialog();

        if (win.Choice == UpdateWindow.UpdateChoice.Download)
        {
            // Shell execute opens the URL in the default browser; launch errors are ignored.
            try { Process.Start(new ProcessStartInfo(info.DownloadUrl) { UseShellExecute = true }); }
            catch { }
        }
        else if (win.Choice == UpdateWindow.UpdateChoice.Skip)
        {
            RayaUpdate.SaveSkipped("revit", info.Version);
        }
        else
        {
            // Remind later.
            RayaUpdate.RemindLater("revit");
        }
    }

    /// <summary>Revit's LanguageType → our panel codes (en/pl/es/it/de).
    /// The panel stays English for every other language.</summary>
    private static string MapRevitLanguage(Autodesk.Revit.ApplicationServices.LanguageType lang) => lang switch
    {
        Autodesk.Revit.ApplicationServices.LanguageType.Polish => "pl",
        Autodesk.Revit.ApplicationServices.LanguageType.Spanish => "es",
        Autodesk.Revit.ApplicationServices.LanguageType.Italian => "it",
        Autodesk.Revit.ApplicationServices.LanguageType.German => "de",
        _ => "en",
    };

    private static void AddLangItem(PulldownButton parent, string asmPath, string code, string label, string commandClass)
    {
        // Command ids are unique per language code, and commandClass must name one of the
        // SetLanguage classes in this namespace.
        var item = new PushButtonData("RayaLang_" + code, label, asmPath, "TalmeNex.Raya.Revit." + commandClass)
        {
            ToolTip = label,
            AvailabilityClassName = "TalmeNex.Raya.Revit.AlwaysAvailable",
        };
        parent.AddPushButton(item);
    }

    /// <summary>Revit loads the SDK assemblies (RevitAPI.dll) but not our
    /// CopyLocal dependencies from the add-in folder — resolve them there
    /// when the host doesn't.</summary>
    private static Assembly? ResolveFromAddinFolder(object? sender, ResolveEventArgs args)
    {
        try
        {
            string name = new AssemblyName(args.Name).Name;
            // Satellite resource requests are left to the host so a missing localized assembly is
            // not searched here.
            if (name.EndsWith(".resources", StringComparison.Ordinal))
                return null;
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            string candidate = Path.Combine(dir, name + ".dll");
            // Only a same-named DLL beside this add-in is loaded; anything else returns null for
            // other resolvers.
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }
        catch
        {
            // Any failure returns null so resolution continues without an exception from this
            // handler.
            return null;
        }
    }

    /// <summary>The Raya logo — a 4-point star — drawn from vector at the
    /// requested size (WPF GeometryDrawing rasterized to a 96-DPI bitmap),
    /// so every size stays crisp.</summary>
    private static BitmapSource StarBitmap(int size)
    {
        // Path coordinates span about 0–400; DrawImage scales them into the target rectangle.
        var star = Geometry.Parse(
            "M200,4L238,162L395,199L238,237L200,395L162,238L4,199L162,161L200,4Z");
        var img = new DrawingImage(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0xFD, 0xB9, 0x34)), null, star));

        // Example: size 16 gives a 1.28 px margin and a 13.44 px star area.
        double margin = size * 0.08;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawImage(img, new Rect(margin, margin, size - 2 * margin, size - 2 * margin));

        // 96 DPI makes the pixel size equal the requested size.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }
}
