/*
 * Sorts meshes into a single shared list of groups, where a mesh joins a group whose key (point
 * count, facet count, area, perimeter and UV count) passes that group's IsIdentifySame. Callers
 * reach the one instance through Instance, add meshes with JoinTheGroup, and use the returned
 * index with GetTheGroup, GetNumberInTheGroup and getGeometry. CheckRepatGeometry compares the
 * newest mesh of a group with the earlier ones, first vertex by vertex and then through a computed
 * transform, to find one it repeats. Init and ReleaseInstance only drop the reference, while
 * ClearGourp and Dispose also dispose the groups.
 */
using Autodesk.Revit.DB;
using GaldaTro;
using BelroVio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BralaVo
{
    public class EntityGeometryCollect : IDisposable
    {
        /// <summary>
        /// Built lazily by Instance, so after Init or ReleaseInstance sets it to null, the next
        /// Instance access creates a fresh, empty collection.
        /// </summary>
        protected static EntityGeometryCollect _Instance = null;
        public static EntityGeometryCollect Instance
        {
            get
            {
                if( _Instance == null)
                {
                    _Instance = new EntityGeometryCollect();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Groups held by the old instance are not disposed here; call ClearGourp first if they
        /// must be released.
        /// </summary>
        public static void Init()
        {
            _Instance = null;
        }

        public static void ReleaseInstance()
        {
            _Instance = null;
        }

        private List<NorsavanGeometryItemGroup> m_ListGeometryGroup = new List<NorsavanGeometryItemGroup>();

        protected EntityGeometryCollect()
        {

        }

        /// <summary>
        /// Indices returned earlier by JoinTheGroup no longer refer to anything after this runs.
        /// </summary>
        public void ClearGourp()
        {
            foreach (NorsavanGeometryItemGroup it in m_ListGeometryGroup)
            {
                it.Dispose();
            }
            m_ListGeometryGroup.Clear();
        }


        /// <summary>
        /// Searches linearly and adds the geometry to the first group whose key matches, returning
        /// that group's index. Otherwise it appends a new group keyed by these values. Groups are
        /// only appended, so indices stay stable until ClearGourp; with two groups and no match,
        /// the new group gets index 2.
        /// </summary>
        public int JoinTheGroup(NorsavanGeometry geometry, int pointNum, int facetNum, double area, double perimeter,int  uvNum)
        {
            for (int i = 0; i < m_ListGeometryGroup.Count; i++)
            {
                if (m_ListGeometryGroup[i].IsIdentifySame(pointNum, facetNum, area, perimeter, uvNum))
                {
                    m_ListGeometryGroup[i].AddItem(geometry);
                    return i;
                }
            }
            NorsavanGeometryItemGroup newGroup = new NorsavanGeometryItemGroup
            {
                MeshPointNum = pointNum,
                MeshFacetNum = facetNum,
                MeshUvNum = uvNum,
                MeshArea = area,
                MeshPerimeter = perimeter
            };
            newGroup.AddItem(geometry);
            m_ListGeometryGroup.Add(newGroup);
            return m_ListGeometryGroup.Count - 1;
        }

        /// <summary>
        /// nIndex must come from JoinTheGroup since the last clear, or the List indexer throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public NorsavanGeometryItemGroup GetTheGroup(int nIndex)
        {
            return m_ListGeometryGroup[nIndex];
        }

        public int GetNumberInTheGroup(int nIndex)
        {
            return m_ListGeometryGroup[nIndex].ItemNum();
        }

        public NorsavanGeometry getGeometry(int nGroup, int nItem)
        {
            return m_ListGeometryGroup[nGroup].Item(nItem);
        }

        /// <summary>
        /// Treats the group's last item as the candidate and compares it with items 0 to n-2,
        /// returning the first one it repeats, or -1. transform starts as identity; on a
        /// second-pass match it holds the transform found from that earlier item's points to the
        /// last item's points.
        /// </summary>
        public int CheckRepatGeometry(NorsavanGeometryItemGroup nodeGroup, ref Autodesk.Revit.DB.Transform transform)
        {
            int nIndexFindOut = -1;
             transform = Autodesk.Revit.DB.Transform.Identity;
            NorsavanGeometry lastElement = nodeGroup.Item(nodeGroup.ItemNum() - 1);
            for (int i = 0; i < nodeGroup.ItemNum() - 1; i++)
            {
                NorsavanGeometry tmpValElment = nodeGroup.Item(i);

                if(tmpValElment == null || tmpValElment.Valued == false)
                {
                    continue;
                }

                int notalike = 0;
                // Up to 10% of the point count (truncated) of facets may differ. For example, 25
                // points gives 2, so a third mismatched facet rejects the item. Below 10 points
                // the limit is 0, so every facet must match.
                int maxDifferences = (int)((tmpValElment.Points.Count) * 0.1);
                for (int j = 0; j < tmpValElment.Facets.Count; j++)
                {
                    NorsavanGeometry.Facet tmpFacet = tmpValElment.Facets[j];
                    // Facets are paired by index with the last element's, which relies on the
                    // items having the same facet count.
                    NorsavanGeometry.Facet tmpHisFacet = lastElement.Facets[j];

                    if (!NorsavanAlgebra.IsAlmostEqual(tmpValElment.Points[tmpFacet.V1], lastElement.Points[tmpHisFacet.V1], 0.0001) ||
                        !NorsavanAlgebra.IsAlmostEqual(tmpValElment.Points[tmpFacet.V2], lastElement.Points[tmpHisFacet.V2], 0.0001) ||
                        !NorsavanAlgebra.IsAlmostEqual(tmpValElment.Points[tmpFacet.V3], lastElement.Points[tmpHisFacet.V3], 0.0001) 
                        )
                    {
                        notalike++;
                    }

                    // Stops scanning this item as soon as it can no longer qualify.
                    if(notalike > maxDifferences)
                    {
                        break;
                    }
                }

                if (notalike <= maxDifferences)
                {
                    nIndexFindOut = i;
                    ExportMonitor.IncSameMeshNum(tmpValElment.Facets.Count);
                    break;
                }
            }

            // Runs only when no near-identical mesh was found, and accepts the first earlier item
            // whose computed transform CheckTransform confirms against the last item's points.
            if (nIndexFindOut == -1)
            {
                for (int i = 0; i < nodeGroup.ItemNum() - 1; i++)
                {
                    NorsavanGeometry tmpValElment = nodeGroup.Item(i);
                    if (tmpValElment == null || tmpValElment.Valued == false)
                    {
                        continue;
                    }

                    transform = NorsavanTransfer.GetMutixTransform(tmpValElment.Points, lastElement.Points);
                    if (NorsavanTransfer.CheckTransform(tmpValElment.Points, lastElement.Points, transform))
                    {
                        nIndexFindOut = i;
                        ExportMonitor.IncCombinedMeshNum(tmpValElment.Facets.Count);
                        break;
                    }
                }
            }

            return nIndexFindOut;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so groups are cleared only on an explicit Dispose.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearGourp();
            }
            GC.SuppressFinalize(this);
        }

        ~EntityGeometryCollect()
        {
            Dispose(false);
        }
    }
}
