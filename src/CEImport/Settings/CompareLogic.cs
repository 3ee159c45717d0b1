namespace CEImport.Settings;

/// <summary>How a counted value is compared with the pattern's number (stored as int).</summary>
public enum CompareLogic { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual }
