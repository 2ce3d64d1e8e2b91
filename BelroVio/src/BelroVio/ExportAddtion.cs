/*
 * Gathers the elements of the categories listed in ExportMonitor.lstElementAddtionExport and
 * writes each one's solid faces as a QuadeZo node list into the group manager that ExportContext
 * holds statically. Export calls Start to collect and deduplicate elements and build the geometry
 * Options. For each element, OnElementBegin creates a fresh QuadeZo, OnMaterialAndPolymesh walks
 * its solids adding a MaterialNode then a Face node per face, and OnElementEnd files the QuadeZo
 * under its workset key. Family instances are wrapped in AddSymbolPushNode and PopNode.
 * OnElementEnd reads ExportContext's static deacon and group manager, so they must be set before
 * Export runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using QuadeZo;
using GalveVan;

namespace BelroVio
{
    /// <summary>
    /// Per-run state: the collected elements plus the QuadeZo, face counter and face container for
    /// the element being processed. Both callers shown create a new instance for each export.
    /// </summary>
    class ExportAddtion
    {
        //要导出的构件
        ExportDeacon m_exportDeacon;

        //搜集到的构件
        IList<Element> m_FoundElements;
        /// <summary>
        /// Mirrors m_FoundElements so an element collected twice (a category repeated in the export
        /// list) is added once, while the list keeps collection order.
        /// </summary>
        HashSet<ElementId> m_FoundElementsID;

        /// <summary>
        /// Built in Start; geometry reads in OnMaterialAndPolymesh depend on it, so Start must run
        /// first.
        /// </summary>
        private Options m_expOpt;
        /// <summary>
        /// Replaced in OnElementBegin and set to null in OnElementEnd, so it holds only the current
        /// element's nodes.
        /// </summary>
        private QuadeZo.QuadeZo m_QuadeZo;
        /// <summary>
        /// Reset per element; three faces on one element get indexes 0, 1 and 2.
        /// </summary>
        private int m_nFaceIndex;

        /// <summary>
        /// Created by OnFaceBegin and filled and inserted by OnPolymesh for the same face.
        /// </summary>
        NorsavanFaceAndPolymesh m_FaceAndPolymesh;

        public ExportAddtion(Document doc, ExportDeacon exportDeacon)
        {
            m_exportDeacon = exportDeacon;
            // The passed document becomes the deacon's current document, which inside a link is
            // the link document.
            m_exportDeacon.Doc = doc;
            //找到的构件（可导出）
            m_FoundElements = new List<Element>();
            m_FoundElementsID = new HashSet<ElementId>();
        }

        /// <summary>
        /// Finish runs even after a cancel breaks the loop, and elements already filed stay in
        /// their groups.
        /// </summary>
        public void Export()
        {
            //开始收集工作
            Start();

            EleInstanceNode instanceNode = null;

            //收集到的构件
            foreach (Element ele in m_FoundElements)
            {
                // Cancellation is checked only between elements, never in the middle of one.
                if (IsCanceled()) break;

                // OnElementBegin here returns Proceed, so every element is processed.
                if (OnElementBegin(ele) == RenderNodeAction.Proceed)
                {
                    // Only FamilyInstance gets the bracket; other Instance types, such as link
                    // instances, take the plain geometry path.
                    bool IsInstance = ele is FamilyInstance;
                    if (IsInstance)
                    {
                        Instance instance = ele as Instance;
                        // Uses the element's own id and transform, whereas
                        // ExportContext.OnInstanceBegin uses the symbol id.
                        instanceNode = new EleInstanceNode(ele.Id, ele.Name, instance.GetTransform());

                        // AddSymbolPushNode opens an instance bracket; PopNode after the faces closes it,
                        // matching OnInstanceBegin and OnInstanceEnd in ExportContext.
                        m_QuadeZo.insertType((int)NorsavanListType.AddSymbolPushNode, instanceNode);
                    }

                    // The material and face nodes added here fall between the push and the pop.
                    OnMaterialAndPolymesh(ele, IsInstance);
                    if (IsInstance)
                    {
                        // The pop runs even when no faces were produced, so push and pop always
                        // stay paired.
                        m_QuadeZo.insertType((int)NorsavanListType.PopNode, null);
                        instanceNode = null;
                    }
                }
                OnElementEnd(ele);
            }

            //结束收集工作
            Finish();
        }

        /// <summary>
        /// Returns false only when the active 3D view has an active section box that does not fully
        /// contain the room's box; any exception, including a non-3D active view giving a null
        /// view3D, returns true.
        /// </summary>
        public bool IsVisble(Autodesk.Revit.DB.Architecture.Room room)
        {
            try
            {
                View3D view3D = m_exportDeacon.Doc.ActiveView as View3D;
                if (view3D.IsSectionBoxActive)
                {
                    BoundingBoxXYZ bb = room.get_BoundingBox(m_exportDeacon.Doc.ActiveView);
                    // Only the transform origin is added, so both boxes are moved but not rotated:
                    // a room box (0,0,0)-(10,10,3) with origin (5,0,0) becomes (5,0,0)-(15,10,3),
                    // which lies inside a section box (0,0,0)-(20,20,10).
                    Outline outline = new Outline(bb.Min + bb.Transform.Origin, bb.Max + bb.Transform.Origin);

                    BoundingBoxXYZ bbSection = view3D.GetSectionBox();
                    bbSection.Min += bbSection.Transform.Origin;
                    bbSection.Max += bbSection.Transform.Origin;

                    Outline outlineSection = new Outline(bbSection.Min, bbSection.Max);
                    // Tolerance 0.0 means a room that sticks out of the section box at all counts
                    // as not visible and is skipped.
                    return outlineSection.ContainsOtherOutline(outline, 0.0);
                }

                return true;
            }
            catch { return true; }

        }
        /// <summary>
        /// Collects instances, not types, per listed category, skipping unplaced rooms and rooms
        /// outside the section box, registering grids, and then builds the geometry Options; it
        /// always returns true.
        /// </summary>
        private bool Start()
        {
            LogManager.Info("附加数据导出开始");

            foreach (BuiltInCategory bicType in ExportMonitor.lstElementAddtionExport)
            {

                List<Element> elements = new FilteredElementCollector(m_exportDeacon.Doc).
                       WhereElementIsNotElementType().OfCategory(bicType).ToElements().ToList();

                foreach (var element in elements)
                {
                    if (bicType == BuiltInCategory.OST_Rooms)
                    {
                        if (ExportUtility.IsRoomUnPlaced(element as Autodesk.Revit.DB.Architecture.Room) == true || IsVisble(element as Autodesk.Revit.DB.Architecture.Room) == false)//未放置房间 || 房间对象不在剖面框内
                        {
                            continue;
                        }

                    }

                    // Grid registration comes before the duplicate check, so a repeated category
                    // registers the same grid again.
                    if (element.Category != null && element.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Grids)
                    {
                        RevitGridCollect.Instance.Add(element.Id);
                    }
                    
                    if (!m_FoundElementsID.Contains(element.Id))
                    {
                        m_FoundElements.Add(element);
                        m_FoundElementsID.Add(element.Id);
                    }
                    ExportMonitor.IsNeedExport(element);
                }
            }

            m_expOpt = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false
            };

            // With a view set, geometry is taken as seen in the active view; without one, Options
            // keeps its defaults.
            if (m_exportDeacon.Doc.ActiveView != null)
            {
                m_expOpt.View = m_exportDeacon.Doc.ActiveView;
            }

            return true;
        }

        private void Finish()
        {

            // Only logs; the collected data is already in the shared groups.
            LogManager.Info("附加数据导出结束");
        }
        public bool IsCanceled()
        {
            return m_exportDeacon.IsCanceled();
        }

        private RenderNodeAction OnElementBegin(Element ele)
        {
            // The face counter restarts so face indexes count from zero within each element.
            m_nFaceIndex = 0;

            m_QuadeZo = new QuadeZo.QuadeZo();
            m_QuadeZo.m_elementId = ele.Id;
            return RenderNodeAction.Proceed;
        }

        private void OnElementEnd(Element ele)
        {

            if (m_QuadeZo == null)
            {
                return;
            }

            // Both classes share the same deacon, so this looks the element up in the document
            // passed to the constructor.
            string strKey = ExportContext.m_exportDeacon.Doc.GetElement(m_QuadeZo.m_elementId).get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.AsValueString();

            // Inside a link the key is prefixed even when the workset is missing: link id "3001_0"
            // and workset "W1" give "3001_0_W1", and no workset gives "3001_0_", which is not
            // "null".
            if (ExportMonitor.IsInLinkedFile == true)
            {
                strKey = ExportMonitor.RvtLinkId + "_" + strKey;
            }

            // A missing workset value or parameter falls back to the key "null", so all such
            // elements share one group.
            if (strKey == null || strKey == "") { strKey = "null"; }
            int tempID;
            QuadeZoGroup tempQuadeZoGroup;
            // Groups are shared with ExportContext's 3D export, so addition data joins the same
            // workset group as the 3D data.
            if (!ExportContext.m_ManagerElementGroup.m_listElementGroupsIndex.TryGetValue(strKey, out tempID))
            {
                tempQuadeZoGroup = new QuadeZoGroup();
                if (ExportMonitor.IsInLinkedFile == true)
                {
                    tempQuadeZoGroup.m_doc = m_exportDeacon.Doc;
                    tempQuadeZoGroup.RvtLinkId = ExportMonitor.RvtLinkId;
                    tempQuadeZoGroup.IsInLinkedFile = true;
                    tempQuadeZoGroup.GroupName = strKey;   //使用此ID进行分组之后，用于上传数据时，更新工作集相关信息，不用在此设置
                    tempQuadeZoGroup.RevitLinkTransform = ExportMonitor.RevitLinkTransform;
                }
                // The index is taken before the append, so with three groups the new key maps to
                // 3, its position in the list.
                ExportContext.m_ManagerElementGroup.m_listElementGroupsIndex.Add(strKey, ExportContext.m_ManagerElementGroup.m_listElementGroups.Count);
                ExportContext.m_ManagerElementGroup.m_listElementGroups.Add(tempQuadeZoGroup);
            }
            else
            {
                tempQuadeZoGroup = ExportContext.m_ManagerElementGroup.m_listElementGroups[tempID];
            }

            // No check against m_DictQuadeZo is made, so the element is appended even if the 3D
            // pass already filed one for it.
            tempQuadeZoGroup.m_listElements.Add(m_QuadeZo);

            m_QuadeZo = null;
        }

        private void OnMaterialAndPolymesh(Element ele, bool IsInstance)
        {
            GeometryElement geoElement = null;
            try
            {
                // Non-instances skip this block and reach the fallback below with geoElement still
                // null.
                if (IsInstance)
                {
                    // The ternary is always true here; GetOriginalGeometry gives the family
                    // geometry without the instance placement, which the AddSymbolPushNode node carries
                    // instead.
                    geoElement = IsInstance ? (ele as FamilyInstance).GetOriginalGeometry(m_expOpt) : ele.get_Geometry(m_expOpt);
                }
            }
            catch (Exception)
            {
                geoElement = null;
            }

            // Also covers a family instance whose original geometry threw or returned null.
            if (geoElement == null)
            {
                try
                {
                    geoElement = ele.get_Geometry(m_expOpt);
                }
                catch (Exception)
                {
                    geoElement = null;
                }
            }

            List<GeometryObject> geometryObjects = new List<GeometryObject>();
            ParseGeoObject(geoElement, ref geometryObjects);
            // An element with no solids adds no nodes, but OnElementEnd still files its empty
            // QuadeZo.
            if (geometryObjects.Count == 0)
            {
                return;
            }


            foreach (GeometryObject geometryObject in geometryObjects)
            {
                // Exact type match; ParseGeoObject adds only solids, so this mainly guards the
                // cast below.
                if (geometryObject.GetType().Equals(typeof(Solid)) == false)
                {
                    continue;
                }
                System.Collections.IEnumerator faces = (geometryObject as Solid).Faces.GetEnumerator();
                while (faces.MoveNext())
                {
                    Face face = (Face)faces.Current;
                    ElementId matId = ElementId.InvalidElementId;

                    if (face.MaterialElementId != ElementId.InvalidElementId)
                    {
                        matId = face.MaterialElementId;
                    }
                    // Falls back to the element's own material, which is InvalidElementId for
                    // anything that isn't a pipe.
                    if (matId == ElementId.InvalidElementId) { matId = ParseElementMaterial(m_exportDeacon.Doc, ele); }
                    // Every face adds a MaterialNode before its Face mesh, so materials
                    // and meshes alternate in the list.
                    OnMaterial(matId);

                    // Each face runs begin, mesh and end in this order, because OnPolymesh fills
                    // the container that OnFaceBegin creates.
                    OnFaceBegin(face);
                    OnPolymesh(face, matId);
                    OnFaceEnd(face);

                }
            }
        }

        /// <summary>
        /// A new container per face means each Face node inserted holds only that face's lists.
        /// </summary>
        public RenderNodeAction OnFaceBegin(Face face)
        {
            // 保留Addtion m_QuadeZo 对象 ，后面依此找到下面的 三角形详细信息
            m_FaceAndPolymesh = new NorsavanFaceAndPolymesh();
            m_FaceAndPolymesh.m_face = face;
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Empty; OnPolymesh already inserts the face.
        /// </summary>
        public void OnFaceEnd(Face face)
        {
        }

        /// <summary>
        /// Flattens nested geometry into a list of solids, descending through GeometryInstance
        /// instance geometry.
        /// </summary>
        private void ParseGeoObject(GeometryElement geometryElement, ref List<GeometryObject> geometryObjects)
        {
            // A failed geometry read arrives as null and leaves the list empty.
            if (geometryElement == null)
            {
                return;
            }
            IEnumerator<GeometryObject> it = geometryElement.GetEnumerator();
            while (it.MoveNext())
            {
                if (it.Current is GeometryElement)
                {
                    ParseGeoObject(it.Current as GeometryElement, ref geometryObjects);
                }
                else if (it.Current is GeometryInstance)
                {
                    // The instance geometry has the nested instance's transform applied, so these
                    // solids sit where the instance places them.
                    ParseGeoObject((it.Current as GeometryInstance).GetInstanceGeometry(), ref geometryObjects);
                }
                else if (it.Current is Solid)
                {
                    Solid solid = it.Current as Solid;
                    // Solids with no edges or no faces are dropped, since they have nothing to
                    // mesh.
                    if (solid.Edges.Size == 0 || solid.Faces.Size == 0)
                    {
                        continue;
                    }

                    geometryObjects.Add(it.Current);
                }
            }
        }
        /// <summary>
        /// For pipes, prefers the piping system type's material, then the pipe segment's; other
        /// categories and pipes with neither source give InvalidElementId.
        /// </summary>
        static ElementId ParseElementMaterial(Document doc, Element ele)
        {
            // 与 OnMaterial 不同，这里使用自己的方法找到 material， 用于 Addtion 项

            ElementId matId = null;

            int nCate = ele.Category.GetHashCode();
            if ((BuiltInCategory)nCate == BuiltInCategory.OST_PipeCurves)
            {
                Pipe p = ele as Pipe;
                if (p.MEPSystem != null)
                {
                    ElementId id = p.MEPSystem.GetTypeId();

                    PipingSystemType pst;
                    if ((pst = doc.GetElement(id) as PipingSystemType) != null)
                    {
                        Element pipeType = pst.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM).Element;
                        matId = pst.MaterialId;
                    }
                }

                // Used when the system type's material id is invalid.
                if (matId == ElementId.InvalidElementId) { matId = p.PipeSegment.MaterialId; }
            }

            // A null id, such as for non-pipes, becomes InvalidElementId.
            return matId ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Unlike ExportContext.OnMaterial there is no deduplication: each face adds its own node,
        /// fixed to black at transparency 0.90.
        /// </summary>
        private void OnMaterial(ElementId materialId)
        {
            // 这里 并不是实际的材质信息导出，相反只是一项额外信息2级信息。具体参考 QuadeZo和BosManagerElementGroup相关类
            NorsavanMaterialNode materialNode = new NorsavanMaterialNode();
            materialNode.materialType = NorsavanMaterialNode.MaterialType.Normal;
            materialNode.MaterialId = materialId;
            materialNode.color = new Color(0, 0, 0);
            materialNode.dTransparency = 0.90;

            m_QuadeZo.insertType((int)NorsavanListType.MaterialNode, materialNode);
        }

        private void OnPolymesh(Autodesk.Revit.DB.Face face, ElementId materialId)
        {
            // 保留Addtion m_QuadeZo 对象 ，后面依此找到下面的 三角形详细信息
            m_FaceAndPolymesh.m_nIndex = m_nFaceIndex++;
            m_FaceAndPolymesh.m_strMaterialID = materialId.ToString();

            // The 0.4 is Triangulate's level-of-detail argument.
            Mesh mesh = face.Triangulate(0.4);
            if (mesh == null)
            {
                // A null mesh leaves the MaterialNode already added with no Face node after it.
                return;
            }
            for (int nTriangles = 0; nTriangles < mesh.NumTriangles; nTriangles++)
            {
                MeshTriangle triangle = mesh.get_Triangle(nTriangles);
                int pt0 = (int)triangle.get_Index(0);
                int pt1 = (int)triangle.get_Index(1);
                int pt2 = (int)triangle.get_Index(2);
                // Indexes refer to mesh.Vertices order, which the loop below keeps because the
                // point list starts empty for each face.
                m_FaceAndPolymesh.m_ListFaceNode.Add(new TriangleFaceNode(pt0, pt1, pt2));
            }

            // One UV per vertex, (0,0) when projection fails, keeps m_ListUVs the same length as
            // m_ListPoints.
            foreach (XYZ vertex in mesh.Vertices)
            {
                m_FaceAndPolymesh.m_ListPoints.Add(vertex);

                // 求出点的UV坐标
                IntersectionResult objectIntersectPoint = face.Project(vertex);
                if (objectIntersectPoint != null)
                    m_FaceAndPolymesh.m_ListUVs.Add(objectIntersectPoint.UVPoint);
                else
                    m_FaceAndPolymesh.m_ListUVs.Add(new UV(0, 0));
            }

            m_QuadeZo.insertType((int)NorsavanListType.Face, m_FaceAndPolymesh);
        }
    }
}
