/*
 * Runs the export upload on a background thread. The thread waits on a ManualResetEvent, and each
 * time the event is set it uploads every INI section whose Upload key reads false. For each
 * section, UploadGroup sends the listed files through NetMethods.UploadData, starts parsing for
 * the group, and then marks the section true so that later passes skip it. A network error pauses
 * the thread until the caller calls Set; if m_bUploadFail was raised before that, the thread gives
 * up. IsContinueExprot runs before an export resumes: it checks the saved document against the INI
 * record, asks the server which groups are finished, and from that rewrites the Upload flags and
 * the step counters.
 */
using BelroVio.View;
using INIMethod;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace BelroVio.Common
{
    internal class ThreadUpload
    {
        private string m_strOutputDir = "";
        /// <summary>
        /// m_bUploadFail ends the current pass before the next section, and a paused upload that
        /// wakes with it set gives up. Nothing in this class clears it.
        /// </summary>
        public bool m_bUploadFinish = false;
        public bool m_bUploadFail = false;
        public string m_strUploadFailMessage = "";
        /// <summary>
        /// True while the thread waits after a network error, and cleared once an upload retry
        /// returns.
        /// </summary>
        public bool m_bUploadPause = false;
        public bool m_bThreadFinish = false;

        protected Thread _Thread;
        public ManualResetEvent s_waitUpload;

        /// <summary>
        /// The event starts unset, so the new thread blocks at its first wait until Set or Finish
        /// is called.
        /// </summary>
        public ThreadUpload(string strDir)
        {
            m_strOutputDir = strDir;
            s_waitUpload = new ManualResetEvent(false);

            _Thread = new Thread(UploadGroups)
            {
                Name = "NorsavanUploadThread" //Thread name
            };

            _Thread.Start();
        }

        /// <summary>
        /// UploadData resets the event as it starts, so one Set gives one pass. After Finish, the
        /// loop ends and one last pass runs before m_bUploadFinish is raised.
        /// </summary>
        public void UploadGroups()
        {
            while (!m_bThreadFinish)
            {
                s_waitUpload.WaitOne();
                UploadData();
            }
            UploadData();
            m_bUploadFinish = true;
            _Thread.Abort();
        }

        public enum ExprotType
        {
            NotFindDir = 0,                   //没有文件夹 terminat.
            DocNotSaved = 1,                  //未保存文件  terminat.
            FileChange = 2,                   //文件已经更改  continue.
            ContinueExport = 3,               //继续导出  continue
            ConnectionError = 4,              //连接服务器失败 terminat.
            Restart = 5,//restart;
            Exit = 6,
        }

        //Is Continue
        public static ExprotType IsContinueExprot(Autodesk.Revit.DB.Document doc, ref int nBigStep, ref int nSmallStep)
        {
            if (!Directory.Exists(DataCenter.SetFileDir()))
            {
                return ExprotType.NotFindDir;
            }
            if (string.IsNullOrEmpty(doc.PathName))
            {
                return ExprotType.DocNotSaved;
            }
            if (INIHelper.GetIniKeyValue("文件属性", "Title") != doc.Title)
            {
                return ExprotType.FileChange;
            }
            // A changed write time or unsaved edits prompt the user. Confirm saves and returns
            // Restart, cancel saves and returns FileChange, and closing the dialog any other way
            // returns Exit.
            if (INIHelper.GetIniKeyValue("文件属性", "修改时间") != new FileInfo(doc.PathName).LastWriteTime.ToString() || doc.IsModified)
            {
                View.Warning warning = new View.Warning(7, "是否要将修改保存到" + DataCenter.modelName + "，并继续导出？");
                warning.ShowDialog();
                if (warning.confirm)
                {
                    doc.Save();
                    return ExprotType.Restart; //刷新
                }
                if (warning.cancel)
                {
                    doc.Save();
                    return ExprotType.FileChange;
                }
                return ExprotType.Exit;
            }

            List<string> fishedGroupList = new List<string>();
            string rstString = "";

            // The stored key becomes NetMethods.modelKey, so resumed uploads, parses and cancels
            // go to the same model.
            string model_key = INIHelper.GetIniKeyValue("文件属性", "模型key");
            NetMethods.modelKey = model_key;
            NetMethods.Returndata<object> returndata_status = NetMethods.GetModelStatus(out fishedGroupList, ref rstString, model_key);
            if (returndata_status == null || returndata_status.code != "SUCCESS")
            {
                // rstString is still empty after a reply that is not SUCCESS or after a failure
                // that is not a network error, so a generic text is shown instead.
                if (rstString == "")
                {
                    rstString = "获取上传进度失败！";
                }
                View.Warning warning = new View.Warning(3, rstString);
                DataCenter.openingWindows.Add(warning);
                warning.ShowDialog();
                DataCenter.openingWindows.Remove(warning);
                return ExprotType.ConnectionError;
            }
            bool isFinished = true;
            string[] sectionNames = INIHelper.GetAllSectionNames();
            int iCount = sectionNames.Length;
            // Only the last section decides the resume point. The INI file must hold at least one
            // section, because index iCount - 1 is read.
            string strLast = sectionNames[iCount - 1];
            if (INIHelper.GetIniKeyValue(strLast, "Upload", "") == "")
            {
                isFinished = false;
            }
            else
            {
                isFinished = true;
            }


            if (strLast == "文件属性")
            {
                if (isFinished)
                {
                    nBigStep = 1;
                }
                else
                {
                    nBigStep = 0;
                }
            }
            else if (strLast.Contains("单文件"))
            {
                if (isFinished)
                {
                    nBigStep = 4;
                }
                else
                {
                    nBigStep = 3;
                }
            }
            else if (strLast.Contains("PlanViews_"))
            {
                nBigStep = 2;
                int Position = strLast.LastIndexOf('_');
                int nNumber = int.Parse(strLast.Substring(Position + 1, strLast.Length - Position - 1));
                if (isFinished)
                {
                    nSmallStep = nNumber * 10 + 10;
                }
                else
                {
                    nSmallStep = nNumber * 10;
                }
            }
            else
            {
                // Other section names must end in _ and a number. For example, Family_5 gives
                // nSmallStep 5 when finished and 4 otherwise.
                nBigStep = 1;
                int Position = strLast.LastIndexOf('_');
                int nNumber = int.Parse(strLast.Substring(Position + 1, strLast.Length - Position - 1));
                if (isFinished)
                {
                    nSmallStep = nNumber;
                }
                else
                {
                    nSmallStep = nNumber - 1;
                }
            }

            // Every section that has an Upload key is first set to false. Then only the groups the
            // server reports with status 2 are set back to true, so UploadData sends everything
            // else again.
            foreach (string s in sectionNames)
            {
                if (INIHelper.GetIniKeyValue(s, "Upload", "") != "")
                {
                    INIHelper.WriteIniKey(s, "Upload", "false");
                }
            }
            foreach (string s in fishedGroupList)
            {
                // Groups reported by the server that have no Upload key in the INI file are
                // skipped.
                if (INIHelper.GetIniKeyValue(s, "Upload") != "")
                {
                    INIHelper.WriteIniKey(s, "Upload", "true");
                }
            }
            return ExprotType.ContinueExport;
        }

        //Upload Data
        public void UploadData()
        {
            // Clearing the event here consumes the Set that started this pass. A Set that arrives
            // during the pass leaves the event set, which starts one more pass afterwards.
            reset();
            string[] strOutContents = INIHelper.GetAllSectionNames();
            foreach (string c in strOutContents)
            {
                if (m_bUploadFail)
                {
                    return;
                }
                if (INIHelper.GetIniKeyValue(c, "Upload") == "false")
                    UploadGroup(c);
            }
            return;
        }

        //Upload Group
        public void UploadGroup(string strGroupName)
        {
            // The token is renewed after 3 hours by signing in again with the stored credentials.
            // A failed login keeps the old token, and the next group tries again.
            if (DateTime.Now.Subtract(DataCenter.timeUpdataToken).TotalHours >= 3)
            {
                string errorString = "";
                var login = NetMethods.GetAccessTokenAsync(
                    NetMethods.ConfigAddress, NetMethods.AppKey, NetMethods.UserName,
                    NetMethods.Password, NetMethods.IsAutoLogin, ref errorString);
                if (login != null && login.data != null)
                {
                    UserInfoMethod.accessToken = login.data.access_token;
                    DataCenter.timeUpdataToken = DateTime.Now;
                }
            }
            string[] strGroupDatas = INIHelper.GetINISection(strGroupName);
            List<string> uploadID = new List<string>();
            string rstString = "";
            for (int i = 0; i < strGroupDatas.Length; i++)
            {
                // Each entry is read as name=value. The text before the last = is a file name
                // relative to the output directory.
                int Position = strGroupDatas[i].LastIndexOf("=");
                string strName = strGroupDatas[i].Substring(0, Position);
                string strAbsoluteDir = Path.Combine(m_strOutputDir, strName);

                if (File.Exists(strAbsoluteDir))
                {
                    // The file id is sent as "0" for every file.
                    NetMethods.Returndata<NetMethods.UploadPostData> uploadDataResult = NetMethods.UploadData(strAbsoluteDir, "0", ref rstString);
                    // Only the exact network-error text from NetMethods.UploadData pauses the
                    // thread: the event is reset, and the thread waits until the caller sets it.
                    // On waking, the same file is retried, unless m_bUploadFail was raised
                    // meanwhile, in which case the group is abandoned.
                    while (rstString == "网络错误，无法上传")
                    {
                        m_bUploadPause = true;
                        s_waitUpload.Reset();
                        s_waitUpload.WaitOne();
                        //会话未过期，继续上传
                        if (m_bUploadFail == false)
                        {
                            uploadDataResult = NetMethods.UploadData(strAbsoluteDir, "0", ref rstString);
                        }
                        else
                        {
                            LogManager.Info("上传文件失败：\n" + rstString + "用户已取消");
                            m_strUploadFailMessage = "导出失败！网络状态不佳！";
                            m_bUploadFail = true;

                            return;
                        }
                    }
                    m_bUploadPause = false;
                    if (uploadDataResult != null && uploadDataResult.code == "SUCCESS")
                    {
                        uploadID.Add(uploadDataResult.data.key);
                        LogManager.Info(
                            "上传文件成功 key:" + uploadDataResult.data.key + "\n File: " + strAbsoluteDir);
                    }
                    else
                    {
                        if (uploadDataResult == null)
                        {
                            m_strUploadFailMessage = "导出失败！";
                            m_bUploadFail = true;
                            LogManager.Info("上传文件失败：" + rstString);
                            return;
                        }
                        // BIZ_EXCEPTION gets a message about insufficient account storage; every
                        // other code that is not SUCCESS gets the generic message.
                        if (uploadDataResult.code == "BIZ_EXCEPTION")
                        {
                            m_strUploadFailMessage = "导出失败！订阅账户空间容量不足！";
                            m_bUploadFail = true;
                            LogManager.Info("上传文件失败：" + rstString);
                            return;
                        }
                        else
                        {
                            m_strUploadFailMessage = "导出失败！";
                            m_bUploadFail = true;
                            LogManager.Info("上传文件失败：" + rstString);
                            return;
                        }
                    }
                    // The key the server returned replaces the entry's value, so the section
                    // records which key each file received.
                    INIHelper.WriteIniKey(strGroupName, strName, uploadDataResult.data.key);
                }
                else
                {
                    // Missing entries are logged only when a dot follows the first character of
                    // the name. Other names pass silently.
                    if (strName.IndexOf('.') > 0)
                    {
                        LogManager.Info("未找到文件:" + strAbsoluteDir);
                    }
                }
            }

            // The group name picks the parse type: 单文件 is the model, PlanViews_ sections are
            // drawings, and every other section is a family. The group name itself is sent as the
            // drawing or family name.
            string type = "";
            if (strGroupName == "单文件")
            {
                type = "model";
            }
            else if (strGroupName.Contains("PlanViews_"))
            {
                type = "drawing";
            }
            else
            {
                type = "family";
            }
            NetMethods.Returndata<NetMethods.AnalyzingData> returndata_analyzing =
                NetMethods.StartAnalyzing(type, uploadID.ToArray(), ref rstString, strGroupName);
            // Any null result pauses the thread until the event is set. Then the request is
            // retried, or the group is abandoned if m_bUploadFail was raised.
            while (returndata_analyzing == null)
            {
                m_bUploadPause = true;
                s_waitUpload.WaitOne();
                //会话未过期，继续上传
                if (m_bUploadFail == false)
                {
                    returndata_analyzing = NetMethods.StartAnalyzing(type, uploadID.ToArray(), ref rstString, strGroupName);
                }
                else
                {
                    LogManager.Info("发起解析失败：\n" + rstString + "用户已取消");
                    m_strUploadFailMessage = "导出失败！网络状态不佳！";
                    m_bUploadFail = true;
                    return;
                }
            }
            LogManager.Info("发起解析请求成功：" + returndata_analyzing.message + "\n" + rstString);
            if (type == "model")
            {
                // The model-parsed flag in 文件属性 is written only for the model group.
                INIHelper.WriteIniKey("文件属性", "模型解析完成", "true");
            }
            // Written last, so a group interrupted at any earlier step keeps false and is tried
            // again in the next pass.
            INIHelper.WriteIniKey(strGroupName, "Upload", "true");
        }

        public void reset()
        {
            s_waitUpload.Reset();
        }
        /// <summary>
        /// Starts a pass when the thread is idle, or resumes an upload paused by a network error.
        /// </summary>
        public void Set()
        {
            s_waitUpload.Set();
        }
        /// <summary>
        /// The flag is set before the event, so the loop sees it as soon as it wakes.
        /// </summary>
        public void Finish()
        {
            m_bThreadFinish = true;
            s_waitUpload.Set();
        }
    }
}
