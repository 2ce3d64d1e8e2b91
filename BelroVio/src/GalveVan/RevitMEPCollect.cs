/*
 * Filters Revit MEP systems down to a chosen set of element ids, groups the selected members into
 * a tree of titled levels, and writes that tree as nested JSON to MEPInfo.json. The expected order
 * is SetDoc, SetFloderPath, one InsertElementId call for each element to keep, then FlushData.
 * FlushData first walks the document's MEPSystem elements with GetBrowserData, which fills
 * MEPTree. VisitTree then turns the tree into JSON, looking up each stored id again in the same
 * document. m_ElementId is the filter and MEPTree is the accumulator shared by these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using INIMethod;
using BelroVio;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalveVan
{
    public class RevitMEPCollect : IDisposable
    {
        /// <summary>
        /// Cleared after each successful flush and on dispose.
        /// </summary>
        private List<KeyValuePair<string, List<string>>> lstOst;

        protected Document m_doc;

        /// <summary>
        /// Only system members whose id is in this list are attached to the tree; Contains here is
        /// a linear search.
        /// </summary>
        private List<ElementId> m_ElementId = new List<ElementId>();

        private Dictionary<string, string> openWith;

        /// <summary>
        /// 单例化类
        /// </summary>
        protected static RevitMEPCollect _Instance = null;

        // 保存文件路径
        protected string FilePath { get; set; }

        #region MEPTree
        /// <summary>
        /// Nothing shown resets the tree before FlushData, so a second FlushData on the same
        /// instance builds on the nodes from the first.
        /// </summary>
        private RevitMEPInfo MEPTree { get; set; }
        public void SetDoc(Document doc) { m_doc = doc; }
        public void GetBrowserData(Document doc)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            List<Element> ListEle = collector.OfClass(typeof(MEPSystem)).ToElements().ToList();

            foreach (Element slElem in ListEle)
            {
                // The category's hash code is cast to a built-in category and compared with the
                // duct, piping and circuit values. Any other category leaves setElement null, so
                // that system adds nothing.
                BuiltInCategory categoryType = (BuiltInCategory)slElem.Category.GetHashCode();

                ElementSet setElement = null;
                string strAttr01 = "";      // 机械、管道、电气      构建系统=线路
                string strAttr02 = "";      // --                    管道-系统类型=系统分类（风管系统）
                string strAttr03 = "";      // --                    -e- 电气-负荷=电路号
                string strAttr04 = slElem.Name;     // 构建系统、电气-负荷命名  暖通构建系统是个空格，防止空白添加到最终节点中

                if (categoryType == BuiltInCategory.OST_DuctSystem)
                {
                    // Duct systems leave strAttr02 empty, so their path is 机械 → classification →
                    // system name.
                    setElement = ((Autodesk.Revit.DB.Mechanical.MechanicalSystem)slElem).DuctNetwork;
                    strAttr01 = "机械";
                    strAttr03 = slElem.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM).AsValueString();//获取系统分类
                }
                else if (categoryType == BuiltInCategory.OST_PipingSystem)
                {
                    setElement = ((Autodesk.Revit.DB.Plumbing.PipingSystem)slElem).PipingNetwork;
                    strAttr01 = "管道";
                    strAttr02 = slElem.get_Parameter(BuiltInParameter.RBS_SYSTEM_TYPE_PARAM).AsValueString();//获取系统类型
                    // If there is no base equipment, strAttr03 stays empty and the piping path has
                    // three levels. Classification "X" with equipment "P1" gives the title "X:
                    // P1".
                    FamilyInstance baseEquipment = (slElem as MEPSystem).BaseEquipment;
                    if (baseEquipment != null)
                    {
                        strAttr03 = baseEquipment.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM).AsValueString()
                            + ": " + baseEquipment.Name;//获取系统分类
                    }
                }
                else
                {
                    if (categoryType == BuiltInCategory.OST_ElectricalCircuit)
                    {
                        Autodesk.Revit.DB.Electrical.ElectricalSystem electricalSystem = (slElem as Autodesk.Revit.DB.Electrical.ElectricalSystem);
                        // An exception while reading the circuit's members or parameters skips
                        // that circuit and moves on to the next system.
                        try
                        {
                            setElement = electricalSystem.Elements;
                            strAttr01 = "电气";
                            strAttr02 = slElem.get_Parameter(BuiltInParameter.ELEM_CATEGORY_PARAM).AsValueString();
                            strAttr03 = slElem.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME).AsString();
                        }
                        catch (Exception ex)
                        {
                            continue;
                        }
                    }
                }

                if (setElement != null)
                {
                    RevitMEPInfo.MEPNode tmpNode = MEPTree.Root;
                    // The title path is resolved on the first member that passes the filter.
                    // Systems with no selected member therefore create no nodes, and later members
                    // reuse the same node.
                    bool isNodeCreated = true;                      // node 是当前这组id挂接的节点,只创建了一次
                    foreach (Element item in setElement)
                    {
                        if (!m_ElementId.Contains(item.Id)) continue;
                        if (isNodeCreated)
                        {
                            isNodeCreated = false;
                            List<string> lstTitle = new List<string>() { strAttr01, strAttr02, strAttr03, strAttr04 };
                            foreach (string strTitle in lstTitle)
                            {
                                // Empty titles are skipped so that level collapses. An existing
                                // child with the same title is reused, so two piping systems "A"
                                // and "B" of the same type and classification share nodes until
                                // they split at their names.
                                if (strTitle == "") { continue; }
                                RevitMEPInfo.MEPNode childnode = tmpNode.GetChildsNode(strTitle);
                                if (childnode != null)
                                    tmpNode = childnode;
                                else
                                {
                                    tmpNode = tmpNode.AddChild();
                                    tmpNode.SetValue(strTitle);
                                }
                            }//管道系统类型、机械系统类型、电管线、线路 标题获取
                        }
                        // Stored as the ElementId's string form; VisitTree turns it back into an
                        // id with int.Parse.
                        tmpNode.AddElementId(item.Id.ToString());
                    }
                }
            }//foreach系统循环
        }//GetBrowserData
        /// <summary>
        /// No duplicate check, so the same id can be added more than once.
        /// </summary>
        public void InsertElementId(ElementId elemId) { m_ElementId.Add(elemId); }
        public bool IsInElements(ElementId elemId) { return m_ElementId.Contains(elemId); }
        #endregion

        /// <summary>
        /// 单例模式
        /// </summary>
        public static RevitMEPCollect Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new RevitMEPCollect();
                }
                return _Instance;
            }
        }


        /// <summary>
        /// 改变Instance状态
        /// </summary>
        public static void Init()
        {
            // Only drops the static reference, like ReleaseInstance; the old instance is not
            // disposed here.
            _Instance = null;
        }

        public static void ReleaseInstance()
        {
            _Instance = null;
        }

        //构造函数
        public RevitMEPCollect()
        {
            MEPTree = new RevitMEPInfo();
            lstOst = new List<KeyValuePair<string, List<string>>>();
            openWith = new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns whether anything was written. A node holding ids writes an array of {name,key}
        /// under its content and does not look at its children. Otherwise the children are written
        /// into a fresh object, which is attached only if at least one child wrote something. A
        /// root whose ids 5 and 6 sit under path 管道/T/C/A gives {"管道":{"T":{"C":{"A":[…]}}}}.
        /// </summary>
        private bool VisitTree(RevitMEPInfo.MEPNode node, ref JObject objJson)
        {
            if(node == null)
            {
                return false;
            }

            if (node.hsEleId != null && node.hsEleId.Count > 0)
            {
                try
                {
                    //当前node的key中有值
                    JArray lstArr = new JArray();

                    foreach (string str in node.hsEleId)
                    {
                        // Looks elements up in m_doc, so SetDoc must point at the document
                        // GetBrowserData scanned. A failure for any element drops this node's
                        // whole array and is logged through the catch below.
                        Element ele = m_doc.GetElement(new ElementId(int.Parse(str)));
                        string elename = ele.Name;
                        string eledesc = ele.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM).AsValueString();
                        // If the type-name parameter is not empty and differs from the element
                        // name, the name becomes "type: name".
                        if (elename != eledesc && eledesc != "")
                        {
                            elename = eledesc + ": " + elename;
                        }

                        JObject lstJtemp = new JObject();
                        lstJtemp.Add("name", elename);
                        lstJtemp.Add("key", str);
                        lstArr.Add(lstJtemp);
                    }
                    //把写入后的节点保存到总节点
                    objJson.Add(node.content, lstArr);
                    return true;
                }
                catch (Exception ex)
                {
                    LogManager.Info(new string[] { "Error RevitMEPCollect->VisitTree:" + ex.Message });
                    return false;
                }
            }
            else
            {
                //当前的值为空但是下面的子节点有值。
                if (node.childs != null && node.childs.Count > 0)
                {
                    bool hasValue = false;
                    //返回的Json文件节点为空
                    JObject objJsonTemp = new JObject();
                    //遍历当前子节点
                    for (int i = 0; i < node.childs.Count; i++)
                    {
                        // Every child is visited even after one has returned true; hasValue only
                        // records whether any child produced output.
                        bool tmpValue = VisitTree(node.GetChild(i), ref objJsonTemp);

                        //hasValue初始化为false只要有一个子节点为true则最终返回值为true
                        if (hasValue == false)
                            hasValue = tmpValue;
                    }
                    //如果hasValue==true 把写入后的节点保存到总节点
                    if (hasValue == true)
                    {
                        // A node without content replaces the caller's object instead of nesting
                        // under a key, so the children of a content-less root become top-level
                        // keys.
                        if (node.content == null)
                        {
                            objJson = objJsonTemp;
                        }
                        else
                        {
                            objJson.Add(node.content, objJsonTemp);
                        }
                    }
                    //把子节点值保存到父节点
                    return hasValue;
                }
                else
                {
                    //当前的值为空只且下面的子节点没有值
                    return false;
                }
            }
        }

        #region 输出文件
        public void SetFloderPath(string strPath)
        {
            FilePath = Path.Combine(strPath, "MEPInfo.json");
        }

        public bool FlushData()
        {
            // Builds the tree from m_doc before writing, so SetDoc and the InsertElementId calls
            // must come first.
            GetBrowserData(m_doc);

            LogManager.Info(new string[]
            {
                "写入文件-MEP：",
                FilePath
            });

            //返回的Json文件节点为空
            JObject objJson = new JObject();
            VisitTree(MEPTree.GetRoot(), ref objJson);

            try
            {
                using (StreamWriter streamWriter = File.CreateText(FilePath))
                {
                    JsonSerializer jsonSerializer = new JsonSerializer();
                    jsonSerializer.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
                    jsonSerializer.Serialize(streamWriter, objJson);
                }
                // Set only after the writer closed without error.
                INIHelper.WriteIniKey("单文件", Path.GetFileName(FilePath), "false");
                lstOst.Clear();
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Error(new string[]
                {
                "写入文件出错-MEP：",
                ex.Message,
                ExportMonitor.GetProcessingId()
                });
                // A failed write logs the error, shows a dialog with the processing id and returns
                // false without clearing lstOst.
                TaskDialog.Show("写入文件出错-MEP：", ex.Message + Environment.NewLine + ExportMonitor.GetProcessingId());
                return false;
            }
        }
        #endregion

        #region dispose function
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empties the tree and lstOst; m_ElementId and openWith are left as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (lstOst != null)
                {
                    lstOst.Clear();
                    lstOst = null;
                }

                if (MEPTree != null)
                {
                    MEPTree.Clear();
                    MEPTree = null;
                }
            }
        }

        /// <summary>
        /// Runs the same cleanup when Dispose was never called; Dispose suppresses this finalizer
        /// otherwise.
        /// </summary>
        ~RevitMEPCollect()
        {
            // The object is being garbage collected.
            // Perform all the cleanup here.
            Dispose(true);
        }
        #endregion
    }
}
