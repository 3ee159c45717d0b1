/*
 * Condition kinds: None is 0 and Script is 2, and no member has value 1.
 */
namespace CEImport.Settings;

public enum ActivityConditionTypes {None = 0, Script = 2 }
