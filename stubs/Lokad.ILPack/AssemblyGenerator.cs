/*
 * A stand-in for Lokad.ILPack, which no package registry reachable here serves. The bridge's
 * export job (Export/Tools.cs) loads Lokad.ILPack.dll from its own folder and calls
 * AssemblyGenerator.GenerateAssembly(Assembly, string) by reflection to save the assembly it
 * emitted. This stand-in does not write a loadable assembly: it writes to the given path a plain
 * text description of the assembly it is handed, its name, then each type with its base type, its
 * fields and its methods with their parameter and result types.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Lokad.ILPack
{
    public class AssemblyGenerator
    {
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        public void GenerateAssembly(Assembly assembly, string path)
        {
            var text = new StringBuilder();
            text.AppendLine("assembly " + assembly.GetName().Name);
            foreach (var type in assembly.GetTypes())
            {
                text.AppendLine("type " + type.FullName + " : " + type.BaseType);
                foreach (var field in type.GetFields(Declared))
                    text.AppendLine("  field " + field.FieldType + " " + field.Name);
                foreach (var method in type.GetMethods(Declared))
                {
                    var parameters = method.GetParameters().Select(p => p.ParameterType + " " + p.Name);
                    text.AppendLine("  method " + method.ReturnType + " " + method.Name + "(" + string.Join(", ", parameters) + ")");
                }
            }
            File.WriteAllText(path, text.ToString());
        }
    }
}
