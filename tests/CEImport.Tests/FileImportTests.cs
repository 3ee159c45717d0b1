/*
 * Tests import from the file system into the "wf" workflow, using marker files beside each source:
 * .rdy marks ready, .bsy busy, .imp imported and .err failed. The tests cover plain ready files
 * and XML triggers whose batch fields drive a rules flow. They also cover a rule script emitted at
 * runtime that throws an AggregateException, trigger files removed by completion, a threshold on
 * the modified time, folders imported as a single batch, and completion logic for supported and
 * unsupported files. Each test checks the markers on disk and the statistics rows in the host
 * database.
 */
using System.Reflection;
using System.Reflection.Emit;
using CECommon;
using CECommon.Structures;
using System.Xml;
using CEImport.Settings;
using CEScriptObjects;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CEImport.Tests
{
    [Collection("Global")]
    public class FileImportTests
    {
        [Fact]
        public void ReadyFilesAreImportedIntoTheWorkflowFinalisedAndLogged()
        {
            using var host = new TestHost();
            string a = host.AddFile("a.txt"), b = host.AddFile("Scan B.pdf");
            // Without a ready marker this file must not be imported at all.
            string c = host.AddFile("c.txt", rdy: false);

            host.ImportFileSystem();

            Assert.True(File.Exists(a + ".imp") && File.Exists(b + ".imp"), string.Join("\n", host.Log));
            // Once imported, a source keeps only its .imp marker; its .rdy and .bsy markers are
            // gone.
            Assert.False(File.Exists(a + ".rdy") || File.Exists(a + ".bsy") || File.Exists(c + ".imp"));
            using var db = host.Db();
            var stats = db.StatsProcesses.Include(p => p.ExecutionContainer).ToList();
            Assert.Equal(2, stats.Count);
            Assert.All(stats, p => Assert.Equal(ProcessStates.Success, p.ProcessState));
            Assert.All(stats, p => Assert.Equal("wf", p.ExecutionContainer.Name));
            // Imported objects are recorded by full source path, in import order.
            Assert.Equal(new[] { a, b }, db.ImportedObjects.OrderBy(p => p.Id).Select(p => p.Name));
            // No Process rows remain after a successful run, and the temp folder is left empty.
            Assert.Empty(db.Processes);
            Assert.Empty(Directory.GetFiles(host.Settings.FolderSettings.TempFolder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void XmlTriggerBatchFieldsReachTheRulesAndATriggerListingAMissingFileEndsAsErr()
        {
            using var host = new TestHost(configure: h =>
            {
                h.Account.TriggerType = TriggerTypes.TriggerXml;
                var rule = new RuleSettings(Applications.Folder) { Id = Guid.NewGuid(), Name = "invoices", Enabled = true };
                // The rule's first pattern is turned into a match on the batch field "Kind"
                // against the value "invoice".
                var pattern = (RulePattern)rule.Pattern.Patterns[0];
                pattern.PatternType = RulePatternTypes.BatchImportField;
                pattern.MatchObject = "invoice";
                ((PatternTypeImportField)pattern.PatternTypeObject).FieldName = "Kind";
                ProfilesCollection.RuleProfiles.Add(rule);
                var flow = h.Account.Rulesflow.Activities;
                var condition = new ActivityContainer { ActivityType = ActivityTypes.ConditionNode, Name = "invoices", ActivitySettingsId = rule.Id };
                // The first endpoint of the condition leads on to flow[1]. The second endpoint has
                // no target, so a batch that fails the rule has nowhere to go.
                condition.EndPoints.Add(new WorkflowEndPoint { TargetId = flow[1].Id });
                condition.EndPoints.Add(new WorkflowEndPoint());
                // The start activity now leads into the condition, which puts the rule in front of
                // the workflow.
                flow[0].SingleEndPoint.TargetId = condition.Id;
                flow.Add(condition);
            });
            string media = host.AddFile("a.pdf", rdy: false);
            // Builds a trigger XML holding one batch field "Kind" and one document that names a
            // single file.
            string Trigger(string name, string kind, string file) => host.AddFile(name, $"<OctoboxImport><Batch><Fields><Field Name=\"Kind\" Value=\"{kind}\"/></Fields>"
                + $"<Documents><Document><Files><File ImportFileName=\"{file}\"/></Files></Document></Documents></Batch></OctoboxImport>", rdy: false);
            string invoice = Trigger("invoice.xml", "invoice", media), letter = Trigger("letter.xml", "letter", media);
            // This trigger would match the rule, but the file it names does not exist.
            string missing = Trigger("missing.xml", "invoice", Path.Combine(host.InFolder, "gone.pdf"));

            host.ImportFileSystem();

            Assert.True(File.Exists(invoice + ".imp"), string.Join("\n", host.Log));
            // The letter trigger fails the rule and the missing trigger cannot load its file, so
            // both end as .err. The shared media file is still present.
            Assert.True(File.Exists(letter + ".err") && File.Exists(missing + ".err") && File.Exists(media));
            using var db = host.Db();
            var stats = db.StatsProcesses.Single();
            // MatchedRules records the path taken, as rule name then workflow name.
            Assert.Equal("invoices >> wf", stats.MatchedRules);
            var xml = new XmlDocument();
            xml.Load(invoice + ".imp");
            // The .imp marker is XML, and its ProcessId attribute links back to the statistics
            // row.
            Assert.Equal(stats.Id.ToString(), xml.DocumentElement.GetAttribute("ProcessId"));
        }

        /// <summary>A rule whose script pattern waits on a failed task, as a script calling a service does.</summary>
        static void AddRuleWhoseScriptFails(TestHost h)
        {
            // Emits an assembly named from Global.LoadedConfigId and loads it from a memory
            // stream, so the script pattern can find WaitsOnService by class name.
            var ab = new PersistedAssemblyBuilder(new AssemblyName("CEScripts." + Global.LoadedConfigId), typeof(object).Assembly);
            var tb = ab.DefineDynamicModule("m").DefineType("WaitsOnService", TypeAttributes.Public, typeof(RulePatternScriptBase));
            tb.DefineDefaultConstructor(MethodAttributes.Public);
            var il = tb.DefineMethod("IsMatch", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(bool), new[] { typeof(SCIImportInfo) }).GetILGenerator();
            il.Emit(OpCodes.Ldstr, "service unreachable");
            il.Emit(OpCodes.Newobj, typeof(Exception).GetConstructor(new[] { typeof(string) }));
            // The Single filter picks the non-generic Task.FromException overload.
            il.Emit(OpCodes.Call, typeof(Task).GetMethods().Single(p => p.Name == nameof(Task.FromException) && !p.IsGenericMethod));
            // Wait on a faulted task throws an AggregateException that wraps the "service
            // unreachable" exception. The following return of true is therefore never reached.
            il.Emit(OpCodes.Callvirt, typeof(Task).GetMethod(nameof(Task.Wait), Type.EmptyTypes));
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Ret);
            tb.CreateType();
            using var ms = new MemoryStream();
            ab.Save(ms);
            Assembly.Load(ms.ToArray());

            var rule = new RuleSettings(Applications.Folder) { Id = Guid.NewGuid(), Name = "scripted", Enabled = true };
            var pattern = (RulePattern)rule.Pattern.Patterns[0];
            pattern.PatternType = RulePatternTypes.Script;
            ((CEActExtraction.Settings.Patterns.PatternTypes.PatternTypeScript)pattern.PatternTypeObject).ScriptClass = "WaitsOnService";
            ProfilesCollection.RuleProfiles.Add(rule);
            var flow = h.Account.Rulesflow.Activities;
            var condition = new ActivityContainer { ActivityType = ActivityTypes.ConditionNode, Name = "scripted", ActivitySettingsId = rule.Id };
            condition.EndPoints.Add(new WorkflowEndPoint { TargetId = flow[1].Id });
            // Both endpoints lead to flow[1], so only the exception from the script can decide how
            // the object ends.
            condition.EndPoints.Add(new WorkflowEndPoint { TargetId = flow[1].Id });
            flow[0].SingleEndPoint.TargetId = condition.Id;
            flow.Add(condition);
        }

        [Theory]
        [InlineData(StructureTypes.FolderSeparate)]
        [InlineData(StructureTypes.FolderAsObject)]
        public void RuleScriptFailingWithAnAggregateErrorEndsTheObjectAsErr(StructureTypes structure)
        {
            using var host = new TestHost(configure: h => { h.Account.StructureType = structure; AddRuleWhoseScriptFails(h); });
            // In separate mode the source is a single file. In folder mode it is the "batch"
            // folder that holds the file.
            string source = structure == StructureTypes.FolderSeparate ? host.AddFile("a.txt") : Path.GetDirectoryName(host.AddFile("batch/a.txt", rdy: false));
            File.WriteAllText(source + ".rdy", "");

            host.ImportFileSystem();

            // The .err file must carry the inner exception's message, not just the
            // AggregateException wrapper, and no .bsy may remain.
            Assert.True(File.Exists(source + ".err"), string.Join("\n", host.Log));
            Assert.False(File.Exists(source + ".bsy"));
            Assert.Contains("service unreachable", File.ReadAllText(source + ".err"));
        }

        [Fact]
        public void XmlTriggerWithoutImpMarkerIsRemovedWithItsFileByTheCompletion()
        {
            using var host = new TestHost(configure: h =>
            {
                h.Account.TriggerType = TriggerTypes.TriggerXml;
                // PreventImpFile stops the .imp marker from being written. MoveWhenSuccess then
                // lets the completion remove the trigger together with the media file it lists.
                h.Account.PreventImpFile = true;
                var done = new CompletionProcessedSettings { Id = Guid.NewGuid(), Name = "done", FinalizeLogicFile = FinalizeLogic.MoveWhenSuccess };
                ProfilesCollection.CompletionProcessedSettingsProfiles.Add(done);
                h.Complete.ActivitySettingsId = done.Id;
            });
            string media = host.AddFile("a.pdf", rdy: false);
            host.AddFile("t.xml", $"<OctoboxImport><Batch><Documents><Document><Files><File ImportFileName=\"{media}\"/></Files></Document></Documents></Batch></OctoboxImport>", rdy: false);

            host.ImportFileSystem();

            // An empty input folder shows that the trigger, the media and every marker were all
            // removed.
            Assert.Empty(Directory.GetFiles(host.InFolder));
            using var db = host.Db();
            var stats = db.StatsProcesses.Single();
            Assert.Equal((ProcessStates.Success, true), (stats.ProcessState, stats.ObjectDeleted));
        }

        [Fact]
        public void DateModifiedAccountSkipsAFileWrittenWithinTheThresholdOrStillBeingWritten()
        {
            using var host = new TestHost(configure: h =>
            {
                h.Account.TriggerType = TriggerTypes.MinTimeModified;
                ((CEImport.Triggers.TriggerDateModified)h.Account.Trigger).MinSecondsLastModified = 600;
            });
            string done = host.AddFile("done.txt", rdy: false), busy = Path.Combine(host.InFolder, "busy.txt");
            File.SetLastWriteTime(done, DateTime.Now.AddMinutes(-20));
            string fresh = host.AddFile("fresh.txt", rdy: false);
            // The file stays open for writing, with only read sharing allowed, during the first
            // run. It is skipped even though its time is old enough, and gets no marker of any
            // kind.
            using (var writer = new FileStream(busy, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                writer.WriteByte(1);
                writer.Flush();
                File.SetLastWriteTime(busy, DateTime.Now.AddMinutes(-20));
                host.ImportFileSystem();
                Assert.True(File.Exists(done + ".imp"), string.Join("\n", host.Log));
                Assert.False(File.Exists(busy + ".imp") || File.Exists(busy + ".err") || File.Exists(busy + ".bsy"));
            }

            // The writer has been closed, so the second run imports the busy file. The fresh file
            // is still inside the threshold and stays untouched.
            host.ImportFileSystem();

            Assert.True(File.Exists(busy + ".imp"));
            Assert.False(File.Exists(fresh + ".imp") || File.Exists(fresh + ".err") || File.Exists(fresh + ".bsy"));
            using var db = host.Db();
            Assert.Equal(2, db.StatsProcesses.Count(p => p.ProcessState == ProcessStates.Success));
        }

        [Fact]
        public void FolderWithReadyMarkerIsImportedAsOneBatch()
        {
            using var host = new TestHost(configure: h => h.Account.StructureType = StructureTypes.FolderAsObject);
            host.AddFile("batch/a.txt", rdy: false);
            host.AddFile("batch/b.txt", rdy: false);
            string folder = Path.Combine(host.InFolder, "batch");
            // The ready marker sits beside the folder itself, which makes the whole folder one
            // object.
            File.WriteAllText(folder + ".rdy", "");

            host.ImportFileSystem();

            Assert.True(File.Exists(folder + ".imp"), string.Join("\n", host.Log));
            Assert.False(File.Exists(folder + ".rdy") || File.Exists(folder + ".bsy"));
            using var db = host.Db();
            var stats = db.StatsProcesses.Single();
            // The two files in the folder give a single batch with two documents.
            Assert.Equal((ProcessStates.Success, 2), (stats.ProcessState, stats.DocCount));
            Assert.Equal(folder, db.ImportedObjects.Single().Name);
        }

        [Fact]
        public void FolderWithASubfolderIsImportedWithTheSubfoldersFiles()
        {
            using var host = new TestHost(configure: h => { h.Account.StructureType = StructureTypes.FolderAsObject; h.Account.ImportRecursive = true; });
            host.AddFile("batch/a.txt", rdy: false);
            host.AddFile("batch/sub/b.txt", rdy: false);
            string folder = Path.Combine(host.InFolder, "batch");
            File.WriteAllText(folder + ".rdy", "");

            host.ImportFileSystem();

            Assert.True(File.Exists(folder + ".imp"), string.Join("\n", host.Log));
            using var db = host.Db();
            var stats = db.StatsProcesses.Single();
            // Recursive import adds the subfolder's file, so there are still two documents in one
            // batch.
            Assert.Equal((ProcessStates.Success, 2), (stats.ProcessState, stats.DocCount));
        }

        [Fact]
        public void CompletionRemovesTheSourceOnSuccessAndAnUnsupportedFileEndsAsErrInPlace()
        {
            using var host = new TestHost(configure: h =>
            {
                h.Workflow.ContentSettings.ValidFileFormats.Add("txt");
                // Only txt is valid, and Error logic turns an unsupported PDF into a failed object
                // instead of skipping it.
                h.Workflow.ContentSettings.UnsupportedContentLogic = UnsupportedContentLogics.Error;
                var done = new CompletionProcessedSettings { Id = Guid.NewGuid(), Name = "done", FinalizeLogicFile = FinalizeLogic.MoveWhenSuccess };
                ProfilesCollection.CompletionProcessedSettingsProfiles.Add(done);
                h.Complete.ActivitySettingsId = done.Id;
            });
            string a = host.AddFile("a.txt"), b = host.AddFile("b.pdf");

            host.ImportFileSystem();

            // On success the completion removes the source and leaves no marker behind.
            Assert.False(File.Exists(a) || File.Exists(a + ".imp") || File.Exists(a + ".bsy"), string.Join("\n", host.Log));
            Assert.True(File.Exists(b) && File.Exists(b + ".err"));
            Assert.Contains("Unsupported attachment type", File.ReadAllText(b + ".err"));
            using var db = host.Db();
            // ObjectDeleted is true for the text file, imported first, and false for the PDF,
            // which stays in place with its .err marker.
            Assert.Equal(new[] { true, false }, db.StatsProcesses.OrderBy(p => p.Id).Select(p => p.ObjectDeleted));
        }
    }
}
