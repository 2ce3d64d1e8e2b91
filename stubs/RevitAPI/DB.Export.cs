// A stand-in for the host's API (Revit), not the real thing: the custom exporter walks a view's
// elements and their faces and calls the export context in the host's order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed,
        Skip
    }

    public class RenderNode
    {
        public string NodeName { get; set; }
    }

    public class ViewNode : RenderNode
    {
    }

    public class InstanceNode : RenderNode
    {
        private readonly ElementId m_symbolId;
        private readonly Transform m_transform;

        public InstanceNode(string name, ElementId symbolId, Transform transform)
        {
            NodeName = name;
            m_symbolId = symbolId;
            m_transform = transform;
        }

        public ElementId GetSymbolId() => m_symbolId;
        public Transform GetTransform() => m_transform;
    }

    public class LinkNode : InstanceNode
    {
        private readonly Document m_document;

        public LinkNode(string name, ElementId symbolId, Transform transform, Document document) : base(name, symbolId, transform)
        {
            m_document = document;
        }

        public Document GetDocument() => m_document;
    }

    public class RPCNode : RenderNode
    {
    }

    public class LightNode : RenderNode
    {
    }

    public class MaterialNode : RenderNode
    {
        public ElementId MaterialId { get; set; }
        public Color Color { get; set; }
        public double Transparency { get; set; }
        public int Glossiness { get; set; }
    }

    public class FaceNode : RenderNode
    {
        private readonly Face m_face;

        public FaceNode(Face face)
        {
            m_face = face;
        }

        public Face GetFace() => m_face;
    }

    public class PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        public int V1 { get; private set; }
        public int V2 { get; private set; }
        public int V3 { get; private set; }
    }

    /// <summary>
    /// A face's mesh as the exporter sends it; with no surface to map from, every UV is (0, 0).
    /// </summary>
    public class PolymeshTopology
    {
        private readonly Mesh m_mesh;

        public PolymeshTopology(Mesh mesh)
        {
            m_mesh = mesh;
        }

        public IList<XYZ> GetPoints() => m_mesh.Vertices.ToList();
        public IList<UV> GetUVs() => m_mesh.Vertices.Select(v => UV.Zero).ToList();

        public IList<PolymeshFacet> GetFacets()
        {
            return Enumerable.Range(0, m_mesh.NumTriangles).Select(i => m_mesh.get_Triangle(i)).Select(t => new PolymeshFacet((int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2))).ToList();
        }
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        void OnMaterial(MaterialNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnPolymesh(PolymeshTopology node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
    }

    /// <summary>
    /// Export(view) calls: Start; OnViewBegin; for each element the view shows OnElementBegin, then
    /// (unless skipped) for each face of its solids OnMaterial, OnFaceBegin, OnPolymesh (unless
    /// skipped), OnFaceEnd; then OnElementEnd; OnViewEnd; Finish. Exceptions from the context pass
    /// through unchanged.
    /// </summary>
    public class CustomExporter : IDisposable
    {
        private readonly Document m_document;
        private readonly IExportContext m_context;

        public CustomExporter(Document document, IExportContext context)
        {
            m_document = document;
            m_context = context;
        }

        public bool ShouldStopOnError { get; set; }
        public bool IncludeGeometricObjects { get; set; }

        public void Export(View view)
        {
            // Neither Start's return value nor OnViewBegin's result is read, so the walk always
            // goes on. In Revit, false from Start ends the export at once, and Skip from
            // OnViewBegin leaves out the view's contents.
            m_context.Start();
            m_context.OnViewBegin(new ViewNode { NodeName = view.Name });
            foreach (Element element in new FilteredElementCollector(m_document, view.Id))
            {
                if (m_context.IsCanceled())
                {
                    break;
                }
                if (m_context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                {
                    GeometryElement geometry = element.get_Geometry(new Options { View = view });
                    // Only solids that sit directly in the element's geometry are walked. Revit
                    // reports family instances through OnInstanceBegin and OnInstanceEnd, and
                    // links through OnLinkBegin and OnLinkEnd. The stub never calls those, nor
                    // OnRPC or OnLight, so nothing inside a GeometryInstance reaches the context.
                    foreach (Face face in geometry.OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()))
                    {
                        ExportFace(face);
                    }
                }
                m_context.OnElementEnd(element.Id);
            }
            m_context.OnViewEnd(view.Id);
            m_context.Finish();
        }

        private void ExportFace(Face face)
        {
            Material material = m_document.GetElement(face.MaterialElementId) as Material;
            // OnMaterial is sent before every face. Revit sends it only when the material changes
            // from the one last reported.
            m_context.OnMaterial(new MaterialNode
            {
                MaterialId = face.MaterialElementId,
                Color = material != null ? material.Color : new Color(128, 128, 128),
                Transparency = material != null ? material.Transparency / 100.0 : 0,
                Glossiness = material != null ? material.Shininess : 0
            });
            FaceNode node = new FaceNode(face);
            if (m_context.OnFaceBegin(node) == RenderNodeAction.Proceed && face.Mesh != null)
            {
                m_context.OnPolymesh(new PolymeshTopology(face.Mesh));
            }
            m_context.OnFaceEnd(node);
        }

        public void Dispose()
        {
        }
    }
}
