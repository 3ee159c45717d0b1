/*
 * Holds every settings profile of the loaded configuration in static lists, one list per kind of
 * settings plus PluginProfiles for plugin settings types, and serves them to the rest of the
 * program. LoadContentSettingsFromXml fills the lists from a Profiles node, reading each list from
 * a child element named after its property, and SaveToXml writes the non-default profiles back in
 * that same shape. InitializeEvents, called at the start of each load, hooks static events on
 * settings, locator and recognizer types to the lookup and merge methods here, so those types can
 * resolve profiles by id without holding the lists. AddItemGlobal and ReplaceItemGlobal merge
 * incoming profiles by name and record old-to-new id pairs in Global.UpdatedStoredIds, which later
 * calls check first. The bulk operations find the lists by reflection over public static
 * properties, so property names and types are part of the stored format.
 */
using CEActExtInfoExport.Settings;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActFileConverter.Settings;
using CEActMailNotification.Settings;
using CEActRecognition.Settings;
using CEActRemoval.Settings;
using CEActRouting.Settings;
using CEActStuf.Settings.Import;
using CEActValidation.Settings;
using CEActZoneRemoval.Settings;
using CEActZoneSelection.Settings;
using CEConnectorKC.Settings;
using CECommon;
using CECommon.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using CEActMerge.Settings;

namespace CEImport.Settings
{
    /// <summary>
    /// All members are static, so there is one shared set of lists per process. The reflection
    /// loops treat every public static property not named PluginProfiles, AllProfiles or
    /// AllFlowProfiles as a List&lt;SettingsProfile&gt;, so a new public static property of another
    /// type must be added to those name filters.
    /// </summary>
    [Serializable]
    public class ProfilesCollection
    {
        /// <summary>
        /// Only LoadSettings and LoadSettingsGlobal take this lock; the load, save, add, replace
        /// and validate methods run without it.
        /// </summary>
        private static object thisLock = new object();
        /// <summary>
        /// Set on the first InitializeEvents call so that later calls return at once instead of
        /// running the subscriptions again.
        /// </summary>
        private static bool eventsInitialized = false;

        /// <summary>
        /// Each inner list holds the profiles of one plugin settings type. A list is found by the
        /// runtime type of the profiles it already contains, so it must hold at least one profile
        /// of a type before further profiles of that type can be loaded or added.
        /// </summary>
        public static List<List<SettingsProfile>> PluginProfiles { get; set; } = new List<List<SettingsProfile>>();
        /// <summary>
        /// The property name of each list below is the XML element name that SaveToXml writes and
        /// LoadContentSettingsFromXml reads, so renaming one changes which stored node it maps to.
        /// These lists start out null until a load, a SaveSettings caller or another setter assigns
        /// them.
        /// </summary>
        public static List<SettingsProfile> EmailNotificationSettingsImportedOriginatorProfiles { get; set; }
        public static List<SettingsProfile> EmailNotificationSettingsImportedOtherProfiles { get; set; }
        public static List<SettingsProfile> EmailNotificationSettingsImportedForwardProfiles { get; set; }
        public static List<SettingsProfile> EmailNotificationSettingsErrorOriginatorProfiles { get; set; }
        public static List<SettingsProfile> EmailNotificationSettingsErrorOtherProfiles { get; set; }
        public static List<SettingsProfile> EmailNotificationSettingsErrorForwardProfiles { get; set; }
        public static List<SettingsProfile> OutgoingMailSettingsProfiles { get; set; }
        public static List<SettingsProfile> ArchiveSettingsImportedProfiles { get; set; }
        public static List<SettingsProfile> ArchiveSettingsErrorProfiles { get; set; }
        public static List<SettingsProfile> ContentSettingsProfiles { get; set; }
        public static List<SettingsProfile> ExtractionSettingsProfiles { get; set; }
        public static List<SettingsProfile> ValidationSettingsProfiles { get; set; }
        public static List<SettingsProfile> ZoneSelectionSettingsProfiles { get; set; }
        public static List<SettingsProfile> DocReviewSettingsProfiles { get; set; }
        public static List<SettingsProfile> FileInsertionSettingsProfiles { get; set; }
        public static List<SettingsProfile> StufImportSettingsProfiles { get; set; }
        public static List<SettingsProfile> StufExportSettingsProfiles { get; set; }
        public static List<SettingsProfile> MipSettingsProfiles { get; set; }
        public static List<SettingsProfile> PackageSettingsProfiles { get; set; }
        public static List<SettingsProfile> SortSettingsProfiles { get; set; }
        public static List<SettingsProfile> ScriptSettingsProfiles { get; set; }
        public static List<SettingsProfile> ScriptErrorSettingsProfiles { get; set; }
        public static List<SettingsProfile> SeparationSettingsProfiles { get; set; }
        public static List<SettingsProfile> MergeSettingsProfiles { get; set; }
        public static List<SettingsProfile> DupRemovalSettingsProfiles { get; set; }
        public static List<SettingsProfile> RemovalSettingsProfiles { get; set; }
        public static List<SettingsProfile> ZoneRemovalSettingsProfiles { get; set; }
        public static List<SettingsProfile> RecognitionSettingsProfiles { get; set; }
        public static List<SettingsProfile> RoutingSettingsProfiles { get; set; }
        public static List<SettingsProfile> BatchSplittingSettingsProfiles { get; set; }
        public static List<SettingsProfile> BatchMergingSettingsProfiles { get; set; }
        public static List<SettingsProfile> ClassificationSettingsProfiles { get; set; }
        public static List<SettingsProfile> ConvertSettingsProfiles { get; set; }
        public static List<SettingsProfile> BarcodeAnnotationSettingsProfiles { get; set; }
        public static List<SettingsProfile> TextAnnotationSettingsProfiles { get; set; }
        public static List<SettingsProfile> OcrSettingsProfiles { get; set; }
        public static List<SettingsProfile> OcrZoneSettingsProfiles { get; set; }
        public static List<SettingsProfile> BarcodeZoneSettingsProfiles { get; set; }
        public static List<SettingsProfile> BarcodeSettingsProfiles { get; set; }
        public static List<SettingsProfile> IcrSettingsProfiles { get; set; }
        public static List<SettingsProfile> OmrSettingsProfiles { get; set; }
        public static List<SettingsProfile> ImageCleanupSettingsProfiles { get; set; }
        public static List<SettingsProfile> ImageCleanupAdvancedSettingsProfiles { get; set; }
        public static List<SettingsProfile> PdfExportSettingsProfiles { get; set; }
        public static List<SettingsProfile> TifCompressionSettingsProfiles { get; set; }
        public static List<SettingsProfile> JpegCompressionSettingsProfiles { get; set; }
        public static List<SettingsProfile> KcAuthenticationProfiles { get; set; }
        public static List<SettingsProfile> ExportKcProfiles { get; set; }
        public static List<SettingsProfile> ExportGeneralProfiles { get; set; }
        public static List<SettingsProfile> ExportExtInfoProfiles { get; set; }
        public static List<SettingsProfile> CompletionProcessedSettingsProfiles { get; set; }
        public static List<SettingsProfile> CompletionErrorSettingsProfiles { get; set; }
        /// <summary>
        /// WorkflowProfiles and RuleProfiles are left out of AllProfiles and served by
        /// AllFlowProfiles; LoadContentSettingsFromXml resets both to empty lists when flows are
        /// skipped.
        /// </summary>
        public static List<SettingsProfile> WorkflowProfiles { get; set; }
        public static List<SettingsProfile> RuleProfiles { get; set; }
        public static List<SettingsProfile> FlowConditionSettingsProfiles { get; set; }

