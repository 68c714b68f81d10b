/*
 * Links mesh files into Revit documents and draws them through DirectContext3D servers, one per
 * loaded file. Each open document maps to a CoordinationModelSet of linked files. rebuildServers
 * turns the union of all those files into one render graph and one registered server per file
 * path, works out shared-coordinate bounds for each document, and keeps one bounding-box
 * DirectShape per linked model in step through BoundingBoxManager. Revit events and the manager's
 * events drive these rebuilds, and work that needs a valid API context is deferred to
 * ExternalEvent handlers. Static internal methods let command classes reach the running instance,
 * and return null, false or nothing when no instance is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExternalService;
using static Autodesk.Revit.DB.ExternalService.ExternalServices;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ZenteVel.RevitPlugin
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ZenteVelExternalApp : IExternalApplication
    {
        /// <summary>
        /// The tab and the panel use the same name. If the tab can't be created, setupRibbon falls
        /// back to a panel of that name on Revit's add-ins tab.
        /// </summary>
        private const string ZENTEVEL_TABNAME = "ZenteVel";
        private const string ZENTEVEL_PANELNAME = "ZenteVel";
        /// <summary>
        /// Internal name of the hidden refresh button added last in setupRibbon.
        /// </summary>
        private const string REFRESH_VIEW_COMMANDNAME = "RefreshView";
        /// <summary>
        /// Contextual help target shared by most ribbon buttons. Launching a button's contextual
        /// help opens it.
        /// </summary>
        private const string QUICK_START_GUIDE_URL = "http://support.vendor.example/revit_plugin/Plugin-QSG.pdf";
        /// <summary>
        /// Help target of the download button, opened by launching that button's contextual help.
        /// </summary>
        private const string ZENTEVEL_DOWNLOAD_URL = "http://support.vendor.example/";
        
        /// <summary>
        /// Stays null until a coordination model set is first set or restored. Until then, scene
        /// visibility changes don't refresh open views.
        /// </summary>
        private UIApplication m_UIApplication;
        /// <summary>
        /// Linked models for each open document. An entry is removed when its document closes, and
        /// replaced wholesale by set and restore.
        /// </summary>
        private Dictionary<Document, CoordinationModelSet> m_CoordinationModelSets;
        /// <summary>
        /// Loaded render graphs keyed by file path and shared by every document that links the same
        /// path, so a file linked in two documents is loaded only once.
        /// </summary>
        private Dictionary<string, IRenderGraph> m_RenderGraphs;
        /// <summary>
        /// One DirectContext3D server per render graph, added when rebuildServers loads a graph and
        /// removed when it unloads one.
        /// </summary>
        private Dictionary<IRenderGraph, ZenteVelDirectContext3DServer> m_Servers;
        /// <summary>
        /// A new id is made each session. It is used both to fetch the pane and to filter
        /// DockableFrameVisibilityChanged events.
        /// </summary>
        private DockablePaneId m_DockablePaneId;
        /// <summary>
        /// Null until getDockablePane succeeds. showDockingPanel and the toggle do nothing while it
        /// is null.
        /// </summary>
        private DockablePane m_DockablePane;
        /// <summary>
        /// Tree view page hosted by the dockable pane. It is created at startup, so it exists even
        /// before the pane object is fetched.
        /// </summary>
        private RenderGraphViewPage m_CoordinationModelViewPage;
        /// <summary>
        /// Buttons kept after setup so their contextual help can be launched, or their label and
        /// icon changed, later.
        /// </summary>
        private PushButton m_DownloadZenteVelButton;
        private PushButton m_DownloadSampleDataButton;
        private PushButton m_ToggleDockingPanelVisibilityButton;
        private PushButton m_SettingsButton;
        /// <summary>
        /// Each handler is paired with the ExternalEvent created from it. Callers queue work on the
        /// handler and then raise the event, so Revit runs the work later in a valid API context.
        /// </summary>
        InjectGeometryEventHandler m_InjectGeometryEventHandler;
        ExternalEvent m_InjectGeometryEvent;
        LoadCoordinationModelsEventHandler m_LoadCoordinationModelsEventHandler;
        ExternalEvent m_LoadCoordinationModelsEvent;
        private PersistNodeVisibilityEventHandler m_PersistNodeVisibilityEventHandler;
        private ExternalEvent m_PersistNodeVisibilityEvent;
        /// <summary>
        /// Owns the bounding-box DirectShapes, maps each to its file path, and stores transforms
        /// and node visibility on them.
        /// </summary>
        private BoundingBoxManager m_BoundingBoxManager;
        /// <summary>
        /// Revit version number captured at startup and exposed through RevitVersionNumber.
        /// </summary>
        private string m_RevitVersionNumber;

        /// <summary>
        /// Set in OnStartup and cleared in OnShutdown. Every static wrapper checks it first.
        /// </summary>
        private static ZenteVelExternalApp s_applicationInstance;
        /// <summary>
        /// The dictionaries are created here so they exist before OnStartup runs.
        /// </summary>
        public ZenteVelExternalApp()
        {
            m_CoordinationModelSets = new Dictionary<Document, CoordinationModelSet>();
            m_RenderGraphs = new Dictionary<string, IRenderGraph>();
            m_Servers = new Dictionary<IRenderGraph, ZenteVelDirectContext3DServer>();
            m_UIApplication = null;
        }

        /// <summary>
        /// Returns Failed without building any UI when the licence check fails, and Failed if any
        /// later step throws. The ribbon and pane are registered before the instance pointer is set
        /// and events are subscribed, so an exception there leaves both unset.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                if (!LicenceManager.Instance.isLicensed())
                {
                    return Result.Failed;
                }

                setupRibbon(application);
                registerDockablePane(application);

                // Set the application pointer
                s_applicationInstance = this;

                // Subscribe to application events
                application.ControlledApplication.DocumentOpened += OnDocumentOpened;
                application.ControlledApplication.DocumentClosing += OnDocumentClosing;
                application.ControlledApplication.DocumentSavingAs += OnDocumentSavingAs;
                application.ViewActivated += OnApplicationViewActivated;
                application.ControlledApplication.LinkedResourceOpening += ControlledApplication_LinkedResourceOpening;

                // Reset so that scene visibility changes skip the view refresh until a model set
                // has been set or restored.
                m_UIApplication = null;
                // The three ExternalEvents are created during startup so that later callbacks and
                // panel actions can raise them.
                m_InjectGeometryEventHandler = new InjectGeometryEventHandler();
                m_InjectGeometryEvent = ExternalEvent.Create(m_InjectGeometryEventHandler);

                m_LoadCoordinationModelsEventHandler = new LoadCoordinationModelsEventHandler();
                m_LoadCoordinationModelsEvent = ExternalEvent.Create(m_LoadCoordinationModelsEventHandler);

                m_PersistNodeVisibilityEventHandler = new PersistNodeVisibilityEventHandler();
                m_PersistNodeVisibilityEvent = ExternalEvent.Create(m_PersistNodeVisibilityEventHandler);

                // Only the version number is stored. The version name and build are read into
                // locals.
                m_RevitVersionNumber = application.ControlledApplication.VersionNumber;
                string revitVersionName = application.ControlledApplication.VersionName;
                string revitVersionBuild = application.ControlledApplication.VersionBuild;

                // The manager's transform, visibility and collection events are routed back into
                // the servers, the render graphs and rebuilds.
                m_BoundingBoxManager = new BoundingBoxManager(application);
                m_BoundingBoxManager.TransformChanged += OnBoundingBoxManager_TransformChanged;
                m_BoundingBoxManager.VisibilityChanged += OnBoundingBoxManager_VisibilityChanged;
                m_BoundingBoxManager.BoundingBoxCollectionChanged += OnBoundingBoxManager_BoundingBoxCollectionChanged;
            }
            catch
            {
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// A linked resource is opening, so the load event is raised. The handler runs later, once
        /// Revit allows API work.
        /// </summary>
        private void ControlledApplication_LinkedResourceOpening(object sender, LinkedResourceOpeningEventArgs e)
        {
            m_LoadCoordinationModelsEvent.Raise();
        }

        /// <summary>
        /// Clears the instance pointer first, so static wrappers stop forwarding during teardown.
        /// It then unsubscribes, unregisters the manager's updater, and returns whatever result the
        /// manager's own shutdown gives.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            s_applicationInstance = null;

            // unsubscribe the external application events
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            application.ControlledApplication.DocumentSavingAs -= OnDocumentSavingAs;
            application.ViewActivated -= OnApplicationViewActivated;
            m_BoundingBoxManager.TransformChanged -= OnBoundingBoxManager_TransformChanged;
            m_BoundingBoxManager.VisibilityChanged -= OnBoundingBoxManager_VisibilityChanged;
            m_BoundingBoxManager.BoundingBoxCollectionChanged -= OnBoundingBoxManager_BoundingBoxCollectionChanged;
            UpdaterRegistry.UnregisterUpdater(m_BoundingBoxManager.GetUpdaterId());
            return m_BoundingBoxManager.OnShutdown(application);
        }

        /// <summary>
        /// Loading is not done inside the event. The load handler is raised instead, and runs when
        /// Revit next allows API work.
        /// </summary>
        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs args)
        {
            m_LoadCoordinationModelsEvent.Raise();
        }

        /// <summary>
        /// Drops the closing document's set and rebuilds. Render graphs that no other open document
        /// still links are then disposed, and their servers are removed.
        /// </summary>
        private void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
        {
            unregisterServers(args.Document);
        }

        /// <summary>
        /// Before Save As writes to the new location, the relative paths stored with the bounding
        /// boxes are recomputed against the target path.
        /// </summary>
        private void OnDocumentSavingAs(object sender, Autodesk.Revit.DB.Events.DocumentSavingAsEventArgs e)
        {
            m_BoundingBoxManager.UpdateRelativePaths(e.Document, e.PathName);
        }

        /// <summary>
        /// Refreshes the pane for the document whose view became active, then audits the session
        /// with the current user name.
        /// </summary>
        private void OnApplicationViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs args)
        {
            showDockingPanel(args.Document);
            auditSession(args.Document);
        }

        /// <summary>
        /// Forwards a moved bounding box's transform to the server that draws that box's file.
        /// </summary>
        private void OnBoundingBoxManager_TransformChanged(object sender, BoundingBoxManager.TransformChangedEventArgs e)
        {
            setUserTransform(e.Document, e.BoundingBox, e.UserTransform);
        }

        /// <summary>
        /// Reapplies stored node visibility to the box's render graph. If no graph is loaded for
        /// that file path, nothing happens.
        /// </summary>
        private void OnBoundingBoxManager_VisibilityChanged(object sender, BoundingBoxManager.VisibilityChangedEventArgs e)
        {
            string filePath = m_BoundingBoxManager.GetFilePath(e.BoundingBox);
            IRenderGraph renderGraph = null;
            m_RenderGraphs.TryGetValue(filePath, out renderGraph);
            if (renderGraph != null)
                m_BoundingBoxManager.RestoreNodeVisibility(e.BoundingBox, renderGraph);
        }

        /// <summary>
        /// Compares the manager's file keys with the loaded graph paths in both directions. The
        /// first mismatch raises one load event and returns. For example, boxes {a, b} with graphs
        /// {a} mismatch on b, and boxes {a} with graphs {a, b} also mismatch on b. Equal sets raise
        /// nothing.
        /// </summary>
        private void OnBoundingBoxManager_BoundingBoxCollectionChanged(object sender, BoundingBoxManager.BoundingBoxCollectionChangedEventArgs e)
        {
            var zenteVelBoundingBoxes = e.BoundingBoxes.Keys;
            var renderGraphs = m_RenderGraphs.Keys;
            foreach(var zenteVelBoundingBox in zenteVelBoundingBoxes)
            {
                if(!renderGraphs.Contains(zenteVelBoundingBox))
                {
                    m_LoadCoordinationModelsEvent.Raise();
                    return;
                }
            }
            foreach (var renderGraph in renderGraphs)
            {
                if (!zenteVelBoundingBoxes.Contains(renderGraph))
                {
                    m_LoadCoordinationModelsEvent.Raise();
                    return;
                }
            }
        }

        /// <summary>
        /// Collects graphs in the set's own order and skips models whose file never loaded. It
        /// returns an empty list, not null, when the document has no set.
        /// </summary>
        private List<IRenderGraph> getRenderGraphs(Document document)
        {
            List<IRenderGraph> renderGraphs = new List<IRenderGraph>();

            CoordinationModelSet coordinationModelSet = null;
            m_CoordinationModelSets.TryGetValue(document, out coordinationModelSet);
            if (coordinationModelSet == null)
                return renderGraphs;

            foreach (CoordinationModel coordinationModel in coordinationModelSet)
            {
                IRenderGraph renderGraph = null;
                m_RenderGraphs.TryGetValue(coordinationModel.FilePath, out renderGraph);
                if (renderGraph != null)
                    renderGraphs.Add(renderGraph);
            }
            return renderGraphs;
        }

        /// <summary>
        /// Does nothing until the pane has been fetched. The page gets the document before the
        /// graphs, then the pane is shown only if at least one graph is loaded. A document whose
        /// linked files all failed to load therefore hides the pane.
        /// </summary>
        private void showDockingPanel(Document document)
        {
            if (m_DockablePane == null)
                return;

            bool showEmptyLayers = RegistryUtil.Instance.ShowEmptyLayers;
            List<IRenderGraph> renderGraphs = getRenderGraphs(document);
            m_CoordinationModelViewPage.SetDocument(document);
            m_CoordinationModelViewPage.SetRenderGraphs(renderGraphs, showEmptyLayers);
            if (renderGraphs != null && renderGraphs.Count > 0)
                m_DockablePane.Show();
            else
                m_DockablePane.Hide();
        }

        /// <summary>
        /// Same page refresh as showDockingPanel, without showing or hiding the pane, so it works
        /// before the pane object exists.
        /// </summary>
        private void updateTreeView(Document document)
        {
            List<IRenderGraph> renderGraphs = getRenderGraphs(document);
            bool showEmptyLayers = RegistryUtil.Instance.ShowEmptyLayers;
            m_CoordinationModelViewPage.SetDocument(document);
            m_CoordinationModelViewPage.SetRenderGraphs(renderGraphs, showEmptyLayers);
        }

        /// <summary>
        /// Removing the set before rebuilding is what lets rebuildServers count that document's
        /// files as unused.
        /// </summary>
        private void unregisterServers(Document document)
        {
            m_CoordinationModelSets.Remove(document);
            rebuildServers();
        }

        /// <summary>
        /// Registers the page under a newly generated id. The DockablePane object itself is only
        /// fetched later by getDockablePane.
        /// </summary>
        private void registerDockablePane(UIControlledApplication application)
        {
            // Set dockable pane's data
            m_CoordinationModelViewPage = new RenderGraphViewPage();
            m_DockablePaneId = new DockablePaneId(Guid.NewGuid());
            // Create a DockablePane with the given data, and register it with Revit
            application.RegisterDockablePane(m_DockablePaneId, "ZenteVel Coordination Models", m_CoordinationModelViewPage);
        }

        /// <summary>
        /// Resolves box to file path, path to graph, and graph to server. If either lookup fails it
        /// returns silently.
        /// </summary>
        private void setUserTransform(Document document, DirectShape boundingBox, Transform userTransform)
        {
            string filePath = m_BoundingBoxManager.GetFilePath(boundingBox);
            IRenderGraph renderGraph = null;
            m_RenderGraphs.TryGetValue(filePath, out renderGraph);
            if (renderGraph == null)
                return;

            ZenteVelDirectContext3DServer server = null;
            m_Servers.TryGetValue(renderGraph, out server);
            if (server == null)
                return;

            server.SetUserTransform(document, userTransform);
        }

        /// <summary>
        /// Static wrappers below forward to the running instance and return a default value, or do
        /// nothing, when there is none.
        /// </summary>
        internal static void UpdateTreeView(Document document)
        {
            if (s_applicationInstance == null)
                return;

            s_applicationInstance.updateTreeView(document);
        }

        /// <summary>
        /// Returns false when no instance is running. Otherwise the manager decides whether the
        /// shape is one of its bounding boxes.
        /// </summary>
        internal static bool IsZenteVelBoundingBox(DirectShape directShape)
        {
            if (s_applicationInstance == null)
                return false;

            return s_applicationInstance.isZenteVelBoundingBox(directShape);
        }

        private bool isZenteVelBoundingBox(DirectShape directShape)
        {
            return m_BoundingBoxManager.IsZenteVelBoundingBox(directShape);
        }

        /// <summary>
        /// Stores the graph's current node visibility for the document through the manager.
        /// </summary>
        internal static void PersistNodeVisibility(Document document, IRenderGraph renderGraph)
        {
            if (s_applicationInstance == null)
                return;

            s_applicationInstance.persistNodeVisibility(document, renderGraph);
        }

        private void persistNodeVisibility(Document document, IRenderGraph renderGraph)
        {
            m_BoundingBoxManager.PersistNodeVisibility(document, renderGraph);
        }

        /// <summary>
        /// No action when no instance is running.
        /// </summary>
        internal static void AddLayerGeometryToDocument(Document document, IRenderGraph renderGraph, ZenteVel.RevitPlugin.Prf.PrfBuildingElementNode buildingElementNode, string revitCategory)
        {
            if (s_applicationInstance == null)
                return;
            s_applicationInstance.addLayerGeometryToDocument(document, renderGraph, buildingElementNode, revitCategory);
        }

        /// <summary>
        /// Reset, import and export of box transforms all forward straight to the manager.
        /// </summary>
        internal static void ResetBoundingBoxTransform(Document document, DirectShape directShape)
        {
            if (s_applicationInstance == null)
                return;
            s_applicationInstance.resetBoundingBoxTransform(document, directShape);
        }

        private void resetBoundingBoxTransform(Document document, DirectShape boundingBox)
        {
            m_BoundingBoxManager.ResetBoundingBoxTransform(document, boundingBox);
        }

        internal static void ImportBoundingBoxTransform(Document document, DirectShape boundingBox, string fileName)
        {
            if (s_applicationInstance == null)
                return;
            s_applicationInstance.importBoundingBoxTransform(document, boundingBox, fileName);
        }

        private void importBoundingBoxTransform(Document document, DirectShape boundingBox, string fileName)
        {
            m_BoundingBoxManager.ImportBoundingBoxTransform(document, boundingBox, fileName);
        }

        internal static void ExportBoundingBoxTransform(Document document, DirectShape boundingBox, string fileName)
        {
            if (s_applicationInstance == null)
                return;
            s_applicationInstance.exportBoundingBoxTransform(document, boundingBox, fileName);
        }

        private void exportBoundingBoxTransform(Document document, DirectShape boundingBox, string fileName)
        {
            m_BoundingBoxManager.ExportBoundingBoxTransform(document, boundingBox, fileName);
        }

        /// <summary>
        /// Calls the handler directly rather than queueing, so it must run where the caller can
        /// already modify the document. The server's full transform is passed so the added geometry
        /// matches where the model is drawn.
        /// </summary>
        private void addLayerGeometryToDocument(Document document, IRenderGraph renderGraph, ZenteVel.RevitPlugin.Prf.PrfBuildingElementNode buildingElementNode, string revitCategory)
        {
            ZenteVelDirectContext3DServer server = null;
            m_Servers.TryGetValue(renderGraph, out server);
            if (server == null)
                return;
            Transform fullTransform = server.GetFullTransform(document);
            m_InjectGeometryEventHandler.AddLayerGeometryToDocument(document, buildingElementNode, revitCategory, fullTransform);
        }

        /// <summary>
        /// Queues the job and raises the event, for callers that cannot modify the document
        /// themselves. Nothing is queued when the graph has no server.
        /// </summary>
        private void injectGeometryIntoDocument(Document document, IRenderGraph renderGraph, ZenteVel.RevitPlugin.Prf.PrfBuildingElementNode buildingElementNode, string revitCategory)
        {
            ZenteVelDirectContext3DServer server = null;
            m_Servers.TryGetValue(renderGraph, out server);
            if (server == null)
                return;
            Transform fullTransform = server.GetFullTransform(document);
            m_InjectGeometryEventHandler.AddJobToQueue(document, buildingElementNode, revitCategory, fullTransform);
            m_InjectGeometryEvent.Raise();
        }

        internal static bool HasCoordinationModelSet(Document document)
        {
            if (s_applicationInstance == null)
                return false;
            return s_applicationInstance.hasCoordinationModelSet(document);
        }

        /// <summary>
        /// Returns null when no instance is running. Otherwise the same set object is returned on
        /// each call for a document.
        /// </summary>
        internal static CoordinationModelSet GetOrCreateCoordinationModelSet(Document document)
        {
            if (s_applicationInstance == null)
                return null;
            return s_applicationInstance.getOrCreateCoordinationModelSet(document);
        }

        internal static void SetCoordinationModelSet(UIDocument uiDocument, CoordinationModelSet coordinationModelSet)
        {
            if (s_applicationInstance == null)
                return;
            s_applicationInstance.setCoordinationModelSet(uiDocument, coordinationModelSet);
        }

        internal static void RestoreCoordinationModelSet(UIDocument uiDocument)
        {
            if (s_applicationInstance == null)
                return;
            s_applicationInstance.restoreCoordinationModelSet(uiDocument);
        }

        /// <summary>
        /// Returns null when no instance is running, unlike the instance method, which returns an
        /// empty list.
        /// </summary>
        internal static List<IRenderGraph> GetRenderGraphs(Document document)
        {
            if (s_applicationInstance == null)
                return null;
            return s_applicationInstance.getRenderGraphs(document);
        }

        /// <summary>
        /// Reports UnLoaded when no instance is running.
        /// </summary>
        internal static LoadedEnum IsLoaded(string filePath)
        {
            if (s_applicationInstance == null)
                return LoadedEnum.UnLoaded;
            return s_applicationInstance.isLoaded(filePath);
        }
        /// <summary>
        /// Hide and show act on every visibility in the pane's page. The document argument is not
        /// used by updateVisibility.
        /// </summary>
        internal static void HideAll(Document document)
        {
            if (s_applicationInstance == null)
                return;

            s_applicationInstance.updateVisibility(document, false);
        }

        internal static void ShowAll(Document document)
        {
            if (s_applicationInstance == null)
                return;

            s_applicationInstance.updateVisibility(document, true);
        }

        /// <summary>
        /// Opens the download button's help target, if that button exists.
        /// </summary>
        internal static void DownloadZenteVelFromWebsite(Document document)
        {
            if (s_applicationInstance == null)
                return;

            s_applicationInstance.downloadZenteVelFromWebsite(document);
        }

        private void downloadZenteVelFromWebsite(Document document)
        {
            if(m_DownloadZenteVelButton == null)
                return;
            m_DownloadZenteVelButton.GetContextualHelp().Launch();
        }

        internal static void DownloadSampleDataFromWebsite(Document document)
        {
            if (s_applicationInstance == null)
                return;

            s_applicationInstance.downloadSampleDataFromWebsite(document);
        }

        internal static void ShowSettingsHelp(Document document)
        {
            if (s_applicationInstance == null)
                return;

            s_applicationInstance.showSettingsHelp(document);
        }

        /// <summary>
        /// Flips the pane between shown and hidden. The button label follows through
        /// DockableFrameVisibilityChanged.
        /// </summary>
        internal static void ToggleDockingPanelVisibility()
        {
            if (s_applicationInstance == null)
                return;
            s_applicationInstance.toggleDockingPanelVisibility();   
        }

        /// <summary>
        /// Null until startup has set the instance, and again after shutdown.
        /// </summary>
        internal static string RevitVersionNumber
        {
            get
            {
                if (s_applicationInstance != null)
                    return s_applicationInstance.m_RevitVersionNumber;
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns null when no instance is running.
        /// </summary>
        internal static Dictionary<string, DirectShape> GetAllDocumentBoundingBoxes(Document document)
        {
            if (s_applicationInstance == null)
                return null;
            return s_applicationInstance.getAllDocumentBoundingBoxes(document);
        }

        private Dictionary<string, DirectShape> getAllDocumentBoundingBoxes(Document document)
        {
            return m_BoundingBoxManager.GetAllDocumentBoundingBoxes(document);
        }

        /// <summary>
        /// Flips on the pane's current shown state. It does nothing until the pane has been
        /// fetched.
        /// </summary>
        private void toggleDockingPanelVisibility()
        {
            if (m_DockablePane == null)
                return;
            if(m_DockablePane.IsShown())
                m_DockablePane.Hide();
            else
                m_DockablePane.Show();
        }

        /// <summary>
        /// Does nothing while the sample-data button field is null, and setupRibbon sets it to
        /// null.
        /// </summary>
        private void downloadSampleDataFromWebsite(Document document)
        {
            if (m_DownloadSampleDataButton == null)
                return;
            m_DownloadSampleDataButton.GetContextualHelp().Launch();
        }

        /// <summary>
        /// Opens the settings button's help target, if that button exists.
        /// </summary>
        private void showSettingsHelp(Document document)
        {
            if (m_SettingsButton == null)
                return;
            m_SettingsButton.GetContextualHelp().Launch();
        }

        /// <summary>
        /// Loaded only when a graph is held under exactly this path string. A path whose load
        /// failed counts as UnLoaded.
        /// </summary>
        private LoadedEnum isLoaded(string filePath)
        {
            IRenderGraph renderGraph = null;
            m_RenderGraphs.TryGetValue(filePath, out renderGraph);
            return (renderGraph != null) ? LoadedEnum.Loaded : LoadedEnum.UnLoaded;
        }
        
        /// <summary>
        /// An existing but empty set counts as having none.
        /// </summary>
        private bool hasCoordinationModelSet(Document document)
        {
            CoordinationModelSet coordinationModelSet;
            m_CoordinationModelSets.TryGetValue(document, out coordinationModelSet);
            return (coordinationModelSet != null && coordinationModelSet.Count > 0);
        }

        /// <summary>
        /// Stores a new empty set on first request, so later calls for the same document return
        /// that same object.
        /// </summary>
        private CoordinationModelSet getOrCreateCoordinationModelSet(Document document)
        {
            CoordinationModelSet coordinationModelSet = null;
            m_CoordinationModelSets.TryGetValue(document, out coordinationModelSet);
            if (coordinationModelSet == null)
            {
                coordinationModelSet = new CoordinationModelSet();
                m_CoordinationModelSets[document] = coordinationModelSet;
            }
            return coordinationModelSet;
        }

        /// <summary>
        /// Does nothing if the page was never created. Otherwise every visibility in the page is
        /// set at once.
        /// </summary>
        private void updateVisibility(Document document, bool isVisible)
        {
            if (m_CoordinationModelViewPage == null)
                return;

            m_CoordinationModelViewPage.UpdateAllVisibilites(isVisible);
        }

        /// <summary>
        /// The visibility handler is subscribed only when the fetch succeeds. A failed fetch leaves
        /// the pane null, so the next set or restore tries again.
        /// </summary>
        private void getDockablePane(UIDocument uiDocument)
        {
            //Check and see if there is already a dockable pane registered and avaiable in the ui
            if (m_DockablePane == null)
            {
                UIApplication uiApplication = uiDocument.Application;
                try
                {
                    m_DockablePane = uiApplication.GetDockablePane(m_DockablePaneId);
                    uiApplication.DockableFrameVisibilityChanged += UiApplication_DockableFrameVisibilityChanged;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    m_DockablePane = null;
                }
            }
        }

        /// <summary>
        /// Only this pane's events count. The button then offers the opposite of the new state:
        /// "Show" after the pane is hidden, "Hide" after it is shown.
        /// </summary>
        private void UiApplication_DockableFrameVisibilityChanged(object sender, Autodesk.Revit.UI.Events.DockableFrameVisibilityChangedEventArgs e)
        {
            if(e.PaneId == m_DockablePaneId)
            {
                if (e.DockableFrameShown == false)
                {
                    m_ToggleDockingPanelVisibilityButton.LargeImage = IconProvider.Instance.ShowDockingPanelIcon;
                    m_ToggleDockingPanelVisibilityButton.ItemText = "Show\nPanel";
                }
                else
                {
                    m_ToggleDockingPanelVisibilityButton.LargeImage = IconProvider.Instance.HideDockingPanelIcon;
                    m_ToggleDockingPanelVisibilityButton.ItemText = "Hide\nPanel";
                }
            }
        }

        /// <summary>
        /// Replaces the document's set and rebuilds before refreshing the pane, so the page sees
        /// the newly loaded graphs. Storing the UIApplication enables view refreshes after scene
        /// visibility changes.
        /// </summary>
        private void setCoordinationModelSet(UIDocument uiDocument, CoordinationModelSet coordinationModelSet)
        {
            Document document = uiDocument.Document;
            m_CoordinationModelSets[document] = coordinationModelSet; //replaces the coordination set object created by the boundary factory which exists for shared data
            rebuildServers();
            if (m_DockablePane == null)
                this.getDockablePane(uiDocument); // call this once because it takes several seconds

            showDockingPanel(document);
            m_UIApplication = uiDocument.Application;
        }

        /// <summary>
        /// Reads the model stored on a bounding box and returns null if it has no file path. When
        /// the file is missing, it asks the user to relocate it. A confirmed new path is written
        /// back to the box. Otherwise the model is returned unchanged, and rebuildServers tries the
        /// stored path.
        /// </summary>
        private CoordinationModel restoreCoordinationModel(DirectShape boundingBox, UIDocument uiDocument)
        {
            CoordinationModel coordinationModel = CoordinationModelPersistor.Instance.RestoreCoordinationModel(boundingBox); // restore the coordination model from the bouding box
            string filePath = coordinationModel.FilePath;
            if (filePath == null)
                return null;

            FileInfo fileInfo = new FileInfo(filePath);
            if (fileInfo.Exists == false)   // If the file doesn't exist, then show the relocate file common dialog box
            {
                RelocateMissingFileDialog relocateMissingFileDialog = new RelocateMissingFileDialog();
                relocateMissingFileDialog.MissingFile = filePath;
                // Owning the dialog to Revit's main window keeps it centred on, and in front of,
                // Revit.
                WindowInteropHelper helper = new WindowInteropHelper(relocateMissingFileDialog);
                helper.Owner = uiDocument.Application.MainWindowHandle;
                relocateMissingFileDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // For cloud models the search beside the document's local path is skipped, and the
                // dialog opens without a suggestion.
                if (uiDocument.Document.IsModelInCloud == false)
                {
                    try
                    {
                        // Looks for the file at the document's folder plus the stored relative
                        // path. For example, folder C:\Proj, relative path "Scans\" and file name
                        // a.prf are joined into C:\Proj\Scans\a.prf. If that file exists it is
                        // pre-filled in the dialog.
                        FileInfo documentFileInfo = new FileInfo(uiDocument.Document.PathName); // the current document is usually the one that tried to find the missing file
                        string documentDirectory = documentFileInfo.DirectoryName;
                        string initialDirectory = documentDirectory;
                        string relativePath = coordinationModel.RelativePath;
                        if (relativePath != null)
                        {
                            string fileName = fileInfo.Name;
                            FileInfo relativePathFileInfo = new FileInfo(string.Concat(documentDirectory, Path.DirectorySeparatorChar.ToString(), relativePath, fileName));
                            if (relativePathFileInfo.Exists == true)
                            {
                                relocateMissingFileDialog.RelocatedFile = relativePathFileInfo.FullName;
                                initialDirectory = relativePathFileInfo.DirectoryName;
                            }
                        }
                        // Any failure while building these paths is swallowed so the dialog still
                        // opens, just without a suggestion.
                        if (initialDirectory != null)
                            relocateMissingFileDialog.InitialDirectory = initialDirectory;
                    }
                    catch (NotSupportedException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                }
                // ShowDialog gives a nullable result, and only an explicit true counts as a
                // relocation.
                bool? result = relocateMissingFileDialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    // the user has elected to relocate the missing file 
                    coordinationModel.FilePath = relocateMissingFileDialog.RelocatedFile; // update the coordination model to point at the relocated file

                    // repersist the coordination model after the relocated path has been updated
                    using (Transaction transaction = new Transaction(uiDocument.Document, "PersistCoordinationModel"))
                    {
                        transaction.Start();
                        var reference = CoordinationModelPersistor.Instance.PersistCoordinationModel(boundingBox, coordinationModel);
                        boundingBox.ApplicationDataId = reference;
                        transaction.Commit();
                    }
                }
            }
            return coordinationModel;
        }

        /// <summary>
        /// Rebuilds a document's set from its bounding boxes, skipping boxes whose model has no
        /// path, and replaces any earlier set. The order of steps matters: the rebuild loads graphs
        /// before visibility is restored on them, and open views are refreshed last so the restored
        /// state is drawn.
        /// </summary>
        private void restoreCoordinationModelSet(UIDocument uiDocument)
        {
            Document document = uiDocument.Document;

            CoordinationModelSet coordinationModelSet = new CoordinationModelSet();

            Dictionary<string, DirectShape> directShapeFiles = m_BoundingBoxManager.GetAllDocumentBoundingBoxes(document);
            foreach (KeyValuePair<string, DirectShape> pair in directShapeFiles)
            {
                DirectShape boundingBox = pair.Value;
                CoordinationModel coordinationModel = restoreCoordinationModel(boundingBox, uiDocument);
                if (coordinationModel != null)
                    coordinationModelSet.AddCoordinationModel(coordinationModel);
            }
            m_CoordinationModelSets[document] = coordinationModelSet;

            rebuildServers();

            // nodes can pick up the visibility of other documents with the
            // same file.  So go through each and restore the visibility
            List<IRenderGraph> renderGraphs = getRenderGraphs(document);
            foreach (IRenderGraph renderGraph in renderGraphs)
            {
                m_BoundingBoxManager.RestoreNodeVisibility(document, renderGraph);
            }

            if (m_DockablePane == null)
                this.getDockablePane(uiDocument); // call this once because it takes several seconds

            showDockingPanel(document);
            uiDocument.UpdateAllOpenViews();
            m_UIApplication = uiDocument.Application;
        }

        /// <summary>
        /// Returns null after showing a dialog on either kind of failure: an exception from the
        /// constructor, or a serialisation error it reports. An IOException shows its own message,
        /// and any other exception shows a generic corrupt-file message.
        /// </summary>
        private IRenderGraph loadPvgRenderGraph(string filePath)
        {
            ZenteVel.RevitPlugin.Pvg.PvgRenderGraph renderGraph;
            try
            {
                renderGraph = new ZenteVel.RevitPlugin.Pvg.PvgRenderGraph(filePath);
            }
            catch (IOException e)
            {
                TaskDialog.Show("Failed to load PVG file", e.Message);
                return null;
            }
            catch (Exception)
            {
                TaskDialog.Show("Failed to load PVG file", "The file \"" + filePath + "\", may be corrupt or damaged");
                return null;
            }

            // The three version errors share one message about a newer format. Any other error
            // gets the generic corrupt-file message.
            if (renderGraph.SerialisationError != ZenteVel.RevitPlugin.Pvg.RenderGraphSerialisation.SerialisationErrorEnum.SError_NoError)
            {
                string message;
                switch (renderGraph.SerialisationError)
                {
                    case ZenteVel.RevitPlugin.Pvg.RenderGraphSerialisation.SerialisationErrorEnum.SError_FileMissing:
                        message = "The file could not be found: \"" + filePath + "\"";
                        break;
                    case ZenteVel.RevitPlugin.Pvg.RenderGraphSerialisation.SerialisationErrorEnum.SError_ProductVersion:
                    case ZenteVel.RevitPlugin.Pvg.RenderGraphSerialisation.SerialisationErrorEnum.SError_FileVersion:
                    case ZenteVel.RevitPlugin.Pvg.RenderGraphSerialisation.SerialisationErrorEnum.SError_FormatVersion:
                        message = "The file cannot be opened because it has a newer file format than that supported by this software: \"" + filePath + "\"";
                        break;
                    default:
                        message = "Failed to read PVG file. The file may be corrupt or damaged: \"" + filePath + "\"";
                        break;
                }
                renderGraph = null;
                TaskDialog.Show("Failed to load PVG file", message);
            }
            return renderGraph;
        }

        /// <summary>
        /// Same failure handling as the PVG loader. Version errors also report the file's format
        /// version and the software version the graph exposes.
        /// </summary>
        private IRenderGraph loadPrfRenderGraph(string filePath)
        {
            ZenteVel.RevitPlugin.Prf.PrfRenderGraph renderGraph;
            try
            {
                renderGraph = new ZenteVel.RevitPlugin.Prf.PrfRenderGraph(filePath);
            }
            catch(IOException e)
            {
                TaskDialog.Show("Failed to load PRF file", e.Message);
                return null;
            }
            catch (Exception)
            {
                TaskDialog.Show("Failed to load PRF file", "The file  \"" + filePath + "\", may be corrupt or damaged");
                return null;
            }

            if (renderGraph.SerialisationError != ZenteVel.RevitPlugin.Prf.RevitPluginSerialisation.SerialisationErrorEnum.SError_NoError)
            {
                string message;
                switch (renderGraph.SerialisationError)
                {
                    case ZenteVel.RevitPlugin.Prf.RevitPluginSerialisation.SerialisationErrorEnum.SError_FileVersion:
                    case ZenteVel.RevitPlugin.Prf.RevitPluginSerialisation.SerialisationErrorEnum.SError_FormatVersion:
                        message = "The file cannot be opened because it's version " + renderGraph.FileVersion + " has a newer file format than that supported by the sofware version " + renderGraph.SoftwareVersion + ": \"" + filePath + "\"";
                        break;
                    default:
                        message = "Failed to read PRF file. The file may be corrupt or damaged: \"" + filePath + "\"";
                        break;
                }
                renderGraph = null;
                TaskDialog.Show("Failed to load PRF file", message);
            }
            return renderGraph;
        }

        /// <summary>
        /// Brings graphs, servers and bounding boxes in line with all open documents' sets. It runs
        /// in order: gather the needed paths, dispose unused graphs, load missing ones, compute
        /// bounds for each document, reset and re-add document properties on each server, then
        /// create, update or remove bounding boxes.
        /// </summary>
        private void rebuildServers()
        {
            // Construct a mapping of files to file types for efficient lookup in subsequent code.
            Dictionary<string, FileTypeEnum> filesToFileType = new Dictionary<string, FileTypeEnum>();
            // A path linked by several documents appears once. If their file types differ, the
            // type from the last document iterated is kept.
            foreach (KeyValuePair<Document, CoordinationModelSet> pair in m_CoordinationModelSets)
            {
                CoordinationModelSet coordinationModelSet = pair.Value;
                foreach (CoordinationModel coordinationModel in coordinationModelSet)
                {
                    filesToFileType[coordinationModel.FilePath] = coordinationModel.FileType;
                }
            }

            // remove any unused rendergraphs
            HashSet<string> filesToRemove = new HashSet<string>();
            // Paths are only collected during the loop because removing from m_RenderGraphs while
            // enumerating it would throw.
            foreach (KeyValuePair<string, IRenderGraph> pair in m_RenderGraphs)
            {
                string filePath = pair.Key;
                if (filesToFileType.ContainsKey(filePath)==false)
                {
                    IRenderGraph renderGraph = pair.Value;
                    // The server is stopped and the handler removed before disposal, so neither
                    // Revit nor this class keeps using the disposed graph.
                    this.stopZenteVelDirectContext3DServer(renderGraph);
                    renderGraph.SceneVisibityChanged -= RenderGraph_SceneVisibityChanged;
                    renderGraph.Dispose();
                    filesToRemove.Add(filePath);
                }
            }

            if (filesToRemove.Count > 0)
            {
                foreach (string filePath in filesToRemove)
                    m_RenderGraphs.Remove(filePath);
                GC.Collect(); // garbage collection because the OpenGL buffers mapped to GPU memory are released by the destructor
            }

            // Load any missing rendergraphs
            foreach (KeyValuePair<string, FileTypeEnum> pair in filesToFileType)
            {
                string filePath = pair.Key;
                FileTypeEnum fileType = pair.Value;
                if (m_RenderGraphs.ContainsKey(filePath) == false)
                {
                    IRenderGraph renderGraph = null;
                    switch(fileType)
                    {
                        case FileTypeEnum.Pvg:
                            renderGraph = loadPvgRenderGraph(filePath);
                            break;
                        case FileTypeEnum.Prf:
                            renderGraph = loadPrfRenderGraph(filePath);
                            break;
                    }
                    if (renderGraph != null)
                    {
                        // The graph's server is started and the graph stored only after a
                        // successful load.
                        renderGraph.SceneVisibityChanged += RenderGraph_SceneVisibityChanged;
                        this.startZenteVelDirectContext3DServer(renderGraph);
                        m_RenderGraphs[filePath] = renderGraph;
                    }
                }
            }

            // compute the document bounds offset
            foreach (KeyValuePair<Document, CoordinationModelSet> pair in m_CoordinationModelSets)
            {
                CoordinationModelSet coordinationModelSet = pair.Value;

                if (coordinationModelSet.Count == 0)
                    continue;

                XYZ lowerBound = null, upperBound = null;
                foreach (CoordinationModel coordinationModel in coordinationModelSet)
                {
                    // Only models using shared coordinates contribute. If none do, both bounds
                    // stay null, and the server then places OriginToInternalOrigin models by
                    // their scene offset alone.
                    if (coordinationModel.Positioning != PositioningEnum.BySharedCoordinates)
                        continue;
                    string filePath = coordinationModel.FilePath;
                    IRenderGraph renderGraph = null;
                    m_RenderGraphs.TryGetValue(filePath, out renderGraph);
                    if(renderGraph == null)
                        continue;
                    XYZ offset = renderGraph.SceneOffset;
                    Outline outline = renderGraph.Outline;
                    // Example: offset (10,0,0) with outline (0,0,0)-(5,5,5) gives
                    // (10,0,0)-(15,5,5). A second model with offset 0 and outline (-2,1,0)-(3,3,8)
                    // widens the bounds to (-2,0,0)-(15,5,8).
                    XYZ minimumPoint = offset + outline.MinimumPoint;
                    XYZ maximumPoint = offset + outline.MaximumPoint;
                    if (lowerBound == null)
                        lowerBound = minimumPoint;
                    else
                    {
                        double x = (minimumPoint.X < lowerBound.X) ? minimumPoint.X : lowerBound.X;
                        double y = (minimumPoint.Y < lowerBound.Y) ? minimumPoint.Y : lowerBound.Y;
                        double z = (minimumPoint.Z < lowerBound.Z) ? minimumPoint.Z : lowerBound.Z;
                        lowerBound = new XYZ(x, y, z);
                    }
                    if (upperBound == null)
                        upperBound = maximumPoint;
                    else
                    {
                        double x = (maximumPoint.X > upperBound.X) ? maximumPoint.X : upperBound.X;
                        double y = (maximumPoint.Y > upperBound.Y) ? maximumPoint.Y : upperBound.Y;
                        double z = (maximumPoint.Z > upperBound.Z) ? maximumPoint.Z : upperBound.Z;
                        upperBound = new XYZ(x, y, z);
                    }

                }
                coordinationModelSet.LowerBound = lowerBound;
                coordinationModelSet.UpperBound = upperBound;
            }

            // For each server, clear the document properties
            foreach (KeyValuePair<IRenderGraph, ZenteVelDirectContext3DServer> pair in m_Servers)
            {
                ZenteVelDirectContext3DServer server = pair.Value;
                server.ClearAllDocumentProperties();
            }

            // Then, for each document, add the document properties to relevant servers
            foreach (KeyValuePair<Document, CoordinationModelSet> pair in m_CoordinationModelSets)
            {
                Document document = pair.Key;
                CoordinationModelSet coordinationModelSet = pair.Value;

                // Matched entries are removed from this dictionary as the loop goes. Whatever is
                // left afterwards is treated as surplus.
                Dictionary<string, DirectShape> boundingBoxes = m_BoundingBoxManager.GetAllDocumentBoundingBoxes(document);

                foreach (CoordinationModel coordinationModel in coordinationModelSet)
                {
                    // Every model in a set gets that set's shared bounds, together with its own
                    // positioning mode.
                    DocumentProperties documentProperties = new DocumentProperties();
                    documentProperties.Positioning = coordinationModel.Positioning;
                    documentProperties.LowerBound = coordinationModelSet.LowerBound;
                    documentProperties.UpperBound = coordinationModelSet.UpperBound;

                    string filePath = coordinationModel.FilePath;
                    DirectShape boundingBox = null;
                    boundingBoxes.TryGetValue(coordinationModel.FilePath, out boundingBox);

                    IRenderGraph renderGraph = null;
                    m_RenderGraphs.TryGetValue(filePath, out renderGraph);
                    // Removing a box whose graph didn't load keeps the final loop from deleting
                    // it, so the link survives a failed load.
                    if (renderGraph == null)
                    {
                        if (boundingBox != null)
                            boundingBoxes.Remove(filePath);
                        continue;
                    }

                    ZenteVelDirectContext3DServer directContext3DServer = null;
                    m_Servers.TryGetValue(renderGraph, out directContext3DServer);
                    if (directContext3DServer == null)
                    {
                        if (boundingBox != null)
                            boundingBoxes.Remove(filePath);
                        continue;
                    }

                    directContext3DServer.AddDocumentProperties(document, documentProperties);

                    // The server supplies the outline the box should enclose. A missing box is
                    // created, and an existing one is resized and marked as matched.
                    Outline boundingBoxOutline = directContext3DServer.GetInitialBoundingBox(document);
                    if (boundingBox == null)
                    {
                        boundingBox = m_BoundingBoxManager.CreateBoundingBox(document, coordinationModel, boundingBoxOutline);
                    }
                    else
                    {
                        m_BoundingBoxManager.UpdateBoundingBox(document, boundingBox, boundingBoxOutline);
                        boundingBoxes.Remove(filePath);
                    }
                    // The box carries the user's transform, so pushing it to the server keeps
                    // moved models in place across rebuilds.
                    Transform userTransform = m_BoundingBoxManager.GetUserTransform(boundingBox);
                    directContext3DServer.SetUserTransform(document, userTransform);
                }

                // remove any surplus bounding boxes from our internal collection
                foreach(KeyValuePair<string, DirectShape> boundingBoxPair in boundingBoxes)
                {
                    string filePath = boundingBoxPair.Key;
                    DirectShape boundingBox = boundingBoxPair.Value;
                    m_BoundingBoxManager.RemoveBoundingBox(document, boundingBox);
                }
            }
        }

        /// <summary>
        /// Persisting visibility needs a transaction, so the work is queued and the event is raised
        /// only when the handler's queue call returns true. The views are refreshed here directly.
        /// </summary>
        private void RenderGraph_SceneVisibityChanged(object sender, SceneVisibityChangedEventArgs e)
        {
            if (m_PersistNodeVisibilityEventHandler.AddJobToQueue(e.RenderGraph) == true)
                m_PersistNodeVisibilityEvent.Raise();

            // because we are changing the visibility or the status of a node, it is only possible
            // to set the visibility of the node from a transaction, so we have to defer the change
            // to an external event handler,  However, the external event handler will not be able
            // to cause a refresh of the graphics, we have to do that from here.
            if (m_UIApplication != null)
                m_UIApplication.ActiveUIDocument.UpdateAllOpenViews();
        }

        /// <summary>
        /// The new server is added to the service before the updated active list that includes its
        /// id is applied. It is then recorded against its graph.
        /// </summary>
        private void startZenteVelDirectContext3DServer(IRenderGraph renderGraph)
        {
            ZenteVelDirectContext3DServer directContext3DServer = new ZenteVelDirectContext3DServer(renderGraph);
            MultiServerService service = ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService) as MultiServerService;
            IList<Guid> activeServerIds = service.GetActiveServerIds();
            activeServerIds.Add(directContext3DServer.GetServerId());
            service.AddServer(directContext3DServer);
            service.SetActiveServers(activeServerIds);
            m_Servers[renderGraph] = directContext3DServer;

        }

        /// <summary>
        /// Looks up the graph's server, drops its id from the fetched active-id list, removes it
        /// from the service, and forgets it.
        /// </summary>
        private void stopZenteVelDirectContext3DServer(IRenderGraph renderGraph)
        {
            MultiServerService service = ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService) as MultiServerService;
            IList<Guid> activeServerIds = service.GetActiveServerIds();
            ZenteVelDirectContext3DServer zenteVelDirectContext3DServer = m_Servers[renderGraph];
            if (zenteVelDirectContext3DServer == null)
                return;
            activeServerIds.Remove(zenteVelDirectContext3DServer.GetServerId());
            service.RemoveServer(zenteVelDirectContext3DServer.GetServerId());
            m_Servers.Remove(renderGraph);
        }

        /// <summary>
        /// This is the start of zentevel's menu on startup.
        /// </summary>
        /// <param name="application"></param>
        private void setupRibbon(UIControlledApplication application)
        {
            // Create ribbon tab
            RibbonPanel ribbonPanel = null;
            // Creating the tab throws if it already exists. The fallback places the panel on
            // Revit's add-ins tab instead.
            try
            {
                application.CreateRibbonTab(ZENTEVEL_TABNAME);
                ribbonPanel = application.CreateRibbonPanel(ZENTEVEL_TABNAME, ZENTEVEL_PANELNAME);
            }
            catch (Exception)
            {
                ribbonPanel = application.CreateRibbonPanel(ZENTEVEL_PANELNAME);
            }

            // Buttons appear in the order they are added, grouped by separators: link, visibility,
            // transforms, panel toggle, add to document, convert, then download and settings.
            setupLinkButton(ribbonPanel);
            ribbonPanel.AddSeparator();

            setupShowAllButton(ribbonPanel);
            setupHideAllButton(ribbonPanel);
            ribbonPanel.AddSeparator();

            setupResetTransformButton(ribbonPanel);
            setupImportTransformButton(ribbonPanel);
            setupExportTransformButton(ribbonPanel);
            ribbonPanel.AddSeparator();

            setupToggleDockingPanelVisibilityButton(ribbonPanel);
            ribbonPanel.AddSeparator();

            setupAddToDocumentButton(ribbonPanel);
            ribbonPanel.AddSeparator();

            setupConvertToFamilyButton(ribbonPanel);
            ribbonPanel.AddSeparator();

            // The sample-data button is not created here, so its field stays null and its help
            // launcher does nothing.
            m_DownloadSampleDataButton = null;
            setupDownloadZenteVelButton(ribbonPanel);
            setupSettingsButton(ribbonPanel);

            setupRefreshViewButton(ribbonPanel); // this is kept as an invisible spare button for replacing specific models in the future
        }

        /// <summary>
        /// Each setup method adds a push button that runs a command class in this assembly by its
        /// full name. AvailabilityClassName, where set, names the class Revit asks whether the
        /// button is enabled.
        /// </summary>
        private void setupToggleDockingPanelVisibilityButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton toggleDockingPanelVisibilityButton = panel.AddItem(new PushButtonData("ToggleDockingPanelVisibility", "Show\nDocking Panel", thisAssemblyPath, "ZenteVel.RevitPlugin.ToggleDockingPanelVisibilityCommand")) as PushButton;
            toggleDockingPanelVisibilityButton.AvailabilityClassName = "ZenteVel.RevitPlugin.ToggleDockingPanelVisibilityCommand";
            toggleDockingPanelVisibilityButton.ToolTip = "Toggles the docking panel visibility.";
            var toggleDockingPanelVisibilityContextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            toggleDockingPanelVisibilityButton.SetContextualHelp(toggleDockingPanelVisibilityContextualHelp);
            // The initial icon offers to show the pane. The visibility handler swaps the icon and
            // label as the pane opens or closes.
            toggleDockingPanelVisibilityButton.LargeImage = IconProvider.Instance.ShowDockingPanelIcon;
            // Kept so the visibility handler can change this button's label and icon.
            m_ToggleDockingPanelVisibilityButton = toggleDockingPanelVisibilityButton;
        }

        /// <summary>
        /// Adds the button that converts selected objects already added to the document into a
        /// family.
        /// </summary>
        private void setupConvertToFamilyButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton convertToFamilyButton = panel.AddItem(new PushButtonData("ConvertToFamily", "Convert To\nFamily", thisAssemblyPath, "ZenteVel.RevitPlugin.ConvertToFamilyCommand")) as PushButton;
            convertToFamilyButton.AvailabilityClassName = "ZenteVel.RevitPlugin.ConvertToFamilyCommand";
            convertToFamilyButton.ToolTip = "Allows any selected ZenteVel objects, previously added to the document, to be converted to a family.";
            ContextualHelp contextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            convertToFamilyButton.SetContextualHelp(contextualHelp);
            convertToFamilyButton.LargeImage = IconProvider.Instance.ConvertToFamilyIcon;
        }

        /// <summary>
        /// Adds the button that returns selected models to their imported position.
        /// </summary>
        private void setupResetTransformButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton resetTransformButton = panel.AddItem(new PushButtonData("ResetTransform", "Reset\nTransform", thisAssemblyPath, "ZenteVel.RevitPlugin.ResetTransformCommand")) as PushButton;
            resetTransformButton.AvailabilityClassName = "ZenteVel.RevitPlugin.ResetTransformCommand";
            resetTransformButton.ToolTip = "Resets the selected coordination models location to their original imported position.";
            ContextualHelp contextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            resetTransformButton.SetContextualHelp(contextualHelp);
            resetTransformButton.LargeImage = IconProvider.Instance.ResetTransformIcon;
        }

        /// <summary>
        /// Adds the button that applies a transform read from a file to the selected model.
        /// </summary>
        private void setupImportTransformButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton importTransformButton = panel.AddItem(new PushButtonData("ImportTransform", "Import\nTransform", thisAssemblyPath, "ZenteVel.RevitPlugin.ImportTransformCommand")) as PushButton;
            importTransformButton.AvailabilityClassName = "ZenteVel.RevitPlugin.ImportTransformCommand";
            importTransformButton.ToolTip = "Imports the user specified transform and applies to the selected coordination model.";
            ContextualHelp importTransformContextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            importTransformButton.SetContextualHelp(importTransformContextualHelp);
            importTransformButton.LargeImage = IconProvider.Instance.ImportTransformIcon;
        }

        /// <summary>
        /// Adds the button that writes the selected model's transform to a file.
        /// </summary>
        private void setupExportTransformButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton exportTransformButton = panel.AddItem(new PushButtonData("ExportTransform", "Export\nTransform", thisAssemblyPath, "ZenteVel.RevitPlugin.ExportTransformCommand")) as PushButton;
            exportTransformButton.AvailabilityClassName = "ZenteVel.RevitPlugin.ExportTransformCommand";
            exportTransformButton.ToolTip = "Exports the user specified transform of the selected coordination model.";
            ContextualHelp exportTransformContextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            exportTransformButton.SetContextualHelp(exportTransformContextualHelp);
            exportTransformButton.LargeImage = IconProvider.Instance.ExportTransformIcon;
        }

        /// <summary>
        /// No availability class is set for this button.
        /// </summary>
        private void setupSettingsButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton settingsButton = panel.AddItem(new PushButtonData("Settings", "Settings", thisAssemblyPath, "ZenteVel.RevitPlugin.SettingsCommand")) as PushButton;
            settingsButton.ToolTip = "Allows the default behaviour for various ZenteVel Revit Plugin options to be set.";
            ContextualHelp contextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            settingsButton.SetContextualHelp(contextualHelp);
            settingsButton.LargeImage = IconProvider.Instance.SettingsIcon;
            // Kept so showSettingsHelp can launch this button's help.
            m_SettingsButton = settingsButton;
        }

        /// <summary>
        /// Adds the button that copies objects from chosen layers into the current document.
        /// </summary>
        private void setupAddToDocumentButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton addToDocumentButton = panel.AddItem(new PushButtonData("AddToDocument", "Add To\nDocument", thisAssemblyPath, "ZenteVel.RevitPlugin.AddToDocumentCommand")) as PushButton;
            addToDocumentButton.AvailabilityClassName = "ZenteVel.RevitPlugin.AddToDocumentCommand";
            addToDocumentButton.ToolTip = "Add the objects contained in one or more layer(s) to the current Revit document.";
            ContextualHelp contextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            addToDocumentButton.SetContextualHelp(contextualHelp);
            addToDocumentButton.LargeImage = IconProvider.Instance.AddToDocumentIcon;
        }

        /// <summary>
        /// Adds the button for linking a mesh file. No availability class is set for it.
        /// </summary>
        private void setupLinkButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton linkButton = panel.AddItem(new PushButtonData("Link", "Link ZenteVel\nMesh File (*.prf,*.pxf)", thisAssemblyPath, "ZenteVel.RevitPlugin.CoordinationModelCommand")) as PushButton;
            linkButton.ToolTip = "Links a ZenteVel Mesh File (*.prf,*.pxf) to provide context for the Revit model. This feature allows you to compare your Revit model to one or more ZenteVel models for coordination purposes.";
            ContextualHelp contextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            linkButton.SetContextualHelp(contextualHelp);
            linkButton.LargeImage = IconProvider.Instance.LinkMeshModelIcon;
        }

        /// <summary>
        /// Adds the refresh button, which runs its command but is hidden from the ribbon.
        /// </summary>
        private void setupRefreshViewButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton refreshViewButton = panel.AddItem(new PushButtonData(REFRESH_VIEW_COMMANDNAME, "Refresh View", thisAssemblyPath, "ZenteVel.RevitPlugin.RefreshViewCommand")) as PushButton;
            refreshViewButton.AvailabilityClassName = "ZenteVel.RevitPlugin.RefreshViewCommand";
            refreshViewButton.ToolTip = "Forces a refresh of all ZenteVel coordination models in the current view.";
            ContextualHelp contextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            refreshViewButton.SetContextualHelp(contextualHelp);
            refreshViewButton.LargeImage = IconProvider.Instance.RefreshViewIcon;
            // Hidden from the ribbon, although still added.
            refreshViewButton.Visible = false;
        }       

        /// <summary>
        /// Adds the Show All button, whose command sets every linked mesh layer in the document to
        /// visible.
        /// </summary>
        private void setupShowAllButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton showAllButton = panel.AddItem(new PushButtonData("ZenteVel.ShowAll", "Show All", thisAssemblyPath, "ZenteVel.RevitPlugin.ShowAllCommand")) as PushButton;
            showAllButton.AvailabilityClassName = "ZenteVel.RevitPlugin.ShowAllCommand";
            showAllButton.ToolTip = "Toggles the visibility of all mesh layers linked in this document to ON.";
            ContextualHelp showAllContextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            showAllButton.SetContextualHelp(showAllContextualHelp);
            showAllButton.LargeImage = IconProvider.Instance.ShowAllIcon;
        }

        /// <summary>
        /// Adds the Hide All button, whose command sets every linked mesh layer in the document to
        /// hidden.
        /// </summary>
        private void setupHideAllButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton hideAllButton = panel.AddItem(new PushButtonData("hideAll", "Hide All", thisAssemblyPath, "ZenteVel.RevitPlugin.HideAllCommand")) as PushButton;
            hideAllButton.AvailabilityClassName = "ZenteVel.RevitPlugin.HideAllCommand";
            hideAllButton.ToolTip = "Toggles the visibility of all mesh layers linked in this document to OFF.";
            ContextualHelp hideAllContextualHelp = new ContextualHelp(ContextualHelpType.Url, QUICK_START_GUIDE_URL);
            hideAllButton.SetContextualHelp(hideAllContextualHelp);
            hideAllButton.LargeImage = IconProvider.Instance.HideAllIcon;
        }

        /// <summary>
        /// Unlike the other buttons, this one has its own help target. It is stored so
        /// downloadSampleDataFromWebsite can launch that target.
        /// </summary>
        private void setupDownloadSampleDataButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton downloadSampleDataButton = panel.AddItem(new PushButtonData("downloadSampleData", "Download\nSample Data", thisAssemblyPath, "ZenteVel.RevitPlugin.DownloadSampleDataCommand")) as PushButton;
            downloadSampleDataButton.ToolTip = "A link to a web page that contains some example data files that can be loaded into a new or existing project to review functionality.";
            ContextualHelp downloadSampleDataContextualHelp = new ContextualHelp(ContextualHelpType.Url, "https://vendor.example/download-revit-plugin/");
            downloadSampleDataButton.SetContextualHelp(downloadSampleDataContextualHelp);
            downloadSampleDataButton.LargeImage = IconProvider.Instance.DownloadSampleDataIcon;
            m_DownloadSampleDataButton = downloadSampleDataButton;
        }

        /// <summary>
        /// Stored so downloadZenteVelFromWebsite can launch this button's help target.
        /// </summary>
        private void setupDownloadZenteVelButton(RibbonPanel panel)
        {
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            PushButton downloadZenteVelButton = panel.AddItem(new PushButtonData("downloadZenteVel", "Download\nZenteVel", thisAssemblyPath, "ZenteVel.RevitPlugin.DownloadZenteVelCommand")) as PushButton;
            downloadZenteVelButton.ToolTip = "A link to sign up for a license of ZenteVel, to start creating meshes to publish into this plugin.";
            ContextualHelp downloadZenteVelContextualHelp = new ContextualHelp(ContextualHelpType.Url, ZENTEVEL_DOWNLOAD_URL);
            downloadZenteVelButton.SetContextualHelp(downloadZenteVelContextualHelp);
            downloadZenteVelButton.LargeImage = IconProvider.Instance.DownloadZenteVelIcon;
            m_DownloadZenteVelButton = downloadZenteVelButton;
        }

        /// <summary>
        /// Runs on every view activation and passes the Revit user name to the auditor.
        /// </summary>
        private void auditSession(Document document)
        {
            string username = document.Application.Username;
            Auditor.Instance.AuditSession(username);
        }
    }


}
