/*
 * Defines a field attribute that carries serialized bytes together with the Type to rebuild them
 * as, a name-prefix helper, and a routine that saves a built dynamic assembly to a file. Saving
 * loads Lokad.ILPack from the bridge's own folder and calls it through reflection.
 */
using System;
using System.IO;
using System.Reflection.Emit;

namespace Telsalin.CoreBridge.Export
{
  [AttributeUsage(AttributeTargets.Field, Inherited = false)]
  public class InitialFieldValueAttribute : Attribute
  {
    /// <summary>
    /// Filled from a CustomAttributeBuilder when the field is emitted, so these bytes and this Type
    /// travel inside the saved assembly's metadata.
    /// </summary>
    public byte[] _bytes;
    public Type _type;

    public InitialFieldValueAttribute(byte[] bytes, Type type)
    {
      _bytes = bytes;
      _type = type;
    }
  }

  class Tools
  {

     static internal string InternalName(string s)
     {
       return "_Internal_" + s;
     }

     static internal void GenerateAssembly(AssemblyBuilder builder, string filename)
     {
       // System.Reflection.Emit.Save() wont work in .NET Core
       // https://github.com/dotnet/corefx/issues/12782
       // we use Lokad.ILPack to save instead
       var lokad_assy = CoreBridge.LoadFrom(Path.Join(CoreBridge.Location, "Lokad.ILPack.dll"));
       var ilpack = lokad_assy.GetType("Lokad.ILPack.AssemblyGenerator");
       var agen = Activator.CreateInstance(ilpack);
       // Picks the GenerateAssembly(Assembly, string) overload by its exact parameter types and
       // invokes it on a fresh AssemblyGenerator.
       ilpack.GetMethod("GenerateAssembly", new Type[2] { typeof(System.Reflection.Assembly), typeof(string) }).Invoke(agen, new object[2] { builder, filename });
     }

  }
}
