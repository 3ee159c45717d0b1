using CECommon;

namespace CEActArchive.Settings
{
    /// <summary>
    /// Where a batch is archived; ArchivePath may hold field placeholders.
    /// </summary>
    public abstract class ArchiveSettings : SettingsProfile
    {
        public string ArchivePath { get; set; }
    }

    /// <summary>The archive of imported batches (the Archive step).</summary>
    public class ArchiveSettingsImported : ArchiveSettings
    {
    }

    /// <summary>The archive of messages whose processing failed.</summary>
    public class ArchiveSettingsError : ArchiveSettings
    {
    }
}
