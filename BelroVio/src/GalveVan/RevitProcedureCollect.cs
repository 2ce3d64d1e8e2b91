/*
 * Collects element IDs by Revit built-in category during an export and writes them to a JSON file
 * grouped under a fixed two-level tree of labelled categories, followed by a section for
 * assemblies. One shared instance holds the collected IDs, and a static document is set by Init.
 * The expected order is Init, then SetFloderPath, then AddElement calls, then FlushData. FlushData
 * builds the category tree, walks it to turn collected IDs into nested JSON objects, and appends
 * every AssemblyInstance with its members. It then serializes the result, records the file name in
 * an INI key and clears the collected IDs.
 */
using Autodesk.Revit.DB;
using BelroVio;
using INIMethod;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Documents;
using Path = System.IO.Path;

namespace GalveVan
{
    public class RevitProcedureCollect : IDisposable
    {
        /// <summary>
        /// Pairs keyed by a BuiltInCategory name such as "OST_Walls", each holding IDs in the order
        /// they were added. Lookups scan the list linearly, and an ID added twice is stored twice.
        /// </summary>
        private List<KeyValuePair<string, List<string>>> lstOst;

        /// <summary>
        /// Both statics are shared by every caller of Instance, and FlushData passes _doc to
        /// InsertParts. Init must therefore run before FlushData.
        /// </summary>
        protected static RevitProcedureCollect _Instance;
        protected static Document _doc;
        /// <summary>
        /// Set only by SetFloderPath. If FlushData runs before it, File.CreateText throws inside
        /// the try block and the failure is reported as a write error.
        /// </summary>
        protected string FilePath { get; set; }

