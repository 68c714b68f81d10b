/*
 * A scene node, keyed by a Guid, that gets its vertex and object counts and its surfaces from a
 * shared RevitPluginSerialisation. Geometry loads lazily the first time the node renders while
 * visible and has vertices. Disposal goes depth-first through the children, then frees this node's
 * vertex buffer blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;

namespace ZenteVel.RevitPlugin.Prf
{
    internal class PrfRenderGraphNode : RenderGraphNode, IDisposable
    {
        RevitPluginSerialisation m_RevitPluginSerialisation;
        /// <summary>
        /// This stays false after a failed or unsuccessful load, so loading is tried again on the
        /// next render.
        /// </summary>
        bool m_GeometryLoaded;
        /// <summary>
        /// The id must parse as a Guid, or the constructor throws FormatException.
        /// </summary>
        internal PrfRenderGraphNode(RenderGraphNode parent, string id, RevitPluginSerialisation revitPluginSerialisation)
            : base(parent, new Guid(id))
        {
            m_RevitPluginSerialisation = revitPluginSerialisation;
        }

        // Access
        internal override ulong VertexCount
        {
            get { return m_RevitPluginSerialisation.getVertexCount(this); }
        }

        internal ulong? ObjectCount
        {
            get { return m_RevitPluginSerialisation.getObjectCount(this); }
        }


        public override void RenderScene(View view, DisplayStyle displayStyle)
        {
            bool? visible = IsVisible;
            // A null IsVisible counts as hidden. A node with zero vertices never tries to load.
            if(visible != null && (bool)visible && m_GeometryLoaded == false && m_RevitPluginSerialisation.getVertexCount(this) > 0)
            {
                try
                {
                    // IO errors and any other exceptions are swallowed, so rendering goes on
                    // without this node's geometry.
                    m_GeometryLoaded = m_RevitPluginSerialisation.loadGeometry(this);
                }
                catch(IOException)
                {
                }
                catch(Exception)
                {
                }
            }

            // The base render runs whether or not loading succeeded.
            base.RenderScene(view, displayStyle);
        }


        internal override IList<RevitSurface> GetRevitSurfaces(RevitMaterial material, Transform transform)
        {
            return m_RevitPluginSerialisation.getRevitSurfaces(this, material, transform);

        }

        public void Dispose()
        {
            // Dispose children
            foreach (RenderGraphNode child in this.Children)
            {
                ((IDisposable)child).Dispose();

            }

            // Blocks may be absent if geometry never loaded.
            if (this.VertexBufferBlocks != null)
            {
                foreach (IVertexBufferBlock block in this.VertexBufferBlocks)
                {
                    block.Dispose();
                }
            }

        }


    }
 
}
