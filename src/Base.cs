/*
 * Matches and invokes the public and protected constructors of a type's base class.
 * FindBaseConstructorMatch looks the type up in a member cache under the ":.basector:" tag and
 * writes the match result into the argument block. CallBaseConstructor builds a fresh constructor
 * set and runs it through Methods.ExecuteMethod, then destroys the handle at methods_ptr.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Telsalin.CoreBridge.Exceptions;

namespace Telsalin.CoreBridge;

internal class Base
{
  /// <summary>
  /// Keeps only public constructors and protected ones (IsFamily), so a base class whose
  /// constructors are all private or internal yields an empty array. t must have a base type.
  /// </summary>
  static ConstructorInfo[] GetBaseConstructors(Type t) =>
    t.BaseType.GetConstructors(
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Where(a => a.IsFamily || a.IsPublic)
    .ToArray();

  static internal Error CallBaseConstructor(Workspace workspace,
    MethodStructs.ExecuteMethodArgs args)
  {
    Error error;
    try
    {
      args.methods = MemberCache.MemberCacheForConstructors(
        GetBaseConstructors(args.type));
      error = Methods.ExecuteMethod(workspace, args);
      GCHANDLE.Destroy(args.methods_ptr);
    }
    catch (Exception ex)
    {
      // A thrown exception becomes an Error through Utils.ReturnException instead of propagating
      // to the caller.
      error = Utils.ReturnException(workspace, ex);
    }
    return error;
  }

  static internal Error FindBaseConstructorMatch(Workspace workspace,
  MethodStructs.NET_FROM_APL from_apl)
  {
    Error error = Error.EDOMAIN;
    var args = new MethodStructs.ExecuteMethodArgs(from_apl.param_ptr);
    var t = args.type;
    var cache =
      MemberCache.Find(t, ":.basector:",
        (t, _, n) => GetBaseConstructors(t));
    error = Methods.GetMatchAndArgs(workspace,
      args, cache, out var iargs, out var byrefs, out var method);
    // The error code is written into args.error on every path, but iargs and method are filled in
    // only when the match succeeds.
    args.error = (int)error;
    if (error == Error.ENONE)
    {
      args.iargs = iargs;
      args.method = method;
    }
    return error;
  }
}
