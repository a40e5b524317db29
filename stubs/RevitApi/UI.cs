// Stand-in for the host program's API (Autodesk.Revit.UI, .UI.Selection, .UI.Events, .Attributes):
// not the real product. Ribbon items are kept as plain objects; WPF content handed in by the
// add-in is only stored, never shown.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Imitates Revit's UI layer with process-wide static state. New tabs and panels are added to
    /// the Autodesk.Windows ribbon. Push buttons are registered under a command id built from tab,
    /// panel and name, which is how LookupCommandId finds them. Dockable panes, idling handlers,
    /// raised external events, posted commands and queued picks are kept in static collections, and
    /// internal members such as RaiseIdling and RunPending work through them.
    /// </summary>
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption option) { } }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }
    public interface IExternalCommandAvailability { bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories); }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }

    public class UIApplication
    {
        private static readonly Dictionary<Application, UIDocument> _active = new Dictionary<Application, UIDocument>();
        /// <summary>Commands handed to PostCommand; the host runs them once the current call returns.</summary>
        internal static readonly Queue<RevitCommandId> PostedCommands = new Queue<RevitCommandId>();
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument
        {
            get => _active.TryGetValue(Application, out var d) ? d : null;
            internal set => _active[Application] = value;
        }
        public event EventHandler<IdlingEventArgs> Idling { add => UIControlledApplication.IdlingHandlers.Add(value); remove => UIControlledApplication.IdlingHandlers.Remove(value); }
        public DockablePane GetDockablePane(DockablePaneId id) =>
            DockablePane.Panes.TryGetValue(id, out var pane) ? pane : throw new Exceptions.InvalidOperationException("The dockable pane is not registered.");
        public UIDocument OpenAndActivateDocument(string path)
        {
            var document = Application.Documents.FirstOrDefault(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exceptions.InvalidOperationException($"Cannot open '{path}'.");
            return ActiveUIDocument = new UIDocument(document);
        }
        public void PostCommand(RevitCommandId commandId) => PostedCommands.Enqueue(commandId ?? throw new ArgumentNullException(nameof(commandId)));
    }

    public class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Only buttons added through this stub are found. Revit also knows its built-in commands.
        /// </summary>
        public static RevitCommandId LookupCommandId(string name) => PushButton.ByCommandId.ContainsKey(name) ? new RevitCommandId(name) : null;
    }

    public class UIControlledApplication
    {
        internal static readonly List<EventHandler<IdlingEventArgs>> IdlingHandlers = new List<EventHandler<IdlingEventArgs>>();
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        internal UIControlledApplication(Application application) { ControlledApplication = new ControlledApplication(application); Application = application; }
        internal Application Application { get; }
        public ControlledApplication ControlledApplication { get; }
        public event EventHandler<IdlingEventArgs> Idling { add => IdlingHandlers.Add(value); remove => IdlingHandlers.Remove(value); }
        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged
        { add => DockablePane.VisibilityChanged += value; remove => DockablePane.VisibilityChanged -= value; }

        /// <summary>What the host does when it has nothing else to do.</summary>
        internal static void RaiseIdling(UIApplication sender)
        {
            foreach (var handler in IdlingHandlers.ToList()) handler(sender, new IdlingEventArgs());
        }

        public void CreateRibbonTab(string tabName)
        {
            if (Autodesk.Windows.ComponentManager.Ribbon.Tabs.Any(t => t.Id == tabName))
                throw new Exceptions.ArgumentException($"Tab '{tabName}' already exists.");
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Id = tabName, Title = tabName, AutomationName = tabName });
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var tab = Autodesk.Windows.ComponentManager.Ribbon.Tabs.FirstOrDefault(t => t.Id == tabName)
                ?? throw new Exceptions.ArgumentException($"Tab '{tabName}' does not exist.");
            var panel = new RibbonPanel(tabName, panelName);
            tab.Panels.Add(panel.Source);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.Where(p => p.TabName == tabName).ToList();

        public DockablePane RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (DockablePane.PaneIsRegistered(id))
                throw new Exceptions.InvalidOperationException("The dockable pane is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            return DockablePane.Panes[id] = new DockablePane(id, title, data);
        }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId d && d.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(DockablePaneId a, DockablePaneId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DockablePaneId a, DockablePaneId b) => !(a == b);
    }

    public enum DockPosition { Top, Bottom, Left, Right, Floating, Tabbed }

    public class DockablePaneState { public DockPosition DockPosition { get; set; } = DockPosition.Right; public ElementId TabBehind { get; set; } }

    public class DockablePaneProviderData
    {
        private object _frameworkElement;
        public System.Windows.FrameworkElement FrameworkElement { get => (System.Windows.FrameworkElement)_frameworkElement; set => _frameworkElement = value; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
        public bool VisibleByDefault { get; set; } = true;
    }

    public interface IDockablePaneProvider { void SetupDockablePane(DockablePaneProviderData data); }

    public class DockablePane
    {
        internal static readonly Dictionary<DockablePaneId, DockablePane> Panes = new Dictionary<DockablePaneId, DockablePane>();
        internal static event EventHandler<DockableFrameVisibilityChangedEventArgs> VisibilityChanged;
        private bool _shown;
        internal DockablePane(DockablePaneId id, string title, DockablePaneProviderData data) { Id = id; Title = title; _shown = data.VisibleByDefault; }
        public DockablePaneId Id { get; }
        public string Title { get; }
        public static bool PaneIsRegistered(DockablePaneId id) => Panes.ContainsKey(id);
        public bool IsShown() => _shown;
        public void Show() => SetShown(true);
        public void Hide() => SetShown(false);
        private void SetShown(bool shown)
        {
            if (_shown == shown) return;
            _shown = shown;
            VisibilityChanged?.Invoke(this, new DockableFrameVisibilityChangedEventArgs(Id, shown));
        }
    }

    public abstract class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }

    public abstract class ButtonData
    {
        protected ButtonData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData { public PulldownButtonData(string name, string text) : base(name, text) { } }

    public class PushButton : RibbonItem
    {
        /// <summary>Every button by the id the host gives its command: CustomCtrl_%CustomCtrl_%tab%panel%name.</summary>
        internal static readonly Dictionary<string, PushButton> ByCommandId = new Dictionary<string, PushButton>();
        internal PushButton(PushButtonData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; AssemblyName = data.AssemblyName; ClassName = data.ClassName; AvailabilityClassName = data.AvailabilityClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButton : RibbonItem
    {
        private readonly List<PushButton> _items = new List<PushButton>();
        internal string CommandPrefix;
        internal PulldownButton(PulldownButtonData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; }
        public PushButton AddPushButton(PushButtonData data)
        {
            var button = new PushButton(data);
            _items.Add(button);
            PushButton.ByCommandId[CommandPrefix + data.Name] = button;
            return button;
        }
        public IList<PushButton> GetItems() => _items.ToList();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string tabName, string name)
        {
            TabName = tabName; Name = name;
            Source = new Autodesk.Windows.RibbonPanel { Source = new Autodesk.Windows.RibbonPanelSource { AutomationName = name, Title = name } };
        }
        internal string TabName { get; }
        internal Autodesk.Windows.RibbonPanel Source { get; }
        public string Name { get; }
        public string Title { get => Name; }
        public bool Visible { get => Source.IsVisible; set => Source.IsVisible = value; }
        public bool Enabled { get; set; } = true;
        public RibbonItem AddItem(ButtonData data)
        {
            var prefix = $"CustomCtrl_%CustomCtrl_%{TabName}%{Name}%";
            RibbonItem item;
            if (data is PushButtonData push)
            {
                var button = new PushButton(push);
                PushButton.ByCommandId[prefix + push.Name] = button;
                item = button;
            }
            else
                item = new PulldownButton((PulldownButtonData)data) { CommandPrefix = prefix };
            _items.Add(item);
            return item;
        }
        /// <summary>
        /// Does nothing here, whereas Revit adds a separator to the panel.
        /// </summary>
        public void AddSeparator() { }
        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> _pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));
        /// <summary>
        /// Returns Accepted even when the event is already pending, whereas Revit answers Pending
        /// in that case.
        /// </summary>
        public ExternalEventRequest Raise() { if (!_pending.Contains(this)) _pending.Add(this); return ExternalEventRequest.Accepted; }
        public bool IsPending => _pending.Contains(this);
        public void Dispose() => _pending.Remove(this);

        /// <summary>What the host does on its next idle moment: every raised handler runs once.</summary>
        internal static int RunPending(UIApplication app)
        {
            var events = _pending.ToList();
            _pending.Clear();
            foreach (var e in events) e._handler.Execute(app);
            return events.Count;
        }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public static class TaskDialog
    {
        internal static Action<string, string> Shown;
        /// <summary>
        /// Writes to the console and returns Close at once, with no user input. Revit shows a modal
        /// dialog and returns the user's choice.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            Shown?.Invoke(title, mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Yes, No, Close }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>
    /// SetRaiseWithoutDelay does nothing here. In Revit it has Idling raised again without waiting.
    /// </summary>
    public class IdlingEventArgs : EventArgs { public void SetRaiseWithoutDelay() { } }
    public class DockableFrameVisibilityChangedEventArgs : EventArgs
    {
        public DockableFrameVisibilityChangedEventArgs(DockablePaneId id, bool shown) { PaneId = id; DockableFrameShown = shown; }
        public DockablePaneId PaneId { get; }
        public bool DockableFrameShown { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter { bool AllowElement(Element elem); bool AllowReference(Reference reference, XYZ position); }

    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new List<ElementId>();
        /// <summary>The elements the user will click, in order; an empty queue means the user pressed Esc.</summary>
        internal static readonly Queue<ElementId> Picks = new Queue<ElementId>();
        internal static event EventHandler Changed;
        internal Selection(Document document) { _document = document; }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids)
        {
            _ids = (ids ?? throw new Exceptions.ArgumentException("The id collection is null.")).Where(id => _document.GetElement(id) != null).Distinct().ToList();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        public Reference PickObject(ObjectType type, string statusPrompt) => PickObject(type, null, statusPrompt);
        /// <summary>
        /// The object type is ignored, so each pick gives a reference to a whole element. Revit
        /// lets the user pick faces, edges or points as the type asks.
        /// </summary>
        public Reference PickObject(ObjectType type, ISelectionFilter filter, string statusPrompt)
        {
            while (Picks.Count > 0)
            {
                var element = _document.GetElement(Picks.Dequeue());
                if (element != null && (filter == null || filter.AllowElement(element)))
                    return new Reference(element);
            }
            throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }
    }
}
