/*
 * Builds a checkable tree mirroring a render graph, creating children through the abstract
 * createTreeItem so that a subclass picks the item type. The constructor sums vertex and object
 * counts bottom-up, leaves out children with no vertices unless showEmptyLayers is set, and
 * disables items whose subtree has no vertices. Hierarchy and building element nodes add a
 * classification, and either bold text with an icon or a Revit category. The properties expose
 * formatted counts and a tooltip for binding.
 */
using ZenteVel.RevitPlugin.Prf;
using ZenteVel.RevitPlugin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZenteVel.RevitPlugin
{
    internal abstract class RenderGraphNodeTreeItem : TreeItem
    {
        private RenderGraphNode m_RenderGraphNode;
        private UInt64 m_SubTreeVertexCount;
        private String m_Classification;
        private UInt64? m_ObjectCount;
        private String m_Category;
        private FontWeight m_FontWeight = FontWeights.Normal;

        /// <summary>
        /// The node's IsVisible becomes the initial check state. createTreeItem is called from this
        /// constructor, before any subclass constructor body runs, so an override must not depend
        /// on state that body sets.
        /// </summary>
        internal RenderGraphNodeTreeItem(RenderGraphNode renderGraphNode, int depth, bool showEmptyLayers) : base(renderGraphNode.Name, depth, renderGraphNode.IsVisible)
        {
            m_RenderGraphNode = renderGraphNode;
            m_Category = "";

            m_SubTreeVertexCount = renderGraphNode.VertexCount;

            // stuff that isn't in a RG node but is useful to know.
            if (renderGraphNode is PrfHierarchyElementNode)
            {
                PrfHierarchyElementNode node = renderGraphNode as PrfHierarchyElementNode;
                FontWeight = FontWeights.Bold;
                Classification = node.SpatialElement.FormattedName;
                Icon = IconProvider.Instance.IconFromElement(node.SpatialElement.Name);
                m_ObjectCount = node.ObjectCount;
            }
            else if( renderGraphNode is PrfBuildingElementNode )
            {
                PrfBuildingElementNode node = renderGraphNode as PrfBuildingElementNode;

                String building_element = node.Element.FormattedName;
                String building_layer = node.Type.Name;
                String item = node.TypeInstance.FormattedName;

                Classification = node.DefinitionName;
                // The category is looked up from the element, layer and instance names.
                RevitCategory = CategoryManager.Instance.GetMapping(building_element, building_layer, item);
                m_ObjectCount = node.ObjectCount;
            }

            // create TreeItem from each child node of a node
            foreach (RenderGraphNode child in renderGraphNode.Children)
            {
                RenderGraphNodeTreeItem treeItem = createTreeItem(child, depth + 1, showEmptyLayers);
                // Counts from every child are added, even for children left out of Children below.
                m_SubTreeVertexCount += treeItem.SubTreeVertexCount;
                if (treeItem.m_ObjectCount != null)
                {
                    // A null count means unknown. The first known child count replaces it, and
                    // later ones add to it: no own count with children of 3, null and 5 gives 8.
                    m_ObjectCount = m_ObjectCount.HasValue ? m_ObjectCount + treeItem.m_ObjectCount : treeItem.m_ObjectCount;
                }
                if (showEmptyLayers || treeItem.SubTreeVertexCount > 0)
                {
                    Children.Add(treeItem);
                }
            }

            // IsChecked is cleared before IsEnabled is set false, because SetIsChecked ignores
            // changes on a disabled item.
            bool isSelectable = (m_SubTreeVertexCount != 0);
            if (!isSelectable)
            {
                IsChecked = false;
            }
            IsEnabled = isSelectable;
        }

        protected abstract RenderGraphNodeTreeItem createTreeItem(RenderGraphNode renderGraphNode, int depth, bool showEmptyLayers);

        public String ToolTip
        {
            get
            {
                String tip = "Name:\t\t" + Name;

                if (this.RenderGraphNode is PrfHierarchyElementNode)
                {
                    PrfHierarchyElementNode node = this.RenderGraphNode as PrfHierarchyElementNode;
                    tip += "\nSpatial Element:\t" + node.SpatialElement.FormattedName +
                       "\nComposition:\t" + node.Composition.FormattedName;
                }
                else if (this.RenderGraphNode is PrfBuildingElementNode)
                {
                    PrfBuildingElementNode node = this.RenderGraphNode as PrfBuildingElementNode;
                    tip += "\nClassification:\t" + node.DefinitionName +
                       "\nRevit Category:\t" + RevitCategory;
                }

                // A separate if, so a root node also gets its file version after any hierarchy or
                // building element lines.
                if (this.RenderGraphNode is PrfRenderGraphRootNode)
                {
                    PrfRenderGraphRootNode node = this.RenderGraphNode as PrfRenderGraphRootNode;
                    tip +=
                        "\nFile Version:\t" + node.FileVersion;
                }

                return tip;
            }
        }

        public RenderGraphNode RenderGraphNode
        {
            get { return m_RenderGraphNode; }
        }

        public String Classification
        {
            get { return m_Classification; }
            set { m_Classification = value; }
        }

        /// <summary>
        /// The category field is hidden when no category was mapped.
        /// </summary>
        public Visibility CategoryVisibility
        {
            get
            {
                if (m_Category == null ||
                  m_Category.Length == 0)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public FontWeight FontWeight
        {
            get { return m_FontWeight; }
            set { m_FontWeight = value; }
        }

        public int ClassificationLength
        {
            get { return m_Classification != null ? m_Classification.Length : 0; }
        }

        private UInt64 SubTreeVertexCount
        {
            get { return m_SubTreeVertexCount; }
        }

        /// <summary>
        /// Shows counts above 999 as truncated thousands: 1999 gives "1k" and 999 gives "999".
        /// Subtracting the remainder before dividing gives the same result as plain integer
        /// division.
        /// </summary>
        private String formatCount(UInt64 count)
        {
            String str;
            if (count > 999u)
            {
                // using unsigned integer division.
                str = ((count - (count % 1000u)) / 1000u).ToString() + "k";
            }
            else
            {
                str = count.ToString();
            }

            return str;
        }
        public String ObjectCount
        {
            get
            {
                if (m_ObjectCount != null)
                {
                    ulong count = (UInt64)m_ObjectCount;
                    return formatCount(count);
                }

                return null;
            }
        }

        public String TriangleCount
        {
            get
            {
                // The vertex total is shown divided by three as a triangle count: 3600 vertices
                // give 1200, shown as "1k".
                UInt64 count = m_SubTreeVertexCount / 3;
                return formatCount(count);
            }
        }

        public String RevitCategory
        {
            get { return m_Category; }
            set { m_Category = value; }
        }

        public System.Collections.Generic.ICollection<String> AllRevitCategories
        {
            get { return BuiltInCategoryMapper.Instance.RevitCategories; }
        }
    }
}
