/*
 * Drives one document batch through the activities of its selected workflow until a
 * CompleteProcess activity is reached. ProcessWorkflow does some setup on a fresh run: it adds to
 * the volume counter, clears classification field assignments and copies OCR data onto
 * attachments. It then picks a start activity and loops. In the loop, flow conditions pick a
 * route, and every other activity is checked by CheckActivityConditions, logged through
 * LogStartProcessStep (which can write a JSON snapshot of the batch), executed and followed
 * through its single endpoint. An external activity can suspend the batch, a cancelled token rolls
 * it back, and errors either suspend the batch in an error state or mark it InError and rethrow.
 * NextActivityId, ctToken, ct and timeoutNotificationTimer are shared between the loop, the catch
 * blocks and the helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActFileConverter;

namespace CEImport.BaseConnectors
{
    public abstract partial class BaseConnector
    {
        /// <summary>
        /// Every path that does not throw returns true, including suspension and rollback, so
        /// callers learn about failure only through exceptions. With isTest set, volume counting,
        /// step logging, external suspension, rollback and finalization are skipped.
        /// </summary>
        protected bool ProcessWorkflow(FileConverter fileConverter, BaseDocumentProcess docProcess, BaseConnector conn, bool isResumeValidation, bool isResumeInternal, ProcessStates processState, bool isTest = false)
        {
            // The database settings are applied before any activity runs, because logging and
            // activities below use docProcess.
            docProcess.SetDatabase(imp.BaseSettings.DataBaseSettings);
            // Holds the last activity that passed the cancellation check. Exception records in the
            // catch blocks use it, and it is still null if a failure happens before the first
            // activity runs.
            IActivityContainer act = null;
            if (!isTest)
            {
                // A fresh run is one with neither resume flag set. Only then is volume counted and
                // the batch prepared, so a resumed batch is not counted twice.
                if (!isResumeValidation & !isResumeInternal)
                {
                    // Counts the distinct first children of every document whose active state is
                    // Separation. For example, three separated documents where two share the same
                    // first child give pages = 2.
                    var pages = docProcess.AllExportDocuments.Union(docProcess.AllExportDocumentsError).Where(p => p.DocumentState.GetActiveState().ActivityType == ActivityTypes.Separation).Select(p => p.Info.Children[0]).Distinct().ToList().Count();
                    // Adds the number of separated documents plus pages, so the example above adds
                    // 3 + 2 = 5. This runs before the try block, so an exception from here skips
                    // the error handling below.
                    imp.BaseSettings.LicenseSettings.IncrementDocVolumeCounter(docProcess.AllExportDocuments.Union(docProcess.AllExportDocumentsError).Where(p => p.DocumentState.GetActiveState().ActivityType == ActivityTypes.Separation).Count() + pages, docProcess);

                    // Reset already assigned document fields from classification
                    foreach (var csProfile in Settings.ProfilesCollection.ClassificationSettingsProfiles)
                    {
                        // Every classification profile is cast directly, so a profile of another
                        // type throws InvalidCastException here.
                        foreach (var docT in ((CEActClassification.Settings.ClassificationSettings)csProfile).DocumentTypes)
                        {
                            docT.AssignedFields.Clear();
                        }
                    }

                    // Attach ocr results/zones for attachments
                    foreach (var doc in docProcess.Attachments)
                    {
                        // Look for matching parent doc
                        var matchParentDoc = docProcess.Info.Children.FirstOrDefault(p => p.DocumentTitle.Equals(doc.DocumentTitle));
                        // Attachments are paired with the first child that has the same
                        // DocumentTitle. Attachments without a match keep their media unchanged.
                        if (matchParentDoc != null)
                        {
                            foreach (var med in doc.Media)
                            {
                                // Look for matching file in med of parent doc
                                var matchMedia = matchParentDoc.Media.FirstOrDefault(p => p.FileName == med.FileName);
                                // Media are paired by exact, case-sensitive file name. Only
                                // matched files receive the parent's OCR results and validation
                                // pages, and these are appended to what the attachment already
                                // holds.
                                if (matchMedia != null)
                                {
                                    med.OcrResults.AddRange(matchMedia.OcrResults);
                                    med.ValidationPages.AddRange(matchMedia.ValidationPages);
                                }
                            }
                        }
                    }

                    // The first activity is treated as the start point. It is logged with the
                    // batch structure but never executed by the loop; execution starts at its
                    // single endpoint target.
                    var acti = docProcess.SelectedWorkflow.Activities[0];
                    Settings.ActivityContainer.LogBatchStructure(docProcess, docProcess.EntityProcess.Id, progress, acti.Name, default(ActivityTypes), acti.SettingsName);
                    docProcess.NextActivityId = acti.SingleEndPoint.TargetId;
                }
                else
                {
                    // Resuming after validation continues from the target of the first activity
                    // with ValidationSettings, and First throws if there is none. An internal
                    // resume keeps whatever NextActivityId already holds.
                    if (isResumeValidation)
                    {
                        var actTemp = docProcess.SelectedWorkflow.Activities.First(p => p.SettingsType == typeof(CEActValidation.Settings.ValidationSettings));
                        docProcess.NextActivityId = actTemp.SingleEndPoint.TargetId;
                    }
                }
            }

            // Each run works on clones of the workflow's document types rather than the workflow's
            // own instances.
            docProcess.CurrentDocumentTypes = new List<DocumentType>();
            foreach (var dt in docProcess.SelectedWorkflow.DocumentTypesInFlow)
                docProcess.CurrentDocumentTypes.Add(dt.Clone());

            // The independent validation activity is preferred, and document review is only the
            // fallback.
            var independAct = docProcess.SelectedWorkflow.IndependantActivities.FirstOrDefault(p => p.SettingsType == typeof(CEActValidation.Settings.ValidationSettings));
            if (independAct == null)
            {
                independAct = docProcess.SelectedWorkflow.IndependantActivities.FirstOrDefault(p => p.SettingsType == typeof(CEActDocReview.Settings.DocReviewSettings));
            }

            // With neither independent activity present, lastStep starts as true. Outside tests
            // that means cancellation is ignored from the very first activity.
            bool lastStep = independAct == null;
            // This first source only ensures that the catch blocks have something to cancel if a
            // failure happens before any activity starts. It is replaced for each executed
            // activity.
            CancellationTokenSource ctToken = new CancellationTokenSource();
            try
            {
                IActivityContainer act2 = docProcess.SelectedWorkflow.Activities.FirstOrDefault(p => p.Id == docProcess.NextActivityId);
                // When no activity has the stored id and the id equals this fixed GUID, the walk
                // starts over from the target of the first activity.
                if (act2 == null & docProcess.NextActivityId == new Guid("33333333-3333-3333-3333-333333333333"))
                {
                    docProcess.NextActivityId = docProcess.SelectedWorkflow.Activities[0].SingleEndPoint.TargetId;
                    act2 = docProcess.SelectedWorkflow.Activities.FirstOrDefault(p => p.Id == docProcess.NextActivityId);
                }
                // This exception is handled by the general catch below like any activity failure.
                if (act2 == null) throw new Exception("Activity with ID " + docProcess.NextActivityId + " cannot be found");

                // A Resumed batch jumps straight to the first activity with RemovalSettings. If
                // there is none, act2 is null and the loop condition throws NullReferenceException
                // into the catch.
                if(processState == ProcessStates.Resumed)
                {
                    act2 = docProcess.SelectedWorkflow.Activities.FirstOrDefault(p => p.SettingsType == typeof(CEActRemoval.Settings.RemovalSettings));
                }

                while (act2.ActivityType != ActivityTypes.CompleteProcess)
                {
                    // Decision flags are cleared before each activity, so the classification wait
                    // test below sees only decisions made during this activity.
                    docProcess.AllExportDocuments.ForEach(doc => doc.IsIndependentActiviteDecision = false);

                    docProcess.CurrentActivityId = act2.Id;

                    // A local copy of the shared token, so it can be cleared for one activity
                    // without changing ct itself.
                    var currCancelToken = ct;
                    // Flow conditions only choose the next activity. They get no timeout task, no
                    // step log and no cancellation check.
                    if (act2.ActivityType == ActivityTypes.FlowCondition)
                    {
                        // A condition whose settings are the default counts as disabled and stops
                        // the batch.
                        if (act2.ActivitySettings.IsDefault) throw new Exception("Activity condition '" + act2.Name + "' cannot be Disabled");

                        progress.Report(new ProgressMessage(("Executing condition: " + act2.Name).PadRight(50) + " -- Profile: " + act2.ActivitySettings.Name, docProcess.EntityProcess.Id, ProgressTypes.Info));
                        var routeObject = new CEActCondition.Conditionhandler(progress, docProcess.ProcessId, ct);
                        var executionResult = routeObject.Execute(docProcess, act2.ActivitySettings as CEActCondition.Settings.FlowConditionSettings, BaseFieldPop);
                        // An empty GUID from the condition handler means no route matched.
                        if (executionResult == default(Guid)) throw new Exception("Activity condition '" + act2.Name + "' has no matching route");

                        docProcess.NextActivityId = act2.RouteEndPoint(executionResult).TargetId;
                        act2 = docProcess.SelectedWorkflow.Activities.First(p => p.Id == docProcess.NextActivityId);
                    }
                    else
                    {
                        // Sets CanExecuteDocument on the documents before the activity runs, which
                        // the activity and the partial validation bookkeeping below can then read.
                        CheckActivityConditions(act2 as Settings.ActivityContainer, docProcess);

                        ctToken = new CancellationTokenSource();
                        // Each activity gets its own timeout token, which is cancelled once the
                        // activity completes, suspends or rolls back.
                        StartActivityTimeoutTask(docProcess, act2, ctToken.Token);

                        // Because && binds tighter than ||, either resume flag sets lastStep on
                        // its own. Otherwise the independent activity, classification or either
                        // validation type sets it only while the token is not cancelled. Once set,
                        // lastStep stays true for the rest of the loop.
                        if (isResumeValidation | isResumeInternal || (act2 == independAct || act2.ActivityType == ActivityTypes.Classification || act2.ActivityType == ActivityTypes.PartialValidation || act2.ActivityType == ActivityTypes.Validation) && !currCancelToken.IsCancellationRequested)
                        {
                            lastStep = true;
                        }

                        if (lastStep && !isTest)
                        {
                            // A default CancellationToken is never cancelled, so from the last
                            // step on, every remaining activity runs to the end even if the
                            // service asks to stop.
                            currCancelToken = default(CancellationToken);
                        }

                        if (!currCancelToken.IsCancellationRequested)
                        {
                            act = act2;
                            // A batch sent to error by the user fails at the first activity that
                            // is not a condition. In the catch, the Errored state skips suspension
                            // and marks the batch InError.
                            if (processState == ProcessStates.Errored)
                            {
                                throw new Exception("Batch send to error by user");
                            }
                            if (!isTest)
                                LogStartProcessStep(docProcess, act2, ActivityStates.Running, docProcess.SelectedWorkflow.StoreBatchStates && act2.StoreBatchState, false, false);

                            // GoTo activities are never executed; they are only logged and then
                            // followed through their endpoint.
                            if (act2.ActivityType != ActivityTypes.GoTo)
                            {
                                // In tests, activities without settings are skipped.
                                if (!isTest || act2.ActivitySettings != null)
                                    act2.ExecuteActivity(docProcess, BaseFieldPop, progress, currCancelToken, docProcess.EntityProcess.Id);

                                // Error documents are stamped with the activity name and their
                                // first media file name once. A document with no media gets an
                                // empty name, so a later activity stamps it again.
                                foreach (var doc in docProcess.AllExportDocumentsError.Where(p => string.IsNullOrEmpty(p.DocumentState.FileName)))
                                {
                                    doc.DocumentState.ActivityName = act2.Name;
                                    doc.DocumentState.FileName = doc.Media.FirstOrDefault()?.FileName ?? "";
                                }
                            }
                            
                            if (!isTest)
                            {
                                if (act2.ActivityType == ActivityTypes.PartialValidation)
                                {
                                    // Only the first partial validation activity that has at least
                                    // one executable document is remembered. Once set, it is what
                                    // the workflow returns to when it completes with documents
                                    // still left.
                                    if (docProcess.PartialValidationActivityId == default)
                                    {
                                        if (docProcess.AllExportDocuments.Any(doc => doc.CanExecuteDocument))
                                        {
                                            docProcess.PartialValidationActivityId = act2.Id;
                                        }
                                    }
                                }
                                //External activity is appearing?
                                if (!currCancelToken.IsCancellationRequested)
                                {
                                    if (docProcess.SelectedWorkflow.ExternalActivities.Contains(act2.ActivityType))
                                    {
                                        // Suspension needs current documents, enabled settings and
                                        // a process that is not already suspended. Here act is the
                                        // same activity as act2.
                                        if (docProcess.CurrentExportDocuments.Any()
                                             && !act.ActivitySettings.IsDefault
                                             && docProcess.EntityProcess.ActivityState != ActivityStates.Suspended)
                                        {
                                            bool waitStatus = false;
                                            switch (act2.ActivityType)
                                            {
                                                case ActivityTypes.PartialValidation:
                                                    // Waits only if a current document is explicitly
                                                    // marked invalid by partial validation.
                                                    waitStatus = docProcess.CurrentExportDocuments.Any(p => p.IsPartialValidationValid == false);
                                                    break;
                                                case ActivityTypes.Validation:
                                                    waitStatus = true;
                                                    break;
                                                case ActivityTypes.Classification:
                                                    // Classification waits while any current document
                                                    // lacks an independent decision, since the flags
                                                    // were reset at the start of this iteration.
                                                    waitStatus = docProcess.CurrentExportDocuments.Any(p => p.IsIndependentActiviteDecision == false);
                                                    var docReviewSett = act2.ActivitySettings as CEActDocReview.Settings.DocReviewSettings;
                                                    // In training-only mode the batch does not wait;
                                                    // classifier training runs instead and the walk
                                                    // continues.
                                                    if(docReviewSett != null && docReviewSett.IsTrainingOnlyMode)
                                                    {
                                                        waitStatus = false;
                                                        docProcess.ExternalActivitySettingsId = act2.ActivitySettings.Id;
                                                        BaseImporter.ExecuteClassifierTraining(docProcess);
                                                    }
                                                    break;
                                            }

                                            if (waitStatus)
                                            {
                                                // Suspends the batch: logs the external start,
                                                // cancels the timeout and stops the notification
                                                // timer. It then records a suspended end step and
                                                // returns without moving to the next activity.
                                                ReportDataHandler.LogStartExternalActivity(imp.BaseSettings.DataBaseSettings, docProcess, act2);
                                                progress.Report(new ProgressMessage("External activity initiated. Process suspended", docProcess.EntityProcess.Id));
                                                ctToken.Cancel();
                                                timeoutNotificationTimer.Stop();
                                                this.ReportDataHandler.LogEndProcessStep(null, imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Suspended, ActivityStates.Suspended, null, true, false);
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }//End is not testing
                        }
                        else
                        {
                            // Reached when the service token is cancelled before the last step.
                            // The step is logged as a rollback and, outside tests, the batch is
                            // restored to its last stored step.
                            progress.Report(new ProgressMessage("Rolling back process...", docProcess.EntityProcess.Id));
                            this.ReportDataHandler.LogEndProcessStep(null, imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Suspended, ActivityStates.Completed, "Rollback");
                            if (!isTest)
                                RollBackProcessToLastStep(docProcess);
                            ctToken.Cancel();
                            timeoutNotificationTimer.Stop();

                            return true;
                        }//End do not cancel token
                        // The activity finished normally, so its timeout is cancelled before the
                        // completed step is logged.
                        ctToken.Cancel();
                        timeoutNotificationTimer.Stop();

                        if (!isTest)
                        {
                            this.ReportDataHandler.LogEndProcessStep(null, imp.BaseSettings.DataBaseSettings,
                                docProcess, ActivityStates.Suspended, ActivityStates.Completed);
                        }
                        // Routing and CheckProcessedIds activities keep whatever NextActivityId
                        // holds after they execute; every other type follows its single endpoint.
                        if (act2.ActivityType != ActivityTypes.Routing && act2.ActivityType != ActivityTypes.CheckProcessedIds && act2.ActivityType != ActivityTypes.CompleteProcess)
                        {
                            docProcess.NextActivityId = act2.SingleEndPoint.TargetId;
                        }

                        if (docProcess.IncludedWorkflowIds.Any())
                        {
                            // When the batch includes other workflows and the next id is not an
                            // activity of the selected workflow, or equals the remembered partial
                            // validation id, the walk jumps to the target of the IncludeWorkflow
                            // activity. First throws if there is no such activity.
                            if (docProcess.SelectedWorkflow.Activities.FirstOrDefault(p => p.Id == docProcess.NextActivityId && p.Id != docProcess.PartialValidationActivityId && p.Id != docProcess.PartialValidationActivityId) == null)
                            {
                                //Include workflow and set target on that new activity
                                docProcess.NextActivityId = docProcess.SelectedWorkflow.Activities.First(p => p.ActivityType == ActivityTypes.IncludeWorkflow).SingleEndPoint.TargetId;
                            }
                        }
                        // An id with no activity makes First throw InvalidOperationException,
                        // which the general catch handles.
                        act2 = docProcess.SelectedWorkflow.Activities.First(p => p.Id == docProcess.NextActivityId);

                        //When the workflow completes while documents remain, continue with partial validation
                        if (act2.ActivityType == ActivityTypes.CompleteProcess)
                        {
                            // Documents not yet included are marked completed, and the loop goes
                            // back to the remembered partial validation activity.
                            // CheckActivityConditions then skips those completed documents. If no
                            // partial validation id was recorded, the lookup below throws.
                            if (docProcess.AllExportDocuments.Any(p => p.IsIncluded == false))
                            {
                                foreach (var doc in docProcess.AllExportDocuments.Where(p=>p.IsIncluded == false))
                                {
                                    doc.IsProcessCompleted = true;
                                }
                                progress.Report(new ProgressMessage("Workflow finished. Continuing partial validation", docProcess.ProcessId));
                                //the following step should be the pv
                                docProcess.NextActivityId = docProcess.PartialValidationActivityId;
                                act2 = docProcess.SelectedWorkflow.Activities.First(p => p.Id == docProcess.NextActivityId);
                            }
                        }
                    }
                }
                // The completion settings come from the CompleteProcess activity that ended the
                // loop.
                docProcess.SelectedWorkflow.ActiveCompletionSettings = act2.ActivitySettings as CompletionSettings;
                docProcess.EntityProcess.ProcessState = ProcessStates.Completed;
                if (!isTest)
                    FinalizeProcess(docProcess, false);
            }//End try part
            catch (Exceptions.OutOfVolumeException ex)
            {
                // A volume exception is never suspended. The batch is marked InError and the
                // exception is rethrown.
                ctToken.Cancel();
                timeoutNotificationTimer.Stop();
                docProcess.EntityProcess.ProcessState = ProcessStates.InError;
                // Notes are joined with " | ", so an existing note "A" becomes "A | " followed by
                // the message.
                docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + ex.Message;
                docProcess.AddException(new ProcessException(act, ex));

                throw;
            }
            catch (Exception ex)
            {
                // In tests, every exception is rethrown without changing the process state.
                if (!isTest)
                {
                    // The batch is suspended in an error state only if it was not sent to error by
                    // the user and batch states are stored. The states folder must hold at least
                    // one snapshot, or, when rule states are ignored, at least one file whose name
                    // lacks "Rule_". A folder holding only Rule_ files therefore falls through to
                    // InError.
                    if (processState != ProcessStates.Errored && docProcess.SelectedWorkflow.StoreBatchStates && ((!docProcess.SelectedWorkflow.IgnoreRuleBatchStateOnError && Directory.GetFiles(docProcess.BatchStatesFolder).Any()) || (docProcess.SelectedWorkflow.IgnoreRuleBatchStateOnError && Directory.GetFiles(docProcess.BatchStatesFolder).Any(p => !System.IO.Path.GetFileName(p).Contains("Rule_")))))
                    {
                        // Suspension does not rethrow, so the method falls through to return true.
                        progress.Report(new ProgressMessage(ex.Message, ex, docProcess, false));
                        progress.Report(new ProgressMessage("Suspending batch in error state", docProcess.ProcessId));
                        ctToken.Cancel();
                        timeoutNotificationTimer.Stop();
                        this.ReportDataHandler.LogEndProcessStep(null, imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, ex.Message);
                    }
                    else
                    {
                        // A stack trace that mentions sql or oracle, in any case, marks the whole
                        // workflow as unprocessable for this importer.
                        if (ex.StackTrace.ToLower().Contains("sql") || ex.StackTrace.ToLower().Contains("oracle"))
                        {
                            BaseImporter.UnprocessableWorkflowIds.Add(docProcess.SelectedWorkflow.Id);
                        }
                        ctToken.Cancel();
                        timeoutNotificationTimer.Stop();
                        docProcess.EntityProcess.ProcessState = ProcessStates.InError;
                        docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + ex.Message;
                        docProcess.AddException(new ProcessException(act, ex));
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }//End Catch

            return true;
        }

        /// <summary>
        /// Can be expanded for other conditions to validate, not string
        /// </summary>
        private void CheckActivityConditions(CEImport.Settings.ActivityContainer act, BaseDocumentProcess docProcess)
        {
            // The process id is copied so the log lambdas below capture a plain int.
            int processId = docProcess.EntityProcess.Id;

            // Settings of another type give null here and throw NullReferenceException.
            switch ((act.ActivityConditionSettings as CEImport.Settings.ActivityConditionSettings).ActivityConditionType)
            {
                case CEImport.Settings.ActivityConditionTypes.None:
                    break;
                case CEImport.Settings.ActivityConditionTypes.Script:
                    {
                        CEImport.Settings.ActivityConditionTypeScript classTypeScript = (act.ActivityConditionSettings as CEImport.Settings.ActivityConditionSettings).ActivityConditionTypeObject as CEImport.Settings.ActivityConditionTypeScript;

                        // The script assembly is the first loaded assembly whose full name
                        // contains the activity settings' project id.
                        System.Reflection.Assembly scriptAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(act.ActivitySettings.ProjectId.ToString()));
                        if (scriptAssembly == null) throw new Exception("Scripting assembly was not loaded");

                        // The class is looked up among the exported types by name, ignoring case.
                        var classTypeActivityCondition = scriptAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(classTypeScript.ScriptClass, StringComparison.InvariantCultureIgnoreCase));
                        if (classTypeActivityCondition == null) throw new Exception("Script activity condition '" + classTypeScript.ScriptClass + "' has no corresponding class in scripting solution");

                        // Reports at Message level.
                        Action<string> logInfo = new Action<string>((s) =>
                        {
                            progress.Report(new ProgressMessage(s, processId, ProgressTypes.Message));
                        });
                        // Reports at Debug level.
                        Action<string> logMsg = new Action<string>((s) =>
                        {
                            progress.Report(new ProgressMessage(s, processId, ProgressTypes.Debug));
                        });

                        // The script class must have a public parameterless constructor and derive
                        // from ActivityConditionScriptBase, or this line throws.
                        var conditionScript = (CEScriptObjects.ActivityConditionScriptBase)Activator.CreateInstance(classTypeActivityCondition);
                        conditionScript.LogInfo = logMsg;
                        conditionScript.LogMsg = logInfo;
                        // The script gets the shared service token, not the per-activity timeout
                        // token.
                        conditionScript.CancellationToken = ct;
                        conditionScript.ActivityName = act.Name;
                        conditionScript.ProfileName = act.SettingsName;
                        conditionScript.Batch = new CEScriptObjects.SCProcess();
                        conditionScript.Batch.Initialize(docProcess);
                        try
                        {
                            var process = new CEScriptObjects.SCProcess();
                            process.Initialize(docProcess);
                            // Only documents not marked invalid by partial validation and not yet
                            // completed are evaluated. Every other document keeps its previous
                            // CanExecuteDocument value.
                            foreach (var doc in docProcess.AllExportDocuments.Where(p => p.IsPartialValidationValid != false && p.IsProcessCompleted == false))
                            {
                                doc.CanExecuteDocument = conditionScript.CanExecuteDocument(new CEScriptObjects.SCDocument(doc));
                            }
                        }
                        catch (Exception)
                        { throw; }
                    }
                    break;
                default:
                    // An unknown condition type stops the activity with an exception.
                    throw new Exception("Invalid activity condition type: " + (act.ActivityConditionSettings as CEImport.Settings.ActivityConditionSettings).ActivityConditionType.ToString());
            }
        }

        /// <summary>
        /// Returns the snapshot path, or the passed path when no snapshot is written, which is null
        /// for every call in this file. Only one of the three database log calls is made, and the
        /// download flag takes precedence over the rule-match flag.
        /// </summary>
        private string LogStartProcessStep(BaseDocumentProcess docProcess, IActivityContainer act, ActivityStates state, bool storeState, 
            bool isDownloadStep, bool isRuleMatchStep, string path = null)
        {
            //Backup current config Id, as the stored settings are just backup for data interpretation - note this is not the reload
            docProcess.ConfigId = CECommon.Global.LoadedConfigId;
            // The process id is stored before any snapshot is written, so the snapshot includes
            // it.
            docProcess.StoreProcessId();

            if (storeState)
            {
                // Snapshot files are named by time of day down to milliseconds plus the activity
                // name, for example 143005123_Validation.json. These are the files the error
                // handler in ProcessWorkflow counts.
                path = System.IO.Path.Combine(docProcess.BatchStatesFolder, DateTime.Now.ToString("HHmmssfff") + "_" + act.Name + ".json");

                // A file with the same name is replaced rather than appended to.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
                try
                {
                    // The settings keep shared object references with $id and $ref, write type
                    // names where the declared type differs, and omit default values.
                    var serializer = new Newtonsoft.Json.JsonSerializer
                    {
                        ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Serialize,
                        PreserveReferencesHandling = Newtonsoft.Json.PreserveReferencesHandling.Objects,
                        DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore,
                        ContractResolver = new CECommon.WritablePropertiesOnlyResolver(), //No need for full cloning as this is locally serialized
                        TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                        ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace
                    };

                    using (System.IO.StreamWriter sw = new StreamWriter(path))
                    using (Newtonsoft.Json.JsonWriter writer = new Newtonsoft.Json.JsonTextWriter(sw))
                    {
                        serializer.Serialize(writer, docProcess);
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                // The process entity points to the latest snapshot and is marked Completed only
                // when a snapshot was written.
                docProcess.EntityProcess.ExternalProcessObjectPath = path;
                docProcess.EntityProcess.ActivityState = ActivityStates.Completed;
            }

            // The service number is parsed from the second command-line argument. A missing or
            // non-numeric argument throws, so for machine HOST and argument 2 the step is logged
            // as HOST\Service_2.
            int svID = Convert.ToInt32(System.Environment.GetCommandLineArgs()[1]);
            if(isDownloadStep)
            {
                this.ReportDataHandler.LogDownloadProcessStep(imp.BaseSettings.DataBaseSettings, docProcess,
                    Environment.MachineName + "\\Service_" + svID.ToString(), path);
            }
            else if(isRuleMatchStep)
            {
                this.ReportDataHandler.LogRuleMatchProcessStep(imp.BaseSettings.DataBaseSettings, docProcess,
                    Environment.MachineName + "\\Service_" + svID.ToString(), path);
            }
            else
            {
                this.ReportDataHandler.LogStartProcessStep(null, imp.BaseSettings.DataBaseSettings, docProcess, act,
                    Environment.MachineName + "\\Service_" + svID.ToString(), false, path);
            }
            return path;
        }
    }
}
