/*
 * Holds the attribute storing a field's serialized initial value, plus helpers for naming
 * internals and writing a built assembly to a file.
 */
using System;
using System.Reflection.Emit;

namespace Telsalin.CoreBridge.Export
{
public class InitialFieldValueAttribute : Attribute
{
  /// <summary>
  /// XML bytes from XmlSerializer and the runtime type they were serialized from, as set by
  /// AddInitialFieldValue.
  /// </summary>
  public byte [] _bytes;
  public Type _type;
  public InitialFieldValueAttribute(byte[] bytes, Type type)
  {
    _bytes = bytes;
    _type  = type;
  }
}


internal class Tools
{

  internal static string InternalName(string s)
  {
    return  "_Internal_" + s;
  }

  /// <summary>
  /// Loads Lokad.ILPack from CoreBridge.Location and, by reflection, calls
  /// AssemblyGenerator.GenerateAssembly(Assembly, string) to write builder to filename.
  /// </summary>
  internal static void GenerateAssembly(AssemblyBuilder builder, string filename)
  {
    var lp_assembly = CoreBridge.LoadFrom(
                            System.IO.Path.Join(CoreBridge.Location,
                                                "Lokad.ILPack.dll"));

    var lp_generator = lp_assembly.GetType("Lokad.ILPack.AssemblyGenerator");
    var generator = Activator.CreateInstance(lp_generator);
    var generate = lp_generator.GetMethod("GenerateAssembly",
                     new Type[] {
                                 typeof(System.Reflection.Assembly),
                                 typeof(string)
                                });

    var args = new object[] {builder, filename};
    generate.Invoke(generator, args);
  }
}
}
