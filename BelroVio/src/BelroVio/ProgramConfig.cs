namespace BelroVio
{
    /// <summary>
    /// 当前导出的文件名与路径
    /// </summary>
    public static class ProgramConfig
    {
        /// <summary>
        /// 当前视图的输出：本地导出为 zip 的完整路径，项目导出为服务器上的模型名
        /// </summary>
        public static string JsonFileName = "";

        /// <summary>
        /// 本地导出的保存文件夹（主窗口的路径框）
        /// </summary>
        public static string JsonFilePath = "";

        /// <summary>
        /// 用户填写的模型名称
        /// </summary>
        public static string UserFileName = "";

        /// <summary>
        /// Revit 文件路径；未记录时为 null（Path.GetDirectoryName 对 null 返回 null，对空串会抛出异常）
        /// </summary>
        public static string RvtFileName;

        public static void InitConfig()
        {
        }
    }
}
