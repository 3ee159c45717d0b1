using System;
using System.Reflection;

using System.ServiceProcess;

using CECommon;

namespace CEImport
{
    /// <summary>
    /// Resolves the program's assemblies when run outside the Import folder.  Removes the need for global cache registration.
    /// </summary>
    public static class AssemblyResolver
    {
        /// <summary>
        /// Hands back the already-loaded assembly for the two known names, so they resolve without
        /// being in the global cache.
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only the simple name is compared, so version and culture in the request are ignored.
            var name = new AssemblyName(args.Name).Name;

            switch (name)
            {
                case "CECommon":
                    return typeof(Global).Assembly;
                case "CEScriptObjects":
                    return typeof(CEScriptObjects.ActivityPluginBase).Assembly;
                default:
                    // Any other name is logged to the console, and returning null lets resolution
                    // fail as usual.
                    Console.WriteLine("Missing assembly: " + name);
                    return null;
            }
        }
    }
}
