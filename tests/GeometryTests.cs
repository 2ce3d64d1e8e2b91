using System.Collections.Generic;
using Autodesk.Revit.DB;
using GaldaTro;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The mesh math of NorsavanTransfer: planar UVs, and the turns that bring a face up and a point onto X.
    /// </summary>
    public class GeometryTests
    {
        class Turns : NorsavanTransfer
        {
            public Transform Up(XYZ normal) { return GetTransformToUp(normal); }
            public Transform Right(XYZ point) { return GetTransformToRight(point); }
        }

        [Fact]
        public void PlanarUVs_StartAtEachMeshsOwnMinimum_AndCoverEveryVertex()
        {
            List<UV> first = new List<UV>();
            NorsavanTransfer.CalculateUVThreeJS(new Mesh(new[] { new XYZ(-5, -5, 0), new XYZ(-4, -5, 0), new XYZ(-5, -4, 0) }, 0, 1, 2), ref first);

            // A roof at 45° (a tie between X and Z), and a vertex that no triangle uses.
            List<UV> second = new List<UV>();
            NorsavanTransfer.CalculateUVThreeJS(new Mesh(new[] { new XYZ(0, 2, 0), new XYZ(0, 3, 0), new XYZ(1, 2, -1), new XYZ(9, 9, 9) }, 0, 1, 2), ref second);

            Assert.Equal(new[] { -1.0, -1.0, 0.0, 0.0 }, second.ConvertAll(uv => uv.U));
            Assert.Equal(new[] { 0.0, -1.0, 0.0, 0.0 }, second.ConvertAll(uv => uv.V));
        }

        [Fact]
        public void Turns_BringTheNormalUpAndThePointOntoX()
        {
            Turns turns = new Turns();
            Assert.True(turns.Up(new XYZ(1, 0, 1)).OfVector(new XYZ(1, 0, 1)).IsAlmostEqualTo(new XYZ(0, 0, System.Math.Sqrt(2))));
            Assert.True(turns.Right(new XYZ(1, 1, 0)).OfPoint(new XYZ(1, 1, 0)).IsAlmostEqualTo(new XYZ(System.Math.Sqrt(2), 0, 0)));
        }
    }
}
