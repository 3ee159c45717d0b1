namespace CECommon.Structures
{
    /// <summary>
    /// The batch structure after each finished step of a process, as kept in "&lt;processId&gt;.obl".
    /// </summary>
    public class StructureLog
    {
        public List<StructureLogItem> Items { get; set; } = new List<StructureLogItem>();
    }

    public class StructureLogItem
    {
        public string ActivityName { get; set; }
        public ActivityTypes ActivityType { get; set; }
        public string ProfileName { get; set; }
        public List<WorkflowDocument> Documents { get; set; }
        public DocumentExtractionResults ExtractionResults { get; set; }
    }
}
