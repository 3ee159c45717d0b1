using System.Collections.Generic;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEScriptObjects
{
    /// <summary>
    /// The batch as a script sees it; Initialize binds it to the service's batch.
    /// </summary>
    public class SCProcess
    {
        public IDocumentProcess Process { get; private set; }

        public void Initialize(IDocumentProcess process)
        {
            Process = process;
        }
    }

    /// <summary>
    /// One document of a batch as a script sees it.
    /// </summary>
    public class SCDocument
    {
        public WorkflowDocument Document { get; }

        public SCDocument(WorkflowDocument document)
        {
            Document = document;
        }
    }

    /// <summary>
    /// The import info a rule pattern script matches on.
    /// </summary>
    public class SCIImportInfo
    {
        public IImportInfo Info { get; }

        public SCIImportInfo(IImportInfo info)
        {
            Info = info;
        }
    }

    /// <summary>
    /// A batch a file import script asks the service to import: its documents and batch fields.
    /// </summary>
    public class SCFileImportBatch
    {
        public string Description { get; set; }
        public List<SCFileImportDocument> Documents { get; set; } = new List<SCFileImportDocument>();
        public List<SCImportField> ImportFields { get; set; } = new List<SCImportField>();
    }

    /// <summary>
    /// A document of an import batch: its files and document fields.
    /// </summary>
    public class SCFileImportDocument
    {
        public List<string> Files { get; set; } = new List<string>();
        public List<SCImportField> ImportFields { get; set; } = new List<SCImportField>();

        public SCFileImportDocument(string fileName)
        {
            Files.Add(fileName);
        }
    }

    public class SCImportField
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public SCImportField(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    public class FieldFormatterResult
    {
        public string FormattedValue { get; set; }
    }

    public class ValidationRuleResult
    {
    }

    public class SCAlternative
    {
    }

    public class SCExtractionResult
    {
    }

    public class SCSelectionListResult
    {
    }
}
