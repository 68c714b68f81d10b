/*
 * Describes a run of Count vertices starting at Offset in a node's vertex numbering, which
 * RenderGraphNode.RenderScene maps onto vertex buffer blocks.
 */
namespace ZenteVel.RevitPlugin
{
  public class RenderGraphGeometry
  {
    private long m_Count;
    private long m_Offset;
    public RenderGraphGeometry(long offset, long count)
    {
      m_Offset = offset;
      m_Count = count;
    }

    public long Offset => m_Offset;
    public long Count => m_Count;
  }
}
