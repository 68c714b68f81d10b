/*
 * A node in a render tree, with a parent, child nodes, metadata, runs of geometry and the vertex
 * buffer blocks those runs point into. Rendering walks the tree depth-first, drawing each visible
 * node's children before its own geometry, and splits each geometry run across the fixed-size
 * blocks it spans. Effects are built on demand and cached per display style and vertex format.
 * Changing visibility raises an event on the node and then passes the change up the parent chain.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin
{
  internal class RenderGraphNode
  {
    protected Guid m_Id;
    private string m_Name;
    private List<RenderGraphNode> m_Childern = new List<RenderGraphNode>();
    private List<RenderGraphGeometry> m_Geometry = new List<RenderGraphGeometry>();
    /// <summary>
    /// Null means undetermined; RenderScene skips a node only when the value is exactly false, so
    /// null renders like true.
    /// </summary>
    private bool? m_IsVisible = true;
    private List<IVertexBufferBlock> m_VertexBufferBlocks;
    private RenderGraphNode m_Parent = null;

    /// <summary>
    /// Shared light grey used when no surface colour has been set.
    /// </summary>
    private static Autodesk.Revit.DB.Color s_DefaultColor = new Autodesk.Revit.DB.Color(250, 250, 250);

    private Color m_SurfaceColor;

    private Color m_LineColor;
    private float m_LineThickness = 1;

    /// <summary>
    /// Two-level effect cache, keyed first by display style and then by vertex format.
    /// </summary>
    private Dictionary<DisplayStyle, Dictionary<VertexFormatBits, EffectInstance>> m_Effects;
    private MetaDataTable m_MetaDataTable;

    protected RenderGraphNode(RenderGraphNode parent, Guid id)
    {
      m_Parent = parent;
      m_Id = id;
      m_MetaDataTable = new MetaDataTable();
      m_Effects = new Dictionary<DisplayStyle, Dictionary<VertexFormatBits, EffectInstance>>();
    }

    internal Guid Id => m_Id;

    internal string Name
    {
      get { return m_Name; }
      set { m_Name = value; }
    }

    internal RenderGraphNode Parent => m_Parent;

    internal Color DefaultColor => s_DefaultColor;

    internal Color SurfaceColor
    {
      get
      {
        return m_SurfaceColor;
      }
      set
      {
        m_SurfaceColor = value;
      }
    }

    internal Color LineColor
    {
      get
      {
        return m_LineColor;
      }
      set
      {
        m_LineColor = value;
      }
    }
    internal float LineThickness
    {
      get { return m_LineThickness; }
      set { m_LineThickness = value; }
    }

    internal List<RenderGraphNode> Children
    {
      get { return m_Childern; }
    }

    internal virtual ulong VertexCount
    {
      get
      {
        // Sums the Count of every geometry run, so runs of 300 and 600 vertices give 900.
        ulong total = 0;
        if (m_Geometry != null)
        {
          foreach (RenderGraphGeometry r in m_Geometry)
          {
            total += (ulong)r.Count;
          }
        }
        return total;
      }
    }

    internal List<RenderGraphGeometry> Geometry => m_Geometry;


    internal bool? IsVisible
    {
      get
      {
        return m_IsVisible;
      }
      set
      {
        
        // Setting the current value returns early, so no event fires and nothing propagates.
        if (value == m_IsVisible)
          return;
        m_IsVisible = value;

        NodeVisibilityChangedEventArgs visibilityChangedArg = new NodeVisibilityChangedEventArgs(this);
        OnNodeVisibilityChanged(visibilityChangedArg);
        // The node's own event fires first, and only then does the change travel to the parent.
        PropergateNodeVisibilityChange(visibilityChangedArg);
      }
    }

    internal MetaDataTable MetaData => m_MetaDataTable;

    internal List<IVertexBufferBlock> VertexBufferBlocks
    {
      get { return m_VertexBufferBlocks; }
      set { m_VertexBufferBlocks = value; }
    }

    private EffectInstance GetEffect(View view, DisplayStyle displayStyle, VertexFormatBits vertexFormatBits)
    {
      Dictionary<VertexFormatBits, EffectInstance> styles = null;
      // A missing or null inner map is replaced, so the lookup below always has a map to use.
      if (!m_Effects.TryGetValue(displayStyle, out styles) || styles == null)
      {
        styles = new Dictionary<VertexFormatBits, EffectInstance>();
        m_Effects[displayStyle] = styles;
      }

      EffectInstance effect = null;
      if (!styles.TryGetValue(vertexFormatBits, out effect) || effect == null)
      {
        // Built only on a cache miss, and later calls with the same style and format reuse it, so
        // changing SurfaceColor afterwards does not alter effects already built.
        effect = buildEffect(view, displayStyle, vertexFormatBits);
        styles[vertexFormatBits] = effect;
      }
      return effect;


    }
    private EffectInstance buildEffect(View view, DisplayStyle displayStyle, VertexFormatBits vertexFormatBits)
    {
      EffectInstance effect = new EffectInstance(vertexFormatBits);
      // Falls back to the default colour when SurfaceColor is null.
      Autodesk.Revit.DB.Color surfaceColor = SurfaceColor == null ? DefaultColor : SurfaceColor;
      effect.SetColor(surfaceColor);
      effect.SetAmbientColor(surfaceColor);
      effect.SetDiffuseColor(surfaceColor);
      // For display styles other than Shading and ShadingWithEdges, the colour is also set as
      // emissive.
      if (displayStyle != DisplayStyle.Shading
          && displayStyle != DisplayStyle.ShadingWithEdges)
      {
        effect.SetEmissiveColor(surfaceColor);
      }
      return effect;
    }

    public virtual void RenderScene(View view, DisplayStyle displayStyle)
    {
      // A hidden node skips its children too, so hiding a parent hides its whole subtree.
      if (IsVisible != false)
      {
        foreach (RenderGraphNode child in Children)
        {
          child.RenderScene(view, displayStyle);
        }

        // Without vertex buffer blocks nothing of this node's own geometry is drawn, though its
        // children have already been drawn.
        if (m_VertexBufferBlocks != null)
        {
          foreach (RenderGraphGeometry geometry in Geometry)
          {
            long count = geometry.Count;
            long offset = geometry.Offset;
            // A run can span blocks of SPLIT_SIZE vertices. Integer division of its first and last
            // vertex gives the block indices. For offset 65000 and count 1000, blocks 0 and 1 are used.
            long bufferOffsetStart = offset / VertexBufferBlock.SPLIT_SIZE;
            long bufferOffsetEnd = (offset + count - 1) / VertexBufferBlock.SPLIT_SIZE;
            // Counts the vertices already assigned to earlier blocks, so the last block draws
            // whatever remains of count.
            long accumlatedPrimativeCount = 0;
            for (long iVertexBufferBlock = bufferOffsetStart; iVertexBufferBlock <= bufferOffsetEnd; iVertexBufferBlock++)
            {
              long blockOffset = 0;
              long blockPrimativeCount = 0;
              if (iVertexBufferBlock == bufferOffsetStart)
              {
                blockOffset = offset - (iVertexBufferBlock * VertexBufferBlock.SPLIT_SIZE);
              }
              else
              {
                blockOffset = 0;
              }
              if (iVertexBufferBlock == bufferOffsetEnd)
              {
                // The last block draws what remains: 1000 - 535 = 465. A run that ends exactly on
                // a block boundary makes no pass into the block after it.
                blockPrimativeCount = count - accumlatedPrimativeCount;
              }
              else
              {
                // A block that is not the last draws everything from blockOffset to the end of the
                // block.
                blockPrimativeCount = VertexBufferBlock.SPLIT_SIZE - blockOffset;
              }
              accumlatedPrimativeCount += blockPrimativeCount;

              // The block index is absolute, so VertexBufferBlocks must hold the blocks in order,
              // one per SPLIT_SIZE vertices, starting at vertex 0.
              IVertexBufferBlock vertexBufferBlock = m_VertexBufferBlocks[(int)iVertexBufferBlock];
              // The effect depends on the block's vertex format, so blocks of different formats in
              // one node get separate cached effects.
              EffectInstance effectInstance = GetEffect(view, displayStyle, vertexBufferBlock.VertexFormatBits);

              // The vertex count becomes a triangle count by integer division by 3, so 465
              // vertices give 155 triangles; blockOffset is passed as the start.
              vertexBufferBlock.FlushBuffers(effectInstance, (int)blockOffset, (int)(blockPrimativeCount / 3));
              // Flush Draw with initial vertex offset;
            }
          }
        }
      }
    }

    /// <summary>
    /// Base nodes return null; subclasses can override this to supply surfaces for a material and
    /// transform.
    /// </summary>
    internal virtual System.Collections.Generic.IList<RevitSurface> GetRevitSurfaces(RevitMaterial material, Transform transform)
    {
      return null;
    }

    #region NodeVisibilityChangedEvent
    public event NodeVisibityChangedEventHandler NodeVisibilityChanged;
    protected void OnNodeVisibilityChanged(NodeVisibilityChangedEventArgs args)
    {
      if (NodeVisibilityChanged != null)
      {
        // The sender is this node, so a handler such as RenderGraph.NotifyNodeVisibilityChanged
        // receives the node that changed.
        NodeVisibilityChanged.Invoke(this, args);
      }
    }

    /// <summary>
    /// The base version only hands the arguments to the parent, so the change climbs to the root;
    /// an override at any level can act on it.
    /// </summary>
    protected virtual void PropergateNodeVisibilityChange(NodeVisibilityChangedEventArgs args)
    {
      if (m_Parent != null)
      {
        m_Parent.PropergateNodeVisibilityChange(args);
      }
    }
    #endregion
  }
}
