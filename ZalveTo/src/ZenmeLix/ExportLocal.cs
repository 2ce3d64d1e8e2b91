/*
 * Revit command that forwards to the ExportCmdLocal class in BelroVio.dll without the update check
 * ExportCmd runs, and is offered only while the active graphical view is a 3D view.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace ZenmeLix
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExportLocal : IExternalCommand,IExternalCommandAvailability
    {
         public Result Execute(
           ExternalCommandData commandData,
           ref string message,
           Autodesk.Revit.DB.ElementSet elements)
        {
            // The class name passed differs from this class's own name and must match a type in
            // BelroVio.dll exactly; a new DLL copy is made on every call.
            try { return (Result)ZalveTo.App.LoadCommand("BelroVio", "BelroVio", "ExportCmdLocal", "Execute", new object[] { commandData, null, elements }); }
            catch (NullReferenceException e)
            {
                TaskDialog.Show("BelroVio", "执行外部命令失败：" + e.Message);
            }
            return Result.Failed;
        }
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            try
            {
                // Any exception here, such as one caused by having no active document, leaves the
                // command unavailable.
                if (applicationData.ActiveUIDocument.ActiveGraphicalView is View3D)
                    return true;
            }
            catch
            {
            }
            return false;
        }
    }
}
