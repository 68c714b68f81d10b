/*
 * An index provider owned by one vertex buffer block and sized to its vertex count; Dispose really
 * frees its index buffer.
 */
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin
{
  internal class SingleIndexBufferProvider : IndexBufferProvider
  {
    internal SingleIndexBufferProvider( long nNumIndices )
      :base( nNumIndices )
    { }

    public override void Dispose()
    {
      base.Dispose();
    }
  }
}
