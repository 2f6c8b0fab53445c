using System.Reflection;
using System.Runtime.InteropServices;
using System;

namespace Telsalin.CoreBridge.MethodStructs;

/// <summary>
/// Represents the arguments passed to a method execution function.
/// </summary>
/// <param name="ptr">A pointer to the unmanaged `ExecuteMethodArgs` structure.</param>
/// <remarks>
/// This structure mirrors {[ExecuteMethodArgs_t]} in the C code.
/// </remarks>
internal class ExecuteMethodArgs
{
    #region Pointer Resources
    /// <summary>
    /// Pointer to the unmanaged `ExecuteMethodArgs` structure.
    /// </summary>
    private nint _ptr;

    /// <summary>
    /// Indicates whether the memory for the structure was allocated by this instance.
    /// </summary>
    private bool _allocated;

    /// <summary>
    /// Allocates memory for the unmanaged ExecuteMethodArgs structure.
    /// </summary>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_allocate();

    /// <summary>
    /// Frees memory for the unmanaged ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_free(nint ptr);

    /// <summary>
    /// Gets the size of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Size of the structure in bytes.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_size(nint ptr);

    /// <summary>
    /// Sets the size of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Size to set in bytes.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_size(nint ptr, nint value);

    /// <summary>
    /// Gets the ID of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>ID of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_id(nint ptr);

    /// <summary>
    /// Sets the ID of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">ID to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_id(nint ptr, nint value);

    /// <summary>
    /// Gets the type pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Type pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_type(nint ptr);

    /// <summary>
    /// Sets the type pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Type pointer to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_type(nint ptr, nint value);

    /// <summary>
    /// Gets the methods pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Methods pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_methods(nint ptr);

    /// <summary>
    /// Sets the methods pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Methods pointer to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_methods(nint ptr, nint value);

    /// <summary>
    /// Gets the method pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Method pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_method(nint ptr);

    /// <summary>
    /// Sets the method pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Method pointer to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_method(nint ptr, nint value);

    /// <summary>
    /// Gets the index of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Index of the structure.</returns>
    [DllImport("Host")]
    private static extern int ExecuteMethodArgs_get_index(nint ptr);

    /// <summary>
    /// Sets the index of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Index to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_index(nint ptr, int value);

    /// <summary>
    /// Gets the types pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Types pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_types(nint ptr);

    /// <summary>
    /// Sets the types pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Types pointer to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_types(nint ptr, nint value);

    /// <summary>
    /// Gets the tlen of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Tlen of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_tlen(nint ptr);

    /// <summary>
    /// Sets the tlen of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Tlen to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_tlen(nint ptr, nint value);

    /// <summary>
    /// Gets the casts pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Casts pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_casts(nint ptr);

    /// <summary>
    /// Sets the casts pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Casts pointer to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_casts(nint ptr, nint value);

    /// <summary>
    /// Gets the clen of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Clen of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_clen(nint ptr);

    /// <summary>
    /// Sets the clen of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Clen to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_clen(nint ptr, nint value);

    /// <summary>
    /// Gets the baseref of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Baseref of the structure.</returns>
    [DllImport("Host")]
    private static extern int ExecuteMethodArgs_get_baseref(nint ptr);

    /// <summary>
    /// Sets the baseref of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Baseref to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_baseref(nint ptr, int value);

    /// <summary>
    /// Gets the error of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Error of the structure.</returns>
    [DllImport("Host")]
    private static extern int ExecuteMethodArgs_get_error(nint ptr);

    /// <summary>
    /// Sets the error of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Error to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_error(nint ptr, int value);

    [DllImport("Host")]
    private static extern int ExecuteMethodArgs_get_generics_error(nint ptr);

    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_generics_error(nint ptr, int value);

    /// <summary>
    /// Gets the args pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Args pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_args(nint ptr);

    /// <summary>
    /// Gets the iargs pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Iargs pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_iargs(nint ptr);

    /// <summary>
    /// Sets the iargs pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Iargs pointer to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_iargs(nint ptr, nint value);

    /// <summary>
    /// Gets the byrefs pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Byrefs pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_byrefs(nint ptr);

