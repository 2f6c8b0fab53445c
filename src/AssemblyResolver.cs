/*
 * Resolves assemblies the runtime cannot find by probing for a same-named .dll beside the assembly
 * that made the request, then beside the assembly holding this handler. Attach adds the handler to
 * the current AppDomain's AssemblyResolve event and Detach removes it. When neither directory has
 * the file, the handler returns null, so the runtime's own load failure stands.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Telsalin.CoreBridge
{
    internal static class AssemblyResolver
    {
        private static Assembly LoadFromDirectoryOf(Assembly requester, string name)
        {
            Assembly a = null;

            // The directory property itself is a member of netcore[3], so we need to do it with file stuff
            try {
                // Builds <directory>/<name>.dll, so a requester at C:\app\X.dll asking for Foo
                // probes C:\app\Foo.dll. Any exception during the probe or the load is swallowed,
                // and the method then returns null.
                var d = System.IO.Path.GetDirectoryName(requester.Location);
                var f = System.IO.Path.Join(d, name) + ".dll";

                if (System.IO.File.Exists(f)) {
                    a = Assembly.LoadFrom(f);
                }
            }
            catch (System.Exception ) { }
            

            return a;
        }

        private static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            Assembly a;
            // Keeps only the simple name before the first comma, so "Foo, Culture=neutral" probes
            // Foo.dll; version, culture and key in the full name are ignored.
            var aname = args.Name.Split(',')[0];

            // The runtime may pass no requesting assembly, and then only the executing assembly's
            // directory is probed; the executing assembly's directory is also the fallback on a
            // miss.
            if (null == args.RequestingAssembly ||
                null == (a = LoadFromDirectoryOf(args.RequestingAssembly, aname))) {
                if (null == (a = LoadFromDirectoryOf(Assembly.GetExecutingAssembly(), aname))) {
                    a = null;
                }
            }

            return a;
        }

        internal static void Attach()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;
        }

        internal static void Detach()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolveHandler;
        }

    }
}
