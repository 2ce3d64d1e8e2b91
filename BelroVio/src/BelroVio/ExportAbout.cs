/*
 * Shows a dialog with the add-in name and the ProductVersion read from the version resource of the
 * loaded assembly file. The command reports itself available at all times.
 */
using System.Diagnostics;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelroVio
{
    /// <summary>
    /// 关于
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExportAbout : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Location is the path of the assembly file this code was loaded from.
            string strVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            TaskDialog.Show("关于", "BelroVio" + System.Environment.NewLine + "版本：" + strVersion);
            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
    }
}
