/*
 * A flat tree row linked to its parent through ParentId. The static getters each take a Tree and
 * return one member, so they can be passed where a Func<Tree, T> is expected.
 */
namespace BelroVio.Model
{
    /// <summary>
    /// 视图树的一行：ParentId 为 0 表示根；ElementId 为 -1 表示只用于分组的文件夹。
    /// </summary>
    public class Tree
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ParentId { get; set; }
        public int ElementId { get; set; }

        public Tree(int id, string name, int parentId, int elementId)
        {
            Id = id;
            Name = name;
            ParentId = parentId;
            ElementId = elementId;
        }

        public static string GetName(Tree tree) { return tree.Name; }
        public static int GetID(Tree tree) { return tree.Id; }
        public static int GetParentId(Tree tree) { return tree.ParentId; }
        public static int GetElementId(Tree tree) { return tree.ElementId; }
    }
}
