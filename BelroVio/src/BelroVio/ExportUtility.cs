/*
 * Static helpers shared by the export code. They cover counting elements, choosing and exclusively
 * opening the output zip, converting feet to millimetres, building material ids, and spotting
 * unplaced rooms. CreateLockFile stores the chosen path in ProgramConfig.JsonFileName.
 * GetMaterialId reads the current link state from ExportMonitor.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace BelroVio
{
    /// <summary>
    /// 导出用的工具函数
    /// </summary>
    public static class ExportUtility
    {
        /// <summary>
        /// 文档中可找到的构件数量（非类型构件）
        /// </summary>
        public static int CountElementNumInDoc(Document doc)
        {
            // Counts every non-type element in the whole document, not only those visible in a
            // view.
            return new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements().Count;
        }

        /// <summary>
        /// 选择 zip 保存路径并独占打开该文件。返回 1：已打开，fs 为文件流，info 为所在文件夹；
        /// 返回 0：用户取消，fs 为 null；返回 2：文件无法打开，已提示，调用方重新选择
        /// </summary>
        public static int CreateLockFile(string suggestedName, out string info, out FileStream fs)
        {
            info = "";
            fs = null;
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.Filter = "zip(*.zip)|*.zip";
                dialog.FileName = suggestedName;
                // Cancelling or closing the dialog returns 0 with fs null and info "".
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return 0;
                }
                try
                {
                    // FileMode.Create truncates an existing file, and FileShare.None keeps others
                    // from opening it until the caller disposes fs, which the caller owns.
                    fs = new FileStream(dialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                }
                catch (UnauthorizedAccessException e)
                {
                    TaskDialog.Show("错误", "指定的文件没有所要求的权限：" + e.Message);
                    // Returns 2 so the caller can show the dialog again; exceptions of other types
                    // are not caught here.
                    return 2;
                }
                catch (IOException e)
                {
                    TaskDialog.Show("错误", "指定的文件正在使用中：" + e.Message);
                    return 2;
                }
                // Set only on success, so a cancelled or failed choice leaves the previous
                // JsonFileName in place.
                ProgramConfig.JsonFileName = dialog.FileName;
                info = Path.GetDirectoryName(dialog.FileName);
                return 1;
            }
        }

        public static double Feet2mm(double value)
        {
            // One foot is exactly 304.8 mm, e.g. 10 ft gives 3048 mm.
            return value * 304.8;
        }

        /// <summary>
        /// 材质记录使用的材质 Id，链接文件中加上链接 Id 前缀
        /// </summary>
        public static string GetMaterialId(ElementId id)
        {
            string strId = id.ToString();
            // Inside a link, link id 123 and material 456 give "123_456", so the same material id
            // from two links yields different strings.
            if (ExportMonitor.IsInLinkedFile)
            {
                strId = ExportMonitor.RvtLinkId.ToString() + "_" + strId;
            }
            return strId;
        }

        /// <summary>
        /// 未放置的房间：没有位置或面积为 0
        /// </summary>
        public static bool IsRoomUnPlaced(Room room)
        {
            // A room with a location but an area of exactly 0 also counts as unplaced.
            return room.Location == null || room.Area == 0;
        }
    }
}
