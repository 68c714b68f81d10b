/*
 * Shows one checkbox tree per render graph and, once the user confirms, reports which
 * building-element nodes were checked in each graph. SetRenderGraphs has to run before the window
 * is shown. It builds a RootTreeItem from each graph's scene root, records it against its graph in
 * m_RootTreeItems and binds the roots to the tree view. GetSelectedTreeItems later walks each
 * recorded root depth-first to collect the checked items. The size handler keeps the grid and
 * scroll view fitted to the window whenever the window is resized.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZenteVel.RevitPlugin.Prf;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Interaction logic for AddToDocumentDialog.xaml
    /// </summary>
    public partial class AddToDocumentDialog : Window
    {
        /// <summary>
        /// Maps each render graph to the root item built for it, so selections can be reported per
        /// graph; it stays null until SetRenderGraphs runs.
        /// </summary>
        private Dictionary<IRenderGraph, MyRenderGraphNodeTreeItem> m_RootTreeItems;

        public AddToDocumentDialog()
        {
            InitializeComponent();
            SizeChanged += AddToDocumentDialog_SizeChanged;
        }

        private void AddToDocumentDialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The grid is kept 40 less tall and 20 narrower than the window, clamped at zero; for
            // a 600 by 400 window the grid becomes 580 by 360.
            double height = ActualHeight - 40;
            if (height < 0)
            {
                height = 0;
            }

            double width = ActualWidth - 20;
            if (width < 0)
            {
                width = 0;
            }

            mainGrid.Height = height;
            mainGrid.Width = width;

            // The scroll view takes the grid height minus the OK/Cancel panel and a gap of 10;
            // with the 360 grid and a 30 high panel it gets 320.
            double actualMainGridHeight = height - okCancelStackPanel.ActualHeight - 10;
            if (actualMainGridHeight < 0)
            {
                actualMainGridHeight = 0;
            }

            double actualMainGridWidth = width;
            if (actualMainGridWidth < 0)
            {
                actualMainGridWidth = 0;
            }

            scrollView.Width = actualMainGridWidth;
            scrollView.Height = actualMainGridHeight;

        }

        internal void SetRenderGraphs(List<IRenderGraph> renderGraphs, bool showEmptyLayers)
        {
            m_RootTreeItems = new Dictionary<IRenderGraph, MyRenderGraphNodeTreeItem>();
            List<TreeItem> rootTreeItems = new List<TreeItem>();

            // Uses the window's set Width rather than ActualWidth; for an 800 wide window with two
            // 150 wide labels the hierarchy column gets 800 - 300 - 40 = 460.
            double width = this.Width;
            width -= (labelCategory.Width + labelClassification.Width);
            //dunno where the magick 40 here comes from - the treeview width is padded further
            width -= 40;
            if (width < 0)
            {
                width = 0;
            }
            labelHierarchy.Width = width;

            foreach (var renderGraph in renderGraphs)
            {
                RootTreeItem rootTreeItem = new RootTreeItem(renderGraph.SceneRoot, showEmptyLayers);
                rootTreeItem.UpdatePaddingWidth(width);

                rootTreeItems.Add(rootTreeItem);
                // If the same graph is passed twice, both trees are shown, but only the later one
                // is kept here and reported by GetSelectedTreeItems.
                m_RootTreeItems[renderGraph] = rootTreeItem;
            }

            this.treeViewScene.ItemsSource = rootTreeItems;
        }

        internal Dictionary<IRenderGraph, List<RenderGraphNodeTreeItem>> GetSelectedTreeItems()
        {
            //kind of brute force...
            Dictionary<IRenderGraph, List<RenderGraphNodeTreeItem>> selectedTreeItems = new Dictionary<IRenderGraph, List<RenderGraphNodeTreeItem>>();
            if (m_RootTreeItems != null)
            {
                foreach (var pair in m_RootTreeItems)
                {
                    // Every graph gets an entry even when nothing in it is checked, so callers
                    // receive an empty list rather than a missing key; before SetRenderGraphs the
                    // whole dictionary is empty.
                    selectedTreeItems[pair.Key] = new List<RenderGraphNodeTreeItem>();
                    pair.Value.GetSelectedTreeItems(selectedTreeItems[pair.Key]);
                }
            }
            return selectedTreeItems;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        internal class RootTreeItem : MyRenderGraphNodeTreeItem
        {
            internal RootTreeItem(RenderGraphNode renderGraphNode, bool showEmptyLayers) : base(renderGraphNode, 0, showEmptyLayers)
            {
                Initialize();
            }
        }

        internal class MyRenderGraphNodeTreeItem : RenderGraphNodeTreeItem
        {
            internal MyRenderGraphNodeTreeItem(RenderGraphNode renderGraphNode, int depth, bool showEmptyLayers) : base(renderGraphNode, depth, showEmptyLayers)
            {
            }

            /// <summary>
            /// Child items created through createTreeItem are of this subclass, which the cast in
            /// the child loop of GetSelectedTreeItems depends on.
            /// </summary>
            protected override RenderGraphNodeTreeItem createTreeItem(RenderGraphNode renderGraphNode, int depth, bool showEmptyLayers)
            {
                return new MyRenderGraphNodeTreeItem(renderGraphNode, depth, showEmptyLayers);
            }

            /// <summary>
            /// Appends this item when its node is a PrfBuildingElementNode that is fully checked,
            /// then recurses into every child. Results therefore come in pre-order, and checked
            /// building elements nested under other building elements are included as well.
            /// </summary>
            internal void GetSelectedTreeItems(List<RenderGraphNodeTreeItem> selectedTreeItems)
            {
                if (RenderGraphNode is PrfBuildingElementNode)
                {
                    //say: we can add non-building-elements, but we just end up
                    //adding the containing building element (containing in the sense
                    //of the one that hosts the mesh - i.e. the building element that has a
                    //family definition that is based on its container).
                    //the containing building element is the only kind that can be instantiated.
                    if (IsChecked.HasValue)
                    {
                        // A null IsChecked, the indeterminate state, counts as not selected.
                        if (IsChecked.Value)
                        {
                            selectedTreeItems.Add(this);
                        }
                    }
                }

                foreach (MyRenderGraphNodeTreeItem childNode in Children)
                {
                    childNode.GetSelectedTreeItems(selectedTreeItems);
                }
            }
        }
    }
}
