/*
 * Abstract base for a loaded scene that keeps the source file path, a scene offset, a root node
 * and an outline the subclass computes on first request. Rendering is delegated to the root node.
 * Node visibility notifications are re-raised as scene events that carry this graph. Subclasses
 * must supply Dispose and the outline calculation.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin
{
  internal abstract class RenderGraph : IRenderGraph, INotifySceneChanged, IDisposable
  {
    private string m_FilePath;
    private XYZ m_SceneOffset;
    private RenderGraphNode m_Root;
    private Outline m_OutLine;

    protected RenderGraph(string filePath)
    {
      m_FilePath = filePath;
      // new XYZ() is the zero vector, so the scene starts without a shift.
      m_SceneOffset = new XYZ();
      m_Root = null;
    }

    public abstract void Dispose();
    protected abstract Outline CalculateAccumulatedOutLine();

    private MetaDataTable m_AttributeExtents = new MetaDataTable();
    private ZentevelMetaData m_MetaDataTable = new ZentevelMetaData();

    internal MetaDataTable AttributeExtents => m_AttributeExtents;
    internal ZentevelMetaData MetaData => m_MetaDataTable;

    #region IRenderScene implementation
    public string FilePath
    {
      get { return m_FilePath; }
    }

    public XYZ SceneOffset
    {
      get { return m_SceneOffset; }
      set { m_SceneOffset = value; }
    }

    public Outline Outline
    {
      get
      {
        // Computed once and cached; nothing here clears the cache, so changes after the first read
        // are not reflected.
        if (m_OutLine == null)
        {
          m_OutLine = CalculateAccumulatedOutLine();
        }
        return m_OutLine;
      }
    }

    public RenderGraphNode SceneRoot
    {
      get { return m_Root; }
      set { m_Root = value; }
    }

    public virtual void RenderScene(View view, DisplayStyle displayStyle)
    {
      // SceneRoot must be set first; the root then recurses into its children.
      m_Root.RenderScene(view, displayStyle);
    }
    #endregion

    #region INotifySceneChanged implementation

    /// <summary>
    /// Matches the node's NodeVisibilityChanged event; it wraps the node in
    /// SceneVisibityChangedEventArgs with this graph and forwards the original sender.
    /// </summary>
    public void NotifyNodeVisibilityChanged(object sender, NodeVisibilityChangedEventArgs args)
    {
      if (SceneVisibityChanged != null)
      {
        SceneVisibityChanged.Invoke(sender, new SceneVisibityChangedEventArgs(this, args.Node));
      }
    }

    public event SceneVisibityChangedEventHandler SceneVisibityChanged;

    #endregion
  }
}
