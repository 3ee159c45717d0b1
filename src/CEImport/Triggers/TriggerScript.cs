/*
 * A trigger that runs a named import script kept in the FileImport folder of the scripting
 * solution, adding a ScriptClass child to the base Trigger element. Validate flags a blank class
 * name, and when running as the server executable only, a class missing from the script solution.
 * StoreItems captures the script text into StoredScript so it travels with the trigger.
 * UpdateFromStored writes that text back into the solution according to the paste logic, and
 * UnStoreItems drops the copy.
 */
using System;
using CECommon;
using System.Collections.Generic;
using CECommon.Interfaces;
using System.Xml;
using CEScripting;

namespace CEImport.Triggers
{
    [Serializable]
    public class TriggerScript : TriggerBase
    {
        public const string FolderName = "FileImport";

        public const string DefaultName = "SampleFileImport";

        public string ScriptClass { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xe = base.SaveToXml(xml);
            XmlElement xeleaf = xml.CreateElement("ScriptClass");
            xeleaf.InnerText = ScriptClass;
            xe.AppendChild(xeleaf);

            return xe;
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            ScriptClass = SettingsLoader.LoadString(xnMain, "ScriptClass", optional);

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> ret = new List<ValidateResult>();
            //check class name set
            if (string.IsNullOrWhiteSpace(ScriptClass))
                ret.Add(new ValidateResult("Script class not set"));
            //check class exists
            if (Global.ExecutingAssembly == ExecutingAssembly.ServerExe)
            {
                // This check is reached only inside the server executable; elsewhere only the
                // blank-name check runs.
                if (!Scripting.ClassNameExists(ScriptClass))
                    ret.Add(new ValidateResult("File import script class is selected but cannot be found in the script solution."));
            }
            return ret;
        }

        public string StoredScript { get; set; }

        public override void StoreItems()
        {
            StoredScript = Scripting.DocumentLoadAndGetText(ScriptClass, FolderName);
        }

        public override void UnStoreItems()
        {
            StoredScript = null;
        }

        /// <summary>
        /// StoredScript must come from an earlier StoreItems call. AddAndRename stores the name
        /// returned by AddDocument back into ScriptClass, so the trigger follows the possibly
        /// renamed copy. Any other logic value does nothing.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            switch (logic)
            {
                case RulePasteLogic.AddOnly:
                    Scripting.AddDocument(FolderName, ScriptClass, StoredScript);
                    break;
                case RulePasteLogic.AddAndRename:
                    ScriptClass = Scripting.AddDocument(FolderName, ScriptClass, StoredScript, autoRename: true);
                    break;
                case RulePasteLogic.Overwrite:
                    Scripting.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                    break;
            }
        }
    }
}
