/*
 * Tests the generic-type and generic-method entries. These cover reading parameter names and
 * arguments, constructing closed types, closing generic methods, inferring type arguments inside
 * ExecuteMethod, finding same-named types of other arities, and the error codes each entry
 * returns. Types builds the handle block that these entries take. Method and Execute wrap member
 * lookup and ExecuteMethod. After a successful ExecuteMethod, the args slot of the returned block
 * holds the call's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using Assert = Xunit.Assert;

namespace Telsalin.Net.Bridge.Tests
{
    public static class GenMethods
    {
        public static T[] Pair<T>(T a, T b) => new[] { a, b };
        public static string Name<T>(T a) => typeof(T).Name;
        public static T Zero<T>() where T : struct => default;
    }

    public static class GenExtensions
    {
        public static string Tagged<T>(this GenBox o, T x) => typeof(T).Name;
    }

    public class GenBox { }
    public class GenBox<T> { }
    public class GenBox<T, U> { }

    public class GenericTests
    {
        /// <summary>
        /// Return codes that the tests compare against: ELENGTH when no type arguments can be
        /// inferred, EEXCEPTION when a generic operation throws.
        /// </summary>
        const int ELENGTH = 5, EEXCEPTION = 0x5A;
        const string E = "ExecuteMethodArgs";

        /// <summary>A 0-terminated block of handles to the given types, as the interpreter passes them.</summary>
        static nint Types(Interp I, params Type[] types)
        {
            // One slot more than there are types; the loop never writes the last slot, which
            // serves as the terminator.
            var m = I.Out(types.Length + 1);
            for (int i = 0; i < types.Length; i++) Marshal.WriteIntPtr(m, i * IntPtr.Size, I.Handle(types[i]));
            return m;
        }

        /// <summary>The member cache that IsMember hands back for a static method of GenMethods.</summary>
        static nint Method(Interp I, string name)
        {
            nint list = I.Member(0, I.Handle(typeof(GenMethods)), name, out int cls);
            // The class code returned by the lookup must be 3, the same value the extension-method
            // lookup below reports.
            Assert.Equal(3, cls);
            return list;
        }

        /// <summary>Runs ExecuteMethod on methods with the given arguments; types, when given, are explicit.</summary>
        static (int rc, nint args) Execute(Interp I, nint methods, nint args, nint types = 0, object id = null)
        {
            // A null id gives the handle of null, for static calls. A types value of 0 leaves the
            // type arguments to inference.
            var a = I.ExecuteArgs(methods, I.Handle(id), args, types);
            return (I.CallInt(Slot.ExecuteMethod, a), a);
        }

        [Fact]
        public void GenericParametersAndArgumentOfDictionary()
        {
            using var I = new Interp();
            var dict = I.Type("System.Collections.Generic.Dictionary`2", "System.Collections");
            var lp = I.Local();
            Assert.Equal(0, I.CallInt(Slot.GetGenericParameters, dict, lp));
            Assert.Equal(new object[] { "TKey", "TValue" }, I.ReadAt(lp));

            var closed = I.Handle(typeof(Dictionary<string, int>));
            Assert.Equal(0, I.CallInt(Slot.GetGenericParameters, closed, lp));
            // A closed type still reports its definition's parameter names, and index 1 picks its
            // second argument, int.
            Assert.Equal(new object[] { "TKey", "TValue" }, I.ReadAt(lp));
            Assert.Equal(typeof(int), Interp.Obj(I.Call(Slot.GetGenericArgument, closed, 1)));
        }

        [Fact]
        public void ConstructTypeMakesDictionaryOfStringAndInt()
        {
            using var I = new Interp();
            var dict = I.Type("System.Collections.Generic.Dictionary`2", "System.Collections");
            // The type order in the block gives the argument order: string, then int.
            var h = I.Call(Slot.ConstructType, dict, Types(I, typeof(string), typeof(int)));
            Assert.Equal(typeof(Dictionary<string, int>), Interp.Obj(h));
        }

        [Fact]
        public void MakeGenericFunctionGivesAMethodThatExecuteMethodCalls()
        {
            using var I = new Interp();
            var rslt = I.Out();
            // On success, rslt receives the closed Pair<int>.
            Assert.Equal(0, I.CallInt(Slot.MakeGenericFunction, Method(I, "Pair"), Types(I, typeof(int)), rslt));
            var (rc, a) = Execute(I, Marshal.ReadIntPtr(rslt), I.Nest(I.Num(3), I.Num(4)));
            Assert.Equal(0, rc);
            // The result of Pair(3, 4) replaces the arguments in the args slot.
            Assert.Equal(new[] { 3, 4 }, I.ReadAt(Interp.Get(a, E, "args")));
            // An entry of extension methods alone closes them.
            I.Assemblies("Telsalin.Net.Bridge.Tests");
            var box = new GenBox();
            Assert.Equal(0, I.CallInt(Slot.MakeGenericFunction, I.Member(I.Handle(box), 0, "Tagged"), Types(I, typeof(int)), rslt));
            (rc, a) = Execute(I, Marshal.ReadIntPtr(rslt), I.Nest(I.Num(3)), id: box);
            Assert.Equal(0, rc);
            Assert.Equal("Int32", I.ReadAt(Interp.Get(a, E, "args")));
        }

        [Fact]
        public void GetOverloadTypesFindsTheOtherAritiesOfAType()
        {
            using var I = new Interp();
            var buf = I.Out(4);
            // Returns the count found: 2 for GenBox<>, namely GenBox and GenBox<,>, excluding the
            // type itself.
            Assert.Equal(2, I.CallInt(Slot.GetOverloadTypes, I.Handle(typeof(GenBox<>)), buf, 4));
            var found = new[] { 0, 1 }.Select(i => Interp.Obj(Marshal.ReadIntPtr(buf, i * IntPtr.Size))).ToHashSet();
            Assert.Equal(new HashSet<object> { typeof(GenBox), typeof(GenBox<,>) }, found);
        }

        [Fact]
        public void GenericEntriesReportTheirErrors()
        {
            using var I = new Interp();
            var dict = I.Type("System.Collections.Generic.Dictionary`2", "System.Collections");
            // Too few type arguments: MakeGenericType throws, ConstructType answers a zero handle.
            Assert.Equal(0, I.Call(Slot.ConstructType, dict, Types(I, typeof(string))));
            // A non-generic type has no parameters.
            Assert.Equal(EEXCEPTION, I.CallInt(Slot.GetGenericParameters, I.Type("System.Math"), I.Local()));
            // A violated constraint: EEXCEPTION and a zero handle; a wrong count: no error, no method.
            var rslt = I.Out();
            Assert.Equal(EEXCEPTION, I.CallInt(Slot.MakeGenericFunction, Method(I, "Zero"), Types(I, typeof(string)), rslt));
            Assert.Equal(0, Marshal.ReadIntPtr(rslt));
            // Two types for a method with one type parameter return 0 without producing a method.
            Assert.Equal(0, I.CallInt(Slot.MakeGenericFunction, Method(I, "Pair"), Types(I, typeof(int), typeof(int)), rslt));
            Assert.Equal(0, Marshal.ReadIntPtr(rslt));
            // GetOverloadTypes takes at most max_overloads, and a type without a FullName answers 0.
            var buf = I.Out(2);
            Assert.Equal(1, I.CallInt(Slot.GetOverloadTypes, I.Handle(typeof(GenBox<>)), buf, 1));
            // A generic parameter such as T has no FullName, so the answer is 0.
            Assert.Equal(0, I.CallInt(Slot.GetOverloadTypes, I.Handle(typeof(GenBox<>).GetGenericArguments()[0]), buf, 2));
        }

        [Fact]
        public void GenericMethodTypesAreInferredFromObjectsOrGivenExplicitly()
        {
            using var I = new Interp();
            var name = Method(I, "Name");
            // An object argument gives its runtime type.
            var (rc, a) = Execute(I, name, I.Nest(I.Object(new StringBuilder())));
            Assert.Equal(0, rc);
            Assert.Equal("StringBuilder", I.ReadAt(Interp.Get(a, E, "args")));
            // Explicit types close the method and must equal its parameter types.
            (rc, a) = Execute(I, name, I.Nest(I.Num(3)), Types(I, typeof(int)));
            Assert.Equal(0, rc);
            Assert.Equal("Int32", I.ReadAt(Interp.Get(a, E, "args")));
            // A number has no runtime type: nothing is inferred, ELENGTH with generics_error set.
            (rc, a) = Execute(I, name, I.Nest(I.Num(3)));
            Assert.Equal(ELENGTH, rc);
            Assert.Equal(1, (int)Interp.Get(a, E, "generics_error"));
            // An extension method infers from the argument after its hidden target.
            I.Assemblies("Telsalin.Net.Bridge.Tests");
            var box = new GenBox();
            nint list = I.Member(I.Handle(box), 0, "Tagged", out int cls);
            Assert.Equal(3, cls);
            (rc, a) = Execute(I, list, I.Nest(I.Object(new StringBuilder())), id: box);
            Assert.Equal(0, rc);
            Assert.Equal("StringBuilder", I.ReadAt(Interp.Get(a, E, "args")));
        }

        [Fact]
        public void VersionTextAndDebugOutput()
        {
            using var I = new Interp();
            var lp = I.Local();
            I.Call(Slot.doGetVersion, lp);
            Assert.Equal("19.0.0", I.ReadAt(lp));
            // OutputDebugText returns 0.
            Assert.Equal(0, I.CallInt(Slot.OutputDebugText, I.W("text")));
        }
    }
}
