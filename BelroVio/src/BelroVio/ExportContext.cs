/*
 * Implements the custom-export callbacks to turn the active view into QuadeZo node lists, grouped
 * by workset in the static m_ManagerElementGroup. OnElementBegin filters elements, picks or
 * creates the group and QuadeZo, and returns Skip for repeated family geometry. The instance
 * callbacks push and pop instance brackets, OnMaterial adds deduplicated material nodes,
 * OnFaceBegin and OnPolymesh add Face nodes, and OnElementEnd counts and clears. OnLinkBegin and
 * OnLinkEnd swap the shared deacon's Doc and ExportMonitor's link statics through a stack. Finish,
 * and OnLinkEnd for accepted links, run ExportAddtion into the same groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using System.Windows;
using QuadeZo;
using GalveVan;

namespace BelroVio
{
    /// <summary>
    /// m_QuadeZo and m_FaceAndPolymesh are valid only between the begin and end callbacks of one
    /// element and one face.
    /// </summary>
    class ExportContext : IExportContext
    {
        static public List<string> materialID = new List<string>();
        /// <summary>
        /// Static so ExportAddtion can read it; its Doc changes while a link is open.
        /// </summary>
        public static ExportDeacon m_exportDeacon = null;

        // 旧的Doc，一般工程文件，会使用几次。由于ExportDeacon会被多线程del，故临时存储之。
        Document m_docExporterOld;
        // The document and link state around each open link, innermost on top, so a link nested
        // in a link returns to its outer link, and the outermost to the host.
        Stack<Tuple<Document, string, Transform>> m_linkParents = new Stack<Tuple<Document, string, Transform>>();
        List<string> stepsNeedExport;

        //记录materialId为key,groupName为value，若对应的key和value已经存在则不再重复记录。
        private Dictionary<string, int> m_MaterialIdSet = new Dictionary<string, int>();

        //解析出来的数据，暂时保存在此
        public static NorsavanManagerElementGroup m_ManagerElementGroup = null;

        /// <summary>
        /// Null between elements and for link instances; the instance, material and face callbacks
        /// insert into it.
        /// </summary>
        QuadeZo.QuadeZo m_QuadeZo;
        NorsavanFaceAndPolymesh m_FaceAndPolymesh;


        // 当前 Polymesh 的第几个 Face 面 （一般情况下，Polymesh == Face）
        private int m_nFaceIndex;

        #region 导出进度

        /// <summary>
        /// An estimate of element count for progress; exportedEleSum counts OnElementBegin calls,
        /// including those inside links.
        /// </summary>
        private int eleSum;
        private int exportedEleSum;

        /// <summary>
        /// 当前构件透明度(从对象的透明度参数中获取)
        /// </summary>
        private int categoryTransparency;

        /// <summary>
        /// The group of the current element; OnMaterial uses it to decide whether a repeated
        /// material is emitted again.
        /// </summary>
        private int currentGroupIndex;
        #endregion

        // 测试发现，整个导出发现不是线性过程，而是树状展开过程，因此对于一个顶层分组，
        // 我们约定所有子元素(ExportContext.OnInstanceBegin)导出为一个数组
        // 而子元素间则根据Instance和Element分隔
        public ExportContext(ExportDeacon exportDeacon, List<string> stepsNeedExport, int nSmallStep=-1)
        {
            // The group manager is replaced on every construction, so each export starts with no
            // groups.
            m_exportDeacon = exportDeacon;
            m_ManagerElementGroup = new NorsavanManagerElementGroup(exportDeacon.Doc);

            // Needs an active view; its id limits the count to elements in that view.
            FilteredElementCollector elementCollector = new FilteredElementCollector(exportDeacon.Doc, exportDeacon.Doc.ActiveView.Id);

            // Each link instance is replaced by its qualifying elements: 100 view elements with
            // one link holding 40 qualifying ones give 100 - 1 + 40 = 139.
            eleSum += elementCollector.Count();
            foreach (var element in elementCollector)
            {
                //若降解后的父级真实构件存在，则剔除“RevitLinkInstance”构件量
                if (element is RevitLinkInstance)
                {
                    eleSum--;
 

                    Document documentLink = (element as RevitLinkInstance).GetLinkDocument();
                    // An unloaded link has no document and adds nothing.
                    if (documentLink == null)
                        continue;

                    var collector = new FilteredElementCollector(documentLink);

                    var elements = collector.WhereElementIsNotElementType().WhereElementIsViewIndependent().ToElements();

                    Options expOpt = new Options
                    {
                        IncludeNonVisibleObjects = false
                    };

                    foreach (var eleTemp in elements)
                    {
                        // Only elements with a category, a valid level and non-empty geometry
                        // count.
                        if (eleTemp.Category != null &&                  //有类别的
                            eleTemp.LevelId !=null &&                    //有标高的
                            !(eleTemp.LevelId.IntegerValue == -1) &&     //标高不是-1的
                            eleTemp.get_Geometry(expOpt) != null &&      //有几何数据的
                            eleTemp.get_Geometry(expOpt).Count() != 0)   //几何数据不为0的                        
                        {
                            eleSum++;
                        }
                    }
                }
            }


            this.stepsNeedExport = stepsNeedExport;
            m_nSmallStep = nSmallStep;
        }

        public bool Start()
        {
            // Opens the progress dialog at 0 percent; returning true lets the export run.
            DataCenter.ShowDlg(0, true);

            LogManager.Info("三维数据导出开始");
            return true;
        }

        /*
         * 搜集导出数据
         */
        public void Finish()
        {
            // By now every link has been popped, so ExportAddtion runs against the host document.
            DataCenter.CheckUploadThread();
            ExportAddtion exportAddtion = new ExportAddtion(m_exportDeacon.Doc, m_exportDeacon);
            exportAddtion.Export();

            // Clearing lets a later export on this instance emit materials again.
            m_MaterialIdSet.Clear();
        }

        /// <summary>
        /// Returns the single GeometryInstance's symbol id, plus "_" and the first connector's
        /// system id when one exists: symbol 4521 on system 900 gives "4521_900". More than one
        /// top-level geometry object gives "".
        /// </summary>
        private string GetGeometrySymbolId(Element e)
        {
            Options opt = new Options();
            opt.ComputeReferences = true;
            opt.DetailLevel = ViewDetailLevel.Fine;
            GeometryElement geometryElement = e.get_Geometry(opt);

            int geometryCount = 0;
            string symbolId = "";
            foreach (GeometryObject gObj in geometryElement)
            {
                geometryCount++;
                // A second geometry object means the element is more than one plain symbol
                // instance, so no shared key is made.
                if (geometryCount > 1)  // 排除默认可能存在的line/face等geometry信息
                {
                    return "";
                }

                if (gObj is GeometryInstance)
                {
                    symbolId = (gObj as GeometryInstance).Symbol.Id.ToString();
                }

            }

            FamilyInstance fi = e as FamilyInstance;
            try
            {
                // Elements with no MEP model, connectors or system throw and are caught, leaving
                // symbolId unchanged.
                System.Collections.IEnumerator it = fi.MEPModel.ConnectorManager.Connectors.GetEnumerator();
                if (it.MoveNext())
                { 
                    Element mepSystem = (it.Current as Connector).MEPSystem;
                    symbolId += "_" + mepSystem.Id.IntegerValue.ToString();
                }
            }
            catch (Exception e1)
            {
 
            }

            return symbolId;
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            DataCenter.CheckUploadThread();
            //同步进度
            if (eleSum > 0 && exportedEleSum * 100 / eleSum > (exportedEleSum - 1) * 100 / eleSum)
            {
                DataCenter.ShowDlg((double)exportedEleSum / eleSum * 100, false);
            }
            #region 过滤 EMBED 类别构件

            Element ele = m_exportDeacon.Doc.GetElement(elementId);
            // Counted before filtering, so skipped elements still advance progress.
            exportedEleSum++;
            if (!ExportMonitor.IsNeedExport(ele))
            {
                return RenderNodeAction.Skip;
            }

            if (ele is RevitLinkInstance)
            {
                // Returns before m_QuadeZo is set; the link's contents arrive through OnLinkBegin.
                return RenderNodeAction.Proceed;
            }
            #endregion

            #region 对生成的构件进行分组存储
            m_nFaceIndex = 0;
            // Clears the last element's material key so the first polymesh of this element doesn't
            // take it.
            m_MaterialID = "";

            // 此处的类别透明度没有考虑SymbolId下的构件，那些构件是同类型设备，类别透明度都相同
            categoryTransparency = 0;

            string strKey;

            if (ele.Category != null)
            {
                OverrideGraphicSettings catSet;
                if (!ExportMonitor.IsInLinkedFile)
                {
                    // 不能 View.Doc.GetElement(), Category 直接通过Id获取
                    catSet = m_exportDeacon.Doc.ActiveView.GetCategoryOverrides(ele.Category.Id);
                }
                else
                {
                    // Inside a link the host view saved in OnLinkBegin supplies the overrides,
                    // looked up by the link category's id.
                    catSet = m_docExporterOld.ActiveView.GetCategoryOverrides(ele.Category.Id);
                }
                
                if (catSet != null)
                {
                    // An integer value of -1 is InvalidElementId, meaning no line pattern
                    // override.
                    if (catSet.ProjectionLinePatternId.IntegerValue != -1)
                    {
                        // An element with a line pattern override starts with a PatternNode line node;
                        // the next branch keeps this QuadeZo if the element is new.
                        m_QuadeZo = new QuadeZo.QuadeZo();
                        // 类别的线条(此处是否属于线性，还是类别线信息)
                        NorsavanMaterialNode lineNode = new NorsavanMaterialNode();
                        lineNode.materialType = NorsavanMaterialNode.MaterialType.Line;
                        lineNode.MaterialId = catSet.ProjectionLinePatternId;
                        lineNode.color = catSet.ProjectionLineColor;
                        m_QuadeZo.insertType((int)NorsavanListType.PatternNode, lineNode);
                    }

                    categoryTransparency = catSet.Transparency;
                }

            }


            strKey = ele.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.AsValueString();
            if (ExportMonitor.IsInLinkedFile == true)
            {
                strKey = ExportMonitor.RvtLinkId + "_" + strKey;
            }

            // Same key rules as ExportAddtion.OnElementEnd, so both classes add to the same
            // workset groups.
            if (strKey == null || strKey == "") { strKey = "null"; }

            int tempID;
            QuadeZoGroup tempQuadeZoGroup;
            if (!m_ManagerElementGroup.m_listElementGroupsIndex.TryGetValue(strKey, out tempID))
            {
                currentGroupIndex = m_ManagerElementGroup.m_listElementGroups.Count();

                tempQuadeZoGroup = new QuadeZoGroup();
                if (ExportMonitor.IsInLinkedFile == true)
                {
                    tempQuadeZoGroup.m_doc = m_exportDeacon.Doc;
                    tempQuadeZoGroup.RvtLinkId = ExportMonitor.RvtLinkId;
                    tempQuadeZoGroup.IsInLinkedFile = true;
                    tempQuadeZoGroup.GroupName = strKey;   //使用此ID进行分组之后，用于上传数据时，更新工作集相关信息，不用在此设置
                    tempQuadeZoGroup.RevitLinkTransform = ExportMonitor.RevitLinkTransform;
                }


                m_ManagerElementGroup.m_listElementGroupsIndex.Add(strKey, currentGroupIndex);
                m_ManagerElementGroup.m_listElementGroups.Add(tempQuadeZoGroup);
            }
            else
            {
                currentGroupIndex = tempID;
                // 找到的元素必然是EleGroup 否则必错
                tempQuadeZoGroup = m_ManagerElementGroup.m_listElementGroups[tempID];
            }

            QuadeZo.QuadeZo temp;
            // An element already in this group reuses its QuadeZo and skips the symbol check; a
            // pattern QuadeZo just made above is dropped.
            tempQuadeZoGroup.m_DictQuadeZo.TryGetValue(elementId, out temp);

            if (temp == null)
            {
                // Keeps the QuadeZo made for a line pattern so its PatternNode stays first.
                if (m_QuadeZo == null)
                {
                    m_QuadeZo = new QuadeZo.QuadeZo();
                }

                m_QuadeZo.m_elementId = ele.Id;
                tempQuadeZoGroup.m_listElements.Add(m_QuadeZo);
                tempQuadeZoGroup.m_DictQuadeZo.TryAdd(elementId, m_QuadeZo);
            }
            else
            {
                m_QuadeZo = temp;
                return RenderNodeAction.Proceed;
            }
            #endregion

            // 识别 样板重复
            // 系统族及其他一些族设置共享后，导出时会记录此标签
            // 注意此处，族属性可能参数改变，但元素图形未变化，所以使用“几何ID”保存才是准确的。
            // 由于不同族 Element Id 有可能相同，故使用 Sybmol 标签，不能直接使用 ele.GetTypeId() 标签，
            // 具有相同型号的可能有不同的“几何数据”，从而导致客户端无法查找。
            if (ele is FamilyInstance)
            {
                // Elements with no shared key export their own geometry.
                string symbolId = GetGeometrySymbolId(ele);
                if (symbolId == "") { return RenderNodeAction.Proceed; }

                // A later instance with the same key is skipped. It is only listed under the first
                // instance, the owner, and flagged m_bSymbol, once the owner has material or face
                // nodes; its QuadeZo stays in m_listElements either way.
                if (tempQuadeZoGroup.m_DicSymbol.ContainsKey(symbolId))
                {
                    QuadeZo.QuadeZo symbolOwner = tempQuadeZoGroup.m_DicSymbol[symbolId];

                    if (symbolOwner.m_nListType.Contains((int)NorsavanListType.MaterialNode) || symbolOwner.m_nListType.Contains((int)NorsavanListType.Face))
                    {
                        m_QuadeZo.m_bSymbol = true;
                        if (symbolOwner.m_listSybolElement == null)
                        {
                            symbolOwner.m_listSybolElement = new List<QuadeZo.QuadeZo>();
                        }
                        symbolOwner.m_listSybolElement.Add(m_QuadeZo);
                    }

                    return RenderNodeAction.Skip;
                }

                // The first instance with a key becomes the owner whose geometry is exported.
                tempQuadeZoGroup.m_DicSymbol[symbolId] = m_QuadeZo;
            }

            return RenderNodeAction.Proceed;

        }

        public void OnElementEnd(ElementId elementId)
        {
            Element item = m_exportDeacon.Doc.GetElement(elementId);

            // Null after link instances, filtered elements or an earlier end.
            if (m_QuadeZo == null)
            {
                return;
            }

            ExportMonitor.GetDisplayId(elementId, true);

            // Flagged symbol copies count as meshes even though they hold no faces.
            if (m_QuadeZo.m_nListType.Contains((int)NorsavanListType.MaterialNode) || m_QuadeZo.m_nListType.Contains((int)NorsavanListType.Face) || m_QuadeZo.m_bSymbol)
            {
                ExportMonitor.IncMeshNum();
            }

            m_QuadeZo = null;
            m_FaceAndPolymesh = null;

            // Records only the first generic-model instance per symbol id, with value 1.
            if (ExportMonitor.Addup())
            {
                Category cg = item.Category;

                // 下面的判断的 cg 不能移到 if 中，false 分支可能没有val
                if (cg != null && cg.Id.IntegerValue == (int)BuiltInCategory.OST_GenericModel && item is FamilyInstance)
                {
                    int key = (item as FamilyInstance).Symbol.Id.IntegerValue;

                    if (!ExportMonitor._FamilyInstanceRecord.ContainsKey(key))
                    {
                        ExportMonitor._FamilyInstanceRecord.Add(key, 1);
                    }
                }
            }
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Uses the symbol id, whereas ExportAddtion uses the element id for its push node.
            EleInstanceNode tempEleInstanceNode = new EleInstanceNode(node.GetSymbolId(), node.NodeName, node.GetTransform());

            // Assumes OnElementBegin has set m_QuadeZo; a link instance returns Proceed with it
            // left unset.
            m_QuadeZo.insertType((int)NorsavanListType.AddSymbolPushNode, tempEleInstanceNode);
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            EleInstanceNode tempEleInstanceNode = new EleInstanceNode(node.GetSymbolId(), node.NodeName, node.GetTransform());

            // Pops with node data, whereas ExportAddtion pops with null.
            m_QuadeZo.insertType((int)NorsavanListType.PopNode, tempEleInstanceNode);
        }

        public int m_nSmallStep = -1;
        /// <summary>
        /// The key of the last material, stamped on each following polymesh until the next
        /// OnMaterial or element.
        /// </summary>
        public string m_MaterialID = "";
        public void OnMaterial(MaterialNode node)
        {
            #region 分析材料参数，对应相同参数的材料，则不载入
            // 根据材料 id,构件对应的文件 id(是分开）和构件类别透明度，一定定位某个材料
            if (ExportMonitor.IsInLinkedFile == true)
            {
                // Builds a key like "trans_30.00_3001_0_55" for link "3001_0", material 55 and
                // category transparency 30.
                m_MaterialID = ExportMonitor.RvtLinkId + "_" + node.MaterialId.IntegerValue;
            }
            else
            {
                m_MaterialID = node.MaterialId.IntegerValue + "";
            }

            if (categoryTransparency != 0)
            {
                m_MaterialID = "trans_" + categoryTransparency.ToString("F2") + "_" + m_MaterialID;
            }

            // In a local export any repeat is dropped. Otherwise a repeat is dropped only if the
            // key was first seen in the current group. The stored group never changes, so a key
            // first seen in group 0 is emitted each time it appears in group 1.
            if (m_MaterialIdSet.ContainsKey(m_MaterialID))
            {
                if (DataCenter.m_bIsLocalExprot)
                {
                    return;
                }
                if (m_MaterialIdSet[m_MaterialID] == currentGroupIndex)
                {
                    return;
                }
            }
            else
            {
                m_MaterialIdSet.Add(m_MaterialID, currentGroupIndex);
            }

            #endregion

            NorsavanMaterialNode tempNorsavanMaterialNode = new NorsavanMaterialNode();
            tempNorsavanMaterialNode.MaterialId = node.MaterialId;
            tempNorsavanMaterialNode.dTransparency = node.Transparency;
            // Override transparency is scaled by 100, so 30 becomes 0.30.
            tempNorsavanMaterialNode.dCategoryTransparency = (double)categoryTransparency / 100.00;
            tempNorsavanMaterialNode.color = node.Color;
            tempNorsavanMaterialNode.iGlossiness = node.Glossiness;
            m_QuadeZo.insertType((int)NorsavanListType.MaterialNode, tempNorsavanMaterialNode);
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Flagged symbol copies skip their faces, since the owner carries the geometry.
            if (m_QuadeZo.m_bSymbol == false)
            {
                // 保留Addtion m_QuadeZo 对象 ，后面依此找到下面的 三角形详细信息
                m_FaceAndPolymesh = new NorsavanFaceAndPolymesh();
                m_FaceAndPolymesh.m_face = node.GetFace();
                return RenderNodeAction.Proceed;
            }

            return RenderNodeAction.Skip;
        }

        public void OnPolymesh(PolymeshTopology polymesh)
        {
            // Clears a container that a flagged element might have left.
            if (m_QuadeZo.m_bSymbol == true)
            {
                m_FaceAndPolymesh = null;
                return;
            }

            if (m_FaceAndPolymesh == null)
            {
                m_FaceAndPolymesh = new NorsavanFaceAndPolymesh();
            }



            // 保留Addtion m_QuadeZo 对象 ，后面依此找到下面的 三角形详细信息
            m_FaceAndPolymesh.m_nIndex = m_nFaceIndex++;
            m_FaceAndPolymesh.m_strMaterialID = m_MaterialID;

            // Polymesh data is copied when the face is missing, its triangulation is empty, or a
            // material key is set. Because OnMaterial always sets a non-empty key, every polymesh
            // after an element's first material is copied; otherwise the Face node holds only the
            // face and index.
            if (m_FaceAndPolymesh.m_face == null || m_FaceAndPolymesh.m_face.Triangulate() == null || m_FaceAndPolymesh.m_face.Triangulate().Vertices.Count == 0 || m_MaterialID != "")
            {
                m_FaceAndPolymesh.m_ListPoints = polymesh.GetPoints().ToList();
                m_FaceAndPolymesh.m_ListUVs = polymesh.GetUVs();

                IList<PolymeshFacet> listPolymeshFacet = polymesh.GetFacets();
                foreach (PolymeshFacet f in listPolymeshFacet)
                {
                    m_FaceAndPolymesh.m_ListFaceNode.Add(new TriangleFaceNode(f.V1, f.V2, f.V3));
                }
            }

            m_QuadeZo.insertType((int)NorsavanListType.Face, m_FaceAndPolymesh);

            // Cleared so the next face starts with a new container.
            m_FaceAndPolymesh = null;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            LogManager.Info("处理链接文件开始");

            // Saves the current document and link state so OnLinkEnd can restore them, and keeps
            // the host document so category overrides can still use the host view.
            m_linkParents.Push(Tuple.Create(m_exportDeacon.Doc, ExportMonitor.RvtLinkId, ExportMonitor.RevitLinkTransform));
            if (!ExportMonitor.IsInLinkedFile)
                m_docExporterOld = m_exportDeacon.Doc;
            m_exportDeacon.Doc = node.GetDocument();

            ExportMonitor.UpdateFindedByAPIElementNum(m_exportDeacon.Doc);

            // The link id pairs the symbol id with a running counter, such as "3001_0", so two
            // instances of one link get different keys.
            ExportMonitor.RvtLinkId = node.GetSymbolId().IntegerValue + "_" + ExportMonitor.RvtLinkIdCount++;
            ExportMonitor.IsInLinkedFile = true;
            ExportMonitor.RevitLinkTransform = node.GetTransform();

            DataCenter.LinkFilePath.Add(node.GetDocument().PathName);

            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            // Addition export runs while Doc and the link statics still point at this link, so its
            // keys carry the link prefix.
            bool bLink = ExportMonitor.AddRevitLink(m_exportDeacon.Doc.PathName);
            #region 涉及到Revit链接内部附加信息
            if (bLink == true)
            {
                ExportAddtion exportAddtion = new ExportAddtion(m_exportDeacon.Doc, m_exportDeacon);
                exportAddtion.Export();
            }
            #endregion

            // The link-state statics must be restored here, otherwise later host elements would be
            // keyed and grouped as link content.
            Tuple<Document, string, Transform> parent = m_linkParents.Pop();
            m_exportDeacon.Doc = parent.Item1;

            ExportMonitor.RvtLinkId = parent.Item2;
            // Stays true while an outer link is still open and becomes false only after the
            // outermost pops.
            ExportMonitor.IsInLinkedFile = m_linkParents.Count > 0;
            ExportMonitor.RevitLinkTransform = parent.Item3;
            LogManager.Info("处理链接文件结束");
        }

        public bool IsCanceled()
        {
            // The export is never canceled through this context.
            return false;
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        /// <summary>
        /// RPC, light and daylight nodes add nothing to the export.
        /// </summary>
        public void OnRPC(RPCNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnDaylightPortal(LightNode node)
        {
        }
    }
}
