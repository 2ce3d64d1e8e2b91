// A stand-in for the host's API (Revit), not the real thing: vectors and transforms compute for
// real; geometry objects hold what the host program gives them (no geometry kernel).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        private const double Tolerance = 1.0e-9;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public bool IsZeroLength() => GetLength() <= Tolerance;
        public XYZ Normalize() => IsZeroLength() ? Zero : this / GetLength();
        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double AngleTo(XYZ v) => Math.Acos(Math.Max(-1, Math.Min(1, Normalize().DotProduct(v.Normalize()))));
        public bool IsAlmostEqualTo(XYZ v) => IsAlmostEqualTo(v, Tolerance);
        public bool IsAlmostEqualTo(XYZ v, double tolerance) => Math.Abs(X - v.X) <= tolerance && Math.Abs(Y - v.Y) <= tolerance && Math.Abs(Z - v.Z) <= tolerance;

        public override bool Equals(object obj) => obj is XYZ && ((XYZ)obj).X == X && ((XYZ)obj).Y == Y && ((XYZ)obj).Z == Z;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; private set; }
        public double V { get; private set; }

        public static UV Zero => new UV(0, 0);

        public double DotProduct(UV v) => U * v.U + V * v.V;
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(UV p) => Math.Sqrt((U - p.U) * (U - p.U) + (V - p.V) * (V - p.V));
        public bool IsAlmostEqualTo(UV v) => Math.Abs(U - v.U) <= 1.0e-9 && Math.Abs(V - v.V) <= 1.0e-9;
    }

    /// <summary>
    /// An affine map: the three basis vectors are the columns, Origin the translation.
    /// </summary>
    public class Transform
    {
        private readonly XYZ[] m_basis = { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ };

        public Transform(Transform source)
        {
            m_basis = (XYZ[])source.m_basis.Clone();
            Origin = source.Origin;
        }

        private Transform()
        {
        }

        /// <summary>
        /// A new transform at each call, so changing it changes no other.
        /// </summary>
        public static Transform Identity => new Transform();

        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX => m_basis[0];
        public XYZ BasisY => m_basis[1];
        public XYZ BasisZ => m_basis[2];

        public XYZ get_Basis(int index) => m_basis[index];
        public void set_Basis(int index, XYZ basis) => m_basis[index] = basis;

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public Transform Multiply(Transform right)
        {
            Transform result = new Transform();
            for (int i = 0; i < 3; i++)
            {
                result.m_basis[i] = OfVector(right.m_basis[i]);
            }
            result.Origin = OfPoint(right.Origin);
            return result;
        }

        /// <summary>
        /// Throws for a transform that cannot be inverted.
        /// </summary>
        public Transform Inverse
        {
            get
            {
                XYZ r0 = BasisY.CrossProduct(BasisZ);
                XYZ r1 = BasisZ.CrossProduct(BasisX);
                XYZ r2 = BasisX.CrossProduct(BasisY);
                double det = BasisX.DotProduct(r0);
                if (Math.Abs(det) < 1.0e-12)
                {
                    throw new InvalidOperationException("The transform is not invertible.");
                }
                r0 = r0 / det;
                r1 = r1 / det;
                r2 = r2 / det;
                Transform result = new Transform();
                result.m_basis[0] = new XYZ(r0.X, r1.X, r2.X);
                result.m_basis[1] = new XYZ(r0.Y, r1.Y, r2.Y);
                result.m_basis[2] = new XYZ(r0.Z, r1.Z, r2.Z);
                result.Origin = result.OfVector(Origin).Negate();
                return result;
            }
        }

        public bool AlmostEqual(Transform other)
        {
            return Origin.IsAlmostEqualTo(other.Origin) && Enumerable.Range(0, 3).All(i => m_basis[i].IsAlmostEqualTo(other.m_basis[i]));
        }

        /// <summary>
        /// A rotation by angle (radians, right-handed) about axis through the origin.
        /// </summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            Transform result = new Transform();
            for (int i = 0; i < 3; i++)
            {
                XYZ v = new Transform().m_basis[i];
                result.m_basis[i] = v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            }
            result.Origin = point - result.OfVector(point);
            return result;
        }

        public void Dispose()
        {
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class BoundingBoxUV
    {
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max)
        {
            MinimumPoint = min;
            MaximumPoint = max;
        }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        public bool ContainsOtherOutline(Outline other, double tolerance)
        {
            XYZ lo = other.MinimumPoint - MinimumPoint;
            XYZ hi = MaximumPoint - other.MaximumPoint;
            return Math.Min(Math.Min(lo.X, lo.Y), lo.Z) >= -tolerance && Math.Min(Math.Min(hi.X, hi.Y), hi.Z) >= -tolerance;
        }
    }

    public enum ViewDetailLevel
    {
        Coarse,
        Medium,
        Fine
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public View View { get; set; }
    }

    public class GeometryObject
    {
        public void Dispose()
        {
        }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> m_objects;

        public GeometryElement(params GeometryObject[] objects)
        {
            m_objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => m_objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        /// <summary>
        /// Nothing in the stub sets Symbol or SymbolGeometry, so both stay null and
        /// GetInstanceGeometry returns null. In Revit they give the instance's type and its
        /// geometry.
        /// </summary>
        public ElementType Symbol { get; private set; }
        public GeometryElement SymbolGeometry { get; private set; }

        /// <summary>
        /// The stand-in holds no instance transform, so this is the symbol geometry as it is.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => SymbolGeometry;
    }

    /// <summary>
    /// Made of faces; it counts three edges for each triangle of its faces.
    /// </summary>
    public class Solid : GeometryObject
    {
        public Solid(params Face[] faces)
        {
            Faces = new FaceArray(faces);
            Edges = new EdgeArray { Size = faces.Where(f => f.Mesh != null).Sum(f => 3 * f.Mesh.NumTriangles) };
        }

        public FaceArray Faces { get; private set; }
        public EdgeArray Edges { get; private set; }
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> m_faces;

        public FaceArray(IEnumerable<Face> faces)
        {
            m_faces = faces.ToList();
        }

        public int Size => m_faces.Count;

        public IEnumerator GetEnumerator() => m_faces.GetEnumerator();
    }

    public class EdgeArray
    {
        public int Size { get; set; }
    }

    /// <summary>
    /// A face holds the mesh it was given: Triangulate returns it, Area is its triangles' area.
    /// There is no surface to project onto, so Project returns null.
    /// </summary>
    public class Face : GeometryObject
    {
        public Face(Mesh mesh, ElementId materialId)
        {
            Mesh = mesh;
            MaterialElementId = materialId;
        }

        public Mesh Mesh { get; private set; }
        public ElementId MaterialElementId { get; set; }
        public BoundingBoxUV BoundingBox { get; set; } = new BoundingBoxUV();

        public double Area => Mesh == null ? 0 : Enumerable.Range(0, Mesh.NumTriangles).Sum(i => Mesh.get_Triangle(i).Area());

        public Mesh Triangulate() => Mesh;
        /// <summary>
        /// levelOfDetail is ignored. In Revit a value from 0 to 1 sets how finely the face is
        /// triangulated, but here every call gives back the same held mesh.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Mesh;
        public BoundingBoxUV GetBoundingBox() => BoundingBox;
        public IntersectionResult Project(XYZ point) => null;
    }

    public class IntersectionResult
    {
        public UV UVPoint { get; set; }
    }

    /// <summary>
    /// Vertices and triangles; indices come in threes, one triple per triangle.
    /// </summary>
    public class Mesh
    {
        private readonly int[] m_indices;

        public Mesh(IList<XYZ> vertices, params int[] indices)
        {
            Vertices = vertices.ToList();
            m_indices = indices;
        }

        public IList<XYZ> Vertices { get; private set; }
        public int NumTriangles => m_indices.Length / 3;

        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, m_indices[3 * index], m_indices[3 * index + 1], m_indices[3 * index + 2]);
    }

    public class MeshTriangle
    {
        private readonly Mesh m_mesh;
        private readonly int[] m_indices;

        internal MeshTriangle(Mesh mesh, params int[] indices)
        {
            m_mesh = mesh;
            m_indices = indices;
        }

        public uint get_Index(int index) => (uint)m_indices[index];

        internal double Area() => (Vertex(1) - Vertex(0)).CrossProduct(Vertex(2) - Vertex(0)).GetLength() / 2;
        private XYZ Vertex(int index) => m_mesh.Vertices[m_indices[index]];
    }
}
