/*
 * Holds one import workflow's settings: scalar options, process tags, API import fields and an
 * ordered list of activity containers. The EndPoints of each activity, each carrying a TargetId,
 * link the activities into a directed graph. The constructor seeds a single None activity bound to
 * the first content settings profile, and ContentSettings later reads whatever sits at index 0.
 * HasEndPointActivity and UpdateActivityAssignedDocTypes walk those links forward or backward,
 * tracking visited ids so that cycles end the search. SaveToXml and LoadFromXml round-trip the
 * state, with LoadFromXml refilling the activity and field lists in place, while profile, store
 * and migration calls fan out to every activity.
 */
using CECommon;
using CECommon.Exceptions;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CEImport.Settings
{
    [Serializable]
    public class Workflow : WorkflowBase, IApiImportFieldsContainer
    {
        public Workflow()
        {
            // Seeds one None activity so that ContentSettings, which reads Activities[0], has an
            // entry. Its settings id is the first content settings profile's Id, or Guid.Empty
            // when the profile collection is null or empty.
            Activities = new List<IActivityContainer>
            {
                new ActivityContainer
                {
                    ActivityType = ActivityTypes.None,
                    ActivitySettingsId = ProfilesCollection.ContentSettingsProfiles?.FirstOrDefault()?.Id ?? default
                }
            };

            // Starts as the literal "<Default>"; LoadFromXml overwrites it with the stored value.
            MailFolderProcessingPath = "<Default>";
            // LoadFromXml clears and refills this list and SaveToXml enumerates it, so it must not
            // be null.
            ApiImportFields = new List<ApiImportField>();
        }

        public override Guid CriticalActivityId { get; set; }

        public override bool OptimizeWorkingFolder { get; set; }

        public override bool StoreBatchStates { get; set; }

        public override bool IgnoreRuleBatchStateOnError { get; set; }

        public override bool IgnoreErrorDocuments { get; set; }

        public override bool StoreExtInfo { get; set; }

        public bool IsApiVisible { get; set; }

        public override string MailFolderProcessingPath { get; set; }

        public override string ProcessResultPath { get; set; }

        public override string ProcessTag1 { get; set; }

        public override string ProcessTag2 { get; set; }

        public override string ProcessTag3 { get; set; }

        public override string ProcessTag4 { get; set; }

        public override string ProcessTag5 { get; set; }

        public override string ProcessTagDescription { get; set; }

        public List<ApiImportField> ApiImportFields { get; set; }

        public override List<IActivityContainer> Activities { get; set; }

        /// <summary>
        /// Builds a new list on each read, in list order, keeping every activity except None, the
        /// condition and merge kinds, CompletionError and FlowCondition.
        /// UpdateActivityAssignedDocTypes treats these as the activities whose assigned document
        /// types may be reset.
        /// </summary>
        public override List<IActivityContainer> IndependantActivities
        {
            get
            {
                return Activities
                    .Where(p => p.ActivityType != ActivityTypes.None &&
                        p.ActivityType != ActivityTypes.Condition &&
                        p.ActivityType != ActivityTypes.SplitCondition &&
                        p.ActivityType != ActivityTypes.RuleCondition &&
                        p.ActivityType != ActivityTypes.Merge &&
                        p.ActivityType != ActivityTypes.CompletionError &&
                        p.ActivityType != ActivityTypes.ConditionMerge &&
                        p.ActivityType != ActivityTypes.FlowCondition &&
                        p.ActivityType != ActivityTypes.SplitConditionMerge)
                    .ToList();
            }
        }

        public CompletionSettings CompletionErrorSettings
        {
            // Null when no CompletionError activity exists or when its settings are not
            // CompletionSettings.
            get { return Activities.FirstOrDefault(p => p.ActivityType == ActivityTypes.CompletionError)?.ActivitySettings as CompletionSettings; }
        }

        public BaseContentSettings ContentSettings
        {
            // Throws ArgumentOutOfRangeException when Activities is empty, for example after
            // loading XML with no Activity nodes. Returns null when the first activity's settings
            // are not BaseContentSettings.
            get { return Activities[0].ActivitySettings as BaseContentSettings; }
        }

        /// <summary>
        /// SaveToXml does not write it and LoadFromXml does not read it, so it does not survive an
        /// XML round trip.
        /// </summary>
        public CompletionSettings ActiveCompletionSettings { get; set; }

        public override List<DocumentType> DocumentTypesInFlow
        {
            get
            {
                // Unclassified always comes first. Classification document types follow in
                // activity order without duplicate removal, so two classification activities
                // listing the same type yield it twice.
                var doctypes = new List<DocumentType> { new DocumentType("Unclassified") };
                foreach (var activity in Activities)
                {
                    if (activity.ActivitySettings is CEActClassification.Settings.ClassificationSettings)
                    {
                        doctypes.AddRange((activity.ActivitySettings as CEActClassification.Settings.ClassificationSettings).DocumentTypes);
                    }
                }
                return doctypes;
            }
        }

        public override bool HasEndPointActivity(IActivityContainer src, IActivityContainer target)
        {
            // A fresh visited set per call keeps one query's history from affecting the next.
            return HasEndPointActivity(src, target, new HashSet<Guid>());
        }

        /// <summary>
        /// Depth-first search along EndPoints that asks whether target can be reached from src. The
        /// visited set is shared by all branches of one query, so an activity reachable by two
        /// paths is expanded only once; the second arrival returns false, which is harmless because
        /// the first expansion already found the target or ruled it out. Example: with A→B, B→C and
        /// target C, A has no direct link, B is looked up, and B's endpoint matches C, so the
        /// result is true.
        /// </summary>
        private bool HasEndPointActivity(IActivityContainer src, IActivityContainer target, HashSet<Guid> visitedActivityIds)
        {
            if (!visitedActivityIds.Add(src.Id))
            {
                // cycle exists, so abort traversal for this path
                return false;
            }

            // Direct links are checked before any recursion, so a one-step match returns without
            // looking up successors.
            if (src.EndPoints.Any(p => p.TargetId == target.Id))
            {
                return true;
            }

            foreach (var ep in src.EndPoints)
            {
                // Endpoints whose TargetId matches no activity are skipped rather than treated as
                // a failure.
                var next = Activities.FirstOrDefault(p => p.Id == ep.TargetId);
                if (next != null && HasEndPointActivity(next, target, visitedActivityIds))
                {
                    return true;
                }
            }

            return false;
        }

        public override T GetActivityByType<T>()
        {
            // Matches on the runtime type of the settings object, so T may be a base class or
            // interface, and the first match in list order wins.
            var activity = Activities.FirstOrDefault(p => p.ActivitySettings is T);
            if (activity != null)
            {
                // Casting through object lets the compiler accept converting the settings to an
                // unconstrained T.
                return (T)(object)activity.ActivitySettings;
            }
            // default(T) is null for reference types, so callers must check the result.
            return default(T);
        }
        
        public override IActivityContainer GetFirstActivityContainerByType(ActivityTypes type)
        {
            // Yields null when no activity has the requested type.
            var activity = Activities.FirstOrDefault(p => p.ActivityType == type);
            if (activity != null)
            {
                return activity;
            }
            return null;
        }

        public override void UpdateActivityAssignedDocTypes()
        {
            // When a classification activity exists, only starting activities that have no
            // classification upstream are reset, so assignments made downstream of a
            // classification are kept. Otherwise every activity is reset, including None,
            // condition and merge activities. Example: with None→Classification→Export and
            // None→OCR, Export has Classification upstream and keeps its assignment, while OCR and
            // Classification itself (only None above it) are reset.
            if (Activities.Any(p => p.ActivityType == ActivityTypes.Classification))
            {
                // Shared across all starting activities, so each activity's upstream answer is
                // computed at most once per update.
                var classificationLookup = new Dictionary<Guid, bool>();
                // get the starting activities
                var startingActivities = IndependantActivities.ToList();

                foreach (var startingActivity in startingActivities)
                {
                    if (HasUpstreamClassificationActivity(startingActivity.Id, classificationLookup, new HashSet<Guid>()))
                    {
                        continue;
                    }

                    ResetAssignedDocumentTypes(startingActivity);

                }
            }
            else
            {
                // Update all activities
                for (int i = 0; i < Activities.Count; i++)
                {
                    ResetAssignedDocumentTypes(Activities[i]);
                }
            }
        }

        private bool HasUpstreamClassificationActivity(Guid activityId, Dictionary<Guid, bool> classificationLookup, HashSet<Guid> activePath)
        {
            // Cached answers from earlier starting activities cut the upward walk short.
            if (classificationLookup.TryGetValue(activityId, out var known))
            {
                return known;
            }

            // activePath holds only the activities on the current recursion chain rather than
            // every visited one, so another branch can still pass through an activity.
            if (!activePath.Add(activityId))
            {
                // Cycle detected. we don't treat cycles as existing classification.
                return false;
            }

            // Walks edges backwards: the upstream activities are those with an endpoint pointing
            // at this one.
            var upstreamActivities = Activities.Where(p => p.EndPoints.Any(e => e.TargetId == activityId));
            foreach (var upstreamActivity in upstreamActivities)
            {
                if (upstreamActivity.ActivityType == ActivityTypes.Classification ||
                    HasUpstreamClassificationActivity(upstreamActivity.Id, classificationLookup, activePath))
                {
                    // Removing the id before returning lets sibling branches pass through this
                    // activity again, and the cached answer then serves them.
                    activePath.Remove(activityId);
                    classificationLookup[activityId] = true;
                    return true;
                }
            }

            activePath.Remove(activityId);
            classificationLookup[activityId] = false;
            return false;
        }

        private static void ResetAssignedDocumentTypes(IActivityContainer activity)
        {
            // After the reset, the activity lists only the Unclassified id and has assignment
            // switched off.
            activity.AssignedDocumentTypeIds.Clear();
            activity.AssignedDocumentTypeIds.Add(DocumentType.UnclassifiedId);
            activity.IsEnableAssignedDocumentTypes = false;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {

            // The root element is named by the runtime type's full name, and SaveBaseToXml adds
            // the base fields before the ones below.
            var xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            var xnActivity = xml.CreateElement("CriticalActivityId");
            // Booleans below are written with bool.ToString, which gives True or False.
            xnActivity.InnerText = CriticalActivityId.ToString();
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("OptimizeWorkingFolder");
            xnActivity.InnerText = OptimizeWorkingFolder.ToString();
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("StoreBatchStates");
            xnActivity.InnerText = StoreBatchStates.ToString();
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("IgnoreRuleBatchStateOnError");
            xnActivity.InnerText = IgnoreRuleBatchStateOnError.ToString();
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("StoreExtInfo");
            xnActivity.InnerText = StoreExtInfo.ToString();
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("IgnoreErrorDocuments");
            xnActivity.InnerText = IgnoreErrorDocuments.ToString();
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("MailFolderProcessingPath");
            xnActivity.InnerText = MailFolderProcessingPath;
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("ProcessResultPath");
            xnActivity.InnerText = ProcessResultPath;
            xnMain.AppendChild(xnActivity);

            var xn = xml.CreateElement("Activities");
            xnMain.AppendChild(xn);

            foreach (var activity in Activities)
            {
                // Each entry must be an ActivityContainer; for any other IActivityContainer the
                // as-cast yields null and the call then throws NullReferenceException.
                xn.AppendChild((activity as ActivityContainer).SaveToXml(xml));
            }

            xnActivity = xml.CreateElement("ProcessTag1");
            xnActivity.InnerText = ProcessTag1;
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("ProcessTag2");
            xnActivity.InnerText = ProcessTag2;
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("ProcessTag3");
            xnActivity.InnerText = ProcessTag3;
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("ProcessTag4");
            xnActivity.InnerText = ProcessTag4;
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("ProcessTag5");
            xnActivity.InnerText = ProcessTag5;
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("ProcessTagDescription");
            xnActivity.InnerText = ProcessTagDescription;
            xnMain.AppendChild(xnActivity);

            xnActivity = xml.CreateElement("IsApiVisible");
            xnActivity.InnerText = IsApiVisible.ToString();
            xnMain.AppendChild(xnActivity);

            // The ApiImportFields element is written even when the list is empty, with one child
            // per field.
            xnActivity = xml.CreateElement("ApiImportFields");
            foreach (var item in ApiImportFields)
            {
                xnActivity.AppendChild(item.SaveToXml(xml));
            }
            xnMain.AppendChild(xnActivity);

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base fields load first, and each call below passes optional through to
            // SettingsLoader unchanged.
            LoadBaseToXml(xnMain);
            CriticalActivityId = SettingsLoader.LoadGuid(xnMain, "CriticalActivityId", optional);
            OptimizeWorkingFolder = SettingsLoader.LoadBoolean(xnMain, "OptimizeWorkingFolder", optional);
            StoreBatchStates = SettingsLoader.LoadBoolean(xnMain, "StoreBatchStates", optional);
            IgnoreRuleBatchStateOnError = SettingsLoader.LoadBoolean(xnMain, "IgnoreRuleBatchStateOnError", optional);
            IgnoreErrorDocuments = SettingsLoader.LoadBoolean(xnMain, "IgnoreErrorDocuments", optional);
            StoreExtInfo = SettingsLoader.LoadBoolean(xnMain, "StoreExtInfo", optional);
            MailFolderProcessingPath = SettingsLoader.LoadString(xnMain, "MailFolderProcessingPath", optional);
            ProcessResultPath = SettingsLoader.LoadString(xnMain, "ProcessResultPath", optional);
            ProcessTag1 = SettingsLoader.LoadString(xnMain, "ProcessTag1", optional);
            ProcessTag2 = SettingsLoader.LoadString(xnMain, "ProcessTag2", optional);
            ProcessTag3 = SettingsLoader.LoadString(xnMain, "ProcessTag3", optional);
            ProcessTag4 = SettingsLoader.LoadString(xnMain, "ProcessTag4", optional);
            ProcessTag5 = SettingsLoader.LoadString(xnMain, "ProcessTag5", optional);
            ProcessTagDescription = SettingsLoader.LoadString(xnMain, "ProcessTagDescription", optional);
            IsApiVisible = SettingsLoader.LoadBoolean(xnMain, "IsApiVisible", optional);

            var nodeList = xnMain.SelectNodes("Activities/Activity");
            // Clearing discards the constructor's default None activity, so the list ends up
            // holding exactly the Activities/Activity nodes in document order. If there are none,
            // Activities ends up empty.
            Activities.Clear();
            foreach (XmlNode nItem in nodeList)
            {
                var act = new Settings.ActivityContainer();
                Activities.Add(act.LoadFromXml(nItem, optional));
            }

            ApiImportFields.Clear();
            foreach (XmlNode nItem in xnMain.SelectNodes("ApiImportFields/ApiImportField"))
            {
                ApiImportFields.Add(new ApiImportField().LoadFromXml(nItem, optional));
            }
            // Returns the same instance, filled in place.
            return this;
        }

        public override bool HasProfileId(Guid id)
        {
            // True when any activity's settings id equals id.
            return Activities.Any(p => p.ActivitySettingsId == id);
        }

        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            // The base replacement runs first. Then every activity that references oldId is
            // switched, not only the first one.
            base.ReplaceProfileId(oldId, newId);

            foreach (var activity in Activities)
            {
                if (activity.ActivitySettingsId == oldId)
                {
                    activity.ActivitySettingsId = newId;
                }
            }
        }

        public override void StoreItems()
        {
            // This call and the two methods below each delegate to every activity in list order
            // and add no workflow-level work.
            Activities.ForEach(p => p.StoreItems());
        }

        public override void UnStoreItems()
        {
            Activities.ForEach(p => p.UnStoreItems());
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            Activities.ForEach(p => p.UpdateFromStored(logic));
        }

        public override void Migrate(ConfigMigration migration)
        {
            // Only ProcessResultPath is remapped here, against the SettingsFolder property.
            // MailFolderProcessingPath and the other strings keep whatever the base migration
            // leaves.
            base.Migrate(migration);
            ProcessResultPath = migration.Migrate(ProcessResultPath, MigrationProperties.SettingsFolder);
        }
    }
}
