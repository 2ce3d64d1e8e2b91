/*
 * Shows a checkable tree of views, built from the static trees list, with the default 3D view
 * pre-checked. SetItemsSourceData takes as roots the items whose parent id equals default(TId),
 * and RecursiveAddChildren hangs each item under the node whose id matches its parent id. Closing
 * the window only hides it, so the same instance and its check state can be shown again. Confirm
 * requires a checked top-level node, and cancel rebinds the tree to a copy of initItemsSourceData.
 */
using BelroVio.Common;
using BelroVio.Model;
using BelroVio.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using static BelroVio.Common.NetMethods;

namespace BelroVio.View
{
    public partial class ExportSettingTree3D : Window
    {

        /// <summary>
        /// Any node, root or child, whose view id equals this value starts checked; all others
        /// start unchecked.
        /// </summary>
        int default3DView;
        public ExportSettingTree3D(int default3DView)
        {
            InitializeComponent();
            this.default3DView = default3DView;
            // Built once from the static trees list, so that list must be filled before the window
            // is constructed.
            SetItemsSourceData<Tree, int>(trees, Tree.GetName, Tree.GetID, Tree.GetParentId, Tree.GetElementId);

        }

        public IList<TreeViewModel> ItemsSourceData
        {
            // The cast works because every assignment in this class sets a List<TreeViewModel>.
            get { return (IList<TreeViewModel>)innerTree.ItemsSource; }
            set { innerTree.ItemsSource = value; }
        }

        //保存初始树状结构信息
        public List<TreeViewModel> initItemsSourceData = new List<TreeViewModel>();

        public void SetItemsSourceData<TSource, TId>(IEnumerable<TSource> itemsArray, Func<TSource, string> captionSelector, Func<TSource, TId> idSelector, Func<TSource, TId> parentIdSelector, Func<TSource, TId> viewIdSelector) where TId : IEquatable<TId>
        {
            List<TreeViewModel> trees = new List<TreeViewModel>();

            // For int ids, default(TId) is 0, so an item with parent id 0 becomes a root.
            foreach (var root in itemsArray.Where(a => Equals(default(TId), parentIdSelector(a))))
            {
                var tree = new TreeViewModel();
                tree.Caption = captionSelector(root).ToString();
                tree.Id = idSelector(root);
                tree.ViewId = viewIdSelector(root);
                tree.Tag = root;
                tree.TagType = root.GetType();
                tree.IsExpanded = true;

                if((int)tree.ViewId == default3DView)
                {
                    tree.IsChecked = true;
                }
                else
                {
                    tree.IsChecked = false;
                }
                

                trees.Add(tree);

                // Builds the whole subtree under this root before moving on to the next root.
                RecursiveAddChildren(tree, itemsArray, captionSelector, idSelector, parentIdSelector,viewIdSelector);
            }
            innerTree.ItemsSource = trees;
        }

        private TreeViewModel RecursiveAddChildren<TSource, TId>(TreeViewModel parent, IEnumerable<TSource> itemsArray, Func<TSource, string> captionSelector, Func<TSource, TId> idSelector, Func<TSource, TId> parentIdSelector, Func<TSource, TId> viewIdSelector)
        {
            // Scans the full list for each node. Parent ids must form a tree, because a cycle
            // would recurse without end.
            foreach (var child in itemsArray.Where(a => parent.Id.Equals(parentIdSelector(a))))
            {
                var node = new TreeViewModel();
                node.Caption = captionSelector(child);
                node.Id = idSelector(child);
                node.ViewId = viewIdSelector(child);
                node.Tag = child;
                node.TagType = child.GetType();
                node.Parent = parent;
                node.IsExpanded = true;
                parent.Children.Add(node);
                if ((int)node.ViewId == default3DView)
                {
                    node.IsChecked = true;
                }
                else
                {
                    node.IsChecked = false;
                }

                RecursiveAddChildren(node, itemsArray, captionSelector, idSelector, parentIdSelector, viewIdSelector);
            }
            return parent;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            bool noneChecked = true;
            // Only top-level nodes are inspected. A value other than false counts as a selection.
            foreach (TreeViewModel item in ItemsSourceData)
            {
                if(item.IsChecked !=false)
                {
                    noneChecked = false;
                    break;
                }
            }
            if(noneChecked)
            {
                warningText.Visibility = Visibility.Visible;
            }
            else
            {
                // Close is intercepted by Window_Closing, so confirming only hides the window and
                // keeps the tree as checked.
                initItemsSourceData.Clear();
                warningText.Visibility = Visibility.Hidden;
                this.Close();                
            }
            
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by pressing on this grid.
            this.DragMove();
        }
        
        
        //阻止窗体关闭，隐藏
        public static List<Tree> trees = new List<Tree>();
        /// <summary>
        /// Cancels every close and hides the window instead, so the Close calls in both buttons
        /// leave the instance reusable.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }

        //取消勾选
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Copies into a new list before rebinding, so clearing initItemsSourceData afterwards
            // does not empty the list the tree now shows.
            List<TreeViewModel> tmp = new List<TreeViewModel>();

            initItemsSourceData.ForEach(t =>
            {
                tmp.Add(t);
            });

            innerTree.ItemsSource = tmp;

            initItemsSourceData.Clear();
            this.Close();
        }
    }
}
