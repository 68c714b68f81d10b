/*
 * Saves and restores which render graph nodes are visible by walking the graph from SceneRoot and
 * passing a list of node id strings through DirectShapeDataPersistor. Saving records a visible
 * node and skips its descendants; restoring treats every node under a listed id as visible. The
 * save path returns the new ApplicationDataId string instead of storing it, and the restore path
 * changes the graph's nodes in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZenteVel.RevitPlugin.Prf;

namespace ZenteVel.RevitPlugin
{
    class RenderGraphPersistor
    {
        #region Singleton.
        private static readonly Lazy<RenderGraphPersistor> lazy =
            new Lazy<RenderGraphPersistor>(() => new RenderGraphPersistor());

        public static RenderGraphPersistor Instance
        {
            get { return lazy.Value; }
        }
        #endregion

        private RenderGraphPersistor() { }

        /// <summary>
        /// Serialize the visibility of the render graph nodes into the ApplicationDataId of the DirectShape.
        /// </summary>
        /// <param name="boundingBox">The Zentevel bounding box.</param>
        /// <returns>The serialized application data.</returns>
        internal String PersistNodeVisibility(DirectShape boundingBox, IRenderGraph renderGraph)
        {
            List<String> visibleNodeIds = new List<String>();
            extractVisibleRenderGraphNodes(renderGraph.SceneRoot, visibleNodeIds);

            return DirectShapeDataPersistor.Instance.PersistNodeVisibility(boundingBox, visibleNodeIds);
        }

        /// <summary>
        /// Deserialize the visibility of the render graph nodes from the ApplicationDataId of the DirectShape.
        /// </summary>
        /// <param name="boundingBox">The Zentevel bounding box.</param>
        internal void RestoreNodeVisibility(DirectShape boundingBox, IRenderGraph renderGraph)
        {
            IList<String> visibleNodeList = DirectShapeDataPersistor.Instance.RestoreNodeVisibility(boundingBox);
            // The set makes each lookup during the walk constant time, and duplicate ids collapse.
            HashSet<String> visibleNodes = new HashSet<String>();
            foreach (String id in visibleNodeList)
            {
                visibleNodes.Add(id);
            }

            setVisibleRenderGraphNodes(renderGraph.SceneRoot, visibleNodes, false);
        }

        private void extractVisibleRenderGraphNodes(RenderGraphNode renderGraphNode, IList<String> visibleNodeIds)
        {
            // Only a value of true is recorded. A null or false value descends into the children,
            // so visible nodes below a hidden or mixed parent are still found.
            if ((renderGraphNode.IsVisible != null) && (renderGraphNode.IsVisible == true))
            {
                visibleNodeIds.Add(renderGraphNode.Id.ToString());
            }
            else
            {
                foreach (RenderGraphNode child in renderGraphNode.Children)
                {
                    extractVisibleRenderGraphNodes(child, visibleNodeIds);
                }
            }
        }

        private void setVisibleRenderGraphNodes(RenderGraphNode renderGraphNode, HashSet<String> visibleNodeIds, bool visible)
        {
            String idAsString = renderGraphNode.Id.ToString();
            // Visibility is inherited downward. An id matches only if its ToString form equals the
            // saved form.
            visible = visible || visibleNodeIds.Contains(idAsString);

            // Only building element nodes are assigned; other nodes keep their current flag and
            // only pass visibility down to their children.
            if (renderGraphNode is PrfBuildingElementNode)
            {
                renderGraphNode.IsVisible = visible;
            }

            foreach (RenderGraphNode child in renderGraphNode.Children)
            {
                setVisibleRenderGraphNodes(child, visibleNodeIds, visible);
            }
        }
    }

}
