/*
 * Resets the static export state in ExportMonitor and DataCenter and marks the run as a project
 * export rather than a local one. It then hands off to QuadeZoExport.ExecuteExprot and returns its
 * Result to Revit. The command is enabled only while the active graphical view is a 3D view.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuadeZo;

namespace BelroVio
{
    /// <summary>
    /// 导出模型（项目导出）
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExportCmd : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // These fields are static, so without this reset they would keep the values of an
            // earlier export.
            ExportMonitor.finishedWindow = null;
            DataCenter.cur3DViewNo = 0;
            DataCenter.exportViewIds = new List<int>();
            DataCenter.exportViewIds3D = new List<int>();
            DataCenter.m_bIsLocalExprot = false;
            DataCenter.m_document = commandData.Application.ActiveUIDocument.Document;
            return new QuadeZoExport(commandData).ExecuteExprot();
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Any exception, for example from a null ActiveUIDocument when no project is open,
            // makes the command unavailable.
            try
            {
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
