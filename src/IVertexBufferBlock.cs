using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using PrfRenderGraph = ZenteVel.RevitPlugin.Prf.PrfRenderGraph;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Large mesh is composed of multiple VertexBufferBlock's, e.g. for 300k-vertex mesh, we need
    /// 5 blocks (each can hold up to 65535 vertices). Each block maps to a Direct3D vertex/index 
    /// buffer pair.
    /// </summary>

    internal interface IVertexBufferBlock : IDisposable
    {
        /// <summary>
        /// Identifies the vertex layout in the block, position only or position with normals.
        /// </summary>
        VertexFormatBits VertexFormatBits
        {
            get;
        }

        Outline Outline
        {
            get;
        }
        /// <summary>
        /// Draws the block's entire contents with the given effect.
        /// </summary>
        void FlushBuffers(EffectInstance effect);

        /// <summary>
        /// Draws only primitiveCount primitives starting at start, for drawing part of a block.
        /// </summary>
        void FlushBuffers(EffectInstance effect, int start, int primitiveCount);
    }
}
