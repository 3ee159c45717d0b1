namespace CECommon
{
    /// <summary>Kind of a setting value, which decides how it is changed when a configuration moves.</summary>
    public enum MigrationProperties { None, Path, LocalFolderDefault, SettingsFolder, Email, DataBasePassword }

    /// <summary>
    /// Moves a configuration to another environment: each kind of value has its own table of old
    /// to new values; a value starting with an old value gets the new value in its place.
    /// </summary>
    public class ConfigMigration
    {
        public Dictionary<MigrationProperties, Dictionary<string, string>> Replacements { get; } = new();

        public string Migrate(string value, MigrationProperties property)
        {
            if (string.IsNullOrEmpty(value) || !Replacements.TryGetValue(property, out var table))
            {
                return value;
            }
            foreach (var (oldValue, newValue) in table)
            {
                if (!string.IsNullOrEmpty(oldValue) && value.StartsWith(oldValue, StringComparison.OrdinalIgnoreCase))
                {
                    return newValue + value.Substring(oldValue.Length);
                }
            }
            return value;
        }
    }
}
