/*
 * Builds the list of assemblies that name lookups search and returns it as a GC handle. The list
 * holds the active workspace assembly if one is given, then this bridge assembly, then each named
 * assembly in the given order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Telsalin.CoreBridge
{
    internal static class Assemblies
    {
        public static nint LoadAssemblies(Workspace workspace, nint domain, nint active_workspace, string all_names)
        {
            List<Assembly> Assemblies = new List<Assembly>();
            // Names are split only on commas and are not trimmed, so any spaces stay part of each
            // name.
            string[] names = all_names.Split(',');

            // Add namespace representing the active workspace
            if (active_workspace != 0)
                Assemblies.Add((Assembly)GCHANDLE.Object(active_workspace));

            // Add bridge assemblies as well.
            Assemblies.Add(Assembly.GetExecutingAssembly());

            foreach (var thename in names)
            {
                try
                {
                    Assembly assembly;
                    // A name ending in .dll is loaded as a file path, and any other name is loaded
                    // as an assembly name.
                    if (thename.EndsWith(".dll"))
                        assembly = CoreBridge.LoadFrom(thename);
                    else
                        assembly = CoreBridge.Load(thename);

                    Assemblies.Add(assembly);
                    // Extension methods are registered only for the named assemblies, not for the
                    // workspace or bridge assemblies.
                    MemberCache.AddExtensionMethods(assembly);
                }
                catch (Exception) { }
            }

            return GCHANDLE.Create(Assemblies);
        }
    }
}
