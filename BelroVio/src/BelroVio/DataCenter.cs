/*
 * Holds the static state of one export run and the steps that drive it. Begin resets timing and
 * config, creates the collector singletons and the temporary output folder, and, if isMonitorOpen
 * is set, starts a thread that samples CPU and memory. ExprotFinish releases the collectors. For a
 * local export it zips the folder into ProgramConfig.JsonFileName, the path that SelectSavePath
 * reserved; otherwise it waits on the upload thread. It then closes the progress window and stops
 * the monitor. The remaining methods wrap the Exporting progress window and the temp-file cleanup.
 * The public fields are read and written both by the calling thread and by the monitor thread.
 */
using Autodesk.Revit.DB;
using BelroVio.Common;
using BelroVio.View;
using GalveVan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace BelroVio
{
    /// <summary>
    /// 数据仓库
    /// </summary>
    public static class DataCenter
    {
        /// <summary>
        /// Set only by SetFileDir, so Begin must run before StampMarker, Zip or ClearTempFile read
        /// it.
        /// </summary>
        public static string TmpOutputDir { get; private set; }

        /// <summary>
        /// Holds the stream from ExportUtility.CreateLockFile on the target path; if it is still
        /// null after SelectSavePath, the user cancelled.
        /// </summary>
        public static FileStream zipFileStream = null;
        public static HashSet<string> LinkFilePath = new HashSet<string>();
        public static List<int> exportViewIds = new List<int>();
        public static List<int> exportViewIds3D = new List<int>();
        /// <summary>
        /// While this is zero, Begin initialises the log; other values reuse the log that is
        /// already open.
        /// </summary>
        public static int cur3DViewNo = 0;
        public static string cur3DViewName = "";
        public static List<string> otherFileKeys = new List<string>();
        public static List<Window> openingWindows = new List<Window>();

        public static int levelSettingOption1 = 0;
        public static int levelSettingOption2 = 0;
        public static int levelSettingOption3 = 0;
        /// <summary>
        /// The three options and the offset are written into Stamp.json as they stand.
        /// </summary>
        public static float levelSettingOffset = 0;

        public static string modelName;

        public static bool isMonitorOpen = false;
        /// <summary>
        /// Running means and peaks filled by Monitor: memory is in MiB and CPU is the percentage of
        /// the whole machine.
        /// </summary>
        public static double AvgMemory = 0;
        public static double PeakMemory = 0;
        public static double AvgCPU = 0;
        public static double PeakCPU = 0;
        /// <summary>
        /// Stop flag of the Monitor loop.
        /// </summary>
        static bool exportEnd = false;
        static int cpuCount = 0;
        static int memoryCount = 0;

        private static DateTime timeStart;
        public static DateTime timeUpdataToken;

        public static Exporting m_exporting = null;
        public static Document m_document = null;
        /// <summary>
        /// Chooses the temp folder name, whether ExprotFinish zips or waits for the upload, and
        /// which checks CheckUploadThread runs.
        /// </summary>
        public static bool m_bIsLocalExprot = true;
        /// <summary>
        /// 导出开始
        /// </summary>
        public static void Begin(Document document, DisplayStyle displayStyle, bool bContinueExport = false)
        {
            // Both stamps get the same instant; timeStart later gives the elapsed seconds logged
            // by ExprotFinish.
            timeUpdataToken = timeStart = DateTime.Now;

            ProgramConfig.InitConfig();
            if (cur3DViewNo == 0)
            {
                LogManager.Init();
            }

            m_document = document;

            // The collector singletons must exist before CreateFileDir calls SetFloderPath on
            // their Instance properties and before InitLevelInfo.
            InitInstance(document);
            ExportMonitor.InitMonitor(false);

            // 记录渲染模式
            ExportMonitor.IsRealisticVisualStyle = DisplayStyle.Realistic == displayStyle || DisplayStyle.Rendering == displayStyle;
            // SetFileDir must come first because it sets the TmpOutputDir that CreateFileDir uses.
            SetFileDir();
            CreateFileDir(bContinueExport);
            ExportMonitor.UpdateFindedByAPIElementNum(document);
            LogManager.Info("导出开始：", ProgramConfig.JsonFileName);

            GalveVan.RevitLevelCollect.Instance.InitLevelInfo(document);

            // 创建导出性能监控线程
            if (isMonitorOpen)
            {
                // Each export starts its monitor and statistics afresh.
                exportEnd = false;
                cpuCount = memoryCount = 0;
                AvgCPU = PeakCPU = AvgMemory = PeakMemory = 0;
                // A new Thread is a foreground thread by default, so it runs until exportEnd is
                // set.
                Thread t = new Thread(Monitor);
                t.Start();
            }
        }

        public static void Monitor()
        {
            Process p = Process.GetCurrentProcess();
            // Both counters find the process instance by its process name.
            PerformanceCounter memoryCounter = new PerformanceCounter("Process", "Working Set - Private", p.ProcessName);
            PerformanceCounter cpuCounter = new PerformanceCounter("Process", "% Processor Time", p.ProcessName);
            // The loop stops once ExprotFinish or ClearTempFile sets exportEnd.
            while (!exportEnd)
            {
                // A process's processor time can exceed 100 on multi-core machines; dividing by
                // the core count gives a share of the whole machine, e.g. 200 on 8 cores gives 25.
                float cpu = cpuCounter.NextValue() / Environment.ProcessorCount;
                // Incremental mean: an average of 10 over 2 samples plus a new sample of 16 gives
                // (10*2+16)/3 = 12.
                AvgCPU = (AvgCPU * cpuCount + cpu) / (cpuCount + 1);
                cpuCount++;
                if (cpu > PeakCPU)
                    PeakCPU = cpu;

                // Bytes to MiB, e.g. 524288000 bytes gives 500.
                float memory = memoryCounter.NextValue() / 1024f / 1024f;
                AvgMemory = (AvgMemory * memoryCount + memory) / (memoryCount + 1);
                memoryCount++;
                if (memory > PeakMemory)
                    PeakMemory = memory;
                // Joining the current thread with a timeout works as a 1.5-second pause between
                // samples.
                System.Threading.Thread.CurrentThread.Join(1500);
            }
            memoryCounter.Dispose();
            cpuCounter.Dispose();
        }

        /// <summary>
        /// 写入导出标记文件 Stamp.json（模型、视图、版本、时间、导出选项）
        /// </summary>
        public static void StampMarker(Autodesk.Revit.UI.UIApplication uiApp)
        {
            Newtonsoft.Json.Linq.JObject stamp = new Newtonsoft.Json.Linq.JObject();
            stamp.Add("modelName", modelName);
            stamp.Add("view3D", cur3DViewName);
            stamp.Add("versionNumber", uiApp.Application.VersionNumber);
            stamp.Add("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            stamp.Add("localExport", m_bIsLocalExprot);
            // Each INI flag is true only if the stored value is exactly "true"; a missing key
            // yields "" and so false.
            stamp.Add("spaceTree", INIMethod.INIHelper.GetIniKeyValue("文件属性", "空间树", "") == "true");
            stamp.Add("disciplineTree", INIMethod.INIHelper.GetIniKeyValue("文件属性", "专业树", "") == "true");
            stamp.Add("systemTree", INIMethod.INIHelper.GetIniKeyValue("文件属性", "系统树", "") == "true");
            stamp.Add("grid", INIMethod.INIHelper.GetIniKeyValue("文件属性", "轴网", "") == "true");
            stamp.Add("planView", INIMethod.INIHelper.GetIniKeyValue("文件属性", "平面视图", "") == "true");
            stamp.Add("texture", INIMethod.INIHelper.GetIniKeyValue("文件属性", "纹理贴图", "") == "true");
            stamp.Add("cadLink", INIMethod.INIHelper.GetIniKeyValue("文件属性", "CAD链接文件", "") == "true");
            stamp.Add("levelSettingOption1", levelSettingOption1);
            stamp.Add("levelSettingOption2", levelSettingOption2);
            stamp.Add("levelSettingOption3", levelSettingOption3);
            stamp.Add("levelSettingOffset", levelSettingOffset);
            // Written inside TmpOutputDir, so the later zip includes it.
            File.WriteAllText(Path.Combine(TmpOutputDir, "Stamp.json"), stamp.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// 导出结束
        /// </summary>
        public static void ExprotFinish()
        {
            // The collectors are disposed and released before zipping, so any data they still hold
            // is handled first.
            DisposInstance();
            INIMethod.INIHelper.WriteIniKey("单文件", "Upload", "false");
            if (m_bIsLocalExprot)
            {
                Zip();
            }

            // 导出完成及状态检测
            if (!m_bIsLocalExprot)
            {
                ShowDlg(0, true);
            }

            // Upload path: while the upload thread is paused, the user is asked to retry.
            // Confirming signals the thread, waits 3 seconds, then spins until
            // NetMethods.uploading is false. Declining marks the upload as failed.
            if (!m_bIsLocalExprot && QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload != null)
            {
                while (QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadPause)
                {
                    Warning warning = new Warning(5, "当前网络状态不佳，请稍后重试！");
                    warning.ShowDialog();
                    if (warning.confirm)
                    {
                        QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.Set();
                        Thread.Sleep(3 * 1000);
                        while (BelroVio.Common.NetMethods.uploading) { }
                    }
                    else
                    {
                        QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadFail = true;
                        QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.Set();
                        // The export is not local and the fail flag is set, so CheckUploadThread
                        // closes the window and throws the stored failure message.
                        CheckUploadThread();
                        return;
                    }
                }
                // After Finish, this polls every 500 ms until the thread reports it is finished,
                // with the same pause handling inside the wait.
                QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.Finish();
                while (!QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadFinish)
                {
                    Thread.Sleep(500);
                    if (QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadPause)
                    {
                        Warning warning = new Warning(5, "当前网络状态不佳，请稍后重试！");
                        warning.ShowDialog();
                        if (warning.confirm)
                        {
                            QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.Set();
                            Thread.Sleep(3 * 1000);
                            while (BelroVio.Common.NetMethods.uploading) { }
                        }
                        else
                        {
                            QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadFail = true;
                            QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.Set();
                            CheckUploadThread();
                            return;
                        }
                    }
                }
                // Throws if the upload failed or the progress window was closed.
                CheckUploadThread();
            }

            CloseDlg();

            LogManager.Info("导出结束：", ProgramConfig.JsonFileName);
            LogManager.Info("耗时(s)：", (DateTime.Now.Subtract(timeStart)).TotalSeconds.ToString());
            // This stops the monitor thread; Begin sets it back to false.
            exportEnd = true;
            // Printed after the stop flag, so the monitor thread stops taking samples at this
            // point.
            ExportMonitor.PrintStatistics(m_bIsLocalExprot);
        }

        /// <summary>
        /// 清除临时生成的文件
        /// </summary>
        public static void ClearTempFile(bool bDelete = true)
        {
            // Also stops the monitor thread of an export that ended before ExprotFinish did.
            exportEnd = true;
            // A non-null stream means the lock on the target is still held; closing it and
            // deleting the file removes the placeholder.
            if (zipFileStream != null)
            {
                zipFileStream.Close();
                File.Delete(ProgramConfig.JsonFileName);
            }
            // With bDelete false, the temp folder is kept.
            if (bDelete && TmpOutputDir != null && Directory.Exists(TmpOutputDir))
            {
                Directory.Delete(TmpOutputDir, true);
            }

            ExportMonitor.Dispose();
            LogManager.Close();
        }

        /// <summary>
        /// 设置临时文件生成路径
        /// </summary>
        /// <returns></returns>
        public static string SetFileDir()
        {
            string tempPath = Path.GetTempPath();
            int index = tempPath.IndexOf("Temp");
            string rootFolder = tempPath.Substring(0, index + 4);

            if (m_bIsLocalExprot)
            {
                // Local and upload exports use separate folders, so clearing one leaves the other
                // alone.
                TmpOutputDir = Path.Combine(rootFolder, "BelroVioLocal");
            }
            else
            {
                TmpOutputDir = Path.Combine(rootFolder, "BelroVio");
            }

            INIMethod.INIHelper.CreateFile(TmpOutputDir);
            return TmpOutputDir;
        }

        /// <summary>
        /// 创建导出文件夹目录
        /// </summary>
        public static void CreateFileDir(bool bContinueExport)
        {
            //先清除文件目录，再重新创建
            if (!bContinueExport && Directory.Exists(TmpOutputDir))
            {
                Directory.Delete(TmpOutputDir, true);
            }

            // Directory.CreateDirectory does not fail on existing folders, so a continued export
            // reuses what is already there.
            CreateFileDirectory(TmpOutputDir);
            // 重新设置数据收集类的导出大目录
            RevitProcedureCollect.Instance.SetFloderPath(TmpOutputDir);
            RevitMEPCollect.Instance.SetFloderPath(TmpOutputDir);
            RevitGridCollect.Instance.SetFloderPath(TmpOutputDir);
            RevitLevelCollect.Instance.SetFloderPath(TmpOutputDir);

            // 平面视图导出的文件夹
            RevitPlanViewExport.SetFloderPath(TmpOutputDir);
        }

        /// <summary>
        /// 创建目录
        /// </summary>
        private static void CreateFileDirectory(string strPath)
        {
            // The root and its fixed subfolders are the layout the collectors and the plan-view
            // export write into.
            Directory.CreateDirectory(strPath);// 模型生成临时文件

            Directory.CreateDirectory(Path.Combine(strPath, "components")); //family
            Directory.CreateDirectory(Path.Combine(strPath, "geometries")); //geometry
            Directory.CreateDirectory(Path.Combine(strPath, "materials")); //material
            Directory.CreateDirectory(Path.Combine(strPath, "nodes")); //实体数据
            Directory.CreateDirectory(Path.Combine(strPath, "PlanViews")); //平面视图
            Directory.CreateDirectory(Path.Combine(strPath, "properties")); //properties
            Directory.CreateDirectory(Path.Combine(strPath, "texture")); //贴图材质
        }

        /// <summary>
        /// 创建inances单例
       /// </summary>
        public static void InitInstance(Document doc)
        {
            RevitProcedureCollect.Init(doc);
            // RevitMEPCollect.Init takes no document, so SetDoc must follow before the collector
            // is used.
            RevitMEPCollect.Init();
            RevitMEPCollect.Instance.SetDoc(doc);
            RevitLevelCollect.Init();
            RevitGridCollect.Init();
        }

        /// <summary>
        /// 释放instances
        /// </summary>
        public static void DisposInstance()
        {
            // Each collector is disposed before its singleton is released.
            RevitProcedureCollect.Instance.Dispose();
            RevitMEPCollect.Instance.Dispose();
            RevitGridCollect.Instance.Dispose();
            RevitLevelCollect.Instance.Dispose();;

            RevitProcedureCollect.ReleaseInstance();
            RevitMEPCollect.ReleaseInstance();
            RevitGridCollect.ReleaseInstance();
            RevitLevelCollect.ReleaseInstance();
        }

        /// <summary>
        /// 选择压缩保存文件的路径
        /// </summary>
        public static bool SelectSavePath(string fileName, out string path)
        {
            string info = "";

            // Repeats while CreateLockFile returns a value greater than 1; any other value ends
            // the loop, with the chosen path in info.
            while(ExportUtility.CreateLockFile(fileName, out info, out zipFileStream) > 1)
            {
            }
            path = info;
            if (zipFileStream == null)
            {
                LogManager.Info("用户取消了导出");
                return false;
            }
            // The lock is closed and the placeholder deleted so the path is free;
            // ZipFile.CreateFromDirectory throws if the destination file already exists.
            zipFileStream.Close();
            zipFileStream = null;
            File.Delete(ProgramConfig.JsonFileName);
            return true;
        }

        /// <summary>
        /// 导出平面视图模型文件
        /// </summary>
        public static void ExportPlanView(int nSmallStep = -1)
        {
            RevitPlanViewExport exporter = new RevitPlanViewExport(m_document, exportViewIds, nSmallStep);
            exporter.Export();
        }

        /// <summary>
        /// 将文件夹一个文件压缩成一个.zip
        /// </summary>
        private static void Zip()
        {
            try
            {
                LogManager.Info("压缩到目标文件");
                zipFileStream.Close();
                zipFileStream = null;
                File.Delete(ProgramConfig.JsonFileName);
                // Removes Stamp.ini from the folder so it is not archived.
                File.Delete(Path.Combine(DataCenter.TmpOutputDir, "Stamp.ini"));

                // While an element is still being processed, no archive is written.
                if (!ExportMonitor.IsElementProcessing())
                {
                    // With includeBaseDirectory false, the folder's contents sit at the archive
                    // root.
                    ZipFile.CreateFromDirectory(DataCenter.TmpOutputDir, ProgramConfig.JsonFileName,
                    CompressionLevel.Optimal, false);
                }
            }
            catch (System.IO.IOException io)
            {
                LogManager.Error("准备压缩文件出错：", io.Message, ExportMonitor.GetProcessingId());
                Autodesk.Revit.UI.TaskDialog.Show("准备压缩文件出错", io.Message + Environment.NewLine +
                    ExportMonitor.GetProcessingId());
            }
        }


        /// <summary>
        /// 获取文件大小
        /// </summary>
        public static long GetFileSize(string path)
        {
            // The FileInfo constructor throws on malformed paths; that case and a missing file
            // both return 0.
            FileInfo fInfo = null;
            try
            {
                fInfo = new FileInfo(path);
            }
            catch
            {
                return 0;
            }
            if (fInfo != null && fInfo.Exists)
            {
                return fInfo.Length;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 记录Revit文件名
        /// </summary>
        public static void RecordRevFileName(Document document)
        {
            string fileName = "";
            // Unsaved documents have no path, so the name becomes "未命名 " plus a yyyyMMdd-HHmmss
            // timestamp and ".rvt".
            if ((null == document.PathName) || (0 == document.PathName.Length))
            {
                fileName = "未命名" + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".rvt";
            }
            else
            {
                fileName = document.PathName;
            }

            ProgramConfig.RvtFileName = fileName;
        }

        /// <summary>
        /// 确认是否上传
        /// </summary>
        public static void CheckUploadThread()
        {
            // Local exports only check whether the progress window was closed; upload exports
            // check for a failed upload first.
            if (m_bIsLocalExprot)
            {
            // The window's closed flag stands for cancellation by the user, and the exception
            // aborts the caller.
            if (m_exporting.closed)
            {
                throw new Exception("用户已取消");
                }
            }
            else
            {
                if (QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadFail)
                {
                    CloseDlg();
                    throw new Exception(QuadeZo.NorsavanManagerElementGroup.m_ThreadUpload.m_strUploadFailMessage);
                }
                if (m_exporting.closed)
                {
                    throw new Exception("用户已取消");
                }
            }
        }

        /// <summary>
        /// 创建窗口
        /// </summary>
        /// <param name="tList"></param>
        public static void CreateDlg(List<string> tList)
        {
            //加载窗体
            m_exporting = new Exporting(tList);
            // Tracked in openingWindows until HideDlg or CloseDlg removes it.
            openingWindows.Add(m_exporting);
            WindowInteropHelper helper = new WindowInteropHelper(m_exporting);
            // Makes Revit's main window the owner of the WPF window, so the progress window stays
            // with Revit.
            helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            m_exporting.Show();
            m_exporting.Topmost = true;
        }

        /// <summary>
        /// 显示窗口
        /// </summary>
        /// <param name="process"></param>
        public static void ShowDlg(double process, bool bChange = false)
        {
            // Safe to call before CreateDlg; nothing happens without a window.
            if (m_exporting != null)
            {
                m_exporting.UpdateStep(process, bChange);
            }
        }
        public static void SetStep(int nStep)
        {
            // Requires CreateDlg to have run, since m_exporting is used without a check.
            m_exporting.SetStep(nStep);
        }
        public static void AddMinStep()
        {
            m_exporting.m_nMinStep++;
            // Clamped to the maximum: with a maximum of 5 and a current value of 5, the increment
            // gives 6, which is reset to 5 and shown as "5".
            if (m_exporting.m_nMinStep > m_exporting.m_nMaxStep)
            {
                m_exporting.m_nMinStep = m_exporting.m_nMaxStep;
            }
            m_exporting.curStepNum.Text = m_exporting.m_nMinStep.ToString();
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        public static void HideDlg()
        {
            // Only hidden: m_exporting stays set, so ShowDlg and CloseDlg still reach the window.
            m_exporting.Hide();
            openingWindows.Remove(m_exporting);
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        public static void CloseDlg()
        {
            if (m_exporting != null)
            {
                // Closes the window and removes it from openingWindows; m_exporting keeps its
                // reference.
                m_exporting.Close();
                openingWindows.Remove(m_exporting);
            }
        }
    }
}
