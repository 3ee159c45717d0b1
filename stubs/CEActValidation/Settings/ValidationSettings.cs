// Part of the CEActValidation stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using System.Xml.Serialization;
using CECommon;

namespace CEActValidation.Settings
{
    public enum ValidationProfileTypes
    {
        Default,
        Conditional
    }

    public enum InvalidValidationActions
    {
        Error,
        ReturnExternal
    }

    /// <summary>
    /// A validation step: the rules on batch and document fields, or, when Conditional, the
    /// validation profiles it chooses from.
    /// </summary>
    public class ValidationSettings : SettingsProfile
    {
        public ValidationProfileTypes ProfileType { get; set; }
        public InvalidValidationActions InvalidValidationAction { get; set; }
        public List<ValidationField> BatchValFields { get; set; } = new List<ValidationField>();
        public List<ValidationField> DocumentValFields { get; set; } = new List<ValidationField>();
        public List<ValidationProfileMapping> ProfileMappings { get; set; } = new List<ValidationProfileMapping>();
    }

    public class ValidationField
    {
        public Guid ValidationRuleId { get; set; }
        public Guid ValidationRuleId2 { get; set; }
    }

    /// <summary>
    /// One choice of a conditional validation: the validation profile it refers to.
    /// </summary>
    public class ValidationProfileMapping
    {
        public static event Func<Guid, ValidationSettings> GetValidationSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;

        public Guid ProfileId { get; set; }

        [XmlIgnore]
        public ValidationSettings Profile => GetValidationSettings?.Invoke(ProfileId);
    }
}
