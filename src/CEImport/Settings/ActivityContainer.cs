/*
 * Runs one configured workflow step against a document process. It resolves its settings profile
 * and plugin, builds the matching activity object from ActivityType, executes it, then appends a
 * snapshot of the batch to a per-process structure log. ExecuteActivity is the entry point: it
 * decides whether the step is disabled, filters the document types the step applies to, and checks
 * whether documents are present. It then hands off to GenerateActivity, and plugin activities go
 * through ProcessPluginActivity. Failures that are not cancellations run the workflow's error
 * script, if one is configured, and are then rethrown. UpdateFromStored registers pasted settings
 * in the global profile collection.
 */
using CEActAnnotations;
using CEActArchive;
using CEActBatchMerging;
using CEActBatchSplitting;
using CEActClassification;
using CEActDocReview;
using CEActDuplicateRemoval;
using CEActExtInfoExport;
using CEActExtraction;
using CEActFileConverter;
using CEActFileInsertion;
using CEActMailNotification;
using CEActMerge;
using CEActMip;
using CEActPackaging;
using CEActRecognition;
using CEActRemoval;
using CEActRouting;
using CEActScripting;
using CEActSeparation;
using CEActSort;
using CEActStuf;
using CEActValidation;
using CEActZoneRemoval;
using CEActZoneSelection;
using CEConnectorGeneral;
using CEConnectorKC;
using CEScriptObjects;
using CECommon;
using CECommon.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CECommon.Structures;
using CEActValidation.Settings;
using CEConnectorGeneral.Settings;
using CEActFileInsertion.Settings;
using CEActFileConverter.Settings;
using CEActMip.Settings;
using CEActPackaging.Settings;
using CEActScripting.Settings;
using CEActStuf.Settings;
using CEActSort.Settings;
using CEActClassification.Settings;
using CEActMerge.Settings;
using CEActDuplicateRemoval.Settings;
using CEActZoneSelection.Settings;
using CEActRemoval.Settings;
using CEActZoneRemoval.Settings;
using CEActMailNotification.Settings;
using CEActArchive.Settings;
using CEActAnnotations.Settings;
using CEActRecognition.Settings;
using CEActRouting.Settings;
using CEActBatchSplitting.Settings;
using CEActBatchMerging.Settings;
using CEActExtInfoExport.Settings;
using CEConnectorKC.Settings;
using CEImport.Settings;
using System.Collections.Concurrent;
using System.Management;
using System.Diagnostics;
using System.Security.Policy;
using Newtonsoft.Json;
using CECommon;
using System.Diagnostics.Contracts;
using CEStructures;

namespace CEImport.Settings
{
    [Serializable]
    public class ActivityContainer : CECommon.Structures.ActivityContainerBase
    {
        /// <summary>
        /// Every new container gets a fresh Id and starts assigned to the unclassified document
        /// type. When IsEnableAssignedDocumentTypes is on, a new step therefore applies only to
        /// unclassified documents until other types are assigned.
        /// </summary>
        public ActivityContainer()
        {
            Id = Guid.NewGuid();
            AssignedDocumentTypeIds.Add(DocumentType.UnclassifiedId);
            ActivityConditionSettings = new ActivityConditionSettings();
            EndPoints = new List<WorkflowEndPoint>();
        }

