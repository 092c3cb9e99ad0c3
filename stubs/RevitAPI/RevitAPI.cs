// Stand-in for Revit's API (RevitAPI.dll): only the members the Raya add-in uses, so it
// compiles and binds outside Revit. Inside Revit, Revit's own assembly is loaded instead.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { Unknown, English_USA, German, Spanish, French, Italian, Polish }

    public class ControlledApplication
    {
        public LanguageType Language { get; set; } = LanguageType.English_USA;
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet { }

    public class CategorySet { }

    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }

    public class ImageExportOptions
    {
        public string FilePath { get; set; }
        public ExportRange ExportRange { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public FitDirectionType FitDirection { get; set; }
    }

    public class Document
    {
        // There is no model to render outside Revit: nothing is written, so the add-in finds no
        // exported file and answers the panel's capture with null.
        public void ExportImage(ImageExportOptions options) { }
    }
}
