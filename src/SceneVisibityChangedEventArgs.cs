/*
 * Extends node visibility event data with the render graph that raised it; the node is stored and
 * read through the base class, so RenderGraph and Node together identify the change.
 */
namespace ZenteVel.RevitPlugin
{
  internal class SceneVisibityChangedEventArgs : NodeVisibilityChangedEventArgs
  {
    private IRenderGraph m_RenderGraph;
    private RenderGraphNode m_Node;
    internal SceneVisibityChangedEventArgs(IRenderGraph renderGraph, RenderGraphNode node)
      : base(node)
    {
      m_RenderGraph = renderGraph;
    }

    internal IRenderGraph RenderGraph
    {
      get { return m_RenderGraph; }
    }
  }
}
