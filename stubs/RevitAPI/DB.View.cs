// A stand-in for the host's API (Revit), not the real thing: views and what the add-ins read from
// them, as plain data holders.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle
    {
        Wireframe,
        HLR,
        Shading,
        ShadingWithEdges,
        Rendering,
        Realistic,
        FlatColors,
        RealisticWithEdges,
        Raytrace
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public bool IsValid => true;
    }

    public class OverrideGraphicSettings
    {
        public ElementId ProjectionLinePatternId { get; set; } = ElementId.InvalidElementId;
        public Color ProjectionLineColor { get; set; }
        public int Transparency { get; set; }
    }

    /// <summary>
    /// Title is "kind: name" as the host shows it (the add-ins split it at the colon).
    /// </summary>
    public class View : Element
    {
        public string Title { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Shading;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public List<ElementId> DependentViewIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetDependentViewIds() => DependentViewIds.ToArray();

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => new OverrideGraphicSettings();
    }

    public class View3D : View
    {
        public bool IsSectionBoxActive { get; set; }

        public BoundingBoxXYZ GetSectionBox() => new BoundingBoxXYZ();
    }

    public class ViewPlan : View
    {
        public Level GenLevel { get; set; }
    }

    /// <summary>
    /// The stand-in has no browser organization: every view passes and sits in no folder.
    /// </summary>
    public class BrowserOrganization
    {
        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document document) => new BrowserOrganization();

        public bool AreFiltersSatisfied(ElementId elementId) => true;
        public IList<FolderItemInfo> GetFolderItems(ElementId elementId) => new List<FolderItemInfo>();
    }

    public class FolderItemInfo
    {
        public string Name { get; set; }
    }

    public enum ACADVersion
    {
        R2010
    }

    public enum ExportColorMode
    {
        TrueColorPerView
    }

    public class DWGExportOptions
    {
        public ACADVersion FileVersion { get; set; }
        public bool MergedViews { get; set; }
        public ExportColorMode Colors { get; set; }
    }
}
