using System;
using System.Collections.Generic;
using System.Threading;

namespace CEScriptObjects
{
    /// <summary>
    /// What the service wires into every script before running it: its loggers and cancellation.
    /// </summary>
    public abstract class ScriptBase
    {
        public Action<string> LogInfo { get; set; }
        public Action<string> LogMsg { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }

    public abstract class ActivityScriptBase : ScriptBase
    {
        public abstract bool Execute(SCProcess batch, Dictionary<string, string> properties);
    }

    /// <summary>
    /// Decides per document whether a step runs for it; Batch is the batch the documents belong to.
    /// </summary>
    public abstract class ActivityConditionScriptBase : ScriptBase
    {
        public string ActivityName { get; set; }
        public string ProfileName { get; set; }
        public SCProcess Batch { get; set; }

        public abstract bool CanExecuteDocument(SCDocument document);
    }

    /// <summary>
    /// Returns true to let the module go on with its default error handling.
    /// </summary>
    public abstract class ActivityErrorScriptBase : ScriptBase
    {
        public abstract bool ExecuteOnError(SCProcess batch, Dictionary<string, string> properties, string srcActivityName, string srcProfileName, Exception ex, bool isGlobalError);
    }

    public abstract class FileImportScriptBase : ScriptBase
    {
        public abstract List<SCFileImportBatch> ImportFiles(string folder);
    }

    public abstract class FlowConditionScriptBase : ScriptBase
    {
        public abstract bool CanExecuteActivity(SCProcess batch);
    }

    public abstract class RulePatternScriptBase : ScriptBase
    {
        public abstract bool IsMatch(SCIImportInfo info);
    }

    public abstract class ClassificationScriptBase : ScriptBase
    {
        public abstract List<string> Classify(SCDocument document, List<string> documentTypes);
    }

    /// <summary>
    /// Converts fileName into newFileName and returns the extension of the result.
    /// </summary>
    public abstract class ConversionScriptBase : ScriptBase
    {
        public abstract string ConvertFile(string fileName, string newFileName);
    }

    public abstract class ExtractionScriptBase : ScriptBase
    {
        public abstract void Document_AfterExtract(SCDocument document);
    }

    /// <summary>
    /// Returns the documents of each new batch, or null when the batch stays as it is.
    /// </summary>
    public abstract class BatchSplittingScriptBase : ScriptBase
    {
        public abstract List<List<SCDocument>> SplitBatch(SCProcess batch);
    }

    /// <summary>
    /// Downloads uri to internalPath and returns the file name to use, or an empty string.
    /// </summary>
    public abstract class FileInsertionDownloadScriptBase : ScriptBase
    {
        public abstract string DownloadFile(string uri, string internalPath);
    }

    public abstract class ValidationScriptBase : ScriptBase
    {
    }

    public abstract class ZoneSelectionScriptBase : ScriptBase
    {
    }

    public abstract class FieldFormatterScriptBase : ScriptBase
    {
        public abstract FieldFormatterResult FormatField(string value);
    }

    public abstract class LocatorScriptBase : ScriptBase
    {
        public abstract List<SCAlternative> Execute(List<string> targetText, List<SCDocument> documents, bool ignorePageRestrictions, string fileCriteria);
    }

    public abstract class ValidationRuleScriptBase : ScriptBase
    {
        public abstract ValidationRuleResult Validate(SCDocument doc, SCExtractionResult result);
    }

    public abstract class SelectionListScriptBase : ScriptBase
    {
        public abstract void Document_AfterClassify(SCDocument document, SCSelectionListResult result);
    }
}