        /// <summary>
        /// Resolved on every read, never cached. Rule extraction profiles are looked up only in
        /// RuleProfiles. Other types go through LoadSettingsGlobal, but only while
        /// EmailNotificationSettingsErrorForwardProfiles is non-null; otherwise the property
        /// returns null.
        /// </summary>
        public override SettingsProfile ActivitySettings
        {
            get
            {
                if (ActivityType == ActivityTypes.RuleExtraction)
                {
                    // First throws InvalidOperationException when no rule profile has
                    // ActivitySettingsId.
                    return ProfilesCollection.RuleProfiles.First(p => p.Id == ActivitySettingsId);
                }
                else if (ProfilesCollection.EmailNotificationSettingsErrorForwardProfiles != null)
                {
                    return ProfilesCollection.LoadSettingsGlobal(ActivitySettingsId);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Only the plugin id is stored, so each read looks up the current instance in
        /// CEBaseSettings.Plugins. The result is null when the registry is null or no plugin has
        /// that id.
        /// </summary>
        public override IActivityPlugin ActivityPlugin
        {
            get
            {
                var plugins = CEBaseSettings.Plugins;
                if (plugins == null) return null;
                return plugins.FirstOrDefault(p => p.PluginId.Equals(ActivityPluginId));
            }
            set
            {
                ActivityPluginId = value.PluginId;
            }
        }

        /// <summary>
        /// Factory called by ExecuteActivity: each call builds a fresh activity object that carries
        /// this call's progress sink, process id and cancellation token. ErrorScript has no case
        /// here because the error script runs through Script.ExecuteError in ExecuteActivity's
        /// catch block. Any unlisted type throws.
        /// </summary>
        IActivity GenerateActivity(System.IProgress<ProgressMessage> progress, CancellationToken ct, int processId)
        {
            switch (ActivityType)
            {
                case ActivityTypes.Plugin:
                    // Plugin activities are created by the plugin itself and then wired up in
                    // ProcessPluginActivity, not through a constructor here.
                    return ActivityPlugin.GenerateActivity();
                case ActivityTypes.TextOverlay:
                    return new AnnotationTextPrinter(progress, processId, ct);
                case ActivityTypes.BarcodeOverlay:
                    return new AnnotationBarcodePrinter(progress, processId, ct);
                case ActivityTypes.FileConvert:
                    return new FileConverter(progress, processId, ct);
                case ActivityTypes.Separation:
                    return new Separator(progress, processId, ct);
                case ActivityTypes.Extraction:
                    return new Extractor(progress, processId, ct);
                case ActivityTypes.Validation:
                    return new Validator(progress, processId, ct);
                case ActivityTypes.ZoneSelection:
                    return new ZoneSelector(progress, processId, ct);
                case ActivityTypes.DocReview:
                    return new DocReviewer(progress, processId, ct);
                case ActivityTypes.FileInsertion:
                    return new FileInserter(progress, processId, ct);
                case ActivityTypes.StufImport:
                    return new CEActStuf.StufImporter(progress, processId, ct);
                case ActivityTypes.StufExport:
                    return new CEActStuf.StufExporter(progress, processId, ct);
                case ActivityTypes.Mip:
                    return new CEActMip.MipHandler(progress, processId, ct);
                case ActivityTypes.Packaging:
                    return new CEActPackaging.Packager(progress, processId, ct);
                case ActivityTypes.Sort:
                    return new CEActSort.Sorter(progress, processId, ct);
                case ActivityTypes.Script:
                    return new CEActScripting.Script(progress, processId, ct);
                case ActivityTypes.Classification:
                    return new CEActClassification.Classifier(progress, processId, ct);
                case ActivityTypes.Merge:
                    return new CEActMerge.Merger(progress, processId, ct);
                case ActivityTypes.DuplicateInformationRemoval:
                    return new CEActDuplicateRemoval.DuplicateRemover(progress, processId, ct);
                case ActivityTypes.Removal:
                    return new CEActRemoval.Remover(progress, processId, ct);
                case ActivityTypes.ZoneRemoval:
                    return new CEActZoneRemoval.ZoneRemover(progress, processId, ct);
                case ActivityTypes.EmailForward:
                    return new CEActMailNotification.MailNotifierFw(progress, processId, ct);
                case ActivityTypes.EmailReply:
                    return new CEActMailNotification.MailNotifierReply(progress, processId, ct);
                case ActivityTypes.EmailSpecific:
                    return new CEActMailNotification.MailNotifierOther(progress, processId, ct);
                case ActivityTypes.Archive:
                    return new CEActArchive.Archiver(progress, processId, ct);
                case ActivityTypes.RuleExtraction:
                    // Rule extraction runs on an engine pool that is given two callbacks. The
                    // split callback breaks a document's first media item into pages, and the
                    // merge callback joins the document back into one PDF. Both settings objects
                    // are created once and shared by every callback invocation.
                    var settingsSep = new SeparationSettings()
                    {
                        SeparationType = SeparationTypes.InsertFile,
                        IsSplitMediaOnly = true,
                    };
                    var settingsMerge = new MergeSettings()
                    {
                        MergeType = MergeTypes.SingleFilePdf
                    };
                    Action<WorkflowDocument> splitAction;
                    Action<WorkflowDocument> mergeAction;
                    splitAction = doc =>
                    {
                        // A new separator is created for each callback invocation, so no separator
                        // state is shared between documents.
                        var act = new CEActSeparation.Separator(progress, processId, ct);
                        // Requires the document to have at least one media item; only the first
                        // one is split.
                        act.SeparatePages(doc, settingsSep, doc.Media[0], null);
                    };
                    mergeAction = doc =>
                    {
                        var act = new CEActMerge.Merger(progress, processId, ct);
                        act.MergePdf(settingsMerge, doc);
                    };
                    return new EnginePoolProcessor(progress, processId, ct, splitAction, mergeAction);
                case ActivityTypes.Routing:
                    return new Router(progress, processId, ct);
                case ActivityTypes.BatchSplitting:
                    return new BatchSplitter(progress, processId, ct);
                case ActivityTypes.BatchMerging:
                    return new BatchMerger(progress, processId, ct);
                case ActivityTypes.ExtInfoExport:
                    return new ExtInfoExporter(progress, processId, ct);
                case ActivityTypes.InterfaceTransfer:
                    return new GeneralExporter(progress, processId, ct);
                case ActivityTypes.ConnectorKC:
                    return new KcExporter(progress, processId, ct);
                default:
                    throw new Exception("Unknown activity type: " + ActivityType);
            }
        }

        /// <summary>
        /// Order of work: handle the disabled case, assign document types, run the activity, then
        /// write the structure log. Cancellation is swallowed by the inner handlers; any other
        /// failure reaches the outer catch.
        /// </summary>
        public override void ExecuteActivity(IDocumentProcess docProcess, IFieldPopulator pop, IProgress<ProgressMessage> progress, CancellationToken ct, int processId)
        {
            try
            {
                // These handlers end the step quietly on cancellation. That covers an
                // OperationCanceledException, an AggregateException whose InnerException is one,
                // and any exception thrown after ct was cancelled. No error script runs and no
                // structure log is written in these cases.
                try
                {
                    // A step counts as disabled when its profile is the default profile, or when
                    // it is an email notification profile with Enabled false.
                    if (ActivitySettings.IsDefault || (ActivitySettings is EmailNotificationSettings set && !set.Enabled))
                    {
                        // Even when disabled, an interface transfer marked StoreInStatistics still
                        // executes so that a statistics batch structure is produced. Every other
                        // disabled step only logs a warning.
                        if (ActivityType == ActivityTypes.InterfaceTransfer && this.StoreInStatistics)
                        {
                            progress.Report(new ProgressMessage($"Activity: {Name}".PadRight(50) + " is disabled and will only generate a statistics batch structure", processId, ProgressTypes.Warning));
                            if (IsEnableAssignedDocumentTypes)
                            {
                                // Keeps only current types whose Id is in AssignedDocumentTypeIds.
                                // For example, current types A, B and C with assigned ids {B} give
                                // [B].
                                docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes.Where(p => AssignedDocumentTypeIds.Any(q => q.Equals(p.Id))).ToList();
                            }
                            else
                            {
                                docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes;
                            }
                            progress.Report(new ProgressMessage($"Assigned Documenttypes: {string.Join(";", docProcess.CurrentAssignedDocumentTypes.Select(p => p.Name))}", processId, ProgressTypes.Update));

                            var act = GenerateActivity(progress, ct, processId);
                            if (act is ActivityPluginBase pactivity)
                            {
                                ProcessPluginActivity(pactivity, docProcess, ActivitySettings, pop, progress, processId, ct);
                            }
                            else
                            {
                                act.Execute(docProcess, ActivitySettings, pop);
                            }
                        }
                        else
                        {
                            progress.Report(new ProgressMessage($"Activity: {Name}".PadRight(50) + " is disabled and will not be executed", processId, ProgressTypes.Warning));
                        }
                        // Returning here skips LogBatchStructure, so disabled steps leave no entry
                        // in the structure log.
                        return;
                    }

                    progress.Report(new ProgressMessage($"Executing activity: {Name}".PadRight(50) + " -- Profile: " + ActivitySettings.Name, processId, ProgressTypes.Warning));

                    if (IsEnableAssignedDocumentTypes)
                    {
                        // Same filtering as in the disabled branch; when filtering is off, every
                        // current type is assigned.
                        docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes.Where(p => AssignedDocumentTypeIds.Any(q => q.Equals(p.Id))).ToList();
                    }
                    else
                    {
                        docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes;
                    }
                    // Counted before execution, so the message shows errors from earlier steps.
                    // The "(Error: n)" suffix appears only when n is greater than 0.
                    var errorCount = docProcess.AllExportDocumentsError.Count;
                    progress.Report(new ProgressMessage($"Assigned Documenttypes: {string.Join(";", docProcess.CurrentAssignedDocumentTypes.Select(p => p.Name))}" +
                        $" - Documentcount: {docProcess.CurrentExportDocuments.Count} {((errorCount > 0) ? $"(Error: {errorCount})" : "")}", processId, ProgressTypes.Update));

                    // The step flagged as the process's partial validation activity takes a
                    // separate path. It resets validation flags and skips the
                    // IsRequireDocsForProcess and PreventNoDocs checks.
                    if (this.Id != docProcess.PartialValidationActivityId)
                    {
                        // An empty batch is reported only when this step requires documents.
                        // Routing is exempt, so it runs even with zero documents. If
                        // IsRequireDocsForProcess is off, the activity runs on an empty batch.
                        if (!docProcess.CurrentExportDocuments.Any() && IsRequireDocsForProcess && this.ActivityType != ActivityTypes.Routing)
                        {
                            progress.Report(new ProgressMessage("No documents available", processId, ProgressTypes.Error));
                            // Without PreventNoDocs an empty batch is only reported, and
                            // processing continues with the next step.
                            if (this.PreventNoDocs)
                            {
                                throw new Exception("Activity '" + this.Name + "' does not allow batches without documents");
                            }
                        }
                        else
                        {
                            var act = GenerateActivity(progress, ct, processId);
                            if (act is ActivityPluginBase pactivity)
                            {
                                ProcessPluginActivity(pactivity, docProcess, ActivitySettings, pop, progress, processId, ct);
                            }
                            else
                            {
                                act.Execute(docProcess, ActivitySettings, pop);
                            }
                        }
                    }
                    else
                    {
                        // Clears IsPartialValidationValid on all export documents, not only the
                        // current ones, before validation runs again.
                        docProcess.AllExportDocuments.ForEach(p => p.IsPartialValidationValid = null);
                        if (!docProcess.CurrentExportDocuments.Any() && this.ActivityType != ActivityTypes.Routing)
                        {
                            progress.Report(new ProgressMessage("No documents available", processId, ProgressTypes.Error));
                        }
                        else
                        {
                            var act = GenerateActivity(progress, ct, processId);
                            if (act is ActivityPluginBase pactivity)
                            {
                                ProcessPluginActivity(pactivity, docProcess, ActivitySettings, pop, progress, processId, ct);
                            }
                            else
                            {
                                act.Execute(docProcess, ActivitySettings, pop);
                            }
                        }
                    }

                    // Reached only after a normal run, including the "No documents available"
                    // paths.
                    LogBatchStructure(docProcess as BaseDocumentProcess, processId, progress, Name, ActivityType, ActivitySettings.Name);
                }
                catch (OperationCanceledException) { }
                catch (AggregateException ae) { if (!(ae.InnerException is OperationCanceledException)) throw; }
                catch (Exception) { if (!ct.IsCancellationRequested) throw; }
            }
            catch (Exception e)
            {
                // Runs the first ErrorScript activity of the selected workflow, but only if its
                // profile is not the default. The exception is always rethrown with its original
                // stack trace, whether or not a script ran.
                if (docProcess != null)
                {
                    var errorscript = docProcess.ISelectedWorkflow.Activities.FirstOrDefault(p => p.ActivityType == ActivityTypes.ErrorScript);
                    if (errorscript != null && !errorscript.ActivitySettings.IsDefault)
                    {
                        progress.Report(new ProgressMessage("Executing error script activity: " + errorscript.ActivitySettings.Name, processId, ProgressTypes.Warning));
                        var act = new CEActScripting.Script(progress, processId, ct);
                        act.ExecuteError(docProcess, errorscript.ActivitySettings, this, e, false, pop);
                    }
                }
                throw;
            }
        }

#region StructureLog
        /// <summary>
        /// Appends one entry per executed step to the file "&lt;processId&gt;.obl" in
        /// Global.StructureLogFolder; for example, process 42 writes 42.obl. The whole file is
        /// read, extended and rewritten on each call. It does nothing when the folder is unset or
        /// missing, and swallows every exception so that logging never stops the workflow.
        /// </summary>
        public static void LogBatchStructure(BaseDocumentProcess docProcess, int processId, System.IProgress<ProgressMessage> progress, string activityName, ActivityTypes activityType, string settingsName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Global.StructureLogFolder) || !Directory.Exists(Global.StructureLogFolder)) return;
                var logFile = Path.Combine(Global.StructureLogFolder, processId + ".obl");
                StructureLog stl = null;

                // One serializer is used for both reading and writing, so the formats match.
                // PreserveReferencesHandling writes shared objects once and refers to them
                // afterwards. TypeNameHandling.Auto records derived types so they deserialize
                // correctly. Replace makes loaded collections replace constructor defaults instead
                // of being appended to them.
                var ser = new JsonSerializer()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new CECommon.WritablePropertiesOnlyResolver(),
                    TypeNameHandling = TypeNameHandling.Auto,
                    ObjectCreationHandling = ObjectCreationHandling.Replace
            };

                if (File.Exists(logFile))
                {
                    using (var file = new StreamReader(logFile))
                    {
                        using var reader = new JsonTextReader(file);
                        stl = ser.Deserialize<StructureLog>(reader);
                    }
                }
                else
                {
                    stl = new StructureLog();
                }
                // Holds references to the process's attachments and extraction results; their
                // state is captured when the log is serialized below.
                var structureItem = new StructureLogItem()
                {
                    ActivityName = activityName,
                    ActivityType = activityType,
                    ProfileName = settingsName,
                    Documents = docProcess.Attachments,
                    ExtractionResults = docProcess.ExtractionResults
                };
                stl.Items.Add(structureItem);

                using (var file = new StreamWriter(logFile))
                {
                    using (var writer = new JsonTextWriter(file))
                        ser.Serialize(writer, stl);
                }
            }
            catch (Exception)
            {
            }
        }
#endregion