        /// <summary>
        /// Chains Union over every typed list except WorkflowProfiles and RuleProfiles, so a
        /// profile present in two lists appears once and plugin profiles are not included. Union
        /// checks its arguments when called, so reading this while any of these lists is null
        /// throws ArgumentNullException; enumeration is deferred and sees the contents of the list
        /// objects that were current at the call.
        /// </summary>
        public static IEnumerable<SettingsProfile> AllProfiles
        {
            get
            {
                return EmailNotificationSettingsImportedOriginatorProfiles
                .Union(EmailNotificationSettingsImportedOtherProfiles)
                .Union(EmailNotificationSettingsImportedForwardProfiles)
                .Union(EmailNotificationSettingsErrorOriginatorProfiles)
                .Union(EmailNotificationSettingsErrorOtherProfiles)
                .Union(EmailNotificationSettingsErrorForwardProfiles)
                .Union(OutgoingMailSettingsProfiles)
                .Union(ArchiveSettingsImportedProfiles)
                .Union(ArchiveSettingsErrorProfiles)
                .Union(ExportExtInfoProfiles)
                .Union(ContentSettingsProfiles)
                .Union(ExtractionSettingsProfiles)
                .Union(ValidationSettingsProfiles)
                .Union(ZoneSelectionSettingsProfiles)
                .Union(DocReviewSettingsProfiles)
                .Union(FileInsertionSettingsProfiles)
                .Union(StufImportSettingsProfiles)
                .Union(StufExportSettingsProfiles)
                .Union(MipSettingsProfiles)
                .Union(PackageSettingsProfiles)
                .Union(SortSettingsProfiles)
                .Union(ScriptSettingsProfiles)
                .Union(ScriptErrorSettingsProfiles)
                .Union(SeparationSettingsProfiles)
                .Union(MergeSettingsProfiles)
                .Union(DupRemovalSettingsProfiles)
                .Union(RemovalSettingsProfiles)
                .Union(ZoneRemovalSettingsProfiles)
                .Union(RecognitionSettingsProfiles)
                .Union(RoutingSettingsProfiles)
                .Union(BatchSplittingSettingsProfiles)
                .Union(BatchMergingSettingsProfiles)
                .Union(ClassificationSettingsProfiles)
                .Union(ConvertSettingsProfiles)
                .Union(BarcodeAnnotationSettingsProfiles)
                .Union(TextAnnotationSettingsProfiles)
                .Union(OcrSettingsProfiles)
                .Union(OcrZoneSettingsProfiles)
                .Union(BarcodeZoneSettingsProfiles)
                .Union(BarcodeSettingsProfiles)
                .Union(IcrSettingsProfiles)
                .Union(OmrSettingsProfiles)
                .Union(ImageCleanupSettingsProfiles)
                .Union(ImageCleanupAdvancedSettingsProfiles)
                .Union(PdfExportSettingsProfiles)
                .Union(TifCompressionSettingsProfiles)
                .Union(JpegCompressionSettingsProfiles)
                .Union(KcAuthenticationProfiles)
                .Union(ExportKcProfiles)
                .Union(ExportGeneralProfiles)
                .Union(FlowConditionSettingsProfiles)
                .Union(CompletionProcessedSettingsProfiles)
                .Union(CompletionErrorSettingsProfiles);
            }
        }

        /// <summary>
        /// The same deferred Union as AllProfiles, over the workflow and rule lists only; both must
        /// be non-null.
        /// </summary>
        public static IEnumerable<SettingsProfile> AllFlowProfiles
        {
            get
            {
                return WorkflowProfiles.Union(RuleProfiles);
            }
        }

        /// <summary>
        /// Returns the first profile whose Id matches, or the list's first element when none does,
        /// so an unknown id silently yields whatever profile is first. An empty list makes that
        /// fallback index throw ArgumentOutOfRangeException, and a null list throws in Where.
        /// </summary>
        public static SettingsProfile LoadSettings(Guid id, List<SettingsProfile> settingsProfiles)
        {
            lock (thisLock)
            {
                var temp = settingsProfiles.Where(a => a.Id == id).ToList();
                if (temp.Count > 0)
                {
                    return temp[0];
                }
                else
                {
                    return settingsProfiles[0];
                }
            }
        }

