/*
 * Render graph node that carries a spatial element and a composition value. Both are created once
 * with the node and exposed without setters, so callers change them in place and the references
 * stay fixed for the node's lifetime.
 */
using System;

namespace ZenteVel.RevitPlugin.Prf
{
    class PrfHierarchyElementNode:PrfRenderGraphNode
    {
        private PrfSpatialElement m_SpatialElement = new PrfSpatialElement();
        private PrfComposition m_Composition = new PrfComposition();


        #region Constructors
        internal PrfHierarchyElementNode(RenderGraphNode parent, String id, RevitPluginSerialisation revitPluginSerialisation) : base(parent, id, revitPluginSerialisation)
        {
        }
        #endregion

        #region PUBLIC PROPERTIES

        public PrfSpatialElement SpatialElement 
        {
            get
            {
                return m_SpatialElement;
            }
        }

        public PrfComposition Composition
        {
            get
            {
                return m_Composition;
            }
        }
        #endregion
    }
}