        /// <summary>
        /// Gives the plugin logging delegates that report at Update and Info level. It also gives
        /// path and text converters that resolve values through the populator against this
        /// docProcess. The same SCProcess, initialized from docProcess, is set as the plugin's
        /// Batch and passed to Execute. The plugin's boolean result is returned, and
        /// ExecuteActivity does not use it.
        /// </summary>
        bool ProcessPluginActivity(ActivityPluginBase act, IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop, IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            Action<string> logMsg = (s) => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Update));
            Action<string> logInfo = (s) => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Info));
            Func<string, string> getPath = (s) => pop.ConvertPath(s, docProcess);
            Func<string, string> getText = (s) => pop.ConvertText(s, docProcess);

            act.CancellationToken = ct;
            act.LogMsg = logMsg;
            act.LogInfo = logInfo;
            act.GetValueAsPath = getPath;
            act.GetValueAsText = getText;

            bool res = false;
            try
            {
                var scProcess = new SCProcess();
                scProcess.Initialize(docProcess);
                act.Batch = scProcess;

                res = act.Execute(scProcess, baseSettings);
            }
            catch (Exception)
            {
                throw;
            }
            return res;
        }


        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return base.Validate(parentIds);
        }

        /// <summary>
        /// Copy and MakeNew add the stored profile to the global collection, passing false and true
        /// respectively. They then point ActivitySettingsId at the profile's Id, which is read
        /// after the add. Replace swaps the global entry and keeps the current ActivitySettingsId.
        /// Other values change nothing in the collection, but the stored profile and condition
        /// settings are still updated.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            switch (logic)
            {
                case RulePasteLogic.Copy:
                    ProfilesCollection.AddItemGlobal(StoredActivitySettings, false);
                    ActivitySettingsId = StoredActivitySettings.Id;
                    break;
                case RulePasteLogic.MakeNew:
                    ProfilesCollection.AddItemGlobal(StoredActivitySettings, true);
                    ActivitySettingsId = StoredActivitySettings.Id;
                    break;
                case RulePasteLogic.Replace:
                    ProfilesCollection.ReplaceItemGlobal(StoredActivitySettings);
                    break;
                default:
                    break;
            }
            StoredActivitySettings.UpdateFromStored(logic);
            ActivityConditionSettings.UpdateFromStored(logic);
        }
    }
}
