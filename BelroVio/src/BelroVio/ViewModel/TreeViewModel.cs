/*
 * A node for a checkable tree. Setting IsChecked pushes the value down through all descendants,
 * then recomputes each ancestor from its children up to the root, raising PropertyChanged at every
 * node touched. Clone copies a whole subtree under a new parent without firing any of this.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BelroVio.ViewModel
{
    /// <summary>
    /// 视图树节点。勾选一个节点会带动其子节点；子节点不一致时父节点为 null（半选）。
    /// </summary>
    public class TreeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts unchecked rather than indeterminate.
        /// </summary>
        private bool? m_isChecked = false;
        private bool m_isExpanded;

        public string Caption { get; set; }
        public object Id { get; set; }
        public dynamic ViewId { get; set; }
        public object Tag { get; set; }
        public Type TagType { get; set; }
        public TreeViewModel Parent { get; set; }
        public List<TreeViewModel> Children { get; } = new List<TreeViewModel>();

        public bool IsExpanded
        {
            get { return m_isExpanded; }
            set
            {
                m_isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        public bool? IsChecked
        {
            get { return m_isChecked; }
            // Every outside set cascades both down and up.
            set { SetIsChecked(value, true, true); }
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            m_isChecked = value;
            // null is not pushed down, so setting a node to null directly leaves its children as
            // they were.
            if (updateChildren && value.HasValue)
            {
                // Children get updateParent false so this node is not recomputed once per child;
                // the single check of Parent below covers the change.
                foreach (var c in Children)
                    c.SetIsChecked(value, true, false);
            }
            if (updateParent && Parent != null)
                Parent.VerifyCheckState();
            OnPropertyChanged("IsChecked");
        }

        /// <summary>
        /// 还没有子节点时不改（构建时子节点先设 Parent 再加入 Children）。
        /// </summary>
        private void VerifyCheckState()
        {
            if (Children.Count == 0)
                return;
            // E.g. children true, true, false give null; all false give false.
            bool? state = null;
            for (int i = 0; i < Children.Count; i++)
            {
                if (i == 0)
                    state = Children[i].IsChecked;
                else if (state != Children[i].IsChecked)
                {
                    state = null;
                    break;
                }
            }
            // updateChildren is false so the derived state is not pushed back down; updateParent
            // keeps the recomputation moving up.
            SetIsChecked(state, false, true);
        }

        /// <summary>
        /// 深拷贝，勾选状态原样复制，不触发联动。
        /// </summary>
        public TreeViewModel Clone(TreeViewModel newParent)
        {
            // Id, ViewId and Tag are assigned as they are, so reference-type values are shared
            // between original and copy, and PropertyChanged handlers are not copied.
            var copy = new TreeViewModel
            {
                Caption = Caption,
                Id = Id,
                ViewId = ViewId,
                Tag = Tag,
                TagType = TagType,
                Parent = newParent,
                m_isExpanded = m_isExpanded,
                m_isChecked = m_isChecked
            };
            foreach (var c in Children)
                copy.Children.Add(c.Clone(copy));
            return copy;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
