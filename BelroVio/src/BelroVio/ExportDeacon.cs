/*
 * Receives element, instance, face and polymesh callbacks while a document's geometry is
 * traversed, and turns them into NorsavanComponent and NorsavanGeometry data. OnElementBegin
 * decides whether an element is exported, sets up its transform in an ElementTransInfo and may
 * reuse the nodes of an earlier instance of the same symbol. The instance, face and polymesh
 * handlers add millimetre vertices and facets to the geometry on top of m_MeshItemsStack.
 * OnElementEnd sets the component's transform, registers it with levels and collections, and
 * updates ExportMonitor. Element begin and end must bracket all instance and mesh calls of that
 * element, because the transform state and per-element flags are reset there.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using GaldaTro;
using GalveVan;

namespace BelroVio
{
    class ExportDeacon
    {

        public Document Doc { get; set; }
        /// <summary>
        /// 变换
        /// </summary>
        protected ElementTransInfo m_ElementTransInfo;

        /// <summary>
        /// -1 marks that no material, and so no UVs, is active; it is reset at each element start
        /// and after each finished geometry item.
        /// </summary>
        protected int m_materialIndex = -1;


        /// <summary>
        /// 渲染栈
        /// </summary>
        protected Stack<BralaVo.NorsavanGeometry> m_MeshItemsStack;

        /// <summary>
        /// The component recorded with each symbol id in ExportMonitor._FamilyInstanceRecord, whose
        /// nodes later instances of that symbol reuse.
        /// </summary>
        protected Dictionary<int, BralaVo.NorsavanComponent> m_recordedEntires = new Dictionary<int, BralaVo.NorsavanComponent>();

        public ExportDeacon(Document doc)
        {
            Doc = doc;
            // The MEP collector is a shared instance, so creating an exporter rebinds it to this
            // document.
            RevitMEPCollect.Instance.SetDoc(doc);
            m_ElementTransInfo = new ElementTransInfo();
            m_MeshItemsStack = new Stack<BralaVo.NorsavanGeometry>(2);
        }

        public bool IsCanceled()
        {
            return false;
        }

        /// <summary>
        /// 开始构件导出
        /// </summary>
        /// <param name="element">element</param>
        public RenderNodeAction OnElementBegin(Element element, out BralaVo.NorsavanComponent revitEntire, bool checkElement = true)
        {
            revitEntire = null;
            m_materialIndex = -1;

            // Callers that have already filtered the element can pass false to skip IsNeedExport.
            // Grids, which IsNeedExport rejects as an additional-export category, reach the grid
            // collection below only this way.
            if (checkElement)
            {
                if(!ExportMonitor.IsNeedExport(element))
                { 
                    return RenderNodeAction.Skip;
                }
            }
            if (element.Category != null)
            {
                var category = element.Category;
                // A linked model is let through without a component or transform setup, so
                // traversal continues into it while revitEntire stays null; OnElementEnd returns
                // false for the same category.
                if (category.GetHashCode() == (int)BuiltInCategory.OST_RvtLinks)
                {
                    return RenderNodeAction.Proceed;
                }
            }
            LogManager.Info("构件导出开始:", element.Id.ToString());
            // Pushed on ExportMonitor's processing stack; OnElementEnd pops it, so the two calls
            // must stay paired.
            ExportMonitor.RecordProcessingId(element.Id.ToString());
            if (element is FamilyInstance)
            {
                Transform tmp = (element as FamilyInstance).GetTransform();
                // The instance's placement is stored and its inverse pushed, so nested instance
                // geometry is collected in the family's local frame.
                m_ElementTransInfo.BeginElement(tmp);
                LogManager.Debug("FamilyInstance：是");
            }
            else
            {
                // Passing null leaves the transform stack empty and the element transform at
                // identity.
                m_ElementTransInfo.BeginElement(null);
            }

            // Per-element mesh flags: polymeshes that arrive outside a face frame themselves until
            // OnFace clears IsMeshDirectly.
            IsMeshDirectly = true;
            HasNewMesh = false;
            revitEntire = new BralaVo.NorsavanComponent(element.Id);

            if(element.Category != null)
            {
                var category = element.Category;
                if (category.GetHashCode() == (int)BuiltInCategory.OST_Grids)
                {
                    RevitGridCollect.Instance.Add(element.Id);
                }
            }

            if (element is FamilyInstance)
            {
                int iId = (element as FamilyInstance).Symbol.Id.IntegerValue;
                BralaVo.NorsavanComponent recordedEntire;
                // A symbol is reused only when ExportMonitor holds an entry other than -1 for it
                // and this exporter kept that component in m_recordedEntires. The earlier
                // component's nodes are then copied, and Skip avoids walking the same geometry
                // again.
                if (ExportMonitor._FamilyInstanceRecord.ContainsKey(iId) && ExportMonitor._FamilyInstanceRecord[iId] != -1 && m_recordedEntires.TryGetValue(iId, out recordedEntire))
                {
                    List<int> inodes = recordedEntire.GetNodes();
                    for (int i = 0; i < inodes.Count; i++)
                    {
                        revitEntire.AddNode(inodes[i]);
                    }
                    return RenderNodeAction.Skip;
                }
            }
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// 构件导出结束
        /// </summary>
        /// <param name="element">element</param>
        /// <param name="revitEntire">revitEntire</param>
        public bool OnElementEnd(Element element, ref BralaVo.NorsavanComponent revitEntire, bool checkElement = true)
        {
            if (checkElement)
            {
                if (!ExportMonitor.IsNeedExport(element))
                {
                    return false;
                }
            }
            if (element.Category != null && element.Category.GetHashCode() == (int)BuiltInCategory.OST_RvtLinks)
            {
                return false;
            }



            // Read before EndElement below, which resets it to identity.
            Transform CurTransForm = m_ElementTransInfo.ElementTransform;
            if (ExportMonitor.IsInLinkedFile)
            {
                // Inside a linked file the link's placement is applied outside the element's own,
                // which puts the component in host coordinates.
                CurTransForm = ExportMonitor.RevitLinkTransform.Multiply(CurTransForm);
            }
            revitEntire.SetTransform(CurTransForm);//设置Entity的变换 
            m_ElementTransInfo.EndElement();  

            string  strId;
            // Addup runs first, for every element that reaches this line, because && evaluates
            // left to right; it updates the exported-id statistics even when the category test
            // then fails. Only planting family instances are recorded for reuse, and only the
            // first instance of each symbol.
            if(ExportMonitor.Addup() && element.Category != null && element.Category.GetHashCode() == (int)BuiltInCategory.OST_Planting && element is FamilyInstance)
            {
                int iId = (element as FamilyInstance).Symbol.Id.IntegerValue;

                if(!ExportMonitor._FamilyInstanceRecord.ContainsKey(iId))
                {
                    ExportMonitor._FamilyInstanceRecord.Add(iId, 1);
                    m_recordedEntires[iId] = revitEntire;
                }
            }
            // Popped before the early return below, so the processing stack stays balanced even
            // for components without meshes.
            ExportMonitor.RemoveProcessingId();
            // Components without any mesh skip the level, procedure and MEP registration.
            if (revitEntire.meshCount <= 0)
            {
                return true;
            }
            strId = revitEntire.GetId();

            try
            {
                bool isSkip = false;
                var fi = element as FamilyInstance;
                if (fi != null)
                {
                    var root = fi.SuperComponent;
                    // A family instance that has nested sub-components, or is itself nested, is
                    // filed under its outermost parent instead.
                    if (fi.GetSubComponentIds().Count > 0 || root != null)
                    {
                        isSkip = true;
                    }
                }
                if (!isSkip)
                {
                    var levelId = RevitLevelCollect.Instance.GetBaseLevelIdForElement(element);
                    if (levelId != null && !RevitLevelCollect.Instance.AddElementToLevel(levelId, revitEntire.GetType(), revitEntire.GetId(), element.Name))
                    {
                        // Thrown only to reach the catch below, which logs at debug level; a
                        // failed level registration does not stop the procedure and MEP
                        // registration that follow.
                        throw new Exception(element.Name);
                    }
                }
                else
                {
                    Element elementRoot = element;
                    // GetFullName replaces elementRoot with the outermost parent, and that
                    // parent's level is then used.
                    string fullName = GetFullName(element, ref elementRoot);
                    var levelId = RevitLevelCollect.Instance.GetBaseLevelIdForElement(elementRoot);
                    if (levelId != null)
                    {
                        string name = element.Name;
                        if (element is FamilyInstance)
                        {
                            name = (element as FamilyInstance).Symbol.FamilyName + ":" + name;
                        }
                        string category = revitEntire.GetType();
                        // elementRoot stays equal to element when there is no parent, so the category
                        // then comes from the element itself, not from the component type.
                        if (elementRoot != null)
                        {
                            category = elementRoot.Category.Name;
                        }

                        // The resulting name lists each ancestor, outermost first, as family name,
                        // colon, name, carriage return, id, carriage return, followed by the
                        // element's own family:name.
                        name = fullName + name;
                        if (!RevitLevelCollect.Instance.AddElementToLevel(levelId, category, revitEntire.GetId(), name))
                        {
                            throw new Exception(element.Name);
                        }

                    }

                }     

            }
            catch(Exception ex)
            {
                LogManager.Debug("没有获取到楼层信息：", ex.Message);
            }

            if (element.Category != null)
            {
                var category = element.Category.GetHashCode();
                // The category's hash code is cast back to a BuiltInCategory to pick the procedure
                // bucket.
                RevitProcedureCollect.Instance.AddElement((BuiltInCategory)category, strId);
            }

            RevitMEPCollect.Instance.InsertElementId(element.Id);


            LogManager.Info("构件导出结束:" + element.Name + "-->ID:" + element.Id.ToString());
            return true;
        }

        /// <summary>
        /// 父族获取
        /// </summary>
        /// <param name="element"></param>
        /// <param name="elementRoot"></param>
        /// <returns></returns>
        public string GetFullName(Element element, ref Element elementRoot)
        {
            // Recurses up SuperComponent links, and each level prepends its parent's segment, so
            // the result runs from the outermost ancestor to the direct parent and elementRoot
            // ends as the outermost ancestor. Example: for E in P in R, the first call sets
            // elementRoot to P; the recursive call on P sets it to R and returns R's segment,
            // giving R's segment then P's. Elements that are not family instances return an empty
            // string and leave elementRoot unchanged.
            string fullName = "";
            if (element is FamilyInstance)
            {
                var root = (element as FamilyInstance).SuperComponent;
                if (root != null)
                {
                    elementRoot = root;
                    fullName = (root as FamilyInstance).Symbol.FamilyName + ":" + root.Name + "\r"
                        + root.Id.ToString() + "\r";
                }
                if (root is FamilyInstance)
                {
                    fullName = GetFullName(root, ref elementRoot) + fullName;
                }
            }
            else
            {
                return "";
            }

            return fullName;
        }

        /// <summary>
        /// 开始Instance
        /// </summary>
        /// <param name="node">node</param>
        public RenderNodeAction OnInstanceBegin(EleInstanceNode node)
        {
            //此处通过变化矩阵的相乘，做到数据以元素的顶点作为参考点进行计算
            m_ElementTransInfo.BeginInstance(node.transform);//此处又对m_activeTransform进行了压栈
            return RenderNodeAction.Proceed;
        }
        /// <summary>
        /// 结束Instance
        /// </summary>
        /// <param name="node">node</param>
        /// <param name="revitEntire">revitEntire</param>
        public void OnInstanceEnd(EleInstanceNode node, ref BralaVo.NorsavanComponent revitEntire)
        {
            m_ElementTransInfo.EndInstance();//此处对m_activeTransform进行了出栈                                           
        }

        #region 网格处理进程
        /// <summary>
        /// 是否是实在的网格，如果不是那么就是导出器内置的三角面的网格
        /// </summary>
        private bool IsMeshDirectly;
        
        /// <summary>
        /// 是否存在新的网格
        /// </summary>
        private bool HasNewMesh;

        /// <summary>
        /// 执行该操作时，构件的网格还未提取完毕
        /// </summary>
        protected bool OnNodeItemBegin(IList<XYZ> points, int facetNum)
        {
            return true;
        }

        /// <summary>
        /// 执行该操作时，构件的网格已经添加完毕
        /// </summary>
        protected void OnNodeItemEnd(ref BralaVo.NorsavanComponent entity, double area, double perimeter)
        {
            // Returns without touching the stack unless HasNewMesh is set; the flag is cleared
            // before popping, so a second end call for the same item does nothing.
            if (!HasNewMesh)
            {
                return;
            }
            HasNewMesh = false;

            BralaVo.NorsavanGeometry msg = m_MeshItemsStack.Pop();

            Transform tf = new Transform(m_ElementTransInfo.ActiveTransform);
            tf.Origin = NorsavanAlgebra.Feet2mm(tf.Origin);

            // Vertices were stored after rotation by msg.Rotate, so the inverse rotation is set as
            // the geometry's transform to bring them back.
            msg.SetTransform(msg.Rotate.Inverse);
            msg.GeoetryItemEnd();

            // Counts facets toward the session's mesh total; this does not set ExportMonitor's
            // per-element has-mesh flag, which only the parameterless IncMeshNum sets.
            ExportMonitor.IncMeshNum(msg.Facets.Count);
            m_materialIndex = -1;
        }

        /// <summary>
        /// 执行该操作时，构件的网格还未提取完毕
        /// </summary>
        protected bool OnFace(Face face, ref BralaVo.NorsavanComponent entity)
        {
            // The face is turned into triangles here; a null result, or a mesh without vertices,
            // returns false and adds nothing.
            Mesh mesh = face.Triangulate();
            if (mesh == null)
            {
                LogManager.Info("Mesh is Null");
                return false;
            }

            IList<XYZ> pts = mesh.Vertices;
            if (pts.Count == 0)
            {
                return false;
            }

            // Marks that polymeshes arriving before OnFaceEnd belong to this face, so _OnPolymesh
            // neither begins nor ends an item for them.
            IsMeshDirectly = false;

            OnNodeItemBegin(pts.ToList(), mesh.NumTriangles);

            // While a material index is set, the face's own triangulation is not added and false
            // is returned.
            if (IsRevitExplort(face))
            {
                return false;
            }
            BralaVo.NorsavanGeometry msg = m_MeshItemsStack.Peek();

            foreach (var p in pts)
            {
                // Each vertex is converted from feet to millimetres and then rotated by the
                // geometry's own rotation, which OnNodeItemEnd undoes through the inverse
                // transform.
                msg.AddPoint(msg.Rotate.OfPoint(NorsavanAlgebra.Feet2mm(p)));
            }

            for (int i = 0; i < mesh.NumTriangles; ++i)
            {
                MeshTriangle triangle = mesh.get_Triangle(i);
                int v0 = (int)triangle.get_Index(0);
                int v1 = (int)triangle.get_Index(1);
                int v2 = (int)triangle.get_Index(2);
                msg.AddFacet(new BralaVo.NorsavanGeometry.Facet(v0, v1, v2));
            }
            return true;
        }
        protected bool IsRevitExplort(Face face)
        {
            // Returns true whenever a material index is set, whatever the face.
            if (m_materialIndex == -1)
            {
                return false;
            }




            return true;

        }

        /// <summary>
        /// 开始添加网格
        /// </summary>
        /// <param name="face">face</param>
        public bool OnFaceBegin(Face face, ref BralaVo.NorsavanComponent entity)
        {
            return OnFace(face, ref entity); //如果没有创建网格，则创建
        }

        /// <summary>
        /// 开始添加网格
        /// </summary>
        /// <param name="node">node</param>
        public bool OnFaceBegin(FaceNode node, ref BralaVo.NorsavanComponent entity)
        {
            return OnFaceBegin(node.GetFace(), ref entity);
        }

        /// <summary>
        /// 网格添加结束
        /// </summary>
        /// <param name="node"></param>
        public void OnFaceEnd(FaceNode node, ref BralaVo.NorsavanComponent entity)
        {
            OnFaceEnd(node.GetFace(), ref entity);
        }

        /// <summary>
        /// 网格添加结束
        /// </summary>
        /// <param name="face"></param>
        public void OnFaceEnd(Face face, ref BralaVo.NorsavanComponent entity)
        {
            BoundingBoxUV bb = face.GetBoundingBox();
            // The diagonal length of the face's UV bounding box is passed as the perimeter
            // argument.
            OnNodeItemEnd(ref entity, face.Area, bb.Min.DistanceTo(bb.Max));
            // Restores direct mode, so later polymeshes outside a face again begin and end their
            // own item.
            IsMeshDirectly = true;
        }

        private void _OnPolymesh(IList<XYZ> pts, IList<UV> uvs, IList<XYZ> listNormals, IList<TriangleFaceNode> listFacet, ref BralaVo.NorsavanComponent entity)
        {
            // Only a polymesh arriving outside a face begins and ends its own item; inside a face,
            // OnFaceEnd ends it.
            if (IsMeshDirectly)
            {
                OnNodeItemBegin(pts, listFacet.Count);
            }
            //
            BralaVo.NorsavanGeometry msg = m_MeshItemsStack.Peek();
            //
            int startCount = msg.Points.Count();
            foreach (var p in pts)
            {
                msg.AddPoint(msg.Rotate.OfPoint(NorsavanAlgebra.Feet2mm(p)));
            }

            // UVs are appended only while a material index is set, one per source UV.
            if (m_materialIndex != -1)
            {
                foreach (var uv in uvs)
                {
                    msg.AddUV(uv);
                }
            }
            //

            foreach (var f in listFacet)
            {
                int v0 = startCount + f.V1;
                int v1 = startCount + f.V2;
                int v2 = startCount + f.V3;
                msg.AddFacet(new BralaVo.NorsavanGeometry.Facet(v0, v1, v2));
            }

            if (IsMeshDirectly)
            {
                OnNodeItemEnd(ref entity, 0.0, 0.0);
            }
        }

        /// <summary>
        /// 开始添加网格
        /// </summary>
        public void OnPolymesh(PolymeshTopology polymesh, ref BralaVo.NorsavanComponent entity)
        {
            IList<XYZ> pts = polymesh.GetPoints().ToList();
            IList<UV> uvs = polymesh.GetUVs();

            // Facets are copied into TriangleFaceNode objects so that both overloads share
            // _OnPolymesh; no normals are passed on this path.
            IList<TriangleFaceNode> listFacet = new List<TriangleFaceNode>();
            foreach (var f in polymesh.GetFacets())
            {
                listFacet.Add(new TriangleFaceNode(f.V1, f.V2, f.V3));
            }

            _OnPolymesh(pts, uvs, null, listFacet, ref entity);
        }

        /// <summary>
        /// 添加网格
        /// </summary>
        public void OnPolymesh(IList<XYZ> pts, IList<UV> uvs, IList<XYZ> listNormals, IList<TriangleFaceNode> listFacet, ref BralaVo.NorsavanComponent entity)
        {
            _OnPolymesh(pts, uvs, listNormals, listFacet, ref entity);
        }

        #endregion // 网格处理进程


        public void OnFinish()
        {
            // Drops any geometry left on the stack when the export finishes.
            m_MeshItemsStack.Clear();
        }
    }
    /// <summary>
    /// Immutable triple of indices into the point list passed with it to OnPolymesh.
    /// </summary>
    public sealed class TriangleFaceNode
    {
        internal TriangleFaceNode(int v1, int v2, int v3)
        {
            this.V1 = v1;
            this.V2 = v2;
            this.V3 = v3;
        }

        public int V1 { get; private set; }
        public int V2 { get; private set; }
        public int V3 { get; private set; }
    }
    /// <summary>
    /// Immutable description of one instance; OnInstanceBegin multiplies its transform onto the
    /// active transform.
    /// </summary>
    public sealed class EleInstanceNode
    {
        internal EleInstanceNode(ElementId symbolId, string name, Autodesk.Revit.DB.Transform transform)
        {
            this.symbolId = symbolId;
            this.name = name;
            this.transform = transform;
        }

        public ElementId symbolId { get; private set; }
        public string name { get; private set; }
        public Autodesk.Revit.DB.Transform transform { get; private set; }
    }
}
