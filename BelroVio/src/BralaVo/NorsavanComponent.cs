/*
 * Builds one JSON component record per Revit element and writes it through a CollectWriter that
 * all instances share. The constructor resolves the element and its ID, prefixing the link ID when
 * exporting from a linked file. It also creates the writer on first use and, whenever the writer
 * switches files, ends the current group of the component, geometry, property and material
 * outputs. RevitAPIRead gathers the category, clipped bounding box, group members, family and type
 * names, and reads the type properties once per type. AddNode records mesh node indices.
 * ComponetExprot writes any pending type properties, builds the attribute map from the
 * RevitAPIRead fields and flushes the JSON, so it must run after RevitAPIRead, and GetId, GetType
 * and GetCategory only work after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldaRio;
using BelroVio;

namespace BralaVo
{
    public class NorsavanComponent : IDisposable
    {
        /// <summary>
        /// Created by the first constructor call. Flushes and group ends lock
        /// s_LockComponentWriter, while the file-switch check in the constructor locks s_LockFile
        /// instead.
        /// </summary>
        public static CollectWriter s_ComponentWriter = null;
        private static readonly object s_LockComponentWriter = new object();
        private static readonly object s_LockFile = new object();

        /// <summary>
        /// Holds the inverse of the family instance transform when it can be inverted, and identity
        /// otherwise. SetTransform replaces it. m_elemenTransform is the value toJson writes as
        /// "matrix".
        /// </summary>
        public Transform ActiveTransform = Transform.Identity;
        public Transform m_elemenTransform = Transform.Identity;
        private string m_strElementName = "";
        public string m_strElementID = "";

        public int meshCount { set; get; }

        #region SymbolProperty
        /// <summary>
        /// Types whose properties were already read. It is static and cleared by initStatic, so
        /// each type's properties are exported once per pass, by the first element of that type.
        /// </summary>
        public static List<ElementId> m_listSymbol = new List<ElementId>();
        public Element m_element;

        private NorsavanProperty m_norsavanProperty;
        public string m_strSymbolID = "";
        #endregion

        #region ComponentFile
        public bool m_bOver;
        /// <summary>
        /// Stays null until ComponetExprot fills it, and toJson serializes it.
        /// </summary>
        protected Dictionary<string, string> _mapAttributeItem;
        protected List<int> _lstNodeIndex;

        private string strEleInfo = "";
        private string typeName = "";
        /// <summary>
        /// Defaults to six zeros so toJson can parse it even when the element has no bounding box.
        /// </summary>
        private string strBoundingBox = "0 0 0 0 0 0";
        private string memberId = "";
        private string familyName = "";
        private string familySymbol = "";

        private BoundingBoxXYZ box;
        public int dupTime;

        public NorsavanComponent(ElementId elementId)
        {
            m_element = ExportContext.m_exportDeacon.Doc.GetElement(elementId);
            m_strElementName = m_element.Name;

            ExportMonitor.GetDisplayId(elementId, false);

            string display = "";
            if (ExportMonitor.IsInLinkedFile)
            {
                display = ExportMonitor.RvtLinkId.ToString() + "_";
            }
            m_strElementID = display + m_element.Id;

            if (s_ComponentWriter == null)
            {
                // Uses 1500 records per file, or 1000 once the export count exceeds 1500; with
                // 2000 elements, for example, each file holds 1000.
                int sizePerFile = 1500;
                if (QuadeZo.QuadeZoGroup.s_nExportCount > 1500)
                    sizePerFile = 1000;

                s_ComponentWriter = new CollectWriter("components", sizePerFile, 2);
                s_ComponentWriter.SetFloderPath(DataCenter.TmpOutputDir);
            }

            _lstNodeIndex = new List<int>();

            lock (s_LockFile)
            {
                // For this class, GroupEnd(-1) skips both resetting _JsonFileNum and FinishFile,
                // and only calls the writer's GroupEnd. The same -1 is passed to the other
                // outputs.
                if (s_ComponentWriter.FileSwitch() == true)
                {
                    GroupEnd(-1);
                    NorsavanGeometry.GroupEnd(-1);
                    NorsavanProperty.GroupEnd(-1);
                    NorsavanMaterial.GroupEnd(-1);

                    int sizePerFile = 1500;
                    if (QuadeZo.QuadeZoGroup.s_nExportCount > 1500)
                        sizePerFile = 1000;

                    s_ComponentWriter.SizePreFile = sizePerFile;
                }
            }

            if (m_element is FamilyInstance)
            {
                m_elemenTransform = (m_element as FamilyInstance).GetTransform();
                // Inverse can throw for a transform that cannot be inverted; ActiveTransform then
                // stays identity.
                try
                {
                    ActiveTransform = m_elemenTransform.Inverse;
                }
                catch
                {

                }
            }

        }

        public void RevitAPIRead()
        {
            if(m_element.Category != null)
            {
                // Uses the category's hash code as a BuiltInCategory value. Enum.GetName returns
                // null when it matches no member.
                strEleInfo = Enum.GetName(typeof(BuiltInCategory), m_element.Category.GetHashCode());
            }
            else
            {
                strEleInfo = GetCategoryName(m_element);
            }
            typeName = GetCategoryName(m_element);

            box = m_element.get_BoundingBox(null);
            if (m_element.Document != null && box != null)
            {
                XYZ min = ExportMonitor.IsInLinkedFile ? ExportMonitor.RevitLinkTransform.OfPoint(box.Min) : box.Min;
                XYZ max = ExportMonitor.IsInLinkedFile ? ExportMonitor.RevitLinkTransform.OfPoint(box.Max) : box.Max;
                View3D view = m_element.Document.ActiveView as View3D;
                // Clips the element box to the section box, using the axis-aligned box spanned by
                // the section box's two transformed corners. For example, an element at x 0..10
                // and a section at x 4..20 give 4..10. A section at x 12..20 leaves no overlap, so
                // both bounds collapse to the section box centre, 16.
                if (view != null && view.IsSectionBoxActive)
                {
                    // The names are swapped: maxOut ends up as the lower clipped bound and minOut
                    // as the upper one.
                    XYZ maxOut = min;
                    XYZ minOut = max;
                    BoundingBoxXYZ bb = view.GetSectionBox();

                    Transform transform = bb.Transform;
                    XYZ boxMax = bb.Max;
                    XYZ boxMin = bb.Min;
                    XYZ boxMaxOut = transform.OfPoint(boxMax);
                    XYZ boxMinOut = transform.OfPoint(boxMin);
                    // outMax receives the componentwise minimum corner and outMin the maximum.
                    XYZ outMax = new XYZ(Math.Min(boxMaxOut.X, boxMinOut.X), Math.Min(boxMaxOut.Y, boxMinOut.Y), Math.Min(boxMaxOut.Z, boxMinOut.Z));
                    XYZ outMin = new XYZ(Math.Max(boxMaxOut.X, boxMinOut.X), Math.Max(boxMaxOut.Y, boxMinOut.Y), Math.Max(boxMaxOut.Z, boxMinOut.Z));
                    maxOut = new XYZ(Math.Max(outMax.X, maxOut.X), Math.Max(outMax.Y, maxOut.Y), Math.Max(outMax.Z, maxOut.Z));
                    minOut = new XYZ(Math.Min(outMin.X, minOut.X), Math.Min(outMin.Y, minOut.Y), Math.Min(outMin.Z, minOut.Z));

                    if (minOut.X < maxOut.X || minOut.Y < maxOut.Y || minOut.Z < maxOut.Z)
                    {
                        minOut = maxOut = (boxMaxOut + boxMinOut) / 2;
                    }

                    min = maxOut;
                    max = minOut;
                }

                #region 保证Min小，Max大
                // Swaps each axis so the first triple is the smallest; a link transform that
                // rotates the box can leave min above max on an axis.
                double x1 = min.X;
                double y1 = min.Y;
                double z1 = min.Z;

                double x2 = max.X;
                double y2 = max.Y;
                double z2 = max.Z;

                if (x1 > x2)
                {
                    double tem = x1;
                    x1 = x2;
                    x2 = tem;
                }

                if (y1 > y2)
                {
                    double tem = y1;
                    y1 = y2;
                    y2 = tem;
                }

                if (z1 > z2)
                {
                    double tem = z1;
                    z1 = z2;
                    z2 = tem;
                }

                #endregion

                // toJson splits this string on spaces, parses the six numbers back and converts
                // them from feet to millimetres.
                strBoundingBox = string.Format("{0} {1} {2} {3} {4} {5}", x1, y1, z1, x2, y2, z2);
            }

            // For model groups, collects the member ids as space-separated integers with a
            // trailing space. An empty group leaves "", so ComponetExprot omits MemberId.
            if (m_element.Category != null && m_element.Category.GetHashCode() == (int)BuiltInCategory.OST_IOSModelGroups)
            {
                Group group = m_element as Group;

                ICollection<ElementId> list = group.GetMemberIds();
                memberId = string.Empty;

                foreach (ElementId id in list)
                {
                    memberId += string.Format("{0} ",id.IntegerValue.ToString());
                }
            }

            Parameter pFm = m_element.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM);
            if (pFm != null)
            {
                familyName = pFm.AsValueString();
            }

            Parameter pTp = m_element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
            if (pTp != null)
            {
                familySymbol = pTp.AsValueString();
            }

            //SymbolProporty
            ElementId typeId = m_element.GetTypeId();

            Element type = ExportContext.m_exportDeacon.Doc.GetElement(typeId);

            // With no type element, m_strSymbolID stays empty and no SymbolProperty is written.
            if (type == null)
                return;

            // Only the first element of each type since m_listSymbol was last cleared creates a
            // NorsavanProperty; later elements of that type just record the symbol ID.
            ElementId eId = m_listSymbol.Find(delegate (ElementId temp) {
                return temp == typeId;
            });

            if (eId == null)
            {
                //由于symbolid不存在，重新进行属性赋值
                m_norsavanProperty = new NorsavanProperty();
                m_norsavanProperty.RevitAPIRead(type.Id);
                m_listSymbol.Add(typeId);
            }

            string displaySymbol = "";
            if (ExportMonitor.IsInLinkedFile)
            {
                displaySymbol = ExportMonitor.RvtLinkId.ToString() + "_";
            }
            m_strSymbolID = displaySymbol + typeId;
        }
        #endregion

        /// <summary>
        /// Exports the pending type properties first and drops them so a second call does not
        /// export them again. A new map is built on every call, so repeated calls do not hit
        /// duplicate keys.
        /// </summary>
        public void ComponetExprot()
        {
            if (m_norsavanProperty != null)
            {
                m_norsavanProperty.PropertyExprot();
                m_norsavanProperty = null;
            }

            _mapAttributeItem = new Dictionary<string, string>(8);
            _mapAttributeItem.Add("name", m_strElementName);
            _mapAttributeItem.Add("BuildInCategory", strEleInfo);
            _mapAttributeItem.Add("type", typeName);
            _mapAttributeItem.Add("Id", m_strElementID);
            _mapAttributeItem.Add("BoundingBox", strBoundingBox);
            if (memberId != "")
                _mapAttributeItem.Add("MemberId", memberId);
            _mapAttributeItem.Add("familyName", familyName);
            _mapAttributeItem.Add("familySymbol", familySymbol);

            if (m_strSymbolID != "")
                _mapAttributeItem.Add("SymbolProperty", m_strSymbolID);

            JObject obj = toJson();

            // The writer is shared across instances, so flushes are serialized under this lock.
            lock (s_LockComponentWriter)
            {
                s_ComponentWriter.FlushOneData(m_strElementID, obj);
            }
            
        }

        /// <summary>
        /// A positive nCount resets _JsonFileNum and then ends the group, 0 only finishes the file,
        /// and a negative value only ends the group. Nothing happens before any component has
        /// created the writer.
        /// </summary>
        public static void GroupEnd(int nCount)
        {
            if (s_ComponentWriter == null)
                return;
            lock (s_LockComponentWriter)
            {
                if(nCount > 0)
                {
                    s_ComponentWriter._JsonFileNum = 0;
                }
                if (nCount == 0)
                {
                    s_ComponentWriter.FinishFile();
                }
                if (nCount != 0)
                {
                    s_ComponentWriter.GroupEnd();
                }
            }

        }

        public void EndEntity()
        {

        }

        /// <summary>
        /// Falls back from the category name to the element name, then to the literal "Unkonw".
        /// </summary>
        public static string GetCategoryName(Element element)
        {
            if (element.Category != null)
            {
                return element.Category.Name;
            }

            if (!string.IsNullOrEmpty(element.Name))
            {
                return element.Name;
            }

            return "Unkonw";
        }

        /// <summary>
        /// Throws before ComponetExprot has built the map.
        /// </summary>
        public string GetId()
        {
            return _mapAttributeItem["Id"];
        }

        /// <summary>
        /// Hides object.GetType; calls made through an object-typed reference still return the
        /// runtime type.
        /// </summary>
        public string GetType()
        {
            return _mapAttributeItem["type"];
        }

        public string GetCategory()
        {
            return _mapAttributeItem["BuildInCategory"];
        }


        /// <summary>
        /// meshCount counts AddNode calls only; SetNodes replaces the list without changing it.
        /// </summary>
        public void AddNode(int nodeIx)
        {
            _lstNodeIndex.Add(nodeIx);
            meshCount++;
        }

        public List<int> GetNodes()
        {
            return _lstNodeIndex;
        }

        public void SetNodes(List<int> tList)
        {
            _lstNodeIndex = tList;
        }

        public void SetTransform(Transform transform)
        {
            ActiveTransform = transform;
        }

        public JObject toJson()
        {
            JObject obj = new JObject();
            foreach (KeyValuePair<string, string> item in _mapAttributeItem)
            {
                if (item.Key == "BoundingBox")
                {
                    // TrimEnd guards against trailing spaces leaving an empty last entry that
                    // double.Parse would reject.
                    string[] values = item.Value.TrimEnd().Split(' ');
                    JArray minBoundary = new JArray();

                    minBoundary.Add(ExportUtility.Feet2mm(double.Parse(values[0])));
                    minBoundary.Add(ExportUtility.Feet2mm(double.Parse(values[1])));
                    minBoundary.Add(ExportUtility.Feet2mm(double.Parse(values[2])));

                    obj.Add("minBoundary", minBoundary);

                    JArray maxBoundary = new JArray();
                    maxBoundary.Add(ExportUtility.Feet2mm(double.Parse(values[3])));
                    maxBoundary.Add(ExportUtility.Feet2mm(double.Parse(values[4])));
                    maxBoundary.Add(ExportUtility.Feet2mm(double.Parse(values[5])));
                    obj.Add("maxBoundary", maxBoundary);
                }
                else if (item.Key == "MemberId")
                {
                    JArray memberIds = new JArray();
                    // Trimming drops the trailing space left by RevitAPIRead; the ids are added as
                    // strings.
                    string[] values = item.Value.TrimEnd().Split(' ');
                    foreach(string id in values)
                    {
                        memberIds.Add(id);
                    }

                    obj.Add("MemberId", memberIds);
                }
                else
                {
                    obj.Add(item.Key, item.Value);
                }

            }

            string display = "";
            Transform transform = m_elemenTransform;
            if (ExportMonitor.IsInLinkedFile)
            {
                display = ExportMonitor.RvtLinkId.ToString() + "_";

                // Applies the element transform first and then the link transform, so the matrix
                // places the element in host coordinates.
                transform = ExportMonitor.RevitLinkTransform.Multiply(transform);
            }

            obj.Add("Property", m_strElementID);

            if (m_element is FamilyInstance)
            {
                // Family ids get the same link prefix as element ids so records from different
                // links do not collide.
                int id = (m_element as FamilyInstance).Symbol.Family.Id.IntegerValue;
                obj.Add("FamilyProperty", display + id);
            }

            JArray matrix = new JArray();
            foreach (double d in SoldaRio.Convert.MatrixAsDoubleArray(transform, true))
            {
                matrix.Add(d);
            }

            obj.Add("matrix", matrix);

            JArray nodes = new JArray();
            for (int i = 0; i < _lstNodeIndex.Count; i++)
            {
                nodes.Add(_lstNodeIndex[i]);
            }
            obj.Add("Nodes", nodes);

            return obj;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds no resources of its own, so disposing only suppresses finalization.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        ~NorsavanComponent()
        {
            Dispose(true);
        }
    }
}
