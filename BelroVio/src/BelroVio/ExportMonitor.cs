/*
 * Holds the static state of an export session: category filters, the per-symbol reuse record, the
 * link context and a WholeStatistics object that counts unreadable, dropped, exported, repeated
 * and mesh-less elements. InitMonitor must run first, because IsNeedExport reads its lists and
 * statistics. For each element, GetDisplayId fixes the current id and its repeat status,
 * IncMeshNum() flags geometry, and Addup uses both to decide whether the id counts as exported.
 * SetBaseData and UpdataData carry totals through the INI file, and PrintStatistics passes them to
 * FinishedWindow and starts fresh statistics.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using INIMethod;
using System.Linq;

using BelroVio.View;

namespace BelroVio
{
    static class ExportMonitor
    {
        private static List<BuiltInCategory> _lstElementUnExport;
        public static List<BuiltInCategory> lstElementAddtionExport;
        
        /// <summary>
        /// Keyed by family symbol id and recreated by InitMonitor; ExportDeacon treats an entry
        /// other than -1 as a symbol whose component nodes can be reused.
        /// </summary>
        public static Dictionary<int, int> _FamilyInstanceRecord;

        static private WholeStatistics wholeStatistics = null;

        public static FinishedWindow finishedWindow;
        /// <summary>
        /// 初始化
        /// </summary>
        public static void InitMonitor(bool isRealisticVisualStyle = false)
        {
            // Statistics survive repeated InitMonitor calls; only the first call creates them.
            if (wholeStatistics == null)
            {
                wholeStatistics = new WholeStatistics();
            }

            IsInLinkedFile = false;
            RvtLinkId = string.Empty;

            IsRealisticVisualStyle = isRealisticVisualStyle;

            _FamilyInstanceRecord = new Dictionary<int, int>();
            //构件禁止导出列表
            _lstElementUnExport = new List<BuiltInCategory>(11)
            {
                (BuiltInCategory)(-2000500),
                BuiltInCategory.OST_DetailComponents,//详图构件
                (BuiltInCategory)(-2000150),
                (BuiltInCategory)(-2000280),
                (BuiltInCategory)(-2006000),
                (BuiltInCategory)(-2009657),
                (BuiltInCategory)(-2009641),
                (BuiltInCategory)(-2009636),
                (BuiltInCategory)(-2009640),
                (BuiltInCategory)(-2009630),
            };

            //附加导出列表
            lstElementAddtionExport = new List<BuiltInCategory>(3)
            {
                BuiltInCategory.OST_Grids,//轴网
                BuiltInCategory.OST_Rooms,//房间
            };
        }

        public static bool IsRealisticVisualStyle
        {
            get;
            set;
        }

        public static bool IsInLinkedFile
        {
            get;
            set;
        }

        public static string RvtLinkId
        {
            get;
            set;
        } 

        public static int RvtLinkIdCount
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to identity, so elements outside links keep their own transform in
        /// ExportDeacon.OnElementEnd.
        /// </summary>
        public static Autodesk.Revit.DB.Transform RevitLinkTransform
        {
            get;
            set;
        } = Transform.Identity;

        /// <summary>
        ///  构件是否应该被导出器支持
        /// </summary>
        /// <returns></returns>
        public static bool IsNeedExport(Element e)
        {
            
            // The checks run in a fixed order: null, missing category, excluded category, CAD
            // import, additional-export category.
            if (e == null)
            {
                wholeStatistics._LstIdUnableToRead.Add("Element is Null");
                return false;
            }

            // Elements without a category are exported and skip every later check, including the
            // ImportInstance test.
            if(e.Category == null)
            {
                return true;
            }

            if (_lstElementUnExport.Contains((BuiltInCategory)e.Category.GetHashCode()))
            {
                wholeStatistics._LstIdGiveupByConfig.Add(e.Id.ToString());
                return false;
            }
            // The test is an exact type match, so subclasses of ImportInstance fall through to the
            // later checks.
            if (typeof(ImportInstance) == e.GetType())
            {
                // CAD imports are exported only when the INI flag reads exactly true, and each
                // accepted one increments the CAD link counter.
                if(INIHelper.GetIniKeyValue("文件属性", "CAD链接文件", "") == "true")
                {
                    wholeStatistics._LstCADLink++;
                    return true;
                }                                                   
                return false;
            }
            // Grids and rooms return false here but are listed, and PrintStatistics adds that list
            // to the exported count; a caller exports them only by bypassing this check.
            if (lstElementAddtionExport.Contains((BuiltInCategory)e.Category.GetHashCode()))
            {
                wholeStatistics._LstIdExportByAddtion.Add(e.Id.ToString());
                return false;
            }

            return true;
        }      

        /// <summary>
        /// 通过sdk子函数已经找到的构建数量，真正计入导出统计的构件数量是还需要进行各种过滤的。
        /// </summary>
        /// <param name="doc"></param>
        public static void UpdateFindedByAPIElementNum(Autodesk.Revit.DB.Document doc)
        {
            // Adds to the running total, so calling it for several documents sums their counts.
            wholeStatistics._FindedByElementNumAPI += ExportUtility.CountElementNumInDoc(doc);
        }       

        /// <summary>
        /// 标记当前构件存在网格
        /// </summary>
        public static void IncMeshNum()
        {
            // Sets the per-element flag that Addup reads and clears; it does not change the mesh
            // total.
            ElementHasMesh = true;
        }         
        
        private static bool ElementHasMesh {
            get;
            set;
        }

        public static void IncMeshNum(int iNum)
        {
            wholeStatistics._MeshNum += iNum;
        }

        public static int MeshNum()
        {
            return wholeStatistics._MeshNum;
        }

        /// <summary>
        /// 合并网格数增加
        /// </summary>
        /// <param name="iNum">增加的数量</param>
        public static void IncCombinedMeshNum(int iNum)
        {
            wholeStatistics._CombinedMeshNum += iNum;
        }
        /// <summary>
        /// 相同网格数增加
        /// </summary>
        /// <param name="iNum">增加的数量</param>
        public static void IncSameMeshNum(int iNum)
        {
            wholeStatistics._SameMeshNum += iNum;
        }
        /// <summary>
        /// 查重次数增加
        /// </summary>
        /// <param name="iNum">增加的数量</param>
        public static void IncCheckRepeadTimes(int iNum)
        {
            wholeStatistics._CheckRepeadTimes += iNum;
        }
        /// <summary>
        /// 次数增加
        /// </summary>
        /// <param name="iNum">增加的数量</param>
        public static void IncBiuTimes(int iNum)
        {
            wholeStatistics._BiuTimes += iNum;
        }

        /// <summary>
        /// 合并次数增加
        /// </summary>
        /// <param name="iNum">增加的数量</param>
        public static void IncCombineTimes(int iNum)
        {
            wholeStatistics._CombineTimes += iNum;
        }        

        static string _CurOriginElementId;

        /// <summary>
        /// 构件Id生成（考虑重复Id）
        /// </summary>
        /// <param name="eId"></param>
        /// <returns></returns>
        public static string GetDisplayId(ElementId eId, bool countRepeat = true)
        {
            //
            if (IsInLinkedFile)
            {
                // Inside a link the id is prefixed with RvtLinkId; for example, link L and element
                // 123 give L_123.
                _CurOriginElementId = string.Format("{0}_{1}", RvtLinkId, eId.IntegerValue.ToString());
            }
            else
            {
                _CurOriginElementId = eId.IntegerValue.ToString();
            }

            //
            if (wholeStatistics._hsIdExported.Contains(_CurOriginElementId))
            {
                // An id that has already been exported marks the element as a repeat for Addup.
                _CurElementRepeat = true;

                //element ID repeated
                int iHitCnt;
                // With countRepeat, repeats get a numbered suffix: the second export of 123
                // returns 123_1 and the third 123_2. Without it, the bare id is returned and no
                // count is kept.
                if (countRepeat && wholeStatistics._MapIdRepeat.TryGetValue(_CurOriginElementId, out iHitCnt))
                {
                    wholeStatistics._MapIdRepeat[_CurOriginElementId] = ++iHitCnt;
                    return string.Format("{0}_{1}", _CurOriginElementId, iHitCnt.ToString());
                }
                else if (countRepeat)
                {
                    iHitCnt = 1;
                    wholeStatistics._MapIdRepeat[_CurOriginElementId] = 1;
                    return string.Format("{0}_{1}", _CurOriginElementId, iHitCnt.ToString());
                }
            }
            else
            {
                _CurElementRepeat = false;
            }
            return _CurOriginElementId;
        }


        /// <summary>
        /// Set by GetDisplayId and read by Addup, so GetDisplayId must run for an element before
        /// Addup.
        /// </summary>
        private static bool _CurElementRepeat = false;

        public static void AddNotFindImage(string strSourcePath, string strTargetName)
        {

            // Only the first missing-image entry for a source path is kept; later target names for
            // that path are dropped.
            if (-1 == wholeStatistics._LstNotFindImage.FindIndex(st => { return st.Key == strSourcePath; }))
            {
                wholeStatistics._LstNotFindImage.Add(new KeyValuePair<string, string>(strSourcePath, strTargetName));
            }
        }
        public static bool AddRevitLink(string strRvtPath)
        {
            if (HasRevitLink(strRvtPath))
            {
                return false;
            }
            // The element count starts at -1 until SetRevitLinkElementNum stores the real one.
            wholeStatistics._LstRevitLink.Add(new KeyValuePair<string, int>(strRvtPath, -1));
            return true;
        }

        public static bool HasRevitLink(string strRvtPath)
        {
            if (wholeStatistics._LstRevitLink.Exists(st => { return st.Key == strRvtPath; }))
            {
                return true;
            }
            return false;
        }

        public static void SetRevitLinkElementNum(string strRvtPath, int EleNum)
        {
            int index = wholeStatistics._LstRevitLink.FindIndex(st => { return st.Key == strRvtPath; });
            if (index != -1)
            {
                // KeyValuePair is immutable, so the entry is replaced whole; an unknown path is
                // ignored.
                wholeStatistics._LstRevitLink[index] = new KeyValuePair<string, int>(strRvtPath, EleNum);
            }
        }
        public static void AddAddtionInfo(string strKeyWords, string strInfo)
        {
            wholeStatistics._LstAddtionInfo.Add(new KeyValuePair<string, string>(strKeyWords, strInfo));
        }

        /// <summary>
        /// 开始计入k文件
        /// </summary>
        public static bool Addup()
        {
            // A repeat counts again only if it produced a mesh; otherwise false is returned and
            // nothing is recorded.
            if (_CurElementRepeat) //repeat，计数并踢出
            {
                if (ElementHasMesh)
                {
                    ElementHasMesh = false;
                }
                else
                {
                    return false;
                }

            }
            else
            {
                // A first-time element is always counted as exported, and it is also listed as
                // without geometry when no mesh was flagged.
                if (!ElementHasMesh)
                {
                    wholeStatistics._LstIdNoGeom.Add(_CurOriginElementId);
                }
                ElementHasMesh = false;
            }
            wholeStatistics._hsIdExported.Add(_CurOriginElementId);
            return true;
        }

        public static void RecordProcessingId(string strId)
        {
            // Each push must be matched by one RemoveProcessingId, so that GetProcessingId reports
            // only elements still open.
            wholeStatistics._LstIdPeocessing.Push(strId);
        }

        public static void RemoveProcessingId()
        {
            wholeStatistics._LstIdPeocessing.Pop();
        }

        public static string GetProcessingId()
        {
            string processingId = "";
            if (wholeStatistics._LstIdPeocessing.Count > 0)
            {
                // Each id is followed by a semicolon, in the order the collection enumerates them.
                foreach (var s in wholeStatistics._LstIdPeocessing.ToList())
                {
                    processingId += string.Format("{0};", s);
                }
            }

            return processingId;
        }

        public static bool IsElementProcessing()
        {
            if (wholeStatistics._LstIdPeocessing.Count > 0)
            {
                return true;
            }
            return false;
        }

        public static void UpdataData()
        {
            if (wholeStatistics == null)
            {
                wholeStatistics = new WholeStatistics();
            }
            // Each stored total is this run's count plus the base loaded by SetBaseData; for
            // example, a base of 5 mesh-less ids plus 3 new ones writes 8.
            INIMethod.INIHelper.WriteIniKey("文件属性", "LstIdUnableToRead", (wholeStatistics._LstIdUnableToRead.Count + wholeStatistics._nLstIdUnableToRead).ToString());
            INIMethod.INIHelper.WriteIniKey("文件属性", "LstIdGiveupByConfig", (wholeStatistics._LstIdGiveupByConfig.Count + wholeStatistics._nLstIdGiveupByConfig).ToString());
            INIMethod.INIHelper.WriteIniKey("文件属性", "LstIdNoGeom", (wholeStatistics._LstIdNoGeom.Count + wholeStatistics._nLstIdNoGeom).ToString());
            INIMethod.INIHelper.WriteIniKey("文件属性", "hsIdExported", (wholeStatistics._hsIdExported.Count + wholeStatistics._nhsIdExported).ToString());
            INIMethod.INIHelper.WriteIniKey("文件属性", "MapIdRepeat", (wholeStatistics._MapIdRepeat.Count + wholeStatistics._nMapIdRepeat).ToString());
            INIMethod.INIHelper.WriteIniKey("文件属性", "LstRevitLink", (wholeStatistics._LstRevitLink.Count + wholeStatistics._nLstRevitLink).ToString());
            INIMethod.INIHelper.WriteIniKey("文件属性", "LstCADLink", (wholeStatistics._LstCADLink + wholeStatistics._nLstCADLink).ToString());
        }

        public static void SetBaseData()
        {
            if (wholeStatistics == null)
            {
                wholeStatistics = new WholeStatistics();
            }

            // Loads earlier totals as bases so counts accumulate across runs; int.Parse throws if
            // a stored value is not an integer.
            wholeStatistics._nLstIdUnableToRead = int.Parse(INIMethod.INIHelper.GetIniKeyValue("文件属性", "LstIdUnableToRead", ""));
            wholeStatistics._nLstIdGiveupByConfig = int.Parse(INIMethod.INIHelper.GetIniKeyValue("文件属性", "LstIdGiveupByConfig", ""));
            wholeStatistics._nLstIdNoGeom = int.Parse(INIMethod.INIHelper.GetIniKeyValue("文件属性", "LstIdNoGeom", ""));
            wholeStatistics._nhsIdExported = int.Parse(INIMethod.INIHelper.GetIniKeyValue("文件属性", "hsIdExported", ""));
            wholeStatistics._nMapIdRepeat = int.Parse(INIMethod.INIHelper.GetIniKeyValue("文件属性", "MapIdRepeat", ""));
            wholeStatistics._nLstRevitLink = int.Parse(INIMethod.INIHelper.GetIniKeyValue("文件属性", "LstRevitLink", ""));
            wholeStatistics._nLstCADLink = int.Parse(INIMethod.INIHelper.GetIniKeyValue("文件属性", "LstCADLink", ""));
        }

        public static void PrintStatistics(bool isLocalExport)
        {
            List<int> list = new List<int>();
            int nLstIdUnableToRead = wholeStatistics._LstIdUnableToRead.Count + wholeStatistics._nLstIdUnableToRead;
            int iLstIdGiveupByConfig = wholeStatistics._LstIdGiveupByConfig.Count + wholeStatistics._nLstIdGiveupByConfig;
            int nLstIdNoGeom = wholeStatistics._LstIdNoGeom.Count + wholeStatistics._nLstIdNoGeom;
            int nhsIdExported = wholeStatistics._hsIdExported.Count + wholeStatistics._nhsIdExported + wholeStatistics._LstIdExportByAddtion.Count;
            int nMapIdRepeat = wholeStatistics._MapIdRepeat.Count + wholeStatistics._nMapIdRepeat;
            int nLstRevitLink = wholeStatistics._LstRevitLink.Count + wholeStatistics._nLstRevitLink;
            int nLstCADLink = wholeStatistics._LstCADLink + wholeStatistics._nLstCADLink;
            // Repeats are counted by distinct repeated ids, not by hits. Example: 100 exported
            // including additions, 5 dropped by configuration, 2 unreadable and 3 repeated ids
            // give a total of 110.
            int nTotalCount = nhsIdExported + iLstIdGiveupByConfig + nLstIdUnableToRead + nMapIdRepeat;
            // FinishedWindow.AddResult receives these entries in this order: total, meshes,
            // dropped by configuration, unreadable, exported, without geometry, Revit links, CAD
            // links, repeats.
            list.Add(nTotalCount);
            list.Add(wholeStatistics._MeshNum);
            list.Add(iLstIdGiveupByConfig);
            list.Add(nLstIdUnableToRead);
            list.Add(nhsIdExported);
            list.Add(nLstIdNoGeom);
            list.Add(nLstRevitLink);
            list.Add(nLstCADLink);
            list.Add(nMapIdRepeat);
            if (finishedWindow == null)
            {
                // The window is created once and reused by later calls, which add further results
                // to it.
                finishedWindow = new FinishedWindow(isLocalExport);
            }
           
            finishedWindow.AddResult(list);
            // Fresh statistics let the next export start from zero; InitMonitor will not replace
            // them because the field is no longer null.
            wholeStatistics = new WholeStatistics();
        }

        public static void Dispose()
        {
            // Only the collections are emptied; the static fields keep their objects.
            if (wholeStatistics != null)
            {
                wholeStatistics.Dispose();
            }

            //清理
            if (_lstElementUnExport != null)
            {
                _lstElementUnExport.Clear();
            }

            if (lstElementAddtionExport != null)
            {
                lstElementAddtionExport.Clear();
            }

            if (_FamilyInstanceRecord != null)
            {
                _FamilyInstanceRecord.Clear();
            }
        }

    }
}