    /// <summary>
    /// Sets the byrefs pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">byrefs pointer to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_byrefs(nint ptr, nint value);

    /// <summary>
    /// Gets the irslt pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>irslt pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint ExecuteMethodArgs_get_irslt(nint ptr);

    /// <summary>
    /// Sets the irslt pointer of the ExecuteMethodArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">irslt to set.</param>
    [DllImport("Host")]
    private static extern void ExecuteMethodArgs_set_irslt(nint ptr, nint value);

    /// <summary>
    /// Wraps a block the host owns, so _allocated stays false and the finalizer will never free it;
    /// the host must keep the block valid for as long as this wrapper is used.
    /// </summary>
    internal ExecuteMethodArgs(nint ptr)
    {
        _allocated = false;
        _ptr = ptr;
    }

    /// <summary>
    /// Allocates a block owned by this instance; it is freed only by the finalizer, so the wrapper
    /// must stay reachable while native code still reads the block through ptr.
    /// </summary>
    internal ExecuteMethodArgs()
    {
        _allocated = true;
        _ptr = ExecuteMethodArgs_allocate();
    }

    /// <summary>
    /// Frees only blocks this instance allocated, so a wrapper built over a host pointer never
    /// releases memory it does not own.
    /// </summary>
    ~ExecuteMethodArgs()
    {
        if (_allocated)
        {
            ExecuteMethodArgs_free(_ptr);
        }
    }

    /// <summary>
    /// Hands out the raw address with no ownership change; if this wrapper is collected and it
    /// allocated the block, the address becomes invalid.
    /// </summary>
    internal nint ptr { get { return _ptr; } }
    #endregion

    internal nint size
    {
        get { return ExecuteMethodArgs_get_size(_ptr); }
        set { ExecuteMethodArgs_set_size(_ptr, value); }
    }

    /// <summary>
    /// Object fields travel as GC handles: the setter stores a handle made from the value and the
    /// getter resolves the stored handle back to an object.
    /// </summary>
    internal object? id
    {
        get { return GCHANDLE.Object<object?>(ExecuteMethodArgs_get_id(_ptr)); }
        set { ExecuteMethodArgs_set_id(_ptr, GCHANDLE.Create(value)); }
    }

    /// <summary>
    /// Returns the stored handle value unresolved, so callers can test or forward it without
    /// touching the object.
    /// </summary>
    internal nint id_ptr
    {
        get { return ExecuteMethodArgs_get_id(_ptr); }
    }

