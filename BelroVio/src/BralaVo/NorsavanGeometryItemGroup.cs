/*
 * Holds an ordered list of geometry objects that make up one Revit mesh body, together with
 * summary figures for that mesh: point, facet and UV counts, area and perimeter. Callers add and
 * remove items by position and read them back by index. IsIdentifySame compares the stored figures
 * against another mesh's figures. Dispose disposes every non-null item and then drops the list, so
 * the group must not be used after that.
 */
using System;
using System.Collections.Generic;
using QuadeZo;
using Autodesk.Revit.DB;

namespace BralaVo
{
    /// <summary>
    /// 几何的类
    /// </summary>
    public class NorsavanGeometryItemGroup:IDisposable
    {
        /// <summary>
        /// Items are kept in insertion order. A position returned by AddItem stays valid only until
        /// an earlier item is removed.
        /// </summary>
        private List<NorsavanGeometry> _Items;
        
        /// <summary>
        /// 点总数
        /// </summary>
        public int MeshPointNum { get; set; }

        /// <summary>
        /// 面总数
        /// </summary>
        public int MeshFacetNum { get; set; }

        /// <summary>
        /// 网纹总数
        /// </summary>
        public int MeshUvNum { get; set; }

        /// <summary>
        /// 面积
        /// </summary>
        public double MeshArea { get; set; }

        /// <summary>
        /// 周长
        /// </summary>
        public double MeshPerimeter { get; set; }

        #region ---------构造---------
        /// <summary>
        /// The five mesh summary properties start at zero. The caller must assign them before
        /// IsIdentifySame can give a meaningful answer.
        /// </summary>
        public NorsavanGeometryItemGroup()
        {
            _Items = new List<NorsavanGeometry>();
        }
        #endregion

        #region ---------访问器---------
        /// <summary>
        /// 获取指定几何对象
        /// </summary>
        /// <param name="index">几何对象索引</param>
        /// <returns>指定几何对象</returns>
        public NorsavanGeometry Item(int index)
        {
            // An out-of-range index returns null instead of throwing. For example, with 3 items,
            // Item(3) and Item(-1) both return null.
            if (index >= 0 && index < ItemNum())
            {
                return _Items[index];
            }

            return null;
        }
        #endregion

        #region --------设置器--------
        /// <summary>
        /// 获取当前几何对象数目
        /// </summary>
        /// <returns>当前几何对象数目</returns>
        public int ItemNum()
        {
            return _Items.Count;
        }
        #endregion

        #region ---------删改器---------
        /// <summary>
        /// 在REVIT剖分体中添加几何对象
        /// </summary>
        /// <param name="geometry">添加的几何对象</param>
        /// <returns>当前几何对象数目</returns>
        public int AddItem(NorsavanGeometry geometry)
        {
            _Items.Add(geometry);

            // This is the index of the item just appended, not the count. Adding to an empty group
            // returns 0.
            return _Items.Count - 1;
        }

        /// <summary>
        /// 在REVIT剖分体中删除几何对象
        /// </summary>
        /// <param name="index">删除的几何对象索引</param>
        /// <returns>当前几何对象数目</returns>
        public int RemoveItem(int index)
        {
            _Items.RemoveAt(index);

            // RemoveAt throws on an invalid index. The return value is the index of the last
            // remaining item, so removing the only item returns -1.
            return _Items.Count - 1;
        }

        /// <summary>
        /// 比较两个剖分体是否相同
        /// </summary>
        public bool IsIdentifySame(int pointNum, int facetNum, double area, double perimeter, int uvNum)
        {
            // 【剖分体点,面, 网格数】
            if (this.MeshPointNum == pointNum && this.MeshFacetNum == facetNum && this.MeshUvNum == uvNum && GaldaTro.NorsavanAlgebra.IsAlmostEqual(this.MeshArea, area, 1e-06)
                && GaldaTro.NorsavanAlgebra.IsAlmostEqual(this.MeshPerimeter, perimeter, 1e-06))
                return true;

            // Returns false when any of the three counts differs, or when area or perimeter falls
            // outside IsAlmostEqual's 1e-06 tolerance.
            return false;
        }
        #endregion

        #region---------IDISPOSABLE方法---------
        /// <summary>
        /// SuppressFinalize stops the finalizer from running the cleanup a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // The null check makes repeated disposal harmless, because the list is set to null on
            // the first pass.
            if (disposing && _Items != null)
            {
                foreach (var item in _Items)
                {
                    if (item != null)
                        item.Dispose();
                }
                // Clearing and trimming release the list's storage before the reference itself is
                // dropped.
                _Items.Clear();
                _Items.TrimExcess();
                _Items = null;
            }
        }

        /// <summary>
        /// This runs only when Dispose() was never called, because a successful Dispose suppresses
        /// finalization.
        /// </summary>
        ~NorsavanGeometryItemGroup()
        {
            Dispose(true);
        }
        #endregion
    }

}
