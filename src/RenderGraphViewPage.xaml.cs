using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace ZenteVel.RevitPlugin;

public partial class RenderGraphViewPage : Page, IDockablePaneProvider
{
    /// <summary>
    /// Unused in the shown code; the header width is computed in SetRenderGraphs from the grid's
    /// actual width.
    /// </summary>
    private const double PADDING_WIDTH = 320;

    /// <summary>
    /// The TreeViewItem the context menu was opened on. Null means the menu actions do nothing.
    /// </summary>
    private TreeViewItem m_HoverItem = null;

    private Document m_Document = null;

    public RenderGraphViewPage()
    {
        InitializeComponent();

        // Create one ContextMenu. Show it for the current item only when the menu button is right-clicked.
        ContextMenu contextMenu = treeViewScene.Resources["ContextMenu"] as ContextMenu;
        // The same ContextMenu resource is handed out on every right-click, and each right-click
        // removes its Closed handler before adding it, so only one is ever attached.
        contextMenu.Closed += ContextMenu_Closed;
    }

    /// <summary>
    /// Tree item for a scene root, always at depth 0. Initialize is called here and not in the
    /// base, so only roots build the tree below them.
    /// </summary>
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
            // A checkbox change is pushed to the node's IsVisible, so ticking an item shows or
            // hides its geometry.
            PropertyChanged += RenderGraphNodeTreeItem_PropertyChanged;

