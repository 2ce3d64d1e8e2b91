/*
 * Builds the initial rows of the export settings list and an empty export log collection for the
 * main window to bind to.
 */
using BelroVio.Model;
using System.Collections.ObjectModel;

namespace BelroVio.ViewModel
{
    public class MainViewModel
    {
        /// <summary>
        /// 行号固定：Main 的 IsExport… 属性和 QuadeZoExport 的 INI 键按下标 2 到 8 读取。
        /// 0、1 两行是每次导出都做的，始终勾选。
        /// </summary>
        public ObservableCollection<ExportSetting> ExportSettings { get; set; } = new ObservableCollection<ExportSetting>
        {
            new ExportSetting(true, false, "数据收集", ""),
            new ExportSetting(true, false, "导出分组", ""),
            new ExportSetting(false, true, "纹理贴图", ""),
            new ExportSetting(false, true, "系统树", ""),
            new ExportSetting(false, true, "空间树", ""),
            new ExportSetting(false, true, "专业树", ""),
            new ExportSetting(false, true, "CAD链接文件", ""),
            new ExportSetting(false, true, "轴网", ""),
            new ExportSetting(false, true, "平面视图", "")
        };

        public ObservableCollection<ExportLog> ExportLogs { get; set; } = new ObservableCollection<ExportLog>();
    }
}
