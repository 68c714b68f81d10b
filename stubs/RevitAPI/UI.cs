// Stand-in for the Revit API (RevitAPIUI.dll): the add-in's view of the user interface. Only the members
// the plug-in calls, plus public constructors with which a host (the example or a test) plays Revit's part.
using System;
using System.Collections.Generic;
using FrameworkElement = System.Windows.FrameworkElement;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled
    }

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

    public class CategorySet
    {
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    /// <summary>
    /// Raise marks the event pending; the host runs a pending event's handler when Revit is idle,
    /// which Run does.
    /// </summary>
    public class ExternalEvent
    {
        private readonly IExternalEventHandler m_Handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            m_Handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public bool IsPending { get; private set; }

        /// <summary>
        /// Raise returns nothing in this stub and only marks the event pending, unlike Revit, whose
        /// Raise returns an ExternalEventRequest value; Run is not a Revit member but is the host's
        /// way of playing the idle-time call.
        /// </summary>
        public void Raise()
        {
            IsPending = true;
        }

        public void Run(UIApplication application)
        {
            if (!IsPending)
                return;
            IsPending = false;
            m_Handler.Execute(application);
        }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// This stub writes "title: instruction" to the console and returns nothing, unlike Revit,
        /// which shows a modal dialog and returns a TaskDialogResult.
        /// </summary>
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
        }
    }

    public enum ContextualHelpType
    {
        Url,
        ChmFile,
        ContextId
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }

        /// <summary>
        /// Launch only writes the help path to the console here, unlike Revit, which opens the
        /// help.
        /// </summary>
        public void Launch()
        {
            Console.WriteLine("Launch help: " + HelpPath);
        }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PushButton
    {
        private ContextualHelp m_ContextualHelp;

        internal PushButton(PushButtonData data)
        {
            ItemText = data.Text;
            ClassName = data.ClassName;
        }

        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
        public string ToolTip { get; set; }
        public string ItemText { get; set; }
        public ImageSource LargeImage { get; set; }
        public bool Visible { get; set; } = true;

        public void SetContextualHelp(ContextualHelp contextualHelp) => m_ContextualHelp = contextualHelp;
        public ContextualHelp GetContextualHelp() => m_ContextualHelp;
    }

    public class RibbonPanel
    {
        private readonly List<object> m_Items = new List<object>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// AddItem returns a plain object here, unlike Revit, which returns a RibbonItem.
        /// </summary>
        public object AddItem(PushButtonData itemData)
        {
            PushButton pushButton = new PushButton(itemData);
            m_Items.Add(pushButton);
            return pushButton;
        }

        public void AddSeparator()
        {
            m_Items.Add(null);
        }
    }

    public class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public bool Equals(DockablePaneId other) => other is not null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(DockablePaneId a, DockablePaneId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DockablePaneId a, DockablePaneId b) => !(a == b);
    }

    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static readonly DockablePaneId ProjectBrowser = new DockablePaneId(new Guid("B9D8A1C5-3A4E-4F57-9C2D-6E1F0A7B8C90"));
        }
    }

    public enum DockPosition
    {
        Top,
        Left,
        Right,
        Bottom,
        Floating,
        Tabbed
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public DockablePaneId TabBehind { get; set; }
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
        public bool VisibleByDefault { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePane
    {
        /// <summary>
        /// The registry is static, so a pane registered in one test stays registered for every
        /// later UIControlledApplication in the same process.
        /// </summary>
        private static readonly Dictionary<DockablePaneId, DockablePane> s_Registered = new Dictionary<DockablePaneId, DockablePane>();
        private bool m_IsShown;

        private DockablePane(bool isShown)
        {
            m_IsShown = isShown;
        }

        public static bool PaneIsRegistered(DockablePaneId id) => s_Registered.ContainsKey(id);

        internal static void Register(DockablePaneId id, bool visibleByDefault)
        {
            if (s_Registered.ContainsKey(id))
                throw new Exceptions.InvalidOperationException("The pane is already registered.");
            s_Registered[id] = new DockablePane(visibleByDefault);
        }

        internal static DockablePane Find(DockablePaneId id) => id != null && s_Registered.TryGetValue(id, out DockablePane pane) ? pane : null;

        public void Show() => m_IsShown = true;
        public void Hide() => m_IsShown = false;
        public bool IsShown() => m_IsShown;
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> m_Panels = new List<RibbonPanel>();
        private readonly HashSet<string> m_Tabs = new HashSet<string>();

        public UIControlledApplication(ControlledApplication controlledApplication, AddInId activeAddInId)
        {
            ControlledApplication = controlledApplication;
            ActiveAddInId = activeAddInId;
        }

        public ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        public void CreateRibbonTab(string tabName)
        {
            if (!m_Tabs.Add(tabName))
                throw new Exceptions.ArgumentException("A tab with this name already exists.");
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!m_Tabs.Contains(tabName))
                throw new Exceptions.ArgumentException("No tab with this name exists.");
            return CreateRibbonPanel(panelName);
        }

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            RibbonPanel panel = new RibbonPanel(panelName);
            m_Panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => new List<RibbonPanel>(m_Panels);

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            DockablePaneProviderData data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            DockablePane.Register(id, data.VisibleByDefault);
        }
    }

    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application;
        }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// This stub always gives IntPtr.Zero, unlike Revit, which gives the handle of its main
        /// window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            DockablePane pane = DockablePane.Find(id);
            if (pane == null)
                throw new Exceptions.ArgumentException("No pane is registered with this id.");
            return pane;
        }
    }

    public class UIDocument
    {
        public UIDocument(UIApplication application, Document document)
        {
            Application = application;
            Document = document;
        }

        public UIApplication Application { get; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        /// <summary>
        /// How often the open views were redrawn on request.
        /// </summary>
        public int OpenViewUpdates { get; private set; }

        public void UpdateAllOpenViews()
        {
            OpenViewUpdates++;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> m_ElementIds = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(m_ElementIds);

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            m_ElementIds = new List<ElementId>(elementIds);
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DockableFrameVisibilityChangedEventArgs : EventArgs
    {
        public DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool dockableFrameShown)
        {
            PaneId = paneId;
            DockableFrameShown = dockableFrameShown;
        }

        public DockablePaneId PaneId { get; }
        public bool DockableFrameShown { get; }
    }
}
