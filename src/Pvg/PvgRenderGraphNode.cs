using System;
using System.Collections.Generic;

namespace ZenteVel.RevitPlugin.Pvg
{
    /// <summary>
    /// A node of a PVG scene. Every node draws its geometry ranges from the graph's shared blocks.
    /// </summary>
    internal class PvgRenderGraphNode : RenderGraphNode
    {
        internal PvgRenderGraphNode(RenderGraphNode parent, List<IVertexBufferBlock> vertexBufferBlocks)
            : base(parent, Guid.NewGuid())
        {
            VertexBufferBlocks = vertexBufferBlocks;
        }

        /// <summary>
        /// The root raises the change itself, where the graph listens, as PrfRenderGraphRootNode does.
        /// </summary>
        protected override void PropergateNodeVisibilityChange(NodeVisibilityChangedEventArgs args)
        {
            if (Parent == null)
                OnNodeVisibilityChanged(args);
            else
                base.PropergateNodeVisibilityChange(args);
        }
    }
}
