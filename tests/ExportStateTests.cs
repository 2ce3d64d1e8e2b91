/*
 * Checks the export's saved state and its shared caches: the INI helper behind Stamp.ini, the
 * clearing of static material and type sets between passes, the wait handle that an empty group
 * releases, and the numbering of a collector's output files. INIHelper.CreateFile chooses the
 * folder, and later reads and writes name only a section and a key, so that state is global to the
 * process. That state and the static sets are why the assembly turns off parallel test runs. Each
 * test that writes takes a fresh folder from NewDir, so no test reads another test's file.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using INIMethod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Stamp.ini, the export's state file, read back the way the resume (ThreadUpload, QuadeZoExport) reads it.
    /// </summary>
    public class ExportStateTests
    {
        /// <summary>
        /// A random folder name under the temp directory, created empty; ServiceTests also uses it
        /// for its upload files.
        /// </summary>
        internal static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "BelroVioTests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void StampIni_ReadsBackAsTheResumeReadsIt()
        {
            string dir = NewDir();
            INIHelper.CreateFile(dir);
            // Choosing the folder does not create the file; it appears only on the first write.
            Assert.False(File.Exists(Path.Combine(dir, "Stamp.ini")));

            INIHelper.WriteIniKey("文件属性", "模型Key", "k1");
            INIHelper.WriteIniKey("文件属性", "三维场景-12", "false");
            INIHelper.WriteIniKey("单文件", @"geometries\geometries-0.json", "false");
            INIHelper.WriteIniKey("PlanViews_3", "a.dwg", "false");
            // Writing an existing key again replaces its value in place: the section read below
            // still lists this key second, now with true.
            INIHelper.WriteIniKey("文件属性", "三维场景-12", "true");

            Assert.True(File.Exists(Path.Combine(dir, "Stamp.ini")));
            // Keys match without regard to case: 模型Key was written and 模型key is read, and the two
            // spellings of the geometries path below match the same way.
            Assert.Equal("k1", INIHelper.GetIniKeyValue("文件属性", "模型key"));
            Assert.Equal("false", INIHelper.GetIniKeyValue("单文件", @"GEOMETRIES\geometries-0.json", ""));
            // A missing key with no default gives an empty string; a missing section gives the
            // default supplied.
            Assert.Equal("", INIHelper.GetIniKeyValue("文件属性", "模型名称"));
            Assert.Equal("x", INIHelper.GetIniKeyValue("无此节", "模型Key", "x"));
            // Sections come back in the order they were first written.
            Assert.Equal(new[] { "文件属性", "单文件", "PlanViews_3" }, INIHelper.GetAllSectionNames());
            Assert.Equal(new[] { "模型Key=k1", "三维场景-12=true" }, INIHelper.GetINISection("文件属性"));
        }

        [Fact]
        public void StampIni_KeepsEveryKeyWrittenFromSeveralThreads()
        {
            INIHelper.CreateFile(NewDir());
            // Forty writes to one section at once; each of the 40 keys must come back, so no
            // concurrent write may overwrite another.
            Parallel.For(0, 40, i => INIHelper.WriteIniKey("单文件", "f" + i, "false"));
            Assert.Equal(40, INIHelper.GetINISection("单文件").Length);
            Assert.All(Enumerable.Range(0, 40), i => Assert.Equal("false", INIHelper.GetIniKeyValue("单文件", "F" + i)));
        }

        [Fact]
        public void EachViewsPass_ForgetsTheMaterialsAndTypesTheLastPassWrote()
        {
            // Seeds each static cache with one entry so that the clearing is visible.
            QuadeZo.QuadeZoGroup.materialID["m1"] = true;
            BralaVo.NorsavanMaterial.s_MaterialIDSet.Add("m1");
            BralaVo.NorsavanComponent.m_listSymbol.Add(new Autodesk.Revit.DB.ElementId(7));

            new QuadeZo.NorsavanManagerElementGroup(new Autodesk.Revit.DB.Document()).initStatic();

            Assert.Empty(QuadeZo.QuadeZoGroup.materialID);
            Assert.Empty(BralaVo.NorsavanMaterial.s_MaterialIDSet);
            Assert.Empty(BralaVo.NorsavanComponent.m_listSymbol);
        }

        [Fact]
        public void AGroupWithNoElements_ReleasesTheWaitForIt()
        {
            // The constructor gets an empty document, so the group finds no elements; WaitOne(0)
            // then checks, without blocking, that the handle was already signalled.
            new QuadeZo.NorsavanManagerElementGroup(new Autodesk.Revit.DB.Document());
            new QuadeZo.QuadeZoGroup().ForeachElement();
            Assert.True(QuadeZo.NorsavanManagerElementGroup.s_waitGroup.WaitOne(0));
        }

        [Fact]
        public void AWriter_OpensANewFileForDataAfterFinishing()
        {
            string dir = NewDir();
            INIHelper.CreateFile(dir);
            Directory.CreateDirectory(Path.Combine(dir, "nodes"));
            // Each FinishFile closes the current file, and data written after it goes to the next
            // numbered file: id 1 lands in nodes-0-0 and id 2 in nodes-0-1, each as a JSON object
            // keyed by id.
            BralaVo.CollectWriter writer = new BralaVo.CollectWriter("nodes");
            writer.SetFloderPath(dir);

            writer.FlushOneData("1", new Newtonsoft.Json.Linq.JObject { { "a", 1 } });
            writer.FinishFile();
            writer.FlushOneData("2", new Newtonsoft.Json.Linq.JObject { { "a", 2 } });
            writer.FinishFile();
            writer.FinishFile();

            Assert.Equal("{\"1\":{\"a\":1}}", File.ReadAllText(Path.Combine(dir, "nodes", "nodes-0-0.json")));
            Assert.Equal("{\"2\":{\"a\":2}}", File.ReadAllText(Path.Combine(dir, "nodes", "nodes-0-1.json")));
        }
    }
}
