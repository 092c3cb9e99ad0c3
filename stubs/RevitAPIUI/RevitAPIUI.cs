// Stand-in for Revit's UI API (RevitAPIUI.dll): only the members the Raya add-in uses, so it
// compiles and binds outside Revit. Inside Revit, Revit's own assembly is loaded instead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private readonly UIApplication _app;

        private ExternalEvent(IExternalEventHandler handler, UIApplication app) { _handler = handler; _app = app; }

        /// <summary>
        /// Handlers receive a new UIApplication with no active document, unlike Revit, which hands
        /// them its running application.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler, new UIApplication());

        // Revit runs the handler later in an API context; the stand-in runs it at once.
        public void Raise() => _handler.Execute(_app);
    }

    public class UIDocument
    {
        public Document Document { get; set; }
    }

    public class UIApplication
    {
        public IntPtr MainWindowHandle { get; set; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Nothing in this stub raises Idling, whereas Revit raises it while the application is
        /// idle.
        /// </summary>
        public event EventHandler<Events.IdlingEventArgs> Idling;
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIControlledApplication
    {
        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        public RibbonPanel CreateRibbonPanel(string panelName) => new RibbonPanel { Name = panelName };
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; ToolTip = data.ToolTip; ItemText = (data as ButtonData)?.Text; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { }
    }

    public class PulldownButton : RibbonItem
    {
        internal PulldownButton(PulldownButtonData data) : base(data) { }

        /// <summary>
        /// The pulldown does not keep the button, unlike Revit, which adds it to the pulldown's
        /// items.
        /// </summary>
        public PushButton AddPushButton(PushButtonData buttonData) => new PushButton(buttonData);
    }

    public class RibbonPanel
    {
        public string Name { get; set; }

        /// <summary>
        /// The panel keeps neither item, while Revit places both on the panel as a stack.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) =>
            new[] { item1, item2 }.Select(Make).ToList();

        private static RibbonItem Make(RibbonItemData data) => data switch
        {
            PulldownButtonData p => new PulldownButton(p),
            PushButtonData b => new PushButton(b),
            _ => new RibbonItem(data),
        };
    }

    public static class TaskDialog
    {
        // Revit shows a dialog; the stand-in writes the text to the console.
        public static void Show(string title, string mainInstruction) => Console.WriteLine(title + ": " + mainInstruction);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}
