/*
 * Keeps one DirectShape wireframe box per linked mesh file in a Revit document, and guards those
 * boxes against edits made outside the plugin's own calls. Each box is an instance of a named
 * DirectShapeType whose shape is twelve edge lines. Each box is stamped with APPLICATION_ID and
 * carries persisted model data in ApplicationDataId through the persistor singletons. The class is
 * also a Revit IUpdater: methods that create or remove a box first record the element id in a
 * tracking set, and Execute treats any addition or deletion it cannot match against those sets as
 * a user action and posts a failure. Geometry edits to a box are read back as a user transform and
 * raised through TransformChanged. Undo and redo are reported from the DocumentChanged handler as
 * collection, transform or visibility events.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace ZenteVel.RevitPlugin
{
    internal class BoundingBoxManager : IUpdater
    {
        private static readonly string boundingboxID = "_BoundingBox";

        /// <summary>
        /// Stamped on each box by CreateBoundingBox and compared exactly by IsZenteVelBoundingBox,
        /// so changing this value makes boxes saved in existing documents stop counting as managed.
        /// </summary>
        private static readonly string APPLICATION_ID = AssemblyUtil.Instance.Product + boundingboxID;

        /// <summary>
        /// Every box is created in this category, and both the addition trigger and the document
        /// queries filter on it.
        /// </summary>
        private static readonly BuiltInCategory BOUNDING_BOX_CATEGORY = BuiltInCategory.OST_Coordination_Model;

        /// <summary>
        /// Inside this class the name EventArgs means this nested type rather than
        /// System.EventArgs, which is why the collection arguments further down name
        /// System.EventArgs explicitly.
        /// </summary>
        public class EventArgs : System.EventArgs
        {
            public EventArgs(Document document, DirectShape boundingBox)
            {
                Document = document;
                BoundingBox = boundingBox;
            }
            public Document Document { get; private set; }
            public DirectShape BoundingBox { get; private set; }
        }

        /// <summary>
        /// UserTransform is the absolute transform read from the box's geometry instance when the
        /// change was seen, not a difference from the previous placement.
        /// </summary>
        public class TransformChangedEventArgs : EventArgs
        {
            public TransformChangedEventArgs(Document document, DirectShape boundingBox, Transform transform) : base(document, boundingBox)
            {
                UserTransform = transform;
            }

            public Transform UserTransform { get; private set; }
        }

        /// <summary>
        /// Adds nothing to the base type; it only identifies the box whose stored data may have
        /// changed through undo or redo.
        /// </summary>
        public class VisibilityChangedEventArgs : EventArgs
        {
            public VisibilityChangedEventArgs(Document document, DirectShape boundingBox) : base(document, boundingBox)
            {
            }
        }

        public event EventHandler<TransformChangedEventArgs> TransformChanged;

        /// <summary>
        /// Copying the delegate to a local first means an unsubscribe on another thread between the
        /// null check and the call cannot leave a null to invoke; the other two raisers follow the
        /// same pattern.
        /// </summary>
        private void OnTransformChanged(TransformChangedEventArgs e)
        {
            EventHandler<TransformChangedEventArgs> handler = TransformChanged;
            handler?.Invoke(this, e);
        }

        public event EventHandler<VisibilityChangedEventArgs> VisibilityChanged;

        private void OnVisibilityChanged(VisibilityChangedEventArgs e)
        {
            EventHandler<VisibilityChangedEventArgs> handler = VisibilityChanged;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// The dictionary is a fresh result of GetAllDocumentBoundingBoxes keyed by file path, so
        /// it lists the boxes present after the undo or redo rather than what changed.
        /// </summary>
        public class BoundingBoxCollectionChangedEventArgs : System.EventArgs
        {
            public BoundingBoxCollectionChangedEventArgs(Document document, Dictionary<string, DirectShape> boundingBoxes)
            {
                Document = document;
                BoundingBoxes = boundingBoxes;
            }
            public Document Document { get; private set; }
            public Dictionary<string, DirectShape> BoundingBoxes { get; private set; }
        }

        public event EventHandler<BoundingBoxCollectionChangedEventArgs> BoundingBoxCollectionChanged;

        private void OnBoundingBoxCollectionChanged(BoundingBoxCollectionChangedEventArgs e)
        {
            EventHandler<BoundingBoxCollectionChangedEventArgs> handler = BoundingBoxCollectionChanged;
            handler?.Invoke(this, e);
        }

        // Data members
        private UpdaterId m_UpdaterId;
        /// <summary>
        /// Shared by the constructor's addition trigger and getDocumentDirectShapes, so both select
        /// the same DirectShape elements in the box category.
        /// </summary>
        private ElementCategoryFilter categoryFilter = new ElementCategoryFilter(BOUNDING_BOX_CATEGORY);
        private ElementClassFilter classFilter = new ElementClassFilter(typeof(DirectShape));

        // failure IDs
        private FailureDefinitionId m_DeleteFailurerId;
        private FailureDefinitionId m_CopyFailurerId;
        private FailureDefinitionId m_TypeChangedFailurerId;
        private FailureDefinitionId m_NameChangedFailurerId;

        // track elements added or removed via this updater
        private HashSet<ElementId> m_ElementIdsMarkedForDelete;
        /// <summary>
        /// Ids the plugin is about to delete or add. Execute removes an id when it sees the
        /// matching change, so a present id marks a plugin action and a missing one marks a user
        /// action. An id whose change never reaches Execute stays in its set.
        /// </summary>
        private HashSet<ElementId> m_ElementIdsMarkedForAddition;

        /// <summary>
        /// Revit accepts new failure definitions only while the application starts up, so this
        /// constructor has to run from OnStartup. The fixed GUIDs keep the updater and failure ids
        /// the same from one session to the next.
        /// </summary>
        internal BoundingBoxManager(UIControlledApplication application)
        {
            m_UpdaterId = new UpdaterId(application.ActiveAddInId, new Guid("C2E56A9B-E128-458E-8F9F-5992FCD74413"));

            // add failures for attempted or inadvertent actions that are prohibited
            m_DeleteFailurerId = new FailureDefinitionId(new Guid("3885DC91-5A3A-4A7E-BB8E-CB528C272CD1"));
            // An Error-severity failure cannot be dismissed like a warning; unless it is resolved,
            // Revit rolls back the transaction that caused it.
            FailureDefinition.CreateFailureDefinition(m_DeleteFailurerId, FailureSeverity.Error, "ZenteVel Coordination Model: the coordination model can only be removed via the " + @"""Link ZenteVel Mesh File(*.prf,*.pxf)""" + " dialog.");

            m_CopyFailurerId = new FailureDefinitionId(new Guid("F1A056D4-8AF5-4F23-A9BD-A32AF5F5F4E6"));
            FailureDefinition.CreateFailureDefinition(m_CopyFailurerId, FailureSeverity.Error, "ZenteVel Coordination Model: the coordination model cannot be copied.");

            m_TypeChangedFailurerId = new FailureDefinitionId(new Guid("E804A322-6797-4439-9B59-0E171DCCA7BD"));
            FailureDefinition.CreateFailureDefinition(m_TypeChangedFailurerId, FailureSeverity.Error, "ZenteVel Coordination Model: the coordination model type cannot be changed.");

            m_NameChangedFailurerId = new FailureDefinitionId(new Guid("CE95BCF8-9BAC-4F9F-9CAD-18A14B14E129"));
            FailureDefinition.CreateFailureDefinition(m_NameChangedFailurerId, FailureSeverity.Error, "ZenteVel Coordination Model: the coordination model name cannot be changed.");

            // initialize tracking sets
            m_ElementIdsMarkedForDelete = new HashSet<ElementId>();
            m_ElementIdsMarkedForAddition = new HashSet<ElementId>();

            // add updater to detect if ZenteVel Coordination Model bounding box is copied/pasted
            UpdaterRegistry.RegisterUpdater(this);
            LogicalAndFilter filter = new LogicalAndFilter(categoryFilter, classFilter);
            // This trigger fires for every new DirectShape in the coordination model category.
            // Execute then filters the additions down to ZenteVel boxes.
            UpdaterRegistry.AddTrigger(GetUpdaterId(), filter, Element.GetChangeTypeElementAddition());

            // OnDocumentChanged only reacts to undo and redo, which the updater does not police;
            // OnShutdown detaches the handler again.
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
        }

        /// <summary>
        /// Bounding box is considered a ZenteVel Coordination Model bounding box 
        /// if it has a ZenteVel Coordination Model ID in the event it is copied.
        /// </summary>
        /// <param name="directShape"></param>
        /// <returns></returns>
        internal bool IsZenteVelBoundingBox(DirectShape directShape)
        {
            // Execute and OnDocumentChanged pass the result of an "as DirectShape" cast, so
            // elements of other classes arrive here as null and are rejected.
            if (directShape == null)
                return false;
            if (directShape.ApplicationId != APPLICATION_ID)
                return false;
            Category cat = directShape.Category;
            // we have not found an official way to get access to enum value via a category object
            PropertyInfo prop = cat.GetType().GetProperty("BuiltInCategory");
            if (prop != null)
            {
                MethodInfo getter = prop.GetGetMethod();
                if (getter != null && 
                    ((BuiltInCategory)getter.Invoke(cat, null)) != BOUNDING_BOX_CATEGORY)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the stored path through the data persistor; GetAllDocumentBoundingBoxes and
        /// GetDocumentBoundingBox key and match on this same value.
        /// </summary>
        internal string GetFilePath(DirectShape boundingBox)
        {
            return DirectShapeDataPersistor.Instance.GetFilePath(boundingBox);
        }

        /// <summary>
        /// Returns every DirectShape in the box category, managed or not, so callers still filter
        /// with IsZenteVelBoundingBox.
        /// </summary>
        private IList<Element> getDocumentDirectShapes(Document document)
        {
            FilteredElementCollector fec = new FilteredElementCollector(document);
            fec.WherePasses(classFilter).WherePasses(categoryFilter);

            IList<Element> directShapes = fec.ToElements();
            return directShapes;
        }

        /// <summary>
        /// Returns the ZenteVel boxes in the document keyed by linked file path. The result is
        /// empty when there are none.
        /// </summary>
        internal Dictionary<string, DirectShape> GetAllDocumentBoundingBoxes(Document document)
        {
            IList<Element> elements = getDocumentDirectShapes(document);
            Dictionary<string, DirectShape> boundingBoxes = new Dictionary<string, DirectShape>();
            // The loop casts each element to DirectShape, which holds because the class filter
            // admits only DirectShape instances.
            foreach (DirectShape ds in elements)
            {
                if (IsZenteVelBoundingBox(ds))
                {
                    string filePath = DirectShapeDataPersistor.Instance.GetFilePath(ds);
                    // Indexer assignment instead of Add means two boxes with the same path do not
                    // throw; the later one found replaces the earlier in the result.
                    boundingBoxes[filePath] = ds;
                }
            }
            return boundingBoxes;
        }

        internal CoordinationModelSet RestoreCoordinationModels(UIDocument uiDocument)
        {
            CoordinationModelSet rt = new CoordinationModelSet();
            Dictionary<string, DirectShape> boundingBoxes = GetAllDocumentBoundingBoxes(uiDocument.Document);
            foreach (KeyValuePair<string, DirectShape> kvp in boundingBoxes)
            {
                DirectShape boundingBox = kvp.Value;
                // A box whose stored model cannot be restored gives null and is left out, so the
                // set can hold fewer models than there are boxes.
                CoordinationModel coordinationModel = CoordinationModelPersistor.Instance.RestoreCoordinationModel(boundingBox);
                if (coordinationModel != null)
                {
                    rt.AddCoordinationModel(coordinationModel);
                }
            }
            return rt;
        }

        /// <summary>
        /// Rewrites each box's stored data relative to documentPath. It commits one transaction per
        /// box, and only for boxes whose data id actually changed, so it must be called when no
        /// transaction is open on the document.
        /// </summary>
        internal void UpdateRelativePaths(Document document, string documentPath)
        {
            Dictionary<string, DirectShape> boundingBoxes = GetAllDocumentBoundingBoxes(document);
            foreach (KeyValuePair<string, DirectShape> kvp in boundingBoxes)
            {
                DirectShape boundingBox = kvp.Value;
                string dataId = DirectShapeDataPersistor.Instance.PersistRelativePath(boundingBox, documentPath);
                if (boundingBox.ApplicationDataId != dataId)
                {
                    // change in transaction
                    using (Transaction t = new Transaction(document, "UpdateRelativePaths"))
                    {
                        t.Start();
                        boundingBox.ApplicationDataId = dataId;
                        t.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Looks the box up by the render graph's file path; when nothing matches, the overload
        /// below receives null and does nothing.
        /// </summary>
        internal void RestoreNodeVisibility(Document document, IRenderGraph renderGraph)
        {
            DirectShape boundingBox = GetDocumentBoundingBox(document, renderGraph.FilePath);
            RestoreNodeVisibility(boundingBox, renderGraph);
        }

        internal void RestoreNodeVisibility(DirectShape boundingBox, IRenderGraph renderGraph)
        {
            if (boundingBox != null)
                RenderGraphPersistor.Instance.RestoreNodeVisibility(boundingBox, renderGraph);
        }

        /// <summary>
        /// Returns the first ZenteVel box whose stored file path equals filePath, using an ordinal
        /// string comparison. Returns null if none matches.
        /// </summary>
        internal DirectShape GetDocumentBoundingBox(Document document, string filePath)
        {
            // Unlike GetAllDocumentBoundingBoxes, which keeps the last box per path, this stops at
            // the first match in collector order.
            DirectShape rt = null;
            foreach (Element e in getDocumentDirectShapes(document))
            {
                DirectShape ds = e as DirectShape;
                if (IsZenteVelBoundingBox(ds) && (filePath == DirectShapeDataPersistor.Instance.GetFilePath(ds)))
                {
                    rt = ds;
                    break;
                }
            }
            return rt;
        }

        /// <summary>
        /// Reads back the transform that SetUserTransform placed on the box's geometry instance.
        /// The first non-null geometry object is taken as that instance, and identity is returned
        /// when the geometry is empty.
        /// </summary>
        internal Transform GetUserTransform(DirectShape boundingBox)
        {
            Options options = new Options();
            GeometryElement geometryElement = boundingBox.get_Geometry(options);
            Transform rt = Transform.Identity;
            foreach (GeometryObject gObj in geometryElement)
            {
                if (gObj != null)
                {
                    GeometryInstance gInst = gObj as GeometryInstance;
                    rt = gInst.Transform;
                    break;
                }
            }
            return rt;
        }

        /// <summary>
        /// Static, so callers need no manager instance. It replaces the box's shape with a single
        /// geometry instance of its own type carrying the given transform, inside its own
        /// transaction.
        /// </summary>
        internal static void SetUserTransform(Document document, DirectShape boundingBox, Transform userTransform)
        {
            string filePath = DirectShapeDataPersistor.Instance.GetFilePath(boundingBox);
            // need the unique type ID for creating the transformed geometry instance
            ElementId typeId = boundingBox.GetTypeId();
            // register with direct shape library
            // this tells Revit to look for an external definition
            DirectShapeLibrary.GetDirectShapeLibrary(document).AddDefinitionType(filePath, typeId);
            // change in transaction
            using (Transaction t = new Transaction(document, "SetUserTransform"))
            {
                t.Start();
                // CreateGeometryInstance resolves filePath through the library entry registered
                // just above, so that registration has to come first.
                IList<GeometryObject> geometry = DirectShape.CreateGeometryInstance(document, filePath, userTransform);
                boundingBox.SetShape(geometry);
                t.Commit();
            }
        }

        /// <summary>
        /// Identity puts the box back at its created position, since CreateBoundingBox places each
        /// instance with Transform.Identity.
        /// </summary>
        internal void ResetBoundingBoxTransform(Document document, DirectShape directShape)
        {
            SetUserTransform(document, directShape, Transform.Identity);
        }

        /// <summary>
        /// Parses one "x, y, z" row; lineNumber is 1-based and only appears in messages. Example:
        /// "1, 0, 0" splits into three parts whose leading spaces double.Parse accepts under its
        /// default style, while "1;0;0" yields one part and throws.
        /// </summary>
        private XYZ getVectorFromCSVLine(string line, int lineNumber)
        {
            string[] components = line.Split(",");
            if (components.Length != 3)
            {
                throw new FileFormatException("Line " + lineNumber.ToString() + " does not contain 3 comma seperated numerical values.");
            }
            double x = 0;
            double y = 0;
            double z = 0;
            try
            {
                // The invariant culture keeps "." as the decimal separator whatever the user's
                // locale, matching what ExportBoundingBoxTransform writes.
                x = double.Parse(components[0], CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new FileFormatException("Line " + lineNumber.ToString() + " error reading X component: " + ex.Message);
            }
            try
            {
                y = double.Parse(components[1], CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new FileFormatException("Line " + lineNumber.ToString() + " error reading Y component: " + ex.Message);
            }
            try
            {
                z = double.Parse(components[2], CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new FileFormatException("Line " + lineNumber.ToString() + " error reading Z component: " + ex.Message);
            }
            return new XYZ(x, y, z);
        }

        internal void ImportBoundingBoxTransform(Document document, DirectShape boundingBox, string fileName)
        {
            // Only the first four lines are used, in the order X basis, Y basis, Z basis, origin,
            // and any further lines are ignored. A three-line file throws before anything is
            // parsed.
            IEnumerable<string> lines = File.ReadLines(fileName);
            if (lines.Count() < 4)
            {
                throw new FileFormatException("Unexpected number of lines in CSV file");
            }
            // parse lines into direction and translation vectors
            XYZ basisX = getVectorFromCSVLine(lines.ElementAt(0), 1);
            XYZ basisY = getVectorFromCSVLine(lines.ElementAt(1), 2);
            XYZ basisZ = getVectorFromCSVLine(lines.ElementAt(2), 3);
            XYZ origin = getVectorFromCSVLine(lines.ElementAt(3), 4);
            if (basisX == null || basisY == null || basisZ == null || origin == null)
            {
                throw new FileFormatException("Invalid vector component(s) in CSV file");
            }

            // create user transform and apply to the bounding box
            Transform transform = new Transform(Transform.Identity);
            transform.BasisX = basisX;
            transform.BasisY = basisY;
            transform.BasisZ = basisZ;
            transform.Origin = origin;
            SetUserTransform(document, boundingBox, transform);
        }

        /// <summary>
        /// Writes the same four-row layout that ImportBoundingBoxTransform reads, separated by ",
        /// ", so an exported file can be imported back.
        /// </summary>
        internal void ExportBoundingBoxTransform(Document document, DirectShape boundingBox, string fileName)
        {
            Transform userTransform = GetUserTransform(boundingBox);
            // File.CreateText overwrites an existing file, and the using block closes it even if a
            // write throws.
            using (StreamWriter sw = File.CreateText(fileName))
            {
                string XVectorString = userTransform.BasisX.X.ToString(CultureInfo.InvariantCulture) + ", " +
                                       userTransform.BasisX.Y.ToString(CultureInfo.InvariantCulture) + ", " +
                                       userTransform.BasisX.Z.ToString(CultureInfo.InvariantCulture);
                sw.WriteLine(XVectorString);

                string YVectorString = userTransform.BasisY.X.ToString(CultureInfo.InvariantCulture) + ", " +
                                       userTransform.BasisY.Y.ToString(CultureInfo.InvariantCulture) + ", " +
                                       userTransform.BasisY.Z.ToString(CultureInfo.InvariantCulture);
                sw.WriteLine(YVectorString);

                string ZVectorString = userTransform.BasisZ.X.ToString(CultureInfo.InvariantCulture) + ", " +
                                       userTransform.BasisZ.Y.ToString(CultureInfo.InvariantCulture) + ", " +
                                       userTransform.BasisZ.Z.ToString(CultureInfo.InvariantCulture);
                sw.WriteLine(ZVectorString);

                string OriginString = userTransform.Origin.X.ToString(CultureInfo.InvariantCulture) + ", " +
                                       userTransform.Origin.Y.ToString(CultureInfo.InvariantCulture) + ", " +
                                       userTransform.Origin.Z.ToString(CultureInfo.InvariantCulture);
                sw.WriteLine(OriginString);
            }
        }

        /// <summary>
        /// Replaces the type's shape with the twelve edges of the axis-aligned box between the
        /// outline's corners. UpdateBoundingBox depends on this order: edges 0 to 3 trace the
        /// bottom face from the minimum point, 4 to 7 are the verticals, and 8 to 11 trace the top
        /// face. Example: outline (0,0,0) to (2,3,4) gives edge 0 from (0,0,0) to (2,0,0) and edge
        /// 10 from (2,3,4) to (0,3,4).
        /// </summary>
        private void setShape(DirectShapeType directShapeType, Outline outline)
        {
            List<GeometryObject> bbGOs = new List<GeometryObject>();
            // create bounding box for outline (i.e., cubiod) at origin
            XYZ p0 = outline.MinimumPoint;
            XYZ p1 = outline.MaximumPoint;
            // A zero extent on any axis produces zero-length edges, which Line.CreateBound
            // rejects.
            XYZ fwd = p1 - p0;
            XYZ vX = new XYZ(fwd.X, 0, 0);
            XYZ vY = new XYZ(0, fwd.Y, 0);
            XYZ vZ = new XYZ(0, 0, fwd.Z);
            XYZ vXZ = new XYZ(fwd.X, 0, fwd.Z);
            XYZ vYZ = new XYZ(0, fwd.Y, fwd.Z);
            bbGOs.Add(Line.CreateBound(p0, p0 + vX));
            bbGOs.Add(Line.CreateBound(p0 + vX, p0 + vX + vY));
            bbGOs.Add(Line.CreateBound(p0 + vX + vY, p0 + vY));
            bbGOs.Add(Line.CreateBound(p0 + vY, p0));
            bbGOs.Add(Line.CreateBound(p0, p0 + vZ));
            bbGOs.Add(Line.CreateBound(p0 + vX, p0 + vXZ));
            bbGOs.Add(Line.CreateBound(p0 + vX + vY, p1));
            bbGOs.Add(Line.CreateBound(p0 + vY, p0 + vYZ));
            bbGOs.Add(Line.CreateBound(p0 + vZ, p0 + vXZ));
            bbGOs.Add(Line.CreateBound(p0 + vXZ, p1));
            bbGOs.Add(Line.CreateBound(p1, p0 + vYZ));
            bbGOs.Add(Line.CreateBound(p0 + vYZ, p0 + vZ));
            directShapeType.SetShape(bbGOs);
        }

        /// <summary>
        /// Stores the render graph's node visibility in the box's data and writes the data id back
        /// in a transaction only when it changed; a render graph with no matching box is ignored.
        /// </summary>
        internal void PersistNodeVisibility(Document document, IRenderGraph renderGraph)
        {
            DirectShape boundingBox = GetDocumentBoundingBox(document, renderGraph.FilePath);
            if (boundingBox != null)
            {
                string dataId = RenderGraphPersistor.Instance.PersistNodeVisibility(boundingBox, renderGraph);
                if (boundingBox.ApplicationDataId != dataId)
                {
                    // change in transaction
                    using (Transaction t = new Transaction(document, "PersistNodeVisibility"))
                    {
                        t.Start();
                        boundingBox.ApplicationDataId = dataId;
                        t.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the type's edges only when the outline's corners differ from the stored ones.
        /// It then re-adds the box's update triggers, whether or not the shape changed.
        /// </summary>
        internal void UpdateBoundingBox(Document document, DirectShape boundingBox, Outline outline)
        {
            if (!IsZenteVelBoundingBox(boundingBox))
            {
                return;
            }

            ElementId typeId = boundingBox.GetTypeId();
            // The shape lives on the DirectShapeType that CreateBoundingBox reuses for every box
            // of the same path, so rewriting it affects each instance of that type.
            DirectShapeType directShapeType = boundingBox.Document.GetElement(typeId) as DirectShapeType;
            if (directShapeType == null)
            {
                return;
            }

            // compare bounding box coordinates to determine if the geometry needs to be updated
            XYZ outMinimumPoint = outline.MinimumPoint; // Revit Outline MinimumPoint
            XYZ outMaximumPoint = outline.MaximumPoint; // Revit Outline MaximumPoint

            List<Line> linesList = new List<Line>();
            Options opts = new Options();
            foreach (GeometryObject geo in directShapeType.get_Geometry(opts))
            {
                if (geo == null) continue;
                // Each non-null geometry object is taken as a Line; only entries 0 and 10 are read
                // below.
                linesList.Add(geo as Line);
            }
            // For a bound line Origin is its start point, so edge 0 gives the minimum corner.
            XYZ dsMinimumPoint = linesList[0].Origin; // Revit Direct Shape MinimumPoint
            // Index 10 is the edge p1 -> p0+vYZ as built by setShape, so its origin is the
            // maximum point. This depends on the geometry being read back in the same order the
            // twelve lines were added.
            XYZ dsMaximumPoint = linesList[10].Origin; // Revit Direct Shape MaximumPoint

            //minimum point comparison
            bool bMinimunPoint = outMinimumPoint.X == dsMinimumPoint.X && outMinimumPoint.Y == dsMinimumPoint.Y && outMinimumPoint.Z == dsMinimumPoint.Z;
            //maximum point comparison
            bool bMaximunPoint = outMaximumPoint.X == dsMaximumPoint.X && outMaximumPoint.Y == dsMaximumPoint.Y && outMaximumPoint.Z == dsMaximumPoint.Z;

            // The comparison is exact, so a difference in a single coordinate causes a rewrite,
            // while equal corners skip the transaction.
            if (!bMinimunPoint || !bMaximunPoint)
            {
                // change in transaction
                using (Transaction t = new Transaction(document, "UpdateBoundingBox"))
                {
                    t.Start();
                    setShape(directShapeType, outline);
                    t.Commit();
                }
            }
            AddTriggers(document, boundingBox);
        }

        /// <summary>
        /// Registers four per-element triggers on this box, so Execute runs for its geometry
        /// changes, its deletion and edits to its name and type parameters.
        /// </summary>
        private void AddTriggers(Document document, DirectShape directShape)
        {
            // hosting directShape changes
            Parameter nameParam = directShape.get_Parameter(BuiltInParameter.ELEM_NAME_PARAM);
            Parameter typeNameParam = directShape.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);

            // Update trigger
            ICollection<ElementId> directShapeIds = new List<ElementId>();
            directShapeIds.Add(directShape.Id);

            // changes to hosting direct shape
            UpdaterRegistry.AddTrigger(GetUpdaterId(), document, directShapeIds,
                Element.GetChangeTypeGeometry());
            UpdaterRegistry.AddTrigger(GetUpdaterId(), document, directShapeIds,
              Element.GetChangeTypeElementDeletion());
            UpdaterRegistry.AddTrigger(GetUpdaterId(), document, directShapeIds,
                Element.GetChangeTypeParameter(nameParam));
            UpdaterRegistry.AddTrigger(GetUpdaterId(), document, directShapeIds,
                Element.GetChangeTypeParameter(typeNameParam));
        }

        /// <summary>
        /// Reuses the DirectShapeType already registered for the file path, or creates one named
        /// after the file with edges from outline. It then creates an instance at identity, stamps
        /// ApplicationId and the persisted model data on it, and sets its Mark parameter to the
        /// path.
        /// </summary>
        internal DirectShape CreateBoundingBox(Document document, CoordinationModel coordinationModel, Outline outline)
        {
            string filePath = coordinationModel.FilePath;
            DirectShapeLibrary directShapeLibrary = DirectShapeLibrary.GetDirectShapeLibrary(document);
            Category cat = document.Settings.Categories.get_Item(BOUNDING_BOX_CATEGORY);

            // For an unknown path the lookup gives an id with no element behind it, so GetElement
            // returns null and the type-creation branch runs.
            ElementId directShapeTypeId = directShapeLibrary.FindDefinitionType(filePath);
            DirectShape boundingBox = null;
            DirectShapeType directShapeType = document.GetElement(directShapeTypeId) as DirectShapeType;
            string name = RevitNameFilterUtil.GetRevitFriendlyName(Path.GetFileName(filePath));

            // change in transaction
            using (Transaction t = new Transaction(document, "CreateBoundingBox"))
            {
                t.Start();
                if (directShapeType == null)
                {
                    // create a "named" DirectShapeType for the directShapeType element
                    directShapeType = DirectShapeType.Create(document, filePath, cat.Id);
                    directShapeType.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);

                    // update name and dimensions
                    directShapeType.Name = name;
                    this.setShape(directShapeType, outline);

                    // register with direct shape library
                    // this tells Revit to look for an external definition
                    directShapeLibrary.AddDefinitionType(filePath, directShapeType.Id);
                }

                // create a DirectShapeType instance for the element
                boundingBox = DirectShape.CreateElementInstance(document, directShapeType.Id, cat.Id, filePath,
                    Transform.Identity);
                // Setting ApplicationId here is what makes IsZenteVelBoundingBox accept this
                // element, including inside Execute.
                boundingBox.Name = name;
                boundingBox.ApplicationId = APPLICATION_ID;
                string dataId = CoordinationModelPersistor.Instance.PersistCoordinationModel(boundingBox, coordinationModel);
                boundingBox.ApplicationDataId = dataId;
                Parameter mark = boundingBox.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (mark != null)
                {
                    mark.Set(filePath);
                }

                // we don't want to restrict the ability to bulk copy, but we do need to 
                // track all copy/adds made directly by the user and fail
                m_ElementIdsMarkedForAddition.Add(boundingBox.Id);
                // The id is recorded before Commit because Execute runs as part of the commit and
                // would otherwise reject this new box as a copy.
                t.Commit();
            }
            // Triggers are added after the commit, so the box's own creation reaches Execute only
            // through the category trigger from the constructor.
            AddTriggers(document, boundingBox);
            return boundingBox;
        }

        /// <summary>
        /// Marks the id before deleting, so Execute's deletion pass consumes the mark instead of
        /// posting the delete failure. The type element is deleted in the same transaction as the
        /// instance.
        /// </summary>
        internal void RemoveBoundingBox(Document document, DirectShape boundingBox)
        {
            m_ElementIdsMarkedForDelete.Add(boundingBox.Id);
            ElementId id = boundingBox.Id;
            ElementId typeId = boundingBox.GetTypeId();

            using (Transaction transaction = new Transaction(document, "RemoveBoundingBox"))
            {
                transaction.Start();
                document.Delete(id);
                document.Delete(typeId);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs inside the transaction that caused the change. Unmarked deletions and unmarked
        /// managed-box additions get Error failures, and an unmarked addition is also deleted
        /// again. Name and type edits post failures, and geometry edits raise TransformChanged with
        /// the box's current transform.
        /// </summary>
        public void Execute(UpdaterData data)
        {
            Document document = data.GetDocument();
            try
            {
                foreach (ElementId id in data.GetDeletedElementIds())
                {
                    // if we didn't mark the element for delete, fail it (user initiated)
                    // after notification the element will be re-inserted into the document
                    if (!m_ElementIdsMarkedForDelete.Remove(id))
                    {
                        // inform the user that the element cannot be manually deleted
                        FailureMessage failure = new FailureMessage(m_DeleteFailurerId);
                        failure.SetFailingElement(id);
                        document.PostFailure(failure);
                    }
                }

                // Additions arrive through the category-wide trigger, so each one is filtered down
                // to managed boxes before the tracking set is checked.
                foreach (ElementId id in data.GetAddedElementIds())
                {
                    DirectShape directShape = document.GetElement(id) as DirectShape;
                    if (IsZenteVelBoundingBox(directShape))
                    {
                        // double-check the added element for initiation by the plugin
                        // this catches undo/redo sceanrios where the addition does 
                        // not match a deletion
                        if (!m_ElementIdsMarkedForAddition.Remove(id))
                        {
                            FailureMessage failure = new FailureMessage(m_CopyFailurerId);
                            failure.SetFailingElement(id);
                            document.PostFailure(failure);
                            // Deleting the copy in the same transaction leaves the document with
                            // only the box the plugin created.
                            document.Delete(id);
                        }
                    }
                }

                foreach (ElementId id in data.GetModifiedElementIds())
                {
                    DirectShape directShape = document.GetElement(id) as DirectShape;
                    if (IsZenteVelBoundingBox(directShape))
                    {
                        Parameter nameParam = directShape.get_Parameter(BuiltInParameter.ELEM_NAME_PARAM);
                        // The name, type and geometry checks are independent, so one modification
                        // can post several failures and also raise TransformChanged.
                        if (data.IsChangeTriggered(id,
                            Element.GetChangeTypeParameter(nameParam)))
                        {
                            // simply pop a warning
                            FailureMessage failure = new FailureMessage(m_NameChangedFailurerId);
                            failure.SetFailingElement(id);
                            document.PostFailure(failure);
                        }

                        Parameter typeParam = directShape.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
                        if (data.IsChangeTriggered(id,
                            Element.GetChangeTypeParameter(typeParam)))
                        {
                            // simply pop a warning
                            FailureMessage failure = new FailureMessage(m_TypeChangedFailurerId);
                            failure.SetFailingElement(id);
                            document.PostFailure(failure);
                        }

                        // apply transform to render area if the user moved the bounding box
                        if(data.IsChangeTriggered(id, Element.GetChangeTypeGeometry()))
                        {
                            // The transform is read after the change, so it is the box's new
                            // placement.
                            Transform userTransform = GetUserTransform(directShape);
                            OnTransformChanged(new TransformChangedEventArgs(document, directShape, userTransform));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public string GetAdditionalInformation()
        {
            return "ZenteVel BoundingBoxManager: manages bounding boxes associated with ZenteVel Coordination Models";
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Views;
        }

        /// <summary>
        /// Returns the id built in the constructor; every AddTrigger call in this class passes it.
        /// </summary>
        public UpdaterId GetUpdaterId()
        {
            return m_UpdaterId;
        }

        public string GetUpdaterName()
        {
            return "ZenteVel.BoundingBoxManager";
        }

        /// <summary>
        /// Handles only undo and redo. Any deletion raises the collection event. Otherwise the
        /// first added managed box raises it and returns. Failing that, each modified managed box
        /// raises a transform event and then a visibility event.
        /// </summary>
        private void OnDocumentChanged(System.Object sender, DocumentChangedEventArgs e)
        {
            Document doc = e.GetDocument();
            if (e.Operation == UndoOperation.TransactionUndone || e.Operation == UndoOperation.TransactionRedone)
            {
                // Any deleted element counts, not only boxes, because deleted elements can no
                // longer be fetched to check them.
                if (e.GetDeletedElementIds().Count > 0)
                {
                    Dictionary<string, DirectShape> boundingBoxes = GetAllDocumentBoundingBoxes(doc);
                    OnBoundingBoxCollectionChanged(new BoundingBoxCollectionChangedEventArgs(doc, boundingBoxes));
                }
                else
                {
                    foreach (ElementId id in e.GetAddedElementIds())
                    {
                        DirectShape directShape = doc.GetElement(id) as DirectShape;
                        if (IsZenteVelBoundingBox(directShape))
                        {
                            Dictionary<string, DirectShape> boundingBoxes = GetAllDocumentBoundingBoxes(doc);
                            OnBoundingBoxCollectionChanged(new BoundingBoxCollectionChangedEventArgs(doc, boundingBoxes));
                            return;
                        }
                    }
                    foreach (ElementId id in e.GetModifiedElementIds())
                    {
                        DirectShape directShape = doc.GetElement(id) as DirectShape;
                        if (IsZenteVelBoundingBox(directShape))
                        {
                            Transform userTransform = GetUserTransform(directShape);
                            OnTransformChanged(new TransformChangedEventArgs(doc, directShape, userTransform));
                            OnVisibilityChanged(new VisibilityChangedEventArgs(doc, directShape));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the DocumentChanged handler attached in the constructor, so later document
        /// changes no longer call into this manager.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            return Result.Succeeded;
        }
    }
}
