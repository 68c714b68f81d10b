/*
 * A vertex buffer block for position-only vertices. OpenBuffer maps the whole buffer and returns a
 * position stream to write into, after which the base class's CloseBuffer unmaps it before
 * drawing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin
{
  internal class VertexBufferBlockPosition : VertexBufferBlock
  {
    public VertexBufferBlockPosition(long numVertices, Outline outline, IndexBufferProvider indexBufferProvider)
        : base(numVertices, outline, indexBufferProvider, VertexFormatBits.Position)
    {
    }
    internal VertexStreamPosition OpenBuffer()
    {
      int size = (int)(VertexBufferBlock.GetVertexSize(m_VertexFormatBits) * m_NumVertices);
      m_VertexBuffer.Map(size);
      return m_VertexBuffer.GetVertexStreamPosition();
    }
  }
}
