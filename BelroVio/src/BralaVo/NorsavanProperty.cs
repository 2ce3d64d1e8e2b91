/*
 * Gathers a Revit element's parameters, and once per family its family's parameters, into named
 * groups of key/value pairs. It turns each set into a JSON object and hands that object to one
 * shared CollectWriter. A caller constructs an instance, which creates the static writer on first
 * use. It then calls RevitAPIRead with an element id to fill the lists, and PropertyExprot to
 * write and release them. GroupEnd closes the current group or file and forgets which families
 * were written. Two marker groups hold entries that toJson lifts to the top level of the output
 * instead of nesting them, one set placed before the ordinary groups and one after.
 */
using Autodesk.Revit.DB;
using BelroVio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BralaVo
{
    public class NorsavanProperty : IDisposable
    {
        /// <summary>
        /// Items in a group with this name are written as top-level JSON properties ahead of the
        /// ordinary groups; InitFamilyPropertyByElement puts the family's "Name" here.
        /// </summary>
        protected const string ElementNorsavan3DGroupBegin = "LANBERENNorsavan3dBegin";
        /// <summary>
        /// Items in a group with this name are written as top-level properties after the ordinary
        /// groups, never as a nested group; it holds the compound-structure entry.
        /// </summary>
        protected const string ElementNorsavan3DGroupEnd = "LANBERENNorsavan3dEnd";
        /// <summary>
        /// Key whose value is JSON text; toJson parses it back and emits it under
        /// "compoundStructure" as an object rather than as a string.
        /// </summary>
        protected const string ElementCompoundStructure = "LANBERENNorsavan3d_CompoundStructure";
        /// <summary>
        /// One named parameter group; lstAttributeItem keeps insertion order, and Add keeps keys
        /// unique within a group, with the first value winning.
        /// </summary>
        public class _attributeGroup : IDisposable
        {
            public string groupName { get; set; }
            public List<KeyValuePair<string, string>> lstAttributeItem;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (lstAttributeItem != null)
                    {
                        lstAttributeItem.Clear();
                        lstAttributeItem.TrimExcess();
                        lstAttributeItem = null;
                    }
                }
            }

            ~_attributeGroup() {
                Dispose(true);
            }
        }
        /// <summary>
        /// Groups for the current element, filled by RevitAPIRead and released (set to null) once
        /// toJson has converted them.
        /// </summary>
        protected List<_attributeGroup> _attributes;
        /// <summary>
        /// Groups for the element's family; stays null when the family was already handled in the
        /// current group, so PropertyExprot writes no family record.
        /// </summary>
        protected List<_attributeGroup> _attributesFamily;

        public enum ENorsavanPropertyType
        {
            Element = 0,
            Family = 1
        }
      
        /// <summary>
        /// Shared output for all instances, created by the first constructor call; writes to it are
        /// made under s_LockPropertyWriter.
        /// </summary>
        public static CollectWriter s_PropertyWriter = null;
        private static readonly object s_LockPropertyWriter = new object();
        /// <summary>
        /// Family ids already handled since the last GroupEnd, so each family's properties are
        /// collected and written once per group.
        /// </summary>
        public static List<int> s_ListFamilyID = new List<int>();
        private static readonly object s_lockFamilyID = new object();
        /// <summary>
        /// Forgets the seen families so they are written again in the next group. With nCount of
        /// zero it finishes the current file; otherwise it ends the group, first resetting
        /// _JsonFileNum only when nCount is positive, so a negative count ends the group without
        /// the reset. Returns at once if no instance was ever constructed.
        /// </summary>
        public static void GroupEnd(int nCount)
        {
            if (null == s_PropertyWriter)
            {
                return;
            }
            //族 list Clear
            lock (s_lockFamilyID)
            {
                s_ListFamilyID.Clear();
            }
            //当前json写入管理
            lock (s_LockPropertyWriter)
            {
                if (nCount > 0)
                {
                    s_PropertyWriter._JsonFileNum = 0;
                }
                if (0 == nCount)//如果当前数据为空时，结束当前文件
                {
                    s_PropertyWriter.FinishFile();
                }
                if (0 != nCount)//如果当前数据不为空，则结束当前分组
                {
                    s_PropertyWriter.GroupEnd();
                }
            }
        }

        /// <summary>
        /// Output keys for the element and its family record; the family id is set even when the
        /// family itself is skipped.
        /// </summary>
        protected string m_strElementID = "";
        protected string m_strElementFamilyID = "";
        /// <summary>
        /// Precondition: ExportContext.m_exportDeacon.Doc holds the element. Builds _attributes for
        /// the element, and for a FamilyInstance records its family id; if that id is already in
        /// s_ListFamilyID the method returns early and no family groups are built.
        /// </summary>
        public void RevitAPIRead(ElementId elementId)
        {
            Element element = ExportContext.m_exportDeacon.Doc.GetElement(elementId);
            //创建当前图元属性
            m_strElementID = element.Id.ToString();
            _attributes = new List<_attributeGroup>();
            InitPropertyByElement(ExportContext.m_exportDeacon.Doc, element, _attributes);
            if (element is FamilyInstance)
            {
                //创建图元族属性
                int idInt = (element as FamilyInstance).Symbol.Family.Id.IntegerValue;
                m_strElementFamilyID = idInt.ToString();
                // Example: two instances of family 3001 read in one group, the second after the
                // first was exported; the first adds 3001 and builds family groups, the second
                // returns here and leaves _attributesFamily null.
                if (s_ListFamilyID.Contains(idInt))
                {
                    return;
                }
                else
                {
                    s_ListFamilyID.Add(idInt);
                }
                _attributesFamily = new List<_attributeGroup>();
                InitFamilyPropertyByElement(ExportContext.m_exportDeacon.Doc, element, _attributesFamily);
            }

        }

        /// <summary>
        /// Must follow RevitAPIRead, since toJson needs a non-null list. Writes the element JSON,
        /// then the family JSON if one was built, each keyed by id with the link prefix; link id 5
        /// and element 120 give the key "5_120".
        /// </summary>
        public void PropertyExprot()
        {
            string linkPrefix = "";
            if (ExportMonitor.IsInLinkedFile)
                linkPrefix = ExportMonitor.RvtLinkId + "_";
            // toJson releases _attributes via Clear(false), so the field is null after this line;
            // the list reference passed in is what gets converted.
            JObject jObjectOut = toJson(_attributes);
            lock (s_LockPropertyWriter)
            {
                s_PropertyWriter.FlushOneData(linkPrefix + m_strElementID, jObjectOut);
            }
            if (_attributesFamily != null)
            {
                JObject jObjectOut2 = toJson(_attributesFamily, true);
                lock (s_LockPropertyWriter)
                {
                    s_PropertyWriter.FlushOneData(linkPrefix + m_strElementFamilyID, jObjectOut2);
                }
            }
            // Releases both lists even when no family record was written, so the next RevitAPIRead
            // starts empty.
            Clear(true);
        }

        /// <summary>
        /// Only the first instance creates the shared writer and points it at
        /// DataCenter.TmpOutputDir; later instances reuse it.
        /// </summary>
        public NorsavanProperty()
        {
            if (null == s_PropertyWriter)
            {
                s_PropertyWriter = new CollectWriter("properties", int.MaxValue, 1u);
                s_PropertyWriter.SetFloderPath(DataCenter.TmpOutputDir);
            }
        }

        //CF属性相关
        public bool Add(string strGroup, string strKey, string strValue, List<_attributeGroup> attribute)
        {
            // Creates the group at the end of the list when it is absent. Returns false without
            // any change when the key already exists in that group, so the first value stays:
            // adding ("Dimensions","Width","900") then ("Dimensions","Width","1000") keeps "900".
            int i = attribute.FindIndex(st => st.groupName == strGroup);
            if (-1 == i)
            {
                _attributeGroup newGroup = new _attributeGroup() { groupName = strGroup, lstAttributeItem = new List<KeyValuePair<string, string>>() };
                i = attribute.Count;
                attribute.Add(newGroup);
                attribute[i].lstAttributeItem.Add(new KeyValuePair<string, string>(strKey, strValue));
                return true;
            }
            else
            {
                //进入到当前组lstAttribute
                //如果已经存在
                if (IsExistAttribute(strGroup, strKey, attribute))
                {
                    return false;
                }
                else
                {
                    attribute[i].lstAttributeItem.Add(new KeyValuePair<string, string>(strKey, strValue));
                }
            }
            return true;
        }
        public bool Get(string strGroup, string strKey, ref string strValue, List<_attributeGroup> attribute)
        {
            // Leaves strValue untouched and returns false when either the group or the key is
            // missing.
            int i = attribute.FindIndex(st => st.groupName == strGroup);
            if (-1 == i)
            {
                return false;
            }
            int j = attribute[i].lstAttributeItem.FindIndex(st => st.Key == strKey);
            if (-1 == j)
            {
                return false;
            }
            strValue = attribute[i].lstAttributeItem[j].Value;
            return true;
        }
        public bool RemoveAfterGet(string strGroup, string strKey, ref string strValue, List<_attributeGroup> attribute)
        {
            // Same lookup as Get, but removes the pair, and removes the whole group once its last
            // pair is gone, so no empty group stays in the list.
            int i = attribute.FindIndex(st => st.groupName == strGroup);
            if (-1 == i)
            {
                return false;
            }
            int j = attribute[i].lstAttributeItem.FindIndex(st => st.Key == strKey);
            if (-1 == j)
            {
                return false;
            }
            strValue = attribute[i].lstAttributeItem[j].Value;
            attribute[i].lstAttributeItem.RemoveAt(j);
            //如果当前Group中已经全部删除，则删除Group
            if (0 == attribute[i].lstAttributeItem.Count)
            {
                attribute.RemoveAt(i);
            }
            return true;
        }

        //属性json输出
        public JObject toJson(List<_attributeGroup> attribute, bool isFamily = false)
        {
            // Builds one object: begin-marker items first as top-level properties, then each
            // ordinary group nested under its name, then end-marker items at the top level.
            // [Begin{Name:"Door"}, Dimensions{Width:"900"}] gives
            // {"Name":"Door","Dimensions":{"Width":"900"}}. JObject.Add throws on a repeated name,
            // so marker keys and group names must not collide.
            JObject jObjectOut = new JObject();

            //norsavan3d 分组特殊处理
            int begin3DGroupIndex = attribute.FindIndex(st => st.groupName == ElementNorsavan3DGroupBegin);
            if (-1 != begin3DGroupIndex)
            {
                foreach (var st in attribute[begin3DGroupIndex].lstAttributeItem)
                {
                    jObjectOut.Add(st.Key, st.Value);
                }
                // Removing the begin group from the passed list stops the loop below from emitting
                // it again as a nested object; this changes the caller's list.
                attribute.RemoveAt(begin3DGroupIndex);
            }
            foreach (var a in attribute)
            {
                if (a.groupName == ElementNorsavan3DGroupEnd) {
                    continue;
                }
                JObject jObjectIn = new JObject();
                foreach (KeyValuePair<string, string> item in a.lstAttributeItem)
                {
                    jObjectIn.Add(item.Key, item.Value);
                }
                jObjectOut.Add(a.groupName, jObjectIn);
            }
            int end3DGroupIndex = attribute.FindIndex(st => st.groupName == ElementNorsavan3DGroupEnd);
            if (-1 != end3DGroupIndex)
            {
                foreach (var st in attribute[end3DGroupIndex].lstAttributeItem)
                {
                    if (st.Key == ElementCompoundStructure)
                    {
                        // The text was produced by JObject.ToString in _AddCompoundStructure, so
                        // it parses back into the same structure.
                        JObject compoundStructurObj = JObject.Parse(st.Value);
                        if (null != compoundStructurObj)
                        {
                            jObjectOut.Add("compoundStructure", compoundStructurObj);
                        }
                    }
                    else
                    {
                        jObjectOut.Add(st.Key, st.Value);
                    }
                }
            }

            // Releases _attributes, and the family list too when isFamily is true, so each list
            // can be converted once only; a second call on the same field would see null.
            Clear(isFamily);
            return jObjectOut;
        }

        public bool IsExistGroup(string strGroup, List<_attributeGroup> attribute)
        {
            return attribute.Any(st => st.groupName == strGroup);
        }
        public bool IsExistAttribute(string strGroup, string strKey, List<_attributeGroup> attribute)
        {
            // True only when the group exists and holds the key; Add and _AddParamater rely on it
            // to keep the first value.
            int i = attribute.FindIndex(st => st.groupName == strGroup);
            if (-1 == i)
            {
                return false;
            }
            else
            {
                int j = attribute[i].lstAttributeItem.FindIndex(st => st.Key == strKey);
                if (-1 == j)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Disposes each group and drops the list. The family list is kept unless clearFamily is
        /// set, because the element list is converted and released before the family list.
        /// </summary>
        protected void Clear(bool clearFamily = false)
        {
            if (_attributes != null)
            {
                foreach (var o in _attributes)
                {
                    o.Dispose();
                }
                _attributes.Clear();
                _attributes.TrimExcess();
                _attributes = null;
            }

            if (clearFamily)
            {
                if (_attributesFamily != null)
                {
                    foreach (var o in _attributesFamily)
                    {
                        o.Dispose();
                    }
                    _attributesFamily.Clear();
                    _attributesFamily.TrimExcess();
                    _attributesFamily = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
         }

        /// <summary>
        /// Releases both lists.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                Clear(true);
            }
        }

        ~NorsavanProperty() {
            Dispose(true);
        }

        //初始化属性信息 传当前图元、当前属性列表
        public bool InitPropertyByElement(Document document, Element element, List<_attributeGroup> attribute)
        {
            // The fixed "拓展属性" entries are added first, so a parameter with the same group and
            // name cannot replace them. The ElementId value carries the same link prefix as the
            // output key.
            string linkPrefix = "";
            if (ExportMonitor.IsInLinkedFile)
                linkPrefix = ExportMonitor.RvtLinkId.ToString() + "_";
            Add("拓展属性", "ElementId", linkPrefix + element.Id.ToString(), attribute);
            Add("拓展属性", "UniqueId", element.UniqueId, attribute);

            _AddParamater(element.GetOrderedParameters(), attribute);

            // GetElement returns null when the element has no type; a using block accepts null,
            // and the cast below then skips the compound structure.
            using (Element elementType = document.GetElement(element.GetTypeId()))
            {
                // Only host types such as wall, floor and roof types carry a compound structure.
                HostObjAttributes hostObjAttributes = elementType as HostObjAttributes;
                if (null != hostObjAttributes)
                {
                    _AddCompoundStructure(document, hostObjAttributes, attribute);
                }
            }
            return true;
        }
        public bool InitFamilyPropertyByElement(Document document, Element element, List<_attributeGroup> attribute)
        {
            // Precondition: element is a FamilyInstance, since the cast runs before the type check
            // below.
            ElementId familyId = (element as FamilyInstance).Symbol.Family.Id;
            if (ElementId.InvalidElementId == familyId)
            {
                return false;
            }
            try
            {
                if (element is FamilyInstance)
                {
                    // Goes into the begin-marker group, so the family name shows up as a top-level
                    // "Name" in the family JSON.
                    Add(ElementNorsavan3DGroupBegin, "Name", (element as FamilyInstance).Symbol.FamilyName, attribute);
                }
            }
            catch (Exception)
            {
                LogManager.Info("dbgLog:Error NorsavanMaterial->InitFamilyPropertyByElement ");
            }

            // Parameters are read from the Family element itself, not from the instance or its
            // symbol.
            Element pElem = document.GetElement(familyId);
            _AddParamater(pElem.GetOrderedParameters(), attribute);
            return true;
        }

        /// <summary>
        /// Each parameter is filed under the display label of its parameter group and keyed by its
        /// definition name; a name already present in that group is skipped, so the first
        /// occurrence wins.
        /// </summary>
        protected void _AddParamater(IList<Parameter> parameters, List<_attributeGroup> attribute)
        {
            String typeValue = String.Empty;
            String groupName = string.Empty;
            String typeName = string.Empty;
            foreach (Parameter param in parameters)
            {
                typeName = param.Definition.Name;
                groupName = LabelUtils.GetLabelFor(param.Definition.ParameterGroup);
                
                //如果不存在，则添加;如果存在，则不添加
                if (!IsExistAttribute(groupName, typeName, attribute))
                {
                    // Prefers the formatted display value; otherwise it falls back on the raw
                    // stored value by storage type. A length with no display string gives AsDouble
                    // in Revit internal units (feet). A parameter with no storage type becomes the
                    // text "null".
                    if ("" != param.AsValueString() && param.AsValueString() != null)
                    {
                        typeValue = param.AsValueString();
                    }
                    else if (StorageType.String == param.StorageType)
                    {
                        typeValue = param.AsString();
                    }
                    else if (StorageType.Double == param.StorageType)
                    {
                        typeValue = param.AsDouble().ToString();
                    }
                    else if (StorageType.Integer == param.StorageType)
                    {
                        typeValue = param.AsInteger().ToString();
                    }
                    else if (StorageType.ElementId == param.StorageType)
                    {
                        typeValue = param.AsElementId().ToString();
                    }
                    else
                    {
                        typeValue = "null";
                    }
                    Add(groupName, typeName, typeValue, attribute);
                }
            }
        }
        private void _AddCompoundStructure(Document document, HostObjAttributes hostObjAttributes, List<_attributeGroup> attribute) {
            // GetCompoundStructure gives null for a type without a layer structure, and nothing is
            // added. Otherwise the structure is serialised and stored as one string in the
            // end-marker group.
            CompoundStructure cs = hostObjAttributes.GetCompoundStructure();
            if (cs != null)
            {
                JObject compoundStructureObject = new JObject();

                int firstCoreLayerIndex = cs.GetFirstCoreLayerIndex();
                compoundStructureObject.Add("FirstCoreLayer", firstCoreLayerIndex);
                int lastCoreLayerIndex = cs.GetLastCoreLayerIndex();
                compoundStructureObject.Add("LastCoreLayer", lastCoreLayerIndex);
                EndCapCondition endCapCondition = cs.EndCap;
                compoundStructureObject.Add("EndCapCondition", endCapCondition.ToString());
                OpeningWrappingCondition openingWrappingCondition = cs.OpeningWrapping;
                compoundStructureObject.Add("OpeningWrappingCondition", openingWrappingCondition.ToString());
                bool isVerticallyCompound = cs.IsVerticallyCompound;
                compoundStructureObject.Add("IsVerticallyCompound", isVerticallyCompound);

                // Layers are keyed by index string in layer order rather than placed in a JSON
                // array; three layers give "0", "1" and "2".
                JObject compoundStructureLayerObject = new JObject();
                IList<CompoundStructureLayer> compoundStructureLayers = cs.GetLayers();
                for (int i = 0; i < compoundStructureLayers.Count; i++)
                {
                    JObject compoundStructureLayerItemObject = new JObject();
                    compoundStructureLayerItemObject.Add("Function", compoundStructureLayers[i].Function.ToString());
                    compoundStructureLayerItemObject.Add("MaterialId", ExportUtility.GetMaterialId( compoundStructureLayers[i].MaterialId));
                    // MaterialName is left out when the layer's material id does not resolve to a
                    // Material.
                    using (Material material = document.GetElement(compoundStructureLayers[i].MaterialId) as Material)
                    {
                        if (material != null)
                        {
                            compoundStructureLayerItemObject.Add("MaterialName", material.Name);
                        }
                    }
                    // Revit stores layer widths in feet; the value is passed through
                    // ExportUtility.Feet2mm before output.
                    compoundStructureLayerItemObject.Add("Width", ExportUtility.Feet2mm(compoundStructureLayers[i].Width));
                    compoundStructureLayerItemObject.Add("Wrapping", compoundStructureLayers[i].LayerCapFlag);
                    compoundStructureLayerItemObject.Add("StruceMaterial", compoundStructureLayers[i].DeckEmbeddingType.ToString());

                    compoundStructureLayerObject.Add(i.ToString(), compoundStructureLayerItemObject);

                }
                compoundStructureObject.Add("CompoundStructureLayer", compoundStructureLayerObject);

                Add(ElementNorsavan3DGroupEnd, ElementCompoundStructure, compoundStructureObject.ToString(), attribute);

            }
        }
    }
}
