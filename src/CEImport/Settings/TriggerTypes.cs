/*
 * Trigger kinds with display text; Script is set to 4, so no member has value 3.
 */
using System.ComponentModel;

namespace CEImport.Settings;

public enum TriggerTypes {
  [Description("Minimum time last modified")] MinTimeModified,
  [Description("Trigger without content")] TriggerSimple,
  [Description("Trigger with xml content")] TriggerXml,
  [Description("Script")] Script = 4
}
