/*
 * Wraps five native structures from the Host library so managed code can read and write their
 * fields through exported getter and setter functions. Each wrapper holds a raw pointer and either
 * adopts one supplied by the caller or allocates a fresh structure, and its finalizer frees the
 * structure only in the second case. Nothing is cached on the managed side, so every property
 * access calls into Host and sees values written there at once. Strings cross as wide-character
 * pointers through Interop.wchar_t, managed objects as handles from GCHANDLE, and fields that need
 * a Workspace come back as LOCALP wrappers.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Telsalin.CoreBridge.ExportStructs
{
	/// <summary>
	/// Wrapper for the Host namespace-info structure that carries plain scalars and strings, two
	/// managed objects stored as GC handles (an assembly list and a base Type), and two LOCALP
	/// views that have no setters here.
	/// </summary>
	class NAMESPACEINFO
	{
		/// <summary>
		/// CharSet.Unicode changes nothing in these signatures because every string crosses as a
		/// raw nint; the properties below do the conversion explicitly through Interop.wchar_t.
		/// </summary>
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_allocate();
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_free(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_ws(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_ws(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_ns(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_ns(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_ass(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_ass(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_cls(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_qusing(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern int NAMESPACEINFO_get_idx(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_idx(nint ptr, int value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern int NAMESPACEINFO_get_flags(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_flags(nint ptr, int value);
		/// <summary>
		/// A bool return or argument in DllImport is marshalled as a 4-byte integer by default, so
		/// the Host getter and setter have to use that width.
		/// </summary>
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern bool NAMESPACEINFO_get_is_interface(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_is_interface(nint ptr, bool value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_name(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_name(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_baseclass(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_baseclass(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_interfaces(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_interfaces(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_file(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_file(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_basetype(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_basetype(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NAMESPACEINFO_get_genericTypeParameters(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NAMESPACEINFO_set_genericTypeParameters(nint ptr, nint value);
		/// <summary>
		/// Only the constructors assign _ptr, so every accessor targets the same Host structure for
		/// the wrapper's whole lifetime.
		/// </summary>
		private nint _ptr;
		/// <summary>
		/// Records ownership: true only when this wrapper created the structure, which is the only
		/// case in which the finalizer frees it.
		/// </summary>
		private bool _allocated;
		/// <summary>
		/// Adopts an existing pointer without taking ownership, so whoever allocated the structure
		/// stays responsible for its lifetime, and this wrapper must not be used after that
		/// structure is gone.
		/// </summary>
		internal NAMESPACEINFO(nint ptr) {
			_allocated = false;
			_ptr = ptr;
		}
		/// <summary>
		/// Allocates a new structure in Host and owns it until finalization.
		/// </summary>
		internal NAMESPACEINFO() {
			_allocated = true;
			_ptr = NAMESPACEINFO_allocate();
		}
		/// <summary>
		/// Runs on the finalizer thread at an unpredictable time, so an owning wrapper has to stay
		/// reachable while native code still uses its ptr, or the structure can be freed underneath
		/// that code.
		/// </summary>
		~NAMESPACEINFO() {
			if (_allocated) {
				NAMESPACEINFO_free(_ptr);
			}
		}

		/// <summary>
		/// Raw structure pointer for passing this record to other Host calls; reading it does not
		/// transfer ownership.
		/// </summary>
		internal nint ptr { get { return _ptr; } }
		internal nint ws{
			get { return NAMESPACEINFO_get_ws(_ptr); }
			set { NAMESPACEINFO_set_ws(_ptr, value); }
		}
		internal nint ns{
			get { return NAMESPACEINFO_get_ns(_ptr); }
			set { NAMESPACEINFO_set_ns(_ptr, value); }
		}
		/// <summary>
		/// The field stores a GC handle rather than the list itself: the setter creates a new
		/// handle from value, and the getter resolves whatever handle is stored back into a
		/// List&lt;Assembly&gt;.
		/// </summary>
		internal List<Assembly> ass{
			get { return GCHANDLE.Object <List<Assembly>>(NAMESPACEINFO_get_ass(_ptr)); }
			set { NAMESPACEINFO_set_ass(_ptr, GCHANDLE.Create(value)); }
		}
		/// <summary>
		/// Returns the stored handle as a plain number without resolving it, for callers that need
		/// the handle itself rather than the list.
		/// </summary>
		internal nint ass_ptr { get { return NAMESPACEINFO_get_ass(_ptr); } }
		/// <summary>
		/// Each call wraps the pointer currently in the field, together with the given workspace,
		/// in a new LOCALP; with no setter, this side only reads cls and qusing.
		/// </summary>
		internal LOCALP cls(Workspace workspace) { return new LOCALP(workspace, NAMESPACEINFO_get_cls(_ptr)); }
		internal LOCALP qusing(Workspace workspace) { return new LOCALP(workspace, NAMESPACEINFO_get_qusing(_ptr)); }
		internal int idx{
			get { return NAMESPACEINFO_get_idx(_ptr); }
			set { NAMESPACEINFO_set_idx(_ptr, value); }
		}
		internal int flags{
			get { return NAMESPACEINFO_get_flags(_ptr); }
			set { NAMESPACEINFO_set_flags(_ptr, value); }
		}
		internal bool is_interface{
			get { return NAMESPACEINFO_get_is_interface(_ptr); }
			set { NAMESPACEINFO_set_is_interface(_ptr, value); }
		}
		/// <summary>
		/// Every read builds a new managed string from the wide-character pointer in the field;
		/// every write hands Host the pointer that Interop.wchar_t.FromString produces for value.
		/// </summary>
		internal string name{
			get { return Interop.wchar_t.ToString(NAMESPACEINFO_get_name(_ptr)); }
			set { NAMESPACEINFO_set_name(_ptr, Interop.wchar_t.FromString(value)); }
		}
		internal string baseclass{
			get { return Interop.wchar_t.ToString(NAMESPACEINFO_get_baseclass(_ptr)); }
			set { NAMESPACEINFO_set_baseclass(_ptr, Interop.wchar_t.FromString(value)); }
		}
		internal string interfaces{
			get { return Interop.wchar_t.ToString(NAMESPACEINFO_get_interfaces(_ptr)); }
			set { NAMESPACEINFO_set_interfaces(_ptr, Interop.wchar_t.FromString(value)); }
		}
		internal string file{
			get { return Interop.wchar_t.ToString(NAMESPACEINFO_get_file(_ptr)); }
			set { NAMESPACEINFO_set_file(_ptr, Interop.wchar_t.FromString(value)); }
		}
		/// <summary>
		/// Handled like ass: the setter stores a handle from GCHANDLE.Create and the getter
		/// resolves it back to a Type.
		/// </summary>
		internal Type basetype{
			get { return GCHANDLE.Object <Type>(NAMESPACEINFO_get_basetype(_ptr)); }
			set { NAMESPACEINFO_set_basetype(_ptr, GCHANDLE.Create(value)); }
		}
		internal string genericTypeParameters{
			get { return Interop.wchar_t.ToString(NAMESPACEINFO_get_genericTypeParameters(_ptr)); }
			set { NAMESPACEINFO_set_genericTypeParameters(_ptr, Interop.wchar_t.FromString(value)); }
		}
	}
	/// <summary>
	/// Minimal wrapper over the Host workspace-info structure with two pointer-sized fields,
	/// following the same ownership rule as NAMESPACEINFO.
	/// </summary>
	class WORKSPACEINFO
	{
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint WORKSPACEINFO_allocate();
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint WORKSPACEINFO_free(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint WORKSPACEINFO_get_size(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void WORKSPACEINFO_set_size(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint WORKSPACEINFO_get_bInfo(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void WORKSPACEINFO_set_bInfo(nint ptr, nint value);
		private nint _ptr;
		private bool _allocated;
		internal WORKSPACEINFO(nint ptr) {
			_allocated = false;
			_ptr = ptr;
		}
		internal WORKSPACEINFO() {
			_allocated = true;
			_ptr = WORKSPACEINFO_allocate();
		}
		~WORKSPACEINFO() {
			if (_allocated) {
				WORKSPACEINFO_free(_ptr);
			}
		}

		internal nint ptr { get { return _ptr; } }
		/// <summary>
		/// The field is nint, so it is 4 bytes in a 32-bit process and 8 in a 64-bit one, matching
		/// the declared native signature.
		/// </summary>
		internal nint size{
			get { return WORKSPACEINFO_get_size(_ptr); }
			set { WORKSPACEINFO_set_size(_ptr, value); }
		}
		internal nint bInfo{
			get { return WORKSPACEINFO_get_bInfo(_ptr); }
			set { WORKSPACEINFO_set_bInfo(_ptr, value); }
		}
	}
	/// <summary>
	/// Host function descriptor. The flags use CALLFLAGS directly as the marshalled type, so that
	/// enum's underlying type has to match the host's field width.
	/// </summary>
	class FUNCTIONINFO
	{
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint FUNCTIONINFO_allocate();
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint FUNCTIONINFO_free(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint FUNCTIONINFO_get_size(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void FUNCTIONINFO_set_size(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint FUNCTIONINFO_get_external_name(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void FUNCTIONINFO_set_external_name(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint FUNCTIONINFO_get_internal_name(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void FUNCTIONINFO_set_internal_name(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint FUNCTIONINFO_get_args(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern CALLFLAGS FUNCTIONINFO_get_flags(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void FUNCTIONINFO_set_flags(nint ptr, CALLFLAGS value);
		/// <summary>
		/// Same ownership pair as the other wrappers: only the allocating constructor sets
		/// _allocated, and the finalizer frees only in that case.
		/// </summary>
		private nint _ptr;
		private bool _allocated;
		internal FUNCTIONINFO(nint ptr) {
			_allocated = false;
			_ptr = ptr;
		}
		internal FUNCTIONINFO() {
			_allocated = true;
			_ptr = FUNCTIONINFO_allocate();
		}
		~FUNCTIONINFO() {
			if (_allocated) {
				FUNCTIONINFO_free(_ptr);
			}
		}

		internal nint ptr { get { return _ptr; } }
		internal nint size{
			get { return FUNCTIONINFO_get_size(_ptr); }
			set { FUNCTIONINFO_set_size(_ptr, value); }
		}
		internal string external_name{
			get { return Interop.wchar_t.ToString(FUNCTIONINFO_get_external_name(_ptr)); }
			set { FUNCTIONINFO_set_external_name(_ptr, Interop.wchar_t.FromString(value)); }
		}
		internal string internal_name{
			get { return Interop.wchar_t.ToString(FUNCTIONINFO_get_internal_name(_ptr)); }
			set { FUNCTIONINFO_set_internal_name(_ptr, Interop.wchar_t.FromString(value)); }
		}
		/// <summary>
		/// Read-only view: each call returns a fresh LOCALP over the current args field pointer,
		/// bound to the supplied workspace.
		/// </summary>
		internal LOCALP args(Workspace workspace) { return new LOCALP(workspace, FUNCTIONINFO_get_args(_ptr)); }
		internal CALLFLAGS flags{
			get { return FUNCTIONINFO_get_flags(_ptr); }
			set { FUNCTIONINFO_set_flags(_ptr, value); }
		}
	}
	/// <summary>
	/// Wrapper for the Host field-info structure, in which name, size and flags can be written,
	/// while type, trigger and value are read-only LOCALP views created per call with a
	/// caller-supplied Workspace.
	/// </summary>
	class NETFIELDINFO
	{
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NETFIELDINFO_allocate();
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NETFIELDINFO_free(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NETFIELDINFO_get_size(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NETFIELDINFO_set_size(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NETFIELDINFO_get_name(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NETFIELDINFO_set_name(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NETFIELDINFO_get_type(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NETFIELDINFO_get_trigger(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint NETFIELDINFO_get_value(nint ptr);
		/// <summary>
		/// The flags marshal directly as CALLFLAGS, as in FUNCTIONINFO, so the same width rule
		/// applies to this field.
		/// </summary>
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern CALLFLAGS NETFIELDINFO_get_flags(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void NETFIELDINFO_set_flags(nint ptr, CALLFLAGS value);
		private nint _ptr;
		private bool _allocated;
		internal NETFIELDINFO(nint ptr) {
			_allocated = false;
			_ptr = ptr;
		}
		internal NETFIELDINFO() {
			_allocated = true;
			_ptr = NETFIELDINFO_allocate();
		}
		~NETFIELDINFO() {
			if (_allocated) {
				NETFIELDINFO_free(_ptr);
			}
		}

		internal nint ptr { get { return _ptr; } }
		internal nint size{
			get { return NETFIELDINFO_get_size(_ptr); }
			set { NETFIELDINFO_set_size(_ptr, value); }
		}
		internal string name{
			get { return Interop.wchar_t.ToString(NETFIELDINFO_get_name(_ptr)); }
			set { NETFIELDINFO_set_name(_ptr, Interop.wchar_t.FromString(value)); }
		}
		internal LOCALP type(Workspace workspace) { return new LOCALP(workspace, NETFIELDINFO_get_type(_ptr)); }
		internal LOCALP trigger(Workspace workspace) { return new LOCALP(workspace, NETFIELDINFO_get_trigger(_ptr)); }
		/// <summary>
		/// Because a new LOCALP is made per call, two calls give two wrapper objects over the same
		/// native pointer.
		/// </summary>
		internal LOCALP value(Workspace workspace) { return new LOCALP(workspace, NETFIELDINFO_get_value(_ptr)); }
		internal CALLFLAGS flags{
			get { return NETFIELDINFO_get_flags(_ptr); }
			set { NETFIELDINFO_set_flags(_ptr, value); }
		}
	}
	/// <summary>
	/// Wrapper for the Host TelsalinLoad structure, which holds strings and scalars, three managed
	/// objects stored as GC handles (an assembly, a type and a base type), a write-only byte
	/// buffer, an isolation setting and a raw thunks pointer.
	/// </summary>
	class TelsalinLoad
	{
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_allocate();
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_free(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_size(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_size(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_ws(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_ws(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern int TelsalinLoad_get_len(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_len(nint ptr, int value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_ass(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_ass(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_type(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_type(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_basetype(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_basetype(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_wsid(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_wsid(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_name(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_name(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_adname(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_adname(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern ISOLATION TelsalinLoad_get_isolation(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_isolation(nint ptr, ISOLATION value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern int TelsalinLoad_get_idx_class(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_idx_class(nint ptr, int value);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern nint TelsalinLoad_get_thunks(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode)]
		static extern void TelsalinLoad_set_thunks(nint ptr, nint value);
		private nint _ptr;
		private bool _allocated;
		/// <summary>
		/// Adopting constructor: the finalizer leaves this pointer alone because _allocated stays
		/// false.
		/// </summary>
		internal TelsalinLoad(nint ptr) {
			_allocated = false;
			_ptr = ptr;
		}
		internal TelsalinLoad() {
			_allocated = true;
			_ptr = TelsalinLoad_allocate();
		}
		~TelsalinLoad() {
			if (_allocated) {
				TelsalinLoad_free(_ptr);
			}
		}

		internal nint ptr { get { return _ptr; } }
		internal nint size{
			get { return TelsalinLoad_get_size(_ptr); }
			set { TelsalinLoad_set_size(_ptr, value); }
		}
		/// <summary>
		/// ws is write-only: Interop.ByteArray turns the array into a native pointer that is stored
		/// in the field, and no getter reads it back as bytes.
		/// </summary>
		internal byte[] ws{
			set { TelsalinLoad_set_ws(_ptr, Interop.ByteArray(value)); }
		}
		/// <summary>
		/// len is a 32-bit int in the signature, unlike the pointer-sized size field.
		/// </summary>
		internal int len{
			get { return TelsalinLoad_get_len(_ptr); }
			set { TelsalinLoad_set_len(_ptr, value); }
		}
		/// <summary>
		/// Holds a single Assembly handle, unlike NAMESPACEINFO.ass, which holds a
		/// List&lt;Assembly&gt;.
		/// </summary>
		internal Assembly ass{
			get { return GCHANDLE.Object <Assembly>(TelsalinLoad_get_ass(_ptr)); }
			set { TelsalinLoad_set_ass(_ptr, GCHANDLE.Create(value)); }
		}
		/// <summary>
		/// The *_ptr readers return the stored handle values unresolved, so a caller can pass them
		/// on to Host without materializing the managed object.
		/// </summary>
		internal nint ass_ptr { get { return TelsalinLoad_get_ass(_ptr); } }
		/// <summary>
		/// Declared Type?, so callers must handle a null result when the stored handle is resolved.
		/// </summary>
		internal Type? type{
			get { return GCHANDLE.Object <Type?>(TelsalinLoad_get_type(_ptr)); }
			set { TelsalinLoad_set_type(_ptr, GCHANDLE.Create(value)); }
		}
		internal nint type_ptr { get { return TelsalinLoad_get_type(_ptr); } }
		internal Type? basetype{
			get { return GCHANDLE.Object <Type?>(TelsalinLoad_get_basetype(_ptr)); }
			set { TelsalinLoad_set_basetype(_ptr, GCHANDLE.Create(value)); }
		}
		internal nint basetype_ptr { get { return TelsalinLoad_get_basetype(_ptr); } }
		internal string wsid{
			get { return Interop.wchar_t.ToString(TelsalinLoad_get_wsid(_ptr)); }
			set { TelsalinLoad_set_wsid(_ptr, Interop.wchar_t.FromString(value)); }
		}
		internal string name{
			get { return Interop.wchar_t.ToString(TelsalinLoad_get_name(_ptr)); }
			set { TelsalinLoad_set_name(_ptr, Interop.wchar_t.FromString(value)); }
		}
		internal string adname{
			get { return Interop.wchar_t.ToString(TelsalinLoad_get_adname(_ptr)); }
			set { TelsalinLoad_set_adname(_ptr, Interop.wchar_t.FromString(value)); }
		}
		/// <summary>
		/// Marshalled directly as the ISOLATION enum, so, like CALLFLAGS above, its underlying type
		/// has to match the width of the Host field.
		/// </summary>
		internal ISOLATION isolation{
			get { return TelsalinLoad_get_isolation(_ptr); }
			set { TelsalinLoad_set_isolation(_ptr, value); }
		}
		internal int idx_class{
			get { return TelsalinLoad_get_idx_class(_ptr); }
			set { TelsalinLoad_set_idx_class(_ptr, value); }
		}
		/// <summary>
		/// Passed through as a raw pointer with no conversion, so this wrapper never reads or
		/// changes what it points to.
		/// </summary>
		internal nint thunks{
			get { return TelsalinLoad_get_thunks(_ptr); }
			set { TelsalinLoad_set_thunks(_ptr, value); }
		}
	}
}
