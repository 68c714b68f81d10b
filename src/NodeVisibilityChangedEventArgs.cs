/*
 * Event data naming the render graph node whose visibility changed, set once at construction and
 * read through Node.
 */
using System;

namespace ZenteVel.RevitPlugin
{
  internal class NodeVisibilityChangedEventArgs : EventArgs
  {
    private RenderGraphNode m_Node;
    internal NodeVisibilityChangedEventArgs( RenderGraphNode node )
    {
      m_Node = node;
    }

    internal RenderGraphNode Node
    {
      get { return m_Node; }
    }
  }
}
