using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

#pragma warning disable SYSLIB0011

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Builds and finds the dynamic assemblies that hold generated delegate types.
    /// </summary>
    internal class TelsalinDelegateAssembly
    {
        static readonly string name_root = "Telsalin APL Delegate Assembly_";

        // we need all delegate assemblies to be the same for _all_ runtimes.
        // so we make a base name, and check if this assembly already exists.
        // (This quashes the alteratives of having delegates from multiple
        // assemblies with the same namespace/name, but different type hierarchies)
        internal static Assembly GetExistingAssembly(string name)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == name_root+name)
                {
                    return a;
                }
            }
            return null;
        }

        [SuppressMessage("Portability", "CA1416:Validate platform compatibility", Justification = "Checking for the solution")]
        internal static AssemblyBuilder GetAssemblyBuilder(string name)
        {
            AssemblyName an = new AssemblyName();

            an.Name = name_root+name;

            // RunAndCollect lets the assembly be unloaded once nothing refers to it.
            return AssemblyBuilder.DefineDynamicAssembly(an, AssemblyBuilderAccess.RunAndCollect);
        }

    }
}
#pragma warning restore SYSLIB0011
