/*
 * Runs the compiled sample scripts as a project's script assembly. The first test copies the
 * assembly into a temporary project's Assemblies folder and lists files through the sample import
 * script. It then checks the batch and document fields it yields, and the error for an unknown
 * script name. The second test builds a workflow whose flow condition, script activity and
 * activity condition each name a sample class, and checks that an imported file passes through the
 * sample step. Both set process-wide Global state, so the class is in the "Global" collection,
 * whose members xUnit runs one at a time.
 */
using System.Reflection;
using CEActCondition.Settings;
using CEActScripting.Settings;
using CECommon;
using CECommon.Structures;
using CEImport.Settings;
using Xunit;

namespace CEImport.Tests
{
    /// <summary>The samples (src/Samples) as the script assembly of their project, placed where the service loads it.</summary>
    [Collection("Global")]
    public class ScriptTests
    {
        /// <summary>
        /// The tests set Global.LoadedConfigId to this same id, so it matches the id inside the
        /// copied assembly's file name.
        /// </summary>
        static readonly Guid SampleProjectId = new("38b2bef9-7f60-400b-ae66-6d7cf4dcea0f");
        static readonly string SampleDll = $"CEScripts.{SampleProjectId}.dll";

        /// <summary>
        /// Creates projectFolder/Assemblies if it is missing, then copies the sample assembly there
        /// from the test output folder; the overwrite flag replaces any copy already present.
        /// </summary>
        static void PlaceScripts(string projectFolder)
        {
            Directory.CreateDirectory(Path.Combine(projectFolder, "Assemblies"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, SampleDll), Path.Combine(projectFolder, "Assemblies", SampleDll), true);
        }

        [Fact]
        public void SampleFileImportTurnsTheFolderIntoItsBatchWithFields()
        {
            var project = Directory.CreateTempSubdirectory("scripts").FullName;
            try
            {
                PlaceScripts(project);
                // These globals name the project folder that holds Assemblies and the id that
                // matches the copied file name; they are set before the handler is created.
                Global.ExecutingAssembly = ExecutingAssembly.CEImport;
                Global.LoadedProjectFolder = project;
                Global.LoadedConfigId = SampleProjectId;
                var handler = new FileSystemHandler(new Progress<ProgressMessage>(), CancellationToken.None, 0);

                // Assert.Single fails unless the sample import script yields exactly one batch,
                // which the following lines then inspect.
                var batch = Assert.Single(handler.ListFilesByScript(new BaseAccountSettings(), project, "samplefileimport", false));

                Assert.Equal(("MyBatchField", "123"), (batch.ImportFields[0].Name, batch.ImportFields[0].Value));
                // Each document must hold exactly one file; the expected paths are not files in
                // the temporary folder, so they are the ones the sample script itself reports.
                Assert.Equal(new[] { @"C:\temp\1.tif", @"C:\temp\2.tif", @"C:\temp\3.pdf" }, batch.Documents.Select(p => p.Files.Single()));
                Assert.Equal(new[] { "321", "456", "789" }, batch.Documents.Select(p => p.ImportFields.Single(f => f.Name == "MyDocField").Value));
                // ThrowsAny accepts any exception type, so only the message check ties the failure
                // to a script name with no matching class.
                var ex = Assert.ThrowsAny<Exception>(() => handler.ListFilesByScript(new BaseAccountSettings(), project, "NoSuchScript", false));
                Assert.Contains("no corresponding class", ex.Message);
            }
            finally
            {
                Directory.Delete(project, true);
            }
        }

        [Fact]
        public void SampleConditionsRouteTheBatchThroughTheSampleActivity()
        {
            using var host = new TestHost(configure: h =>
            {
                Global.LoadedConfigId = SampleProjectId;
                PlaceScripts(Path.Combine(h.Root, "proj"));
                var flow = new FlowConditionSettings { Name = "flow" };
                var route = h.AddActivity(ActivityTypes.FlowCondition, flow, ProfilesCollection.FlowConditionSettingsProfiles);
                var script = h.AddActivity(ActivityTypes.Script, new ScriptSettings { Name = "sample", ScriptClass = "SampleActivity" }, ProfilesCollection.ScriptSettingsProfiles);
                route.EndPoints.Add(new() { TargetId = h.Complete.Id });
                flow.Routes.Add(new() { Name = "script", ScriptClass = "SampleFlowCondition", TargetId = script.Id });
                flow.Routes.Add(new() { Name = "skip", TargetId = h.Complete.Id }); // taken, bypassing the step, if the sample said no
                var condition = new ActivityConditionSettings();
                condition.SetActivityConditionType(ActivityConditionTypes.Script);
                ((ActivityConditionTypeScript)condition.ActivityConditionTypeObject).ScriptClass = "SampleActivityCondition";
                script.ActivityConditionSettings = condition;
            });
            // The method is not public, so it is called through reflection; it runs after
            // configure has copied the sample assembly into proj/Assemblies.
            typeof(Importer).GetMethod("LoadScriptAssembly", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Importer, null);
            string file = host.AddFile("a.txt");

            host.ImportFileSystem();

            Assert.True(File.Exists(file + ".imp"), string.Join("\n", host.Log));
            using var db = host.Db();
            // A step named sample in the statistics shows that the batch took the script route
            // through the sample activity rather than the skip route.
            Assert.Contains(db.StatsProcesses.SelectMany(p => p.StatsProcessSteps).Select(p => p.ActivityName).ToList(), p => p == "sample");
        }
    }
}
