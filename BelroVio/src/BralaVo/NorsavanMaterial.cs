using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using BelroVio;
using Newtonsoft.Json.Linq;
using QuadeZo;

namespace BralaVo
{
    /// <summary>
    /// One material record, keyed by m_strMaterialID. All instances share one material writer.
    /// </summary>
    public class NorsavanMaterial : IDisposable
    {
        public static CollectWriter s_MaterialWriter = null;
        private static readonly object s_LockMaterialWriter = new object();
        public static bool s_IsExportModelTextrue = false;
        /// <summary>
        /// Keys already written through the writer; guarded by s_LockMaterialWriter.
        /// </summary>
        public static HashSet<string> s_MaterialIDSet = new HashSet<string>();
        private static ConcurrentDictionary<string, bool> s_HasTexture = new ConcurrentDictionary<string, bool>();

        public string m_strMaterialID = "";
        public Color m_color;
        public bool m_bContinu = true;
        public NorsavanMaterialNode m_MaterialNode;

        private string m_strType = "";
        private double m_dTransparency;
        private int m_nGlossiness;
        private string m_strTexture = "";

        public NorsavanMaterial()
        {
            lock (s_LockMaterialWriter)
            {
                if (s_MaterialWriter == null)
                {
                    s_MaterialWriter = new CollectWriter("materials", int.MaxValue, 1u);
                    s_MaterialWriter.SetFloderPath(DataCenter.TmpOutputDir);
                }
            }
        }

        /// <summary>
        /// Same rules as NorsavanProperty.GroupEnd: a positive count resets the file number and
        /// ends the group, zero only finishes the file, a negative count only ends the group.
        /// </summary>
        public static void GroupEnd(int nCount)
        {
            if (s_MaterialWriter == null)
                return;
            lock (s_LockMaterialWriter)
            {
                if (nCount > 0)
                {
                    s_MaterialWriter._JsonFileNum = 0;
                }
                if (nCount == 0)
                {
                    s_MaterialWriter.FinishFile();
                }
                if (nCount != 0)
                {
                    s_MaterialWriter.GroupEnd();
                }
            }
        }

        public static bool GetHasTexture(string strMaterialID)
        {
            bool bHas;
            return s_HasTexture.TryGetValue(strMaterialID, out bHas) && bHas;
        }

        public void RevitAPIRead(NorsavanMaterialNode node)
        {
            m_strType = node.materialType.ToString();
            // Pattern and line nodes: the caller has set the pattern id as key and the node's colour.
            if (node.materialType != NorsavanMaterialNode.MaterialType.Normal)
                return;

            Material material = null;
            if (node.MaterialId != ElementId.InvalidElementId)
            {
                material = ExportContext.m_exportDeacon.Doc.GetElement(node.MaterialId) as Material;
            }
            if (material == null)
            {
                m_color = node.color;
                m_dTransparency = node.dTransparency;
                m_nGlossiness = node.iGlossiness;
            }
            else
            {
                m_color = material.Color;
                m_dTransparency = material.Transparency / 100d;
                m_nGlossiness = material.Shininess;
                if (s_IsExportModelTextrue)
                {
                    ReadTexture(material);
                }
            }
            // A transparent category override gives its own key ("trans_..."), and its value.
            if (node.dCategoryTransparency != 0)
            {
                m_dTransparency = node.dCategoryTransparency;
            }
            s_HasTexture[m_strMaterialID] = m_strTexture != "";
        }

        /// <summary>
        /// Copies the diffuse bitmap of the material's appearance asset into texture/ and lists it
        /// in the current group's INI section, so the upload thread sends it too.
        /// </summary>
        private void ReadTexture(Material material)
        {
            AppearanceAssetElement appearance = ExportContext.m_exportDeacon.Doc.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
            if (appearance == null)
                return;
            AssetProperty diffuse = appearance.GetRenderingAsset().FindByName("generic_diffuse");
            Asset bitmap = diffuse == null ? null : diffuse.GetSingleConnectedAsset();
            AssetPropertyString bitmapPath = bitmap == null ? null : bitmap.FindByName("unifiedbitmap_Bitmap") as AssetPropertyString;
            if (bitmapPath == null || string.IsNullOrEmpty(bitmapPath.Value))
                return;

            string strSource = bitmapPath.Value;
            string strName = Path.GetFileName(strSource);
            if (!File.Exists(strSource))
            {
                ExportMonitor.AddNotFindImage(strSource, strName);
                return;
            }
            File.Copy(strSource, Path.Combine(DataCenter.TmpOutputDir, "texture", strName), true);
            INIMethod.INIHelper.WriteIniKey(NorsavanManagerElementGroup.s_strGroupName, Path.Combine("texture", strName), "false");
            m_strTexture = strName;
        }

        public JObject toJson()
        {
            JObject jo = new JObject();
            jo.Add("type", m_strType);
            // Colours are written as "R_G_B", as the nodes write pattern colours.
            if (m_color != null && m_color.IsValid)
            {
                jo.Add("color", m_color.Red + "_" + m_color.Green + "_" + m_color.Blue);
            }
            jo.Add("transparency", m_dTransparency);
            jo.Add("glossiness", m_nGlossiness);
            if (m_strTexture != "")
            {
                jo.Add("texture", m_strTexture);
            }
            return jo;
        }

        /// <summary>
        /// Writes the record once per key; a material that was not read (m_bContinu false) writes
        /// nothing.
        /// </summary>
        public void MaterialExprot()
        {
            if (!m_bContinu)
                return;
            JObject jo = toJson();
            lock (s_LockMaterialWriter)
            {
                if (s_MaterialIDSet.Add(m_strMaterialID))
                {
                    s_MaterialWriter.FlushOneData(m_strMaterialID, jo);
                }
            }
        }

        public void Dispose()
        {
            m_MaterialNode = null;
        }
    }
}