    internal Type? type
    {
        get { return GCHANDLE.Object<Type?>(ExecuteMethodArgs_get_type(_ptr)); }
        set { ExecuteMethodArgs_set_type(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint type_ptr
    {
        get { return ExecuteMethodArgs_get_type(_ptr); }
    }

    internal MemberCache? methods
    {
        get { return GCHANDLE.Object<MemberCache?>(ExecuteMethodArgs_get_methods(_ptr)); }
        set { ExecuteMethodArgs_set_methods(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint methods_ptr
    {
        get { return ExecuteMethodArgs_get_methods(_ptr); }
    }

    internal MethodBaseCache? method
    {
        get { return GCHANDLE.Object<MethodBaseCache?>(ExecuteMethodArgs_get_method(_ptr)); }
        set { ExecuteMethodArgs_set_method(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint method_ptr
    {
        get { return ExecuteMethodArgs_get_method(_ptr); }
    }

    /// <summary>
    /// Plain integer field; it is passed straight through with no handle conversion.
    /// </summary>
    internal int index
    {
        get { return ExecuteMethodArgs_get_index(_ptr); }
        set { ExecuteMethodArgs_set_index(_ptr, value); }
    }

    /// <summary>
    /// Raw native pointer, passed through unchanged; its element count is kept separately in tlen,
    /// so the two must be set together.
    /// </summary>
    internal nint types
    {
        get { return ExecuteMethodArgs_get_types(_ptr); }
        set { ExecuteMethodArgs_set_types(_ptr, value); }
    }

    internal nint tlen
    {
        get { return ExecuteMethodArgs_get_tlen(_ptr); }
        set { ExecuteMethodArgs_set_tlen(_ptr, value); }
    }

    /// <summary>
    /// Raw native pointer, passed through unchanged; its element count is kept separately in clen,
    /// so the two must be set together.
    /// </summary>
    internal nint casts
    {
        get { return ExecuteMethodArgs_get_casts(_ptr); }
        set { ExecuteMethodArgs_set_casts(_ptr, value); }
    }

    internal nint clen
    {
        get { return ExecuteMethodArgs_get_clen(_ptr); }
        set { ExecuteMethodArgs_set_clen(_ptr, value); }
    }

    internal int baseref
    {
        get { return ExecuteMethodArgs_get_baseref(_ptr); }
        set { ExecuteMethodArgs_set_baseref(_ptr, value); }
    }

    /// <summary>
    /// Integer status field written straight to the native block; the host reads it after the call
    /// returns.
    /// </summary>
    internal int error
    {
        get { return ExecuteMethodArgs_get_error(_ptr); }
        set { ExecuteMethodArgs_set_error(_ptr, value); }
    }

    /// <summary>
    /// Why a generic method could not be closed when no overload matched; 0 otherwise.
    /// </summary>
    internal int generics_error
    {
        get { return ExecuteMethodArgs_get_generics_error(_ptr); }
        set { ExecuteMethodArgs_set_generics_error(_ptr, value); }
    }

    /// <summary>
    /// Builds a new LOCALP over the native args field on every call; there is no setter, so the
    /// argument block is reached only through this view.
    /// </summary>
    internal LOCALP args(Workspace workspace)
    {
        return new LOCALP(workspace, ExecuteMethodArgs_get_args(_ptr));
    }

    /// <summary>
    /// Stored as a GC handle like the other object fields; the unresolved handle is available
    /// through iargs_ptr.
    /// </summary>
    internal object? iargs
    {
        get { return GCHANDLE.Object<object?>(ExecuteMethodArgs_get_iargs(_ptr)); }
        set { ExecuteMethodArgs_set_iargs(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint iargs_ptr
    {
        get { return ExecuteMethodArgs_get_iargs(_ptr); }
    }

    internal object? byrefs
    {
        get { return GCHANDLE.Object<object?>(ExecuteMethodArgs_get_byrefs(_ptr)); }
        set { ExecuteMethodArgs_set_byrefs(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint byrefs_ptr
    {
        get { return ExecuteMethodArgs_get_byrefs(_ptr); }
    }

    /// <summary>
    /// Result slot held as a GC handle; the getter resolves it and irslt_ptr gives the raw handle.
    /// </summary>
    internal object? irslt
    {
        get { return GCHANDLE.Object<object?>(ExecuteMethodArgs_get_irslt(_ptr)); }
        set { ExecuteMethodArgs_set_irslt(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint irslt_ptr
    {
        get { return ExecuteMethodArgs_get_irslt(_ptr); }
    }
}

/// <summary>
/// Represents the arguments passed to a property accessor function.
/// </summary>
/// <param name="ptr">A pointer to the unmanaged `AccessPropertyArgs` structure.</param>
/// <remarks>
/// This structure mirrors {[AccessPropertyArgs_t]} in the C code.
/// </remarks>
internal class AccessPropertyArgs
{
    #region Pointer Resources
    /// <summary>
    /// Pointer to the unmanaged `AccessPropertyArgs` structure.
    /// </summary>
    private nint _ptr;

    /// <summary>
    /// Indicates whether the memory for the structure was allocated by this instance.
    /// </summary>
    private bool _allocated;

    /// <summary>
    /// Allocates memory for the unmanaged AccessPropertyArgs structure.
    /// </summary>
    /// <returns>Pointer to the allocated structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_allocate();

    /// <summary>
    /// Frees memory for the unmanaged AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Pointer to the freed structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_free(nint ptr);

    /// <summary>
    /// Gets the size of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Size of the structure in bytes.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_size(nint ptr);

    /// <summary>
    /// Sets the size of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Size to set in bytes.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_size(nint ptr, nint value);

    /// <summary>
    /// Gets the ID of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>ID of the structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_id(nint ptr);

    /// <summary>
    /// Sets the ID of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">ID to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_id(nint ptr, nint value);

    /// <summary>
    /// Gets the props pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Props pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_props(nint ptr);

    /// <summary>
    /// Sets the props pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Props pointer to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_props(nint ptr, nint value);

    /// <summary>
    /// Gets the prop pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Prop pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_prop(nint ptr);

    /// <summary>
    /// Sets the prop pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Prop pointer to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_prop(nint ptr, nint value);

    /// <summary>
    /// Gets the index of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Index of the structure.</returns>
    [DllImport("Host")]
    private static extern int AccessPropertyArgs_get_index(nint ptr);

    /// <summary>
    /// Sets the index of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Index to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_index(nint ptr, int value);

    /// <summary>
    /// Gets the args pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Args pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_args(nint ptr);

    /// <summary>
    /// Sets the args pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Args pointer to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_args(nint ptr, nint value);

    /// <summary>
    /// Gets the byrefs pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Byrefs pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_byrefs(nint ptr);

    /// <summary>
    /// Sets the byrefs pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">byrefs pointer to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_byrefs(nint ptr, nint value);

    /// <summary>
    /// Gets the rslt pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>rslt pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_rslt(nint ptr);

    /// <summary>
    /// Sets the rslt pointer of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">rslt to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_rslt(nint ptr, nint value);

    /// <summary>
    /// Gets the trslt of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Trslt of the structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_trslt(nint ptr);

    /// <summary>
    /// Sets the trslt of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Trslt to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_trslt(nint ptr, nint value);

    /// <summary>
    /// Gets the assign flag of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Assign flag of the structure.</returns>
    [DllImport("Host")]
    private static extern bool AccessPropertyArgs_get_assign(nint ptr);

    /// <summary>
    /// Sets the assign flag of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Assign flag to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_assign(nint ptr, bool value);

    /// <summary>
    /// Gets the indexable flag of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Indexable flag of the structure.</returns>
    [DllImport("Host")]
    private static extern bool AccessPropertyArgs_get_indexable(nint ptr);

    /// <summary>
    /// Sets the indexable flag of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Indexable flag to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_indexable(nint ptr, bool value);
    /// <summary>
    /// Gets the pargs cache of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>LOCALP pointer of the Pargs cache of the structure.</returns>
    [DllImport("Host")]
    private static extern nint AccessPropertyArgs_get_pargs(nint ptr);

    /// <summary>
    /// Gets the error of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Error of the structure.</returns>
    [DllImport("Host")]
    private static extern int AccessPropertyArgs_get_error(nint ptr);

    /// <summary>
    /// Sets the error of the AccessPropertyArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Error to set.</param>
    [DllImport("Host")]
    private static extern void AccessPropertyArgs_set_error(nint ptr, int value);

    /// <summary>
    /// Wraps a block the host owns, so _allocated stays false and the finalizer will never free it.
    /// </summary>
    internal AccessPropertyArgs(nint ptr)
    {
        _allocated = false;
        _ptr = ptr;
    }

    /// <summary>
    /// Allocates a block owned by this instance; it is freed only by the finalizer, so keep the
    /// wrapper reachable while native code uses ptr.
    /// </summary>
    internal AccessPropertyArgs()
    {
        _allocated = true;
        _ptr = AccessPropertyArgs_allocate();
    }

    /// <summary>
    /// Frees only blocks this instance allocated, never blocks passed in by the host.
    /// </summary>
    ~AccessPropertyArgs()
    {
        if (_allocated)
        {
            AccessPropertyArgs_free(_ptr);
        }
    }

    internal nint ptr { get { return _ptr; } }
    #endregion

    internal nint size
    {
        get { return AccessPropertyArgs_get_size(_ptr); }
        set { AccessPropertyArgs_set_size(_ptr, value); }
    }

    /// <summary>
    /// Object fields travel as GC handles: the setter stores a handle made from the value and the
    /// getter resolves it back.
    /// </summary>
    internal object? id
    {
        get { return GCHANDLE.Object<object?>(AccessPropertyArgs_get_id(_ptr)); }
        set { AccessPropertyArgs_set_id(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint id_ptr
    {
        get { return AccessPropertyArgs_get_id(_ptr); }
    }

    internal MemberCache? props
    {
        get { return GCHANDLE.Object<MemberCache?>(AccessPropertyArgs_get_props(_ptr)); }
        set { AccessPropertyArgs_set_props(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint props_ptr
    {
        get { return AccessPropertyArgs_get_props(_ptr); }
    }

    internal MethodBaseCache? prop
    {
        get { return GCHANDLE.Object<MethodBaseCache?>(AccessPropertyArgs_get_prop(_ptr)); }
        set { AccessPropertyArgs_set_prop(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint prop_ptr
    {
        get { return AccessPropertyArgs_get_prop(_ptr); }
    }

    internal int index
    {
        get { return AccessPropertyArgs_get_index(_ptr); }
        set { AccessPropertyArgs_set_index(_ptr, value); }
    }

    /// <summary>
    /// Unlike ExecuteMethodArgs, args here is a GC-handle object field with a setter, not a LOCALP
    /// view; the LOCALP view for this block is pargs.
    /// </summary>
    internal object? args
    {
        get { return GCHANDLE.Object<object?>(AccessPropertyArgs_get_args(_ptr)); }
        set { AccessPropertyArgs_set_args(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint args_ptr
    {
        get { return AccessPropertyArgs_get_args(_ptr); }
    }

    internal object? byrefs
    {
        get { return GCHANDLE.Object<object?>(AccessPropertyArgs_get_byrefs(_ptr)); }
        set { AccessPropertyArgs_set_byrefs(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint byrefs_ptr
    {
        get { return AccessPropertyArgs_get_byrefs(_ptr); }
    }

    /// <summary>
    /// Result slot held as a GC handle; rslt_ptr returns the stored handle unresolved.
    /// </summary>
    internal object? rslt
    {
        get { return GCHANDLE.Object<object?>(AccessPropertyArgs_get_rslt(_ptr)); }
        set { AccessPropertyArgs_set_rslt(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint rslt_ptr
    {
        get { return AccessPropertyArgs_get_rslt(_ptr); }
    }

    internal object? trslt
    {
        get { return GCHANDLE.Object<object?>(AccessPropertyArgs_get_trslt(_ptr)); }
        set { AccessPropertyArgs_set_trslt(_ptr, GCHANDLE.Create(value)); }
    }

    internal nint trslt_ptr
    {
        get { return AccessPropertyArgs_get_trslt(_ptr); }
    }

    /// <summary>
    /// Boolean flag marshalled directly by the platform invoke layer, with no handle conversion.
    /// </summary>
    internal bool assign
    {
        get { return AccessPropertyArgs_get_assign(_ptr); }
        set { AccessPropertyArgs_set_assign(_ptr, value); }
    }

    internal bool indexable
    {
        get { return AccessPropertyArgs_get_indexable(_ptr); }
        set { AccessPropertyArgs_set_indexable(_ptr, value); }
    }

    /// <summary>
    /// Builds a new LOCALP over the native pargs field on every call; there is no setter for this
    /// field.
    /// </summary>
    internal LOCALP pargs(Workspace workspace)
    {
        return new LOCALP(workspace, AccessPropertyArgs_get_pargs(_ptr));
    }

    internal int error
    {
        get { return AccessPropertyArgs_get_error(_ptr); }
        set { AccessPropertyArgs_set_error(_ptr, value); }
    }
}

/// <summary>
/// Represents the arguments passed to requests for info
/// </summary>
/// <param name="ptr">A pointer to the unmanaged `GetMethodDisplayFormArgs` structure.</param>
/// <remarks>
/// Mostly for mirroring the pargs string representation of things.
/// </remarks>
internal class GetMethodDisplayFormArgs
{
    #region Pointer Resources
    /// <summary>
    /// Pointer to the unmanaged `GetMethodDisplayFormArgs` structure.
    /// </summary>
    private nint _ptr;

    /// <summary>
    /// Indicates whether the memory for the structure was allocated by this instance.
    /// </summary>
    private bool _allocated;

    /// <summary>
    /// Allocates memory for the unmanaged GetMethodDisplayFormArgs structure.
    /// </summary>
    [DllImport("Host")]
    private static extern nint GetMethodDisplayFormArgs_allocate();

    /// <summary>
    /// Frees memory for the unmanaged GetMethodDisplayFormArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    [DllImport("Host")]
    private static extern nint GetMethodDisplayFormArgs_free(nint ptr);

    /// <summary>
    /// Gets the size of the GetMethodDisplayFormArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Size of the structure in bytes.</returns>
    [DllImport("Host")]
    private static extern nint GetMethodDisplayFormArgs_get_size(nint ptr);

    /// <summary>
    /// Sets the size of the GetMethodDisplayFormArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Size to set in bytes.</param>
    [DllImport("Host")]
    private static extern void GetMethodDisplayFormArgs_set_size(nint ptr, nint value);

    /// <summary>
    /// Gets the methods pointer of the GetMethodDisplayFormArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <returns>Methods pointer of the structure.</returns>
    [DllImport("Host")]
    private static extern nint GetMethodDisplayFormArgs_get_methods(nint ptr);

    /// <summary>
    /// Sets the methods pointer of the GetMethodDisplayFormArgs structure.
    /// </summary>
    /// <param name="ptr">Pointer to the structure.</param>
    /// <param name="value">Methods pointer to set.</param>
    [DllImport("Host")]
    private static extern void GetMethodDisplayFormArgs_set_methods(nint ptr, nint value);

    [DllImport("Host")]
    private static extern nint GetMethodDisplayFormArgs_get_rslt(nint ptr);

    /// <summary>
    /// Wraps a block the host owns, so _allocated stays false and the finalizer will never free it;
    /// the host must keep the block valid for as long as this wrapper is used.
    /// </summary>
    internal GetMethodDisplayFormArgs(nint ptr)
    {
        _allocated = false;
        _ptr = ptr;
    }

    /// <summary>
    /// Allocates a block owned by this instance; it is freed only by the finalizer, so the wrapper
    /// must stay reachable while native code still reads the block through ptr.
    /// </summary>
    internal GetMethodDisplayFormArgs()
    {
        _allocated = true;
        _ptr = GetMethodDisplayFormArgs_allocate();
    }

    /// <summary>
    /// Frees only blocks this instance allocated, so a wrapper built over a host pointer never
    /// releases memory it does not own.
    /// </summary>
    ~GetMethodDisplayFormArgs()
    {
        if (_allocated)
        {
            GetMethodDisplayFormArgs_free(_ptr);
        }
    }

    /// <summary>
    /// Hands out the raw address with no ownership change; if this wrapper is collected and it
    /// allocated the block, the address becomes invalid.
    /// </summary>
    internal nint ptr { get { return _ptr; } }
    #endregion

    internal nint size
    {
        get { return GetMethodDisplayFormArgs_get_size(_ptr); }
        set { GetMethodDisplayFormArgs_set_size(_ptr, value); }
    }

    /// <summary>
    /// Read and write go through a GC handle stored in the native field, so reading back resolves
    /// the handle to the cached object rather than copying it.
    /// </summary>
    internal MemberCache? methods
    {
        get { return GCHANDLE.Object<MemberCache?>(GetMethodDisplayFormArgs_get_methods(_ptr)); }
        set { GetMethodDisplayFormArgs_set_methods(_ptr, GCHANDLE.Create(value)); }
    }

    /// <summary>
    /// Returns the stored handle value itself, without resolving it to an object, so callers can
    /// test or pass it on as is.
    /// </summary>
    internal nint methods_ptr
    {
        get { return GetMethodDisplayFormArgs_get_methods(_ptr); }
    }

    /// <summary>
    /// Builds a new LOCALP over the field on every call; the wrapper keeps no cached instance, so
    /// each call reflects the current native field.
    /// </summary>
    internal LOCALP rslt(Workspace workspace)
    {
        return new LOCALP(workspace, GetMethodDisplayFormArgs_get_rslt(_ptr));
    }
}
