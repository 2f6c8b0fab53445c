/*
 * Gives the file path an assembly was loaded from, as reported by Assembly.Location.
 */
using System.Reflection;
namespace Telsalin.CoreBridge
{
    static class AssemblyExtensions
    {
        public static string LocalCodeBase(this Assembly assembly)
        {
            return assembly.Location;
        }
    }
}
