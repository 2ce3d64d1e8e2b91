/*
 * Holds per-level data for a Revit level (elevation, distance to the next level, scale factor,
 * primary flag, name and id) and groups element id/name pairs by element type. Instances are built
 * through Create, which also allocates the grouping dictionary that AddElement appends to. The
 * class also acts as its own comparer, ordering levels by ascending elevation.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace GalveVan
{
    class RevitLevelInfo : IComparer<RevitLevelInfo>
    {
        public double Elevation { get; private set; }
        public double DistanceToNextLevel { get; private set; }
        public double ScaleFactor { get; private set; }
        public bool IsPrimaryLevel { get; private set; }
        public string LevelName { get; private set; }
        public ElementId LevelId { get; private set; }

        /// <summary>
        /// This is the only shown path that allocates LstElement; an instance built any other way
        /// keeps it null, and AddElement then returns false.
        /// </summary>
        public static RevitLevelInfo Create(Level level, double height, double elevation, double scaleFactor, bool isPrimaryLevel)
        {
            var levelInfo = new RevitLevelInfo()
            {
                LevelId = level.Id,
                LevelName = level.Name,
                DistanceToNextLevel = height,
                Elevation = elevation,
                ScaleFactor = scaleFactor,
                IsPrimaryLevel = isPrimaryLevel,
                LstElement = new Dictionary<string, List<KeyValuePair<string, string>>>()
            };
            return levelInfo;
        }

        public Dictionary<string, List<KeyValuePair<string, string>>> LstElement;
        /// <summary>
        /// Appends the (eleId, strName) pair under elemType and creates that type's list on first
        /// use. Duplicate ids are kept as separate entries. Returns false only when LstElement is
        /// null.
        /// </summary>
        public bool AddElement(string eleId,string elemType,string strName)
        {
            if (LstElement == null)
            {
                return false;
            }

            List<KeyValuePair<string, string>> lstPair;
            if (!LstElement.TryGetValue(elemType, out lstPair))
            {
                lstPair = new List<KeyValuePair<string, string>>();
                LstElement.Add(elemType, lstPair);
            }

            lstPair.Add(new KeyValuePair<string, string>(eleId, strName));

            return true;
        }

        //按标高排序
        public int Compare(RevitLevelInfo x, RevitLevelInfo y)
        {
            // For elevations 3.0 and 6.0 this returns -1, so a sort puts the lower level first;
            // equal elevations return 0 and keep no defined order.
            if (x.Elevation < y.Elevation)
            {
                return -1;
            }
            else if (x.Elevation > y.Elevation)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        public static IDictionary<ElementId, ElementId> DBViewsToExport;
    }
}
