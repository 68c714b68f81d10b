/*
 * A vertex buffer block whose vertices carry a position and a normal. OpenBuffer maps the whole
 * buffer and returns a matching stream, and the caller calls CloseBuffer once all vertices are
 * written.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin
{
  internal class VertexBufferBlockPositionNormal : VertexBufferBlock
  {
    public VertexBufferBlockPositionNormal(long numVertices, Outline outline, IndexBufferProvider indexBufferProvider)
        : base(numVertices, outline, indexBufferProvider, VertexFormatBits.PositionNormal)
    {
    }
    internal VertexStreamPositionNormal OpenBuffer()
    {
      int size = (int)(VertexBufferBlock.GetVertexSize(m_VertexFormatBits) * m_NumVertices);
      m_VertexBuffer.Map(size);
      return m_VertexBuffer.GetVertexStreamPositionNormal();
    }
  }
}
