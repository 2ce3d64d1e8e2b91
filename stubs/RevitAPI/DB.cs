// A stand-in for the host's API (Revit), not the real thing: plain data holders written from the
// add-ins' callers. A host program or a test builds a Document and fills it with elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Plain data holders that imitate the host's database API: the caller sets each element's
    /// properties, a Document numbers and indexes the elements it is given, and a
    /// FilteredElementCollector narrows the document's list through chained predicates that run
    /// when it is enumerated. Where a member exists in the host, this version often does less, as
    /// noted at those members.
    /// </summary>
    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; private set; }

        public override bool Equals(object obj) => obj is ElementId && ((ElementId)obj).IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class AddInId
    {
        /// <summary>
        /// The guid is ignored here; the host's AddInId keeps it and hands it back from GetGUID.
        /// </summary>
        public AddInId(Guid guid)
        {
        }
    }

    // The numbers are the stand-in's own.
    public enum BuiltInCategory
    {
        OST_Walls = -1001,
        OST_Floors = -1002,
        OST_Grids = -1003,
        OST_Rooms = -1004,
        OST_GenericModel = -1005,
        OST_DetailComponents = -1006,
        OST_RvtLinks = -1007,
        OST_Planting = -1008,
        OST_IOSModelGroups = -1009,
        OST_PipeCurves = -1010,
        OST_DuctSystem = -1011,
        OST_PipingSystem = -1012,
        OST_ElectricalCircuit = -1013,
        OST_FlexDuctCurves = -1014,
        OST_FlexPipeCurves = -1015
    }

    public enum BuiltInParameter
    {
        ELEM_PARTITION_PARAM,
        ELEM_FAMILY_PARAM,
        ELEM_TYPE_PARAM,
        ELEM_CATEGORY_PARAM,
        SYMBOL_NAME_PARAM,
        SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM,
        LEVEL_IS_BUILDING_STORY,
        RBS_SYSTEM_CLASSIFICATION_PARAM,
        RBS_SYSTEM_TYPE_PARAM,
        RBS_ELEC_CIRCUIT_NAME
    }

    public enum BuiltInParameterGroup
    {
        INVALID
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public static class LabelUtils
    {
        /// <summary>
        /// Gives the enum member's own name, where the host gives the localized label shown in its
        /// interface.
        /// </summary>
        public static string GetLabelFor(BuiltInParameterGroup group) => group.ToString();
    }

    /// <summary>
    /// A category made from a BuiltInCategory has that number as its id and hash code.
    /// </summary>
    public class Category
    {
        public Category(BuiltInCategory builtInCategory, string name)
        {
            Id = new ElementId((int)builtInCategory);
            Name = name;
        }

        public ElementId Id { get; private set; }
        public string Name { get; set; }

        public override int GetHashCode() => Id.IntegerValue;
    }

    public class Definition
    {
        public string Name { get; set; }
        public BuiltInParameterGroup ParameterGroup { get; set; }
    }

    /// <summary>
    /// Holds one value; its type (string, double, int or ElementId) gives the storage type.
    /// </summary>
    public class Parameter
    {
        private readonly object m_value;

        public Parameter(BuiltInParameter id, object value, BuiltInParameterGroup group = BuiltInParameterGroup.INVALID)
        {
            Id = id;
            m_value = value;
            Definition = new Definition { Name = id.ToString(), ParameterGroup = group };
        }

        internal BuiltInParameter Id { get; private set; }
        public Definition Definition { get; private set; }
        public Element Element { get; internal set; }

        public StorageType StorageType
        {
            get
            {
                if (m_value is string) return StorageType.String;
                if (m_value is double) return StorageType.Double;
                if (m_value is int) return StorageType.Integer;
                return m_value is ElementId ? StorageType.ElementId : StorageType.None;
            }
        }

        public string AsString() => m_value as string;
        public double AsDouble() => m_value is double ? (double)m_value : 0;
        public int AsInteger() => m_value is int ? (int)m_value : 0;
        public ElementId AsElementId() => m_value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Formats the raw value with the invariant culture, so a double comes out as a bare number
        /// and an ElementId as its integer; the host formats the value by the document's unit
        /// settings.
        /// </summary>
        public string AsValueString() => m_value == null ? null : Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    public class Element : IDisposable
    {
        private readonly List<Parameter> m_parameters = new List<Parameter>();

        public ElementId Id { get; set; }
        public Document Document { get; internal set; }
        public string Name { get; set; }
        public string UniqueId { get; set; } = Guid.NewGuid().ToString();
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        public GeometryElement Geometry { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }

        public ElementId GetTypeId() => TypeId;
        /// <summary>
        /// The options are ignored and the same stored geometry always comes back; the host builds
        /// the geometry according to the options, such as detail level and view.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;
        /// <summary>
        /// The view is ignored and the one stored box comes back; in the host the box can depend on
        /// the view passed.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public IList<Parameter> GetOrderedParameters() => m_parameters.ToList();
        public Parameter get_Parameter(BuiltInParameter id) => m_parameters.FirstOrDefault(p => p.Id == id);

        public Parameter AddParameter(BuiltInParameter id, object value, BuiltInParameterGroup group = BuiltInParameterGroup.INVALID)
        {
            Parameter parameter = new Parameter(id, value, group) { Element = this };
            m_parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Empty: nothing is released, where the host's Dispose frees the underlying native object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; }
    }

    public class Family : Element
    {
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
    }

    public class Instance : Element
    {
        public Transform Transform { get; set; } = Transform.Identity;

        public Transform GetTransform() => Transform;
    }

    public class FamilyInstance : Instance
    {
        public FamilySymbol Symbol { get; set; }
        public Element SuperComponent { get; set; }
        public MEPModel MEPModel { get; set; }
        public List<ElementId> SubComponentIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetSubComponentIds() => SubComponentIds.ToList();
        public GeometryElement GetOriginalGeometry(Options options) => Symbol == null ? null : Symbol.get_Geometry(options);
    }

    public class ImportInstance : Instance
    {
    }

    public class RevitLinkInstance : Instance
    {
        public Document LinkDocument { get; set; }

        public Document GetLinkDocument() => LinkDocument;
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
    }

    public class Location
    {
    }

    public class Group : Element
    {
        public List<ElementId> MemberIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetMemberIds() => MemberIds.ToList();
    }

    public class AssemblyInstance : Element
    {
        public List<ElementId> MemberIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetMemberIds() => MemberIds.ToList();
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(128, 128, 128);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        public Visual.Asset RenderingAsset { get; set; }

        public Visual.Asset GetRenderingAsset() => RenderingAsset;
    }

    public class HostObjAttributes : ElementType
    {
        public CompoundStructure CompoundStructure { get; set; }

        public CompoundStructure GetCompoundStructure() => CompoundStructure;
    }

    public enum MaterialFunctionAssignment
    {
    }

    public enum EndCapCondition
    {
    }

    public enum OpeningWrappingCondition
    {
    }

    public enum StructDeckEmbeddingType
    {
    }

    public class CompoundStructureLayer
    {
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
        public bool LayerCapFlag { get; set; }
        public StructDeckEmbeddingType DeckEmbeddingType { get; set; }
    }

    /// <summary>
    /// The layers given, all of them core layers.
    /// </summary>
    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> m_layers = new List<CompoundStructureLayer>();

        public EndCapCondition EndCap { get; set; }
        public OpeningWrappingCondition OpeningWrapping { get; set; }
        public bool IsVerticallyCompound { get; set; }

        public IList<CompoundStructureLayer> GetLayers() => m_layers.ToList();
        public int GetFirstCoreLayerIndex() => 0;
        /// <summary>
        /// With no layers this gives -1 while the first core index stays 0.
        /// </summary>
        public int GetLastCoreLayerIndex() => m_layers.Count - 1;
    }

    public class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; }
    }

    public class ConnectorManager
    {
        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> m_items = new List<Connector>();

        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    public class Connector
    {
        public MEPSystem MEPSystem { get; set; }
    }

    public class MEPSystem : Element
    {
        public FamilyInstance BaseEquipment { get; set; }
        public ElementSet Elements { get; } = new ElementSet();
    }

    public class MEPCurve : Element
    {
        public MEPSystem MEPSystem { get; set; }
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> m_items = new List<Element>();

        public bool Insert(Element element)
        {
            m_items.Add(element);
            return true;
        }

        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    public class CategorySet
    {
    }

    /// <summary>
    /// Holds its elements; Add gives an element without an id the next one.
    /// </summary>
    public class Document
    {
        private readonly List<Element> m_elements = new List<Element>();
        private readonly Dictionary<ElementId, Element> m_byId = new Dictionary<ElementId, Element>();
        private int m_nextId = 1;

        public string PathName { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsModified { get; set; }
        public View ActiveView { get; set; }

        internal IList<Element> Elements => m_elements;

        public T Add<T>(T element) where T : Element
        {
            if (element.Id == null)
            {
                while (m_byId.ContainsKey(new ElementId(m_nextId)))
                {
                    m_nextId++;
                }
                element.Id = new ElementId(m_nextId++);
            }
            element.Document = this;
            m_elements.Add(element);
            m_byId.Add(element.Id, element);
            return element;
        }

        public Element GetElement(ElementId id)
        {
            Element element = null;
            if (id != null)
            {
                m_byId.TryGetValue(id, out element);
            }
            return element;
        }

        public void Save()
        {
            // Only clears the flag; the host also writes the model to its file.
            IsModified = false;
        }

        /// <summary>
        /// Writes folder\name.dwg, a text file naming the views.
        /// </summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            string titles = string.Join(Environment.NewLine, views.Select(id => (GetElement(id) as View)?.Title ?? id.ToString()));
            File.WriteAllText(Path.Combine(folder, name + ".dwg"), "DWG stand-in" + Environment.NewLine + titles);
            return true;
        }
    }

    /// <summary>
    /// Enumerates a document's elements; with a view, those the view shows: the elements (not types)
    /// that have geometry and are not owned by another view.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> m_items;

        public FilteredElementCollector(Document document)
        {
            m_items = document.Elements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            m_items = document.Elements.Where(e => e.Geometry != null && !(e is ElementType) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId));
        }

        public FilteredElementCollector OfClass(Type type) => Filter(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Filter(e => e.Category != null && e.Category.Id.IntegerValue == (int)category);
        public FilteredElementCollector WhereElementIsNotElementType() => Filter(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsViewIndependent() => Filter(e => e.OwnerViewId == ElementId.InvalidElementId);
        public IList<Element> ToElements() => m_items.ToList();
        public IEnumerator<Element> GetEnumerator() => m_items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Filter(Func<Element, bool> predicate)
        {
            m_items = m_items.Where(predicate);
            return this;
        }
    }
}
