// A stand-in for the host's API (Revit), not the real thing: the types of the sub-namespaces the
// add-ins import, as plain data holders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element
    {
        public double Area { get; set; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystem : MEPSystem
    {
        /// <summary>
        /// DuctNetwork returns the same set as Elements. In Revit it lists the system's ducts,
        /// fittings and accessories, while Elements lists the terminals and equipment they connect.
        /// PipingNetwork below does likewise.
        /// </summary>
        public ElementSet DuctNetwork => Elements;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystem : MEPSystem
    {
        public ElementSet PipingNetwork => Elements;
    }

    public class PipingSystemType : ElementType
    {
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public class PipeSegment : Element
    {
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public class Pipe : MEPCurve
    {
        public PipeSegment PipeSegment { get; set; }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalSystem : MEPSystem
    {
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        public AssetProperty(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public Asset ConnectedAsset { get; set; }

        public Asset GetSingleConnectedAsset() => ConnectedAsset;
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name)
        {
            Value = value;
        }

        public string Value { get; set; }
    }

    public class Asset : AssetProperty
    {
        private readonly List<AssetProperty> m_properties;

        public Asset(string name, params AssetProperty[] properties) : base(name)
        {
            m_properties = properties.ToList();
        }

        public AssetProperty FindByName(string name) => m_properties.FirstOrDefault(p => p.Name == name);
    }
}

// The add-ins import these namespaces without naming a type in them; one type keeps each present.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
    }
}
