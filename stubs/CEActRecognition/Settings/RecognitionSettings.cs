// Part of the CEActRecognition stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using System.Xml.Serialization;
using CECommon;

namespace CEActRecognition.Settings
{
    public enum RecognitionLogic
    {
        Default,
        AutoTemplateAndKeywords
    }

    /// <summary>
    /// A recognition step: which OCR profile it reads with and how templates are found. The lookups
    /// of the profiles it refers to are wired by the service's profile registry.
    /// </summary>
    public class RecognitionSettings : SettingsProfile
    {
        public static event Func<Guid, BaseRecognitionSettings> GetOcrSettings;
        public static event Func<Guid, BaseRecognitionSettings> GetBarcodeSettings;
        public static event Func<Guid, PdfExportSettings> GetPdfExportSettings;
        public static event Func<Guid, SettingsProfile> GetZoneRemovalSettings;
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;

        public RecognitionLogic Logic { get; set; }
        public Guid OcrSettingsId { get; set; }
    }

    /// <summary>
    /// Base of the engine profiles (OCR, barcode, ICR, OMR and their zone variants).
    /// </summary>
    public class BaseRecognitionSettings : SettingsProfile
    {
        public static event Func<Guid, CleanupSettings> GetImageCleanupSettings;
        public static event Func<Guid, CleanupSettings> AdvancedGetImageCleanupSettings;
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;
        public static event Func<Guid, CleanupAdvancedSettings> AdvancedGetImageCleanupAdvancedSettings;
    }

    /// <summary>
    /// An OCR profile; LoadProfilesToObject copies the barcode profile it includes into the object,
    /// so a helper process that only gets this object's XML has it too.
    /// </summary>
    public class OcrSettings : BaseRecognitionSettings
    {
        public static event Func<Guid, BaseRecognitionSettings> GetIncludedBarcodeSettings;

        public OcrEngineTypes OcrEngineType { get; set; }
        public Guid IncludedBarcodeSettingsId { get; set; }
        public BarcodeSettings IncludedBarcodeSettings { get; set; }

        public void LoadProfilesToObject()
        {
            IncludedBarcodeSettings = GetIncludedBarcodeSettings?.Invoke(IncludedBarcodeSettingsId) as BarcodeSettings;
        }
    }

    public class BarcodeSettings : BaseRecognitionSettings
    {
        public static event Func<Guid, BaseRecognitionSettings> GetIncludedOcrSettings;

        public BarcodeEngineTypes BarcodeEngineType { get; set; }
        public Guid IncludedOcrSettingsId { get; set; }
    }

    public class IcrSettings : BaseRecognitionSettings
    {
        public IcrEngineTypes EngineType { get; set; }
    }

    public class OmrSettings : BaseRecognitionSettings
    {
    }

    public class OcrZoneSettings : BaseRecognitionSettings
    {
    }

    public class BarcodeZoneSettings : BaseRecognitionSettings
    {
    }

    /// <summary>
    /// Lookups used by recognition profile sets (ICR and OCR zone profiles by id).
    /// </summary>
    public static class RecognitionProfileSet
    {
        public static event Func<Guid, BaseRecognitionSettings> GetIcrSettings;
        public static event Func<Guid, BaseRecognitionSettings> GetOcrZoneSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;
    }
}
