/*
 * The README's example. It does the host's part and no more: it loads the bridge as the
 * interpreter does, takes its function table, resolves System.Text.StringBuilder, makes one from
 * the first argument, calls Append, reads Length and calls ToString, printing each value that comes
 * back; then it loads the (stand-in) interpreter through TelsalinInterpreter and unloads it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Telsalin;
using Telsalin.CoreBridge;

// Drives the bridge's entry points as the interpreter would, using raw function pointers and the
// Host library's pocket helpers instead of managed calls. Call picks an entry from the thunk table
// by slot, and every entry receives sdy as its workspace. Args, Str and W build the inputs, while
// Slot and Value read the results. The type handle from IsType feeds GetConstructors and IsMember,
// and the object taken from the constructor's result is the target of each later call.
unsafe
{
    const int GetProperty = 12, IsMember = 8, IsType = 18, ExecuteMethod = 35, LoadAssemblies = 38,
        doToString = 51, GetConstructors = 54;
    var text = args.Length > 0 ? args[0] : "hello";

    // The interpreter's side: the table, a workspace of the host, and its arrays.
    nint thunks = CoreBridge.InitCoreBridge();
    // sdy is the workspace pointer that every helper and entry point below needs, so it must exist
    // before any other step.
    nint sdy = doInitForTesting(0, 0, thunks);
    // Table entries are pointer-sized, so slot 35 is read at byte 280. The first argument is
    // pThis, passed as 0, and unused trailing arguments are passed as zero.
    nint Call(int slot, nint a, nint b = 0, nint c = 0, nint d = 0, nint e = 0, nint f = 0) =>
        ((delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, nint, nint, nint, nint>)Marshal.ReadIntPtr(thunks, slot * 8))(0, sdy, a, b, c, d, e, f);
    // Encodes a name as null-terminated UTF-32, so "Append" becomes 7 four-byte units, 28 bytes.
    nint W(string s) => Utf32(s);
    nint Str(string s) => doStringToPock(sdy, Marshal.StringToCoTaskMemUTF8(s));
    // Creates a one-dimensional array of items.Length in a new register first, then stores each
    // item at its index. The array must exist before its elements are set, and Args(Str(text))
    // yields a one-element vector.
    nint Args(params nint[] items)
    {
        var lp = regp_alloc(sdy);
        set_pp(sdy, lp, new int[0], 0, dogetarray(sdy, 6, 1, new[] { items.Length }, 0, -1), 0);
        for (int i = 0; i < items.Length; i++) set_pp(sdy, lp, new[] { i }, 1, items[i], 0);
        return lp;
    }
    // An empty index of length 0 addresses the whole register, so this returns the pocket it
    // holds.
    nint Slot(nint lp) => Marshal.ReadIntPtr(get_pp(sdy, lp, new int[0], 0));
    object Value(nint lp)
    {
        nint p = Slot(lp);
        // The header word at offset 16 is read as nibbles: bits 0-3 select the object case, bits
        // 4-7 shift the data start, and bits 8-11 choose the element kind.
        long zones = Marshal.ReadInt64(p, 16);
        // Object pockets are unwrapped through their GC handle, so the constructor's result prints
        // as the builder's current text.
        if ((zones & 0xF) == 5) return GCHandle.FromIntPtr(Marshal.ReadIntPtr(doGetObject(sdy, p))).Target;
        // Data starts three words into the pocket plus the count in bits 4-7; with 1 there, it
        // starts at p + 32.
        nint data = p + (3 + (int)(zones >> 4 & 0xF)) * 8;
        // Kinds 7 and 8 read text whose length is the word at offset 24. Any unlisted kind is read
        // as a double through doGetNumber.
        return (zones >> 8 & 0xF) switch
        {
            2 => (object)(sbyte)Marshal.ReadByte(data),
            3 => Marshal.ReadInt16(data),
            4 => Marshal.ReadInt32(data),
            7 => Marshal.PtrToStringUTF8(data, (int)Marshal.ReadInt64(p, 24)),
            8 => Marshal.PtrToStringUni(data, (int)Marshal.ReadInt64(p, 24)),
            _ => doGetNumber(sdy, p, 0),
        };
    }
    nint Execute(nint methods, nint target, nint arguments)
    {
        // After the call, the block's args register holds the result, which is why that same
        // register is returned.
        nint block = ExecuteMethodArgs_allocate();
        ExecuteMethodArgs_set_methods(block, methods);
        ExecuteMethodArgs_set_id(block, target);
        set_pp(sdy, ExecuteMethodArgs_get_args(block), new int[0], 0, Slot(arguments), 1);
        int error = (int)Call(ExecuteMethod, block);
        // A nonzero result is the bridge's Error code cast to int, surfaced here as an exception.
        if (error != 0) throw new Exception("ExecuteMethod: error " + error);
        return ExecuteMethodArgs_get_args(block);
    }
    nint Member(nint obj, nint type, string name)
    {
        // IsMember writes both outputs through these pointers; only the member list is read back.
        nint fsyn = Marshal.AllocHGlobal(8), list = Marshal.AllocHGlobal(8);
        Call(IsMember, obj, type, W(name), fsyn, list, 0);
        return Marshal.ReadIntPtr(list);
    }

    // With 0 for both the domain and the active workspace, the list holds the bridge's own
    // assembly, then System.Runtime. A name that fails to load is skipped without any report.
    nint assemblies = Call(LoadAssemblies, 0, 0, W("System.Runtime"));
    nint typeOut = Marshal.AllocHGlobal(8);
    Call(IsType, assemblies, W("System.Text.StringBuilder"), typeOut);
    nint type = Marshal.ReadIntPtr(typeOut);

    // Constructors need no instance, so the target is 0, and the new object comes back in the
    // result pocket.
    nint made = Execute(Call(GetConstructors, type, 0), 0, Args(Str(text)));
    nint builder = doGetObject(sdy, Slot(made));
    Console.WriteLine("new StringBuilder(\"" + text + "\") -> " + Value(made));

    // Append returns the same builder, so this prints the whole text, for example "hello, world".
    nint appended = Execute(Member(builder, type, "Append"), builder, Args(Str(", world")));
    Console.WriteLine("Append(\", world\") -> " + Value(appended));

    nint property = AccessPropertyArgs_allocate();
    AccessPropertyArgs_set_props(property, Member(builder, type, "Length"));
    AccessPropertyArgs_set_id(property, builder);
    Call(GetProperty, property);
    Console.WriteLine("Length -> " + Value(AccessPropertyArgs_get_pargs(property)));

    // doToString writes the text into this fresh register rather than returning it; its int result
    // is ignored.
    nint textOut = regp_alloc(sdy);
    Call(doToString, builder, type, textOut);
    Console.WriteLine("ToString() -> " + Value(textOut));

    var interpreter = new TelsalinInterpreter();
    Console.WriteLine("TelsalinInterpreter.Load -> " + (interpreter.Load(null) != 0));
    Console.WriteLine("TelsalinInterpreter.Unload -> " + interpreter.Unload());
}

static nint Utf32(string s)
{
    // The appended terminator becomes four zero bytes in UTF-32, marking where the name ends.
    var bytes = Encoding.UTF32.GetBytes(s + "\0");
    nint m = Marshal.AllocHGlobal(bytes.Length);
    Marshal.Copy(bytes, 0, m, bytes.Length);
    return m;
}

// Every native helper is bound from the Host library, and most take sdy as their first argument.
[DllImport("Host")] static extern nint doInitForTesting(nint hDll, nint dws, nint thunks);
[DllImport("Host")] static extern nint regp_alloc(nint sdy);
[DllImport("Host")] static extern nint get_pp(nint sdy, nint lp, int[] index, int len);
[DllImport("Host")] static extern nint set_pp(nint sdy, nint lp, int[] index, int len, nint p, int inc);
[DllImport("Host")] static extern nint dogetarray(nint sdy, int totype, int rank, int[] dims, nint data, int fmtype);
[DllImport("Host")] static extern nint doStringToPock(nint sdy, nint utf8);
[DllImport("Host")] static extern nint doGetObject(nint sdy, nint p);
[DllImport("Host")] static extern double doGetNumber(nint sdy, nint p, int i);
[DllImport("Host")] static extern nint ExecuteMethodArgs_allocate();
[DllImport("Host")] static extern void ExecuteMethodArgs_set_methods(nint p, nint v);
[DllImport("Host")] static extern void ExecuteMethodArgs_set_id(nint p, nint v);
[DllImport("Host")] static extern nint ExecuteMethodArgs_get_args(nint p);
[DllImport("Host")] static extern nint AccessPropertyArgs_allocate();
[DllImport("Host")] static extern void AccessPropertyArgs_set_props(nint p, nint v);
[DllImport("Host")] static extern void AccessPropertyArgs_set_id(nint p, nint v);
[DllImport("Host")] static extern nint AccessPropertyArgs_get_pargs(nint p);
