/*
 * Shows a checkable tree of export items built from the static trees list when the window is
 * constructed, so that list must be filled before the window is created. SetItemsSourceData picks
 * the roots, which are items whose parent id equals the id type's default. RecursiveAddChildren
 * then hangs each item under the node whose Id equals its parent id, with every node expanded and
 * checked. Closing only hides the window, so the built tree and its check states survive between
 * showings.
 */
using BelroVio.Model;
using BelroVio.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace BelroVio.View
{
    public partial class ExportSettingTree : Window
    {
        /// <summary>
        /// Assumes ItemsSource holds a list of TreeViewModel, which holds while it is set through
        /// this class.
        /// </summary>
        public IList<TreeViewModel> ItemsSourceData
        {
            get { return (IList<TreeViewModel>)innerTree.ItemsSource; }
            set { innerTree.ItemsSource = value; }
        }

        /// <summary>
        /// Button_Click_1 copies this list into the tree, and both buttons clear it.
        /// </summary>
        public List<TreeViewModel> initItemsSourceData = new List<TreeViewModel>();

        public static List<Tree> trees = new List<Tree>();

        public ExportSettingTree()
        {
            InitializeComponent();
            SetItemsSourceData<Tree, int>(trees, Tree.GetName, Tree.GetID, Tree.GetParentId, Tree.GetElementId);
        }

        public void SetItemsSourceData<TSource, TId>(IEnumerable<TSource> itemsArray,
                                 Func<TSource, string> captionSelector,
                                 Func<TSource, TId> idSelector,
                                 Func<TSource, TId> parentIdSelector,
                                 Func<TSource, TId> viewIdSelector)
            where TId : IEquatable<TId>
        {
            List<TreeViewModel> items = new List<TreeViewModel>();

            // For int ids the default is 0, so items with parent id 0 become roots; e.g. ids 1
            // (parent 0), 2 and 3 (both parent 1) give one root, 1, with children 2 and 3.
            var ps = itemsArray.Where(a => object.Equals(default(TId), parentIdSelector(a)));
            foreach (var p in ps)
            {
                var treeItem = new TreeViewModel
                {
                    Caption = captionSelector(p).ToString(),
                    Id = idSelector(p),
                    ViewId = viewIdSelector(p),
                    Tag = p,
                    TagType = p.GetType(),
                    IsExpanded = true,
                    IsChecked = true
                };

                items.Add(treeItem);
                // The root is added first, then its whole subtree is attached beneath it.
                RecursiveAddChildren(treeItem, itemsArray, captionSelector, idSelector, parentIdSelector, viewIdSelector);
            }
            innerTree.ItemsSource = items;
        }

        private TreeViewModel RecursiveAddChildren<TSource, TId>(TreeViewModel parent, IEnumerable<TSource> itemsArray,
                                                                Func<TSource, string> captionSelector,
                                                                Func<TSource, TId> idSelector,
                                                                Func<TSource, TId> parentIdSelector,
                                                                Func<TSource, TId> viewIdSelector)
        {
            // Each call scans the whole source sequence for items whose parent id matches this
            // node's Id, then recurses into each match to build deeper levels.
            foreach (var child in itemsArray.Where(a => parent.Id.Equals(parentIdSelector(a))))
            {
                var node = new TreeViewModel
                {
                    Caption = captionSelector(child),
                    Id = idSelector(child),
                    ViewId = viewIdSelector(child),
                    Tag = child,
                    TagType = child.GetType(),
                    Parent = parent,
                    IsExpanded = true,
                    IsChecked = true
                };

                parent.Children.Add(node);
                RecursiveAddChildren(node, itemsArray, captionSelector, idSelector, parentIdSelector, viewIdSelector);
            }
            // Returns the same parent it was given, now with its subtree filled in.
            return parent;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Discards any pending replacement data before hiding.
            initItemsSourceData.Clear();
            Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close and hiding instead keeps this window instance and its tree
            // reusable.
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            List<TreeViewModel> tmp = new List<TreeViewModel>();
            initItemsSourceData.ForEach(t =>
            {
                tmp.Add(t);
            });
            // A fresh list is assigned so the tree rebinds to the copied items; because it is a
            // copy, clearing initItemsSourceData next does not empty the shown tree.
            innerTree.ItemsSource = tmp;
            initItemsSourceData.Clear();
            Close();
        }
    }
}