        /// <summary>
        /// Searches every typed list in reflection order and then each plugin list, returning the
        /// first profile with the id or null when none has it; unlike LoadSettings there is no
        /// fallback. Every typed list must be non-null here, since FirstOrDefault on a null list
        /// throws.
        /// </summary>
        public static SettingsProfile LoadSettingsGlobal(Guid id)
        {
            lock (thisLock)
            {
                // Leaves out the three properties that are not a List<SettingsProfile>, so the
                // as-cast below yields a list for each remaining property.
                var allProfiles = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => !p.Name.Equals("PluginProfiles") && !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles"));
                foreach (var item in allProfiles)
                {
                    var profiles = item.GetValue(null) as List<SettingsProfile>;
                    var temp = profiles.FirstOrDefault(a => a.Id == id);
                    if (temp != null)
                    {
                        return temp;
                    }
                }
                // Plugin lists are searched only after all typed lists, so an id present in both
                // returns the typed one.
                foreach (var item in PluginProfiles)
                {
                    var temp = item.FirstOrDefault(a => a.Id == id);
                    if (temp != null)
                    {
                        return temp;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Passes the profile with the given id to ObjectCopier.Clone. First throws
        /// InvalidOperationException when no profile has the id; there is no fallback as in
        /// LoadSettings.
        /// </summary>
        public static SettingsProfile LoadSettingsCopy(Guid id, List<SettingsProfile> settingsProfiles)
        {
            return ObjectCopier.Clone(settingsProfiles.First(a => a.Id == id));
        }

        /// <summary>
        /// Writes a profile into the list it belongs to and returns the id it ends up with. The
        /// list argument must be a List&lt;SettingsProfile&gt; and settings a SettingsProfile,
        /// otherwise the as-casts yield null and the calls on them throw or a null entry is stored.
        /// </summary>
        public static Guid SaveSettings(ISettingsObject settings, bool bSaveAsNewProfile, IList settingsProfilesList)
        {
            var settingsProfiles = settingsProfilesList as List<SettingsProfile>;
            if (settingsProfiles.Count(a => a.Id == settings.Id) > 0)
            {
                var temp = settingsProfiles.First(a => a.Id == settings.Id);
                // Without bSaveAsNewProfile the stored entry is replaced at the same index, so
                // list order and default position stay as they were.
                if (bSaveAsNewProfile == false)
                {
                    int i = settingsProfiles.IndexOf(temp);
                    settingsProfiles[i] = settings as SettingsProfile;
                }
                else
                {
                    // Saving as new gives the passed object itself a fresh id and clears
                    // IsDefault, so a copy of the default profile becomes a writable profile; the
                    // original entry stays in the list.
                    settings.Id = Guid.NewGuid();
                    (settings as SettingsProfile).IsDefault = false;
                    settingsProfiles.Add(settings as SettingsProfile);
                }
            }
            else
            {
                // An id not in the list is appended unchanged, keeping the id the object already
                // had.
                settingsProfiles.Add(settings as SettingsProfile);
            }
            return settings.Id;
        }

        /// <summary>
        /// Serializes the stored profile with the same id and the given one into fresh XmlDocuments
        /// and compares the InnerXml strings after removing pattern matches, returning true when
        /// they differ. A stored profile with that id must exist, since First throws otherwise.
        /// </summary>
        public static bool CheckSettingsChanged(ISettingsObject settings, IList settingsProfilesList)
        {
            SettingsProfile storedSettings = (settingsProfilesList as List<SettingsProfile>).First(a => a.Id == settings.Id);
            // Matches the ModifiedDateTime attribute and the PassWord, ZipFilePassWords and
            // ReportingConnectionString elements with their contents, so a new modification time,
            // or a different value in those elements that fits the character classes, does not
            // count as a change.
            Regex r = new Regex(@"(ModifiedDateTime=""[0-9/: ]{13,19}"")|(<PassWord>[a-zA-z0-9+/=]*</PassWord>)|(<ZipFilePassWords>[a-zA-z0-9+/=]*</ZipFilePassWords>)|(<ReportingConnectionString>[a-zA-z0-9+/=]*</ReportingConnectionString>)");
            var xml1 = r.Replace(storedSettings.SaveToXml(new XmlDocument()).InnerXml, "");
            var xml2 = r.Replace((settings as SettingsProfile).SaveToXml(new XmlDocument()).InnerXml, "");
            // The comparison is on raw strings, so any difference in attribute order or whitespace
            // produced by SaveToXml also counts as a change.
            return xml1.Equals(xml2) == false;
        }

        /// <summary>
        /// Prefers a profile that matches both id and project id, so when linked projects share an
        /// id the caller's project wins; otherwise any profile with the id is returned. A null
        /// collection or no match throws the detailed exception built below instead of returning
        /// null.
        /// </summary>
        public static SettingsProfile GetProfile(List<SettingsProfile> coll, Guid projectId, Guid id)
        {
            if (coll == null)
            {
                throw CreateProfileNotFoundException(coll, projectId, id);
            }
            var profile = coll.FirstOrDefault(p => p.Id == id && p.ProjectId == projectId);
            if (profile != null)
            {
                return profile;
            }
            profile = coll.FirstOrDefault(p => p.Id == id);
            if (profile != null)
            {
                return profile;
            }
            throw CreateProfileNotFoundException(coll, projectId, id);
        }

        /// <summary>
        /// Builds the message for a missing profile from the collection's property name, the
        /// runtime type of its first profile, the name under which the id exists elsewhere and up
        /// to ten profiles of the requested project. Example: with fifteen profiles in the project,
        /// Take(11) yields eleven, ten are listed and ", ..." is appended; with exactly ten, all
        /// are listed with no ellipsis.
        /// </summary>
        private static InvalidOperationException CreateProfileNotFoundException(List<SettingsProfile> coll, Guid projectId, Guid id)
        {
            var collectionName = GetProfileCollectionName(coll);
            // With a null or empty collection the type name falls back to the literal
            // SettingsProfile.
            var profileType = coll?.FirstOrDefault()?.GetType().Name ?? "SettingsProfile";
            var missingProfileName = GetMissingProfileName(id);
            // Takes one more profile than will be shown so that the count can tell whether the
            // listing was cut short.
            var projectProfiles = coll?
                .Where(p => p.ProjectId == projectId)
                .Take(11)
                .ToList() ?? new List<SettingsProfile>();
            var projectProfilesCount = projectProfiles.Count;
            var available = string.Join(", ", projectProfiles
                .Take(10)
                .Select(GetProfileSummary));
            // Any on a string checks for at least one character, so this separates a non-empty
            // listing from a project with no loaded profiles.
            if (available.Any())
            {
                available += projectProfilesCount > 10 ? ", ..." : "";
            }
            else
            {
                available = "geen profielen voor dit project in de geladen configuratie";
            }

            // The exception is returned, not thrown, so callers decide where it is raised.
            return new InvalidOperationException(
                $"Configuratieprofiel niet gevonden in {collectionName} ({profileType}). Gezocht profiel-id: {id}. " +
                $"Gezochte profielnaam: {missingProfileName}. Project/config-id: {projectId}. " +
                $"De geladen configuratie is mogelijk verouderd; herlaad de configuratie via het projectenscherm en probeer opnieuw. " +
                $"Geladen profielen voor dit project: {available}.");
        }

        /// <summary>
        /// Finds the static property whose current value is this exact list object; GetValue
        /// returns object, so == compares references and another list with equal contents does not
        /// match.
        /// </summary>
        private static string GetProfileCollectionName(List<SettingsProfile> coll)
        {
            if (coll == null)
            {
                return "onbekende profielcollectie";
            }
            var profileListProperty = typeof(ProfilesCollection)
                .GetProperties(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(p => p.PropertyType == typeof(List<SettingsProfile>) && p.GetValue(null) == coll);
            return profileListProperty?.Name ?? "onbekende profielcollectie";
        }

        /// <summary>
        /// The id is looked up across all typed lists, not only the one that was searched, so the
        /// message can show that the profile exists in another collection. A found profile with a
        /// blank name is reported as unknown too.
        /// </summary>
        private static string GetMissingProfileName(Guid id)
        {
            var profileList = FindProfileList(id, out var profile);
            if (profile == null || string.IsNullOrWhiteSpace(profile.Name))
            {
                return "onbekend, omdat dit id niet in de geladen configuratie voorkomt";
            }
            return profile.Name + " (gevonden in " + GetProfileCollectionName(profileList) + ")";
        }

        /// <summary>
        /// Returns the first typed list holding a profile with the id, in reflection order, and
        /// sets profile to that entry. Null lists are skipped and plugin lists are not searched,
        /// since only properties of type List&lt;SettingsProfile&gt; qualify; both results are null
        /// when no list has the id.
        /// </summary>
        private static List<SettingsProfile> FindProfileList(Guid id, out SettingsProfile profile)
        {
            var collections = typeof(ProfilesCollection)
                .GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(List<SettingsProfile>))
                .Select(p => p.GetValue(null) as List<SettingsProfile>)
                .Where(p => p != null);

            foreach (var collection in collections)
            {
                profile = collection.FirstOrDefault(p => p.Id == id);
                if (profile != null)
                {
                    return collection;
                }
            }

            profile = null;
            return null;
        }

        private static string GetProfileSummary(SettingsProfile profile)
        {
            // Blank names are replaced by a placeholder so every summary shows both a name and the
            // id.
            var name = string.IsNullOrWhiteSpace(profile.Name) ? "naam onbekend" : profile.Name;
            return $"{name} ({profile.Id})";
        }

        /// <summary>
        /// Maps an activity type to the id of the first profile in its list, so each list's first
        /// element acts as its default; an empty list throws on the index. Several types share a
        /// list: the six import, export, inbox, insertion and e-mail types use
        /// ContentSettingsProfiles, ManBarcodeAnnotation and TextAnnotation use
        /// TextAnnotationSettingsProfiles, and FileInsertion and SimpleInsertion use
        /// FileInsertionSettingsProfiles.
        /// </summary>
        public static Guid GetDefaultSettingsId(ActivityTypes activityType)
        {
            switch (activityType)
            {
                case ActivityTypes.WF:
                    return WorkflowProfiles[0].Id;

                case ActivityTypes.FlowCondition:
                    return FlowConditionSettingsProfiles[0].Id;

                case ActivityTypes.CompletionProcessed:
                    return CompletionProcessedSettingsProfiles[0].Id;

                case ActivityTypes.CompletionError:
                    return CompletionErrorSettingsProfiles[0].Id;

                case ActivityTypes.Rule:
                    return RuleProfiles[0].Id;

                case ActivityTypes.ImageImport:
                case ActivityTypes.ImageExport:
                case ActivityTypes.InboxExport:
                case ActivityTypes.Insertion:
                case ActivityTypes.EmailImport:
                case ActivityTypes.EmailExport:
                    return ContentSettingsProfiles[0].Id;

                case ActivityTypes.ServiceExport:
                    return ExportGeneralProfiles[0].Id;

                case ActivityTypes.EmailNotificationImportedForward:
                    return EmailNotificationSettingsImportedForwardProfiles[0].Id;

                case ActivityTypes.EmailNotificationImportedOriginator:
                    return EmailNotificationSettingsImportedOriginatorProfiles[0].Id;

                case ActivityTypes.EmailNotificationImportedOther:
                    return EmailNotificationSettingsImportedOtherProfiles[0].Id;

                case ActivityTypes.EmailNotificationErrorForward:
                    return EmailNotificationSettingsErrorForwardProfiles[0].Id;

                case ActivityTypes.EmailNotificationErrorOriginator:
                    return EmailNotificationSettingsErrorOriginatorProfiles[0].Id;

                case ActivityTypes.EmailNotificationErrorOther:
                    return EmailNotificationSettingsErrorOtherProfiles[0].Id;

                case ActivityTypes.ArchiveImported:
                    return ArchiveSettingsImportedProfiles[0].Id;

                case ActivityTypes.ArchiveError:
                    return ArchiveSettingsErrorProfiles[0].Id;

                case ActivityTypes.AutoBarcodeAnnotation:
                    return BarcodeAnnotationSettingsProfiles[0].Id;

                case ActivityTypes.ManBarcodeAnnotation:
                case ActivityTypes.TextAnnotation:
                    return TextAnnotationSettingsProfiles[0].Id;

                // ZoneSelection takes its default from the extraction list, while ZoneValidation
                // further down uses ZoneSelectionSettingsProfiles.
                case ActivityTypes.ZoneSelection:
                    return ExtractionSettingsProfiles[0].Id;

                case ActivityTypes.Separation:
                    return SeparationSettingsProfiles[0].Id;

                case ActivityTypes.Merge:
                    return MergeSettingsProfiles[0].Id;

                case ActivityTypes.FileConversion:
                    return ConvertSettingsProfiles[0].Id;

                case ActivityTypes.Classification:
                    return ClassificationSettingsProfiles[0].Id;

                case ActivityTypes.ExchangeKc:
                    return ExportKcProfiles[0].Id;

                case ActivityTypes.Removal:
                    return RemovalSettingsProfiles[0].Id;

                case ActivityTypes.Validation:
                    return ValidationSettingsProfiles[0].Id;

                case ActivityTypes.FileInsertion:
                    return FileInsertionSettingsProfiles[0].Id;

                case ActivityTypes.SimpleInsertion:
                    return FileInsertionSettingsProfiles[0].Id;

                case ActivityTypes.Package:
                    return PackageSettingsProfiles[0].Id;

                case ActivityTypes.Sort:
                    return SortSettingsProfiles[0].Id;

                case ActivityTypes.ScriptProcessed:
                    return ScriptSettingsProfiles[0].Id;

                case ActivityTypes.Recognition:
                    return RecognitionSettingsProfiles[0].Id;

                case ActivityTypes.Routing:
                    return RoutingSettingsProfiles[0].Id;

                case ActivityTypes.ZoneRemoval:
                    return ZoneRemovalSettingsProfiles[0].Id;

                case ActivityTypes.BatchSplitting:
                    return BatchSplittingSettingsProfiles[0].Id;

                case ActivityTypes.BatchMerging:
                    return BatchMergingSettingsProfiles[0].Id;

                case ActivityTypes.ZoneValidation:
                    return ZoneSelectionSettingsProfiles[0].Id;

                case ActivityTypes.DocReview:
                    return DocReviewSettingsProfiles[0].Id;

                case ActivityTypes.DupRemoval:
                    return DupRemovalSettingsProfiles[0].Id;

                case ActivityTypes.ScriptError:
                    return ScriptErrorSettingsProfiles[0].Id;

                case ActivityTypes.ExportExtInfo:
                    return ExportExtInfoProfiles[0].Id;

                // Comment and timer steps have no settings list; break falls through to the
                // exception at the end, as does any activity type not listed here.
                case ActivityTypes.Comment:
                case ActivityTypes.TimerFlowStep:
                    break;

                case ActivityTypes.StufImport:
                    return StufImportSettingsProfiles[0].Id;

                case ActivityTypes.StufExport:
                    return StufExportSettingsProfiles[0].Id;

                case ActivityTypes.MipImport:
                    return MipSettingsProfiles[0].Id;
            }
            throw new Exception("Unhandled acivitytype: " + activityType);
        }

        /// <summary>
        /// Appends to xnNodeProfiles one PluginProfiles element and then one element per typed
        /// list, named after its property, each holding only non-default profiles, so default
        /// profiles are never written. The xml document is only used to create nodes and is
        /// returned as passed in.
        /// </summary>
        public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeProfiles)
        {
            XmlElement xeProfile;

            XmlElement xeProfiles = xml.CreateElement("PluginProfiles");
            foreach (var p in PluginProfiles)
            {
                foreach (SettingsProfile profile in p.Where(p => !p.IsDefault))
                {
                    xeProfile = profile.SaveToXml(xml);
                    xeProfiles.AppendChild(xeProfile);
                }

                // This runs once per plugin list with the same element; AppendChild moves a node
                // that is already in the tree, so one PluginProfiles element remains, and none is
                // written when PluginProfiles is empty.
                xnNodeProfiles.AppendChild(xeProfiles);
            }

            var allProfiles = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => !p.Name.Equals("PluginProfiles") && !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles"));
            foreach (var item in allProfiles)
            {
                var profiles = item.GetValue(null) as List<SettingsProfile>;
                var globals = profiles.Where(a => a.IsDefault == false);
                // An element is written for every typed list, empty or not, and each list must be
                // non-null here or the Where call throws.
                xeProfiles = xml.CreateElement(item.Name);
                foreach (SettingsProfile profile in globals)
                {
                    xeProfile = profile.SaveToXml(xml);
                    xeProfiles.AppendChild(xeProfile);
                }
                xnNodeProfiles.AppendChild(xeProfiles);
            }

            return xml;
        }

        public static void LoadContentSettingsFromXml(XmlNode xnMain, bool bNewList, bool isExternalProject, Guid projectId, bool optional, bool bSkipFlows = false)
        {
            List<string> missingPlugins = new List<string>();
            // Hooks the lookup events before any profile is built; calls after the first return at
            // once.
            InitializeEvents();

            XmlNode xnProfiles;

            var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            // Maps an imported OCR or barcode profile id to the id of the same-named profile
            // already present; Add throws if the same imported id is mapped twice within one load.
            Dictionary<Guid, Guid> originalToMigratedRecognitionId = new Dictionary<Guid, Guid>();
            var allProfiles = properties.Where(p => !p.Name.Equals("PluginProfiles") && !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles"));
            foreach (var item in allProfiles)
            {
                if (bSkipFlows)
                {
                    // When flows are skipped, reaching either flow property resets both flow lists
                    // to empty, and the stored flow nodes are not read.
                    if (item.Name.Equals("WorkflowProfiles") || item.Name.Equals("RuleProfiles"))
                    {
                        WorkflowProfiles = new List<SettingsProfile>();
                        RuleProfiles = new List<SettingsProfile>();
                        continue;
                    }
                }
                bool hasNodes = false;
                if (bNewList)
                {
                    // Replaces the list object itself, so any reference to the old list held
                    // elsewhere no longer sees later changes.
                    item.SetValue(null, new List<SettingsProfile>());
                }
                Type t = null;
                xnProfiles = xnMain.SelectSingleNode(String.Format("Profiles/{0}", item.Name));
                if (xnProfiles != null)
                {
                    if (xnProfiles.ChildNodes.Count > 0)
                    {
                        // The profile type comes from the first child's AssemblyQualifiedName
                        // attribute when it has attributes, else from its element name, and all
                        // children of the node are then read as that one type.
                        if (xnProfiles.FirstChild.Attributes.Count > 0)
                        {
                            t = Type.GetType(xnProfiles.FirstChild.Attributes["AssemblyQualifiedName"].Value);
                        }
                        else
                        {
                            // Type.GetType with a name that is not assembly-qualified only
                            // resolves types in the calling assembly or the core library; a null
                            // result leaves hasNodes false and the whole node is skipped.
                            t = Type.GetType(xnProfiles.FirstChild.Name);
                        }

                        if (t != null)
                        {
                            hasNodes = true;
                            // Only children whose element name equals the type's FullName are
                            // selected, so children with any other name under the same node are
                            // ignored.
                            XmlNodeList xnlProfiles = xnMain.SelectNodes(String.Format("Profiles/{0}/{1}", item.Name, t.FullName));
                            foreach (XmlNode xnProfile in xnlProfiles)
                            {
                                // Activator needs a public parameterless constructor on the type;
                                // LoadFromXml returns the object that is stored, which may differ
                                // from the instance created here.
                                SettingsProfile settings = Activator.CreateInstance(t) as SettingsProfile;
                                ISettingsObject tempProfile = settings.LoadFromXml(xnProfile, optional);
                                tempProfile.ProjectId = projectId;
                                // For external projects opened in the CE executable, recognition
                                // profiles whose name matches an existing one, ignoring case, are
                                // merged into that existing profile's id.
                                if (isExternalProject && Global.ExecutingAssembly == ExecutingAssembly.CE)
                                {
                                    if (settings is CEActRecognition.Settings.OcrSettings)
                                    {
                                        // An OCR match redirects all locators, non-default PDF
                                        // export profiles and non-default recognition profiles
                                        // from the imported id to the existing one; there is no
                                        // continue, so the imported OCR profile is still added
                                        // below under its own id.
                                        var ocr = OcrSettingsProfiles.FirstOrDefault(p => p.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase));
                                        if (ocr != null)
                                        {
                                            LocatorsCollection.AllItems.ForEach(p => p.ReplaceProfileId(settings.Id, ocr.Id));
                                            originalToMigratedRecognitionId.Add(settings.Id, ocr.Id);
                                            
                                            var pdfExportProfiles = PdfExportSettingsProfiles.Where(a => (a as PdfExportSettings).PdfExportTypeSettings.OcrSettingsId.Equals(settings.Id) && a.IsDefault == false).ToList();
                                            foreach (var pdfExportProfile in pdfExportProfiles)
                                            {
                                                (pdfExportProfile as PdfExportSettings).PdfExportTypeSettings.OcrSettingsId = ocr.Id;
                                            }

                                            //RecognitionSettingsProfiles
                                            var recognitionProfiles = RecognitionSettingsProfiles.Where(a => (a as RecognitionSettings).OcrSettingsId.Equals(settings.Id) && a.IsDefault == false).ToList();
                                            foreach (var recognitionProfile in recognitionProfiles)
                                            {
                                                (recognitionProfile as RecognitionSettings).OcrSettingsId = ocr.Id;
                                            }
                                        }
                                    }
                                    if (settings is CEActRecognition.Settings.BarcodeSettings)
                                    {
                                        // A barcode match redirects only barcode locators;
                                        // continue then skips adding the imported barcode profile,
                                        // so just the existing one stays in the list.
                                        var bc = BarcodeSettingsProfiles.FirstOrDefault(p => p.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase));
                                        if (bc != null)
                                        {
                                            LocatorsCollection.BarcodeLocators.ForEach(p => p.ReplaceProfileId(settings.Id, bc.Id));
                                            originalToMigratedRecognitionId.Add(settings.Id, bc.Id);
                                            continue;
                                        }
                                    }
                                }
                                var tempCollection = item.GetValue(null) as List<SettingsProfile>;
                                // A list that is still null here drops the loaded profile without
                                // notice.
                                if (tempCollection != null)
                                {
                                    // Reloading the same profile for the same project replaces the
                                    // earlier copy instead of duplicating it.
                                    tempCollection.RemoveAll(p => p.Id == tempProfile.Id && p.ProjectId == tempProfile.ProjectId);
                                    // An id still present after that removal belongs to another
                                    // project; this throws unless the imported profile is named
                                    // Disabled, which may share ids across projects.
                                    if (tempCollection.Any(p => p.Id.Equals(tempProfile.Id) && !tempProfile.Name.Equals("Disabled")))
                                    {
                                        throw new Exception("Conflicting profile ids between projects " + tempProfile.Name + ". Please make sure each linked project has unique ids for all their components");
                                    }
                                    tempCollection.Add(tempProfile as SettingsProfile);
                                }
                            }
                        }
                    }
                    var temp = item.GetValue(null) as List<SettingsProfile>;
                    // If a type was resolved but the list ends up empty, for example because no
                    // child matched the type's FullName or all were merged barcode profiles, the
                    // load stops with an exception.
                    if (temp != null && temp.Any() == false && hasNodes == true)
                    {
                        throw new Exception("Settingsprofiles list was not filled correctly");
                    }
                }
            }

            // After all lists are read, references to imported recognition ids inside PDF export,
            // barcode and OCR profiles are rewritten to the ids they were merged into; this must
            // follow the loop so that profiles loaded after the merge are covered as well.
            foreach (var item in originalToMigratedRecognitionId)
            {
                PdfExportSettingsProfiles.ForEach(p => p.ReplaceProfileId(item.Key, item.Value));
                BarcodeSettingsProfiles.ForEach(p => p.ReplaceProfileId(item.Key, item.Value));
                OcrSettingsProfiles.ForEach(p => p.ReplaceProfileId(item.Key, item.Value));
            }

            Type tProfilesType;
            XmlNodeList xnlProfileNodes = xnMain.SelectNodes(String.Format("Profiles/PluginProfiles/*"));
            foreach (XmlNode xn in xnlProfileNodes)
            {
                // Each plugin node must carry an AssemblyQualifiedName attribute; the text before
                // the first comma is the type's full name, and the text after it is matched as a
                // substring of loaded assemblies' full names.
                string assemblyType = xn.Attributes["AssemblyQualifiedName"].Value;
                tProfilesType = null;
                // Only assemblies already loaded into the AppDomain are searched, and only their
                // exported types; nothing is loaded here.
                foreach (var assem in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assem.FullName.Contains(assemblyType.Split(',')[1].Trim()))
                    {
                        foreach (var type in assem.ExportedTypes)
                        {
                            if (type.FullName.Equals(assemblyType.Split(',')[0].Trim()))
                            {
                                tProfilesType = type;
                                break;
                            }
                        }
                    }
                    if (tProfilesType != null)
                    {
                        break;
                    }
                }
                
                if (tProfilesType == null)
                {
                    // Records the part of the type name before its first dot plus .dll, so
                    // A.B.Settings, A gives A.dll, and continues so that every missing plugin is
                    // reported together.
                    missingPlugins.Add(assemblyType.Substring(0, assemblyType.IndexOf(".")) + ".dll");
                    continue;
                }

                SettingsProfile settings = Activator.CreateInstance(tProfilesType) as SettingsProfile;
                ISettingsObject tempProfile = settings.LoadFromXml(xn, optional);
                tempProfile.ProjectId = projectId;
                // Adds to the first plugin list that already holds a profile of the same runtime
                // type; First throws when no such list exists. Plugin profiles are appended
                // without the id and project replacement done for typed lists.
                PluginProfiles.First(p => p.Any(q => q.GetType() == tempProfile.GetType())).Add(tempProfile as SettingsProfile);
            }

            if (missingPlugins.Any())
            {
                throw new Exception("Configuration cannot be loaded. Missing plugins: " + Environment.NewLine + string.Join(Environment.NewLine, missingPlugins));
            }
        }

        /// <summary>
        /// Attaches the lookup and merge methods of this class to static events on settings,
        /// locator, validator and router types, so those types can resolve a referenced profile id,
        /// or register a profile, through these lists. Profiles already loaded in the barcode, OMR,
        /// ICR, OCR and zone lists get UpdateEvents called.
        /// </summary>
        public static void InitializeEvents()
        {
            if (eventsInitialized)
            {
                return;
            }
            eventsInitialized = true;
            
            SettingsProfile.AddItemGlobal += AddItemGlobal;
            SettingsProfile.ReplaceItemGlobal += ReplaceItemGlobal;
            RoutingSettings.GetWorkflowSettings += GetWorkflowSettings;
            ExtractionSettings.GetExtractionSettings += ExtractionSettings_GetExtractionSettings;
            ExtractionSettings.AddProfileGlobal += AddItemGlobal;
            ExtractionSettings.ReplaceProfileGlobal += ReplaceItemGlobal;
            EmailNotificationSettings.GetOutgoingMailSettings += EmailNotificationSettings_GetOutgoingMailSettings;
            PdfSettings.GetPdfExportSettings += PdfSettings_GetExportSettings;
            PdfExportTypeSettings.GetOcrSettings += GetOcrSettings;
            PdfExportTypeSettings.AddProfileGlobal += AddItemGlobal;
            PdfExportTypeSettings.ReplaceProfileGlobal += ReplaceItemGlobal;
            CEActValidation.Validator.GetRecognitionSettings += Validator_GetRecognitionSettings;
            CEActZoneSelection.ZoneSelector.GetRecognitionSettings += Validator_GetRecognitionSettings;
            CEActZoneSelection.Settings.ZoneSelectionSettings.GetXlsExportSettings += ZoneSelection_GetXlsExportSettings;
            CEActDocReview.DocReviewer.GetRecognitionSettings += Validator_GetRecognitionSettings;
            RecognitionSettings.GetOcrSettings += GetOcrSettings;
            RecognitionSettings.GetBarcodeSettings += GetBarcodeSettings;
            RecognitionSettings.GetPdfExportSettings += PdfSettings_GetExportSettings;
            RecognitionSettings.GetZoneRemovalSettings += GetZoneRemovalSettings;
            RecognitionSettings.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
            // The lists may still be null on the first call, before any load has run, hence the
            // null-conditional calls.
            BarcodeSettingsProfiles?.ForEach(p => p.UpdateEvents());

            SettingsProfile.AddItemGlobal += AddItemGlobal;
            SettingsProfile.ReplaceItemGlobal += ReplaceItemGlobal;
            FormatLocator.GetExtractionOcrSettings += GetOcrSettings;
            FormatLocator.AddProfileGlobal += AddItemGlobal;
            FormatLocator.ReplaceProfileGlobal += ReplaceItemGlobal;
            BarcodeLocator.GetExtractionBarcodeSettings += GetBarcodeSettings;
            BarcodeLocator.AddProfileGlobal += AddItemGlobal;
            BarcodeLocator.ReplaceProfileGlobal += ReplaceItemGlobal;

            SettingsProfile.AddItemGlobal += AddItemGlobal;
            SettingsProfile.ReplaceItemGlobal += ReplaceItemGlobal;
            ZoneLocator.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
            ZoneLocator.AddProfileGlobal += AddItemGlobal;
            ZoneLocator.ReplaceProfileGlobal += ReplaceItemGlobal;
            ZoneLocatorOmrField.GetOmrSettings += GetOmrSettings;
            ZoneLocatorOmrField.AddProfileGlobal += AddItemGlobal;
            ZoneLocatorOmrField.ReplaceProfileGlobal += ReplaceItemGlobal;
            ZoneLocatorBarcodeField.GetBarcodeZoneSettings += GetBarcodeZoneSettings;
            ZoneLocatorBarcodeField.AddProfileGlobal += AddItemGlobal;
            ZoneLocatorBarcodeField.ReplaceProfileGlobal += ReplaceItemGlobal;
            ZoneLocatorRegField.GetOcrZoneSettings += GetOcrZoneSettings;
            ZoneLocatorRegField.AddProfileGlobal += AddItemGlobal;
            ZoneLocatorRegField.ReplaceProfileGlobal += ReplaceItemGlobal;
            RecognitionProfileSet.GetIcrSettings += GetIcrSettings;
            RecognitionProfileSet.GetOcrZoneSettings += GetOcrZoneSettings;
            RecognitionProfileSet.AddProfileGlobal += AddItemGlobal;
            RecognitionProfileSet.ReplaceProfileGlobal += ReplaceItemGlobal;
            
            // Barcode and OCR settings each reach the other kind through these, so either profile
            // can resolve an included profile of the other type by id.
            CEActRecognition.Settings.BarcodeSettings.GetIncludedOcrSettings += GetOcrSettings;
            CEActRecognition.Settings.OcrSettings.GetIncludedBarcodeSettings += GetBarcodeSettings;

            SettingsProfile.AddItemGlobal += AddItemGlobal;
            SettingsProfile.ReplaceItemGlobal += ReplaceItemGlobal;
            TypeSettings.GetImageCleanupSettings += TypeSettings_GetImageCleanupSettings;
            TypeSettings.AddProfileGlobal += AddItemGlobal;
            TypeSettings.ReplaceProfileGlobal += ReplaceItemGlobal;
            BlankPageRemoval.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
            BlankPageRemoval.AddProfileGlobal += AddItemGlobal;
            BlankPageRemoval.ReplaceProfileGlobal += ReplaceItemGlobal;
            BaseRecognitionSettings.GetImageCleanupSettings += TypeSettings_GetImageCleanupSettings;
            BaseRecognitionSettings.AdvancedGetImageCleanupSettings += TypeSettings_GetImageCleanupSettings;
            BaseRecognitionSettings.GetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
            BaseRecognitionSettings.AdvancedGetImageCleanupAdvancedSettings += TypeSettings_GetImageCleanupAdvancedSettings;
            // These UpdateEvents calls come after the recognition and cleanup events above are
            // hooked.
            OmrSettingsProfiles?.ForEach(p => p.UpdateEvents());
            IcrSettingsProfiles?.ForEach(p => p.UpdateEvents());
            OcrSettingsProfiles?.ForEach(p => p.UpdateEvents());
            OcrZoneSettingsProfiles?.ForEach(p => p.UpdateEvents());
            BarcodeZoneSettingsProfiles?.ForEach(p => p.UpdateEvents());

            TifSettings.GetCompressionSettings += TifSettings_GetCompressionSettings;
            JpegSettings.GetCompressionSettings += JpegSettings_GetCompressionSettings;

            CEConnectorKC.Settings.ExportSettings.GetKcAuthentication += ExportSettings_GetKcAuthentication;
            ValidationProfileMapping.GetValidationSettings += ValidationProfileMapping_GetValidationSettings;
            ValidationProfileMapping.AddProfileGlobal += AddItemGlobal;
            ValidationProfileMapping.ReplaceProfileGlobal += ReplaceItemGlobal;
            // The router looks recognition profiles up by name rather than by id.
            CEActRouting.Router.GetRecognitionSettings += GetRecogSettingsByName;
        }

        /// <summary>
        /// Each handler below wraps LoadSettings and casts the result, so an unknown id yields the
        /// list's first profile and a first profile of another type throws InvalidCastException.
        /// </summary>
        private static IExtractionSettings ExtractionSettings_GetExtractionSettings(Guid arg)
        {
            return (ExtractionSettings)LoadSettings(arg, ExtractionSettingsProfiles);
        }

        /// <summary>
        /// Union drops duplicates across the six recognition and cleanup lists, and ToList builds a
        /// new list on each call, so changes to it do not reach the stored lists.
        /// </summary>
        private static List<SettingsProfile> Validator_GetRecognitionSettings()
        {
            return OcrSettingsProfiles.Union(BarcodeSettingsProfiles).Union(IcrSettingsProfiles).Union(OmrSettingsProfiles).Union(ImageCleanupSettingsProfiles).Union(ImageCleanupAdvancedSettingsProfiles).ToList();
        }

        private static ExtInfoExportSettings ZoneSelection_GetXlsExportSettings(Guid arg)
        {
            return (ExtInfoExportSettings)LoadSettings(arg, ExportExtInfoProfiles);
        }

        private static ValidationSettings ValidationProfileMapping_GetValidationSettings(Guid arg)
        {
            return (ValidationSettings)LoadSettings(arg, ValidationSettingsProfiles);
        }

        private static OutgoingMailSettings EmailNotificationSettings_GetOutgoingMailSettings(Guid arg)
        {
            return (OutgoingMailSettings)LoadSettings(arg, OutgoingMailSettingsProfiles);
        }

        private static CleanupSettings TypeSettings_GetImageCleanupSettings(Guid arg)
        {
            return (CleanupSettings)LoadSettings(arg, ImageCleanupSettingsProfiles);
        }

        private static CleanupAdvancedSettings TypeSettings_GetImageCleanupAdvancedSettings(Guid arg)
        {
            return (CleanupAdvancedSettings)LoadSettings(arg, ImageCleanupAdvancedSettingsProfiles);
        }

        /// <summary>
        /// Matches by name, ignoring case, over OCR then barcode profiles; the as-cast yields null
        /// for a match that is not a BaseRecognitionSettings, just as for no match.
        /// </summary>
        private static SettingsProfile GetRecogSettingsByName(string name)
        {
            return OcrSettingsProfiles.Union(BarcodeSettingsProfiles).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) as BaseRecognitionSettings;
        }

