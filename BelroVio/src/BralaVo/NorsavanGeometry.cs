/*
 * Turns one Revit face, or a prebuilt triangle list, into a mesh whose points are shifted so their
 * centroid sits at the origin, in millimetres. RevitAPIRead may triangulate the face first.
 * GeometryExprot then creates a node, fills any missing points, UVs and facets, and calls
 * OnNodeItemEnd. OnNodeItemEnd composes the node's placement transform and registers the mesh with
 * EntityGeometryCollect. A matching earlier mesh is referenced instead of stored; otherwise a new
 * geometry ID is taken and the JSON is flushed through a writer shared by all instances, which
 * GroupEnd closes.
 */
using Autodesk.Revit.DB;
using QuadeZo;
using BelroVio;
using GaldaTro;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BralaVo
{
    public class NorsavanGeometry : IDisposable
    {
        /// <summary>
        /// The first instance creates the shared writer in DataCenter.TmpOutputDir; later instances
        /// reuse it.
        /// </summary>
        public NorsavanGeometry()
        {
            Valued = true;
            Rotate = Transform.Identity;
            if (s_GeometryWriter == null)
            {
                s_GeometryWriter = new CollectWriter("geometries", Int32.MaxValue, 1);
                s_GeometryWriter.SetFloderPath(DataCenter.TmpOutputDir);
            }
        }

        /// <summary>
        /// OnNodeItemEnd writes JSON only while this is true; CleanData clears it once the mesh
        /// turns out to be a duplicate.
        /// </summary>
        public bool Valued { get; set; }

        /// <summary>
        /// OnNodeItemBegin sets this to a translation by the negated centroid, so stored points are
        /// centred. OnNodeItemEnd swaps it for its inverse before building the node transform. If
        /// the converted centroid is (10, 0, 0), points shift by -10 in X and the inverse shifts
        /// them back by +10.
        /// </summary>
        public Transform Rotate { get; protected set; }

        /// <summary>
        /// Nodes that place this geometry; duplicates append their nodes here so FindSameNode can
        /// reuse an identical one.
        /// </summary>
        public List<NorsavanNode> m_ListNorsavanNode = new List<NorsavanNode>();
        public NorsavanNode m_node;
        /// <summary>
        /// Set from the global counter only for geometry that is not a repeat; it keys the JSON
        /// record.
        /// </summary>
        public int m_nGeometryID;

        private NorsavanFaceAndPolymesh m_faceAndPolymesh;

        private double m_dArea;
        /// <summary>
        /// Holds the distance between the corners of the face's UV bounding box.
        /// </summary>
        private double m_dPerimeter;

        /// <summary>
        /// Three indices into Points forming one triangle.
        /// </summary>
        public class Facet
        {
            public int V1 { get; private set; }
            public int V2 { get; private set; }
            public int V3 { get; private set; }

            public Facet(int V1, int V2, int V3)
            {
                this.V1 = V1;
                this.V2 = V2;
                this.V3 = V3;
            }
        }

        public class UVIndex
        {
            public int V1 { get; private set; }
            public int V2 { get; private set; }
            public int V3 { get; private set; }

            public UVIndex(int V1, int V2, int V3)
            {
                this.V1 = V1;
                this.V2 = V2;
                this.V3 = V3;
            }
        }

        /// <summary>
        /// Points, Normals, UVs and Facets stay null until OnNodeItemBegin allocates them, so the
        /// Add methods must not run before it.
        /// </summary>
        public List<XYZ> Points { get; private set; }
        internal void AddPoint(XYZ point) { Points.Add(point); }

        public List<XYZ> Normals { get; private set; }
        internal void AddNormal(XYZ normal) { Normals.Add(normal); }

        public List<UV> UVs { get; private set; }
        internal void AddUV(UV uv) { UVs.Add(uv); }

        public List<Facet> Facets { get; private set; }
        internal void AddFacet(Facet facet) { Facets.Add(facet); }

        public List<UVIndex> UVIndexs { get; private set; }
        internal void AddUV(UVIndex uvindex) { UVIndexs.Add(uvindex); }

        public static CollectWriter s_GeometryWriter = null;
        private static readonly object s_LockGeometryWriter = new object();
        private static readonly object s_LockAddGeometry = new object();

        /// <summary>
        /// Stays -1 unless RevitAPIRead filled the mesh from the face; GeometryExprot then skips
        /// rebuilding it.
        /// </summary>
        private int m_nIndex = -1;

        /// <summary>
        /// A positive count resets the writer's file counter and ends its group; zero finishes the
        /// current file; a negative count only ends the group. NorsavanNode.GroupEnd runs
        /// afterwards, outside the lock.
        /// </summary>
        public static void GroupEnd(int nCount)
        {
            if (s_GeometryWriter == null)
                return;


            lock (s_LockGeometryWriter)
            {
                if (nCount > 0)
                {
                    s_GeometryWriter._JsonFileNum = 0;
                }
                if (nCount == 0)
                {
                    s_GeometryWriter.FinishFile();
                }

                if (nCount != 0)
                {
                    s_GeometryWriter.GroupEnd();
                }
            }

            NorsavanNode.GroupEnd(nCount);
        }

        /// <summary>
        /// Area and bounding-box distance are stored for any face. Points and facets are added only
        /// when the material has no texture. A textured face leaves its lists empty and m_nIndex at
        /// -1, so GeometryExprot fills them from the polymesh data, which carries UVs.
        /// </summary>
        public void RevitAPIRead(NorsavanFaceAndPolymesh faceAndPolymesh)
        {
            m_faceAndPolymesh = faceAndPolymesh;
            Face face = faceAndPolymesh.m_face;
            Mesh mesh = null;
            if (face != null)
            {
                BoundingBoxUV bouningBox = face.GetBoundingBox();

                m_dArea = face.Area;
                m_dPerimeter = bouningBox.Min.DistanceTo(bouningBox.Max);

                mesh = face.Triangulate();
                if (mesh != null)
                {
                    if (mesh.Vertices.Count != 0)
                    { 
                        IList<XYZ> pointList = mesh.Vertices;
                        // Clearing this stops GeometryExprot from calling OnNodeItemBegin again,
                        // which would reallocate the lists and recompute Rotate.
                        m_bIsMeshDirectly = false;
                        
                        OnNodeItemBegin(pointList.ToList(), mesh.NumTriangles);

                        if (!NorsavanMaterial.GetHasTexture(m_faceAndPolymesh.m_strMaterialID))
                        {
                            foreach (XYZ p in pointList)
                            {
                                AddPoint(Rotate.OfPoint(NorsavanAlgebra.Feet2mm(p)));
                            }
                            for (int i = 0; i < mesh.NumTriangles; i++)
                            {
                                MeshTriangle mMeshTriangle = mesh.get_Triangle(i);
                                AddFacet(new Facet((int)mMeshTriangle.get_Index(0),
                                    (int)mMeshTriangle.get_Index(1),
                                    (int)mMeshTriangle.get_Index(2)));
                            }

                            m_nIndex = faceAndPolymesh.m_nIndex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// dupTime is passed through to the mesh counter.
        /// </summary>
        public void GeometryExprot(int dupTime)
        {
            m_node = new NorsavanNode();

            if (m_faceAndPolymesh.patterns != null)
                m_node.NodeExprot(m_faceAndPolymesh.m_strMaterialID, m_faceAndPolymesh.patterns);
            else
                m_node.NodeExprot(m_faceAndPolymesh.m_strMaterialID);

            // The face was already fully read, so only the finishing step remains.
            if (m_nIndex != -1)
            {
                OnNodeItemEnd(m_dArea, m_dPerimeter, m_nIndex, dupTime);
                return;
            }
            Face face = m_faceAndPolymesh.m_face;          

            // Only a polymesh with no face reaches here unallocated; face-based input was
            // allocated in RevitAPIRead.
            if (m_bIsMeshDirectly)
            {
                OnNodeItemBegin(m_faceAndPolymesh.m_ListPoints, m_faceAndPolymesh.m_ListFaceNode.Count);
            }

            // Polymesh facet indices refer to its own point list, so they are offset by the points
            // already stored. With 4 existing points, a triangle (0, 1, 2) becomes (4, 5, 6); on
            // the textured-face path the list is empty and the offset is 0.
            int nCountOfPoint = 0;
            if(Points != null)
                nCountOfPoint = Points.Count();

            foreach (XYZ p in m_faceAndPolymesh.m_ListPoints)
            {
                AddPoint(Rotate.OfPoint(NorsavanAlgebra.Feet2mm(p)));
            }

            if (NorsavanMaterial.GetHasTexture(m_faceAndPolymesh.m_strMaterialID))
            {
                foreach (UV uv in m_faceAndPolymesh.m_ListUVs)
                {
                    AddUV(uv);
                }
            }
            foreach (TriangleFaceNode tf in m_faceAndPolymesh.m_ListFaceNode)
            {
                var v1 = nCountOfPoint + tf.V1;
                var v2 = nCountOfPoint + tf.V2;
                var v3 = nCountOfPoint + tf.V3;

                AddFacet(new Facet(v1, v2, v3));

            }
            if (m_bIsMeshDirectly)
            {
                OnNodeItemEnd(0, 0, m_faceAndPolymesh.m_nIndex, dupTime);
                return;
            }

            if (face != null)
            {
                OnNodeItemEnd(m_dArea, m_dPerimeter, m_faceAndPolymesh.m_nIndex, dupTime);
            }
        }

        /// <summary>
        /// Finishes a mesh: sets up the placement transform, registers it for deduplication and
        /// writes it if it is unique.
        /// </summary>
        protected void OnNodeItemEnd(double area, double perimeter, int nIndex, int dupTime)
        {
            // Copies the component's transform and converts only its origin to millimetres.
            Transform orinTrans = new Transform(m_faceAndPolymesh.m_norsavanComponent.ActiveTransform);
            orinTrans.Origin = NorsavanAlgebra.Feet2mm(orinTrans.Origin);

            // The node transform becomes component transform times the inverse centring, so the
            // centred points land back where the element is.
            SetTransform(Rotate.Inverse);
            m_node.SetNodeTransform(orinTrans.Multiply(Rotate) );
            
            GeoetryItemEnd();
            // Serialises grouping and the static geometry ID counter across threads.
            lock (s_LockAddGeometry)
            {
                // Counts facets once per copy; 12 facets with dupTime 2 add 36.
                ExportMonitor.IncMeshNum(this.Facets.Count*(dupTime+1));
                AddGeoetryItem(this,
                    0,
                    Points.Count,
                    Facets.Count,
                    area,
                    perimeter,
                    orinTrans,
                    UVs.Count);
            }

            // False when AddGeoetryItem found a repeat, so only unique geometry reaches the file.
            if (Valued)
            {
                JObject jo = toJson();
                lock (s_LockGeometryWriter)
                {
                    s_GeometryWriter.FlushOneData(m_nGeometryID.ToString(), jo);
                }
            }
        }

        /// <summary>
        /// Groups the mesh with others of equal counts and measures. If the group already has
        /// members and CheckRepatGeometry finds a match, the node is pointed at that geometry with
        /// the returned relative transform.
        /// </summary>
        public void AddGeoetryItem(NorsavanGeometry geoItem, int materialIx, int pointNum,
            int facetNum, double area, double perimeter, Transform familyTransform, int uvNum)
        {
            int nGroupID = EntityGeometryCollect.Instance.JoinTheGroup(geoItem,  pointNum,
            facetNum, area, perimeter, uvNum);
            if (EntityGeometryCollect.Instance.GetNumberInTheGroup(nGroupID) != 1)
            {
                Transform differTransform = Transform.Identity;
                NorsavanGeometryItemGroup norsavanGeometryItemGroup = EntityGeometryCollect.Instance.GetTheGroup(nGroupID);

                int nRepeatIndex = EntityGeometryCollect.Instance.CheckRepatGeometry(norsavanGeometryItemGroup, ref differTransform);
                
                if (nRepeatIndex != -1)
                {
                    NorsavanGeometry similarGeometry = EntityGeometryCollect.Instance.getGeometry(nGroupID, nRepeatIndex);
                    m_node.UpdataGeometryRef(similarGeometry.m_node.m_GeometryID, differTransform);

                    // The repeat's own data is not needed; this also clears Valued so no JSON is
                    // written.
                    CleanData();

                    // Drops the group's last entry, which the lookup above fetched along with the
                    // rest of the group.
                    norsavanGeometryItemGroup.RemoveItem(norsavanGeometryItemGroup.ItemNum() - 1);

                    // An identical node under the original is reused; otherwise the new node is
                    // written and recorded there for later matches.
                    NorsavanNode norsavanNode = FindSameNode(similarGeometry.m_ListNorsavanNode, m_node);
                    if ( norsavanNode == null)
                    {
                        m_node.setNodeID();
                        m_node.NodeWriter();

                        similarGeometry.m_ListNorsavanNode.Add(m_node);
                        m_faceAndPolymesh.m_norsavanComponent.AddNode(m_node.m_NodeID);
                    }
                    else
                    {
                        m_node.Dispose();
                        m_node = null;

                        m_faceAndPolymesh.m_norsavanComponent.AddNode(norsavanNode.m_NodeID);
                    }
                    return;
                }
            }

            // Reached for a mesh with no match, including one alone in its group; it takes the
            // next global geometry ID.
            m_nGeometryID = NorsavanManagerElementGroup.s_nGeometryID++;
            m_node.setGeometryID(m_nGeometryID);

            m_node.setNodeID();
            m_node.NodeWriter();

            m_ListNorsavanNode.Add(m_node);
            m_faceAndPolymesh.m_norsavanComponent.AddNode(m_node.m_NodeID);
        }

        /// <summary>
        /// Returns the first node reporting IsNodeSame, or null for an empty list or no match.
        /// </summary>
        NorsavanNode FindSameNode(List<NorsavanNode> listNorsavanNode, NorsavanNode norsavanNode)
        {
            foreach(NorsavanNode node in listNorsavanNode)
            {
                if (node.IsNodeSame(norsavanNode))
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Allocates fresh lists sized to the point count and computes the centring transform from
        /// the raw points. Normals gets capacity 0 and nothing here fills it. Always returns true.
        /// </summary>
        protected bool OnNodeItemBegin(IList<XYZ> points, int facetNum)
        {
            int pointCount = points.Count;
            this.Points = new List<XYZ>(pointCount);
            this.Normals = new List<XYZ>(0);
            this.UVs = new List<UV>(pointCount);
            this.Facets = new List<Facet>(pointCount);

            Transform TFRotate = Transform.Identity;
            XYZ centroid = NorsavanTransfer.GetCentroid(points);
            TFRotate.Origin = centroid.Negate();
            Rotate = new Transform(TFRotate);
            // The centroid is in feet, so the translation is converted to match the converted
            // points.
            Rotate.Origin = NorsavanAlgebra.Feet2mm(Rotate.Origin);
            TFRotate.Dispose();

            return true;
        }

        
        /// <summary>
        /// Trims spare UV capacity, which was sized to the point count before UVs were known.
        /// </summary>
        public void GeoetryItemEnd()
        {
            UVs.TrimExcess();
        }
       
        public void SetTransform(Transform t)
        {
            Rotate = new Transform(t);
        }

        /// <summary>
        /// Empties and trims all lists and forgets the nodes; used both after a duplicate is found
        /// and on disposal.
        /// </summary>
        public void CleanData()
        {
            if (this.Points != null)
            {
                this.Points.Clear();
                this.Points.TrimExcess();
            }
            if (this.Normals != null)
            {
                this.Normals.Clear();
                this.Normals.TrimExcess();
            }
            if (this.UVs != null)
            {
                this.UVs.Clear();
                this.UVs.TrimExcess();
            }
            if (this.Facets != null)
            {
                this.Facets.Clear();
                this.Facets.TrimExcess();
            }
            if (m_ListNorsavanNode!= null)
            {
                m_ListNorsavanNode.Clear();
            }
            this.Valued = false;

        }

        private bool m_bIsMeshDirectly = true;

        /// <summary>
        /// Flattens the mesh into arrays: three numbers per point and per normal, two per UV, and
        /// three indices per facet. Two points give six positions.
        /// </summary>
        public JObject toJson()
        {
            JObject jo = new JObject();
            jo.Add("type", "MESH");

            JArray positions = new JArray();
            for (int i = 0; i < Points.Count; i++)
            {
                XYZ p = Points[i];
                positions.Add(p.X);
                positions.Add(p.Y);
                positions.Add(p.Z);
            }
            jo.Add("positions", positions);


            JArray uvs = new JArray();
            foreach (UV uv in UVs)
            {
                uvs.Add(uv.U);
                uvs.Add(uv.V);
            }
            jo.Add("uv", uvs);

            JArray normals = new JArray();
            foreach (XYZ n in Normals)
            {
                normals.Add(n.X);
                normals.Add(n.Y);
                normals.Add(n.Z);
            }
            jo.Add("normals", normals);

            JArray faces = new JArray();
            foreach (Facet f in Facets)
            {
                faces.Add(f.V1);
                faces.Add(f.V2);
                faces.Add(f.V3);
            }
            jo.Add("indices", faces);
            return jo;
        }

        #region override Dispose
        /// <summary>
        /// Clears the node's data before this object's own lists.
        /// </summary>
        public void Dispose()
        {
            if(m_node != null)
            {
                m_node.CleanData();
            }
            
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanData();
            }
        }

        /// <summary>
        /// Clears the lists as Dispose does but leaves m_node untouched.
        /// </summary>
        ~NorsavanGeometry()
        {
            Dispose(true);
        }
        #endregion
    }
}
