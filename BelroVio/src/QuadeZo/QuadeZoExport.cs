/*
 * Exports Revit 3D views, either to an online service with login, model creation and resumable
 * progress, or to local zip files. Both entry methods first check that the active view is a 3D
 * view listed by the browser organisation and rebuild the 3D and plane view trees. They then show
 * the login or main window and loop over the chosen 3D view ids, reinitialising DataCenter,
 * activating each view and calling BeginExport, which runs the staged pipeline. The INI section
 * 文件属性 is the shared state: InitExportSetting and the view loop write choices and per-view
 * progress into it, and Login, the resume path and several stages read them back. Once the try
 * block is entered, failures go through ExprotCollapse, and the finally block disposes DataCenter
 * and clears temp files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using GalveVan;
using System.Diagnostics;
using System.Windows.Interop;
using BelroVio;
using BelroVio.Common;
using BelroVio.View;
using BelroVio.Model;

namespace QuadeZo
{
    /// <summary>
    /// Holds the document, UI application and main window for one export command, plus the resume
    /// position (big step, small step, continue flag) that Login fills in and ExecuteExprot
    /// consumes for the first view only.
    /// </summary>
    class QuadeZoExport
    {
        Document m_doc;
        //导出步骤
        List<string> m_stepsNeedExport;
        //软件窗口
        BelroVio.View.Main m_mainWindow;
        //APP
        Autodesk.Revit.UI.UIApplication m_uiApplication;
        /// <summary>
        /// 记录导出到当前指数
        /// </summary>
        int m_nBigStep;
        //弹出软件之前是否进度自动登录
        bool canAutoLogin = true;

        /// <summary>
        /// -1 is the small-step value every stage receives when it is not resumed part-way.
        /// BeginExport and ExecuteExprot reset it to -1 after use.
        /// </summary>
        int m_nSmallStep = -1;

        /// <summary>
        /// 上一次是否继续执行
        /// </summary>
        bool needContinue = false;
        /// <summary>
        /// Set by Login from ThreadUpload.IsContinueExprot. Only ContinueExport makes the first
        /// view's InitExprot run in continue mode; Restart also sets needContinue but still starts
        /// that view fresh.
        /// </summary>
        BelroVio.Common.ThreadUpload.ExprotType m_exprotType;

        /// <summary>
        /// Both the document and the UI application come from the active UI document at
        /// construction. Later view switches therefore act on that same document.
        /// </summary>
        public QuadeZoExport(ExternalCommandData commandData)
        {
            m_doc = commandData.Application.ActiveUIDocument.Document;
            m_uiApplication = commandData.Application;
        }

        /// <summary>
        /// Online export. It runs the precondition checks, builds the view trees and calls Login,
        /// which either leaves a main window with the user's choices or sets up a resume from the
        /// INI. It then exports every chosen 3D view in turn and finally shows the finished window
        /// with the view count.
        /// </summary>
        public Result ExecuteExprot()
        {
            // An unsaved document has an empty PathName, so its name becomes "未命名 " plus a
            // yyyyMMdd-HHmmss timestamp and ".rvt". A saved one uses the file name without its
            // extension.
            if (m_doc.PathName == null || m_doc.PathName == "")
                DataCenter.modelName = "未命名 " + DateTime.Now.ToString("yyyyMMdd-HHmmss")+ ".rvt";
            else
            DataCenter.modelName = Path.GetFileNameWithoutExtension(m_doc.PathName);
            // Both checks show their own warning and return Cancelled before any login or INI
            // writing happens.
            if (!ActiveViewIsView3D())
                return Result.Cancelled;
            if (!IsActiveViewInOrg())
                return Result.Cancelled;

            /**初始化导出模型树相应的属性**/
            Init3DExportTree();
            // The trees are rebuilt from the current browser organisation on every run, before any
            // login or main window opens. If Login returns false, the command ends as Succeeded
            // rather than Cancelled.
            InitPlaneExportTree();
            /**登录软件首页**/
            if (!Login())
                return Result.Succeeded;

            try
            {
                if (!needContinue)
                {
                    // Fresh export: view ids and settings come from the main window. The model
                    // name is saved to the INI after InitExprot, so a later resume can reuse it.
                    DataCenter.exportViewIds = m_mainWindow.elementIds;
                    BralaVo.NorsavanMaterial.s_IsExportModelTextrue = m_mainWindow.IsExportModelTextrue;
                    InitExportSetting();
                    DataCenter.exportViewIds3D = m_mainWindow.elementIds3D;
                }
                else
                {
                    //判断wei导出的三维视图
                    string[] file3d = INIMethod.INIHelper.GetINISection("文件属性");
                    // Each section entry reads as "key=value". For an entry such as
                    // "三维场景-12345=false", the id 12345 after the dash is added as a view still to
                    // export; entries ending in true are skipped.
                    foreach (var m in file3d)
                    {
                        if (m.Contains("三维场景-"))
                        {
                            if (m.Split(Convert.ToChar("="))[1] == "false")
                                DataCenter.exportViewIds3D.Add(int.Parse(m.Split(Convert.ToChar("="))[0].Split(Convert.ToChar("-"))[1]));
                        }
                    }
                    //纹理贴图
                    if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "纹理贴图", "") == "true")
                        BralaVo.NorsavanMaterial.s_IsExportModelTextrue = true;
                    else
                        BralaVo.NorsavanMaterial.s_IsExportModelTextrue = false;
                }



                // A resumed or restarted run has no main window; its settings, as the INI holds them
                // now, are written again into each fresh view's INI.
                string[] resumedSettings = INIMethod.INIHelper.GetINISection("文件属性");
                // Views are exported one after another. Each pass reinitialises DataCenter,
                // switches the active view and runs every stage for that view. Only the first
                // view of a resumed run continues; later views start fresh.
                foreach (var v in DataCenter.exportViewIds3D)
                {
                    // GetElement with the stored integer id finds the view. The title split and
                    // ActiveView assignment below expect this to be a View.
                    View view3d = m_doc.GetElement(new ElementId(v)) as View;
                    // Continue mode is passed to InitExprot only while needContinue is still set,
                    // which holds for the first view alone, and only for a ContinueExport resume.
                    bool bContinue = needContinue && m_exprotType == BelroVio.Common.ThreadUpload.ExprotType.ContinueExport;
                    InitExprot(view3d, bContinue);
                    // With no main window, the settings captured before the loop are written back
                    // key by key. Each is split at its first '=', so values may themselves contain
                    // '='. 模型解析完成 is then reset to false for this view.
                    if (!bContinue && m_mainWindow == null)
                    {
                        foreach (string setting in resumedSettings)
                            INIMethod.INIHelper.WriteIniKey("文件属性", setting.Substring(0, setting.IndexOf('=')), setting.Substring(setting.IndexOf('=') + 1));
                        INIMethod.INIHelper.WriteIniKey("文件属性", "模型解析完成", "false");
                    }
                    // On a fresh run the model name is recorded for every view. On the first view
                    // of a resume, the name Login read from the INI is left as it is.
                    if (!needContinue)
                        INIMethod.INIHelper.WriteIniKey("文件属性", "模型名称", ProgramConfig.UserFileName);
                    //确定三维场景循环到第几个三维视图了
                    for (int n = 0; n < DataCenter.exportViewIds3D.Count; n++)
                    {
                        // Marks each 3D view as done or pending in the INI. cur3DViewNo is
                        // incremented only after this loop, so the current view is still false.
                        // For example, with three ids and cur3DViewNo at 1, index 0 is written
                        // true and indices 1 and 2 false; a later resume reads the false ones
                        // back.
                        if (n < DataCenter.cur3DViewNo)
                        {
                            INIMethod.INIHelper.WriteIniKey("文件属性", "三维场景-" + DataCenter.exportViewIds3D[n], "true");
                        }
                        else
                        {
                            INIMethod.INIHelper.WriteIniKey("文件属性", "三维场景-" + DataCenter.exportViewIds3D[n], "false");
                        }
                    }

                    // On a resume, the step list was already rebuilt from the INI during Login. It
                    // is kept for every view, since there is no main window to read choices from.
                    if (!needContinue && m_mainWindow != null)
                        InitExportSetting();

                    // ExprotElement exports m_doc.ActiveView, so the view must be switched before
                    // BeginExport. The name and counter are read by DataCenter for this view.
                    m_uiApplication.ActiveUIDocument.ActiveView = view3d;
                    DataCenter.cur3DViewName = view3d.Title;
                    DataCenter.cur3DViewNo++;

                    //设置当前项目 Json 文件名称********BEGIN*****************//
                    ProgramConfig.JsonFileName = ProgramConfig.UserFileName + "-" + view3d.Title.Split(Convert.ToChar(":"))[1].TrimStart();
                    if (!needContinue)
                    {
                        //链接新的模型
                        string errCode = "";
                        // A new server model is created for every freshly started view, so each 3D
                        // view gets its own model key. The first view of a resume skips this and
                        // keeps the key Login loaded or created.
                        var createModelRes = NetMethods.CreateModel(ProgramConfig.JsonFileName, ref errCode);
                        // A null result means the request itself failed. A warning is shown and,
                        // as for the failures below, the command is cancelled.
                        if (createModelRes == null)
                        {
                            LogManager.Info("创建模型失败：" + errCode);  //中文字符串已处理    
                            Warning warning = new Warning(3, "创建模型失败," + errCode);
                            DataCenter.openingWindows.Add(warning);
                            warning.ShowDialog();
                            DataCenter.openingWindows.Remove(warning);
                            return Result.Cancelled;
                        }
                        else
                        {
                            if (createModelRes.code != "SUCCESS")
                            {
                                // ACCOUNT_NO_EXIST gets its own expired-token message. Any other
                                // non-SUCCESS code shows the server message, and both cases cancel
                                // the whole command, leaving later views unexported.
                                if (createModelRes.code == "ACCOUNT_NO_EXIST") //accenss token failed.
                                {
                                    LogManager.Info("创建模型失败,token已过期");  //中文字符串已处理    
                                    Warning warning = new Warning(3, "token已过期，请重新登录！");
                                    DataCenter.openingWindows.Add(warning);
                                    warning.ShowDialog();
                                    DataCenter.openingWindows.Remove(warning);
                                    return Result.Cancelled;
                                }

                                LogManager.Info("创建模型失败：" + createModelRes.message);  //中文字符串已处理    
                                string warningStr = "创建模型失败：\n" + createModelRes.message;
                                Warning warning2 = new Warning(3, warningStr);
                                DataCenter.openingWindows.Add(warning2);
                                warning2.ShowDialog();
                                DataCenter.openingWindows.Remove(warning2);


                                return Result.Cancelled;
                            }
                            // The key is persisted to the INI so a resumed run can read it back
                            // instead of creating a new model.
                            NetMethods.modelKey = createModelRes.data.modelKey;
                            INIMethod.INIHelper.WriteIniKey("文件属性", "模型Key", NetMethods.modelKey);
                        }
                    }

                    // For the first view of a resume these are the positions from
                    // IsContinueExprot. The resets below make every later view run all stages from
                    // the start.
                    BeginExport(m_nBigStep, m_nSmallStep);

                    m_nBigStep = 0;
                    m_nSmallStep = -1;
                    needContinue = false;
                }

                // The finished window is registered in openingWindows while shown, so
                // ExprotCollapse could close it. Its header takes the number of 3D views in the
                // list.
                DataCenter.openingWindows.Add(ExportMonitor.finishedWindow);
                ExportMonitor.finishedWindow.SetHeader(DataCenter.exportViewIds3D.Count());
                ExportMonitor.finishedWindow.ShowDialog();
                DataCenter.openingWindows.Remove(ExportMonitor.finishedWindow);
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                // A user cancellation also wipes the temp folder (ClearTempFile(true)). Other
                // errors keep it so a later run can detect the unfinished export. Both return
                // Failed.
                ExprotCollapse(e);
                //5.10导出失败时清除文件夹下scene的文件(不包括Media/、修改时间、open.txt、错误信息.txt)
                if (e.Message == "用户已取消")
                {
                    DataCenter.ClearTempFile(true);
                    return Result.Failed;
                }
                else
                {
                    return Result.Failed;
                }
            }
            finally
            {
                try
                {
                    //关闭非托管内存
                    DataCenter.DisposInstance();
                    // Runs on every exit from the try, including the Cancelled returns. The folder
                    // is fully cleared only when the INI says model parsing finished; otherwise
                    // ClearTempFile(false) keeps it for a resume. Only IOException is caught here.
                    if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "模型解析完成", "") == "true")
                    {
                        DataCenter.ClearTempFile(true);
                    }
                    else
                    {
                        DataCenter.ClearTempFile(false);
                    }
                }
                catch (IOException e)
                {
                    LogManager.Info("pjbLog:Error ExportCmd->Execute");
                }
            }
        }


        /// <summary>
        /// Closes every static writer stream that is open, then finishes the upload thread. Each
        /// writer's stream is also null-checked because a writer has no open stream before its
        /// first entry and after FinishFile.
        /// </summary>
        private void CloseFile()
        {
            // The log is closed before the writers. The upload thread's Finish is called last,
            // after every writer stream is closed.
            LogManager.Close();
            if (BralaVo.NorsavanComponent.s_ComponentWriter != null && BralaVo.NorsavanComponent.s_ComponentWriter.WriterStream != null)
            {
                BralaVo.NorsavanComponent.s_ComponentWriter.WriterStream.Close();
            }
            if (BralaVo.NorsavanGeometry.s_GeometryWriter != null && BralaVo.NorsavanGeometry.s_GeometryWriter.WriterStream != null)
            {
                BralaVo.NorsavanGeometry.s_GeometryWriter.WriterStream.Close();
            }
            if (BralaVo.NorsavanMaterial.s_MaterialWriter != null && BralaVo.NorsavanMaterial.s_MaterialWriter.WriterStream != null)
            {
                BralaVo.NorsavanMaterial.s_MaterialWriter.WriterStream.Close();
            }
            if (BralaVo.NorsavanProperty.s_PropertyWriter != null && BralaVo.NorsavanProperty.s_PropertyWriter.WriterStream != null)
            {
                BralaVo.NorsavanProperty.s_PropertyWriter.WriterStream.Close();
            }
            if (BralaVo.NorsavanNode.s_NodeWriter != null && BralaVo.NorsavanNode.s_NodeWriter.WriterStream != null)
            {
                BralaVo.NorsavanNode.s_NodeWriter.WriterStream.Close();
            }
            if (NorsavanManagerElementGroup.m_ThreadUpload != null)
            {
                NorsavanManagerElementGroup.m_ThreadUpload.Finish();
            }
        }



        //导出出现错误时的处理
        private void ExprotCollapse(Exception e)
        {
            // Logs the message and stack, then closes every window still registered in
            // openingWindows so no modal dialog stays open behind the warning.
            LogManager.Info("导出失败： " + e.Message + " " + e.StackTrace);

            foreach (Window w in DataCenter.openingWindows)
            {
                w.Close();
            }
            CloseFile();

            Window warning;

            // The warning text and kind are picked by exact message match. Cancellation (kind 1),
            // insufficient subscription space and poor network (both kind 4) get specific texts.
            // Any other or empty message gets the generic retry text.
            if (!String.IsNullOrEmpty(e.Message))
            {
                if (e.Message == "用户已取消")
                {
                    LogManager.Error("导出遇到错误：", e.Message, ExportMonitor.GetProcessingId());
                    warning = new Warning(1, "模型导出失败," + e.Message);
                }
                else if (e.Message == "导出失败！订阅账户空间容量不足！")
                    warning = new Warning(4, "导出失败！订阅账户空间容量不足！");
                else if (e.Message == "导出失败！网络状态不佳！")
                    warning = new Warning(4, "导出失败！网络状态不佳！");
                else warning = new Warning(1, "模型导出失败，请尝试重新导出");
            }
            else warning = new Warning(1, "模型导出失败，请尝试重新导出");

            // Shown modally after CloseFile, so the export streams are already closed while the
            // user reads it.
            warning.ShowDialog();
        }




        /// <summary>
        /// 本地导出文件
        /// </summary>
        /// <returns></returns>
        public Result ExecuteLocalExprot()
        {
            if (m_doc.PathName == null || m_doc.PathName == "")
                DataCenter.modelName = "未命名 " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".rvt";
            else
            DataCenter.modelName = Path.GetFileNameWithoutExtension(m_doc.PathName);
            if (!ActiveViewIsView3D())
                return Result.Cancelled;

            if (!IsActiveViewInOrg())
                return Result.Cancelled;

            /**初始化导出模型树相应的属性**/
            Init3DExportTree();
            InitPlaneExportTree();
            /**登录软件首页**/
            if (!LocalMainWindowLogin())
                return Result.Succeeded;

            // Unlike the online path, these are read once before the loop. There is no resume, so
            // every view uses the same main window choices.
            DataCenter.exportViewIds = m_mainWindow.elementIds;
            DataCenter.exportViewIds3D = m_mainWindow.elementIds3D;

            BralaVo.NorsavanMaterial.s_IsExportModelTextrue = m_mainWindow.IsExportModelTextrue;


            try
            {
                foreach (var v in DataCenter.exportViewIds3D)
                {
                    View view3d = m_doc.GetElement(new ElementId(v)) as View;

                    // Every view starts fresh (continue flag false), and InitExportSetting
                    // rebuilds the step list and INI choices for it.
                    InitExprot(view3d, false);
                    InitExportSetting();

                    m_uiApplication.ActiveUIDocument.ActiveView = view3d;
                    DataCenter.cur3DViewNo++;
                    DataCenter.cur3DViewName = view3d.Title;
                    
                    //获取保存JOSN文件到指定文件夹，文件名字等于zip文件名
                    ProgramConfig.JsonFileName = Path.Combine(ProgramConfig.JsonFilePath, m_mainWindow.modelName.Text + "-" + view3d.Title.Split(Convert.ToChar(":"))[1].TrimStart() + ".zip");
                    try
                    {
                        // FileMode.Create truncates an existing zip of the same name. If opening
                        // fails, a dialog is shown and the export ends as failed.
                        DataCenter.zipFileStream = new FileStream(ProgramConfig.JsonFileName,
                                                                  FileMode.Create,
                                                                  FileAccess.Write,
                                                                  FileShare.None);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        TaskDialog.Show("错误", "指定的文件没有所要求的权限：" + e.Message);
                        return Result.Failed;
                    }
                    catch (IOException e)
                    {
                        TaskDialog.Show("错误", "指定的文件正在使用中：" + e.Message);
                        return Result.Failed;
                    }
                    // Defaults run all stages from stage 0 with small step -1.
                    BeginExport();
                    // Clearing the material id set after each view means the next view's zip does
                    // not start with materials recorded for the previous one.
                    BralaVo.NorsavanMaterial.s_MaterialIDSet.Clear();
                }

                DataCenter.openingWindows.Add(ExportMonitor.finishedWindow);
                ExportMonitor.finishedWindow.SetHeader(DataCenter.exportViewIds3D.Count());
                ExportMonitor.finishedWindow.ShowDialog();
                DataCenter.openingWindows.Remove(ExportMonitor.finishedWindow);

                return Result.Succeeded;
            }
            catch (Exception e)
            {
                //导出出现错误时的处理事件
                ExprotCollapse(e);

                // Any exception, including the permission and in-use cases not caught above, goes
                // through ExprotCollapse and ends the command as Failed.
                return Result.Failed;
            }
            finally
            {
                try
                {
                    //关闭非托管内存
                    DataCenter.DisposInstance();

                    // The local path always clears the temp folder fully, since there is nothing
                    // to resume.
                    DataCenter.ClearTempFile(true);
                }
                catch (IOException e)
                {
                    LogManager.Info("pjbLog:Error ExecuteLocal->Execute");
                }
            }
        }




        //本地导出时首页的登录
        private bool LocalMainWindowLogin()
        {
            // Both helpers expect a View3D; ActiveViewIsView3D has already confirmed that before
            // this runs.
            string detailLevelStr = GetDetailLevel(m_doc.ActiveView as View3D);
            string displayStyleStr = GetDisplayStyle(m_doc.ActiveView as View3D);
            // The main window gets the model name, the labels for the active view, and the folder
            // of ProgramConfig.RvtFileName as its fourth argument.
            m_mainWindow = new Main(DataCenter.modelName, detailLevelStr, displayStyleStr, Path.GetDirectoryName(ProgramConfig.RvtFileName));
            var helper = new WindowInteropHelper(m_mainWindow);
            // Owning the WPF window by the host process's main window keeps it in front of the
            // host window while modal.
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            m_mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DataCenter.openingWindows.Add(m_mainWindow);
            m_mainWindow.ShowDialog();
            DataCenter.openingWindows.Remove(m_mainWindow);

            // Only an Exit state stops the export; any other closing state counts as consent to
            // export.
            if (m_mainWindow.state == Main.State.Exit)
                return false;
            else
                return true;
        }


        /// <summary>
        /// Runs the export stages for the active view as a chain of ifs. Each stage increments
        /// nBigStep so the next if also runs, letting a resume start at any stage and continue to
        /// the end. Stages: 0 file attributes, 1 elements plus model trees, 2 plan views, 3 upload
        /// flag, 4 finish.
        /// </summary>
        private void BeginExport(int nBigStep = 0, int nSmallStep = -1)
        {
            DataCenter.CreateDlg(m_stepsNeedExport);
            // Picks the progress step for the starting stage. 0, 1 or below show step 0; 2 shows
            // the 平面视图 step; 3 shows the step after it, or index 2 when it is absent; 4 shows the
            // upload-wait step. For example, with steps 数据收集, 导出分组, 空间树, 平面视图, 等待文件上传完成, stage 3
            // shows step 4.
            if (nBigStep <= 1)
                DataCenter.SetStep(0);
            else if (nBigStep <= 2)
            {
                int iIndex = m_stepsNeedExport.IndexOf("平面视图");
                if (iIndex > 0)
                    DataCenter.SetStep(iIndex);
            }
            else if (nBigStep <= 3)
            {
                int iIndex = m_stepsNeedExport.IndexOf("平面视图");
                if (iIndex > 0)
                    DataCenter.SetStep(iIndex + 1);
                else
                    DataCenter.SetStep(2);
            }
            else if (nBigStep <= 4)
            {
                int iNeedDoIndex = m_stepsNeedExport.IndexOf("等待文件上传完成");
                if (iNeedDoIndex > 0)
                    DataCenter.SetStep(iNeedDoIndex);
            }
            // A new upload thread is created for each online view on the temp output folder. Local
            // exports leave it unset, which CloseFile checks before calling Finish.
            if (!DataCenter.m_bIsLocalExprot)
                NorsavanManagerElementGroup.m_ThreadUpload = new BelroVio.Common.ThreadUpload(DataCenter.TmpOutputDir);

            if (nBigStep == 0)
            {
                LogManager.Info("第一步:写操作");
                ExprotFileAttribute();
                nBigStep += 1;
                DataCenter.CheckUploadThread();
            }

            // Model trees are flushed only here, right after element export. A run resumed at
            // stage 2 or later does not flush them again.
            if (nBigStep == 1)
            {
                LogManager.Info("第二步:执行构件导出");
                ExprotElement(nSmallStep);
                nBigStep += 1;
                // The resume small step applies only to the first stage that runs; every following
                // stage gets -1.
                nSmallStep = -1;
                DataCenter.CheckUploadThread();
                ExprotModelTree();
            }

            if (nBigStep == 2)
            {
                LogManager.Info("第三步:执行dwg导出");
                ExprotDwg(nSmallStep);
                nBigStep += 1;
                nSmallStep = -1;
                DataCenter.CheckUploadThread();
            }

            if (nBigStep == 3)
            {
                LogManager.Info("第四步:模型树的导出");
                // Sets the Upload key of section 单文件 to false in the INI.
                INIMethod.INIHelper.WriteIniKey("单文件","Upload","false");
                nBigStep += 1;
                DataCenter.CheckUploadThread();
            }

            // A starting value above 4 runs no stage, although the progress dialog and upload
            // thread are still created.
            if (nBigStep == 4)
            {
                LogManager.Info("第五步:等待结束");
                ExprotFinish();
                LogManager.Info("第五步:完成");


            }
        }

        /// <summary>
        /// Stamps the marker through the UI application before DataCenter's own finishing step.
        /// </summary>
        private void ExprotFinish()
        {
            DataCenter.StampMarker(m_uiApplication);
            DataCenter.ExprotFinish();
        }

        private void InitExprot(View view3d, bool bContinueExport = false)
        {
            // DataCenter.Begin receives the view's display style and the continue flag, so it must
            // run before the INI writes that follow.
            DataCenter.Begin(m_doc, view3d.DisplayStyle, bContinueExport);

            string sLastWriteTime = "";
            // An unsaved document has no file, so the modification time is written as an empty
            // string.
            if (!string.IsNullOrEmpty(m_doc.PathName))
            {
                FileInfo info = new FileInfo(m_doc.PathName);
                sLastWriteTime = info.LastWriteTime.ToString();
            }
            INIMethod.INIHelper.WriteIniKey("文件属性", "修改时间", sLastWriteTime);
            
            INIMethod.INIHelper.WriteIniKey("文件属性", "Title", m_doc.Title);
        }

        /// <summary>
        /// 登录函数
        /// </summary>
        /// <returns></returns>
        private bool Login()
        {
            string detailLevelStr = GetDetailLevel(m_doc.ActiveView as View3D);
            string displayStyleStr = GetDisplayStyle(m_doc.ActiveView as View3D);


            //开启登录窗口
            var login = new BelroVio.Login(canAutoLogin);
            var helper = new WindowInteropHelper(login);
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            login.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DataCenter.openingWindows.Add(login);
            login.ShowDialog();
            DataCenter.openingWindows.Remove(login);

            // The login window leaves an empty token or "exit" when the user did not sign in, and
            // both make Login return false.
            if (UserInfoMethod.accessToken != "" && UserInfoMethod.accessToken != "exit") //UserInfo.cs
            {
                string strModelName;
                if (m_doc.PathName == null || m_doc.PathName == "")
                    strModelName = "";
                else
                    strModelName = Path.GetFileNameWithoutExtension(m_doc.PathName);
                // Examines the previous export state for this document and writes the stage and
                // small step to resume from into the two fields by reference.
                m_exprotType = BelroVio.Common.ThreadUpload.IsContinueExprot(m_doc, ref m_nBigStep, ref m_nSmallStep);
                if (m_exprotType == BelroVio.Common.ThreadUpload.ExprotType.ContinueExport)
                {
                    Warning warning = new Warning(0, "检测到上一次模型未正常导出！\n是否继续导出该模型？");
                    DataCenter.openingWindows.Add(warning);
                    warning.ShowDialog();
                    DataCenter.openingWindows.Remove(warning);
                    if (warning.confirm)
                    {
                        needContinue = true;
                        // On a resume the model key is taken from the INI, and the step list is
                        // rebuilt from the saved choices rather than from a main window, which
                        // stays null.
                        NetMethods.modelKey = INIMethod.INIHelper.GetIniKeyValue("文件属性", "模型key", "");
                        // The fixed order here (two base steps, the chosen trees, 轴网, 平面视图, then
                        // the upload wait) matches InitExportSetting. BeginExport finds stages by
                        // these names.
                        m_stepsNeedExport = new List<string>
                        {
                            "数据收集",
                            "导出分组"
                        };
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "空间树", "") == "true")
                            m_stepsNeedExport.Add("空间树");
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "专业树", "") == "true")
                            m_stepsNeedExport.Add("专业树");
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "系统树", "") == "true")
                            m_stepsNeedExport.Add("系统树");
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "轴网", "") == "true")
                            m_stepsNeedExport.Add("轴网");
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "平面视图", "") == "true")
                        {
                            m_stepsNeedExport.Add("平面视图");
                            //1.判断视图是否需要导出，导出按钮按下后判断视图是否需要导出,判断三维场景是否导出
                            string[] file = INIMethod.INIHelper.GetINISection("文件属性");
                            foreach (var m in file)
                            {
                                if (m.Contains("平面视图-"))
                                {
                                    // Plan view ids are stored as values of keys 平面视图-0, 平面视图-1
                                    // and so on. An entry such as "平面视图-0=67890" adds 67890 to the
                                    // plan views to export.
                                    DataCenter.exportViewIds.Add(int.Parse(m.Split(Convert.ToChar("="))[1]));
                                }
                            }
                        }
                        //判断wei导出的三维视图
                        string[] file3d = INIMethod.INIHelper.GetINISection("文件属性");
                        foreach (var m in file3d)
                        {
                            if (m.Contains("三维视图-"))
                            {
                                // The id is the text after the key's dash: "三维视图-12345=true" adds
                                // 12345.
                                DataCenter.exportViewIds3D.Add(int.Parse(m.Split(Convert.ToChar("="))[0].Split(Convert.ToChar("-"))[1]));
                            }
                        }
                        m_stepsNeedExport.Add("等待文件上传完成");

                        // The saved model name becomes the user file name used for the JSON names
                        // in ExecuteExprot.
                        ProgramConfig.UserFileName = INIMethod.INIHelper.GetIniKeyValue("文件属性", "模型名称", "");
                        //进度条的大文件名初始化
                        ExportMonitor.SetBaseData();


                        return true;
                    }
                    else
                    {
                        // Declining the resume wipes the temp folder and ends the command without
                        // exporting.
                        DataCenter.ClearTempFile(true);
                        return false;
                    }

                }
                else if (m_exprotType == BelroVio.Common.ThreadUpload.ExprotType.FileChange)
                {
                    //多进程访问，最后导出的文件，不需要询问，直接重新导出
                    m_nBigStep = 0;
                    // A FileChange state resets the resume position and then falls through to the
                    // normal main window below.
                    m_nSmallStep = -1;
                }
                else if (m_exprotType == BelroVio.Common.ThreadUpload.ExprotType.Restart)
                {
                    // Restart means the model changed since the unfinished export. Confirming
                    // reuses the saved settings but requests a new server model key, because the
                    // old one belongs to the earlier upload.
                    Warning warning = new Warning(6, "检测到上一次模型未正常导出！\n发现模型已修改，是否按照上一次配置重新导出该模型？");
                    DataCenter.openingWindows.Add(warning);
                    warning.ShowDialog();
                    DataCenter.openingWindows.Remove(warning);
                    if (warning.confirm)
                    {
                        //获取已经保存过的模型参数(名字，平面视图等)
                        needContinue = true;
                        ProgramConfig.UserFileName = INIMethod.INIHelper.GetIniKeyValue("文件属性", "模型名称", "");

                        //6.1重新创建模型key

                        string errCode = "";
                        // Unlike the per-view creation in ExecuteExprot, this request uses the
                        // saved model name alone, without a view suffix.
                        NetMethods.Returndata<NetMethods.CreateModelData> createModelRes = NetMethods.CreateModel(ProgramConfig.UserFileName, ref errCode);
                        if (createModelRes == null)
                        {
                            LogManager.Info("创建模型失败：" + errCode);  //中文字符串已处理    
                            Warning warning1 = new Warning(3, "创建模型失败," + errCode);
                            DataCenter.openingWindows.Add(warning1);
                            warning1.ShowDialog();
                            DataCenter.openingWindows.Remove(warning1);
                            return false;
                        }
                        if (createModelRes.code != "SUCCESS")
                        {
                            if (createModelRes.code == "ACCOUNT_NO_EXIST") //accenss token failed.
                            {
                                LogManager.Info("创建模型失败,token已过期");  //中文字符串已处理    
                                Warning warning1 = new Warning(3, "token已过期，请重新登录！");
                                DataCenter.openingWindows.Add(warning1);
                                warning1.ShowDialog();
                                DataCenter.openingWindows.Remove(warning1);
                                return false;
                            }

                            LogManager.Info("创建模型失败：" + createModelRes.message);  //中文字符串已处理    
                            string warningStr = "创建模型失败：\n" + createModelRes.message;
                            Warning warning2 = new Warning(3, warningStr);
                            DataCenter.openingWindows.Add(warning2);
                            warning2.ShowDialog();
                            DataCenter.openingWindows.Remove(warning2);

                            return false;
                        }
                        NetMethods.modelKey = createModelRes.data.modelKey;
                        INIMethod.INIHelper.WriteIniKey("文件属性", "模型Key", NetMethods.modelKey);

                        // The 3D view list is not read here; ExecuteExprot reads the pending 三维场景-
                        // entries later because needContinue is set.
                        m_stepsNeedExport = new List<string>
                        {
                            "数据收集",
                            "导出分组"
                        };
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "空间树", "") == "true")
                            m_stepsNeedExport.Add("空间树");
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "专业树", "") == "true")
                            m_stepsNeedExport.Add("专业树");
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "系统树", "") == "true")
                            m_stepsNeedExport.Add("系统树");
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "轴网", "") == "true")
                            m_stepsNeedExport.Add("轴网");
                        if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "平面视图", "") == "true")
                        {
                            m_stepsNeedExport.Add("平面视图");
                            //1.判断视图是否需要导出，导出按钮按下后判断视图是否需要导出,判断三维场景是否导出
                            string[] file = INIMethod.INIHelper.GetINISection("文件属性");
                            foreach (var m in file)
                            {
                                if (m.Contains("平面视图-"))
                                {
                                    DataCenter.exportViewIds.Add(int.Parse(m.Split(Convert.ToChar("="))[1]));
                                }
                            }
                        }
                        m_stepsNeedExport.Add("等待文件上传完成");

                        // Closes the log and the monitor. The folder stays, so ExecuteExprot reads the
                        // views and settings from its INI; the first view's fresh start clears it.
                        DataCenter.ClearTempFile(false);

                        return true;
                    }
                    else
                    {
                        DataCenter.ClearTempFile(true);
                        return false;
                    }

                }
                else if (m_exprotType == BelroVio.Common.ThreadUpload.ExprotType.Exit)
                {
                    // An Exit result from the state check ends the command without showing the
                    // main window.
                    return false;
                }

                // A fresh run passes an empty folder as the fourth argument, unlike the local main
                // window.
                m_mainWindow = new Main(strModelName, detailLevelStr, displayStyleStr, "");
                var mainHelper = new WindowInteropHelper(m_mainWindow);
                mainHelper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                m_mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                DataCenter.openingWindows.Add(m_mainWindow);
                m_mainWindow.ShowDialog();
                DataCenter.openingWindows.Remove(m_mainWindow);

                if (m_mainWindow.state == Main.State.Exit)
                    return false;
                else if (m_mainWindow.state == Main.State.Logout)
                {
                    // Logout reopens the login window with automatic login turned off, through a
                    // recursive call, so the previous account is not signed in again silently.
                    canAutoLogin = false;
                    return Login();
                }
                else if (m_mainWindow.state == Main.State.Export)
                    return true;
                else return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// 初始化导出步骤（是否导出空间树、模型树等）
        /// </summary>
        private void InitExportSetting()
        {
            // Builds the step list for the progress dialog and records every choice in the INI.
            // Stages and the resume path read these keys back instead of the main window.
            // m_mainWindow must be set before this is called.
            m_stepsNeedExport = new List<string>();
            m_stepsNeedExport.Add("数据收集");
            m_stepsNeedExport.Add("导出分组");

            // 清空完成状态标记，重新写文件
            INIMethod.INIHelper.WriteIniKey("文件属性", "数据收集", "true");
            INIMethod.INIHelper.WriteIniKey("文件属性", "导出分组", "true");
            INIMethod.INIHelper.WriteIniKey("文件属性", "模型解析完成", "false");
            if (m_mainWindow.IsExportSpaceTree)
                m_stepsNeedExport.Add("空间树");
            if (m_mainWindow.IsExportProTree)
                m_stepsNeedExport.Add("专业树");
            if (m_mainWindow.IsExportSystemTree)
                m_stepsNeedExport.Add("系统树");
            if (m_mainWindow.IsExportGrid)
                m_stepsNeedExport.Add("轴网");

            // bool.ToString gives "True" or "False", so lowering it makes the stored values match
            // the "true" comparisons used by the readers.
            INIMethod.INIHelper.WriteIniKey("文件属性", "空间树", m_mainWindow.IsExportSpaceTree.ToString().ToLower());
            INIMethod.INIHelper.WriteIniKey("文件属性", "专业树", m_mainWindow.IsExportProTree.ToString().ToLower());
            INIMethod.INIHelper.WriteIniKey("文件属性", "系统树", m_mainWindow.IsExportSystemTree.ToString().ToLower());
            INIMethod.INIHelper.WriteIniKey("文件属性", "纹理贴图", m_mainWindow.IsExportModelTextrue.ToString().ToLower());
            INIMethod.INIHelper.WriteIniKey("文件属性", "CAD链接文件", m_mainWindow.IsExportCAD.ToString().ToLower());
            INIMethod.INIHelper.WriteIniKey("文件属性", "轴网", m_mainWindow.IsExportGrid.ToString().ToLower());
            INIMethod.INIHelper.WriteIniKey("文件属性", "平面视图", m_mainWindow.IsExportDWG.ToString().ToLower());
            if (m_mainWindow.IsExportDWG)
            {
                m_stepsNeedExport.Add("平面视图");

                //1.判断视图是否需要导出，导出按钮按下后判断视图是否需要导出,判断三维场景是否导出
                int i = 0;
                foreach (var v in DataCenter.exportViewIds)
                {
                    INIMethod.INIHelper.WriteIniKey("文件属性", "平面视图-" + i, v.ToString());
                    i++;
                }
            }

            // The upload-wait step exists only online; without it, BeginExport's stage-4 progress
            // lookup finds no index and sets no step.
            if (!DataCenter.m_bIsLocalExprot)
            {
                m_stepsNeedExport.Add("等待文件上传完成");
            }

            //进度条
            ExportMonitor.UpdataData();
        }

        /// <summary>
        /// Maps the three known detail levels to Chinese labels for the main window. Any other
        /// value falls back to the enum name.
        /// </summary>
        private static string GetDetailLevel(View3D view3d)
        {
            switch (view3d.DetailLevel)
            {
                case ViewDetailLevel.Coarse:
                    return "粗略";
                case ViewDetailLevel.Medium:
                    return "中等";
                case ViewDetailLevel.Fine:
                    return "精细";
                default:
                    return view3d.DetailLevel.ToString();
            }
        }
        /// <summary>
        /// Shaded and shaded-with-edges share one label, as do the two realistic styles and the two
        /// ray-traced styles. Other styles show their enum name.
        /// </summary>
        private static string GetDisplayStyle(View3D view3d)
        {
            switch (view3d.DisplayStyle)
            {
                case DisplayStyle.Wireframe:
                    return "线框";
                case DisplayStyle.HLR:
                    return "隐藏线";
                case DisplayStyle.Shading:
                case DisplayStyle.ShadingWithEdges:
                    return "着色";
                case DisplayStyle.FlatColors:
                    return "一致的颜色";
                case DisplayStyle.RealisticWithEdges:
                case DisplayStyle.Realistic:
                    return "真实";
                case DisplayStyle.Rendering:
                case DisplayStyle.Raytrace:
                    return "光线追踪";
                default:
                    return view3d.DisplayStyle.ToString();
            }
        }

        private bool ActiveViewIsView3D()
        {
            if ((m_doc.ActiveView is View3D))
                return true;
            else
            {
                LogManager.Info("不在三维视图中，程序已退出");
                Window warning = new Warning(3, "不在三维视图中，请切换到三维视图后再执行导出。");
                warning.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                DataCenter.openingWindows.Add(warning);
                warning.ShowDialog();
                DataCenter.openingWindows.Remove(warning);
                return false;
            }
        }

        private bool IsActiveViewInOrg()
        {
            var org = Autodesk.Revit.DB.BrowserOrganization.GetCurrentBrowserOrganizationForViews(m_doc);

            // The active view passes only if the current browser organisation's filters accept it,
            // the same filter the tree builders use to list views.
            if (org.AreFiltersSatisfied(m_doc.ActiveView.Id))
            {
                return true;
            }
            else
            {
                LogManager.Info("当前三维视图不在组织浏览器中，程序已退出");
                Window warning = new Warning(3, "当前视图不在项目浏览器的列表中，请更改浏览器组织设置。");
                warning.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                DataCenter.openingWindows.Add(warning);
                warning.ShowDialog();
                DataCenter.openingWindows.Remove(warning);
                return false;
            }
        }

        private void ExprotFileAttribute()
        {


        }

        private void ExprotElement(int nSmallStep = -1)
        {
            // Element export runs through a Revit CustomExporter on the active 3D view.
            // ShouldStopOnError set to true makes the export stop at the first error instead of
            // skipping it.
            ExportContext exportContext = new ExportContext(new ExportDeacon(m_doc), m_stepsNeedExport, nSmallStep);
            using (CustomExporter exporter = new CustomExporter(m_doc, exportContext))
            {
                exporter.ShouldStopOnError = true;
                exporter.IncludeGeometricObjects = true;
                exporter.Export(m_doc.ActiveView as View3D);
                DataCenter.CheckUploadThread();

                // After the exporter finishes, the collected element groups are processed,
                // cleared, and the static manager is set to null, so a later view's export context
                // starts without it.
                ExportContext.m_ManagerElementGroup.ForeachGroup(m_nSmallStep);
                ExportContext.m_ManagerElementGroup.ClearManagerElementGroup();
                ExportContext.m_ManagerElementGroup = null;


                LogManager.Info("三维数据导出结束");
            }
        }

        private void ExprotDwg(int nSmallStep)
        {
            // Reads the plan-view choice from the INI rather than the main window, so it also
            // works on a resume where no main window exists.
            string strExportDwg = INIMethod.INIHelper.GetIniKeyValue("文件属性", "平面视图", "");
            if (strExportDwg != "true")
                return;
            DataCenter.ExportPlanView(nSmallStep);
        }

        private void ExprotModelTree()
        {
            // Each chosen tree shows the progress dialog and then flushes its collector. The order
            // is system, space, professional, then grid, which differs from the step list order.
            if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "系统树", "") == "true")
            {
                DataCenter.ShowDlg(0, true);
                RevitMEPCollect.Instance.FlushData();
            }

            if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "空间树", "") == "true")
            {
                DataCenter.ShowDlg(0, true);
                RevitLevelCollect.Instance.FlushData();
            }

            if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "专业树", "") == "true")
            {
                DataCenter.ShowDlg(0, true);
                RevitProcedureCollect.Instance.FlushData();
            }

            if (INIMethod.INIHelper.GetIniKeyValue("文件属性", "轴网", "") == "true")
            {
                DataCenter.ShowDlg(0, true);
                RevitGridCollect.Instance.FlushData();
            }
            // After the trees are written, both stamp file entries in section 单文件 are set to
            // false.
            INIMethod.INIHelper.WriteIniKey("单文件", "Stamp.json", "false");
            INIMethod.INIHelper.WriteIniKey("单文件", "Stamp.ini", "false");
        }
        /// <summary>
        /// 初始化导出项
        /// </summary>
        public void Init3DExportTree()
        {
            // Builds a flat parent-linked list of Tree nodes for the 3D view chooser. Folder nodes
            // carry element id -1, view nodes carry the view's element id, ids start at 1, and
            // parent 0 marks the root.
            ExportSettingTree3D.trees.Clear();
            IList<Element> views = new FilteredElementCollector(m_doc).OfClass(typeof(View3D)).ToElements();
            int id = 1;
            //导出组织浏览器中勾选的视图并显示树状结构
            var org = Autodesk.Revit.DB.BrowserOrganization.GetCurrentBrowserOrganizationForViews(m_doc);
            foreach (Element element in views)
            {
                View v = element as View;
                // Views that cannot be printed or that the browser organisation's filters reject
                // are left out of the chooser.
                if (!v.CanBePrinted || !org.AreFiltersSatisfied(v.Id))
                    continue;
                //如果不是根节点则需要设置parentID和情况其栈
                List<FolderItemInfo> folder = org.GetFolderItems(v.Id).ToList();


                int parentId = 0;
                for (int i = 0; i < folder.Count; i++)
                {
                    string groupheader = folder[i].Name;
                    // A folder node is reused when one with the same name already sits under the
                    // same parent. For two views under A/B and A/C: A(1,0), B(2,1), view(3,2),
                    // then A is found, C(4,1), view(5,4).
                    Tree t = ExportSettingTree3D.trees.Find(delegate (Tree tree)
                    {
                        return tree.Name == groupheader && tree.ParentId == parentId;
                    });
                    if (t == null)
                    {
                        ExportSettingTree3D.trees.Add(new Tree(id, groupheader, parentId, -1));
                        parentId = id;
                        id++;
                    }
                    else
                    {
                        parentId = t.Id;
                    }
                }
                // The leaf label is the title text between the first and second colons, kept
                // untrimmed here. Title splitting throws if a listed view's title has no colon.
                ExportSettingTree3D.trees.Add(new Tree(id, v.Title.Split(Convert.ToChar(":"))[1],parentId,element.Id.IntegerValue));
                id++;
            }
        }
        /// <summary>
        /// 初始化导出项
        /// </summary>
        public void InitPlaneExportTree()
        {
            ExportSettingTree.trees.Clear();
            // Collects every View, then skips 3D views below, so plan, section, sheet and other
            // printable views all land in this second tree.
            IList<Element> views = new FilteredElementCollector(m_doc).OfClass(typeof(View)).ToElements();
            int id = 1;
            //导出组织浏览器中勾选的视图并显示树状结构
            var org = Autodesk.Revit.DB.BrowserOrganization.GetCurrentBrowserOrganizationForViews(m_doc);
            foreach (Element element in views)
            {
                View v = element as View;

                if (!v.CanBePrinted || v is View3D || !org.AreFiltersSatisfied(v.Id))
                    continue;
                List<FolderItemInfo> folder = org.GetFolderItems(v.Id).ToList();
                int parentId = 0;
                for (int i = 0; i < folder.Count; i++)
                {
                    string groupheader = folder[i].Name;
                    Tree t = ExportSettingTree.trees.Find(delegate (Tree tree)
                    {
                        return tree.Name == groupheader && tree.ParentId == parentId;
                    });
                    if (t == null)
                    {
                        ExportSettingTree.trees.Add(new Tree(id, groupheader, parentId, -1));
                        parentId = id;
                        id++;
                    }
                    else
                    {
                        parentId = t.Id;
                    }
                }
                // Same node scheme as the 3D tree, with its own id counter starting at 1 in
                // ExportSettingTree.
                ExportSettingTree.trees.Add(new Tree(id, v.Title.Split(Convert.ToChar(":"))[1], parentId, element.Id.IntegerValue));
                id++;
            }
        }
    }//class
}
