/*
 * Holds the add-in's version string as a compile-time constant.
 */
namespace TalmeNex.Raya.Revit
{
    internal static class RayaVersion { public const string Value = "1.0.4"; }
}