        private static BaseRecognitionSettings GetOmrSettings(Guid arg)
        {
            return (BaseRecognitionSettings)LoadSettings(arg, OmrSettingsProfiles);
        }

        private static BaseRecognitionSettings GetOcrSettings(Guid arg)
        {
            return (BaseRecognitionSettings)LoadSettings(arg, OcrSettingsProfiles);
        }

        private static BaseRecognitionSettings GetOcrZoneSettings(Guid arg)
        {
            return (BaseRecognitionSettings)LoadSettings(arg, OcrZoneSettingsProfiles);
        }

        private static BaseRecognitionSettings GetBarcodeZoneSettings(Guid arg)
        {
            return (BaseRecognitionSettings)LoadSettings(arg, BarcodeZoneSettingsProfiles);
        }

        private static BaseRecognitionSettings GetIcrSettings(Guid arg)
        {
            return (BaseRecognitionSettings)LoadSettings(arg, IcrSettingsProfiles);
        }

        private static BaseRecognitionSettings GetBarcodeSettings(Guid arg)
        {
            return (BaseRecognitionSettings)LoadSettings(arg, BarcodeSettingsProfiles);
        }

        private static CEActZoneRemoval.Settings.ZoneRemovalSettings GetZoneRemovalSettings(Guid arg)
        {
            return (CEActZoneRemoval.Settings.ZoneRemovalSettings)LoadSettings(arg, ZoneRemovalSettingsProfiles);
        }

