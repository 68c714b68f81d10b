/*
 * Supplies a triangle-list index buffer whose triangles index vertices in order, 0-1-2, 3-4-5 and
 * so on. It builds the buffer on first access and releases it on Dispose. Subclasses choose the
 * size and whether Dispose really frees it.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin
{
  internal class IndexBufferProvider : IDisposable
  {
    private IndexBuffer m_IndexBuffer = null;
    private long m_NumIndices = 0;
    private long m_NumPrimitives = 0;

    internal IndexBufferProvider(long nNumIndices)
    {
      m_NumIndices = nNumIndices;
      // Integer division drops leftover indices, so 10 indices give 3 triangles.
      m_NumPrimitives = nNumIndices / 3;
    }

    public IndexBuffer IndexBuffer
    {
      get
      {
        // Built once and reused; after Dispose the field is null again, so the next access builds
        // a fresh buffer.
        if (m_IndexBuffer == null)
        {
          m_IndexBuffer = buildIndexBuffer();
        }
        return m_IndexBuffer;
      }
    }

    public long NumIndices => m_NumIndices;
    public long NumPrimitive => m_NumPrimitives; 

    public virtual void Dispose()
    {
      if (m_IndexBuffer != null)
      {
        m_IndexBuffer.Dispose();
        m_IndexBuffer = null;
      }
    }

    protected IndexBuffer buildIndexBuffer()
    {
      // Revit only supports 16 bit indexes so the index size is
      // a ushort size
      System.Int32 primitiveSize = VertexBufferBlock.GetPrimitiveSize(PrimitiveType.TriangleList);
      // The size is the triangle count times one triangle's index size, as GetPrimitiveSize
      // reports it in short ints.
      int indexBufferSizeBytes = (int)(primitiveSize * NumPrimitive);
      IndexBuffer indexBuffer = new IndexBuffer(indexBufferSizeBytes);
      // The buffer stays mapped while the triangle stream fills it and is unmapped at the end,
      // before anything draws from it.
      indexBuffer.Map(indexBufferSizeBytes);

      IndexStreamTriangle indexStreamTriangle = indexBuffer.GetIndexStreamTriangle();
      for (long iPrimitive = 0; iPrimitive < NumPrimitive; iPrimitive++)
      {
        // Triangle i uses vertices 3i, 3i+1 and 3i+2, so triangle 2 uses 6, 7 and 8; vertices must
        // be laid out as consecutive triangles.
        long v1 = iPrimitive * 3;
        long v2 = iPrimitive * 3 + 1;
        long v3 = iPrimitive * 3 + 2;
        IndexTriangle indexTriangle = new IndexTriangle((int)v1, (int)v2, (int)v3);
        indexStreamTriangle.AddTriangle(indexTriangle);
      }
      indexBuffer.Unmap();
      return indexBuffer;
    }
  }
}
