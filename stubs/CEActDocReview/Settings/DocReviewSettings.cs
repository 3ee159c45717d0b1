// Part of the CEActDocReview stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using System.Xml.Serialization;
using CEActExtraction.Settings;
using CECommon;
using CECommon.Interfaces;

namespace CEActDocReview.Settings
{
    /// <summary>
    /// A document review step. In training-only mode it never holds the batch and only trains the
    /// classifier locators of its fields.
    /// </summary>
    public class DocReviewSettings : SettingsProfile
    {
        public bool IsTrainingOnlyMode { get; set; }
        public List<DocReviewField> DocReviewFields { get; set; } = new List<DocReviewField>();
    }

    public class DocReviewField
    {
        public string Name { get; set; }
        public bool IsLockTraining { get; set; }
        public Guid LocatorId { get; set; }

        /// <summary>The loaded locator with LocatorId (stored by its id, as an extraction field's).</summary>
        [XmlIgnore]
        public ILocator Locator
        {
            get => LocatorsCollection.AllItems.FirstOrDefault(p => p.Id == LocatorId) as ILocator;
            set => LocatorId = (value as SettingsProfile)?.Id ?? Guid.Empty;
        }
    }
}