        private static PdfExportSettings PdfSettings_GetExportSettings(Guid arg)
        {
            return (PdfExportSettings)LoadSettings(arg, PdfExportSettingsProfiles);
        }

        private static Workflow GetWorkflowSettings(Guid arg)
        {
            return (Workflow)LoadSettings(arg, WorkflowProfiles);
        }

        private static RuleSettings GetRuleSettings(Guid arg)
        {
            return (RuleSettings)LoadSettings(arg, RuleProfiles);
        }

        private static TifCompressionSettings TifSettings_GetCompressionSettings(Guid arg)
        {
            return (TifCompressionSettings)LoadSettings(arg, TifCompressionSettingsProfiles);
        }

        private static JpegCompressionSettings JpegSettings_GetCompressionSettings(Guid arg)
        {
            return (JpegCompressionSettings)LoadSettings(arg, JpegCompressionSettingsProfiles);
        }

        private static AuthenticationSettings ExportSettings_GetKcAuthentication(Guid arg)
        {
            return (AuthenticationSettings)LoadSettings(arg, KcAuthenticationProfiles);
        }

        public static List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return new List<ValidateResult>();
        }

        /// <summary>
        /// Registers an incoming profile in the list of its type, giving it a new id and recording
        /// old id to new id in Global.UpdatedStoredIds so later references can be remapped. Null
        /// and default profiles are ignored. A name already in the list, ignoring case, either gets
        /// a numeric suffix and is added when duplicateIfExists is set, or is mapped onto the
        /// existing profile's id without being added or recorded.
        /// </summary>
        public static void AddItemGlobal(SettingsProfile item, bool duplicateIfExists)
        {
            if (item == null || item.IsDefault)
            {
                return;
            }
            // An id already present as an old or a new id means this profile was registered
            // before; it takes the mapped id and nothing is added, so repeated calls for one item
            // add it only once. This also ensures the oldId keys added below are not yet present.
            if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }

