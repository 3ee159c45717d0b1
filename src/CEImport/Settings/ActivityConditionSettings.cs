/*
 * Holds an optional condition on an activity as an enum kind plus a matching type object, and
 * saves both to XML. SetActivityConditionType keeps the two in step: None clears the object and
 * Script creates a new ActivityConditionTypeScript. Loading reads the kind as an integer. Only
 * when an ActivityProcessType child exists does it build the object through
 * SetActivityConditionType and let that object load itself. Validation and the store and paste
 * hooks forward to the object when there is one. The script count and rename act only when the
 * kind is Script.
 */
using System;
using System.Xml;
using CECommon.Interfaces;
using CECommon;
using System.Collections.Generic;

namespace CEImport.Settings
{
    [Serializable]
    public class ActivityConditionSettings : SettingsProfile
    {
        public ActivityConditionSettings() {  }      

        public ActivityConditionTypes ActivityConditionType { get; set; }

        /// <summary>
        /// Any existing type object is replaced, so settings held by the previous object are lost.
        /// Any value other than None or Script throws, but only after ActivityConditionType has
        /// already been set.
        /// </summary>
        public void SetActivityConditionType(ActivityConditionTypes value) 
        {
            ActivityConditionType = value;
            switch (value)
            {
                case ActivityConditionTypes.None:
                    ActivityConditionTypeObject = null;
                    break;
                case ActivityConditionTypes.Script:
                    ActivityConditionTypeObject = new ActivityConditionTypeScript();
                    break;
                default:
                    throw new Exception("Unknown activity condition type: " + this.ActivityConditionType.ToString());
            }
        }

        public ActivityProcessType ActivityConditionTypeObject { get; set; }

        /// <summary>
        /// The setter parses a member name with Enum.Parse, which throws on an unknown name. It
        /// changes only the enum and leaves ActivityConditionTypeObject as it was.
        /// </summary>
        public string ActivityConditionTypeString
        {
            get
            {
                return ActivityConditionType.ToString();
            }
            set
            {
                ActivityConditionType = (ActivityConditionTypes)Enum.Parse(typeof(ActivityConditionTypes), value);
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = xml.CreateElement("ActivityConditionSettings");
            XmlElement xeTypeFile = xml.CreateElement("ActivityConditionType");
            // The kind is stored as its integer value, which LoadFromXml casts back from
            // LoadInteger, so renumbering the enum changes how saved settings load.
            xeTypeFile.InnerText = ((int)ActivityConditionType).ToString();
            xe.AppendChild(xeTypeFile);
            if (ActivityConditionType != ActivityConditionTypes.None && ActivityConditionTypeObject != null)
            {
                // The type object, when there is one, is written as a child element that the load
                // finds as ActivityProcessType.
                xe.AppendChild(ActivityConditionTypeObject.SaveToXml(xml));
            }
            return xe;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            ActivityConditionType = (ActivityConditionTypes)SettingsLoader.LoadInteger(xnMain, "ActivityConditionType", optional);
            if (ActivityConditionType != ActivityConditionTypes.None)
            {
                // Without this child the kind is still set, but no type object is created or
                // loaded.
                XmlNode xn = xnMain.SelectSingleNode("ActivityProcessType");
                if (xn != null)
                {
                    this.SetActivityConditionType(ActivityConditionType);
                    ActivityConditionTypeObject.LoadFromXml(xn, optional);
                }
            }
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> ret = new List<ValidateResult>();
            if (ActivityConditionTypeObject != null)
            {
                ret.AddRange(ActivityConditionTypeObject.Validate());
                // Every message from the type object gets a prefix, so "Activity condition script
                // class cannot be empty" becomes "Conditional execution: Activity condition script
                // class cannot be empty".
                foreach(ValidateResult vr in ret)
                    vr.ErrString = "Conditional execution: " + vr.ErrString;
            }
            return ret;
        }

   #region Scripting

        /// <summary>
        /// Counts 1 when the condition uses the named script class, compared with invariant culture
        /// and ignoring case, and 0 otherwise (also when no condition object exists).
        /// </summary>
        public override int HasScriptCnt(string name)
        {
            if (this.ActivityConditionType == ActivityConditionTypes.Script
                &&
                string.Equals((this.ActivityConditionTypeObject as ActivityConditionTypeScript)?.ScriptClass, name, System.StringComparison.InvariantCultureIgnoreCase))
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Only a Script condition whose class matches oldName, ignoring case, is renamed.
        /// HasScriptCnt uses the same test, so afterwards it returns 0 for oldName unless newName
        /// equals oldName ignoring case.
        /// </summary>
        public override void ReplaceScript(string oldName, string newName)
        {
            if (this.ActivityConditionType == ActivityConditionTypes.Script
                &&
                string.Equals((this.ActivityConditionTypeObject as ActivityConditionTypeScript)?.ScriptClass, oldName, System.StringComparison.InvariantCultureIgnoreCase))
                (this.ActivityConditionTypeObject as ActivityConditionTypeScript).ScriptClass = newName;
        }

        /// <summary>
        /// These hooks forward to the type object and do nothing when there is none, as with kind
        /// None.
        /// </summary>
        public override void StoreItems()
        {
            ActivityConditionTypeObject?.StoreItems();
        }

        public override void UnStoreItems()
        {
            ActivityConditionTypeObject?.UnStoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            ActivityConditionTypeObject?.UpdateFromStored(logic);
        }

        #endregion Scripting
    }
}
