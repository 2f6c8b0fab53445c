using System.Reflection;

namespace Telsalin.CoreBridge
{
    internal static class AssemblyExtensions
    {
        /// <summary>
        /// Resolve location of assembly.
        /// </summary>
        public static string LocalCodeBase(this Assembly assembly)
        {
            // Empty for assemblies loaded from memory rather than a file.
            return assembly.Location;
        }
    }
}