            if (item is IActivityPluginSettings)
            {
                List<SettingsProfile> tempColl;
                // Plugin lists are chosen by the runtime type of the profiles they hold; First
                // throws when no list matches.
                tempColl = PluginProfiles.First(p => p.Any(q => q.GetType() == item.GetType()));
                var oldId = item.Id;
                //Always generate a new id
                item.Id = Guid.NewGuid();
                if (tempColl.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (duplicateIfExists)
                    {
                        // Suffixes count up from 1 until the name is free: with Scan and Scan1
                        // taken, Scan is tried, then Scan1, and the item becomes Scan2.
                        int i = 1;
                        string newName = item.Name;
                        while (tempColl.Any(p => p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                        {
                            newName = item.Name + (i++);
                        }
                        item.Name = newName;
                        tempColl.Add(item);
                        Global.UpdatedStoredIds.Add(oldId, item.Id);
                    }
                    else
                    {
                        // The item takes the existing profile's id so references resolve to that
                        // profile; its old id is not recorded and the item is not stored.
                        item.Id = tempColl.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
                    }
                }
                else
                {
                    tempColl.Add(item);
                    Global.UpdatedStoredIds.Add(oldId, item.Id);
                }
            }
            else
            {
                var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
                // This selects every static property except the three composite ones.
                var profiles = properties.Where(p => !p.Name.Equals("PluginProfiles") && !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles"));
                foreach (var outer in profiles)
                {
                    var tempColl = outer.GetValue(null) as List<SettingsProfile>;
                    // A typed list is chosen by the type of its first element, so an empty list
                    // reached before the match throws; the loop stops at the first match, and an
                    // item of no known type keeps its id.
                    if (tempColl.First().GetType().Equals(item.GetType()))
                    {
                        var oldId = item.Id;
                        //Always generate a new id
                        item.Id = Guid.NewGuid();
                        if (tempColl.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            if (duplicateIfExists)
                            {
                                int i = 1;
                                string newName = item.Name;
                                while (tempColl.Any(p => p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    newName = item.Name + (i++);
                                }
                                item.Name = newName;
                                tempColl.Add(item);
                                Global.UpdatedStoredIds.Add(oldId, item.Id);
                            }
                            else
                            {
                                item.Id = tempColl.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
                            }
                        }
                        else
                        {
                            tempColl.Add(item);
                            Global.UpdatedStoredIds.Add(oldId, item.Id);
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Works like AddItemGlobal, but a same-named profile of the same type is removed and the
        /// item takes its place under a new id, with both the replaced profile's id and the item's
        /// old id mapped to the new one. Example: existing A with id X and incoming A with id Y
        /// become A with new id Z, recording X to Z and Y to Z.
        /// </summary>
        internal static void ReplaceItemGlobal(SettingsProfile item)
        {
            if (item == null || item.IsDefault)
            {
                return;
            }
            if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }
            if (item is IActivityPluginSettings)
            {
                List<SettingsProfile> tempColl;
                tempColl = PluginProfiles.First(p => p.Any(q => q.GetType() == item.GetType()));
                var oldId = item.Id;
                //Always generate a new id
                item.Id = Guid.NewGuid();

                var temp = tempColl.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
                if (temp != null)
                {
                    // References to the removed profile's id can then be remapped to the item that
                    // replaced it.
                    Global.UpdatedStoredIds.Add(temp.Id, item.Id);
                    tempColl.Remove(temp);
                }
                tempColl.Add(item);
                // When the replaced profile had the same id as the item, that key was added just
                // above, and this check keeps Add from throwing on a duplicate key.
                if (Global.UpdatedStoredIds.ContainsKey(oldId) == false) //It is possible that opening the same project in two different tabs generates an error
                {
                    Global.UpdatedStoredIds.Add(oldId, item.Id);
                }
            }
            else
            {
                var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
                var profiles = properties.Where(p => !p.Name.Equals("PluginProfiles") && !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles"));
                foreach (var outer in profiles)
                {
                    var tempColl = outer.GetValue(null) as List<SettingsProfile>;
                    // As in AddItemGlobal, the first element decides the list, so an empty list
                    // reached before a match throws, and only the first matching list is changed.
                    if (tempColl.First().GetType().Equals(item.GetType()))
                    {
                        var oldId = item.Id;
                        item.Id = Guid.NewGuid();

                        var temp = tempColl.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
                        if (temp != null)
                        {
                            Global.UpdatedStoredIds.Add(temp.Id, item.Id);
                            tempColl.Remove(temp);
                        }
                        tempColl.Add(item);
                        if (Global.UpdatedStoredIds.ContainsKey(oldId) == false) //It is possible that opening the same project in two different tabs generates an error
                        {
                            Global.UpdatedStoredIds.Add(oldId, item.Id);
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites references from oldId to newId in every non-default profile of the typed lists,
        /// covering database, formatter, locator, profile and validation rule ids. Plugin lists are
        /// not visited, and each typed list must be non-null.
        /// </summary>
        public static void ReplaceIdGlobal(Guid oldId, Guid newId)
        {
            var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            var profiles = properties.Where(p => !p.Name.Equals("PluginProfiles") && !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles"));
            foreach (var outer in profiles)
            {
                var globals = outer.GetValue(null) as List<SettingsProfile>;
                foreach (var item in globals)
                {
                    if (!item.IsDefault)
                    {
                        item.ReplaceDatabaseId(oldId, newId);
                        item.ReplaceFormatterId(oldId, newId);
                        item.ReplaceLocatorId(oldId, newId);
                        item.ReplaceProfileId(oldId, newId);
                        item.ReplaceValidationRuleId(oldId, newId);
                    }
                }
            }
        }

        /// <summary>
        /// Collects an error for duplicate profile names within each typed list, counting only
        /// profiles of Global.LoadedConfigId, plus each non-default profile's own Validate results
        /// stamped with its id, type name and name. Plugin profiles are validated too but get no
        /// duplicate-name check.
        /// </summary>
        internal static IEnumerable<ValidateResult> ValidateAllItems()
        {
            List<ValidateResult> results = new List<ValidateResult>();
            var properties = typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            var profiles = properties.Where(p => !p.Name.Equals("PluginProfiles") && !p.Name.Equals("AllProfiles") && !p.Name.Equals("AllFlowProfiles"));
            foreach (var outer in profiles)
            {
                // Example: names A, B, A for the loaded config give one error listing A; GroupBy
                // compares names case-sensitively here, unlike the case-insensitive name matching
                // in AddItemGlobal.
                var duplicates = (outer.GetValue(null) as List<SettingsProfile>).Where(p => p.ProjectId == Global.LoadedConfigId).Select(p => p.Name).GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key).ToList();
                if (duplicates.Any())
                {
                    string message = "Duplicate profile names in group '" + outer.Name + "' : " + string.Join(", ", duplicates);
                    results.Add(new ValidateResult(message, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Other, null));
                }

                var globals = outer.GetValue(null) as List<SettingsProfile>;
                foreach (var item in globals)
                {
                    if (!item.IsDefault)
                    {
                        var itemResults = item.Validate(null);
                        foreach (var result in itemResults)
                        {
                            result.ObjectId = item.Id;
                            result.ObjectTypeString = item.GetType().Name;
                            result.ObjectName = item.Name;
                            // Only the ActivityConfiguration and Entry object types are kept; any
                            // other type a profile reports is changed to Other.
                            if (result.ObjectType != ValidateResult.ObjectTypes.ActivityConfiguration && result.ObjectType != ValidateResult.ObjectTypes.Entry)
                            {
                                result.ObjectType = ValidateResult.ObjectTypes.Other;
                            }
                            results.Add(result);
                        }
                    }
                }
            }

            // Results from plugin profiles are always reported with the object type Other,
            // whatever type the profile set.
            foreach (var outer in PluginProfiles)
            {
                foreach (var item in outer)
                {
                    if (!item.IsDefault)
                    {
                        var itemResults = item.Validate(null);
                        foreach (var result in itemResults)
                        {
                            result.ObjectId = item.Id;
                            result.ObjectTypeString = item.GetType().Name;
                            result.ObjectName = item.Name;
                            result.ObjectType = ValidateResult.ObjectTypes.Other;
                            results.Add(result);
                        }
                    }
                }
            }

            return results;
        }
    }
}
