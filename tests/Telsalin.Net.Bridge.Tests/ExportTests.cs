/*
 * Tests the export path in which the interpreter's class descriptions become a generated .NET
 * assembly. The Exporter helper builds the native info blocks and LNS records, then drives the
 * export entries in a fixed order: NewWorkspace, then NewNamespace, then EmitFunction and
 * EmitField against the current namespace, then FinalizeNamespace and FinalizeWorkspace. Each test
 * inspects the resulting types through reflection. The checks cover method signatures, field flags
 * and initial values, base constructors, interfaces, generics, saving to disk and calls made from
 * other threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Telsalin.CoreBridge;
using Xunit;
using Assert = Xunit.Assert;

namespace Telsalin.Net.Bridge.Tests
{
    /// <summary>A .NET base class for exported classes; it has no parameterless constructor.</summary>
    public class Shape
    {
        public string Name;
        public int Sides;
        public Shape(string name, int sides) { Name = name; Sides = sides; }
    }

    /// <summary>A .NET base class whose parameterless constructor sets a field.</summary>
    public class Tally
    {
        public int Count = 1;
    }

    public interface ITagged { }

    public interface IEcho<T> { T Echo(T value); }

    /// <summary>
    /// Plays the interpreter's part in exporting its classes: fills the native blocks and the LNS
    /// arrays that describe namespaces, functions and fields, and calls the export entries.
    /// </summary>
    sealed class Exporter
    {
        /// <summary>
        /// Bit flags that are ORed together; for example PROTECTED | PUBLIC yields a Family field,
        /// and PUBLIC | SHARED yields a public static one.
        /// </summary>
        public const uint PUBLIC = 1, CTOR = 2, SHARED = 0x40, PROTECTED = 0x80, INTERFACEFN = 0x200000;
        readonly Interp I;
        /// <summary>
        /// Info is the WORKSPACEINFO block, which is also handed to NewCoreExe. Wsb is the
        /// workspace handle that every later namespace, emit and finalize call takes.
        /// </summary>
        public readonly nint Info, Wsb;
        /// <summary>
        /// Each call to Namespace overwrites this, so Function, Field and Finish always act on the
        /// most recently created namespace; a test that needs an earlier one keeps the handle
        /// Namespace returned.
        /// </summary>
        public nint Nsb;
        /// <summary>The object array of the interface that the next function's record saves, or 0.</summary>
        public nint SavedInterface;

        /// <summary>
        /// The BOUNDINFO block is filled and attached before NewWorkspace runs, because that call
        /// reads it through Info. A non-null sexe path causes FinalizeWorkspace to write the
        /// assembly there, as ExportSaved relies on.
        /// </summary>
        public Exporter(Interp i, string sexe = null, string stmpws = null, uint flags = 0)
        {
            I = i;
            var binfo = Interp.Alloc("BOUNDINFO");
            Interp.Set(binfo, "BOUNDINFO", "flags", (nint)flags);
            Interp.Set(binfo, "BOUNDINFO", "sexe", I.W(sexe));
            Interp.Set(binfo, "BOUNDINFO", "stmpws", I.W(stmpws));
            Info = Interp.Alloc("WORKSPACEINFO");
            Interp.Set(Info, "WORKSPACEINFO", "bInfo", binfo);
            Wsb = I.Call(Slot.NewWorkspace, Info, I.Thunks);
        }

        /// <summary>
        /// Pass parent to nest a class inside another namespace's class, and generics as a list of
        /// type parameter names; the tests give a second namespace in the same workspace idx 2.
        /// </summary>
        public nint Namespace(string name, int idx = 1, string baseclass = null, string generics = "",
            string assemblies = "System.Runtime", string usings = "System", nint parent = 0,
            Type basetype = null, bool iface = false)
        {
            const string S = "NAMESPACEINFO";
            var info = Interp.Alloc(S);
            Interp.Set(info, S, "ns", parent);
            Interp.Set(info, S, "name", I.W(name));
            Interp.Set(info, S, "baseclass", I.W(baseclass));
            Interp.Set(info, S, "basetype", I.Handle(basetype));
            Interp.Set(info, S, "is_interface", iface ? 1 : 0);
            Interp.Set(info, S, "genericTypeParameters", I.W(generics));
            Interp.Set(info, S, "idx", idx);
            Interp.Set(info, S, "ass", I.Assemblies(assemblies));
            // The usings string is split on spaces, and each name becomes one string inside a
            // nested value stored in the qusing slot.
            Put(Interp.Get(info, S, "qusing"), I.Nest(usings.Split(' ').Select(I.Str).ToArray()));
            // The result is assigned to Nsb so that the following emits target this namespace.
            return Nsb = I.Call(Slot.NewNamespace, Wsb, info);
        }

        void Put(nint slot, nint p) => Host.set_pp(I.Sdy, slot, new int[0], 0, p, 0);

        /// <summary>
        /// The pocket and value counts come from the array lengths.
        /// </summary>
        nint Lns(nint[] pockets, params nint[] values) =>
            Host.doMakeLNS(I.Sdy, 0, pockets.Length, pockets, values.Length, values);

        /// <summary>Emits a function of one overload; parameters are "type name" pairs.</summary>
        public int Function(string name, uint flags, string result, params string[] parameters)
        {
            // Pockets hold name then type for each parameter. For example, "Int32 count", "Double
            // factor" gives the pockets count, Int32, factor, Double, with two zero values.
            var names = new List<nint>();
            foreach (var p in parameters.Select(p => p.Split(' ')))
                names.AddRange(new[] { I.Str(p[1]), I.Str(p[0]) });
            var args = Lns(names.ToArray(), new nint[parameters.Length]);
            // A null result type leaves a 0 in the result slot; the constructors and the void Swap
            // and Dispose functions use this.
            var rslt = result == null ? 0 : Lns(new[] { 0, I.Str(result) }, 0);
            var overload = Lns(new[] { rslt, args, 0, 0 });
            // Builds the function record: the overload record sits at index 1, SavedInterface at
            // index 4, and the flags are the record's single value.
            var fn = Lns(new[] { 0, overload, 0, 0, SavedInterface }, 0, (nint)flags);
            // The tests expect 1 from EmitFunction on success and 0 when a type name fails to
            // resolve or the interface is not implemented.
            return I.CallInt(Slot.EmitFunction, Wsb, Nsb, I.W(name), I.Local(fn));
        }

        /// <summary>
        /// A null type leaves the type slot unset, which yields an object field. A value of 0
        /// leaves no initial value. Flags of 0 make the field private.
        /// </summary>
        public int Field(string name, string type, nint value, uint flags = PUBLIC)
        {
            const string S = "NETFIELDINFO";
            var info = Interp.Alloc(S);
            Interp.Set(info, S, "name", I.W(name));
            Interp.Set(info, S, "flags", (nint)flags);
            if (type != null) Put(Interp.Get(info, S, "type"), I.Str(type));
            if (value != 0) Put(Interp.Get(info, S, "value"), value);
            return I.CallInt(Slot.EmitField, Wsb, Nsb, info);
        }

        /// <summary>
        /// Only the current namespace is finalized here, so tests that used an earlier namespace
        /// finalize it themselves before calling this.
        /// </summary>
        public Assembly Finish()
        {
            Assert.Equal(0, I.CallInt(Slot.FinalizeNamespace, Nsb, 0));
            return (Assembly)Interp.Obj(I.Call(Slot.FinalizeWorkspace, Wsb, 0));
        }
    }

    public class ExportTests
    {
        [Fact]
        public void AnExportedClassHasItsTypedMethodAndItsFieldsInitialValue()
        {
            using var I = new Interp();
            var x = new Exporter(I);
            // NewCoreExe receives the same Info block that the workspace was built from.
            Assert.Equal(0, I.CallInt(Slot.NewCoreExe, x.Info, 0));
            x.Namespace("Demo.Calc");
            Assert.Equal(1, x.Function("Scale", Exporter.PUBLIC, "Double", "Int32 count", "Double factor"));
            Assert.Equal(1, x.Field("Count", "Int32", I.Num(42)));
            var a = x.Finish();
            Assert.Equal("TelsalinActiveWorkspace", a.GetName().Name);

            var t = a.GetType("Demo.Calc");
            var m = t.GetMethod("Scale");
            Assert.Equal(typeof(double), m.ReturnType);
            Assert.Equal(new[] { typeof(int), typeof(double) }, m.GetParameters().Select(p => p.ParameterType));
            // A fresh instance already holds 42, so the field's initial value is applied when the
            // object is constructed.
            Assert.Equal(42, t.GetField("Count").GetValue(Activator.CreateInstance(t)));
        }

        /// <summary>Exports Demo.Saved (method Echo) into dir/Demo.dll, with a workspace listing Echo.</summary>
        static Assembly ExportSaved(Interp I, string dir)
        {
            var ws = Path.Combine(dir, "demo.dws");
            // The workspace file lists Echo, the function the saved class calls.
            File.WriteAllText(ws, "Echo\n");
            // The path passed as sexe makes FinalizeWorkspace save Demo.dll into dir.
            var x = new Exporter(I, Path.Combine(dir, "Demo.dll"), ws);
            x.Namespace("Demo.Saved");
            x.Function("Echo", Exporter.PUBLIC, "Int32", "Int32 value");
            return x.Finish();
        }

        [Fact]
        public void FinalizeWorkspaceSavesTheAssemblyAndItsProjectInclude()
        {
            using var I = new Interp();
            var dir = Directory.CreateTempSubdirectory().FullName;
            ExportSaved(I, dir);

            var saved = File.ReadAllText(Path.Combine(dir, "Demo.dll"));
            Assert.Contains("type Demo.Saved : System.Object", saved);
            Assert.Contains("method System.Int32 Echo(System.Int32 value)", saved);
            var include = File.ReadAllText(Path.Combine(dir, "Demo.dll.csproj"));
            // The project include records the output directory and references the dll relative to
            // that directory.
            Assert.Contains("<AssemblyDir>" + dir + "</AssemblyDir>", include);
            Assert.Contains("HintPath=\"$(AssemblyDir)/Demo.dll\"", include);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ToTelsalinLoadsTheWorkspaceTheAssemblyCarries()
        {
            using var I = new Interp();
            var dir = Directory.CreateTempSubdirectory().FullName;
            var t = ExportSaved(I, dir).GetType("Demo.Saved");
            // The directory is deleted before the interpreter is loaded, so the workspace can only
            // come from the type that is passed in.
            Directory.Delete(dir, true);

            var interpreter = new TelsalinInterpreter(Path.Combine(AppContext.BaseDirectory, "telsalin190_64_unicode.so"));
            var telsalin = new ToTelsalin("Demo", "Saved", false, t, null, null, interpreter);
            Assert.Equal(5, telsalin.Call("Echo", null, 0, 1, 5, typeof(int), false));
            // Unload must report success once the call has finished.
            Assert.True(interpreter.Unload());
        }

        [Fact]
        public void TheGeneratedMethodCallsTheInterpreterFromAnyThread()
        {
            // Echo is given to Interp but Unlisted is not, and calling Unlisted later throws
            // MissingMethodException.
            using var I = new Interp("Echo");
            var x = new Exporter(I);
            x.Namespace("Demo.Echoer");
            x.Function("Echo", Exporter.PUBLIC, "Int32", "Int32 value");
            x.Function("Unlisted", Exporter.PUBLIC, "Int32", "Int32 value");
            var t = x.Finish().GetType("Demo.Echoer");
            var o = Activator.CreateInstance(t);
            // DoNotWrapExceptions lets the exception thrown by the generated method surface as-is,
            // instead of wrapped in TargetInvocationException, so Assert.Throws sees
            // MissingMethodException.
            int Call(string name, int v) =>
                (int)t.GetMethod(name).Invoke(o, BindingFlags.DoNotWrapExceptions, null, new object[] { v }, null);

            Assert.Equal(7, Call("Echo", 7));
            int other = 0;
            // The same method is invoked on a second thread, and it must return that thread's
            // argument.
            var thread = new Thread(() => other = Call("Echo", 8));
            thread.Start();
            thread.Join();
            Assert.Equal(8, other);
            Assert.Throws<MissingMethodException>(() => Call("Unlisted", 1));

            // The generated class keeps its bridge object in a non-public static field, which is
            // read here to count interpreter instances.
            var telsalin = (ToTelsalin)t.GetField("$ToTelsalinStatic", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Exactly one instance exists while o is alive; disposing o brings the count to 0.
            Assert.Equal(1, telsalin.interpreter_.InstanceCount);
            ((IDisposable)o).Dispose();
            Assert.Equal(0, telsalin.interpreter_.InstanceCount);
        }

        [Fact]
        public void AnExportedClassRunsTheConstructorOfItsNetBase()
        {
            using var I = new Interp();
            var x = new Exporter(I);
            var nsb = x.Namespace("Demo.Square");
            // Shape has no parameterless constructor, yet the exported class must still be
            // creatable with Activator.CreateInstance.
            Assert.Equal(0, I.CallInt(Slot.UpdateBaseType, nsb, I.Handle(typeof(Shape))));
            Assert.Equal(0, I.CallInt(Slot.UpdateInterfaces, nsb, I.Handle(typeof(ITagged))));
            var t = x.Finish().GetType("Demo.Square");
            var square = (Shape)Activator.CreateInstance(t);
            Assert.IsAssignableFrom<ITagged>(square);

            const string E = "ExecuteMethodArgs";
            var args = Interp.Alloc(E);
            Interp.Set(args, E, "type", I.Handle(t));
            Interp.Set(args, E, "id", I.Handle(square));
            var from = Interp.Alloc("NET_FROM_APL");
            Interp.Set(from, "NET_FROM_APL", "param_ptr", args);
            // Writes the nested arguments ("square", 4) into the args slot of the
            // ExecuteMethodArgs block.
            void Args() => Host.set_pp(I.Sdy, Interp.Get(args, E, "args"), new int[0], 0, I.Nest(I.Str("square"), I.Num(4)), 0);
            Args();
            Assert.Equal(0, I.CallInt(Slot.FindBaseConstructorMatch, from));
            // The match is stored in the block's method slot as a MethodBaseCache, which holds
            // Shape's only constructor.
            Assert.Equal(typeof(Shape).GetConstructors()[0], ((MethodBaseCache)Interp.Obj(Interp.Get(args, E, "method"))).fn);
            // The arguments are written again so that CallBaseConstructor runs with ("square", 4)
            // after the matching step.
            Args();
            Assert.Equal(0, I.CallInt(Slot.CallBaseConstructor, args));
            Assert.Equal(("square", 4), (square.Name, square.Sides));

            var point = new Exporter(I);
            // A basetype of typeof(void) produces a value type.
            point.Namespace("Demo.Point", basetype: typeof(void));
            Assert.True(point.Finish().GetType("Demo.Point").IsValueType);
        }

        [Fact]
        public void ATypeNameThatDoesNotResolveFailsEmitFunctionAndFieldsFollowTheirFlags()
        {
            using var I = new Interp();
            var x = new Exporter(I);
            x.Namespace("Demo.Broken");
            // An unresolvable parameter type makes EmitFunction return 0.
            Assert.Equal(0, x.Function("Bad", Exporter.PUBLIC, "Int32", "NoSuchType value"));
            // Nsb switches to Demo.Fields, so every later emit and Finish apply to it.
            x.Namespace("Demo.Fields", 2);
            Assert.Equal(1, x.Field("Untyped", null, 0));
            Assert.Equal(1, x.Field("Shared", "String", 0, Exporter.PUBLIC | Exporter.SHARED));
            Assert.Equal(1, x.Field("Guarded", "Int32", 0, Exporter.PROTECTED | Exporter.PUBLIC));
            // Flags of 0 give a private field, and a string value on an Int32 field leaves the
            // instance's value at 0.
            Assert.Equal(1, x.Field("Hidden", "Int32", I.Str("not a number"), 0));
            // A type name ending in [] or & that uses the class's own name resolves to the array
            // or by-ref form of the type being built.
            Assert.Equal(1, x.Field("Many", "Fields[]", 0));
            Assert.Equal(1, x.Function("Swap", Exporter.PUBLIC, null, "Fields& other"));
            var t = x.Finish().GetType("Demo.Fields");

            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            // Keeps only the access bits plus Static, so for example Family is compared without
            // any other attributes.
            FieldAttributes Access(string name) => t.GetField(name, all).Attributes & (FieldAttributes.FieldAccessMask | FieldAttributes.Static);
            Assert.Equal(typeof(object), t.GetField("Untyped").FieldType);
            Assert.Equal(FieldAttributes.Public | FieldAttributes.Static, Access("Shared"));
            Assert.Equal(FieldAttributes.Family, Access("Guarded"));
            Assert.Equal(FieldAttributes.Private, Access("Hidden"));
            Assert.Equal(0, t.GetField("Hidden", all).GetValue(Activator.CreateInstance(t)));
            Assert.Equal(t.MakeArrayType(), t.GetField("Many").FieldType);
            Assert.Equal(t.MakeByRefType(), t.GetMethod("Swap").GetParameters()[0].ParameterType);
        }

        /// <summary>
        /// A record's saved interface binds the function to that interface, which its name's
        /// qualifier (IEcho, not IEcho`1) would not find; an interface the class does not list fails.
        /// </summary>
        [Fact]
        public void AFunctionImplementsTheInterfaceItsRecordSaves()
        {
            using var I = new Interp();
            var x = new Exporter(I);
            // An interface namespace; its functions become abstract members.
            var shape = x.Namespace("Demo.IShape", 2, iface: true);
            Assert.Equal(1, x.Function("Area", Exporter.PUBLIC, "Double"));
            // Finalized here because the next Namespace call replaces Nsb and Finish would not
            // reach it.
            Assert.Equal(0, I.CallInt(Slot.FinalizeNamespace, shape, 0));
            var nsb = x.Namespace("Demo.Echoer");
            Assert.Equal(0, I.CallInt(Slot.UpdateInterfaces, nsb, I.Handle(typeof(IEcho<int>))));
            // SavedInterface is placed at index 4 of the next function record, and that binds
            // IEcho.Echo to IEcho<int>.
            x.SavedInterface = I.Object(typeof(IEcho<int>));
            Assert.Equal(1, x.Function("IEcho.Echo", Exporter.PUBLIC | Exporter.INTERFACEFN, "Int32", "Int32 value"));
            // IDisposable is not among the class's interfaces, so EmitFunction returns 0 and
            // reports the message checked below.
            x.SavedInterface = I.Object(typeof(IDisposable));
            var said = Interp.Messages(() => Assert.Equal(0, x.Function("Dispose", Exporter.PUBLIC, null)));
            Assert.Contains("Method's interface is not one of the interfaces this class implements", said);
            var a = x.Finish();
            var t = a.GetType("Demo.Echoer");
            // The interface map shows the generated method, keeping its qualified name,
            // implementing IEcho<int>.Echo.
            Assert.Equal("IEcho.Echo", t.GetInterfaceMap(typeof(IEcho<int>)).TargetMethods[0].Name);
            Assert.True(a.GetType("Demo.IShape").GetMethod("Area").IsAbstract);
        }

        [Fact]
        public void GenericParametersResolveByNameAndANestedClassAddsItsOwn()
        {
            using var I = new Interp("Echo");
            var x = new Exporter(I);
            // Generics "T" declares one type parameter on the class.
            var box = x.Namespace("Demo.Box", generics: "T");
            var T = (Type)Interp.Obj(I.Call(Slot.GetGenericParameter, box, I.W("T")));
            Assert.Equal(("T", true), (T.Name, T.IsGenericParameter));
            // An undeclared name yields a 0 handle.
            Assert.Equal(0, I.Call(Slot.GetGenericParameter, box, I.W("U")));
            Assert.Equal(1, x.Function("Echo", Exporter.PUBLIC, "T", "T value"));
            Assert.Equal(1, x.Field("Value", "T", 0));
            Assert.Equal(0, I.CallInt(Slot.FinalizeNamespace, box, 0));
            // A nested class that has box as its parent and declares U of its own.
            var inner = x.Namespace("Demo.Pair", 2, generics: "U", parent: box);
            // The nested namespace also resolves T, which comes from its parent.
            Assert.NotEqual(0, I.Call(Slot.GetGenericParameter, inner, I.W("T")));
            var a = x.Finish();
            Assert.Equal(new[] { "T", "U" }, a.GetType("Demo.Pair").GetGenericArguments().Select(g => g.Name));

            var t = a.GetType("Demo.Box");
            Assert.Equal(t.GetGenericArguments()[0], t.GetMethod("Echo").ReturnType);
            Assert.Equal(t.GetGenericArguments()[0], t.GetField("Value").FieldType);
            var ints = t.MakeGenericType(typeof(int));
            // Closing Box over int and invoking Echo returns the argument, 9.
            Assert.Equal(9, ints.GetMethod("Echo").Invoke(Activator.CreateInstance(ints), new object[] { 9 }));
        }

        [Fact]
        public void AnExportedConstructorRunsTheInterpretersFunctionOfItsName()
        {
            // Make is passed to Interp and Other is not, so the Other constructor fails below.
            using var I = new Interp("Make");
            var x = new Exporter(I);
            var made = x.Namespace("Demo.Made");
            Assert.Equal(0, I.CallInt(Slot.UpdateBaseType, made, I.Handle(typeof(Tally))));
            Assert.Equal(1, x.Function("Make", Exporter.CTOR | Exporter.PUBLIC, null, "Int32 size"));
            Assert.Equal(1, x.Function("Other", Exporter.CTOR | Exporter.PUBLIC, null, "String name"));
            var t = x.Finish().GetType("Demo.Made");
            // Tally has a parameterless constructor, but the exported class exposes only the
            // constructors it emits.
            Assert.Null(t.GetConstructor(Type.EmptyTypes));
            // Count is 1, Tally's initializer, which shows that the base constructor ran before
            // Make.
            Assert.Equal(1, ((Tally)Activator.CreateInstance(t, 3)).Count);
            // Activator wraps the constructor's MissingMethodException in
            // TargetInvocationException.
            var e = Assert.Throws<TargetInvocationException>(() => Activator.CreateInstance(t, "x"));
            Assert.IsType<MissingMethodException>(e.InnerException);

            // With the multi-host engine flag, each exported constructor gains a trailing
            // Interpreter parameter named $Interpreter.
            var m = new Exporter(I, flags: (uint)Telsalin.CoreBridge.ExportStructs.EngineFlags.ENGINE_F_MULTIHOST);
            m.Namespace("Demo.Hosted");
            Assert.Equal(1, m.Function("Make", Exporter.CTOR | Exporter.PUBLIC, null, "Int32 size"));
            var hosted = m.Finish().GetType("Demo.Hosted").GetConstructor(new[] { typeof(int), typeof(Interpreter) });
            Assert.Equal(new[] { "size", "$Interpreter" }, hosted.GetParameters().Select(p => p.Name));
        }
    }
}
