/*
 * Polls one account's root location and turns each eligible folder or file into an import,
 * reporting every step through the shared progress reporter and checking the shared cancellation
 * token. Import picks a listing by structure type and trigger type, caps each poll at
 * MaxImportsPerPolling, and skips names found in corruptedImports. It hands each remaining item to
 * ProcessFolder, ProcessFile, ProcessTriggerXml or ProcessTriggerScript. ProcessFolder uses the
 * handler field that Import assigns at its start. It claims a folder with marker files beside it,
 * logs it, copies its files into a working folder, and then either matches rules at once or stores
 * the folder for pending rule matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CECommon;
using CECommon.Structures;
using CEImport.Exceptions;
using CEImport.Settings;
using CEImport.Triggers;
using CEScriptObjects;

namespace CEImport.BaseConnectors;

public abstract partial class BaseConnector
{
	/// <summary>
	/// Returns no result; the count of successful items goes only to the progress log. Of the
	/// exceptions raised in the try block, only OutOfVolumeException leaves this method. Outside
	/// test mode, FinalizeAccountProcess runs on every exit because it sits in finally, including
	/// the early returns and the rethrow.
	/// </summary>
	public void Import(BaseAccountSettings account, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports)
	{
		// A new handler is built on each call, so every Process method invoked below works with
		// the handler of the current account poll.
		handler = new FileSystemHandler(progress, ct, 0);
		progress.Report(new ProgressMessage("Checking root folder: " + account.HostName));
		try
		{
			// A cancellation before listing returns at once; finally still calls
			// FinalizeAccountProcess.
			if (ct.IsCancellationRequested)
			{
				progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Error));
				return;
			}
			progress.Report(new ProgressMessage("Retrieving files..."));
			// processed starts at -1 and each report prints processed + 1, so the printed figure
			// is the number of successful items: three items returning true move it to -1, 0, 1,
			// 2, and the report prints 3.
			int processed = -1;
			int importLimit = 0;
			StructureTypes structureType = account.StructureType;
			// Any other structure type returns here without listing anything.
			if (structureType != StructureTypes.FolderSeparate && structureType != StructureTypes.FolderAsObject)
			{
				return;
			}
			// This structure treats each subfolder of the root as one import. Only date-modified
			// and simple triggers are handled; any other trigger throws and ends up in the general
			// catch below.
			if (account.StructureType == StructureTypes.FolderAsObject)
			{
				switch (account.TriggerType)
				{
				case TriggerTypes.MinTimeModified:
				{
					List<CEFileInfo> folders = handler.ListFoldersByDateModified(account, account.HostName);
					importLimit = folders.Count;
					progress.Report(new ProgressMessage($"Folder count: {importLimit}"));
					// Folders get a zero-based index here, while the file branches below pass i +
					// 1.
					for (int k = 0; k < folders.Count; k++)
					{
						if (ct.IsCancellationRequested)
						{
							progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Error));
							return;
						}
						// The cap is recomputed on each pass but can only lower the limit. Skipped
						// corrupted items still use up an index: with 10 folders, a cap of 3 and
						// folder 1 marked corrupted, only folders 0 and 2 are processed.
						if (account.MaxImportsPerPolling > 0)
						{
							importLimit = Math.Min(importLimit, account.MaxImportsPerPolling);
						}
						if (k >= importLimit)
						{
							break;
						}
						// Matching is by exact, case-sensitive full path; a match is reported and
						// skipped, and it is not counted as processed.
						if (corruptedImports.Any((ImportedObject p) => p.Name.Equals(folders[k].FullName)))
						{
							progress.Report(new ProgressMessage("Folder was previously marked as corrupted import and will not be automatically reprocessed or is already being processed by another server"));
						}
						else if (ProcessFolder(folders[k], account, k, includeRuleMatching, ct, testWrkFolder))
						{
							processed++;
						}
					}
					progress.Report(new ProgressMessage($"Folders processed: {processed + 1}"));
					break;
				}
				case TriggerTypes.TriggerSimple:
				{
					List<CEFileInfo> folders = handler.ListFoldersByTriggerSimple(account, account.HostName);
					importLimit = folders.Count;
					progress.Report(new ProgressMessage($"Folder count: {importLimit}"));
					for (int j = 0; j < folders.Count; j++)
					{
						if (ct.IsCancellationRequested)
						{
							progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Error));
							return;
						}
						if (account.MaxImportsPerPolling > 0)
						{
							importLimit = Math.Min(importLimit, account.MaxImportsPerPolling);
						}
						if (j >= importLimit)
						{
							break;
						}
						if (corruptedImports.Any((ImportedObject p) => p.Name.Equals(folders[j].FullName)))
						{
							progress.Report(new ProgressMessage("Folder was previously marked as corrupted import and will not be automatically reprocessed or is already being processed by another server"));
						}
						else if (ProcessFolder(folders[j], account, j, includeRuleMatching, ct, testWrkFolder))
						{
							processed++;
						}
					}
					progress.Report(new ProgressMessage($"Folders processed: {processed + 1}"));
					break;
				}
				default:
					throw new Exception("Unhandled account trigger type: " + account.TriggerType);
				}
				return;
			}
			// Loose files in the root are handled by trigger type; a trigger type with no case
			// here leaves the switch without processing anything.
			CEImport.Settings.TriggerTypes triggerType = account.TriggerType;
			string triggerFilePattern;
			List<CEFileInfo> tempFiles;
			List<SCFileImportBatch> files;
			switch (triggerType)
			{
			case TriggerTypes.MinTimeModified:
			{
				// On the server, the path and its alias are swapped once the alias directory
				// exists, and the Active flag is set so the same account object is never swapped
				// back. Example: HostName A with an existing alias B becomes HostName B and
				// HostNameAlias A. The XML and script triggers do not make this swap.
				if (Global.ExecutingAssembly == ExecutingAssembly.Server)
				{
					if (!account.HostNameAliasActive && !string.IsNullOrWhiteSpace(account.HostNameAlias) && Directory.Exists(account.HostNameAlias))
					{
						(account.HostNameAlias, account.HostName) = (account.HostName, account.HostNameAlias);
						account.HostNameAliasActive = true;
					}
					if (!account.OrfMirrorFolderAliasActive && !string.IsNullOrWhiteSpace(account.OrfMirrorFolderAlias) && Directory.Exists(account.OrfMirrorFolderAlias))
					{
						(account.OrfMirrorFolderAlias, account.OrfMirrorFolder) = (account.OrfMirrorFolder, account.OrfMirrorFolderAlias);
						account.OrfMirrorFolderAliasActive = true;
					}
				}
				tempFiles = handler.ListFilesByDateModified(account, account.HostName);
				importLimit = tempFiles.Count;
				progress.Report(new ProgressMessage($"File count: {importLimit}"));
				for (int i = 0; i < tempFiles.Count; i++)
				{
					if (ct.IsCancellationRequested)
					{
						progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Error));
						return;
					}
					if (account.MaxImportsPerPolling > 0)
					{
						importLimit = Math.Min(importLimit, account.MaxImportsPerPolling);
					}
					if (i >= importLimit)
					{
						break;
					}
					if (corruptedImports.Any((ImportedObject p) => p.Name.Equals(tempFiles[i].FullName)))
					{
						progress.Report(new ProgressMessage("File was previously marked as corrupted import and will not be automatically reprocessed or is already being processed by another server"));
					}
					else if (ProcessFile(tempFiles[i], account, i + 1, includeRuleMatching, ct, testWrkFolder, importLimit))
					{
						processed++;
					}
				}
				progress.Report(new ProgressMessage($"Files processed: {processed + 1}"));
				break;
			}
			case TriggerTypes.TriggerSimple:
			{
				if (Global.ExecutingAssembly == ExecutingAssembly.Server)
				{
					if (!account.HostNameAliasActive && !string.IsNullOrWhiteSpace(account.HostNameAlias) && Directory.Exists(account.HostNameAlias))
					{
						(account.HostNameAlias, account.HostName) = (account.HostName, account.HostNameAlias);
						account.HostNameAliasActive = true;
					}
					if (!account.OrfMirrorFolderAliasActive && !string.IsNullOrWhiteSpace(account.OrfMirrorFolderAlias) && Directory.Exists(account.OrfMirrorFolderAlias))
					{
						(account.OrfMirrorFolderAlias, account.OrfMirrorFolder) = (account.OrfMirrorFolder, account.OrfMirrorFolderAlias);
						account.OrfMirrorFolderAliasActive = true;
					}
				}
				tempFiles = handler.ListFilesByTriggerSimple(account, account.HostName);
				importLimit = tempFiles.Count;
				progress.Report(new ProgressMessage($"File count: {tempFiles.Count}"));
				for (int m = 0; m < tempFiles.Count; m++)
				{
					if (ct.IsCancellationRequested)
					{
						progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Error));
						return;
					}
					if (account.MaxImportsPerPolling > 0)
					{
						// Capping from tempFiles.Count rather than from the running limit gives
						// the same value, since the limit starts at that count.
						importLimit = Math.Min(tempFiles.Count, account.MaxImportsPerPolling);
					}
					if (m >= importLimit)
					{
						break;
					}
					if (corruptedImports.Any((ImportedObject p) => p.Name.Equals(tempFiles[m].FullName)))
					{
						progress.Report(new ProgressMessage("File was previously marked as corrupted import and will not be automatically reprocessed or is already being processed by another server"));
					}
					else if (ProcessFile(tempFiles[m], account, m + 1, includeRuleMatching, ct, testWrkFolder, importLimit))
					{
						processed++;
					}
				}
				progress.Report(new ProgressMessage($"Files processed: {processed + 1}"));
				break;
			}
			case TriggerTypes.TriggerXml:
			{
				triggerFilePattern = (account.Trigger as TriggerFileXml).TriggerFilePattern;
				tempFiles = handler.ListFilesByTriggerXml(account, account.HostName, triggerFilePattern, IsTest);
				importLimit = tempFiles.Count;
				progress.Report(new ProgressMessage($"File count: {tempFiles.Count}"));
				// The loop bound is importLimit itself, which the first pass lowers to the cap:
				// with 10 files and a cap of 3, l runs 0, 1, 2.
				for (int l = 0; l < importLimit; l++)
				{
					if (ct.IsCancellationRequested)
					{
						progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Error));
						return;
					}
					if (account.MaxImportsPerPolling > 0)
					{
						importLimit = Math.Min(tempFiles.Count, account.MaxImportsPerPolling);
					}
					if (l >= tempFiles.Count)
					{
						break;
					}
					if (corruptedImports.Any((ImportedObject p) => p.Name.Equals(tempFiles[l].FullName)))
					{
						progress.Report(new ProgressMessage("File was previously marked as corrupted import and will not be automatically reprocessed or is already being processed by another server"));
					}
					else if (ProcessTriggerXml(tempFiles[l], account, l + 1, includeRuleMatching, ct, testWrkFolder, importLimit))
					{
						processed++;
					}
				}
				progress.Report(new ProgressMessage($"Files processed: {processed + 1}"));
				break;
			}
			case TriggerTypes.Script:
			{
				// Script triggers yield batches of documents, each document holding one or more
				// files; each batch is one unit for both the cap and the count.
				files = handler.ListFilesByScript(account, account.HostName, (account.Trigger as TriggerScript).ScriptClass, IsTest);
				progress.Report(new ProgressMessage($"Batch count: {files.Count}"));
				for (int i = 0; i < files.Count; i++)
				{
					if (ct.IsCancellationRequested)
					{
						progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Error));
						return;
					}
					// A cap of 0 or less means no limit.
					if (i >= account.MaxImportsPerPolling && account.MaxImportsPerPolling > 0)
					{
						break;
					}
					List<string> batchFiles = new List<string>();
					foreach (SCFileImportDocument document in files[i].Documents)
					{
						batchFiles.AddRange(document.Files);
					}
					// A whole batch is skipped if any of its files matches a corrupted entry. This
					// comparison ignores case, unlike the exact match used for single files and
					// folders.
					IEnumerable<ImportedObject> corruptedBatchFiles = corruptedImports.Where((ImportedObject p) => batchFiles.Any((string q) => p.Name.Equals(q, StringComparison.InvariantCultureIgnoreCase)));
					if (corruptedBatchFiles.Any())
					{
						progress.Report(new ProgressMessage("Batch file: " + corruptedBatchFiles.First().Name + " was previously marked as corrupted import or is already being processed by another server and prevents the batch from being processed"));
						continue;
					}
					ProcessTriggerScript(files[i], account, i + 1, includeRuleMatching, ct, testWrkFolder, importLimit);
					// ProcessTriggerScript reports no result, so every batch handed to it counts,
					// failed ones too; skipped batches do not.
					processed++;
				}
				progress.Report(new ProgressMessage($"Batches processed: {processed + 1}"));
				break;
			}
			}
		}
		catch (OutOfVolumeException)
		{
			// Running out of licensed volume is passed on to the caller instead of being reported
			// and mailed like other errors.
			throw;
		}
		catch (Exception ex)
		{
			// In test mode, errors go only to the progress log. Otherwise the message is
			// force-written with the exception attached, and a global error mail is sent.
			if (IsTest)
			{
				progress.Report(new ProgressMessage("Error processing account " + account.Name + " : " + ex.Message));
			}
			else
			{
				progress.Report(new ProgressMessage("Error processing account " + account.Name + "  : " + ex.Message, ex, null, forceWrite: true));
				BaseImporter.SendGlobalErrorMailOther(ex, null, account);
			}
		}
		finally
		{
			if (!IsTest)
			{
				FinalizeAccountProcess();
			}
		}
	}

	/// <summary>
	/// Returns true when the folder was claimed, logged, copied, and then either rule-matched or
	/// stored as pending, or when a test run finishes. A skip, cancellation or handled error
	/// returns false. Outside test mode, OutOfVolumeException is rethrown.
	/// </summary>
	public bool ProcessFolder(CEFileInfo di, BaseAccountSettings account, int indexInCollection, bool includeRuleMatching, CancellationToken ct, string testWrkFolder)
	{
		BaseDocumentProcess baseDocumentProcess = new BaseDocumentProcess
		{
			IndexInMessageCollection = indexInCollection,
			AccountSettings = account
		};
		try
		{
			if (ct.IsCancellationRequested)
			{
				progress.Report(new ProgressMessage("Application was stopped! No further processing will be started. Files in progress will be finished...", 0, ProgressTypes.Error));
				return false;
			}
			if (!IsTest)
			{
				// Outside test mode, the folder is claimed through sibling marker files named
				// after it. A .bsy file marks the claim, and an existing .err, .erp or .imp file
				// keeps the folder from being taken.
				string readyFile = di.FullName + ".rdy";
				try
				{
					if (Directory.Exists(di.FullName) && !File.Exists(di.FullName + ".err") && !File.Exists(di.FullName + ".erp") && !File.Exists(di.FullName + ".imp"))
					{
						bool alreadyTaken = false;
						// FileMode.CreateNew throws when .bsy already exists, so only one claimant
						// can create it. That exception lands in the catch below, and the folder
						// is skipped with message (2).
						using (new FileStream(di.FullName + ".bsy", FileMode.CreateNew))
						{
							// The conditions are checked again once .bsy exists, because the
							// folder may have been removed or marked between the first check and
							// the create. In that case this run deletes its own .bsy and skips the
							// folder.
							if (!Directory.Exists(di.FullName) || File.Exists(di.FullName + ".err") || File.Exists(di.FullName + ".erp") || File.Exists(di.FullName + ".imp"))
							{
								alreadyTaken = true;
							}
						}
						if (alreadyTaken)
						{
							progress.Report(new ProgressMessage("Folder is already being processed and will be ignored (1): " + Path.GetFileNameWithoutExtension(di.FullName), 0, ProgressTypes.ErrorProcessingDetails));
							File.Delete(di.FullName + ".bsy");
							return false;
						}
					}
					else
					{
						progress.Report(new ProgressMessage("Folder was already removed or processed by another service: " + Path.GetFileNameWithoutExtension(di.FullName), 0, ProgressTypes.ErrorProcessingDetails));
						return false;
					}
				}
				catch (Exception)
				{
					progress.Report(new ProgressMessage("Folder is already being processed and will be ignored (2):  " + Path.GetFileNameWithoutExtension(di.FullName), 0, ProgressTypes.ErrorProcessingDetails));
					return false;
				}
				// The .bsy file is kept as this run's claim; an existing .rdy file beside the
				// folder is deleted.
				if (File.Exists(readyFile))
				{
					File.Delete(readyFile);
				}
				baseDocumentProcess.CurrentFolder = new CEFileInfo(di.FullName);
			}
			// Licence volume is checked before any logging or copying, and again after the files
			// are copied.
			if (!IsTest && !BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
			{
				throw new OutOfVolumeException();
			}
			progress.Report(new ProgressMessage("Parsing folder: " + di.FullName, 0));
			DateTime startTime = DateTime.Now;
			ImportInfo importInfo = new ImportInfo(ImportObjectTypes.ImportFolder)
			{
				FolderName = di.Name,
				FolderNameFull = di.FullName,
				DateCreated = di.DateCreated,
				DateModified = di.DateModified,
				DateReceived = di.DateCreated,
				Size = di.Size
			};
			// Size is divided by 1000, not 1024, and formatted with two decimals using the current
			// culture's separator: 2500 gives 2.50kb.
			importInfo.SizeString = (importInfo.Size / 1000.0).ToString("f2") + "kb";
			// ParentFolder is the name of the directory that contains the folder: for C:\in\batch1
			// it is "in".
			importInfo.ParentFolder = new DirectoryInfo(Path.GetDirectoryName(di.FullName)).Name;
			baseDocumentProcess.IndexInMessageCollection = indexInCollection;
			baseDocumentProcess.CurrentFolder = di;
			if (IsTest)
			{
				// Test runs start from a fresh process object without AccountSettings, and they
				// copy and rule-match only when includeRuleMatching is set. The result is sent
				// back as the progress message's Object instead of being logged or finalized.
				baseDocumentProcess = new BaseDocumentProcess
				{
					IndexInMessageCollection = indexInCollection
				};
				if (includeRuleMatching)
				{
					// The working folder is named from the current time to the second.
					baseDocumentProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), indexInCollection.ToString());
					int fileIndex = 0;
					foreach (CEFileInfo file in handler.ListFilesByDateModified(account, di.FullName))
					{
						fileIndex++;
						// Each file is copied under its running index plus its own extension, so
						// copied names never clash: a third file scan.PDF becomes 3.PDF, and a
						// third file with no extension becomes 3.none.
						string extension = Path.GetExtension(removeInvalidPathChars(file.Name));
						if (string.IsNullOrEmpty(extension))
						{
							extension = ".none";
						}
						string targetPath = Path.Combine(baseDocumentProcess.AttachmentWorkingFolder, fileIndex + extension);
						handler.DownloadFile(file, targetPath);
						importInfo.Children.Add(new WorkflowDocument(file.FullName, targetPath));
					}
					baseDocumentProcess.CurrentFolder = di;
					(List<StatsRuleStep> matchedRules, ActivityContainer matchedContainer) = baseDocumentProcess.GetDocProcessExecutionBlock(importInfo, account, progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);
					importInfo.MatchedRules = matchedRules;
					importInfo.MatchedContainer = matchedContainer;
					progress.Report(new ProgressMessage($"Advanced license count: {baseDocumentProcess.AdvLicenseCount}"));
					importInfo.MatchedRules = matchedRules;
					importInfo.MatchedContainer = matchedContainer;
					// The whole test temp folder is removed after matching, so the copied files do
					// not outlive the test run.
					Directory.Delete(baseDocumentProcess.AccountTempFolder, recursive: true);
				}
				baseDocumentProcess.CurrentFolder = di;
				progress.Report(new ProgressMessage
				{
					Object = importInfo
				});
			}
			else
			{
				(bool, int) logResult = ReportDataHandler.LogInitialObject(imp.BaseSettings.DataBaseSettings, importInfo);
				// A false result means the folder is already logged as in progress under the
				// returned ID; the .bsy file is then deleted and the folder skipped.
				if (!logResult.Item1)
				{
					if (File.Exists(di.FullName + ".bsy"))
					{
						File.Delete(di.FullName + ".bsy");
					}
					progress.Report(new ProgressMessage($"Folder is already in progress with ID {logResult.Item2} and will be ignored", 0, ProgressTypes.ErrorProcessingDetails));
					return false;
				}
				try
				{
					int fileIndex = 0;
					List<CEFileInfo> files = handler.ListFilesByDateModified(account, di.FullName);
					// An empty folder throws here. The catch below turns this, like any copy
					// failure, into a plain skip only when the folder itself has disappeared;
					// otherwise the exception reaches the outer catch and the folder is finalized
					// as an error.
					if (!files.Any())
					{
						throw new Exception("Folder does not contain any files and cannot be processed");
					}
					// Spaces are removed from the account name to form the working folder name:
					// "Main Inbox" gives "MainInbox".
					baseDocumentProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""), indexInCollection.ToString());
					// thumbs.db files are left out, matched ignoring case, and they do not use up
					// a file index.
					foreach (CEFileInfo file in from p in files
						where !p.Name.ToLower().Equals("thumbs.db")
						select p)
					{
						fileIndex++;
						string extension = Path.GetExtension(removeInvalidPathChars(file.Name));
						if (string.IsNullOrEmpty(extension))
						{
							extension = ".none";
						}
						string path = Path.Combine(baseDocumentProcess.AttachmentWorkingFolder, fileIndex + extension);
						handler.DownloadFile(file, path);
						importInfo.Children.Add(new WorkflowDocument(file.FullName, path));
					}
				}
				catch (Exception)
				{
					if (!Directory.Exists(di.FullName))
					{
						progress.Report(new ProgressMessage("Folder no longer exists and will be ignored (2): " + Path.GetFileNameWithoutExtension(di.FullName), 0, ProgressTypes.ErrorProcessingDetails));
						return false;
					}
					throw;
				}
				if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
				{
					throw new OutOfVolumeException();
				}
				// Process start and download start both use startTime, which was taken before
				// logging and copying, so the download span includes the initial log call.
				baseDocumentProcess.StartProcessTime = startTime;
				baseDocumentProcess.StartDownloadTime = startTime;
				baseDocumentProcess.EndDownloadTime = DateTime.Now;
				baseDocumentProcess.StartRuleMatchTime = DateTime.Now;
				baseDocumentProcess.CurrentFolder = di;
				baseDocumentProcess.Info = importInfo;
				baseDocumentProcess.ProcessTagDescription = baseDocumentProcess.Info.FolderName;
				// Rule matching runs now only when the active service settings ask for it;
				// otherwise the prepared process goes to StoreRuleMatchPending and the method
				// still returns true. A false result from ProcessRuleMatching ends the method with
				// false and leaves EndRuleMatchTime unset.
				if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
				{
					if (!ProcessRuleMatching(baseDocumentProcess, false, null))
					{
						return false;
					}
					baseDocumentProcess.EndRuleMatchTime = DateTime.Now;
				}
				else
				{
					StoreRuleMatchPending(baseDocumentProcess, this);
				}
			}
			return true;
		}
		catch (OperationCanceledException)
		{
			// Cancellation during the work, whether direct or wrapped in an AggregateException,
			// rolls the process back with removeProcess set, and the method then returns false.
			progress.Report(new ProgressMessage("Rule matching was cancelled."));
			baseDocumentProcess.CurrentFolder = di;
			RollBackProcess(baseDocumentProcess, removeProcess: true);
		}
		catch (AggregateException aggregateException) when (aggregateException.InnerException is OperationCanceledException)
		{
			progress.Report(new ProgressMessage("Rule matching was cancelled."));
			baseDocumentProcess.CurrentFolder = di;
			RollBackProcess(baseDocumentProcess, removeProcess: true);
		}
		catch (Exception exception)
		{
			// In test mode, the account is sent as the progress Object before the error text, and
			// nothing is finalized.
			if (IsTest)
			{
				progress.Report(new ProgressMessage
				{
					Object = account
				});
				progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with folder '{di.FullName}'. Message: {exception.Message}"));
			}
			else
			{
				if (exception is OutOfVolumeException)
				{
					throw;
				}
				// Errors whose message contains "Insufficient memory" are also tallied in a shared
				// counter on BaseImporter.
				if (exception.Message.Contains("Insufficient memory"))
				{
					BaseImporter.OutOfMemoryExceptionCounter++;
				}
				// At least one exception is recorded on the process before finalizing; an
				// exception recorded earlier is kept as it is.
				if (baseDocumentProcess.Exceptions == null || !baseDocumentProcess.Exceptions.Any())
				{
					baseDocumentProcess.AddException(new ProcessException(new ActivityContainer(), exception));
				}
				// Without a selected workflow, the no-rule error path is used; otherwise the
				// regular finalization runs. Both are called with isError set.
				if (baseDocumentProcess.SelectedWorkflow == null)
				{
					FinalizeImportNoRule(baseDocumentProcess, isError: true);
				}
				else
				{
					FinalizeProcess(baseDocumentProcess, isError: true);
				}
				progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with folder '{di.FullName}'. Message: {exception.Message}", exception, null, forceWrite: false));
				BaseImporter.SendGlobalErrorMailOther(exception, baseDocumentProcess, account);
			}
		}
		// Reached after cancellation rollbacks and handled errors.
		return false;
	}
}
