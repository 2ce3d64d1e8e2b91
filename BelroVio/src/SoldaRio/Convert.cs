/*
 * Flattens a Revit Transform into a 4×4 matrix of 16 values, either as a $-separated string or as
 * a double array. Both read the three bases and the origin, and if reading them throws, they fall
 * back to the identity and log the message.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Document = Autodesk.Revit.DB.Document;
using View = Autodesk.Revit.DB.View;
using GalveVan;
using GaldaTro;

namespace SoldaRio
{
    class Convert
    {
        /// <summary>
        /// Column-major layout: each basis vector and then the origin, each followed by its
        /// homogeneous term, 0 for the bases and 1 for the origin; the identity becomes
        /// 1$0$0$0$0$1$0$0$0$0$1$0$0$0$0$1.
        /// </summary>
        public static string MatrixAsString(Transform transform)
        {
            Autodesk.Revit.DB.XYZ x;
            Autodesk.Revit.DB.XYZ y;
            Autodesk.Revit.DB.XYZ z;
            Autodesk.Revit.DB.XYZ origin;
            try
            {
                x = transform.get_Basis(0);
                y = transform.get_Basis(1);
                z = transform.get_Basis(2);
                origin = transform.Origin;
            }
            catch (Exception ex)
            {
                // A null transform also lands here, since reading its bases throws.
                x = Transform.Identity.get_Basis(0);
                y = Transform.Identity.get_Basis(1);
                z = Transform.Identity.get_Basis(2);
                origin = Transform.Identity.Origin;
                BelroVio.LogManager.Debug(new string[] { "实体转换矩阵存在异常，已使用单位矩阵替代：", ex.Message });
            }

            return string.Format("{0}${1}${2}$0${3}${4}${5}$0${6}${7}${8}$0${9}${10}${11}$1",
                 x.X, x.Y, x.Z,
                 y.X, y.Y, y.Z,
                 z.X, z.Y, z.Z,
                 origin.X, origin.Y, origin.Z);
        }

        public static double[] MatrixAsDoubleArray(Transform transform,bool bFeet2mm=false)
        {
            Autodesk.Revit.DB.XYZ x;
            Autodesk.Revit.DB.XYZ y;
            Autodesk.Revit.DB.XYZ z;
            Autodesk.Revit.DB.XYZ origin;
            try
            {
                x = transform.get_Basis(0);
                y = transform.get_Basis(1);
                z = transform.get_Basis(2);
                origin = transform.Origin;
            }
            catch (Exception ex)
            {
                x = Transform.Identity.get_Basis(0);
                y = Transform.Identity.get_Basis(1);
                z = Transform.Identity.get_Basis(2);
                origin = Transform.Identity.Origin;
                BelroVio.LogManager.Debug(new string[] { "实体转换矩阵存在异常，已使用单位矩阵替代：", ex.Message });
            }

            // Only the origin is converted; the bases are directions and keep their values.
            if(bFeet2mm)
            {
                origin = GaldaTro.NorsavanAlgebra.Feet2mm(origin);
            }
            // Same order as the string from MatrixAsString, one vector per line as written here.
            double[] matrix = {
                              x.X,  x.Y,x.Z, 0,
                              y.X,  y.Y,y.Z, 0,
                              z.X,  z.Y,z.Z, 0,
                              origin.X,  origin.Y,origin.Z, 1
                           };

            return matrix;
        }


    }
}
