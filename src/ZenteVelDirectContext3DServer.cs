using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using System;
using System.Collections.Generic;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Direct Context 3D server. It renders Direct Context 3D for each view.
    /// </summary>
    /// 
    class ZenteVelDirectContext3DServer : IDirectContext3DServer
    {
        #region Data

        /// <summary>
        /// Reference to Direct Context 3D display.
        /// </summary>
        private IRenderGraph? m_renderGraph;

        /// <summary>
        /// Reference to Document Properties
        /// </summary>
        private Dictionary<Document, DocumentProperties>? m_DocumentProperties = null;

        /// <summary>
        /// We use a serviceId and a serverId.
        /// The serviceId identifies the type of service we are interecting with.
        /// In this case it is DirectContext3DService.
        /// The serverId identifies a specific implementation. 
        /// </summary>
        private Guid m_ServerId;

        /// <summary>
        /// Name of this DirectContext3DServer.
        /// </summary>
        private const string m_Name = @"ZenteVel Drawing Server";

        /// <summary>
        /// Description of this DirectContext3DServer.
        /// </summary>
        private const string m_Description = @"ZenteVel Mesh Model Renderer";

        /// <summary>
        /// Vendor Id of this DirectContext3DServer.
        /// </summary>
        private const string m_VendorId = "ZenteVel Ltd.";
        #endregion

        #region Class Implementation
        /// <summary>
        /// Feet per metre, since the host's internal length unit is the foot. 1 m is about 3.2808
        /// ft.
        /// </summary>
        public const double METRES_TO_FEET = 3.2808398950131235;

        /// <summary>
        /// Constructor
        /// </summary>
        public ZenteVelDirectContext3DServer(IRenderGraph renderGraph)
        {
            //we create an unique id.
            m_ServerId = Guid.NewGuid();
            
            m_renderGraph = renderGraph;
            m_DocumentProperties = new Dictionary<Document, DocumentProperties>();
        }

        public IRenderGraph RenderGraph => m_renderGraph;

        public void ClearAllDocumentProperties()
        {
            // After this, CanExecute returns false for every view until documents are registered
            // again.
            m_DocumentProperties.Clear();
        }

        public void AddDocumentProperties(Document document, DocumentProperties documentProperties)
        {
            // Registering a document again replaces its previous properties.
            m_DocumentProperties[document] = documentProperties;
        } 
            
        #endregion


        #region IDirectContext3DServer Implementation

        /// <summary>
        /// Return a description of this Direct Context 3D server.
        /// </summary>
        /// <returns>Decription</returns>
        public string GetDescription()
        {
            return m_Description;
        }

        /// <summary>
        /// Return the name of this Direct Context 3D server.
        /// </summary>
        /// <returns>Name</returns>
        public string GetName()
        {
            return m_Name;
        }

        /// <summary>
        /// Overrides IExternalServer.GetServerId and returns a unique id for this server.
        /// </summary>
        /// <returns>The id for this server.</returns>
        public Guid GetServerId()
        {
            return m_ServerId;
        }

        /// <summary>
        /// Overrides IExternalServer.GetServiceId and returns the service id associated
        /// with this server.
        /// </summary>
        /// <returns>The id for this service.</returns>
        public ExternalServiceId GetServiceId()
        {
            return ExternalServices.BuiltInExternalServices.DirectContext3DService;
        }

        /// <summary>
        /// Return the vendor id.
        /// </summary>
        /// <returns>The vendor id</returns>
        public string GetVendorId()
        {
            return m_VendorId;
        }

        /// <summary>
        /// Return whether the server can be used in the current document view.
        /// </summary>
        /// <param name="view">The view</param>
        /// <returns>True if the server can run, false otherwise.</returns>
        public bool CanExecute(View dBView)
        {
            Document document = dBView.Document;
            // The server draws only in documents that have been registered through
            // AddDocumentProperties.
            return m_DocumentProperties.ContainsKey(document);
        }

        internal Transform GetFullTransform(Document document)
        {
            DocumentProperties documentProperties = null;
            m_DocumentProperties.TryGetValue(document, out documentProperties);

            var transform = GetTransform(document, documentProperties);
            if (documentProperties != null)
            {
                // The user transform is applied after the placement transform, so it acts in the
                // placed frame rather than in raw model coordinates.
                transform = documentProperties.UserTransform * transform;
            }
            return transform;
        }

        private Transform GetTransform(Document document)
        {
            DocumentProperties documentProperties = null;
            m_DocumentProperties.TryGetValue(document, out documentProperties);

            return GetTransform(document, documentProperties);
        }

        private Transform GetTransform(Document document, DocumentProperties documentProperties)
        {
            var sceneOffset = m_renderGraph.SceneOffset;
            // A missing scene offset is treated as zero, so the model stays where placement puts
            // it.
            if (sceneOffset == null) 
                sceneOffset = new XYZ(0.0, 0.0, 0.0);

            Transform rotation, translation;

            // Documents without registered properties fall back to this positioning.
            PositioningEnum positioning = PositioningEnum.OriginToInternalOrigin;

            if (documentProperties != null)
            {
                positioning = documentProperties.Positioning;
            }

            if (positioning == PositioningEnum.BySharedCoordinates)
            {
                // Shared coordinates take the rotation and offset of the document's active project
                // location.
                rotation = document.ActiveProjectLocation.GetTransform();
                translation = Transform.CreateTranslation(sceneOffset);
            }
            // Without bounds (no registered properties, or no shared-coordinates model loaded in
            // the set) there is no box to centre on, so the model falls through to its scene
            // offset alone.
            else if (positioning == PositioningEnum.OriginToInternalOrigin && documentProperties?.LowerBound != null)
            {
                rotation = Transform.Identity;
                // Half the extent, taken as a vector. Subtracting LowerBound and this half moves
                // the box midpoint onto the origin before the scene offset is added. For example,
                // Lower (0,0,0) and Upper (10,4,2) give a half extent of (5,2,1), so the
                // translation is the offset minus (5,2,1).
                XYZ center = (documentProperties.UpperBound - documentProperties.LowerBound)/2.0; // Regard as vectors
                translation = Transform.CreateTranslation( sceneOffset - documentProperties.LowerBound - center);
            }
            else // PositioningEnum.ByInternalOrigin
            {
                rotation = Transform.Identity;
                translation = Transform.CreateTranslation(sceneOffset);
            }

            // Multiply applies the right-hand transform first, so points are translated and then
            // rotated by the project location.
            return rotation.Multiply(translation);
        }

        /// <summary>
        /// Overrides DirectContext3D.GetBoundingBox.
        /// </summary>
        /// <param name="view">The current view.</param>
        /// <returns>The bounding box of the primitive.</returns>
        public Outline GetBoundingBox(View dBView)
        {
            // Uses the same full transform as RenderScene, so view fitting matches what is drawn.
            Transform transform = GetFullTransform(dBView.Document);

            Outline outline = m_renderGraph.Outline;

            XYZ minimumPoint = outline.MinimumPoint;
            XYZ maximumPoint = outline.MaximumPoint;

            return transformOutline(transform, minimumPoint, maximumPoint);
        }

        /// <summary>
        /// Overrides DirectContext3D.GetInitialBoundingBox.
        /// </summary>
        /// <param name="document">The document rendered in the currently active view.</param>
        /// <returns>The bounding box of the primitive.</returns>
        public Outline GetInitialBoundingBox(Document document)
        {
            // The initial bounding box uses only the placement transform and leaves out the
            // per-document user transform.
            Transform transform = GetTransform(document);

            Outline outline = m_renderGraph.Outline;

            XYZ minimumPoint = outline.MinimumPoint;
            XYZ maximumPoint = outline.MaximumPoint;

            return transformOutline(transform, minimumPoint, maximumPoint);
        }

        /// <summary>
        /// Bounds all eight transformed corners, because a rotated project location can swap or
        /// widen the extent that the two transformed corners alone would give.
        /// </summary>
        private static Outline transformOutline(Transform transform, XYZ minimumPoint, XYZ maximumPoint)
        {
            Outline outline = new Outline(transform.OfPoint(minimumPoint), transform.OfPoint(minimumPoint));
            foreach (double x in new[] { minimumPoint.X, maximumPoint.X })
                foreach (double y in new[] { minimumPoint.Y, maximumPoint.Y })
                    foreach (double z in new[] { minimumPoint.Z, maximumPoint.Z })
                        outline.AddPoint(transform.OfPoint(new XYZ(x, y, z)));
            return outline;
        }

        /// <summary>
        /// Overrides DirectContext3D.RenderScene.
        /// </summary>
        /// <param name="view">The current view.</param>
        /// <param name="displayStyle">The display style.</param>
        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            Transform transform = GetFullTransform(view.Document);

            // The world transform must be set before the render graph draws, so its geometry is
            // placed for this view's document.
            DrawContext.SetWorldTransform(transform);
            m_renderGraph.RenderScene(view, displayStyle);
        }

        /// <summary>
        /// Return true if this Direct Context 3D server can be used in the transparent pass, return false otherwise.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <returns>True to be used in the transparent pass, false for standard render pass.</returns>
        public bool UseInTransparentPass(View dBView)
        {
            // Always drawn in the standard opaque pass.
            return false;
        }

        /// <summary>
        /// Return an application Id.
        /// </summary>
        /// <returns>The application Id.</returns>
        public string GetApplicationId()
        {
            return "";
        }

        /// <summary>
        /// Return a source Id.
        /// </summary>
        /// <returns>The source Id.</returns>
        public string GetSourceId()
        {
            return "";
        }

        /// <summary>
        /// Indicate if the draw context in the RenderScene call will allow the definition of DirectContext3D handles.
        /// </summary>
        /// <returns>True if handles can be defined, false otherwise.</returns>
        public bool UsesHandles()
        {
            // No DirectContext3D handles are defined during RenderScene.
            return false;
        }
        #endregion

        #region Housekeeping

        internal void SetUserTransform(Document document, Transform userTransform)
        {
            DocumentProperties dp = null;
            m_DocumentProperties.TryGetValue(document, out dp);
            // A user transform for an unregistered document is ignored.
            if (dp == null)
                return;
            dp.UserTransform = userTransform;
        }

        #endregion
    }
}
