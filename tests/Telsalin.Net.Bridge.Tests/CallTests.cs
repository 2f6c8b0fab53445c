/*
 * xUnit tests that drive the bridge through the Interp helper and its Slot entry points. They
 * cover assembly loading, name and member lookup, constructors, overload choice, properties,
 * indexers, fields, value round trips, casts, ToString, out arguments and error codes. The helpers
 * Member, Exec and Props build the argument blocks and read results back from the slots the bridge
 * fills. Each test owns an Interp in a using statement, so nothing carries over between tests. The
 * fixture classes return the name of the overload that ran, so an assertion can see which one the
 * bridge picked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Telsalin.CoreBridge;
using Xunit;
using Assert = Xunit.Assert;

namespace Telsalin.Net.Bridge.Tests
{
    /// <summary>
    /// Most overload pairs here return their parameter type's name, which is how the tests observe
    /// which overload the bridge chose.
    /// </summary>
    public class CallTarget
    {
        public int Count;
        public string Name { get; set; }
        public string Kind => "sample";
        /// <summary>
        /// Raised only by Clear; the tests use it to check event lookup through NameIsEvent.
        /// </summary>
        public event EventHandler Changed;
        public CallTarget() { }
        public CallTarget(int count, string name) { Count = count; Name = name; }
        public static string Pick(int[] v) => "int[]";
        public static string Pick(double[] v) => "double[]";
        public static string Pick(string s) => "string";
        public static string Which(object o) => "object";
        public static string Which(Version v) => "Version";
        public static string Nullable(int i) => "int";
        public static string Nullable(string s) => "string";
        public static string Run(object o) => "object";
        public static string Run(Func<int, int> f) => "delegate";
        public static string Size(sbyte b) => "sbyte";
        public static string Size(int i) => "int";
        public static string Real(decimal m) => "decimal";
        public static string Real(double d) => "double";
        /// <summary>
        /// Throws so the bridge's handling of a .NET exception can be checked; the error-code test
        /// expects 0x5A.
        /// </summary>
        public static string Fail() => throw new InvalidOperationException("no");
        /// <summary>
        /// Returns the new Count, so starting from 1 and adding 4 gives 5.
        /// </summary>
        public int Add(int n) => Count += n;
        public void Clear() { Count = 0; Changed?.Invoke(this, EventArgs.Empty); }
        /// <summary>
        /// The no-argument Reset, paired with the extension Reset(int) below, lets the
        /// member-lookup test see both syntaxes combined.
        /// </summary>
        public void Reset() { Count = 0; }
        public class Inner { }
    }

    /// <summary>
    /// These extensions become visible to the bridge only after the test assembly is loaded with
    /// I.Assemblies(Self).
    /// </summary>
    public static class CallTargetExtensions
    {
        /// <summary>
        /// Integer division, so 9 gives an out value of 4.
        /// </summary>
        public static bool Half(this CallTarget s, int n, out int half) { half = n / 2; return true; }
        public static void Reset(this CallTarget s, int n) { s.Count = n; }
    }

    public class CastMeters
    {
        public double Value;
        /// <summary>
        /// The Cast test relies on this operator to turn 2.5 into a CastMeters.
        /// </summary>
        public static implicit operator CastMeters(double d) => new CastMeters { Value = d };
    }

    public class ThrowingToString
    {
        public override string ToString() => throw new InvalidOperationException("broken");
    }

    public class CallTests
    {
        /// <summary>
        /// Struct names that Interp.Get, Set and Alloc use to locate fields in the argument blocks.
        /// </summary>
        const string E = "ExecuteMethodArgs", P = "AccessPropertyArgs";
        /// <summary>
        /// The path of this test assembly, passed to Assemblies so the bridge can resolve the
        /// fixture types.
        /// </summary>
        static readonly string Self = typeof(CallTests).Assembly.Location;

        /// <summary>The member list IsMember finds for name on obj (or on the type's statics).</summary>
        static nint Member(Interp I, nint obj, nint type, string name, int expectedClass = 0)
        {
            // cls is the member class IsMember reports; the tests expect 1 for a field, 2 for a
            // property, 3 for a method and 8 for a cached event. A missing name returns a list of
            // 0.
            nint list = I.Member(obj, type, name, out int cls);
            if (expectedClass != 0) Assert.Equal(expectedClass, cls);
            return list;
        }

        /// <summary>Calls ExecuteMethod on the overloads in methods; the result is read from the args slot.</summary>
        static int Exec(Interp I, nint methods, nint id, out object result, params nint[] args)
        {
            // All arguments are nested into one value; a call with no arguments passes 0 instead.
            var a = I.ExecuteArgs(methods, id, args.Length > 0 ? I.Nest(args) : 0);
            int rc = I.CallInt(Slot.ExecuteMethod, a);
            // The return code must equal the error field the bridge writes into the block, so the
            // two reports cannot disagree.
            Assert.Equal(rc, (int)Interp.Get(a, E, "error"));
            // The bridge writes the call's result back into the args slot, replacing the
            // arguments.
            result = I.ReadAt(Interp.Get(a, E, "args"));
            return rc;
        }

        static object Exec(Interp I, nint methods, nint id, params nint[] args)
        {
            // This overload is for calls that must succeed, and hands back only the result.
            Assert.Equal(0, Exec(I, methods, id, out var result, args));
            return result;
        }

        static nint Props(Interp I, nint obj, nint props, int assign, nint pargs)
        {
            var a = Interp.Alloc(P);
            Interp.Set(a, P, "id", obj);
            Interp.Set(a, P, "props", props);
            Interp.Set(a, P, "assign", assign);
            // Index arguments or a value to assign go into the pargs slot at the empty index. A
            // getter's result later comes back through the same slot.
            if (pargs != 0) Host.set_pp(I.Sdy, Interp.Get(a, P, "pargs"), new int[0], 0, pargs, 0);
            return a;
        }

        // ---- the jobs ----

        [Fact]
        public void LoadAssembliesListsTheBridgeAndEachNamedAssembly()
        {
            using var I = new Interp();
            var list = (List<Assembly>)Interp.Obj(I.Assemblies("System.Collections," + Self));
            // The bridge's own assembly comes first, followed by the named ones in order.
            // "System.Collections" resolves to the assembly that holds SortedSet<int>.
            Assert.Equal(new[] { typeof(CoreBridge.CoreBridge).Assembly, typeof(SortedSet<int>).Assembly, typeof(CallTests).Assembly }, list);
        }

        [Fact]
        public void NamesResolveToTypesNamespacesAndNestedTypes()
        {
            using var I = new Interp();
            nint asm = I.Assemblies(Self), h = I.Out();
            // IsType answers 1 and writes the found type's handle through h.
            Assert.Equal(1, I.CallInt(Slot.IsType, asm, I.W("Telsalin.Net.Bridge.Tests.CallTarget"), h));
            Assert.Same(typeof(CallTarget), Interp.Obj(Marshal.ReadIntPtr(h)));
            Assert.Equal(1, I.CallInt(Slot.IsNamespace, asm, I.W("Telsalin.Net.Bridge")));
            // An enclosing part of a namespace counts as a namespace, but a cut-off segment does
            // not.
            Assert.Equal(0, I.CallInt(Slot.IsNamespace, asm, I.W("Telsalin.Net.Brid")));
            // GetMyType resolves the short name "Inner" as a type nested in the type IsType found.
            Assert.Same(typeof(CallTarget.Inner), Interp.Obj(I.Call(Slot.GetMyType, Marshal.ReadIntPtr(h), asm, I.W("Inner"))));
            Assert.Same(typeof(Version), Interp.Obj(I.Call(Slot.GetTypeOf, asm, I.W("System.Version"))));
            Assert.Same(typeof(CallTarget), Interp.Obj(I.Call(Slot.GetTypeOf, asm, I.W("Telsalin.Net.Bridge.Tests.CallTarget"))));
        }

        [Fact]
        public void MemberLookupTellsFieldsPropertiesMethodsAndEventsApart()
        {
            using var I = new Interp();
            nint obj = I.Handle(new CallTarget());
            Member(I, obj, 0, "Count", 1);
            Member(I, obj, 0, "Name", 2);
            Member(I, obj, 0, "Add", 3);
            // IsMember does not search events: an event name is no member until NameIsEvent has
            // cached it under the same key, after which IsMember answers 8.
            Assert.Equal(0, Member(I, obj, 0, "Changed"));
            Assert.Equal(1, I.CallInt(Slot.NameIsEvent, obj, 0, I.W("Changed")));
            Assert.Equal(0, I.CallInt(Slot.NameIsEvent, obj, 0, I.W("Count")));
            Member(I, obj, 0, "Changed", 8);
            // An extension that takes arguments adds its syntax to an own method that takes none.
            I.Assemblies(Self);
            nint fsyn = I.Out();
            Assert.Equal(3, I.CallInt(Slot.IsMember, obj, 0, I.W("Reset"), fsyn, I.Out(), 0));
            Assert.Equal(4, Marshal.ReadInt32(fsyn));
            Assert.Equal(1, I.CallInt(Slot.IsInterfaceMethod, I.Handle(typeof(IDisposable)), I.W("Dispose")));
            // Answers 0 because ICollection.Count is a property, not a method.
            Assert.Equal(0, I.CallInt(Slot.IsInterfaceMethod, I.Handle(typeof(System.Collections.ICollection)), I.W("Count")));
            Assert.Equal(1 | 8, I.CallInt(Slot.GetTypeFlags, I.Handle(typeof(IDisposable))));
            Assert.Equal(2 | 8, I.CallInt(Slot.GetTypeFlags, I.Handle(typeof(string))));
            Assert.Equal(4, I.CallInt(Slot.GetTypeFlags, I.Handle(typeof(List<int>))));
        }

        [Fact]
        public void AConstructorMakesAnObjectFromItsArguments()
        {
            using var I = new Interp();
            // Exec gets an id of 0 because constructors run without an instance.
            var ctors = I.Call(Slot.GetConstructors, I.Handle(typeof(CallTarget)), 0);
            var s = Assert.IsType<CallTarget>(Exec(I, ctors, 0, I.Num(3), I.Str("ab")));
            Assert.Equal((3, "ab"), (s.Count, s.Name));
        }

        [Fact]
        public void MethodsAreCalledWithTheOverloadTheArgumentsChoose()
        {
            using var I = new Interp();
            var pick = Member(I, 0, I.Handle(typeof(CallTarget)), "Pick", 3);
            Assert.Equal("int[]", Exec(I, pick, 0, I.Ints(1, 2)));
            Assert.Equal("double[]", Exec(I, pick, 0, I.Dbls(1.5, 2)));
            Assert.Equal("string", Exec(I, pick, 0, I.Str("ab")));
            var bits = (string)Exec(I, Member(I, 0, I.Handle(typeof(Convert)), "ToString", 3), 0, I.Num(-2), I.Num(2));
            // The chosen overload may be for a narrower integer type, which gives fewer binary
            // digits. The check therefore compares only the last bits.Length characters of the
            // 32-bit form; a 16-bit overload gives 16 digits.
            Assert.Equal(Convert.ToString(-2, 2).Substring(32 - bits.Length), bits);
            var s = new CallTarget { Count = 1 };
            nint obj = I.Handle(s);
            Assert.Equal(5, Exec(I, Member(I, obj, 0, "Add", 3), obj, I.Num(4)));
            // A void method leaves null as its result.
            Assert.Null(Exec(I, Member(I, obj, 0, "Clear", 3), obj));
            Assert.Equal(0, s.Count);
        }

        [Fact]
        public void PropertiesAndIndexersAreReadWrittenAndMatched()
        {
            using var I = new Interp();
            var s = new CallTarget { Name = "a" };
            nint obj = I.Handle(s), name = Member(I, obj, 0, "Name", 2);
            var a = Props(I, obj, name, 0, 0);
            Assert.Equal(0, I.CallInt(Slot.GetProperty, a));
            // A getter's value is read back from the pargs slot.
            Assert.Equal("a", I.ReadAt(Interp.Get(a, P, "pargs")));
            Assert.Equal(0, I.CallInt(Slot.SetProperty, Props(I, obj, name, 1, I.Nest(I.Str("bc")))));
            Assert.Equal("bc", s.Name);

            var from = Interp.Alloc("NET_FROM_APL");
            a = Props(I, obj, name, 1, I.Nest(I.Str("de")));
            Interp.Set(from, "NET_FROM_APL", "param_ptr", a);
            // With assign set to 1, FindPropMatch resolves the setter. It stores the converted
            // arguments and the chosen accessor in the block.
            Assert.Equal(0, I.CallInt(Slot.FindPropMatch, from));
            Assert.Equal(new object[] { "de" }, Interp.Obj(Interp.Get(a, P, "args")));
            Assert.Equal("set_Name", ((MethodBaseCache)Interp.Obj(Interp.Get(a, P, "prop"))).fn.Name);

            nint list = I.Out(), fsyn = I.Out();
            Marshal.WriteIntPtr(list, I.Handle(new List<int> { 5, 6 }));
            // FindNetDefaultProp finds the indexer of List<int> and returns it as a property list
            // for Props.
            var item = I.Call(Slot.FindNetDefaultProp, list, 0, fsyn);
            Assert.Equal(4 | 32, Marshal.ReadInt32(fsyn));
            a = Props(I, Marshal.ReadIntPtr(list), item, 0, I.Nest(I.Num(1)));
            Assert.Equal(0, I.CallInt(Slot.GetProperty, a));
            // Index 1 selects the second element, 6.
            Assert.Equal(6, I.ReadAt(Interp.Get(a, P, "pargs")));
        }

        [Fact]
        public void FieldsAreReadAndWritten()
        {
            using var I = new Interp();
            var s = new CallTarget { Count = 2 };
            // lp is an empty local slot that receives the field's value.
            nint obj = I.Handle(s), count = Member(I, obj, 0, "Count", 1), lp = I.Local();
            Assert.Equal(0, I.CallInt(Slot.GetField, obj, count, lp));
            Assert.Equal(2, I.ReadAt(lp));
            Assert.Equal(0, I.CallInt(Slot.SetField, obj, count, I.Local(I.Num(7))));
            Assert.Equal(7, s.Count);
        }

        /// <summary>
        /// Each pair is a .NET value and what ReadAt returns after conversion. The 2 by 3 array
        /// reads back flat as 1 to 6, with its shape checked separately, and a string array reads
        /// back as object[].
        /// </summary>
        public static TheoryData<object, object> Values => new()
        {
            { 5, 5 },
            { new[] { 1, 2, 3 }, new[] { 1, 2, 3 } },
            { new[,] { { 1, 2, 3 }, { 4, 5, 6 } }, new[] { 1, 2, 3, 4, 5, 6 } },
            { new[] { "ab", "c" }, new object[] { "ab", "c" } },
            { 1.25m, 1.25m },
            { 'x', 'x' },
            { null, null },
            { new Version(1, 2), new Version(1, 2) },
        };

        /// <summary>Each value goes to an array as the interpreter reads it, and back to its own type.</summary>
        [Theory, MemberData(nameof(Values))]
        public void ValuesCrossToArraysAndBack(object value, object array)
        {
            using var I = new Interp();
            nint lp = I.Local();
            Assert.Equal(0, I.CallInt(Slot.delObjectToPock, lp, I.Handle(value), 1));
            Assert.Equal(array, I.ReadAt(lp));
            if (value is int[,]) Assert.Equal(new[] { 2, 3 }, Interp.Shape(I.At(lp)));
            // For null the target type is DateTime?, since null has no type; the value must still
            // come back as null.
            var back = I.Call(Slot.delPockToType, lp, I.Handle(value?.GetType() ?? typeof(DateTime?)), 0);
            Assert.Equal(value, Interp.Obj(back));
        }

        [Fact]
        public void CastRunsTheTargetsImplicitOperator()
        {
            using var I = new Interp();
            // The argument is converted in place, so the CastMeters result is read from the same
            // args slot.
            nint args = I.Local(I.Nest(I.Dbl(2.5)));
            Assert.Equal(0, I.Call(Slot.Cast, 0, I.Handle(typeof(CastMeters)), 0, args));
            Assert.Equal(2.5, Assert.IsType<CastMeters>(I.ReadAt(args)).Value);
        }

        [Fact]
        public void ToStringWritesTheTextOrTheMessageOfWhatItThrew()
        {
            using var I = new Interp();
            nint lp = I.Local();
            Assert.Equal(0, I.CallInt(Slot.doToString, I.Handle(new Version(1, 2)), 0, lp));
            Assert.Equal("1.2", I.ReadAt(lp));
            // A throwing ToString still returns 0, with the exception's message written as the
            // text.
            Assert.Equal(0, I.CallInt(Slot.doToString, I.Handle(new ThrowingToString()), 0, lp));
            Assert.Equal("broken", I.ReadAt(lp));
        }

        [Fact]
        public void AnOutArgumentIsWrittenBackToItsByRef()
        {
            using var I = new Interp();
            var r = new ByRef(0, typeof(int));
            // The ByRef stands in for TryParse's out parameter; the result 1 is true.
            Assert.Equal(1, Exec(I, Member(I, 0, I.Handle(typeof(int)), "TryParse", 3), 0, I.Str("42"), I.Object(r)));
            Assert.Equal(42, r.Value);
        }

        // ---- the rules these jobs rest on ----

        /// <summary>
        /// The overload weights: a type's own object beats object (EXACT over
        /// EXACT_BUT_GENERIC_OBJECT), null fits a nullable type only (CAST, as HANDLE_NULL), a
        /// function fits a delegate (FUN) above object (GENERIC), a narrower integer fits a wider
        /// type (INTS) above a narrower one (CAST), and a same-typed number is EXACT.
        /// </summary>
        [Theory]
        [InlineData("Which", "version", "Version")]
        [InlineData("Nullable", "null", "string")]
        [InlineData("Run", "function", "delegate")]
        [InlineData("Run", "number", "object")]
        [InlineData("Size", "number", "sbyte")]
        [InlineData("Size", "300", "int")]
        [InlineData("Real", "real", "double")]
        public void OverloadsAreRankedByTheirArgumentWeights(string method, string arg, string chosen)
        {
            using var I = new Interp("f");
            nint a = arg switch
            {
                "version" => I.Object(new Version(1, 0)),
                "null" => I.Null,
                "function" => I.Fn("f"),
                "300" => I.Num(300),
                "real" => I.Dbl(0.5),
                _ => I.Num(3),
            };
            // Size with 3 picks sbyte, but with 300 picks int because 300 exceeds the sbyte range.
            // Real with 0.5 picks double over decimal.
            Assert.Equal(chosen, Exec(I, Member(I, 0, I.Handle(typeof(CallTarget)), method, 3), 0, a));
        }

        /// <summary>No overload for the arguments' kind is EDOMAIN, none for their count ELENGTH,
        /// a .NET exception EEXCEPTION, and a missing name no member at all.</summary>
        [Fact]
        public void CallsThatCannotBeMadeAnswerTheirErrorCodes()
        {
            using var I = new Interp();
            nint type = I.Handle(typeof(CallTarget)), pick = Member(I, 0, type, "Pick", 3);
            // A nested number fits no Pick overload, which gives 11. Two strings fit none by
            // count, which gives 5.
            Assert.Equal(11, Exec(I, pick, 0, out _, I.Nest(I.Num(1), I.Num(2))));
            Assert.Equal(5, Exec(I, pick, 0, out _, I.Str("a"), I.Str("b")));
            Assert.Equal(0x5A, Exec(I, Member(I, 0, type, "Fail", 3), 0, out _));
            nint fsyn = I.Out(), list = I.Out();
            // Presetting fsyn to -1 shows that IsMember writes 0 for a missing name rather than
            // leaving the slot alone.
            Marshal.WriteInt32(fsyn, -1);
            Assert.Equal(0, I.CallInt(Slot.IsMember, 0, type, I.W("Missing"), fsyn, list, 0));
            Assert.Equal((0, (nint)0), (Marshal.ReadInt32(fsyn), Marshal.ReadIntPtr(list)));
        }

        /// <summary>A value that does not fit leaves the field EDOMAIN and unchanged; a property
        /// without a setter refuses assignment with ESYNTAX; an index that fits no indexer is
        /// EDOMAIN; FindPropMatch reports what it found.</summary>
        [Fact]
        public void FieldsAndPropertiesRefuseWhatDoesNotFit()
        {
            using var I = new Interp();
            var s = new CallTarget { Count = 2 };
            nint obj = I.Handle(s);
            Assert.Equal(11, I.CallInt(Slot.SetField, obj, Member(I, obj, 0, "Count", 1), I.Local(I.Str("x"))));
            Assert.Equal(2, s.Count);
            // Kind has only a getter, so assignment answers 2.
            Assert.Equal(2, I.CallInt(Slot.SetProperty, Props(I, obj, Member(I, obj, 0, "Kind", 2), 1, I.Nest(I.Str("x")))));
            nint list = I.Handle(new List<int> { 5 }), h = I.Out();
            Marshal.WriteIntPtr(h, list);
            var item = I.Call(Slot.FindNetDefaultProp, h, 0, I.Out());
            // A string index fits no List<int> indexer, which gives 11.
            Assert.Equal(11, I.CallInt(Slot.GetProperty, Props(I, list, item, 0, I.Nest(I.Str("x")))));
            var from = Interp.Alloc("NET_FROM_APL");
            Interp.Set(from, "NET_FROM_APL", "param_ptr", Props(I, obj, Member(I, obj, 0, "Name", 2), 1, I.Nest(I.Num(1))));
            // A number cannot be assigned to the string property Name, so FindPropMatch answers
            // 11.
            Assert.Equal(11, I.CallInt(Slot.FindPropMatch, from));
        }

        /// <summary>An out argument of an extension method goes back to its own ByRef, past the
        /// target that takes the method's first parameter.</summary>
        [Fact]
        public void AnExtensionMethodsOutArgumentIsWrittenBackToItsByRef()
        {
            using var I = new Interp();
            I.Assemblies(Self);
            var r = new ByRef(0, typeof(int));
            nint obj = I.Handle(new CallTarget());
            // obj fills the extension's this parameter, 9 goes to n, and the ByRef receives 9 / 2
            // = 4.
            Assert.Equal(1, Exec(I, Member(I, obj, 0, "Half", 3), obj, I.Num(9), I.Object(r)));
            Assert.Equal(4, r.Value);
        }

        /// <summary>An empty array inside another keeps its place, with its prototype inside it.</summary>
        [Fact]
        public void AnEmptyNestedArrayStaysInItsPlace()
        {
            using var I = new Interp();
            nint lp = I.Local();
            Assert.Equal(0, I.CallInt(Slot.delObjectToPock, lp, I.Handle(new object[] { new object[0], "ab" }), 1));
            Assert.Equal(new object[] { new object[0], "ab" }, I.ReadAt(lp));
        }

        /// <summary>A long that fits 32 bits comes back as an integer, a wider one as a decimal
        /// float, and both convert back; a vector converts to its first element, as to an int,
        /// without writing past its buffer; a failed conversion hands back no handle.</summary>
        [Fact]
        public void LongsCrossBothWaysAndAFailedConversionGivesNoHandle()
        {
            using var I = new Interp();
            foreach (long v in new[] { 7L, 1L << 40 })
            {
                nint lp = I.Local();
                I.CallInt(Slot.delObjectToPock, lp, I.Handle(v), 1);
                // 7 fits 32 bits and reads back as an int, while 1L << 40 = 1099511627776 reads
                // back as a decimal.
                Assert.Equal(v < int.MaxValue ? (object)7 : (object)(decimal)v, I.ReadAt(lp));
                Assert.Equal(v, Interp.Obj(I.Call(Slot.delPockToType, lp, I.Handle(typeof(long)), 0)));
            }
            // A 64-element vector of 7.0, converted to a scalar long, gives its first element, 7.
            var vector = I.Local(I.Dbls(Array.ConvertAll(new double[64], d => 7.0)));
            Assert.Equal(7L, Interp.Obj(I.Call(Slot.delPockToType, vector, I.Handle(typeof(long)), 0)));
            GC.Collect();
            // "ab" cannot become an int, so the call returns a handle of 0.
            Assert.Equal((nint)0, I.Call(Slot.delPockToType, I.Local(I.Str("ab")), I.Handle(typeof(int)), 0));
        }
    }
}
