/*
 * Plays the interpreter's part in the tests: it takes the function table from
 * CoreBridge.InitCoreBridge(), calls entries by slot through function pointers, builds arrays
 * through the host stand-in's exports and reads the arrays that come back, as the interpreter does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Telsalin.CoreBridge;

namespace Telsalin.Net.Bridge.Tests
{
    /// <summary>Slot numbers: the 0-based positions in EnumsAndThunks.cs's Thunks.</summary>
    static class Slot
    {
        public const int NameIsEvent = 5, GetTypeFlags = 6, IsMember = 8, IsInterfaceMethod = 9, Destroy = 10,
            GetProperty = 12, SetProperty = 13, SetEventHandlerWeak = 14, GetField = 16, SetField = 17, IsType = 18,
            IsNamespace = 19, NewWorkspace = 21, NewCoreExe = 22, NewNamespace = 23, EmitFunction = 24, EmitField = 25,
            FinalizeNamespace = 29, FinalizeWorkspace = 30, CreateTelsalinException = 31, CreateException = 32,
            CallBaseConstructor = 33, GetMethodDisplayForm = 34, ExecuteMethod = 35, LoadAssemblies = 38, Cast = 39,
            GetExceptionMessage = 45, GetTypeOf = 47, DupHandle = 49, doToString = 51, GetConstructors = 54,
            EnumeratorCreate = 57, EnumeratorGetNext = 58, EnumeratorGetAll = 59, RunOperator = 60,
            GetNthStackSection = 64, delObjectToPock = 65, FindBaseConstructorMatch = 67, FindPropMatch = 68,
            delPockToType = 69, CreateNetThread = 71, GetMembers = 77, FindNetDefaultProp = 80, GetMyType = 81,
            GetClassTree = 82, FindOverrideTargets = 84, SenseSearch = 92, CreateTypedDelegate = 93, CallDispose = 97,
            DumpObjectsToPocket = 98, ReleaseSemaphore = 99, OutputDebugText = 100, doGetVersion = 102,
            GetGenericParameters = 103, GetGenericArgument = 104, GetGenericParameter = 105, ConstructType = 106,
            UpdateBaseType = 107, UpdateInterfaces = 108, MakeGenericFunction = 109, GetOverloadTypes = 110;
    }

    /// <summary>The host stand-in's exports that the interpreter itself uses.</summary>
    static class Host
    {
        public const int BOOL = 1, SINT = 2, INTG = 3, LONG = 4, DOUB = 5, PNTR = 6, WCHAR8 = 7, WCHAR16 = 8,
            WCHAR32 = 9, QUAD = 13, DECF = 14, NONE = -1;
        public const int TYPEDEFUNCT = 3, TYPESTACK = 5, TYPEGEN = 7, TYPESIMPLE = 15;

        [DllImport("Host")] public static extern nint doInitForTesting(nint hDll, nint dws, nint thunks);
        [DllImport("Host")] public static extern nint regp_alloc(nint sdy);
        [DllImport("Host")] public static extern void cutp(nint sdy, nint lp);
        [DllImport("Host")] public static extern void remp_free(nint sdy, nint lp);
        [DllImport("Host")] public static extern nint get_pp(nint sdy, nint lp, int[] index, int len);
        [DllImport("Host")] public static extern nint set_pp(nint sdy, nint lp, int[] index, int len, nint p, int inc);
        [DllImport("Host")] public static extern nint dogetarray(nint sdy, int totype, int rank, int[] dims, nint data, int fmtype);
        [DllImport("Host")] public static extern nint doscalnum(nint sdy, int v);
        [DllImport("Host")] public static extern nint doStringToPock(nint sdy, nint utf8);
        [DllImport("Host")] public static extern nint doGetNamedConst(nint sdy, int which);
        [DllImport("Host")] public static extern double doGetNumber(nint sdy, nint p, int i);
        [DllImport("Host")] public static extern int doDecfToString(nint sdy, nint p, int i, byte[] buf64);
        [DllImport("Host")] public static extern nint doGetObject(nint sdy, nint p);
        [DllImport("Host")] public static extern nint doObjectToNamespace(nint sdy, nint obj, nint type);
        [DllImport("Host")] public static extern nint doMakeFunction(nint sdy, nint utf8, int idx, int idx_class);
        [DllImport("Host")] public static extern nint doMakeLNS(nint sdy, nint link, int pcount, nint[] pockets, int nvalues, nint[] values);
        [DllImport("Host")] public static extern nint CreateGCHANDLE(nint p, int hash, nint gch, nint stack, nint str, nint type, nint thunks);
    }

    /// <summary>
    /// One interpreter workspace: made on the calling thread, which is then its main thread.
    /// </summary>
    sealed unsafe class Interp : IDisposable
    {
        public readonly nint Thunks;
        public readonly nint Sdy;
        readonly List<nint> memory = new List<nint>();

        /// <param name="functions">The names the stand-in's workspace lists, one function a line.</param>
        public Interp(params string[] functions)
        {
            Thunks = CoreBridge.CoreBridge.InitCoreBridge();
            string dws = null;
            if (functions.Length > 0)
            {
                dws = Path.GetTempFileName();
                File.WriteAllLines(dws, functions);
            }
            Sdy = Host.doInitForTesting(0, W(dws), Thunks);
            if (dws != null) File.Delete(dws);
        }

        public void Dispose()
        {
            foreach (var m in memory) Marshal.FreeHGlobal(m);
            memory.Clear();
        }

        nint Keep(nint m) { memory.Add(m); return m; }

        /// <summary>Calls the table entry at slot as (pThis, sdyalog, a...); an int result is the low half.</summary>
        public nint Call(int slot, params nint[] a)
        {
            nint f = Marshal.ReadIntPtr(Thunks, slot * IntPtr.Size);
            if (f == 0) throw new InvalidOperationException("slot " + slot + " is empty");
            switch (a.Length)
            {
                case 0: return ((delegate* unmanaged[Cdecl]<nint, nint, nint>)f)(0, Sdy);
                case 1: return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint>)f)(0, Sdy, a[0]);
                case 2: return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint>)f)(0, Sdy, a[0], a[1]);
                case 3: return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint>)f)(0, Sdy, a[0], a[1], a[2]);
                case 4: return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint, nint>)f)(0, Sdy, a[0], a[1], a[2], a[3]);
                case 5: return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint, nint, nint>)f)(0, Sdy, a[0], a[1], a[2], a[3], a[4]);
                case 6: return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint, nint, nint, nint>)f)(0, Sdy, a[0], a[1], a[2], a[3], a[4], a[5]);
                case 7: return ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint, nint, nint, nint, nint>)f)(0, Sdy, a[0], a[1], a[2], a[3], a[4], a[5], a[6]);
                default: throw new ArgumentException("too many arguments");
            }
        }

        public int CallInt(int slot, params nint[] a) => (int)Call(slot, a);

        /// <summary>A wchar_t string (UTF-32 on Linux) that lives until Dispose; null gives 0.</summary>
        public nint W(string s)
        {
            if (s == null) return 0;
            var bytes = Encoding.UTF32.GetBytes(s + "\0");
            var m = Keep(Marshal.AllocHGlobal(bytes.Length));
            Marshal.Copy(bytes, 0, m, bytes.Length);
            return m;
        }

        /// <summary>A NUL-terminated UTF-8 string that lives until Dispose.</summary>
        public nint U8(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s + "\0");
            var m = Keep(Marshal.AllocHGlobal(bytes.Length));
            Marshal.Copy(bytes, 0, m, bytes.Length);
            return m;
        }

        /// <summary>Room for n pointer-sized out values, zeroed, until Dispose.</summary>
        public nint Out(int n = 1)
        {
            var m = Keep(Marshal.AllocHGlobal(n * IntPtr.Size));
            for (int i = 0; i < n; i++) Marshal.WriteIntPtr(m, i * IntPtr.Size, 0);
            return m;
        }

        // ---- local slots and arrays ----

        public nint Local() => Host.regp_alloc(Sdy);

        /// <summary>A new local slot that holds p (its reference passes to the slot).</summary>
        public nint Local(nint p)
        {
            var lp = Local();
            Host.set_pp(Sdy, lp, new int[0], 0, p, 0);
            return lp;
        }

        public nint At(nint lp) => Marshal.ReadIntPtr(Host.get_pp(Sdy, lp, new int[0], 0));

        public nint Num(int v) => Host.doscalnum(Sdy, v);

        public nint Array<T>(int eltype, int[] shape, T[] data) where T : unmanaged
        {
            fixed (T* d = data)
                return Host.dogetarray(Sdy, eltype, shape.Length, shape, (nint)d, eltype);
        }

        public nint Ints(params int[] v) => Array(Host.LONG, new[] { v.Length }, v);
        public nint Dbl(double v) => Array(Host.DOUB, new int[0], new[] { v });
        public nint Dbls(params double[] v) => Array(Host.DOUB, new[] { v.Length }, v);
        public nint Str(string s) => s.Length == 0 ? Host.doGetNamedConst(Sdy, 3) : Host.doStringToPock(Sdy, U8(s));
        public nint Char(char c) => Array(Host.WCHAR16, new int[0], new[] { c });
        public nint Fn(string name) => Host.doMakeFunction(Sdy, U8(name), 0, 0);
        public nint Null => Host.doGetNamedConst(Sdy, 8);

        /// <summary>A nested vector of the given pockets (their references pass to it).</summary>
        public nint Nest(params nint[] items)
        {
            var p = Host.dogetarray(Sdy, Host.PNTR, 1, new[] { items.Length }, 0, Host.NONE);
            var lp = Local(p);
            for (int i = 0; i < items.Length; i++)
                Host.set_pp(Sdy, lp, new[] { i }, 1, items[i], 0);
            Host.remp_free(Sdy, lp);
            return p;
        }

        /// <summary>An object pocket for a .NET object, as the interpreter keeps one.</summary>
        public nint Object(object o) => Host.doObjectToNamespace(Sdy, Handle(o), 0);

        // ---- the native blocks that the interpreter fills for a thunk ----

        static readonly nint library = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libHost.so"));

        static nint Export(string name) => NativeLibrary.GetExport(library, name);

        /// <summary>A new zeroed block of the named struct (ExecuteMethodArgs, AccessPropertyArgs, ...).</summary>
        public static nint Alloc(string block) => ((delegate* unmanaged<nint>)Export(block + "_allocate"))();

        /// <summary>Reads a field; an int field is the low half, an L field is the address of its slot.</summary>
        public static nint Get(nint p, string block, string field) =>
            ((delegate* unmanaged<nint, nint>)Export(block + "_get_" + field))(p);

        public static void Set(nint p, string block, string field, nint value) =>
            ((delegate* unmanaged<nint, nint, void>)Export(block + "_set_" + field))(p, value);

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int to);
        [DllImport("libc")] static extern int close(int fd);

        /// <summary>Runs a while fd 2, where the stand-in writes the bridge's messages, goes to a file; returns the text.</summary>
        public static string Messages(Action a)
        {
            var path = Path.GetTempFileName();
            using (var f = File.OpenWrite(path))
            {
                int saved = dup(2);
                dup2((int)f.SafeFileHandle.DangerousGetHandle(), 2);
                try { a(); }
                finally { dup2(saved, 2); close(saved); }
            }
            var text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }

        // ---- handles ----

        public nint Handle(object o) =>
            o == null ? 0 : Host.CreateGCHANDLE(0, 0, GCHandle.ToIntPtr(GCHandle.Alloc(o)), 0, 0, 0, Thunks);

        public static object Obj(nint h) => h == 0 ? null : GCHandle.FromIntPtr(Marshal.ReadIntPtr(h)).Target;

        /// <summary>The list of assemblies that LoadAssemblies returns for these names.</summary>
        public nint Assemblies(string names = "System.Runtime") => Call(Slot.LoadAssemblies, 0, 0, W(names));

        /// <summary>A handle to the named type, resolved through IsType.</summary>
        public nint Type(string name, string assemblies = "System.Runtime")
        {
            var h = Out();
            if (CallInt(Slot.IsType, Assemblies(assemblies), W(name), h) != 1)
                throw new ArgumentException("no type " + name);
            return Marshal.ReadIntPtr(h);
        }

        /// <summary>The member list that IsMember finds for name on obj (or on the type's statics).</summary>
        public nint Member(nint obj, nint type, string name, out int memberClass)
        {
            nint fsyn = Out(), list = Out();
            memberClass = CallInt(Slot.IsMember, obj, type, W(name), fsyn, list, 0);
            return Marshal.ReadIntPtr(list);
        }

        public nint Member(nint obj, nint type, string name) => Member(obj, type, name, out _);

        /// <summary>
        /// An ExecuteMethodArgs block for a call of methods on id with the args pocket (0 for none) and
        /// explicit types (0 for none); the result comes back in its args slot.
        /// </summary>
        public nint ExecuteArgs(nint methods, nint id, nint args, nint types = 0)
        {
            var block = Alloc("ExecuteMethodArgs");
            Set(block, "ExecuteMethodArgs", "methods", methods);
            Set(block, "ExecuteMethodArgs", "id", id);
            Set(block, "ExecuteMethodArgs", "types", types);
            if (args != 0) Host.set_pp(Sdy, Get(block, "ExecuteMethodArgs", "args"), new int[0], 0, args, 0);
            return block;
        }

        // ---- reading arrays back ----

        public static int Zones(nint p, int shift) => (int)(Marshal.ReadInt64(p, 2 * 8) >> shift) & 0xF;

        public static int[] Shape(nint p)
        {
            var shape = new int[Zones(p, 4)];
            for (int i = 0; i < shape.Length; i++) shape[i] = (int)Marshal.ReadInt64(p, (3 + i) * 8);
            return shape;
        }

        public object ReadAt(nint lp) => Read(At(lp));

        /// <summary>
        /// Scalars come back as int, double, char or decimal; simple vectors and matrices as a flat
        /// int[], double[] or decimal[] (Shape has the shape); char vectors as string; nested arrays
        /// as object[]; object pockets as the object.
        /// </summary>
        public object Read(nint p)
        {
            if (p == 0) return null;
            int type = Zones(p, 0), eltype = Zones(p, 8);
            if (type == Host.TYPESTACK) return Obj(Host.doGetObject(Sdy, p));
            if (type != Host.TYPESIMPLE && type != Host.TYPEGEN) return "function";
            var shape = Shape(p);
            int n = 1;
            foreach (var d in shape) n *= d;
            nint data = p + (3 + shape.Length) * 8;
            object Item(int i)
            {
                switch (eltype)
                {
                    case Host.SINT: return (int)(sbyte)Marshal.ReadByte(data, i);
                    case Host.INTG: return (int)Marshal.ReadInt16(data, 2 * i);
                    case Host.LONG: return Marshal.ReadInt32(data, 4 * i);
                    case Host.DOUB: return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(data, 8 * i));
                    case Host.WCHAR8: return (char)Marshal.ReadByte(data, i);
                    case Host.WCHAR16: return (char)Marshal.ReadInt16(data, 2 * i);
                    case Host.WCHAR32: return (char)Marshal.ReadInt32(data, 4 * i);
                    case Host.PNTR: return Read(Marshal.ReadIntPtr(data, 8 * i));
                    case Host.DECF:
                        var buf = new byte[64];
                        int len = Host.doDecfToString(Sdy, p, i, buf);
                        return decimal.Parse(Encoding.UTF8.GetString(buf, 0, len), System.Globalization.CultureInfo.InvariantCulture);
                    default: return (int)Host.doGetNumber(Sdy, p, i);
                }
            }
            if (shape.Length == 0) return Item(0);
            var items = new object[n];
            for (int i = 0; i < n; i++) items[i] = Item(i);
            if (eltype >= Host.WCHAR8 && eltype <= Host.WCHAR32 && shape.Length == 1)
                return new string(System.Array.ConvertAll(items, x => (char)x));
            switch (eltype)
            {
                case Host.PNTR: return items;
                case Host.DOUB: return System.Array.ConvertAll(items, x => (double)x);
                case Host.DECF: return System.Array.ConvertAll(items, x => (decimal)x);
                default: return System.Array.ConvertAll(items, x => (int)x);
            }
        }
    }
}
