using CECommon;

namespace CEActRouting.Settings
{
    /// <summary>
    /// The routes of a routing step, tested in order: a route holds when its Text (with field
    /// placeholders filled) matches the regular expression Pattern, or always without a Pattern.
    /// </summary>
    public class RoutingSettings : SettingsProfile
    {
        public static event Func<Guid, SettingsProfile> GetWorkflowSettings;

        public List<Route> Routes { get; set; } = new List<Route>();
    }

    public class Route
    {
        public string Name { get; set; }
        public Guid TargetId { get; set; }
        public string Text { get; set; }
        public string Pattern { get; set; }
    }

    public class LinkedProject
    {
        public Guid ProjectId { get; set; }
        public string ProjectPath { get; set; }
    }

    /// <summary>
    /// The projects linked to the loaded one, which a batch can be routed to.
    /// </summary>
    public static class ProjectsCollection
    {
        public static List<LinkedProject> Projects { get; } = new List<LinkedProject>();

        /// <summary>
        /// Makes relativePath absolute against the folder of the project projectId: a linked
        /// project, else the loaded one.
        /// </summary>
        public static string ParseRelativePath(string relativePath, Guid projectId)
        {
            var project = Projects.FirstOrDefault(p => p.ProjectId == projectId);
            var folder = project != null ? Path.GetDirectoryName(project.ProjectPath) : Global.LoadedProjectFolder;
            return Path.Combine(folder, relativePath);
        }
    }
}
