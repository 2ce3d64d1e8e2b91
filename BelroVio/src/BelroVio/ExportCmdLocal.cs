/*
 * Performs the same static state reset as ExportCmd, but sets the local-export flag and records
 * the Revit file name through DataCenter.RecordRevFileName before calling ExecuteLocalExprot. It
 * implements no availability check of its own.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuadeZo;

namespace BelroVio
{
    /// <summary>
    /// 本地导出
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExportCmdLocal : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ExportMonitor.finishedWindow = null;
            DataCenter.cur3DViewNo = 0;
            DataCenter.exportViewIds = new List<int>();
            DataCenter.exportViewIds3D = new List<int>();
            Document document = commandData.Application.ActiveUIDocument.Document;
            DataCenter.m_bIsLocalExprot = true;
            DataCenter.m_document = document;
            DataCenter.RecordRevFileName(document);
            return new QuadeZoExport(commandData).ExecuteLocalExprot();
        }
    }
}
