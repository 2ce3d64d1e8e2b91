/*
 * Builds the space tree of an export through one shared instance: InitLevelInfo loads the
 * document's levels, GetBaseLevelIdForElement picks the level for an element, AddElementToLevel
 * files the element there, and FlushData writes the JSON. InitLevelInfo must come first, because
 * both lookups search only the loaded list. SetFloderPath must precede FlushData, which otherwise
 * has no path. Init and ReleaseInstance only drop the shared instance, so the next Instance access
 * starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelroVio;
using INIMethod;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalveVan
{
    /// <summary>
    /// Singleton collector of the space tree: the document's levels in elevation order, each with
    /// its elements by category, written to LevelInfo.json.
    /// </summary>
    public class RevitLevelCollect : IDisposable
    {
        private List<RevitLevelInfo> lstLevel;

        protected static RevitLevelCollect _Instance = null;

        protected string FilePath { get; set; }

        #region 单例模式函数
        public static RevitLevelCollect Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new RevitLevelCollect();
                }
                return _Instance;
            }
        }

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
        public RevitLevelCollect()
        {
            lstLevel = new List<RevitLevelInfo>();
        }

        public void SetFloderPath(string strPath)
        {
            FilePath = Path.Combine(strPath, "LevelInfo.json");
        }

        /// <summary>
        /// One RevitLevelInfo per level, sorted by elevation; the height is the distance to the
        /// next higher level (0 for the top one).
        /// </summary>
        public void InitLevelInfo(Document doc)
        {
            lstLevel.Clear();
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements().OfType<Level>().ToList();
            foreach (Level level in levels)
            {
                // Lowest elevation strictly above this one, or this level's own elevation when
                // none is higher, so the top level gets height 0. Example: levels at 0, 10 and 10
                // give heights 10, 0 and 0.
                double next = levels.Where(l => l.Elevation > level.Elevation).Select(l => l.Elevation).DefaultIfEmpty(level.Elevation).Min();
                Parameter story = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
                // Elevation stays in Revit's internal feet; the story flag is true only when the
                // parameter exists and holds 1.
                lstLevel.Add(RevitLevelInfo.Create(level, next - level.Elevation, level.Elevation, 1.0, story != null && story.AsInteger() == 1));
            }
            if (lstLevel.Count > 0)
            {
                // The first entry serves as the comparer, so the order is whatever
                // RevitLevelInfo's Compare defines; the guard keeps an empty list from indexing
                // element 0.
                lstLevel.Sort(lstLevel[0]);
            }
        }

        /// <summary>
        /// LevelSetting option 1 = 0: the element's own level (Element.LevelId). Option 1 = 1: the
        /// highest level whose elevation plus the offset (mm) is at or below the bottom of the
        /// element's bounding box. Null when there is none.
        /// </summary>
        public ElementId GetBaseLevelIdForElement(Element element)
        {
            if (DataCenter.levelSettingOption1 == 0)
            {
                ElementId levelId = element.LevelId;
                // An element without a level reports InvalidElementId, whose integer value is -1.
                if (levelId == null || levelId.IntegerValue == -1)
                    return null;
                return levelId;
            }

            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if (box == null)
                return null;
            // For an element of a linked file the box corner is first mapped through the link
            // transform; only its height is used.
            double bottom = ExportMonitor.IsInLinkedFile ? ExportMonitor.RevitLinkTransform.OfPoint(box.Min).Z : box.Min.Z;
            ElementId baseId = null;
            foreach (RevitLevelInfo info in lstLevel)
            {
                // The loop never stops early, so the last passing entry wins, which is the highest
                // level only if the list ascends in elevation. Example with an offset of -100 mm:
                // a bottom at 0 mm passes a level at 0 (-100 ≤ 0) but not one at 10 ft (3048 - 100
                // > 0).
                if (ExportUtility.Feet2mm(info.Elevation) + DataCenter.levelSettingOffset <= ExportUtility.Feet2mm(bottom))
                    baseId = info.LevelId;
            }
            return baseId;
        }

        /// <summary>
        /// False when the level is not one of the document's levels.
        /// </summary>
        public bool AddElementToLevel(ElementId levelId, string category, string id, string name)
        {
            RevitLevelInfo info = lstLevel.Find(st => st.LevelId.IntegerValue == levelId.IntegerValue);
            if (info == null)
                return false;
            return info.AddElement(id, category, name);
        }

        public bool FlushData()
        {
            LogManager.Info(new string[]
            {
                "写入文件-空间树：",
                FilePath
            });
            // Shape: level name, then category, then an array of {name, key}. JObject.Add throws
            // on a repeated name, and this part runs outside the try, so two levels with the same
            // name make FlushData throw rather than return false.
            JObject jobject = new JObject();
            foreach (RevitLevelInfo info in lstLevel)
            {
                JObject jLevel = new JObject();
                foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> category in info.LstElement)
                {
                    JArray jArr = new JArray();
                    foreach (KeyValuePair<string, string> item in category.Value)
                    {
                        JObject jItem = new JObject();
                        jItem.Add("name", item.Value);
                        jItem.Add("key", item.Key);
                        jArr.Add(jItem);
                    }
                    jLevel.Add(category.Key, jArr);
                }
                jobject.Add(info.LevelName, jLevel);
            }

            try
            {
                using (StreamWriter streamWriter = File.CreateText(FilePath))
                {
                    JsonSerializer jsonSerializer = new JsonSerializer();
                    jsonSerializer.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
                    jsonSerializer.Serialize(streamWriter, jobject);
                }
                INIHelper.WriteIniKey("单文件", Path.GetFileName(FilePath), "false");
                return true;
            }
            catch (Exception ex)
            {
                // A failed write, for example with no path set, is logged with the processing id,
                // shown in a dialog and reported as false.
                LogManager.Error(new string[]
                {
                "写入文件出错-空间树：",
                ex.Message,
                ExportMonitor.GetProcessingId()
                });
                TaskDialog.Show("写入文件出错-空间树：", ex.Message + Environment.NewLine + ExportMonitor.GetProcessingId());
                return false;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // lstLevel becomes null, so the instance is unusable afterwards; the null check makes
            // a repeated Dispose, including the finalizer's, do nothing.
            if (disposing && lstLevel != null)
            {
                lstLevel.Clear();
                lstLevel = null;
            }
        }

        ~RevitLevelCollect()
        {
            Dispose(true);
        }
        #endregion
    }
}
