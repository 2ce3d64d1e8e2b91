/*
 * Builds a tree of string-labelled nodes for the document's mechanical, electrical and plumbing
 * model data, each node holding its label in content. Nodes find direct children by label and
 * gather element ids into a set.
 */
using System.Collections.Generic;
using BelroVio;

namespace GalveVan
{
    /// <summary>
    /// 储存当前文档的机械,电气,管道的模型信息
    /// </summary>
    public class RevitMEPInfo : Tree<string, RevitMEPInfo.MEPNode>
    {
        public RevitMEPInfo()
        {
        }


        /// <summary>
        /// 当前节点(BaseNode)下包含，类名，id集合，子类名
        /// </summary>
        public class MEPNode : Tree<string, MEPNode>.TreeNode
        {
            /// <summary>
            /// id集合
            /// </summary>
            public HashSet<string> hsEleId;

            public MEPNode() : base()
            {

            }

            public MEPNode(string strCategory) : base()
            {
                this.content = strCategory;
            }

            /// <summary>
            /// Checks direct children only, not deeper descendants. Returns the first child whose
            /// content equals key, or null when none match.
            /// </summary>
            public MEPNode GetChildsNode(string key)
            {
                foreach (var item in this.childs)
                {
                    if (item.content == key)
                    {
                        return item;
                    }
                }
                return null;
            }

            public string GetChildsContent(string key)
            {
                var eleNode = this.GetChildsNode(key);
                // A matching child's content equals key, so the result is either key itself or an
                // empty string when no child has that label.
                if (eleNode == null)
                {
                    return string.Empty;
                }
                return eleNode.content;
            }

            public void AddElementId(string id)
            {
                // The set is created on the first add, so hsEleId stays null until an id is added.
                // Duplicate ids are kept only once.
                if (hsEleId == null)
                {
                    hsEleId = new HashSet<string>();
                }
                hsEleId.Add(id);
            }
        }
    }
}
