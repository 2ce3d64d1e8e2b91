/*
 * Converts points from feet to millimetres and tests numbers, or points axis by axis, for equality
 * within an inclusive absolute tolerance.
 */
using System;
using Autodesk.Revit.DB;

namespace GaldaTro
{
    /// <summary>
    /// 单位换算与容差比较
    /// </summary>
    public static class NorsavanAlgebra
    {
        public static XYZ Feet2mm(XYZ p)
        {
            // One foot is exactly 304.8 millimetres.
            return new XYZ(p.X * 304.8, p.Y * 304.8, p.Z * 304.8);
        }

        public static bool IsAlmostEqual(XYZ a, XYZ b, double tol)
        {
            return IsAlmostEqual(a.X, b.X, tol) && IsAlmostEqual(a.Y, b.Y, tol) && IsAlmostEqual(a.Z, b.Z, tol);
        }

        public static bool IsAlmostEqual(double a, double b, double tol)
        {
            return Math.Abs(a - b) <= tol;
        }
    }
}
