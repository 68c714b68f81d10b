/*
 * A single process-wide index provider sized for SPLIT_SIZE vertices, which is 21845 triangles,
 * that several vertex buffer blocks can share.
 */
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin
{
  internal class SharedIndexBufferProvider : IndexBufferProvider
  {
    private static SharedIndexBufferProvider s_SharedIndexBuffer = new SharedIndexBufferProvider();

    internal static SharedIndexBufferProvider Instance => s_SharedIndexBuffer;

    private SharedIndexBufferProvider()
      : base(VertexBufferBlock.SPLIT_SIZE)
    { }

    /// <summary>
    /// Does nothing, so a block that disposes its provider leaves the shared index buffer intact
    /// for other blocks.
    /// </summary>
    public override void Dispose()
    {
    }
  }
}
