// A stand-in that does the host's (Revit's) part, and no more: it reads an .addin manifest, loads
// the add-in's application, calls OnStartup with the stand-in ribbon, prints the ribbon, and
// presses the button named on the command line, running its command over a small stand-in
// document (two levels, walls and floors with box meshes, a 3D view active, a plan view).
// Usage: Host.exe <manifest.addin> [button name]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Host
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Host.exe <manifest.addin> [button name]");
                return 2;
            }
            try
            {
                return Run(args[0], args.Length > 1 ? args[1] : null);
            }
            catch (Exception e)
            {
                // Under Mono a path that reaches a WPF type ends here; that is expected.
                for (Exception inner = e; inner != null; inner = inner.InnerException)
                {
                    Console.WriteLine(inner.GetType().FullName + ": " + inner.Message);
                }
                return 1;
            }
        }

        private static int Run(string manifestPath, string buttonName)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            UIControlledApplication uiControlled = new UIControlledApplication();
            List<IExternalApplication> applications = new List<IExternalApplication>();
            // Only entries of type Application are loaded; Command entries, which Revit would list
            // under its external tools, are skipped in this stub.
            foreach (XElement addIn in XDocument.Load(manifestPath).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                string assemblyPath = Path.Combine(folder, (string)addIn.Element("Assembly"));
                string className = (string)addIn.Element("FullClassName");
                Console.WriteLine("Add-in " + (string)addIn.Element("Name") + ": " + className + " from " + assemblyPath);
                IExternalApplication application = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance(className, false);
                Console.WriteLine("OnStartup: " + application.OnStartup(uiControlled));
                applications.Add(application);
            }

            PushButton pressed = null;
            foreach (RibbonPanel panel in uiControlled.GetRibbonPanels())
            {
                Console.WriteLine("Panel \"" + panel.Name + "\"");
                foreach (RibbonItem item in panel.GetItems())
                {
                    PushButton button = item as PushButton;
                    if (button == null)
                    {
                        Console.WriteLine("  ----");
                        continue;
                    }
                    Console.WriteLine("  " + button.Name + " \"" + button.ItemText + "\": class " + button.ClassName + ", availability " + button.AvailabilityClassName + ", assembly " + button.AssemblyName);
                    if (button.Name == buttonName && pressed == null)
                    {
                        pressed = button;
                    }
                }
            }

            int exitCode = 0;
            if (buttonName != null)
            {
                if (pressed == null)
                {
                    Console.WriteLine("No button named " + buttonName);
                    return 2;
                }
                exitCode = Press(pressed);
            }

            foreach (IExternalApplication application in applications)
            {
                Console.WriteLine("OnShutdown: " + application.OnShutdown(uiControlled));
            }
            return exitCode;
        }

        private static int Press(PushButton button)
        {
            Console.WriteLine("Pressing " + button.Name);
            Assembly assembly = Assembly.LoadFrom(button.AssemblyName);
            // The version number is fixed at 2020 here, whereas Revit reports the version actually
            // running.
            UIApplication uiApplication = new UIApplication(new Application { VersionNumber = "2020" });
            uiApplication.ActiveUIDocument = new UIDocument(BuildDocument());

            if (!string.IsNullOrEmpty(button.AvailabilityClassName))
            {
                IExternalCommandAvailability availability = (IExternalCommandAvailability)assembly.CreateInstance(button.AvailabilityClassName, false);
                // An empty category set is passed on every press; Revit passes the categories of
                // the currently selected elements.
                bool available = availability.IsCommandAvailable(uiApplication, new CategorySet());
                Console.WriteLine("IsCommandAvailable: " + available);
                if (!available)
                {
                    return 1;
                }
            }

            IExternalCommand command = (IExternalCommand)assembly.CreateInstance(button.ClassName, false);
            string message = "";
            // The element set stays empty and a failure message is only printed; in Revit the
            // command may fill that set to highlight elements, and Revit shows the message when
            // the command fails.
            Result result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
            Console.WriteLine("Execute: " + result + (message != "" ? " (" + message + ")" : ""));
            return result == Result.Succeeded ? 0 : 1;
        }

        private static Document BuildDocument()
        {
            Document doc = new Document { Title = "示例项目" };
            Material concrete = doc.Add(new Material { Name = "混凝土", Color = new Color(190, 190, 190) });
            Category walls = new Category(BuiltInCategory.OST_Walls, "墙");
            Category floors = new Category(BuiltInCategory.OST_Floors, "楼板");
            Level[] levels =
            {
                doc.Add(new Level { Name = "标高 1", Elevation = 0 }),
                doc.Add(new Level { Name = "标高 2", Elevation = 10 })
            };
            foreach (Level level in levels)
            {
                double z = level.Elevation;
                AddBox(doc, "常规 - 200mm", walls, level, concrete, new XYZ(0, 0, z), new XYZ(20, 0.66, z + 10));
                AddBox(doc, "常规 - 200mm", walls, level, concrete, new XYZ(0, 0, z), new XYZ(0.66, 15, z + 10));
                AddBox(doc, "常规 - 150mm", floors, level, concrete, new XYZ(0, 0, z - 0.5), new XYZ(20, 15, z));
            }

            View3D view3D = doc.Add(new View3D { Name = "{三维}", Title = "三维视图: {三维}" });
            doc.Add(new ViewPlan { Name = "标高 1", Title = "楼层平面: 标高 1", GenLevel = levels[0] });
            doc.ActiveView = view3D;
            return doc;
        }

        // A box as one solid with six faces, each a mesh of two triangles.
        private static void AddBox(Document doc, string name, Category category, Level level, Material material, XYZ min, XYZ max)
        {
            XYZ[] corners = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z)).ToArray();
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            Face[] faces = quads.Select(q => new Face(new Mesh(q.Select(i => corners[i]).ToList(), 0, 1, 2, 0, 2, 3), material.Id)).ToArray();
            Element element = doc.Add(new Element
            {
                Name = name,
                Category = category,
                LevelId = level.Id,
                Geometry = new GeometryElement(new Solid(faces)),
                BoundingBox = new BoundingBoxXYZ { Min = min, Max = max }
            });
            element.AddParameter(BuiltInParameter.ELEM_PARTITION_PARAM, "工作集1");
        }
    }
}
