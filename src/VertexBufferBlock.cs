/*
 * Owns one Revit vertex buffer of a fixed vertex count and format, plus the index buffer provider
 * used to draw it as a triangle list. A block is filled either through a subclass's OpenBuffer
 * followed by CloseBuffer, or through WriteRawVertices. FinalizeBuffer then makes sure an index
 * provider exists before FlushBuffers draws all or part of the block. Dispose releases the vertex
 * buffer and tells the provider to dispose, which the shared provider ignores.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin
{
  internal class VertexBufferBlock : IVertexBufferBlock, IDisposable
  {
    /// <summary>
    /// 65535 is the largest 16-bit unsigned index value and a multiple of 3, so a full block holds
    /// whole triangles; RenderGraphNode uses it to map vertex offsets to blocks.
    /// </summary>
    public const long SPLIT_SIZE = 65535;
    public const PrimitiveType PRIMITIVE_TYPE = PrimitiveType.TriangleList;

    public VertexBufferBlock(long numVertices, Outline outline, IndexBufferProvider indexBufferProvider, VertexFormatBits vertexFormatBits)
    {
      m_NumVertices = numVertices;
      m_Outline = outline;
      m_VertexFormatBits = vertexFormatBits;
      m_VertexFormat = new VertexFormat(vertexFormatBits);
      // GetVertexSize gives one vertex's size in floats, so the buffer is sized in floats for
      // numVertices vertices; it is created here but not yet mapped.
      int vertexBufferSizeBytes = (int)(VertexBufferBlock.GetVertexSize(vertexFormatBits) * m_NumVertices);
      m_VertexBuffer = new VertexBuffer(vertexBufferSizeBytes);
      
      m_IndexBufferProvider = indexBufferProvider;
    }

    public static int GetVertexSize(VertexFormatBits format)
    {
      switch (format)
      {
        case VertexFormatBits.Position:
          return VertexPosition.GetSizeInFloats();
        case VertexFormatBits.PositionColored:
          return VertexPositionColored.GetSizeInFloats();
        case VertexFormatBits.PositionNormal:
          return VertexPositionNormal.GetSizeInFloats();
        case VertexFormatBits.PositionNormalColored:
          return VertexPositionNormalColored.GetSizeInFloats();
      }
      // Formats without a case fall back to the position-only size.
      return VertexPosition.GetSizeInFloats();
    }

    public static int GetPrimitiveSize(PrimitiveType primitive)
    {
      switch (primitive)
      {
        case PrimitiveType.LineList:
          return IndexLine.GetSizeInShortInts();
        case PrimitiveType.PointList:
          return IndexPoint.GetSizeInShortInts();
        case PrimitiveType.TriangleList:
          return IndexTriangle.GetSizeInShortInts();
      }
      // Other primitive types fall back to the triangle size.
      return IndexTriangle.GetSizeInShortInts();
    }

    internal void WriteRawVertices(byte[] rawVertices)
    { 
      int size = (int)(VertexBufferBlock.GetVertexSize(m_VertexFormatBits) * m_NumVertices);
      // Maps the whole buffer, copies every byte of rawVertices into the mapped memory, then
      // unmaps; rawVertices must already follow the block's vertex format layout.
      m_VertexBuffer.Map(size);
      IntPtr buffer = m_VertexBuffer.GetMappedHandle();
      Marshal.Copy(rawVertices, 0, buffer, rawVertices.Length);
      m_VertexBuffer.Unmap();
    }

    internal void CloseBuffer()
    {
      // Ends a write begun by a subclass's OpenBuffer, which left the buffer mapped.
      m_VertexBuffer.Unmap();
    }

    internal void FinalizeBuffer()
    {
      // Only blocks created without a provider get their own one, sized to the block's vertex
      // count, so that each three consecutive vertices form one triangle.
      if (m_IndexBufferProvider == null)
      {
        m_IndexBufferProvider = new SingleIndexBufferProvider(m_NumVertices);
      }
    }

    #region IVertexBufferBlock members

    public VertexFormatBits VertexFormatBits
    {
      get { return m_VertexFormatBits; }
    }

    public Outline Outline
    {
      get { return m_Outline; }
    }

    public void FlushBuffers(EffectInstance effect)
    {

      // Draws every triangle the index provider describes, starting at 0; the provider is
      // dereferenced, so FinalizeBuffer or a provider given to the constructor must come first.
      DrawContext.FlushBuffer(
          m_VertexBuffer,
          (int)m_NumVertices,
          m_IndexBufferProvider.IndexBuffer,
          (int)m_IndexBufferProvider.NumIndices,
          m_VertexFormat,
          effect,
          PrimitiveType.TriangleList,

          0,
          (int)m_IndexBufferProvider.NumPrimitive);


    }

    public void FlushBuffers(EffectInstance effect, int start, int primitiveCount)
    {

      // Draws primitiveCount triangles from start, as RenderGraphNode.RenderScene does for the
      // part of a geometry run that falls in this block.
      DrawContext.FlushBuffer(
          m_VertexBuffer,
          (int)m_NumVertices,
          m_IndexBufferProvider.IndexBuffer,
          (int)m_IndexBufferProvider.NumIndices,
          m_VertexFormat,
          effect,
          PrimitiveType.TriangleList,
          start,
          primitiveCount);


    }

    public void Dispose()
    {
      if (m_VertexBuffer != null)
      {
        m_VertexBuffer.Dispose();
      }
      if (m_IndexBufferProvider != null)
      {
        // For the shared provider this call does nothing, so the shared index buffer outlives the
        // block.
        m_IndexBufferProvider.Dispose();
      }
    }
    #endregion
    protected VertexFormatBits m_VertexFormatBits;
    protected VertexFormat m_VertexFormat;
    protected VertexBuffer m_VertexBuffer = null;
    protected IndexBufferProvider m_IndexBufferProvider = null;
    protected long m_NumVertices = 0;
    private Outline m_Outline;
  }
}