            // Building element has manually driven visibility. Listen for events which may change visibility.
            if (renderGraphNode is Prf.PrfBuildingElementNode)
                renderGraphNode.NodeVisibilityChanged += RenderGraphNode_NodeVisibilityChanged;
        }

        /// <summary>
        /// Makes child items of this type too, so every level gets the same visibility wiring.
        /// </summary>
        protected override RenderGraphNodeTreeItem createTreeItem(RenderGraphNode renderGraphNode, int depth, bool showEmptyLayers)
        {
            return new MyRenderGraphNodeTreeItem(renderGraphNode, depth, showEmptyLayers);
        }

        /// <summary>
        /// For when a manually driven IsChecked property changes.
        /// </summary>
        /// <param name="sender">the sender - we don't care</param>
        /// <param name="e">the PropertyChangedEventArgs - we don't care</param>
        private void RenderGraphNodeTreeItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IsChecked is nullable; only a true or false value reaches IsVisible, so a mixed
            // state on a parent has no direct effect here.
            if (e.PropertyName == "IsChecked")
                this.RenderGraphNode.IsVisible = this.IsChecked;
        }

        /// <summary>
        /// For when a the RenderGraphNode visibility has changed.
        /// Note that this method serves te BuildingElementNode - see the constructor for more information
        /// </summary>
        private void RenderGraphNode_NodeVisibilityChanged(object sender, NodeVisibilityChangedEventArgs e)
        {
            // Writing IsChecked here raises PropertyChanged, which writes IsVisible back. That
            // works only while the value already matches.
            if (this.RenderGraphNode is Prf.PrfBuildingElementNode)
                this.IsChecked = this.RenderGraphNode.IsVisible;
        }
    }

    #region IDockablePaneProvider Members

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        // Revit hosts this page as the contents of the dockable pane.
        data.FrameworkElement = this;
        data.InitialState = new DockablePaneState();
        data.InitialState.DockPosition = DockPosition.Right;
        data.InitialState.TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser;
        // The pane starts hidden, tabbed behind the Project Browser on the right.
        data.VisibleByDefault = false;
    }

    #endregion

    internal void SetDocument(Document document)
    {
        m_Document = document;
    }

    /// <summary>
    /// Create the scene graph tree and display it in the tree view.
    /// </summary>
    /// <param name="renderGraphs">The list of render graphs</param>
    internal void SetRenderGraphs(List<IRenderGraph> renderGraphs, bool showEmptyLayers)
    {
        // Wrap each top scene graph root node in it's own tree item object.
        List<TreeItem> rootTreeItems = new List<TreeItem>();

        // Width for the hierarchy column, e.g. grid 600 - (80 + 80) - 40 = 400. It is never
        // negative and never narrower than the widest estimated label.
        double availableWidth = mainGrid.ActualWidth;
        availableWidth -= (labelElementCount.Width + labelTriangleCount.Width); // Width from the render graph tree items
        availableWidth -= 40; // Approximation for the scrollbar
        if (availableWidth < 0)
            availableWidth = 0;

        // Get the max tree width
        double maxItemWidth = 0;
        foreach (IRenderGraph renderGraph in renderGraphs)
        {
            // Each scene root gets its own tree, built in full before any width is measured.
            RootTreeItem rootItem = new RootTreeItem(renderGraph.SceneRoot, showEmptyLayers);
            double itemWidth = rootItem.GetEstimatedLabelWidth();
            if (itemWidth > maxItemWidth)
                maxItemWidth = itemWidth;
            rootTreeItems.Add(rootItem);
        }
        if (maxItemWidth > availableWidth)
        {
            availableWidth = maxItemWidth;
        }

        // Set common size on the widest item in the tree
        labelHierarchy.Width = availableWidth;
        foreach (TreeItem rootItem in rootTreeItems)
        {
            // Every root gets the same width, so the count columns line up across all trees.
            rootItem.UpdatePaddingWidth(availableWidth);
        }

        // Make it the TreeView's data source. The TreeView will use it to create its tree of items.
        treeViewScene.ItemsSource = rootTreeItems;
    }

    internal void UpdateAllVisibilites(bool isVisible)
    {
        // Disabled items and everything under them are skipped.
        updateAllVisibilites(treeViewScene.ItemsSource as List<TreeItem>, isVisible);
    }

    private void Isolate_Click(object sender, RoutedEventArgs e)
    {
        if (null == m_HoverItem)
            return;

        // Uncheck all other, applying only to the specific occurrence (ie, siblings).
        updateVisibilites(treeViewScene.ItemsSource as List<TreeItem>, m_HoverItem, true, true, false);
    }

    private void IsolateInAllLevels_Click(object sender, RoutedEventArgs e)
    {
        if (null == m_HoverItem)
            return;

        // Uncheck all other, applying this change to all objects with the same name.
        updateVisibilites(treeViewScene.ItemsSource as List<TreeItem>, m_HoverItem, true, true, true);
    }

    private void HideInAllLevels_Click(object sender, RoutedEventArgs e)
    {
        if (null == m_HoverItem)
            return;

        // Uncheck all with the same name
        updateVisibilites(treeViewScene.ItemsSource as List<TreeItem>, m_HoverItem, false, false, true);
    }

    private void ShowInAllLevels_Click(object sender, RoutedEventArgs e)
    {
        if (null == m_HoverItem)
            return;

        // Check all with the same name
        updateVisibilites(treeViewScene.ItemsSource as List<TreeItem>, m_HoverItem, true, false, true);
    }

    /// <summary>
    /// isChecked is the value for matching items. isolate unchecks every other item.
    /// applyToMatchingName matches by name as well as by the item itself.
    /// </summary>
    private void updateVisibilites(List<TreeItem> rootTreeItems, TreeViewItem hoverItem, bool isChecked, bool isolate, bool applyToMatchingName)
    {
        // Find the TreeItem we are associated with
        TreeItem selectedItem = hoverItem.DataContext as TreeItem;

        // Update all from the root.
        foreach (TreeItem rootItem in rootTreeItems)
        {
            updateVisibilites(rootItem, selectedItem, isChecked, isolate, applyToMatchingName);
        }
    }

    private void updateVisibilites(TreeItem treeItem, TreeItem selectedItem, bool isChecked, bool isolate, bool applyToMatchingNames)
    {
        // A disabled item ends the walk, so its whole subtree keeps its state.
        if (false == treeItem.IsEnabled)
            return;

        // Check if name of this item matches the selected item
        if (treeItem == selectedItem || (applyToMatchingNames && treeItem.Name.Equals(selectedItem.Name)))
        {
            // Set this item to match the specified IsChecked value, which will start an event cascade updating any children.
            treeItem.IsChecked = isChecked;
        }
        // If we are isolating, set any item to unchecked, which will start an event cascade updating any children.
        else if (isolate)
        {
            // Children are still walked after this, so a matching item deeper down is checked
            // again after its parent was unchecked.
            treeItem.IsChecked = false;
        }

        // Update child items
        foreach (TreeItem item in treeItem.Children)
        {
            // Children are updated after the parent, so their explicit values override any cascade
            // set off by the parent.
            updateVisibilites(item, selectedItem, isChecked, isolate, applyToMatchingNames);
        }
    }

    private void updateAllVisibilites(List<TreeItem> rootTreeItems, bool isChecked)
    {
        // Update all from the root.
        foreach (TreeItem rootItem in rootTreeItems)
        {
            updateAllVisibilites(rootItem, isChecked);
        }
    }

    private void updateAllVisibilites(TreeItem treeItem, bool isChecked)
    {
        // Same pruning rule as updateVisibilites: disabled subtrees are left alone.
        if (false == treeItem.IsEnabled)
            return;

        // Set this item to match the specified IsChecked value, which will start an event cascade updating any children.
        treeItem.IsChecked = isChecked;

        // Update child items
        foreach (TreeItem item in treeItem.Children)
        {
            updateAllVisibilites(item, isChecked);
        }
    }

    // Show context menu on the currently selected item only
    private void TreeViewItem_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Find which TreeViewItem we are over
        TreeViewItem treeViewItem = GetDependencyObjectFromVisualTree(e.OriginalSource as System.Windows.DependencyObject, typeof(TreeViewItem)) as TreeViewItem;

        // Ensure it has data context & is enabled
        TreeItem treeItem = treeViewItem.DataContext as TreeItem;
        // The menu is offered only for enabled leaf items with a definite check state. Parents and
        // mixed states get no menu.
        if (null == treeItem || false == treeItem.IsEnabled || treeItem.Children.Count > 0 || false == treeItem.IsChecked.HasValue)
        {
            // No valid tree item
            treeViewScene.ContextMenu = null;
            // Clearing both the menu and m_HoverItem stops a stale item from being used by a later
            // click.
            m_HoverItem = null; 
            return;
        }

        // Select this item, but do not show the context menu window because the user didn't actually hit the menu button.
        treeViewItem.IsSelected = true;

        ContextMenu contextMenu = treeViewScene.Resources["ContextMenu"] as ContextMenu;
        contextMenu.Closed -= ContextMenu_Closed;
        contextMenu.Closed += ContextMenu_Closed;
        // Assigning the menu during the preview event is what lets the right-click that follows
        // open it for this item.
        treeViewScene.ContextMenu = contextMenu; // This is the magic that makes the context appear
        m_HoverItem = treeViewItem;
    }

    // Also allow the context menu to appear as a result of a left mouse click and subsequent menu button click.
    private void ContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        TreeViewItem selectedItem = m_HoverItem;
    }

    // Search for an element of a certain type in the visual tree.
    private static DependencyObject GetDependencyObjectFromVisualTree(DependencyObject startObject, Type type)
    {
        // Walk up the visual tree to find object of type T, starting from startObject.
        DependencyObject parent = startObject;
        while (parent != null)
        {
            // The start object itself is returned when it already has the type. Null is returned
            // when no ancestor matches.
            if (type.IsInstanceOfType(parent))
                break;

            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }
        return parent;
    }
}
