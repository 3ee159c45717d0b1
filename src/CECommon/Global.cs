namespace CECommon
{
    /// <summary>Process-wide state of the running program and its loaded configuration.</summary>
    public static class Global
    {
        public static ExecutingAssembly ExecutingAssembly { get; set; }
        public static string LoadedPlugin { get; set; } = "CEImport";

        /// <summary>Id of the loaded configuration (project).</summary>
        public static Guid LoadedConfigId { get; set; }
        public static string LoadedProjectFolder { get; set; }

        /// <summary>Database ids of the active project and of this service.</summary>
        public static int ActiveProjectId { get; set; }
        public static int ActiveServiceId { get; set; }

        public static Uri PortalBaseUrl { get; set; }
        public static Uri ApiBaseUrl { get; set; }

        public static string AbbyyTempFolder { get; set; }
        public static string StructureLogFolder { get; set; }

        /// <summary>Key under HKLM where the service keeps its counters.</summary>
        public static string RegistryRootKey { get; set; } = @"SOFTWARE\Octobox";

        /// <summary>Characters removed from values before they are compared or listed.</summary>
        public static char[] AnonIgnoreChars { get; set; } = { ' ', '.', ',', '-', '_', '/', '\\', ':', ';' };

        /// <summary>Old id to new id of profiles added while pasting or importing a project.</summary>
        public static Dictionary<Guid, Guid> UpdatedStoredIds { get; } = new Dictionary<Guid, Guid>();
    }
}
