// Part of the plain stand-in for Revit's API (Revit is the host program and is not rebuilt here).
// The stand-in has no idle loop or user: ExternalEvent.Raise runs its handler at once, DoDragDrop
// drops at once, and PromptForFamilyInstancePlacement places one instance; all of them act on the
// current session (the latest `new Application()`) and its active document.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application ?? throw new ArgumentNullException(nameof(application)); }
        public Application Application { get; }
        public UIDocument ActiveUIDocument => Application.ActiveDocument == null ? null : new UIDocument(Application.ActiveDocument);

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            if (!Application.panes.TryGetValue(id, out var pane)) throw new InvalidOperationException("Unknown dockable pane.");
            return pane;
        }

        // Drops on the current session's active document at once; nothing happens without one.
        public static void DoDragDrop(object data, IDropHandler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            var doc = Application.Current?.ActiveDocument;
            if (doc != null) handler.Execute(new UIDocument(doc), data);
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document ?? throw new ArgumentNullException(nameof(document)); }
        public Document Document { get; }
        public UIApplication Application => new UIApplication(Document.Application);
        public View ActiveView => Document.ActiveView;

        // Places one instance and commits it itself; refuses to run while a transaction is open.
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            if (familySymbol == null) throw new ArgumentNullException(nameof(familySymbol));
            if (familySymbol.Document != Document) throw new ArgumentException("Symbol of another document.");
            if (Document.openTransaction != null) throw new InvalidOperationException("A transaction is open.");
            // Places exactly one instance and always returns normally. In Revit, the user may
            // place several, and ending placement with Escape throws OperationCanceledException.
            new FamilyInstance(Document, familySymbol);
        }
    }

    public interface IDropHandler { void Execute(UIDocument document, object data); }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }

    public class ExternalEvent
    {
        readonly IExternalEventHandler handler;
        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        // Runs the handler now with the current session (exceptions reach the caller); Denied without one.
        public ExternalEventRequest Raise()
        {
            if (Application.Current == null) return ExternalEventRequest.Denied;
            handler.Execute(new UIApplication(Application.Current));
            return ExternalEventRequest.Accepted;
        }
    }

    public class UIControlledApplication
    {
        readonly Application application;
        readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        public UIControlledApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            ControlledApplication = new ControlledApplication(application);
        }
        public ControlledApplication ControlledApplication { get; }

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            if (string.IsNullOrEmpty(panelName) || panels.Any(p => p.Name == panelName)) throw new ArgumentException("Bad or duplicate panel name");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels() => panels.ToList();

        // The provider sets the pane up now; the pane starts hidden.
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (id == null || provider == null) throw new ArgumentNullException(id == null ? nameof(id) : nameof(provider));
            if (application.panes.ContainsKey(id)) throw new ArgumentException("Pane registered already.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            application.panes[id] = new DockablePane(title, false, data);
        }
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public IList<RibbonItem> GetItems() => items.ToList();
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Any item data other than PushButtonData fails this cast with InvalidCastException.
            // Revit also accepts other kinds, such as pulldown button data.
            var b = (PushButtonData)itemData ?? throw new ArgumentNullException(nameof(itemData));
            if (items.Any(i => i.Name == b.Name)) throw new ArgumentException("Duplicate ribbon item " + b.Name);
            items.Add(new PushButton(b));
            return items.Last();
        }
    }

    public abstract class RibbonItemData { public string Name { get; protected set; } }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public abstract class RibbonItem { public string Name { get; protected set; } }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) { Name = d.Name; ItemText = d.Text; AssemblyName = d.AssemblyName; ClassName = d.ClassName; }
        public string ItemText { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid value) { Guid = value; }
        public Guid Guid { get; }
        public bool Equals(DockablePaneId other) => !(other is null) && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(DockablePaneId a, DockablePaneId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DockablePaneId a, DockablePaneId b) => !(a == b);
    }

    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("0b1f0cde-6a43-4d2e-9d0c-7e5c4a1b2f01"));
        }
    }

    public class DockablePane
    {
        readonly string title;
        readonly DockablePaneProviderData data;
        bool shown;
        internal DockablePane(string title, bool shown, DockablePaneProviderData data = null) { this.title = title; this.shown = shown; this.data = data; }
        // The stand-in's own member: the element the provider set up, for a host that shows the pane.
        public object FrameworkElement => data?.FrameworkElement;
        public string GetTitle() => title;
        public void Show() => shown = true;
        public void Hide() => shown = false;
        public bool IsShown() => shown;
    }

    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public DockablePaneId TabBehind { get; set; }
    }

    public class DockablePaneProviderData
    {
        // The pane's WPF element, typed object so the stand-in needs no WPF.
        public object FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public interface IDockablePaneProvider { void SetupDockablePane(DockablePaneProviderData data); }

    public enum TaskDialogResult { None, Ok, Cancel, Yes, No, Close }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            // Writes to the console and returns Ok at once. In Revit, a modal dialog waits for the
            // user, and the result names the button pressed.
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Ok;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    // Present so `using Autodesk.Revit.UI.Selection;` resolves; the add-in uses nothing from it.
    public enum ObjectType { Nothing, Element }
}
