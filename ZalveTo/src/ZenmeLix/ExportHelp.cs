/*
 * Revit command, always available, that forwards to the ExportHelp class in BelroVio.dll through
 * App.LoadCommand without an update check.
 */
using System;


using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;


namespace ZenmeLix
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExportHelp : IExternalCommand,IExternalCommandAvailability
    {
        public Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            // ExportHelp and ExportAbout are the only class names for which LoadCommand may reuse
            // the last DLL copy instead of making a new one.
            try { return (Result)ZalveTo.App.LoadCommand("BelroVio", "BelroVio", "ExportHelp", "Execute", new object[] { commandData, null, elements }); }
            catch (NullReferenceException e)
            {
                TaskDialog.Show("BelroVio", "执行外部命令失败：" + e.Message);
            }
            return Result.Failed;
        }
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
    }
}
