/*
 * Holds one Revit element id, set by the constructor and settable later.
 */
using Autodesk.Revit.DB;

namespace GalveVan
{
    class RevitGridInfo
    {
        public ElementId id { get; set; }

        public RevitGridInfo(ElementId id)
        {
            this.id = id;
        }
    }
}
