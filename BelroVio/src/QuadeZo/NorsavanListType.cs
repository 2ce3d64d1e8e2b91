/*
 * Integer codes for node kinds; Curve has no explicit value, so it follows PatternNode as 5.
 */
namespace QuadeZo
{
    /// <summary>
    /// QuadeZo.insertType 记录的节点类型（ExportContext、ExportAddtion 传入的整数即这些值）
    /// </summary>
    public enum NorsavanListType
    {
        AddSymbolPushNode = 0,
        PopNode = 1,
        MaterialNode = 2,
        Face = 3,
        PatternNode = 4,
        Curve
    }
}
