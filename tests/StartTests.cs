/*
 * Exercises the BelroVio and ZenmeLix entry points the way the host calls them. App.OnStartup must
 * build one ribbon panel whose buttons name command and availability classes that the BelroVio
 * assembly can instantiate. The export commands must be available for a View3D and not for a
 * ViewPlan, and the About command must print the assembly version to the console. CommandOn builds
 * the command data each test hands to a command, and RunWithConsole captures what a command
 * writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The starts: BelroVio's ribbon and commands, and the loader's shims, as the host calls them.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Puts the view into a new Document as its active view and attaches that document to a
        /// UIApplication reporting version 2020, so availability checks and Execute reach the view
        /// through the command data.
        /// </summary>
        static ExternalCommandData CommandOn(View activeView)
        {
            Document doc = new Document { Title = "样例" };
            doc.Add(activeView);
            doc.ActiveView = activeView;
            return new ExternalCommandData(new UIApplication(new Application { VersionNumber = "2020" }) { ActiveUIDocument = new UIDocument(doc) });
        }

        static string RunWithConsole(Func<Result> run, out Result result)
        {
            // Console.Out is process-wide, so the previous writer is restored in finally even when
            // run throws; otherwise later output would keep going into this StringWriter.
            TextWriter old = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                result = run();
            }
            finally
            {
                Console.SetOut(old);
            }
            return writer.ToString();
        }

        [Fact]
        public void BelroVioRibbon_NamesCommandsTheHostCanCreate()
        {
            UIControlledApplication host = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, new BelroVio.App().OnStartup(host));

            RibbonPanel panel = Assert.Single(host.GetRibbonPanels());
            PushButton[] buttons = panel.GetItems().OfType<PushButton>().ToArray();
            // Assert.Equal compares sequences in order, so a reordered, missing or extra button
            // fails.
            Assert.Equal(new[] { "Export", "Help", "About" }, buttons.Select(b => b.Name));
            Assembly belroVio = typeof(BelroVio.App).Assembly;
            foreach (PushButton button in buttons)
            {
                Assert.Equal(belroVio.Location, button.AssemblyName);
                // CreateInstance returns null for a class name the assembly lacks, and
                // IsAssignableFrom fails on null, so a button naming a misspelled or absent class
                // fails here rather than when clicked.
                Assert.IsAssignableFrom<IExternalCommand>(belroVio.CreateInstance(button.ClassName));
                Assert.IsAssignableFrom<IExternalCommandAvailability>(belroVio.CreateInstance(button.AvailabilityClassName));
            }
        }

        [Fact]
        public void ExportCommands_AreAvailableOnlyOnA3DView()
        {
            IExternalCommandAvailability[] exports = { new BelroVio.ExportCmd(), new ZenmeLix.ExportCmd(), new ZenmeLix.ExportLocal() };
            foreach (IExternalCommandAvailability export in exports)
            {
                // Each command sees an empty CategorySet in both calls, so only the type of the
                // active view differs between them.
                Assert.True(export.IsCommandAvailable(CommandOn(new View3D { Title = "三维视图: {三维}" }).Application, new CategorySet()));
                Assert.False(export.IsCommandAvailable(CommandOn(new ViewPlan { Title = "楼层平面: 标高 1" }).Application, new CategorySet()));
            }
        }

        [Fact]
        public void About_ShowsTheVersionOfBelroVioDll()
        {
            ExternalCommandData data = CommandOn(new View3D { Title = "三维视图: {三维}" });
            string message = "";
            Result result;

            string shown = RunWithConsole(() => new BelroVio.ExportAbout().Execute(data, ref message, new ElementSet()), out result);
            Assert.Equal(Result.Succeeded, result);
            // Only containment is checked, so other text may surround the version in the printed
            // message.
            Assert.Contains("5.3.0.4", shown);

        }
    }
}
