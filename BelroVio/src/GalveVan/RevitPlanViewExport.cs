/*
 * Exports a list of Revit plan views to DWG files in a PlanViews folder, records each file in an
 * INI group, and hands each group of ten files to an upload thread. Export calls
 * RunRevitExportCmd, which walks exportViewIds, reports progress and passes each id to ExprotDWGS.
 * A view with dependent views is not exported itself; ExprotDWGS recurses into each dependent
 * instead. m_nIndex counts processed views across these calls and chooses the INI group.
 * SetFloderPath must run first, because every export and file check uses the static FilePath.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using QuadeZo;
using BelroVio;
using BelroVio.Common;
using INIMethod;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace GalveVan
{
    class RevitPlanViewExport
    {
        private Autodesk.Revit.DB.Document m_doc;
        private readonly Autodesk.Revit.DB.DWGExportOptions m_dwgOptions;

        protected static string FilePath { get; set; }
        private string m_strGroupName = "";
        private List<int> exportViewIds;

        /// <summary>
        /// Views whose running index is below nSmallStep are skipped as already done; the default
        /// -1 skips none by index.
        /// </summary>
        public RevitPlanViewExport(Autodesk.Revit.DB.Document document, List<int> exportViewIds, Int32 nSmallStep = -1)
        {
            this.m_doc = document;
            this.exportViewIds = exportViewIds;

            //平面构件导出选项参数设置，与之前导出方式保持统一
            m_dwgOptions = new DWGExportOptions
            {
                FileVersion = ACADVersion.R2010,
                //BOS审核人员沟通，平面影响暂时需要合并图纸，若后续需要不合并则再改回
                MergedViews = true,
                Colors = ExportColorMode.TrueColorPerView
            };
            m_nSmallStep = nSmallStep;
        }

        public static void SetFloderPath(string strPath)
        {
            // FilePath is static, so every instance shares it; for example, "D:\out" becomes
            // "D:\out\PlanViews".
            FilePath = Path.Combine(strPath, "PlanViews");
        }

        /// <summary>
        /// 过滤视图名称中的非法字符，将其替换为"-"
        /// 非法字符包括：[<,>,",/,\,|,？,：,*]
        /// </summary>
        private string FilterPath(string illegal)
        {
            // Invalid file-name and path characters are joined, and each occurrence is replaced
            // with "-"; for example, "L1: Plan" becomes "L1- Plan".
            string illegalArray = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars()) + "";
            for (int i = 0; i < illegalArray.Length; i++)
            {
                char c = illegalArray[i];
                illegal = illegal.Replace(c.ToString(), "-");
            }

            return illegal;
        }

        private void ExprotDWGS(ElementId elmID)
        {
            Autodesk.Revit.DB.View PlanView = m_doc.GetElement(elmID) as Autodesk.Revit.DB.View;

            //取出related的Views (如：楼层平面的绘图视图)
            ICollection<ElementId> depViewIds = PlanView.GetDependentViewIds();
            //View没有Related的Views
            if (depViewIds == null || depViewIds.Count == 0)
            {
                ICollection<ElementId> views = new List<ElementId>();
                views.Add(elmID);                
                // The element id is appended so that views with the same title still get distinct
                // file names; title "L1" with id 12345 gives "L1-12345".
                string strItemName = PlanView.Title + "-" + PlanView.Id.ToString();

                strItemName = FilterPath(strItemName);
                // Leading dashes left by replaced characters are removed from the file name.
                strItemName = strItemName.TrimStart('-');

                // A skipped view still advances m_nIndex, so group numbering follows view order.
                // On a multiple of ten, it still flags the current m_strGroupName for upload.
                if (m_nIndex < m_nSmallStep || File.Exists(FilePath + "\\" + strItemName + ".dwg"))
                {
                    m_nIndex++;
                    if (m_nIndex % 10 == 0)
                    {
                        INIHelper.WriteIniKey(m_strGroupName, "Upload", "false");

                        if (!DataCenter.m_bIsLocalExprot)
                        {
                            //断网的处理
                            while (NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadPause)
                            {
                                //弹出框选择重新上传还是取消
                                var warningDlg = new BelroVio.View.Warning(5, "当前网络状态不佳，请稍后重试！");
                                warningDlg.ShowDialog();
                                if (warningDlg.confirm)
                                {
                                    //重新触发一下
                                    NorsavanManagerElementGroup.m_ThreadUpload.Set();
                                    // Waits 3 seconds for the upload thread to start, then spins
                                    // while NetMethods.uploading is true before checking the pause
                                    // flag again.
                                    Thread.Sleep(3000);
                                    //再次查询一下状态
                                    while (NetMethods.uploading == true)
                                    {
                                    }
                                }
                                else
                                {
                                    // On cancel, the failure flag is set before signalling, so the
                                    // upload thread can see it; this view's processing then stops.
                                    NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadFail = true;
                                    NorsavanManagerElementGroup.m_ThreadUpload.Set();
                                    return;
                                }
                            }
                            NorsavanManagerElementGroup.m_ThreadUpload.Set();
                        }
                    }
                    return;
                }
                LogManager.Info("执行 Document.Export API:" + strItemName);
                // The export writes strItemName.dwg into FilePath; the .pcp file created beside it
                // is deleted a few steps later.
                m_doc.Export(FilePath, strItemName, views, m_dwgOptions);
                LogManager.Info("执行 Document.Export API完成:" + FilePath);

                //增加导出的文件写入ini
                m_strGroupName = "PlanViews_" + (m_nIndex++ / 10).ToString();
                //写入group
                INIHelper.WriteIniKey(m_strGroupName, Path.Combine("PlanViews", strItemName + ".dwg"), "false");
                //删除导出的平图的pcp文件
                File.Delete(FilePath + "\\" + strItemName + ".pcp");

                if (m_nIndex % 10 == 0)
                {
                    INIHelper.WriteIniKey(m_strGroupName, "Upload", "false");

                    if (!DataCenter.m_bIsLocalExprot)
                    {
                        //断网的处理
                        while (NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadPause)
                        {
                            //弹出框选择重新上传还是取消
                            var warningDlg = new BelroVio.View.Warning(5, "当前网络状态不佳，请稍后重试！");
                            warningDlg.ShowDialog();
                            if (warningDlg.confirm)
                            {
                                //重新触发一下
                                NorsavanManagerElementGroup.m_ThreadUpload.Set();
                                Thread.Sleep(3000);
                                //再次查询一下状态
                                while (NetMethods.uploading == true)
                                {
                                }
                            }
                            else
                            {
                                NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadFail = true;
                                NorsavanManagerElementGroup.m_ThreadUpload.Set();
                                return;
                            }
                        }
                        NorsavanManagerElementGroup.m_ThreadUpload.Set();
                    }
                }
            }
            else
            {
                foreach (ElementId elementId in depViewIds)
                //遍历Views
                {
                    // Each dependent view is exported or recursed into in turn, and each one
                    // advances m_nIndex.
                    ExprotDWGS(elementId);
                }
            }

        }

        private int m_nSmallStep = -1;

        private int m_nIndex = 0;

        /// <summary>
        /// 调用Revit的Document Export() API执行导出
        /// </summary>
        private bool RunRevitExportCmd()
        {
            int nValue = 0;
            foreach (int nID in exportViewIds)
            {
                DataCenter.CheckUploadThread();
                ExprotDWGS(new ElementId(nID));

                nValue++;
                // Progress is a percentage of the top-level ids handled; after 3 of 12 it shows
                // 25.
                DataCenter.ShowDlg((double)nValue / (double)exportViewIds.Count * 100);
            }

            //保证最后数据会上传
            if (m_strGroupName != "")
            {
                INIHelper.WriteIniKey(m_strGroupName, "Upload", "false");

                if (!DataCenter.m_bIsLocalExprot)
                {
                    //断网的处理
                    while (NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadPause)
                    {
                        //弹出框选择重新上传还是取消
                        var warningDlg = new BelroVio.View.Warning(5, "当前网络状态不佳，请稍后重试！");
                        warningDlg.ShowDialog();
                        if (warningDlg.confirm)
                        {
                            //重新触发一下
                            NorsavanManagerElementGroup.m_ThreadUpload.Set();
                            Thread.Sleep(3000);
                            //再次查询一下状态
                            while (NetMethods.uploading == true)
                            {
                            }
                        }
                        else
                        {
                            NorsavanManagerElementGroup.m_ThreadUpload.m_bUploadFail = true;
                            NorsavanManagerElementGroup.m_ThreadUpload.Set();
                            // False is returned only when the user cancels at the retry dialog;
                            // Export logs this as an error.
                            return false;
                        }
                    }
                    NorsavanManagerElementGroup.m_ThreadUpload.Set();
                }
            }
            return true;
        }

        /// <summary>
        /// 处理导出后的DWG文件
        /// 删除导出目录中的pcp文件
        /// </summary>
        private bool DealExportedDwgFile()
        {
            LogManager.Info("开始处理数据");
            DirectoryInfo dyo = new DirectoryInfo(FilePath);
            foreach (var item in dyo.GetFiles())
            {
                if (item.Extension == ".pcp")
                {
                    item.Delete();
                }
            }

            LogManager.Info("数据处理完成");
            return true;
        }

        public bool Export()
        {
            LogManager.Info("平面数据导出开始");
            // An empty id list returns false without logging an error.
            if (exportViewIds.Count > 0)
            {
                if (RunRevitExportCmd())
                {
                    LogManager.Info("平面数据导出结束");
                    return true;
                }
                else
                {
                    LogManager.Error("执行 Document.Export API失败");
                }
            }
            return false;
        }
    }
}
