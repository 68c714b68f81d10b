/*
 * Stands in for Revit around ZenteVelExternalApp so that tests can drive its private state. The
 * constructor registers App as the static application instance and builds each external event with
 * its handler. It then creates the BoundingBoxManager and wires its three events to the app's
 * private handlers, all by reflection on field and method names. Tests call Link to install a
 * model set and rebuild servers, then read results through Graph, Server, Box and Draw, which look
 * up the app's private dictionaries by file path. Dispose unregisters every document's servers,
 * the updater and the static instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenteVel.RevitPlugin.Tests
{
    /// <summary>
    /// Plays Revit's part around the plug-in. The licence check refuses here, so the state that
    /// OnStartup builds after it is built the same way through reflection, without the ribbon and
    /// dock page, which need WPF.
    /// </summary>
    internal sealed class PluginHost : IDisposable
    {
        /// <summary>
        /// These binding flags are broad enough to reach private, public, static and instance
        /// members by name.
        /// </summary>
        private const BindingFlags ALL = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Each host gets a fresh temp folder, so tests never share model files; Dispose deletes
        /// it.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("zentevel").FullName;
        public readonly ZenteVelExternalApp App = new ZenteVelExternalApp();
        public readonly UIControlledApplication UIControlledApplication;
        public readonly UIApplication UIApplication;
        internal readonly BoundingBoxManager BoundingBoxManager;

        /// <summary>
        /// Keeps the plug-in's app-data and the licence library's log out of the user's folders.
        /// </summary>
        [ModuleInitializer]
        internal static void SetUserFolders()
        {
            // This runs once, when the test module loads and before any test code, so the plug-in
            // sees these folders from the start.
            string folder = Directory.CreateTempSubdirectory("zentevel-user").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        public PluginHost()
        {
            UIControlledApplication = new UIControlledApplication(new ControlledApplication("2024"), new AddInId(Guid.NewGuid()));
            UIApplication = new UIApplication(new Application("tester", Folder));
            // Registering App as the static instance lets plug-in code that reaches the app
            // statically find this one; Dispose sets it back to null.
            typeof(ZenteVelExternalApp).GetField("s_applicationInstance", ALL).SetValue(null, App);
            setHandler("m_InjectGeometryEventHandler", "m_InjectGeometryEvent", new InjectGeometryEventHandler());
            setHandler("m_LoadCoordinationModelsEventHandler", "m_LoadCoordinationModelsEvent", new LoadCoordinationModelsEventHandler());
            setHandler("m_PersistNodeVisibilityEventHandler", "m_PersistNodeVisibilityEvent", new PersistNodeVisibilityEventHandler());
            // The version string matches the ControlledApplication created above.
            Set("m_RevitVersionNumber", "2024");
            BoundingBoxManager = new BoundingBoxManager(UIControlledApplication);
            // Each subscription binds to the app's private handler by name, so a renamed handler
            // or a changed signature makes CreateDelegate throw here.
            BoundingBoxManager.TransformChanged += handler<BoundingBoxManager.TransformChangedEventArgs>("OnBoundingBoxManager_TransformChanged");
            BoundingBoxManager.VisibilityChanged += handler<BoundingBoxManager.VisibilityChangedEventArgs>("OnBoundingBoxManager_VisibilityChanged");
            BoundingBoxManager.BoundingBoxCollectionChanged += handler<BoundingBoxManager.BoundingBoxCollectionChangedEventArgs>("OnBoundingBoxManager_BoundingBoxCollectionChanged");
            Set("m_BoundingBoxManager", BoundingBoxManager);
        }

        private void setHandler(string handlerField, string eventField, IExternalEventHandler handler)
        {
            Set(handlerField, handler);
            // The event wraps the same handler instance stored in the handler field, so tests can
            // inspect the handler and run the event.
            Set(eventField, ExternalEvent.Create(handler));
        }

        private EventHandler<T> handler<T>(string method)
        {
            return (EventHandler<T>)Delegate.CreateDelegate(typeof(EventHandler<T>), App, method);
        }

        public object Get(string field) => typeof(ZenteVelExternalApp).GetField(field, ALL).GetValue(App);

        public void Set(string field, object value) => typeof(ZenteVelExternalApp).GetField(field, ALL).SetValue(App, value);

        public object Invoke(string method, params object[] args)
        {
            try
            {
                // Reflection wraps anything the method throws; rethrowing the inner exception lets
                // tests see the plug-in's own exception type.
                return typeof(ZenteVelExternalApp).GetMethod(method, ALL).Invoke(App, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public string Path(string name) => System.IO.Path.Combine(Folder, name);

        /// <summary>
        /// A document saved in the test folder, made the active one.
        /// </summary>
        public UIDocument OpenDocument(string name = "project.rvt")
        {
            UIDocument uiDocument = new UIDocument(UIApplication, new Document(UIApplication.Application, Path(name)));
            UIApplication.ActiveUIDocument = uiDocument;
            return uiDocument;
        }

        /// <summary>
        /// What setCoordinationModelSet does for the Link dialog's answer, up to the panel.
        /// </summary>
        public void Link(Document document, params CoordinationModel[] models)
        {
            CoordinationModelSet coordinationModelSet = new CoordinationModelSet();
            foreach (CoordinationModel model in models)
                coordinationModelSet.AddCoordinationModel(model);
            ((Dictionary<Document, CoordinationModelSet>)Get("m_CoordinationModelSets"))[document] = coordinationModelSet;
            Invoke("rebuildServers");
        }

        public CoordinationModel Model(string path, FileTypeEnum fileType, PositioningEnum positioning = PositioningEnum.BySharedCoordinates)
        {
            CoordinationModel model = new CoordinationModel(path, fileType);
            model.Positioning = positioning;
            return model;
        }

        /// <summary>
        /// This throws when no graph is loaded for the path.
        /// </summary>
        public IRenderGraph Graph(string path) => ((Dictionary<string, IRenderGraph>)Get("m_RenderGraphs"))[path];

        /// <summary>
        /// Servers are keyed by graph, so the path is first resolved to its graph.
        /// </summary>
        public ZenteVelDirectContext3DServer Server(string path) => ((Dictionary<IRenderGraph, ZenteVelDirectContext3DServer>)Get("m_Servers"))[Graph(path)];

        public DirectShape Box(Document document, string path) => BoundingBoxManager.GetDocumentBoundingBox(document, path);

        /// <summary>
        /// Each call draws into a new view of the document in shaded style and returns the buffers
        /// produced.
        /// </summary>
        public IList<DrawnBuffer> Draw(Document document, string path) => DrawContext.Draw(Server(path), new View(document), DisplayStyle.Shading);

        public static MultiServerService DirectContext3DService => ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);

        /// <summary>
        /// Closes every document, which stops the servers and disposes the graphs.
        /// </summary>
        public void Dispose()
        {
            // ToList takes a snapshot of the keys, so the loop is unaffected if unregisterServers
            // changes the dictionary.
            foreach (Document document in ((Dictionary<Document, CoordinationModelSet>)Get("m_CoordinationModelSets")).Keys.ToList())
                Invoke("unregisterServers", document);
            // Unregistering the updater and clearing the static instance let the next host
            // register its updater again and let the startup test find no static instance.
            UpdaterRegistry.UnregisterUpdater(BoundingBoxManager.GetUpdaterId());
            typeof(ZenteVelExternalApp).GetField("s_applicationInstance", ALL).SetValue(null, null);
            Directory.Delete(Folder, true);
        }
    }
}
