/*
 * Checks the three JSON trees that the collectors write into a fresh directory, and the INI entry
 * each flush records. Each test creates the INI file in a new directory, initialises a collector
 * singleton, points it at that directory, feeds it elements and calls FlushData, then parses the
 * written file and asserts on its nesting. The static constructor runs once before any test, so
 * ExportMonitor is loaded or has already failed before a collector is first used.
 */
using System.IO;
using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using GalveVan;
using INIMethod;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The discipline, system and level trees written by the collectors over a stand-in document.
    /// </summary>
    public class TreeTests
    {
        static TreeTests()
        {
            // Under Mono the first method compiled that names ExportMonitor (it holds a WPF-typed field) fails
            // to compile; once that class has failed to load, the collectors compile and name it only on their
            // error path.
            try
            {
                // A TypeLoadException here is an expected outcome and is swallowed; if the type
                // loads, the tests run the same way.
                RuntimeHelpers.RunClassConstructor(typeof(RevitLevelCollect).Assembly.GetType("BelroVio.ExportMonitor").TypeHandle);
            }
            catch (TypeLoadException)
            {
            }
        }

        [Fact]
        public void DisciplineTree_GroupsIdsUnderTheirCategoryLabels()
        {
            // Each test gets its own directory and INI file, so files and INI entries from one
            // test cannot satisfy another's assertions.
            string dir = ExportStateTests.NewDir();
            INIHelper.CreateFile(dir);
            // The collectors are reached through a static Instance, so each test calls Init and
            // sets the folder path before adding anything.
            RevitProcedureCollect.Init(new Document());
            RevitProcedureCollect.Instance.SetFloderPath(dir);
            // Two walls share a category to show that ids accumulate in insertion order under one
            // label; the flex pipe and flex duct land under different top-level keys.
            RevitProcedureCollect.Instance.AddElement(BuiltInCategory.OST_Walls, "11");
            RevitProcedureCollect.Instance.AddElement(BuiltInCategory.OST_Walls, "12");
            RevitProcedureCollect.Instance.AddElement(BuiltInCategory.OST_Floors, "13");
            RevitProcedureCollect.Instance.AddElement(BuiltInCategory.OST_FlexPipeCurves, "14");
            RevitProcedureCollect.Instance.AddElement(BuiltInCategory.OST_FlexDuctCurves, "15");

            Assert.True(RevitProcedureCollect.Instance.FlushData());

            JObject tree = JObject.Parse(File.ReadAllText(Path.Combine(dir, "ProcedureInfo.json")));
            Assert.Equal(new[] { "11", "12" }, tree["建筑"]["墙"].ToObject<string[]>());
            Assert.Equal(new[] { "13" }, tree["建筑"]["楼板"].ToObject<string[]>());
            // A category with no added element gets no key at all rather than an empty array, so
            // the indexer yields null.
            Assert.Null(tree["建筑"]["门"]);
            Assert.Equal(new[] { "14" }, tree["管道"]["软管"].ToObject<string[]>());
            Assert.Equal(new[] { "15" }, tree["机械"]["软风管"].ToObject<string[]>());
            // The flush records its file name in the INI with the text value false, which is read
            // back as a string.
            Assert.Equal("false", INIHelper.GetIniKeyValue("单文件", "ProcedureInfo.json"));
        }

        [Fact]
        public void SystemTree_ListsOnlyExportedElementsUnderTheSystemPath()
        {
            string dir = ExportStateTests.NewDir();
            INIHelper.CreateFile(dir);
            Document doc = new Document();
            // Only the duct gets the type name parameter and is later passed to InsertElementId;
            // the second element joins the same system but is never inserted.
            Element duct = doc.Add(new Element { Name = "矩形风管" });
            duct.AddParameter(BuiltInParameter.SYMBOL_NAME_PARAM, "标准");
            Element notExported = doc.Add(new Element { Name = "风口" });
            MechanicalSystem system = doc.Add(new MechanicalSystem { Name = "送风 1", Category = new Category(BuiltInCategory.OST_DuctSystem, "风管系统") });
            // The classification parameter value becomes the middle level of the path, between the
            // top-level key and the system name.
            system.AddParameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "送风");
            system.Elements.Insert(duct);
            system.Elements.Insert(notExported);

            RevitMEPCollect.Init();
            RevitMEPCollect.Instance.SetDoc(doc);
            RevitMEPCollect.Instance.SetFloderPath(dir);
            RevitMEPCollect.Instance.InsertElementId(duct.Id);
            Assert.True(RevitMEPCollect.Instance.FlushData());

            JObject tree = JObject.Parse(File.ReadAllText(Path.Combine(dir, "MEPInfo.json")));
            // The path runs from the top-level key to the classification value to the system name,
            // and the leaf is an array of items.
            JArray items = (JArray)tree["机械"]["送风"]["送风 1"];
            // A single item shows that membership in the system alone does not put the uninserted
            // element in the tree.
            Assert.Single(items);
            // The name joins the type name parameter and the element name with a colon and a
            // space, so 标准 and 矩形风管 give 标准: 矩形风管.
            Assert.Equal("标准: 矩形风管", (string)items[0]["name"]);
            Assert.Equal(duct.Id.ToString(), (string)items[0]["key"]);
        }

        [Fact]
        public void LevelTree_SortsLevelsByElevationAndRefusesUnknownLevels()
        {
            Document doc = new Document();
            // Levels are added higher first, so the elevation sort, not insertion order, must put
            // elevation 0 before elevation 10 in the output.
            Level upper = doc.Add(new Level { Name = "标高 2", Elevation = 10 });
            Level lower = doc.Add(new Level { Name = "标高 1", Elevation = 0 });
            string dir = ExportStateTests.NewDir();
            INIHelper.CreateFile(dir);
            RevitLevelCollect.Init();
            RevitLevelCollect.Instance.SetFloderPath(dir);
            // InitLevelInfo reads the document's levels, and AddElementToLevel only accepts ids
            // among them.
            RevitLevelCollect.Instance.InitLevelInfo(doc);

            Assert.True(RevitLevelCollect.Instance.AddElementToLevel(upper.Id, "墙", "21", "基本墙:常规"));
            Assert.True(RevitLevelCollect.Instance.AddElementToLevel(lower.Id, "楼板", "22", "楼板:常规"));
            // An id that matches no level returns false instead of creating a new entry.
            Assert.False(RevitLevelCollect.Instance.AddElementToLevel(new ElementId(999), "墙", "23", "x"));
            Assert.True(RevitLevelCollect.Instance.FlushData());

            JObject tree = JObject.Parse(File.ReadAllText(Path.Combine(dir, "LevelInfo.json")));
            // First and Last read the written object's property order, which must follow
            // elevation: 0 for 标高 1, then 10 for 标高 2.
            Assert.Equal(new[] { "标高 1", "标高 2" }, new[] { ((JProperty)tree.First).Name, ((JProperty)tree.Last).Name });
            // Elements nest under their level and then their category, as an array of objects
            // whose key holds the element id.
            Assert.Equal("21", (string)tree["标高 2"]["墙"][0]["key"]);
            Assert.Equal("false", INIHelper.GetIniKeyValue("单文件", "LevelInfo.json"));
        }
    }
}