        /// <summary>
        /// Created lazily on first access after Init or ReleaseInstance, so the new instance starts
        /// with an empty ID list.
        /// </summary>
        public static RevitProcedureCollect Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new RevitProcedureCollect();
                }
                return _Instance;
            }


        }

        /// <summary>
        /// Dropping the instance here means IDs collected for a previous document are discarded,
        /// not written, unless FlushData ran first.
        /// </summary>
        public static void Init(Document doc) { 
            _doc = doc;
            _Instance = null;
        }

        /// <summary>
        /// Drops the reference without calling Dispose. _doc keeps its value, so a later Instance
        /// works against the same document.
        /// </summary>
        public static void ReleaseInstance()
        {
            _Instance = null;
        }

        public RevitProcedureCollect()
        {
            lstOst = new List<KeyValuePair<string, List<string>>>();

        }

        /// <summary>
        /// The key comes from the enum's ToString, so BuiltInCategory.OST_Doors is stored as
        /// "OST_Doors". That string must match a NodeType in CreateProcedureTree, or its IDs are
        /// kept but never written. For a new key, nIndex is taken from Count before the Add: with
        /// three keys stored, the new one gets index 3.
        /// </summary>
        public void AddElement(BuiltInCategory builtInCategory, string strId)
        {
            string strBuiltInCategory = builtInCategory.ToString();
            int nIndex = lstOst.FindIndex(st => st.Key == strBuiltInCategory);
            if (nIndex == -1)
            {
                var item = new KeyValuePair<string, List<string>>(strBuiltInCategory, new List<string>());
                nIndex = lstOst.Count();
                lstOst.Add(item);
            }
            try
            {
                lstOst[nIndex].Value.Add(strId);
            }
            catch (Exception ex)
            {
                LogManager.Warning("Procedure Add Element ", ex.Message);
            }
        }

        /// <summary>
        /// Recursive walk that writes into objJson and returns whether anything was written. A leaf
        /// whose NodeType starts with "OST_" adds an array of its collected IDs under node.content.
        /// A group node collects its children into a fresh object and attaches it only if some
        /// child wrote something. objJson is passed by ref so that the top node, which has null
        /// content, can replace the caller's object with its subtree.
        /// </summary>
        private bool VisitTree(RevitProcedureInfo.ProcedureNode node, ref JObject objJson) {

            if (node == null) { return false; }
            if (node.NodeType != null && node.NodeType.StartsWith("OST_"))
            {
                try
                {
                    // When no pair has this key, Find returns a default KeyValuePair whose Value
                    // is null. The null check then returns false, so categories with no collected
                    // IDs add no key.
                    var findItem = lstOst.Find(st => st.Key == node.NodeType);
                    var findIds = findItem.Value;
                    if (findIds == null)
                    {
                        return false;
                    }

                    JArray arrId = new JArray();
                    foreach (string id in findIds)
                    {
                        arrId.Add(id);
                    }

                    // JObject.Add throws if the key already exists in this object. The catch below
                    // turns that into a logged failure for this leaf only.
                    objJson.Add(node.content, arrId);

                    return true;

                }
                catch (Exception ex) {

                    LogManager.Info("Error RevitProcedureCollect->VisitTree:" + ex.Message);
                    return false;
                }

            }
            else if (node.childs != null && node.childs.Count > 0)
            {
                var hasValue = false;
                JObject objSubTree = new JObject();
                // Every child is visited even after one succeeds. hasValue only records whether any
                // child wrote something, so groups with no collected IDs add no key.
                for (int i = 0; i < node.childs.Count; i++)
                {
                    var res = VisitTree(node.GetChild(i), ref objSubTree);
                    if (!hasValue)
                    {
                        hasValue = res;
                    }
                }

                if (hasValue)
                {
                    // A null content marks the top node. Its subtree becomes the whole result, so
                    // the groups appear as top-level keys rather than under an extra wrapper.
                    if (node.content == null)
                    {
                        objJson = objSubTree;
                    }
                    else
                    {
                        objJson.Add(node.content, objSubTree);
                    }
                }

                return hasValue;

            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The file name is fixed: a folder D gives D combined with "ProcedureInfo.json", and an
        /// existing file of that name is overwritten on flush.
        /// </summary>
        public void SetFloderPath(string strPath)
        {
            FilePath = Path.Combine(strPath, "ProcedureInfo.json");
        }

        /// <summary>
        /// The tree is rebuilt on every call. The walk and InsertParts run outside the try block,
        /// so exceptions from them reach the caller instead of the error dialog. The collected IDs
        /// are cleared only after both the file and the INI key are written. On failure they remain
        /// and a retry writes them again.
        /// </summary>
        public bool FlushData()
        {
            LogManager.Info("写入文件-Procedure：", FilePath);
            RevitProcedureInfo procedureInfo = new RevitProcedureInfo();
            CreateProcedureTree(ref procedureInfo);
            JObject obj = new JObject();
            // The return value is ignored. If nothing was collected, obj stays empty and only the
            // assembly section, if any, is written.
            VisitTree(procedureInfo.GetRoot(), ref obj);
            // Runs after the walk so that the assembly key is a sibling of the top-level groups in
            // whatever object the walk produced.
            InsertParts(_doc, ref obj);

            try
            {
                using (StreamWriter file = File.CreateText(FilePath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Serialize(file, obj);
                }

                // Records the written file name with the value "false" under a fixed INI section,
                // after the JSON file has been closed.
                INIHelper.WriteIniKey("单文件", Path.GetFileName(FilePath), "false");
                lstOst.Clear();
                return true;
            }
            catch (Exception e)
            {
                LogManager.Error("写入文件出错-Procedure：", e.Message, ExportMonitor.GetProcessingId());
                Autodesk.Revit.UI.TaskDialog.Show("写入文件出错-Procedure：", e.Message + Environment.NewLine + ExportMonitor.GetProcessingId());
                return false;
            }
        }

        /// <summary>
        /// Builds an entry with "key" set to the element ID and "name" set to family name plus ":"
        /// plus element name. When the instance has sub-components, the "name" property is replaced
        /// by a property whose name is that label, holding the sub-entries. For example, instance
        /// 100 labelled F:T with one collected sub-component 101 labelled G:U gives
        /// {"key":"100","F:T":[{"key":"101","name":"G:U"}]}.
        /// </summary>
        private void insertElement(Document doc, Element newEle, JArray arrID)
        {
            JObject objIns = new JObject();
            JArray arrSubId = new JArray();
            objIns["key"] = newEle.Id.ToString();
            objIns["name"] = (newEle as FamilyInstance).Symbol.FamilyName + ":" + newEle.Name;

            ICollection<ElementId> subs_ids = (newEle as FamilyInstance).GetSubComponentIds();
            if (subs_ids != null && subs_ids.Count > 0)
            {
                // The label is read before "name" is removed, because it becomes the property name
                // holding the sub-component array.
                var strPropName = objIns["name"].ToString();
                objIns[strPropName] = arrSubId;
                objIns.Remove("name");
                foreach (ElementId id in subs_ids)
                {
                    Element item = doc.GetElement(id);
                    if (item is FamilyInstance)
                    {
                        // Nested family instances recurse and may carry their own sub-component
                        // arrays to any depth.
                        insertElement(doc, item, arrSubId);
                    }
                    else if (RevitMEPCollect.Instance.IsInElements(item.Id))
                    {
                        JObject objSub = new JObject();
                        objSub["key"] = id.ToString();
                        objSub["name"] = (item as FamilyInstance).Symbol.FamilyName + ":" + item.Name;
                        arrSubId.Add(objSub);
                    }
                }
                // A parent with sub-components is appended even if none of them was added to
                // arrSubId. The membership test applies only to instances without sub-components.
                arrID.Add(objIns);
            }
            else
            {
                // Instances without sub-components are written only if the separate MEP collector
                // already holds their ID.
                if (RevitMEPCollect.Instance.IsInElements(newEle.Id))
                {
                    arrID.Add(objIns);
                }
            }
        }

        /// <summary>
        /// Walks every AssemblyInstance in the given document and groups them by name. Each
        /// assembly becomes an object with its ID under "key" and its member entries under its own
        /// name. Family-instance members go through insertElement. Other members are written as
        /// bare ID strings, and only if the MEP collector holds them.
        /// </summary>
        public void InsertParts(Document doc, ref JObject obj)
        {
            var listPart = new FilteredElementCollector(doc).OfClass(typeof(AssemblyInstance)).ToElements();
            // Created lazily, so the assembly key appears only when the document has at least one
            // assembly.
            JObject parts = null;
            foreach (Element assemblyElement in listPart)
            {
                // parts is created lazily so that "部件" appears only when the document has at least
                // one assembly.
                if (parts == null)
                {
                    parts = new JObject();
                }

                AssemblyInstance assIns = (AssemblyInstance)assemblyElement;
                JArray arrObject = new JArray();
                // Assemblies sharing a name share one array. For example, two assemblies named A
                // with IDs 7 and 8 give {"A":[{"key":"7","A":[...]},{"key":"8","A":[...]}]}.
                JToken findToken = parts.GetValue(assemblyElement.Name);
                if (findToken == null)
                {
                    parts[assemblyElement.Name] = arrObject;
                }
                else
                {
                    arrObject = (JArray)findToken;
                }
                JObject assemblyObject = new JObject();
                arrObject.Add(assemblyObject);
                JArray arrInstance = new JArray();
                assemblyObject["key"] = assemblyElement.Id.ToString();
                assemblyObject[assemblyElement.Name] = arrInstance;
                ICollection<ElementId> assInsElementIds = assIns.GetMemberIds();
                foreach (ElementId idIns in assInsElementIds)
                {
                    Element item = doc.GetElement(idIns);
                    if (item is FamilyInstance)
                    {
                        insertElement(doc, item, arrInstance);
                    }
                    else if (RevitMEPCollect.Instance.IsInElements(idIns))
                    {
                        arrInstance.Add(item.Id.ToString());
                    }
                }
            }

            if (parts != null)
            {
                obj.Add("部件", parts);
            }
        }


        /// <summary>
        /// Builds a fixed tree of eight group nodes under the root, each holding leaf nodes whose
        /// NodeType is a BuiltInCategory name. Child order sets the property order in the JSON
        /// output. Group nodes get no NodeType, so VisitTree treats them through their children.
        /// Leaves have no children, so only their NodeType prefix decides how they are visited. A
        /// NodeType misspelled relative to the enum name would never match a key stored by
        /// AddElement.
        /// </summary>
        private static void CreateProcedureTree(ref RevitProcedureInfo procedureInfo)
        {

            RevitProcedureInfo.ProcedureNode root_architecture = procedureInfo.Root.AddChild();
            root_architecture.SetValue("建筑");

            var node = root_architecture.AddChild(); node.SetValue("橱柜"); node.NodeType = "OST_Casework";
            node = root_architecture.AddChild(); node.SetValue("窗"); node.NodeType = "OST_Windows";
            node = root_architecture.AddChild(); node.SetValue("家具"); node.NodeType = "OST_Furniture";
            node = root_architecture.AddChild(); node.SetValue("家具系统"); node.NodeType = "OST_FurnitureSystems";
            node = root_architecture.AddChild(); node.SetValue("楼板"); node.NodeType = "OST_Floors";
            node = root_architecture.AddChild(); node.SetValue("墙"); node.NodeType = "OST_Walls";
            node = root_architecture.AddChild(); node.SetValue("柱"); node.NodeType = "OST_Columns";
            node = root_architecture.AddChild(); node.SetValue("栏杆扶手"); node.NodeType = "OST_StairsRailing";
            node = root_architecture.AddChild(); node.SetValue("楼梯"); node.NodeType = "OST_Stairs";
            node = root_architecture.AddChild(); node.SetValue("门"); node.NodeType = "OST_Doors";
            node = root_architecture.AddChild(); node.SetValue("幕墙嵌板"); node.NodeType = "OST_CurtainWallPanels";
            node = root_architecture.AddChild(); node.SetValue("幕墙竖梃"); node.NodeType = "OST_CurtainWallMullions";
            node = root_architecture.AddChild(); node.SetValue("幕墙系统"); node.NodeType = "OST_CurtaSystem";
            node = root_architecture.AddChild(); node.SetValue("坡道"); node.NodeType = "OST_Ramps";
            node = root_architecture.AddChild(); node.SetValue("竖井洞"); node.NodeType = "OST_ShaftOpening";
            node = root_architecture.AddChild(); node.SetValue("天花板"); node.NodeType = "OST_Ceilings";
            node = root_architecture.AddChild(); node.SetValue("屋顶"); node.NodeType = "OST_Roofs";
            node = root_architecture.AddChild(); node.SetValue("专用设备"); node.NodeType = "OST_SpecialityEquipment";


            RevitProcedureInfo.ProcedureNode root_structure = procedureInfo.Root.AddChild();
            root_structure.SetValue("结构");
            node = root_structure.AddChild(); node.SetValue("结构钢筋"); node.NodeType = "OST_Rebar";
            node = root_structure.AddChild(); node.SetValue("结构钢筋接头"); node.NodeType = "OST_StructuralRebarCouplers";
            node = root_structure.AddChild(); node.SetValue("结构钢筋网"); node.NodeType = "OST_FabricReinforcement";
            node = root_structure.AddChild(); node.SetValue("结构钢筋网区域"); node.NodeType = "OST_FabricAreas";
            node = root_structure.AddChild(); node.SetValue("结构桁架"); node.NodeType = "OST_StructuralTruss";
            node = root_structure.AddChild(); node.SetValue("结构基础"); node.NodeType = "OST_StructuralFoundation";
            node = root_structure.AddChild(); node.SetValue("结构加强板"); node.NodeType = "OST_StructuralStiffener";
            node = root_structure.AddChild(); node.SetValue("结构框架"); node.NodeType = "OST_StructuralFraming";
            node = root_structure.AddChild(); node.SetValue("结构连接"); node.NodeType = "OST_StructConnections";
            node = root_structure.AddChild(); node.SetValue("结构梁系统"); node.NodeType = "OST_StructuralFramingSystem";
            node = root_structure.AddChild(); node.SetValue("结构路径钢筋"); node.NodeType = "OST_PathRein";
            node = root_structure.AddChild(); node.SetValue("结构区域钢筋"); node.NodeType = "OST_AreaRein";
            node = root_structure.AddChild(); node.SetValue("结构柱"); node.NodeType = "OST_StructuralColumns";

            RevitProcedureInfo.ProcedureNode root_machinery = procedureInfo.Root.AddChild();
            root_machinery.SetValue("机械");
            node = root_machinery.AddChild(); node.SetValue("MEP预制管网"); node.NodeType = "OST_FabricationDuctwork";
            node = root_machinery.AddChild(); node.SetValue("MEP预制支架"); node.NodeType = "OST_FabricationHangers";
            node = root_machinery.AddChild(); node.SetValue("风管"); node.NodeType = "OST_DuctCurves";
            node = root_machinery.AddChild(); node.SetValue("风管附件"); node.NodeType = "OST_DuctAccessory";
            node = root_machinery.AddChild(); node.SetValue("风管隔热层"); node.NodeType = "OST_DuctInsulations";
            node = root_machinery.AddChild(); node.SetValue("风管管件"); node.NodeType = "OST_DuctFitting";
            node = root_machinery.AddChild(); node.SetValue("风管末端"); node.NodeType = "OST_DuctTerminal";
            node = root_machinery.AddChild(); node.SetValue("风管内衬"); node.NodeType = "OST_DuctLinings";
            node = root_machinery.AddChild(); node.SetValue("风管占位符"); node.NodeType = "OST_PlaceHolderDucts";
            node = root_machinery.AddChild(); node.SetValue("机械设备"); node.NodeType = "OST_MechanicalEquipment";
            node = root_machinery.AddChild(); node.SetValue("软风管"); node.NodeType = "OST_FlexDuctCurves";


            RevitProcedureInfo.ProcedureNode root_electric= procedureInfo.Root.AddChild();
            root_electric.SetValue("电气");
            node = root_electric.AddChild(); node.SetValue("MEP预制保护层"); node.NodeType = "OST_FabricationContainment";
            node = root_electric.AddChild(); node.SetValue("安全设备"); node.NodeType = "OST_SecurityDevices";
            node = root_electric.AddChild(); node.SetValue("导线"); node.NodeType = "OST_Wire";
            node = root_electric.AddChild(); node.SetValue("灯具"); node.NodeType = "OST_LightingFixtures";
            node = root_electric.AddChild(); node.SetValue("电话设备"); node.NodeType = "OST_TelephoneDevices";
            node = root_electric.AddChild(); node.SetValue("电缆桥架"); node.NodeType = "OST_CableTray";
            node = root_electric.AddChild(); node.SetValue("电缆桥架配件"); node.NodeType = "OST_CableTrayFitting";
            node = root_electric.AddChild(); node.SetValue("电气设备"); node.NodeType = "OST_ElectricalEquipment";
            node = root_electric.AddChild(); node.SetValue("电气装置"); node.NodeType = "OST_ElectricalFixtures";
            node = root_electric.AddChild(); node.SetValue("护理呼叫设备"); node.NodeType = "OST_NurseCallDevices";
            node = root_electric.AddChild(); node.SetValue("火警设备"); node.NodeType = "OST_FireAlarmDevices";
            node = root_electric.AddChild(); node.SetValue("数据设备"); node.NodeType = "OST_DataDevices";
            node = root_electric.AddChild(); node.SetValue("通讯设备"); node.NodeType = "OST_CommunicationDevices";
            node = root_electric.AddChild(); node.SetValue("线管"); node.NodeType = "OST_Conduit";
            node = root_electric.AddChild(); node.SetValue("线管配件"); node.NodeType = "OST_ConduitFitting";
            node = root_electric.AddChild(); node.SetValue("照明设备"); node.NodeType = "OST_LightingDevices";


            RevitProcedureInfo.ProcedureNode root_pipeline = procedureInfo.Root.AddChild();
            root_pipeline.SetValue("管道");
            node = root_pipeline.AddChild(); node.SetValue("MEP预制管道"); node.NodeType = "OST_FabricationPipework";
            node = root_pipeline.AddChild(); node.SetValue("管道"); node.NodeType = "OST_PipeCurves";
            node = root_pipeline.AddChild(); node.SetValue("管道附件"); node.NodeType = "OST_PipeAccessory";
            node = root_pipeline.AddChild(); node.SetValue("管道隔热层"); node.NodeType = "OST_PipeInsulations";
            node = root_pipeline.AddChild(); node.SetValue("管道占位符"); node.NodeType = "OST_PlaceHolderPipes";
            node = root_pipeline.AddChild(); node.SetValue("管件"); node.NodeType = "OST_PipeFitting";
            node = root_pipeline.AddChild(); node.SetValue("喷头"); node.NodeType = "OST_Sprinklers";
            node = root_pipeline.AddChild(); node.SetValue("软管"); node.NodeType = "OST_FlexPipeCurves";
            node = root_pipeline.AddChild(); node.SetValue("卫浴装置"); node.NodeType = "OST_PlumbingFixtures";


            RevitProcedureInfo.ProcedureNode root_space = procedureInfo.Root.AddChild();
            root_space.SetValue("空间");
            node = root_space.AddChild(); node.SetValue("HVAC区"); node.NodeType = "OST_HVAC_Zones";
            node = root_space.AddChild(); node.SetValue("房间"); node.NodeType = "OST_Rooms";
            node = root_space.AddChild(); node.SetValue("空间"); node.NodeType = "OST_MEPSpaces";
            node = root_space.AddChild(); node.SetValue("面积"); node.NodeType = "OST_Areas";
            node = root_space.AddChild(); node.SetValue("停车场"); node.NodeType = "OST_Parking";


            RevitProcedureInfo.ProcedureNode root_entourage = procedureInfo.Root.AddChild();
            root_entourage.SetValue("环境");
            node = root_entourage.AddChild(); node.SetValue("场地"); node.NodeType = "OST_Site";
            node = root_entourage.AddChild(); node.SetValue("道路"); node.NodeType = "OST_Roads";
            node = root_entourage.AddChild(); node.SetValue("地形"); node.NodeType = "OST_Topography";
            node = root_entourage.AddChild(); node.SetValue("环境"); node.NodeType = "OST_Entourage";
            node = root_entourage.AddChild(); node.SetValue("植物"); node.NodeType = "OST_Planting";

            RevitProcedureInfo.ProcedureNode root_others = procedureInfo.Root.AddChild();
            root_others.SetValue("其他");
            node = root_others.AddChild(); node.SetValue("常规模型"); node.NodeType = "OST_GenericModel";
            node = root_others.AddChild(); node.SetValue("光栅图像"); node.NodeType = "OST_RasterImages";
            node = root_others.AddChild(); node.SetValue("体量"); node.NodeType = "OST_Mass";
            node = root_others.AddChild(); node.SetValue("线"); node.NodeType = "OST_Lines";
            node = root_others.AddChild(); node.SetValue("详细项目"); node.NodeType = "OST_DetailComponents";
            node = root_others.AddChild(); node.SetValue("组成部分"); node.NodeType = "OST_Parts";


        }

        /// <summary>
        /// After disposal the ID list is null and the instance must not be used. Instance still
        /// returns it until Init or ReleaseInstance clears the static reference.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running the same clearing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag only gates the clearing; no unmanaged resources are held.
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
            }
        }

        /// <summary>
        /// Runs the same clearing when the object is collected without an explicit Dispose call.
        /// </summary>
        ~RevitProcedureCollect()
        {
            Dispose(true);
        }
    }
}
