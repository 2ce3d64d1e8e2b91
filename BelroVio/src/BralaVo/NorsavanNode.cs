/*
 * Represents one placed instance in an export: a geometry reference, a Revit transform, a material
 * ID and optional fill, background and line patterns with their colours. Nodes get a unique ID
 * from a shared counter in setNodeID, serialize themselves to JSON in toJson, and write that JSON
 * through a single static CollectWriter. The parameterless constructor creates that writer.
 * Writing and GroupEnd take a shared lock, so nodes can write from several threads. SetNode and
 * the first UpdataGeometryRef overload rebuild a string Key from the transform, material and
 * geometry index.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using SoldaRio;
using QuadeZo;
using BelroVio;

namespace BralaVo
{
    /// <summary>
    /// Most state is in public fields so that export code can read it directly.
    /// </summary>
    public class NorsavanNode : IDisposable
    {
        public int _MaterialIndex;
        public int m_GeometryID;
        public Color m_FillPatternColor;
        public Color m_BackgroundFillPatternColor;
        public Color m_LineColor;
        public int m_NodeID;

        public KeyValuePair<int, int> _GeometryIndex { get; protected set; }
        public Transform _GeometryTransform { get; set; }
        public bool Valued { get; set; }
        public int RefIX { get; set; }
        public bool Checked { get; set; }
        public string Key { get; set; }

        /// <summary>
        /// Starts empty so that IsNodeSame and toJson work before any NodeExprot call.
        /// </summary>
        private string m_strMaterialID = "";
        public string m_strFillPatternID = "";
        public string m_strBackgroundFillPatternID = "";
        public string m_strLineID = "";

        /// <summary>
        /// 节点构造
        /// </summary>
        /// <param name="ix"></param>
        public NorsavanNode(int ix)
        {
            // RefIX -1 and the (-1, -1) geometry index mark the node as not yet linked to any
            // geometry.
            RefIX = -1;
            Valued = true;
            Checked = false;

            _GeometryIndex = new KeyValuePair<int, int>(-1, -1);
            _MaterialIndex = -1;
            _GeometryTransform = null;
        }

        /// <summary>
        /// m_GeometryID is the value toJson writes as "geometry". It is separate from
        /// _GeometryIndex, which only feeds Key.
        /// </summary>
        public void setGeometryID(int nIndex)
        {
            m_GeometryID = nIndex;
        }
        /// <summary>
        /// 确定节点的信息
        /// </summary>
        /// <param name="geoIndex">节点网格索引</param>
        /// <param name="transform">节点位置</param>
        /// <param name="matIndex">节点材质</param>
        public void SetNode(KeyValuePair<int, int> geoIndex, Transform transform, int matIndex)
        {
            // The transform must be non-null, because GeneKey reads its basis vectors and origin
            // immediately.
            _GeometryIndex = geoIndex;
            _GeometryTransform = transform;
            _MaterialIndex = matIndex;

            // 【节点哈希数】
            // 方便后期节点和节点的比较与操作
            GeneKey();
        }
        #region---------构造与析构函数---------

        public NorsavanNode()
        {
            // Only this constructor creates the shared writer, and only for the first node built
            // this way. Later nodes reuse it.
            if (s_NodeWriter == null)
            {
                s_NodeWriter = new CollectWriter("nodes", int.MaxValue, 1u);
                s_NodeWriter.SetFloderPath(DataCenter.TmpOutputDir);
            }
        }

        #endregion

        #region---------设置器函数---------
        /// <summary>
        /// 材质和网格
        /// </summary>
        public void NodeExprot(string strMaterialID)
        {
            // Sets only the material. Any pattern IDs and colours set earlier stay as they were.
            m_strMaterialID = strMaterialID;
        }

        /// <summary>
        /// 材质和网格和渲染模式
        /// </summary>
        public void NodeExprot(string strMaterialID, NorsavanFaceAndPolymesh.Patterns patterns)
        {
            m_strMaterialID = strMaterialID;

            this.m_strFillPatternID = patterns.m_strFillPatternID;
            this.m_FillPatternColor = patterns.m_FillPatternColor;

            this.m_strBackgroundFillPatternID = patterns.m_strBackgroundFillPatternID;
            this.m_BackgroundFillPatternColor = patterns.m_BackgroundFillPatternColor;

            this.m_strLineID = patterns.m_strLineID;
            this.m_LineColor = patterns.m_LineColor;
        }

        /// <summary>
        /// 设置节点的变换矩阵
        /// </summary> 
        public void SetNodeTransform(Transform transform)
        {
            _GeometryTransform = transform;
        }
        /// <summary>
        /// 用于刷新节点的提升几何与变换矩阵
        /// </summary>
        public void UpdataGeometryRef(KeyValuePair<int, int> index, Transform transform)
        {
            _GeometryIndex = index;
            // The new transform is composed onto the existing one, so _GeometryTransform must
            // already be set.
            _GeometryTransform = _GeometryTransform.Multiply(transform);

            GeneKey();
        }

        public void UpdataGeometryRef(int index, Transform transform)
        {
            // This overload changes m_GeometryID and leaves Key untouched.
            m_GeometryID = index;
            _GeometryTransform = _GeometryTransform.Multiply(transform);
        }



        #endregion

        #region---------访问器函数--------

        public void setNodeID()
        {
            // Takes the current value of the shared counter and then advances it, so successive
            // calls give consecutive IDs.
            m_NodeID = NorsavanManagerElementGroup.s_NodeID++;
        }

        /// <summary>
        /// 判断两个点是否是同一个点
        /// </summary>
        public bool IsNodeSame(NorsavanNode node)
        {
            // 【节点变换矩阵 & 材质】
            if (this.m_strMaterialID == node.m_strMaterialID
                && _GeometryTransform.AlmostEqual(node._GeometryTransform)
                && this.m_NodeID != node.m_NodeID
                )
                return true;
            // Returns false when material or transform differ. It also returns false when both
            // nodes share an m_NodeID, so a node never matches itself. Geometry references are not
            // compared.
            return false;
        }

        private void GeneKey()
        {
            // 【变换矩阵的哈希值】
            Transform ts = _GeometryTransform;
            // Each sum is truncated to an int. For example, an identity basis sums to 3, and
            // origin (1.5, 2.4, 0) sums to 3.9, giving 3. With material 2 and geometry index (0,
            // 5), Key becomes "33205". The parts are joined without separators.
            int matrixKey = (int)(ts.BasisX.X + ts.BasisX.Y + ts.BasisX.Z +
                        ts.BasisY.X + ts.BasisY.Y + ts.BasisY.Z +
                        ts.BasisZ.X + ts.BasisZ.Y + ts.BasisZ.Z);
            int originKey = (int)(ts.Origin.X + ts.Origin.Y + ts.Origin.Z);

            // 【节点哈希数】
            Key = string.Format("{0}{1}{2}{3}{4}", matrixKey, originKey,
                _MaterialIndex, _GeometryIndex.Key, _GeometryIndex.Value);
        }

        #endregion

        #region--------JSON操作--------
        public JObject toJson()
        {
            JObject jo = new JObject();
            // This uses m_GeometryID, so setGeometryID or the int UpdataGeometryRef must have run
            // first.
            jo.Add("geometry", m_GeometryID);

            //【材质数据的传输】
            jo.Add("material", m_strMaterialID);

            // 变换矩阵的数据输出
            JArray matrix = new JArray();
            // Requires a non-null transform. The values are copied into the JSON array in the
            // order the converter returns them.
            foreach (double value in SoldaRio.Convert.MatrixAsDoubleArray(_GeometryTransform, false))
            {
                matrix.Add(value);
            }
            jo.Add("matrix", matrix);

            // A pattern entry is written only when its ID is non-empty. Its value has the form
            // ID_R_G_B, for example "P1_255_0_0".
            if (!string.IsNullOrEmpty(m_strFillPatternID))
            {
                jo.Add("FillPattern", m_strFillPatternID + "_" +
                    m_FillPatternColor.Red + "_" + m_FillPatternColor.Green + "_" +
                    m_FillPatternColor.Blue);
            }

            if (!string.IsNullOrEmpty(m_strBackgroundFillPatternID))
            {
                jo.Add("BackgroundFillPattern", m_strBackgroundFillPatternID + "_" +
                    m_BackgroundFillPatternColor.Red + "_" + m_BackgroundFillPatternColor.Green + "_" +
                    m_BackgroundFillPatternColor.Blue);
            }

            if (!string.IsNullOrEmpty(m_strLineID))
            {
                jo.Add("LinePattern", m_strLineID + "_" +
                    m_LineColor.Red + "_" + m_LineColor.Green + "_" +
                    m_LineColor.Blue);
            }

            return jo;
        }
        #endregion

        #region --------文件操作函数--------

        public static CollectWriter s_NodeWriter = null;
        private static readonly object s_LockNodeWriter = new object();
        /// <summary>
        /// 节点文件输出 【组合操作】
        /// </summary>
        public static void GroupEnd(int nCount)
        {
            lock (s_LockNodeWriter)
            {
                // nCount > 0 resets the writer's file counter and then ends the group. Zero
                // finishes the file and does not call GroupEnd. A negative count only ends the
                // group.
                if (nCount > 0) s_NodeWriter._JsonFileNum = 0;
                if (nCount == 0) s_NodeWriter.FinishFile();
                if (nCount != 0) s_NodeWriter.GroupEnd();
            }

        }

        public void NodeWriter()
        {
            // The JSON is built outside the lock. Only the write to the shared writer is
            // serialized.
            JObject jobject = this.toJson();
            lock (s_LockNodeWriter)
            {
                // The record is keyed by m_NodeID, so setNodeID should run before writing.
                s_NodeWriter.FlushOneData(m_NodeID.ToString(), jobject);
            }
        }

        public void CleanData()
        {
            Valued = false;
        }

        #endregion

        #region---------IDISPOSABLE方法---------
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Marks the node as no longer valued before its transform is disposed.
                CleanData();

                if (this._GeometryTransform != null)
                {
                    this._GeometryTransform.Dispose();
                    this._GeometryTransform = null;
                }
            }
        }
        ~NorsavanNode()
        {
            // Passing false skips all cleanup, so the transform is released only through
            // Dispose().
            Dispose(false);
        }
        #endregion
    }
}
