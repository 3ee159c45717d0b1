using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CECommon;
using CECommon.Structures;

namespace CEScripting
{
    /// <summary>
    /// The script solution of the loaded project: one document "&lt;class&gt;.cs" per script class in
    /// a folder below "Scripts" of the project folder. It is built into the project's script
    /// assembly in "Assemblies", whose name holds the project id.
    /// </summary>
    public static class Scripting
    {
        static string Root => Path.Combine(Global.LoadedProjectFolder, "Scripts");

        static string FindDocument(string folder, string className, bool recurse)
        {
            if (string.IsNullOrWhiteSpace(className) || !Directory.Exists(folder))
                return null;
            // Class names compare without case, as the service matches the script types.
            var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = recurse };
            return Directory.EnumerateFiles(folder, className + ".cs", options).FirstOrDefault();
        }

        public static bool ClassNameExists(string className)
        {
            return FindDocument(Root, className, true) != null;
        }

        /// <summary>
        /// The text of the class's document in folder, or null when there is none.
        /// </summary>
        public static string DocumentLoadAndGetText(string className, string folder)
        {
            var path = FindDocument(Path.Combine(Root, folder), className, false);
            return path == null ? null : File.ReadAllText(path);
        }

        /// <summary>
        /// Adds the document and returns its class name. An existing class is left as it is, unless
        /// autoRename gives the new one the first free name (class name + number), renamed in its
        /// text as well.
        /// </summary>
        public static string AddDocument(string folder, string className, string text, bool autoRename = false)
        {
            if (text == null)
                return className;
            var name = className;
            if (ClassNameExists(name))
            {
                if (!autoRename)
                    return name;
                for (int i = 1; ClassNameExists(name = className + i); i++)
                {
                }
                text = Regex.Replace(text, @"\b" + Regex.Escape(className) + @"\b", name);
            }
            OverwriteDocument(folder, name, text);
            return name;
        }

        public static void OverwriteDocument(string folder, string className, string text)
        {
            if (text == null)
                return;
            var dir = Path.Combine(Root, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(FindDocument(dir, className, false) ?? Path.Combine(dir, className + ".cs"), text);
        }

        /// <summary>
        /// The compiled script assembly of the loaded project: the one already loaded, otherwise
        /// loaded from the project's "Assemblies" folder.
        /// </summary>
        public static Task<Assembly> GetCompilationAssembly(CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return Task.FromCanceled<Assembly>(ct);
            var assembly = FindLoaded();
            if (assembly == null)
            {
                new ScriptAssemblyLoader().LoadScriptAssemblies(Path.Combine(Global.LoadedProjectFolder, "Assemblies"), Global.LoadedConfigId);
                assembly = FindLoaded();
            }
            return assembly != null ? Task.FromResult(assembly) : Task.FromException<Assembly>(new Exception("Scripting assembly was not loaded"));
        }

        static Assembly FindLoaded()
        {
            var id = Global.LoadedConfigId.ToString();
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(id));
        }
    }
}
