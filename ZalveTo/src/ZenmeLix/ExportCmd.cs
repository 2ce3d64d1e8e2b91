/*
 * Revit command that first runs the self-update check and then forwards to the ExportCmd class in
 * BelroVio.dll. Success shows the success image. Declines, up-to-date results and abandoned
 * retries show nothing, and the other failures show the failure image with the message text. The
 * forwarded command runs whatever the update outcome, after any window is closed, and it is
 * offered only while the active graphical view is a 3D view.
 */
using System;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Windows;

namespace ZenmeLix
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExportCmd : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(
          ExternalCommandData commandData,
          ref string message,
          Autodesk.Revit.DB.ElementSet elements)
        {
            ZalveTo.Warning warningWindow;
            try
            {
                string updateMessage = "";
                // Runs before LoadCommand so that files written by a successful update are the
                // ones copied and loaded below.
                ZalveTo.App.NorsavanErrorCode errCode = ZalveTo.App.UpdateDll(commandData.Application, ref updateMessage);

                switch (errCode)
                {
                    case ZalveTo.App.NorsavanErrorCode.eOK:
                        {
                            warningWindow = new ZalveTo.Warning(1, "插件更新完毕");
                        }
                        break;
                    case ZalveTo.App.NorsavanErrorCode.eUserCancle:
                    case ZalveTo.App.NorsavanErrorCode.eMoreLate:
                    case ZalveTo.App.NorsavanErrorCode.eVersionSame:
                    // eNetDisconnection already went through the retry dialog in Update, so no
                    // further window is shown.
                    case ZalveTo.App.NorsavanErrorCode.eNetDisconnection:
                        {
                            warningWindow = null;
                        }
                        break;
                    case ZalveTo.App.NorsavanErrorCode.eServiceError:
                        {
                            warningWindow = new ZalveTo.Warning(0, "插件更新服务暂时无法访问，请稍后重试\n" + updateMessage);
                        }
                        break;
                    case ZalveTo.App.NorsavanErrorCode.eCopyFileError:
                        {
                            warningWindow = new ZalveTo.Warning(0, "拷贝文件发生错误，需要重启Revit\n" + updateMessage);
                        }
                        break;
                    case ZalveTo.App.NorsavanErrorCode.eZipError:
                        {
                            warningWindow = new ZalveTo.Warning(0, "解压失败\n" + updateMessage);
                        }
                        break;
                    // eServiceException, eNetFail and eUnknow all end up here.
                    default:
                        warningWindow = new ZalveTo.Warning(0, "自动更新出错\n" + updateMessage);
                        break;
                }
            }
            catch (Exception e)
            {
                // An exception thrown by the update path is shown the same way and does not stop
                // the forwarded command below.
                warningWindow = new ZalveTo.Warning(0, "自动更新出错\n" + e.Message);
            }

            if (warningWindow != null)
            {
                warningWindow.ShowDialog();
            }
            try { return (Result)ZalveTo.App.LoadCommand("BelroVio", "BelroVio", "ExportCmd", "Execute", new object[] { commandData, null, elements });}
            catch (NullReferenceException e)
            {
                TaskDialog.Show("BelroVio", "执行外部命令失败" + e.Message);
            }
            return Result.Failed;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            try
            {
                // With no open document ActiveUIDocument is null, so this chain throws and the
                // catch makes the command unavailable.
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
