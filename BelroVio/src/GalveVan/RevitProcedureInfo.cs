/*
 * Builds a tree of string-labelled process category nodes, each holding its category in content
 * and able to check whether a direct child carries a given category.
 */
using BelroVio;

namespace GalveVan
{
    /// <summary>
    /// 工艺类别树
    /// </summary>
    public class RevitProcedureInfo : Tree<string, RevitProcedureInfo.ProcedureNode>
    {
        public RevitProcedureInfo()
        {
        }

        /// <summary>
        /// 工艺分类节点
        /// </summary>
        public class ProcedureNode : Tree<string, ProcedureNode>.TreeNode
        {
            public ProcedureNode() : base()
            {

            }

            public ProcedureNode(string strCategory) : base()
            {
                this.content = strCategory;
            }

            /// <summary>
            /// 根据类型获取子节点
            /// </summary>
            /// <param name="strCategory"></param>
            /// <returns></returns>
            public string GetChildsContent(string strCategory)
            {
                // Null or empty input returns an empty string without scanning. Otherwise the
                // first direct child whose content equals strCategory returns that same string, so
                // a non-empty result only confirms that such a child exists.
                if (!string.IsNullOrEmpty(strCategory))
                {
                    foreach (var item in this.childs)
                    {
                        if (item.content == strCategory)
                        {
                            return item.content;
                        }
                    }
                }
                return string.Empty;
            }
        }
    }
}
