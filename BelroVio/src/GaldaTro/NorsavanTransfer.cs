/*
 * Computes rigid rotations and planar texture coordinates for Revit geometry. GetMutixTransform
 * fits a rotation between paired point lists by SVD, and CheckTransform confirms that it maps each
 * point onto its partner; the MatrxFromVec2Vet overloads turn one direction onto another.
 * CalculateUVThreeJS projects a mesh onto the axis plane that best faces its first non-degenerate
 * triangle, recording each vertex through SetUV, which widens the static U and V bounds that are
 * then used to shift the coordinates. The protected helpers build the translation and rotations
 * that bring a face's centroid to the origin, its normal to +Z and a chosen point onto +X.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MathNet;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

using UV = Autodesk.Revit.DB.UV;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace GaldaTro
{
    class NorsavanTransfer
    {
        /// <summary>
        /// Bounds of the UVs SetUV has stored, shared by all calls; CalculateUVThreeJS resets them
        /// to these max/min sentinels before its first SetUV call, so the first stored value sets
        /// both ends.
        /// </summary>
        static double lowU = double.MaxValue;
        static double higU = double.MinValue;
        static double lowV = double.MaxValue;
        static double higV = double.MinValue;

        /// <summary>
        /// Arithmetic mean of the points, e.g. (0,0,0) and (2,4,6) give (1,2,3); an empty list
        /// divides zero by zero and gives NaN in every coordinate.
        /// </summary>
        public static XYZ GetCentroid(IList<XYZ> lst)
        {
            double cx = 0, cy = 0, cz = 0;
            int size = lst.Count;
            foreach (var point in lst)
            {
                cx = cx + point.X;
                cy = cy + point.Y;
                cz = cz + point.Z;
            }
            return new XYZ(cx / size, cy / size, cz / size);
        }

        /// <summary>
        /// Fits the rotation about the origin that best maps each A[i] to B[i] by the Kabsch
        /// construction: H sums the outer products a·bᵀ, and its SVD H = U·S·Vᵀ gives R = V·Uᵀ.
        /// Points are not centred first and the origin stays zero, so both lists must already be
        /// centred on the origin; B needs at least as many points as A.
        /// </summary>
        public static Transform GetMutixTransform(List<XYZ> A, List<XYZ> B)
        {
            // 取SVD分解
            double H11 = 0.0, H12 = 0.0, H13 = 0.0, H21 = 0.0, H22 = 0.0, H23 = 0.0, H31 = 0.0, H32 = 0.0, H33 = 0.0;
            int pointCount = A.Count;

            if (pointCount == 0)
            {
                return Transform.Identity;
            }

            // Samples about a tenth of the pairs, but at least 20, or all of them if there are
            // fewer: 1000 points give stride 10 and 100 samples, 50 points give 50/20 = 2 and 25
            // samples, 5 points give 5/5 = 1 and all five.
            int stride = (int)(pointCount * 0.1);
            if (stride < 20)
                stride = Math.Min(20, pointCount);
             stride = pointCount / stride;

            for (int i = 0; i < pointCount; i += stride)
            {
                XYZ a = A[i];
                XYZ b = B[i];

                H11 = H11 + a.X * b.X;
                H12 = H12 + a.X * b.Y;
                H13 = H13 + a.X * b.Z;
                H21 = H21 + a.Y * b.X;
                H22 = H22 + a.Y * b.Y;
                H23 = H23 + a.Y * b.Z;
                H31 = H31 + a.Z * b.X;
                H32 = H32 + a.Z * b.Y;
                H33 = H33 + a.Z * b.Z;
            }
            MathNet.Numerics.LinearAlgebra.Matrix<double> matrix = MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.OfArray(new double[,] {
                {H11, H12, H13},
                {H21, H22, H23},
                {H31, H32, H33} });

            MathNet.Numerics.LinearAlgebra.Factorization.Svd<double> svd = matrix.Svd(true);
            //svd

            Matrix<double> S2 = svd.VT.Transpose();
            Matrix<double> S1 = svd.U.Transpose();
            // S2 is V and S1 is Uᵀ, so R = V·Uᵀ.
            Matrix<double> R = S2 * S1;
            // A negative determinant means R is a reflection; negating V's third column, which is
            // paired with the smallest singular value because MathNet sorts them in descending
            // order, gives the nearest proper rotation.
            if (R.Determinant() < 0)
            {
                S2[0, 2] *= -1;
                S2[1, 2] *= -1;
                S2[2, 2] *= -1;

                R = S2 * S1;
            }

            // For a rotation the inverse is the transpose, so copying the inverse's rows into the
            // bases puts R's columns there, and the transform maps a onto R·a.
            R = R.Inverse();
            Transform t = Transform.Identity;
            t.set_Basis(0, new XYZ(R[0, 0], R[0, 1], R[0, 2]));
            t.set_Basis(1, new XYZ(R[1, 0], R[1, 1], R[1, 2]));
            t.set_Basis(2, new XYZ(R[2, 0], R[2, 1], R[2, 2]));

            // Raises the export monitor's counter once per fitted transform.
            BelroVio.ExportMonitor.IncCheckRepeadTimes(1);
            return t;
        }

        /// <summary>
        /// True only if every A[i], mapped by the transform, lies within IsAlmostEqualTo's default
        /// tolerance of B[i]; it stops at the first mismatch, an empty A passes, and the monitor
        /// counter is raised only on success.
        /// </summary>
        public static bool CheckTransform(List<XYZ> A, List<XYZ> B, Transform transform)
        {
            XYZ tpoint = XYZ.Zero;
            for (int i = 0; i < A.Count; i++)
            {
                tpoint = transform.OfPoint(A[i]);
                if (!B[i].IsAlmostEqualTo(tpoint))
                {
                    return false;
                }
            }

            BelroVio.ExportMonitor.IncBiuTimes(1);
            return true;
        }


        /// <summary>
        /// Three cases: equal directions give the identity, opposite ones give a half-turn built
        /// below, and any other pair gives a rotation by their angle about their cross product.
        /// </summary>
        public static Transform MatrxFromVec2Vet(XYZ from, XYZ to)
        {
            // Only the directions count, so vectors of different lengths compare as directions.
            from = from.Normalize();
            to = to.Normalize();
            if (from.IsAlmostEqualTo(to))
            {
                return Transform.Identity;
            }
            if (from.IsAlmostEqualTo(to.Negate()))
            {

                Transform target = Transform.Identity;
                double x = 0, y = 0, z = 0;
                // The helper axis a is the one where from has its smallest absolute component, so
                // a stays far from ±from and neither u nor v below has near-zero length.
                if (Math.Abs(from.X) < Math.Abs(from.Y))
                {
                    if (Math.Abs(from.X) < Math.Abs(from.Z))
                        x = 1;
                    else
                        z = 1;
                }
                else if
                    (Math.Abs(from.Y) < Math.Abs(from.Z))
                    y = 1;
                else
                    z = 1;
                XYZ a = new XYZ(x, y, z);


                // The matrix is the product of two Householder reflections, across the planes
                // normal to u = a − from and v = a − to. Since to = −from, u·v = |a|² − |from|² =
                // 0, so the product is a half-turn. E.g. from (0,0,1) gives a = (0,1,0), uu = vv =
                // 2 and factor2 = 0, and the result is diag(1,−1,−1), a half-turn about X.
                XYZ u = a - from;
                double uu = u.DotProduct(u);

                XYZ v = a - to;
                double vv = v.DotProduct(v);
                double factor0 = 2.0f / uu, factor1 = 2.0f / vv;
                double factor2 = factor0 * factor1 * u.DotProduct(v);

                double[] firstVec = { u.X, u.Y, u.Z };
                double[] secondVec = { v.X, v.Y, v.Z };
                double[] matrix = new double[16];

                // iterate over columns
                for (uint i = 0; i < 3; i++)
                {
                    // iterate over rows
                    for (uint j = 0; j < 3; j++)
                    {
                        // A half-turn's matrix is symmetric, so reading the array as rows or as
                        // columns gives the same bases.
                        matrix[i * 4 + j] = factor2 * secondVec[i] * firstVec[j] - factor1 * secondVec[i] * secondVec[j] - factor0 * firstVec[i] * firstVec[j];
                    }
                    matrix[i * 4 + i] += 1;
                }

                target.set_Basis(0, new XYZ(matrix[0], matrix[1], matrix[2]));
                target.set_Basis(1, new XYZ(matrix[4], matrix[5], matrix[6]));
                target.set_Basis(2, new XYZ(matrix[8], matrix[9], matrix[10]));
                return target;
            }

            // Both vectors have length 1 here, so the divisions leave the cosine unchanged; the
            // axis from × to makes the right-handed turn by theta carry from onto to.
            double theta = (Math.Acos(from.DotProduct(to) / from.GetLength() / to.GetLength()));
            return Transform.CreateRotation(from.CrossProduct(to).Normalize(), theta);
        }

        /// <summary>
        /// The angle from acos has no sign, so the turn about +Z is always counterclockwise by the
        /// unsigned angle between the vectors; the vectors are not normalized, and their lengths
        /// enter only the cosine ratio.
        /// </summary>
        public static Transform MatrxFromVec2Vet(UV from, UV to)
        {
            if (from.IsAlmostEqualTo(to))
            {
                return Transform.Identity;
            }

            double theta = (Math.Acos(from.DotProduct(to) / from.GetLength() / to.GetLength()));
            return Transform.CreateRotation(new XYZ(0, 0, 1), theta);
        }

        /// <summary>
        /// Each vertex but the last gets as its UV the last vertex minus itself, projected onto
        /// (Y,Z) for a normal equal to BasisX, onto (X,Z) for BasisY and onto (X,Y) otherwise; the
        /// last vertex gets UV.Zero. UVs is appended to, not cleared. E.g. (0,0,0),(1,2,3),(4,5,6)
        /// with BasisZ give (4,5),(3,3),(0,0), and an empty list yields just UV.Zero.
        /// </summary>
        public static void CalculateUV(IList<XYZ> MeshVertices, XYZ normal, List<UV> UVs)
        {
            List<UV> vertexUVs = new List<UV>();
            var u = 0.0;
            var minU = 0.0;
            var v = 0.0;
            var minV = 0.0;
            for (int i = 0; i < MeshVertices.Count - 1; i++)
            {
                var x = 0.0;
                var y = 0.0;

                if (normal.Equals(XYZ.BasisX))
                {
                    x = MeshVertices.Last().Y - MeshVertices[i].Y;//xMax水平方向的值
                    if (x > u)
                    {
                        u = x;
                    }
                    else if (x < minU)
                    {
                        minU = x;
                    }

                    y = MeshVertices.Last().Z - MeshVertices[i].Z;//xMax垂直板高度的值
                    if (y > v)
                    {
                        v = y;
                    }
                    else if (y < minV)
                    {
                        minV = y;
                    }

                }
                else if (normal.Equals(XYZ.BasisY))
                {

                    x = MeshVertices.Last().X - MeshVertices[i].X;//xMax水平方向的值
                    if (x > u)
                    {
                        u = x;
                    }
                    else if (x < minU)
                    {
                        minU = x;
                    }

                    y = MeshVertices.Last().Z - MeshVertices[i].Z;//xMax垂直板高度的值
                    if (y > v)
                    {
                        v = y;
                    }
                    else if (y < minV)
                    {
                        minV = y;
                    }
                }
                else if (normal.Equals(XYZ.BasisZ))
                {
                    x = MeshVertices.Last().X - MeshVertices[i].X;//与X轴正方向平行的
                    if (x > u)
                    {
                        u = x;
                    }
                    else if (x < minU)
                    {
                        minU = x;
                    }

                    y = MeshVertices.Last().Y - MeshVertices[i].Y;//跟Y轴正方向平行的
                    if (y > v)
                    {
                        v = y;
                    }
                    else if (y < minV)
                    {
                        minV = y;
                    }
                }
                else
                {
                    x = MeshVertices.Last().X - MeshVertices[i].X;
                    if (x > u)
                    {
                        u = x;
                    }
                    else if (x < minU)
                    {
                        minU = x;
                    }

                    y = MeshVertices.Last().Y - MeshVertices[i].Y;
                    if (y > v)
                    {
                        v = y;
                    }
                    else if (y < minV)
                    {
                        minV = y;
                    }
                }
                vertexUVs.Add(new UV(x, y));//根据上面的值填充至UV数组
            }

            for (int i = 0; i < MeshVertices.Count - 1; i++)
            {
                UVs.Add(vertexUVs[i]);
            }

            UVs.Add(UV.Zero);
        }


        /// <summary>
        /// Produces one UV per mesh vertex, in vertex order, appended to outUVs.
        /// </summary>
        public static void CalculateUVThreeJS(Mesh mesh, ref List<UV> outUVs)
        {
            // The bounds are widened by SetUV for this mesh alone.
            lowU = lowV = double.MaxValue;
            higU = higV = double.MinValue;
            int iTri = 0;
            UV[] uvs = new UV[mesh.Vertices.Count];

            XYZ normal = XYZ.Zero;
            for (iTri = 0; iTri < mesh.NumTriangles; iTri++)
            {
                MeshTriangle triangle = mesh.get_Triangle(iTri);

                int p1 = (int)triangle.get_Index(0);
                int p2 = (int)triangle.get_Index(1);
                int p3 = (int)triangle.get_Index(2);

                XYZ v1, v2, v3;

                v1 = mesh.Vertices[p1];
                v2 = mesh.Vertices[p2];
                v3 = mesh.Vertices[p3];

                XYZ f1 = v2 - v1;
                XYZ f2 = v3 - v1;

                // The normal comes from the first triangle whose edges give a non-zero cross
                // product and is then kept for the whole mesh, so all triangles use one
                // projection; absolute values make opposite-facing normals choose the same plane.
                if (normal.IsZeroLength())
                {
                    normal = f1.CrossProduct(f2);
                    normal = new XYZ(Math.Abs(normal.Normalize().X), Math.Abs(normal.Normalize().Y), Math.Abs(normal.Normalize().Z));
                }
                // On an exact tie between the largest components (e.g. a 45° normal) the earlier
                // axis wins.
                if ((normal.X >= normal.Y && normal.X >= normal.Z))
                {
                    SetUV(uvs, mesh, p1, new UV(mesh.Vertices[p1].Z, mesh.Vertices[p1].Y));
                    SetUV(uvs, mesh, p2, new UV(mesh.Vertices[p2].Z, mesh.Vertices[p2].Y));
                    SetUV(uvs, mesh, p3, new UV(mesh.Vertices[p3].Z, mesh.Vertices[p3].Y));
                }
                else if (normal.Y >= normal.Z)
                {
                    SetUV(uvs, mesh, p1, new UV(mesh.Vertices[p1].X, mesh.Vertices[p1].Z));
                    SetUV(uvs, mesh, p2, new UV(mesh.Vertices[p2].X, mesh.Vertices[p2].Z));
                    SetUV(uvs, mesh, p3, new UV(mesh.Vertices[p3].X, mesh.Vertices[p3].Z));
                }
                else
                {
                    SetUV(uvs, mesh, p1, new UV(mesh.Vertices[p1].X, mesh.Vertices[p1].Y));
                    SetUV(uvs, mesh, p2, new UV(mesh.Vertices[p2].X, mesh.Vertices[p2].Y));
                    SetUV(uvs, mesh, p3, new UV(mesh.Vertices[p3].X, mesh.Vertices[p3].Y));
                }
            }

            // lowU..higV are static fields that SetUV widens; they span this mesh's UVs.
            var ratioU = (lowU - higU) * -1;
            var ratioV = (lowV - higV) * -1;

            // With both ratios at −1, each output is low minus the value: U spanning 2..5 gives 0
            // for 2 and −3 for 5.
            ratioU = -1.0;
            ratioV = -1.0;
            var moveU = 0 - lowU;
            var moveV = 0 - lowV;

            // A vertex no triangle gave a UV, e.g. one no triangle uses, gets (0,0).
            foreach (var uv in uvs)
            {
                outUVs.Add(uv == null ? new UV(0, 0) : new UV((uv.U + moveU) / ratioU, (uv.V + moveV) / ratioV));
            }

        }

        /// <summary>
        /// The first UV given for a vertex is kept and widens the static bounds. A later, different
        /// UV for the same vertex replaces it with (0,0) without narrowing the bounds, and later
        /// calls then compare against (0,0).
        /// </summary>
        protected static void SetUV(UV[] uvs, Mesh mesh, int index, UV uv)
        {
            if (uvs[index] == null)
            {

                uvs[index] = uv;

                if (lowU > uv.U)
                {
                    lowU = uv.U;
                }
                if (higU < uv.U)
                {
                    higU = uv.U;
                }

                if (lowV > uv.V)
                {
                    lowV = uv.V;
                }
                if (higV < uv.V)
                {
                    higV = uv.V;
                }
            }
            else if (!uvs[index].IsAlmostEqualTo(uv))
            {
                uvs[index] = new UV(0, 0);
            }
        }

        /// <summary>
        /// Returns a translation vector, not a transform: adding it to each vertex moves the mesh's
        /// mean vertex to the origin.
        /// </summary>
        protected XYZ GetTransformToZero(Mesh mesh)
        {
            return GetCentroid(mesh.Vertices.ToList()).Negate();
        }

        /// <summary>
        /// Rotation about the origin that carries faceNormal onto +Z, using normal × Z as the axis
        /// and the angle between them. For ±Z the cross product is zero, so X is used, giving no
        /// turn for +Z and a half-turn for −Z. E.g. (1,0,0) gives axis (0,−1,0) and 90°, which
        /// takes it to (0,0,1).
        /// </summary>
        protected Transform GetTransformToUp(XYZ faceNormal)
        {
            var rotation = MatrxFromVec2Vet(faceNormal, XYZ.BasisZ);
            XYZ translation = faceNormal.CrossProduct(XYZ.BasisZ).Normalize();
            if ((faceNormal.IsAlmostEqualTo(XYZ.BasisZ)) || (faceNormal.IsAlmostEqualTo(XYZ.BasisZ.Negate())))
            {
                translation = XYZ.BasisX;
            }
            double d = faceNormal.AngleTo(XYZ.BasisZ);
            return Transform.CreateRotationAtPoint(translation, d, XYZ.Zero);
        }

        protected Transform GetTransformToRight(XYZ pointInFace)
        {
            // AngleTo works in 3D; points from GetAPointInFace have Z set to 0, so for them this
            // is the angle in the XY plane.
            double d = pointInFace.Normalize().AngleTo(XYZ.BasisX);
            // AngleTo has no sign; a point above the X axis is turned back the other way.
            if (pointInFace.Y > 0)
                d = -d;
            // E.g. (0,2,0) gives 90°, negated to −90°, which turns it to (2,0,0).
            return Transform.CreateRotationAtPoint(XYZ.BasisZ, d, XYZ.Zero);
        }

        /// <summary>
        /// Returns the first triangle vertex that is not at the origin after t2Zero, then t2ZRay,
        /// with Z dropped; null for an empty mesh or when every vertex flattens onto the origin.
        /// </summary>
        protected XYZ GetAPointInFace(Mesh mesh, Transform t2Zero, Transform t2ZRay)
        {
            XYZ result = null;
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                if (result != null)
                {
                    break;
                }

                for (int j = 0; j < 3; j++)
                {
                    result = mesh.Vertices[(int)mesh.get_Triangle(i).get_Index(j)];
                    // Multiply composes the two so that t2Zero is applied first.
                    result = t2ZRay.Multiply(t2Zero).OfPoint(result);
                    result = new XYZ(result.X, result.Y, 0);

                    if (!XYZ.Zero.IsAlmostEqualTo(result))
                    {
                        break;
                    }

                    // Clearing the result keeps a vertex at the origin from stopping the outer
                    // loop.
                    result = null;
                }
            }
            return result;
        }
    }
}
