/*
 * Turns a ribbon language pick into a resolved code that is saved, pushed into an open panel and
 * shown as the pulldown caption. Each of the five commands calls Apply with its own fixed code.
 * Attach must run first for the caption to change; without it, Apply still saves and pushes.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TalmeNex.Raya.Core;

namespace TalmeNex.Raya.Revit;

/// <summary>Switching the panel language from the ribbon: the chosen
/// language sticks (LanguageStore), an open panel is switched at once and
/// the pulldown caption shows the new language.</summary>
internal static class LanguageRibbon
{
    // Five languages; adding one is appending one pair here.
    private static readonly string[] Codes = { "en", "pl", "es", "it", "de" };
    /// <summary>
    /// Must stay index-aligned with Codes: Label finds a code's position in Codes and reads the
    /// same index here.
    /// </summary>
    private static readonly string[] Labels = { "English", "Polski", "Español", "Italiano", "Deutsch" };

    private static PulldownButton? _button;

    internal static void Attach(PulldownButton button) => _button = button;
    /// <summary>
    /// The code is resolved first. If the result isn't in Codes, IndexOf gives -1, which Max clamps
    /// to 0, so the caption falls back to "English". For example, "de" gives index 4, so "Deutsch".
    /// </summary>
    internal static string Label(string code) => Labels[Math.Max(0, Array.IndexOf(Codes, RayaLanguage.Resolve(code)))];

    internal static void Apply(string code)
    {
        string lang = RayaLanguage.Resolve(code);
        // Saving comes before the push and the caption, so the choice persists even when no panel
        // is open or the button isn't attached.
        LanguageStore.Save(lang);
        OpenPanelCommand.PushLanguageToOpenPanel(lang);
        // _button stays null until Attach runs; until then only the caption update is skipped.
        if (_button != null) _button.ItemText = Label(lang);
    }
}

/// <summary>The language buttons are always enabled.</summary>
public class AlwaysAvailable : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories) => true;
}

[Transaction(TransactionMode.ReadOnly)]
public class SetLanguageEn : IExternalCommand
{
    public Result Execute(ExternalCommandData c, ref string m, ElementSet e) { LanguageRibbon.Apply("en"); return Result.Succeeded; }
}

[Transaction(TransactionMode.ReadOnly)]
public class SetLanguagePl : IExternalCommand
{
    public Result Execute(ExternalCommandData c, ref string m, ElementSet e) { LanguageRibbon.Apply("pl"); return Result.Succeeded; }
}

[Transaction(TransactionMode.ReadOnly)]
public class SetLanguageEs : IExternalCommand
{
    public Result Execute(ExternalCommandData c, ref string m, ElementSet e) { LanguageRibbon.Apply("es"); return Result.Succeeded; }
}

[Transaction(TransactionMode.ReadOnly)]
public class SetLanguageIt : IExternalCommand
{
    public Result Execute(ExternalCommandData c, ref string m, ElementSet e) { LanguageRibbon.Apply("it"); return Result.Succeeded; }
}

[Transaction(TransactionMode.ReadOnly)]
public class SetLanguageDe : IExternalCommand
{
    public Result Execute(ExternalCommandData c, ref string m, ElementSet e) { LanguageRibbon.Apply("de"); return Result.Succeeded; }
}
