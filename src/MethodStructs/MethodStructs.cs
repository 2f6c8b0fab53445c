/*
 * Managed wrappers around argument structs that live in native memory owned by the "Host" library,
 * reached through P/Invoke accessors. Each wrapper holds one native pointer and either adopts a
 * pointer passed in or allocates a fresh struct that it then owns and frees in its finalizer.
 * Plain numeric fields are read and written straight through. Object-valued fields are stored in
 * the struct as the nint returned by GCHANDLE.Create and are read back through GCHANDLE.Object<T>.
 * Result fields that are only read are wrapped in a new LOCALP bound to a caller-supplied
 * Workspace.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Telsalin.CoreBridge.MethodStructs;

/// <summary>
/// Corresponds to the C++ type AccessEnumeratorArgs.
/// </summary>
internal class AccessEnumeratorArgs
{
    /// <summary>
    /// Native allocation of a new struct, used only by the parameterless constructor; its pointer
    /// becomes _ptr.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessEnumeratorArgs_allocate();

    /// <summary>
    /// Called only from the finalizer and only for owned structs; the returned nint is discarded.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessEnumeratorArgs_free(
        nint ptr);

    /// <summary>
    /// Each get_/set_ pair reads or writes one field of the struct at the given pointer, so every
    /// property access is a native call with no managed caching.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessEnumeratorArgs_get_size(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void AccessEnumeratorArgs_set_size(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessEnumeratorArgs_get_rslt(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void AccessEnumeratorArgs_set_rslt(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessEnumeratorArgs_get_enumerable(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void AccessEnumeratorArgs_set_enumerable(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessEnumeratorArgs_get_enumerator(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void AccessEnumeratorArgs_set_enumerator(
        nint ptr,
        nint value);

    /// <summary>
    /// True only when the parameterless constructor created the struct; it decides whether the
    /// finalizer frees _ptr.
    /// </summary>
    bool _allocated;
    /// <summary>
    /// Assigned once in a constructor and never changed, so every accessor addresses the same
    /// native struct.
    /// </summary>
    nint _ptr;

    /// <summary>
    /// Adopts a struct owned elsewhere; the owner must keep it alive while this wrapper is used,
    /// because the finalizer will not free it.
    /// </summary>
    internal AccessEnumeratorArgs(
        nint ptr)
    {
        _allocated = false;
        _ptr = ptr;
    }

    /// <summary>
    /// Allocates a struct that this instance owns for its whole lifetime and releases when it is
    /// finalized.
    /// </summary>
    internal AccessEnumeratorArgs()
    {
        _allocated = true;
        _ptr = AccessEnumeratorArgs_allocate();
    }

    /// <summary>
    /// Runs on the finalizer thread at a time chosen by the garbage collector, so owned native
    /// memory stays allocated until this object is collected.
    /// </summary>
    ~AccessEnumeratorArgs()
    {
        if (_allocated)
        {
            AccessEnumeratorArgs_free(_ptr);
        }
    }

    /// <summary>
    /// Raw address of the struct, for handing the same struct to native calls.
    /// </summary>
    internal nint ptr
    {
        get => _ptr;
    }

    internal nint size
    {
        get => AccessEnumeratorArgs_get_size(_ptr);
        set => AccessEnumeratorArgs_set_size(_ptr, value);
    }

    /// <summary>
    /// The setter stores GCHANDLE.Create(value) in the native field, and the getter converts
    /// whatever nint the field holds at that moment, so a value written by native code after the
    /// set is what comes back.
    /// </summary>
    internal object? rslt
    {
        get => GCHANDLE.Object<object>(AccessEnumeratorArgs_get_rslt(_ptr));
        set => AccessEnumeratorArgs_set_rslt(_ptr, GCHANDLE.Create(value));
    }

    /// <summary>
    /// Returns the stored nint as it is, without passing it through GCHANDLE.Object.
    /// </summary>
    internal nint rslt_ptr
    {
        get => AccessEnumeratorArgs_get_rslt(_ptr);
    }

    /// <summary>
    /// Stored and read the same way as rslt, but typed as IEnumerable on the way out.
    /// </summary>
    internal IEnumerable? enumerable
    {
        get => GCHANDLE.Object<IEnumerable>(AccessEnumeratorArgs_get_enumerable(_ptr));
        set => AccessEnumeratorArgs_set_enumerable(_ptr, GCHANDLE.Create(value));
    }

    internal nint enumerable_ptr
    {
        get => AccessEnumeratorArgs_get_enumerable(_ptr);
    }

    /// <summary>
    /// Same round trip through GCHANDLE, typed as IEnumerator.
    /// </summary>
    internal IEnumerator? enumerator
    {
        get => GCHANDLE.Object<IEnumerator>(AccessEnumeratorArgs_get_enumerator(_ptr));
        set => AccessEnumeratorArgs_set_enumerator(_ptr, GCHANDLE.Create(value));
    }

    internal nint enumerator_ptr
    {
        get => AccessEnumeratorArgs_get_enumerator(_ptr);
    }
}

/// <summary>
/// Corresponds to the C++ type AccessFieldArgs.
/// </summary>
internal class AccessFieldArgs
{
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessFieldArgs_allocate();

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessFieldArgs_free(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessFieldArgs_get_size(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void AccessFieldArgs_set_size(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessFieldArgs_get_rslt(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void AccessFieldArgs_set_rslt(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessFieldArgs_get_obj(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void AccessFieldArgs_set_obj(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessFieldArgs_get_field(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void AccessFieldArgs_set_field(
        nint ptr,
        nint value);

    /// <summary>
    /// This field has a native getter but no setter, so managed code can only read it.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint AccessFieldArgs_get_value(
        nint ptr);

    /// <summary>
    /// Ownership flag and pointer follow the same rules as in AccessEnumeratorArgs.
    /// </summary>
    bool _allocated;
    nint _ptr;

    internal AccessFieldArgs(
        nint ptr)
    {
        _allocated = false;
        _ptr = ptr;
    }

    internal AccessFieldArgs()
    {
        _allocated = true;
        _ptr = AccessFieldArgs_allocate();
    }

    ~AccessFieldArgs()
    {
        if (_allocated)
        {
            AccessFieldArgs_free(_ptr);
        }
    }

    internal nint ptr
    {
        get => _ptr;
    }

    internal nint size
    {
        get => AccessFieldArgs_get_size(_ptr);
        set => AccessFieldArgs_set_size(_ptr, value);
    }

    internal object? rslt
    {
        get => GCHANDLE.Object<object>(AccessFieldArgs_get_rslt(_ptr));
        set => AccessFieldArgs_set_rslt(_ptr, GCHANDLE.Create(value));
    }

    internal nint rslt_ptr
    {
        get => AccessFieldArgs_get_rslt(_ptr);
    }

    internal object? obj
    {
        get => GCHANDLE.Object<object>(AccessFieldArgs_get_obj(_ptr));
        set => AccessFieldArgs_set_obj(_ptr, GCHANDLE.Create(value));
    }

    internal nint obj_ptr
    {
        get => AccessFieldArgs_get_obj(_ptr);
    }

    /// <summary>
    /// The @ prefix only lets the keyword field serve as the property name; the stored object is
    /// read back as MemberCache.
    /// </summary>
    internal MemberCache? @field
    {
        get => GCHANDLE.Object<MemberCache>(AccessFieldArgs_get_field(_ptr));
        set => AccessFieldArgs_set_field(_ptr, GCHANDLE.Create(value));
    }

    internal nint field_ptr
    {
        get => AccessFieldArgs_get_field(_ptr);
    }

    /// <summary>
    /// A method rather than a property because it needs a Workspace; each call builds a new LOCALP
    /// over the raw nint in the value field.
    /// </summary>
    internal LOCALP value(Workspace workspace)
    {
        return new LOCALP(workspace, AccessFieldArgs_get_value(_ptr));
    }
}

/// <summary>
/// Corresponds to the C++ type CallToStringArgs.
/// </summary>
internal class CallToStringArgs
{
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint CallToStringArgs_allocate();

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint CallToStringArgs_free(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint CallToStringArgs_get_size(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void CallToStringArgs_set_size(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint CallToStringArgs_get_obj(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void CallToStringArgs_set_obj(
        nint ptr,
        nint value);

    /// <summary>
    /// Holds the Type argument, set and read through GCHANDLE like obj.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint CallToStringArgs_get_type(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void CallToStringArgs_set_type(
        nint ptr,
        nint value);

    /// <summary>
    /// Only a getter exists for rslt here, so the result is read-only from managed code and is
    /// exposed through LOCALP, not GCHANDLE.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint CallToStringArgs_get_rslt(
        nint ptr);

    bool _allocated;
    nint _ptr;

    internal CallToStringArgs(
        nint ptr)
    {
        _allocated = false;
        _ptr = ptr;
    }

    internal CallToStringArgs()
    {
        _allocated = true;
        _ptr = CallToStringArgs_allocate();
    }

    ~CallToStringArgs()
    {
        if (_allocated)
        {
            CallToStringArgs_free(_ptr);
        }
    }

    internal nint ptr
    {
        get => _ptr;
    }

    internal nint size
    {
        get => CallToStringArgs_get_size(_ptr);
        set => CallToStringArgs_set_size(_ptr, value);
    }

    internal object? obj
    {
        get => GCHANDLE.Object<object>(CallToStringArgs_get_obj(_ptr));
        set => CallToStringArgs_set_obj(_ptr, GCHANDLE.Create(value));
    }

    internal nint obj_ptr
    {
        get => CallToStringArgs_get_obj(_ptr);
    }

    /// <summary>
    /// Round trip through GCHANDLE.Create and GCHANDLE.Object&lt;Type&gt;, as with obj.
    /// </summary>
    internal Type? type
    {
        get => GCHANDLE.Object<Type>(CallToStringArgs_get_type(_ptr));
        set => CallToStringArgs_set_type(_ptr, GCHANDLE.Create(value));
    }

    internal nint type_ptr
    {
        get => CallToStringArgs_get_type(_ptr);
    }

    /// <summary>
    /// Each call wraps the current rslt pointer in a new LOCALP bound to the given workspace.
    /// </summary>
    internal LOCALP rslt(Workspace workspace)
    {
        return new LOCALP(workspace, CallToStringArgs_get_rslt(_ptr));
    }
}

/// <summary>
/// Corresponds to the C++ type GetStackArgs.
/// </summary>
internal class GetStackArgs
{
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint GetStackArgs_allocate();

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint GetStackArgs_free(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint GetStackArgs_get_size(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void GetStackArgs_set_size(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint GetStackArgs_get_rslt(
        nint ptr);

    /// <summary>
    /// depth is marshalled as a 32-bit int, unlike size, which is a pointer-sized nint.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern int GetStackArgs_get_depth(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void GetStackArgs_set_depth(
        nint ptr,
        int value);

    bool _allocated;
    nint _ptr;

    internal GetStackArgs(
        nint ptr)
    {
        _allocated = false;
        _ptr = ptr;
    }

    internal GetStackArgs()
    {
        _allocated = true;
        _ptr = GetStackArgs_allocate();
    }

    ~GetStackArgs()
    {
        if (_allocated)
        {
            GetStackArgs_free(_ptr);
        }
    }

    internal nint ptr
    {
        get => _ptr;
    }

    internal nint size
    {
        get => GetStackArgs_get_size(_ptr);
        set => GetStackArgs_set_size(_ptr, value);
    }

    /// <summary>
    /// Reads the result pointer fresh on each call and wraps it with the caller's workspace; no
    /// setter exists for this field.
    /// </summary>
    internal LOCALP rslt(Workspace workspace)
    {
        return new LOCALP(workspace, GetStackArgs_get_rslt(_ptr));
    }

    /// <summary>
    /// Passed straight through as an int with no conversion.
    /// </summary>
    internal int depth
    {
        get => GetStackArgs_get_depth(_ptr);
        set => GetStackArgs_set_depth(_ptr, value);
    }
}

/// <summary>
/// Corresponds to the C++ type NET_FROM_APL.
/// </summary>
internal class NET_FROM_APL
{
    /// <summary>
    /// Unlike the other wrappers in this file, this struct has no size field; it carries a
    /// parameter pointer, two int fields and an exception.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint NET_FROM_APL_allocate();

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint NET_FROM_APL_free(
        nint ptr);

    /// <summary>
    /// param_ptr is a plain pointer field, so it is read and written as a raw nint with no GCHANDLE
    /// conversion.
    /// </summary>
    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint NET_FROM_APL_get_param_ptr(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void NET_FROM_APL_set_param_ptr(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern int NET_FROM_APL_get_done(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void NET_FROM_APL_set_done(
        nint ptr,
        int value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern nint NET_FROM_APL_get_ex(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void NET_FROM_APL_set_ex(
        nint ptr,
        nint value);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern int NET_FROM_APL_get_err(
        nint ptr);

    [DllImport("Host", CharSet = CharSet.Unicode)]
    static extern void NET_FROM_APL_set_err(
        nint ptr,
        int value);

    /// <summary>
    /// Ownership flag and pointer follow the same rules as in AccessEnumeratorArgs.
    /// </summary>
    bool _allocated;
    nint _ptr;

    internal NET_FROM_APL(
        nint ptr)
    {
        _allocated = false;
        _ptr = ptr;
    }

    internal NET_FROM_APL()
    {
        _allocated = true;
        _ptr = NET_FROM_APL_allocate();
    }

    ~NET_FROM_APL()
    {
        if (_allocated)
        {
            NET_FROM_APL_free(_ptr);
        }
    }

    internal nint ptr
    {
        get => _ptr;
    }

    /// <summary>
    /// Raw nint passed through unchanged, unlike ex, which is converted through GCHANDLE.
    /// </summary>
    internal nint param_ptr
    {
        get => NET_FROM_APL_get_param_ptr(_ptr);
        set => NET_FROM_APL_set_param_ptr(_ptr, value);
    }

    /// <summary>
    /// Read and written as a plain int; each access is a fresh native call, so a value changed on
    /// the native side shows up on the next read.
    /// </summary>
    internal int done
    {
        get => NET_FROM_APL_get_done(_ptr);
        set => NET_FROM_APL_set_done(_ptr, value);
    }

    /// <summary>
    /// The setter stores GCHANDLE.Create(value) in the native field, and the getter returns
    /// GCHANDLE.Object&lt;Exception&gt; of the stored nint.
    /// </summary>
    internal Exception? ex
    {
        get => GCHANDLE.Object<Exception>(NET_FROM_APL_get_ex(_ptr));
        set => NET_FROM_APL_set_ex(_ptr, GCHANDLE.Create(value));
    }

    /// <summary>
    /// Stored nint of ex without conversion through GCHANDLE.Object.
    /// </summary>
    internal nint ex_ptr
    {
        get => NET_FROM_APL_get_ex(_ptr);
    }

    /// <summary>
    /// Plain int field, read and written through the native accessors with no conversion.
    /// </summary>
    internal int err
    {
        get => NET_FROM_APL_get_err(_ptr);
        set => NET_FROM_APL_set_err(_ptr, value);
    }
}
