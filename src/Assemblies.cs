/*
 * Builds the list of assemblies a workspace can search. The list holds the active workspace's
 * assembly when a handle is given, then this assembly, then each comma-separated name, loaded by
 * path when it ends in .dll and by name otherwise. Each newly loaded assembly also registers its
 * extension methods. Names that fail to load are skipped, and the list is returned as a GC handle.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace Telsalin.CoreBridge
{
    static class Assemblies
    {
        public static IntPtr LoadAssemblies(Workspace workspace, IntPtr domain,
            IntPtr active_workspace, string all_names)
        {
            // Names are not trimmed, so "a.dll, b.dll" passes " b.dll" with its leading space. An
            // empty all_names gives one empty name.
            string[] names = all_names.Split(',');
            List<Assembly> assemblies = new List<Assembly>();
            if (active_workspace != IntPtr.Zero)
                assemblies.Add((Assembly)GCHANDLE.Object(active_workspace));
            assemblies.Add(Assembly.GetExecutingAssembly());

            foreach(string asm in names)
            {
                Assembly loadedAssembly = null;

                try
                {
                    if (asm.EndsWith(".dll"))
                    {
                        loadedAssembly = CoreBridge.LoadFrom(asm);
                    }
                    else
                    {
                        loadedAssembly = CoreBridge.Load(asm);
                    }
                }
                catch(Exception e)
                {
                    // Only FileLoadException gets this fallback. Any other failure leaves
                    // loadedAssembly null, and the name is skipped.
                    if (e is FileLoadException)
                    {
                        /* A workspace will attempt to load all referenced assemblies upon startup.
                         * If a referenced assembly has been loaded out-of-band and been given a different name,
                         * the runtime will be unable to load it again, and resolution will fail
                         */
                        try
                        {
                            Assembly[] all_assemblies = AppDomain.CurrentDomain.GetAssemblies();
                            /*
                             * We cannot use the GetName() method of found assemblies, as the runtime throws
                             * a FileLoadException when we call it on the offending assemblies
                             * that was the reason we got here in the first place
                             */
                            string filename = Path.GetFileName(asm); 
                            // Matching is by file name only, so "lib\Foo.dll" matches the first
                            // loaded assembly whose Location ends in Foo.dll, whatever its folder.
                            for (int i=0; i < all_assemblies.Length; i++)
                            {
                                if (Path.GetFileName(all_assemblies[i].Location) == filename)
                                {
                                    loadedAssembly = all_assemblies[i];
                                    break;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
                // The list is not de-duplicated, so a name given twice is added and has its
                // extension methods registered twice.
                if (loadedAssembly != null)                
                {
                    assemblies.Add(loadedAssembly);
                    MemberCache.AddExtensionMethods(loadedAssembly);
                }   
            }
            return GCHANDLE.Create(assemblies);
        }
    }
}
