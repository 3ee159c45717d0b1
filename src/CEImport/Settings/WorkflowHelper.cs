/*
 * Checks and rewrites workflows whose activities are linked by endpoints that hold target ids.
 * IsConvertibleToDt decides whether ConvertFlowToDt runs. That method removes classification when
 * no activity enables assigned document types, keeps at most one recognition and one conversion,
 * and removes forbidden activity types. It then inserts a non-default redaction after each
 * separation that lacks one. Every edit goes through RemoveActivityAndReconnect or
 * InsertActivityBetween, so the links between the remaining activities stay intact.
 */
using CEActRecognition.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CEImport.Settings
{
    public static class WorkflowHelper
    {
        /// <summary>
        /// Returns true at once if there is any ClearRedaction, and false if there is no
        /// AttachmentSeparation. Otherwise it returns true only when something would change: a
        /// forbidden activity, more than one recognition or conversion, or a separation without a
        /// non-default redaction after it.
        /// </summary>
        public static bool IsConvertibleToDt(Workflow workflow)
        {
            if (workflow.Activities.Any(a => a.ActivityType == ActivityTypes.ClearRedaction))
                return true;

            if (!workflow.Activities.Any(a => a.ActivityType == ActivityTypes.AttachmentSeparation))
                return false;

            var flowHasUnconvertableActivities = workflow.Activities.Any(IsForbiddenInDtFlow);
            var moreThanOneRecognition = workflow.Activities.Count(a => a.ActivityType == ActivityTypes.Recognition) > 1;
            var moreThanOneConversion = workflow.Activities.Count(a => a.ActivityType == ActivityTypes.Conversion) > 1;
            // True when some separation activity is not followed by a non-default Redaction.
            var redactionEnableAfterZoneSelection = workflow.Activities.Where(a => a.ActivityType == ActivityTypes.AttachmentSeparation).Any(a => !HasEnabledRedactionAfterZoneSelection(workflow, a));

            return flowHasUnconvertableActivities || moreThanOneRecognition || moreThanOneConversion || redactionEnableAfterZoneSelection;
        }

        public static void InsertActivityBetween(Workflow workflow, IActivityContainer source, Guid newActivityId, Guid newActivitySettingsId, ActivityTypes newActivityType, string newActivityName)
        {
            // The public overload inserts with StoreBatchState off.
            InsertActivityBetween(workflow, source, newActivityId, newActivitySettingsId, newActivityType, newActivityName, false);
        }

        /// <summary>
        /// Splices the new activity after source: it takes over all of source's outgoing targets,
        /// and every source endpoint is redirected to it; a source without endpoints gets one to it.
        /// ToList snapshots the endpoints while they are being edited.
        /// </summary>
        private static void InsertActivityBetween(Workflow workflow, IActivityContainer source, Guid newActivityId, Guid newActivitySettingsId, ActivityTypes newActivityType, string newActivityName, bool storeBatchState)
        {
            var newActivity = new ActivityContainer()
            {
                Id = newActivityId,
                Name = newActivityName,
                ActivitySettingsId = newActivitySettingsId,
                ActivityType = newActivityType,
                StoreBatchState = storeBatchState
            };
            // Example: a source with endpoints to A and B. The new activity gets endpoints to A
            // and B, and both of the source's endpoints now point to the new activity.
            foreach (var endPoint in source.EndPoints.ToList())
            {
                newActivity.EndPoints.Add(new WorkflowEndPoint() { TargetId = endPoint.TargetId });
                endPoint.TargetId = newActivity.Id;
            }
            if (source.EndPoints.Count == 0)
                source.EndPoints.Add(new WorkflowEndPoint() { TargetId = newActivity.Id });
            // The activity is appended to the end of the list, so list order does not follow flow
            // order.
            workflow.Activities.Add(newActivity);
        }

        /// <summary>
        /// Example: A→X→B becomes A→B. Only X's first target is kept; if X has no endpoints, the
        /// endpoints that pointed to it get Guid.Empty.
        /// </summary>
        public static void RemoveActivityAndReconnect(Workflow workflow, IActivityContainer toRemove)
        {
            var targetId = toRemove.EndPoints.FirstOrDefault()?.TargetId ?? Guid.Empty;
            foreach (var activity in workflow.Activities)
            {
                foreach (var endPoint in activity.EndPoints.Where(e => e.TargetId == toRemove.Id).ToList())
                {
                    endPoint.TargetId = targetId;
                }
            }
            workflow.Activities.Remove(toRemove);
        }

        public static bool ConvertFlowToDt(Workflow workflow)
        {
            if (!IsConvertibleToDt(workflow)) return false;

            var separationActivities = workflow.Activities.Where(a => a.ActivityType == ActivityTypes.AttachmentSeparation).ToList();
            if (!separationActivities.Any()) return false;

            // The first non-default redaction profile is used, or Guid.Empty if there is none or
            // the collection is null.
            var redactionProfileId = ProfilesCollection.RedactionSettingsProfiles?.FirstOrDefault(p => !p.IsDefault)?.Id ?? Guid.Empty;
            // Without such a profile no redaction could be inserted, so this returns before any
            // edit and the workflow is left unchanged.
            if (redactionProfileId == Guid.Empty && separationActivities.Any(a => !HasEnabledRedactionAfterZoneSelection(workflow, a)))
            {
                return false;
            }

            var hasClassification = workflow.Activities.Any(a => a.ActivityType == ActivityTypes.DocumentTypes);
            var hasDtActivity = workflow.Activities.OfType<ActivityContainer>().Any(a => a.IsEnableAssignedDocumentTypes);

            if (hasClassification && !hasDtActivity)
            {
                foreach (var classification in workflow.Activities.Where(a => a.ActivityType == ActivityTypes.DocumentTypes).ToList())
                {
                    RemoveActivityAndReconnect(workflow, classification);
                }
            }

            // The recognition to keep is chosen relative to the first separation activity only.
            var recognitionToKeep = GetRecognitionActivityToKeep(workflow, separationActivities[0]);
            // If no conversion lies on the primary path, this is null and every conversion is
            // removed below, since ReferenceEquals(a, null) is false.
            var firstConversion = GetFirstActivityOnPrimaryPath(workflow, ActivityTypes.Conversion);

            foreach (var activity in workflow.Activities.Where(a =>
                (a.ActivityType == ActivityTypes.Recognition && !ReferenceEquals(a, recognitionToKeep)) ||
                (a.ActivityType == ActivityTypes.Conversion && !ReferenceEquals(a, firstConversion))).ToList())
            {
                RemoveActivityAndReconnect(workflow, activity);
            }

            // Runs after trimming, so the reconnects chain through whatever activities are left.
            foreach (var activity in workflow.Activities.Where(IsForbiddenInDtFlow).ToList())
            {
                RemoveActivityAndReconnect(workflow, activity);
            }

            foreach (var separation in separationActivities.Where(workflow.Activities.Contains))
            {
                // The inserted Redaction stores batch state and uses the profile id found above.
                if (!HasEnabledRedactionAfterZoneSelection(workflow, separation))
                {
                    InsertActivityBetween(workflow, separation, Guid.NewGuid(), redactionProfileId, ActivityTypes.Redaction, "Redaction", true);
                }
            }

            return true;
        }

        /// <summary>
        /// Recognitions for which workflow.HasEndPointActivity(a, zoneSelection) holds are
        /// preferred. Among them, anonymizing logic comes first, then non-default settings; true
        /// sorts first under OrderByDescending, and ties keep list order. If none qualifies, the
        /// same ordering is applied to all recognitions. The result is null only when the workflow
        /// has no recognition.
        /// </summary>
        private static IActivityContainer GetRecognitionActivityToKeep(Workflow workflow, IActivityContainer zoneSelection)
        {
            var recognitionActivities = workflow.Activities.Where(a => a.ActivityType == ActivityTypes.Recognition).ToList();
            if (!recognitionActivities.Any()) return null;

            return recognitionActivities
                .Where(a => workflow.HasEndPointActivity(a, zoneSelection))
                .OrderByDescending(IsAnonymizeRecognition)
                .ThenByDescending(a => a.ActivitySettings?.IsDefault == false)
                .FirstOrDefault()
                ?? recognitionActivities
                    .OrderByDescending(IsAnonymizeRecognition)
                    .ThenByDescending(a => a.ActivitySettings?.IsDefault == false)
                    .First();
        }

        /// <summary>
        /// Starts at the first activity of type None and follows only the first endpoint at each
        /// step. It stops at the wanted type, a dead end, an unknown id, or an id already visited,
        /// since HashSet.Add returns false on a cycle. Example: None→Recognition→Conversion returns
        /// the conversion on the third step.
        /// </summary>
        private static IActivityContainer GetFirstActivityOnPrimaryPath(Workflow workflow, ActivityTypes activityType)
        {
            var activity = workflow.Activities.FirstOrDefault(a => a.ActivityType == ActivityTypes.None);
            var visitedActivityIds = new HashSet<Guid>();

            while (activity != null && visitedActivityIds.Add(activity.Id))
            {
                if (activity.ActivityType == activityType) return activity;

                var nextId = activity.EndPoints.FirstOrDefault()?.TargetId ?? Guid.Empty;
                activity = workflow.Activities.FirstOrDefault(a => a.Id == nextId);
            }

            return null;
        }

        private static bool IsForbiddenInDtFlow(IActivityContainer activity)
        {
            switch (activity.ActivityType)
            {
                case ActivityTypes.ClearRedaction:
                case ActivityTypes.DimensionNormalization:
                case ActivityTypes.DarkZoneRemoval:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True only for exactly one endpoint whose target is a Redaction with non-null,
        /// non-default settings. Two endpoints give false even if one of them leads to a redaction.
        /// </summary>
        private static bool HasEnabledRedactionAfterZoneSelection(Workflow workflow, IActivityContainer zoneSelection)
        {
            return zoneSelection.EndPoints.Count == 1 &&
                workflow.Activities.Any(a => a.Id == zoneSelection.EndPoints[0].TargetId && a.ActivityType == ActivityTypes.Redaction && a.ActivitySettings?.IsDefault == false);
        }

        /// <summary>
        /// Settings that are null or not RecognitionSettings give false.
        /// </summary>
        private static bool IsAnonymizeRecognition(IActivityContainer activity)
        {
            return (activity.ActivitySettings as RecognitionSettings)?.Logic == RecognitionLogic.AutoTemplateAndKeywords;
        }
    }
}
