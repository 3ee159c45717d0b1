/*
 * A script-backed activity condition whose script documents live in the ActivityConditions folder
 * of the scripting solution. Validate reports a blank class name, and inside the server executable
 * only, a class the solution does not contain. StoreItems copies the script text into StoredScript
 * so it travels with the object. UpdateFromStored writes that text back into the solution by the
 * chosen paste logic, and UnStoreItems drops the copy.
 */
using System;
using CECommon;
using System.Collections.Generic;
using CECommon.Interfaces;

namespace CEImport.Settings
{
    [Serializable]
    public class ActivityConditionTypeScript : ActivityProcessTypeScript
    {
        public const string FolderName = "ActivityConditions";

        public const string DefaultName = "SampleActivityCondition";
        
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> ret = new List<ValidateResult>();
            if (String.IsNullOrWhiteSpace(ScriptClass))
                ret.Add(new ValidateResult("Activity condition script class cannot be empty"));
            //check class exists
            if (Global.ExecutingAssembly == ExecutingAssembly.ServerExe)
            {
                // This check runs only inside the server executable; elsewhere only the blank-name
                // check applies.
                if (!CEScripting.Scripting.ClassNameExists(ScriptClass))
                    ret.Add(new ValidateResult("Activity condition script class is selected but cannot be found in the script solution."));
            }
            return ret;
        }

        public string StoredScript { get; set; }

        public override void StoreItems()
        {
            StoredScript = CEScripting.Scripting.DocumentLoadAndGetText(ScriptClass, FolderName);
        }

        public override void UnStoreItems()
        {
            StoredScript = null;
        }

        /// <summary>
        /// StoreItems must have filled StoredScript first. With AddAndRename, the name returned by
        /// AddDocument replaces ScriptClass, so the condition points at the added document. Any
        /// other logic value does nothing.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            switch (logic)
            {
                case RulePasteLogic.AddOnly:
                    CEScripting.Scripting.AddDocument(FolderName, ScriptClass, StoredScript);
                    break;
                case RulePasteLogic.AddAndRename:
                    ScriptClass = CEScripting.Scripting.AddDocument(FolderName, ScriptClass, StoredScript, autoRename: true);
                    break;
                case RulePasteLogic.Overwrite:
                    CEScripting.Scripting.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                    break;
            }
        }
    }
}
