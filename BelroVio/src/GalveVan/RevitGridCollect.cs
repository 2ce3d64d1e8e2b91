/*
 * Collects Revit element ids in a lazily created shared instance and writes them to a JSON file
 * named GridInfo.json. Add keeps each id's integer value at most once. SetFloderPath must run
 * before FlushData. Without it FilePath is null, and the write fails inside the try block, which
 * logs the error, shows a dialog and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelroVio;
using INIMethod;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalveVan
{
    public class RevitGridCollect : IDisposable
    {
        /// <summary>
        /// Ids kept in insertion order. Add keeps each integer value unique, so the keys FlushData
        /// writes into one JObject never collide.
        /// </summary>
        private List<RevitGridInfo> lstGrid;

        protected static RevitGridCollect _Instance = null;

        protected string FilePath { get; set; }

        #region 单例模式函数
        /// <summary>
        /// Builds the shared instance on first read; after Init or ReleaseInstance the next read
        /// starts with an empty list.
        /// </summary>
        public static RevitGridCollect Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new RevitGridCollect();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Like ReleaseInstance, this only drops the static reference; the old instance is not
        /// disposed here.
        /// </summary>
        public static void Init()
        {
            _Instance = null;
        }

        public static void ReleaseInstance()
        {
            _Instance = null;
        }
        #endregion

        #region 构造及析构函数
        public RevitGridCollect()
        {
            lstGrid = new List<RevitGridInfo>();
        }

        /// <summary>
        /// Compares by IntegerValue with a linear scan, so adding id 1234 twice leaves a single
        /// entry.
        /// </summary>
        public void Add(ElementId id)
        {
            //当id出现重复
            if (lstGrid.Exists(st =>
            {
                return st.id.IntegerValue == id.IntegerValue;
            }))
            {
                return;
            }
            //如果当前模型文件中不存在则创建 同一个文档不会创建某个id重复的工程特性
            lstGrid.Add(new RevitGridInfo(id));
        }

        /// <summary>
        /// For a folder "out" this gives "out\GridInfo.json" on Windows; the file name is fixed, so
        /// each call only changes the folder.
        /// </summary>
        public void SetFloderPath(string strPath)
        {
            FilePath = Path.Combine(strPath, "GridInfo.json");
        }

        /// <summary>
        /// Each stored id becomes a key holding an empty object; ids 10 and 25 produce
        /// {"10":{},"25":{}}. File.CreateText replaces any existing file.
        /// </summary>
        public bool FlushData()
        {
            LogManager.Info(new string[]
            {
                "写入文件-轴网：",
                FilePath
            });
            JObject jobject = new JObject();
            bool result;
            foreach (RevitGridInfo info in lstGrid)
            {
                //返回的Json文件节点为空
                JObject gridObject = new JObject();
                //把写入后的节点保存到总节点
                string key = info.id.IntegerValue.ToString();
                jobject.Add(key, gridObject);
            }

            try
            {
                using (StreamWriter streamWriter = File.CreateText(FilePath))
                {
                    JsonSerializer jsonSerializer = new JsonSerializer();
                    jsonSerializer.Serialize(streamWriter, jobject);
                }
                // Reached only after the writer is closed without error, so the INI flag for this
                // file name is set to "false" only for a completed write.
                INIHelper.WriteIniKey("单文件", Path.GetFileName(FilePath), "false");
                result = true;
            }
            catch (Exception ex)
            {
                LogManager.Error(new string[]
                {
                "写入文件出错-轴网：",
                ex.Message,
                ExportMonitor.GetProcessingId()
                });
                TaskDialog.Show("写入文件出错-轴网：", ex.Message + Environment.NewLine + ExportMonitor.GetProcessingId());
                result = false;
            }
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The null check makes repeated calls harmless; after it runs, the instance no longer
        /// holds its id list.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && lstGrid != null)
            {
                lstGrid.Clear();
                lstGrid = null;
            }
        }

        /// <summary>
        /// Runs the same cleanup when Dispose was never called; Dispose suppresses this finalizer
        /// otherwise.
        /// </summary>
        ~RevitGridCollect()
        {
            // The object is being garbage collected.
            // Perform all the cleanup here.
            Dispose(true);
        }
        #endregion
    }
}
