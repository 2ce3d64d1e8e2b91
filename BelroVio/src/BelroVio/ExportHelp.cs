/*
 * Shows a fixed help dialog telling the user to click "export model" in a 3D view.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelroVio
{
    /// <summary>
    /// 帮助
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExportHelp : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            TaskDialog.Show("帮助", "在三维视图中点击“导出模型”，选择导出内容后导出。");
            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Unlike ExportCmd, this stays available even with no document or 3D view open.
            return true;
        }
    }
}
