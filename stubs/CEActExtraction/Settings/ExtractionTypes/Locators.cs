// Part of the CEActExtraction stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CEActRecognition.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System.Xml.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes
{
    public class BarcodeLocator : SettingsProfile, ILocator
    {
        public static event Func<Guid, BaseRecognitionSettings> GetExtractionBarcodeSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }

    public class FormatLocator : SettingsProfile, ILocator
    {
        public static event Func<Guid, BaseRecognitionSettings> GetExtractionOcrSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }

    public class BlankPageRemoval : SettingsProfile
    {
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }

    /// <summary>
    /// Combines the results of several locators into one field.
    /// </summary>
    public class ComboLocator : SettingsProfile, ILocator
    {
        public List<ComboItem> ComboItems { get; set; } = new List<ComboItem>();
    }

    public class ComboItem
    {
        [XmlIgnore]
        public ILocator Locator { get; set; }
        public Guid LocatorFieldId { get; set; }
        [XmlIgnore]
        public IExtractionField LocatorField { get; set; }
    }

    /// <summary>
    /// Reads invoice fields and learns their zones per template; a zone is retrained only after it
    /// was corrected MinChangedCounter times.
    /// </summary>
    public class InvoiceLocator : SettingsProfile, ILocator, ITrainable
    {
        public string FieldTemplateId { get; set; }
        public bool TrainingActivated { get; set; }
        public int MinChangedCounter { get; set; } = 1;
    }

    /// <summary>
    /// Stand-in: classifies documents with an ONNX model, which cannot be trained or run on this
    /// machine; training only exports the text.
    /// </summary>
    public class OnnxClassifierLocator : SettingsProfile, ILocator
    {
        /// <summary>Writes the document's recognised text, a line each, beside its file as "name_type.txt" and returns that file.</summary>
        public string ExportTraining(WorkflowDocument doc, string documentType, IProgress<ProgressMessage> progress, CancellationToken ct, int processId, IDocumentProcess docProcess)
        {
            var file = Path.Combine(Path.GetDirectoryName(doc.StoredFullName), Path.GetFileNameWithoutExtension(doc.StoredFullName) + "_" + documentType + ".txt");
            File.WriteAllLines(file, doc.Media.SelectMany(p => p.OcrResults).SelectMany(p => p.Pages).SelectMany(p => p.Lines).Select(p => p.Text));
            return file;
        }
    }
}
