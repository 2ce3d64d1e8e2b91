/*
 * A generic tree whose node type N derives from TreeNode and has a parameterless constructor, so
 * the root and every child are created with new N(). The root starts with default content and null
 * NodeType. Children are added only through AddChild.
 */
using System.Collections.Generic;

namespace BelroVio
{
    /// <summary>
    /// 通用树：根节点在构造时创建，内容为空
    /// </summary>
    public class Tree<K, N> where N : Tree<K, N>.TreeNode, new()
    {
        public N Root { get; private set; }

        public Tree()
        {
            // Root is created only here; nothing else assigns it.
            Root = new N();
        }

        public N GetRoot()
        {
            return Root;
        }

        /// <summary>
        /// 删除根节点下的所有节点
        /// </summary>
        public void Clear()
        {
            // Only the root's direct child list is emptied; the root and its content stay.
            Root.childs.Clear();
        }

        public class TreeNode
        {
            public K content;
            public List<N> childs = new List<N>();
            /// <summary>
            /// 叶节点对应的类别名（如 "OST_Walls"），分组节点为 null
            /// </summary>
            public string NodeType;

            /// <summary>
            /// 新建并返回一个子节点
            /// </summary>
            public N AddChild()
            {
                // The new child is appended last, so GetChild indexes follow the order of AddChild
                // calls.
                N child = new N();
                childs.Add(child);
                return child;
            }

            public N GetChild(int index)
            {
                // An index outside 0..childs.Count-1 throws ArgumentOutOfRangeException.
                return childs[index];
            }

            public void SetValue(K value)
            {
                content = value;
            }
        }
    }
}
