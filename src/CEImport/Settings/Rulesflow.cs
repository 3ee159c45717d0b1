/*
 * A rules flow is held as a list of activity containers linked by endpoint target ids, and a new
 * flow starts with one StartNode. The lookup helpers return the first container by settings class
 * or by activity type. Saving writes a Rulesflow element with one child per activity under
 * Activities. Loading expects that element as a child of the node it is given, clears the list and
 * rebuilds it. Validation checks each node's settings and endpoints, then checks that each node
 * other than start and process nodes is the target of some endpoint.
 */
using CECommon.Interfaces;
using CEActRouting.Settings;
using CEActExtraction.Settings;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using CECommon.Structures;
using CECommon;

namespace CEImport.Settings
{
    [Serializable]
    public class Rulesflow : IRulesflow
    {
        public Rulesflow()
        {
            Activities = new List<IActivityContainer>();
            Activities.Add(new ActivityContainer { ActivityType = ActivityTypes.StartNode });
        }

        public List<IActivityContainer> Activities { get; set; }
        public Applications Application { get; set; }


        /// <summary>
        /// Matches on the runtime type of ActivitySettings, so settings of a subclass of T also
        /// match. Returns null when no container has such settings.
        /// </summary>
        public T GetActivityByType<T>() where T : SettingsProfile
        {
            var container = Activities.FirstOrDefault(p => p.ActivitySettings is T);
            if (container != null)
            {
                return (T)container.ActivitySettings;
            }
            else
            {
                return default(T);
            }
        }

        /// <summary>
        /// Returns the first container with the given type, or null when there is none.
        /// </summary>
        public IActivityContainer GetFirstActivityContainerByType(ActivityTypes type)
        {
            var container = Activities.FirstOrDefault(p => p.ActivityType==type);
            if (container != null)
            {
                return container;
            }
            else
            {
                return null;
            }
        }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = xml.CreateElement("Rulesflow");

            var xnActivities = xml.CreateElement("Activities");
            xn.AppendChild(xnActivities);

            foreach (IActivityContainer activity in Activities)
            {
                // Each entry must be an ActivityContainer; any other IActivityContainer
                // implementation throws InvalidCastException here.
                xnActivities.AppendChild(((ActivityContainer)activity).SaveToXml(xml));
            }

            return xn;
        }

        public IRulesflow LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Unlike SaveToXml, which returns the Rulesflow element itself, this takes its parent.
            // If that element is missing, SelectSingleNode returns null and the chained call
            // throws.
            var xnActivities = xnMain.SelectSingleNode("Rulesflow").SelectNodes("Activities/Activity");
            // Clearing drops the StartNode added by the constructor, so the start node comes only
            // from the saved activities.
            Activities.Clear();
            foreach (XmlNode xnActivity in xnActivities)
            {
                var container = new ActivityContainer();
                Activities.Add(container.LoadFromXml(xnActivity, optional));
            }
            return this;
        }

        public List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();


            foreach (var activity in Activities)
            {
                // Each activity is checked inside its own try, so an exception becomes an error
                // result and the remaining activities are still checked.
                try
                {
                    switch (activity.ActivityType)
                    {

                        case ActivityTypes.ProcessNode:
                            if (activity.ActivitySettings == null || activity.ActivitySettings.IsDefault)
                            {
                                results.Add(new ValidateResult("Process node '" + activity.Name + "' has no processing profile specified", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rulesflow));
                            }

                            break;
                        case ActivityTypes.ConditionNode:
                            if (activity.ActivitySettings == null || activity.ActivitySettings.IsDefault)
                            {
                                results.Add(new ValidateResult("Rule condition '" + activity.Name + "' has no condition profile specified", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rulesflow));
                            }
                            else
                            {
                                // Condition nodes need both endpoint 0 and endpoint 1 targeted. A
                                // condition with fewer than two endpoints throws on the index, and
                                // the catch below reports it.
                                if (activity.EndPoints[0].TargetId == Guid.Empty || activity.EndPoints[1].TargetId == Guid.Empty)
                                {
                                    results.Add(new ValidateResult("Rule condition '" + activity.Name + "' must have both endpoints set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rulesflow));
                                }
                            }
                            break;
                        case ActivityTypes.StartNode:
                            // A start node passes only when it has a single endpoint with a
                            // non-empty target.
                            if (activity.SingleEndPoint != null && activity.SingleEndPoint.TargetId != Guid.Empty)
                            {
                                //ok
                            }
                            else
                            {
                                results.Add(new ValidateResult("Start node must have a target", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rulesflow));
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new ValidateResult($"Error validating activity '{activity.Name}' in RulesFlow: {ex.Message} - {ex.StackTrace}", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rulesflow));
                }
            }

            //check to make sure each node is referenced by one of the endpoints
            List<Guid> references = new List<Guid>();
            foreach (var activity in Activities)
            {
                foreach (var endpoint in activity.EndPoints)
                {
                    // Empty target ids mark unset endpoints and are not counted as references.
                    if (endpoint.TargetId != Guid.Empty)
                    {
                        references.Add(endpoint.TargetId);
                    }
                }
            }

            // The start node is left out because nothing needs to point at it.
            var acts = Activities.Where(p => p.ActivityType != ActivityTypes.StartNode);

            foreach (var activity in acts)
            {
                // Process nodes are exempt, so one with no incoming endpoint passes. A condition
                // node whose id appears in no endpoint's TargetId gets an error.
                if (!references.Contains(activity.Id) && activity.ActivityType != ActivityTypes.ProcessNode)
                {
                    results.Add(new ValidateResult("Node '" + activity.Name + "' has no endpoints assigned to it", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Rulesflow));
                }
            }

            return results;
        }


        public bool HasProfileId(Guid id)
        {
            // Compares only each activity's own settings id and does not look inside those
            // settings.
            return Activities.Any(p => p.ActivitySettingsId == id);
        }
    }
}
