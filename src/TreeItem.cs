/*
 * Base item for a checkable WPF tree with three check states. Checking an item pushes the state
 * down to enabled descendants, and each change makes the parent recompute its state from its
 * enabled children, giving null when they differ. Initialize must run on the root after the
 * children are built, to set parent links and settle parent states. The width helpers estimate
 * label widths and padding so rows line up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ZenteVel.RevitPlugin
{
    public class TreeItem : INotifyPropertyChanged
    {
        public const int MAX_DEPTH = 4;
        public const double CHAR_WIDTH = 12.0;
        public const double ICON_WIDTH = 16.0;
        public const double ARROW_WIDTH = 16.0;
        public const double DEPTH_WIDTH = 18.0;
        public const double CHECK_WIDTH = 22.0;

        protected TreeItem m_Parent;
        private bool m_IsEnabled = true;
        private bool? m_IsChecked = false;

        public TreeItem(String name, int depth, bool? isChecked)
        {
            Name = name;
            Depth = depth;
            Icon = null;
            Children = new List<TreeItem>();

            // The initial padding shrinks with depth: depth 1 gives (4-1)*18 = 54.
            // UpdatePaddingWidth replaces it.
            PaddingWidth = (MAX_DEPTH - Depth) * DEPTH_WIDTH;
            m_IsChecked = isChecked;
        }

        public BitmapImage Icon { get; protected set; }

        public String Name { get; protected set; }

        public List<TreeItem> Children { get; private set; }

        public bool IsInitiallySelected { get; private set; }

        public double PaddingWidth { get; private set; }

        public int Depth { get; private set; }

        /// <summary>
        /// Example: a label width of 200 at depth 2 gives 200-36-22-12-16-4 = 110. Negative results
        /// are clamped to 0, and the same label width is passed to the whole subtree.
        /// </summary>
        public void UpdatePaddingWidth(double hierarchyLabelWidth)
        {
            // magic number 4: Line:2 + padding around check box
            double width = hierarchyLabelWidth
                         - Depth * DEPTH_WIDTH
                         - CHECK_WIDTH - 12 - ARROW_WIDTH - 4;

            if (width < 0)
            {
                width = 0;
            }

            PaddingWidth = width;

            foreach (TreeItem item in Children)
            {
                item.UpdatePaddingWidth(hierarchyLabelWidth);
            }
        }

        public double GetEstimatedLabelWidth()
        {
            // Estimates the width from the character count plus one ("Walls" gives 72) and returns
            // the widest estimate in the subtree.
            double estimatedWidth = ((Name.Length + 1) * CHAR_WIDTH);

            foreach (TreeItem item in Children)
            {
                double childEstimatedWidth = item.GetEstimatedLabelWidth();

                if (childEstimatedWidth > estimatedWidth)
                {
                    estimatedWidth = childEstimatedWidth;
                }
            }

            return estimatedWidth;
        }

        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            set
            {
                m_IsEnabled = value;
                NotifyPropertyChanged("IsEnabled");
            }
        }

        public bool? IsChecked
        {
            get { return m_IsChecked; }
            set { SetIsChecked(value, true, true); }
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // A disabled item ignores every change, including states pushed down from its parent.
            if (!m_IsEnabled)
            {
                return;
            }

            // Stopping on an equal value ends the back-and-forth between parent and child updates.
            if (value == m_IsChecked)
            {
                return;
            }

            m_IsChecked = value;

            // A null (mixed) state is not pushed down. Children are told not to update their
            // parent, so this item is not recomputed while it is being set.
            if (updateChildren && m_IsChecked.HasValue)
            {
                Children.ForEach(c => c.SetIsChecked(m_IsChecked, true, false));
            }

            if (updateParent && m_Parent != null)
            {
                m_Parent.VerifyCheckedState();
            }

            NotifyPropertyChanged("IsChecked");
        }

        /// <summary>
        /// Only enabled children count. For example, true and false give null, and true and true
        /// give true. With no enabled children the state is null. The result is set without pushing
        /// it back down, but it does continue upward.
        /// </summary>
        private void VerifyCheckedState()
        {
            bool? state = null;
            bool bFirst = true;
            for (int i = 0; i < Children.Count; ++i)
            {
                if (!Children[i].IsEnabled)
                {
                    continue;
                }

                bool? current = Children[i].IsChecked;
                if (bFirst)
                {
                    bFirst = false;
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }

            SetIsChecked(state, false, true);
        }

        public TreeItem Parent
        {
            get { return m_Parent; }
        }

        /// <summary>
        /// Works depth first, so each child's state is settled before its parent checks it.
        /// </summary>
        protected void Initialize()
        {
            foreach (TreeItem child in Children)
            {
                child.m_Parent = this;
                child.Initialize();
            }

            if (Children.Count > 0)
            {
                VerifyCheckedState();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
