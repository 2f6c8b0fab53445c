/*
 * Wraps a native BOUNDINFO structure, exposing each field as a property whose getter and setter
 * call exported accessors in the "Host" library. An instance either wraps a pointer owned
 * elsewhere, as WorkspaceBuilder does with workspaceinfo_.bInfo, or allocates its own structure;
 * the finalizer frees only the latter. String fields cross as raw pointers converted with
 * Interop.wchar_t. No value is cached, so every read and write reaches native memory.
 */
using System;
using System.Runtime.InteropServices;


namespace Telsalin.CoreBridge.ExportStructs
{
	class BOUNDINFO
	{
		#region wrappers

		/// <summary>
		/// CharSet only affects string and char marshalling, and every string here crosses as an
		/// nint, so it changes nothing for these signatures.
		/// </summary>
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_allocate")]
		private static extern nint BOUNDINFO_allocate();
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_free")]
		private static extern nint BOUNDINFO_free(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_stmpws")]
		private static extern nint BOUNDINFO_get_stmpws(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_stmpws")]
		private static extern void BOUNDINFO_set_stmpws(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_sexe")]
		private static extern nint BOUNDINFO_get_sexe(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_sexe")]
		private static extern void BOUNDINFO_set_sexe(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_sresource")]
		private static extern nint BOUNDINFO_get_sresource(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_sresource")]
		private static extern void BOUNDINFO_set_sresource(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_scmdline")]
		private static extern nint BOUNDINFO_get_scmdline(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_scmdline")]
		private static extern void BOUNDINFO_set_scmdline(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_sicon")]
		private static extern nint BOUNDINFO_get_sicon(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_sicon")]
		private static extern void BOUNDINFO_set_sicon(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_ssignkey")]
		private static extern nint BOUNDINFO_get_ssignkey(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_ssignkey")]
		private static extern void BOUNDINFO_set_ssignkey(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_ssigntool")]
		private static extern nint BOUNDINFO_get_ssigntool(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_ssigntool")]
		private static extern void BOUNDINFO_set_ssigntool(nint ptr, nint value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_flags")]
		private static extern EngineFlags BOUNDINFO_get_flags(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_flags")]
		private static extern void BOUNDINFO_set_flags(nint ptr, EngineFlags value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_eval_duration")]
		private static extern int BOUNDINFO_get_eval_duration(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_eval_duration")]
		private static extern void BOUNDINFO_set_eval_duration(nint ptr, int value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_isolation")]
		private static extern ISOLATION BOUNDINFO_get_isolation(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_isolation")]
		private static extern void BOUNDINFO_set_isolation(nint ptr, ISOLATION value);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_get_unicode")]
		private static extern int BOUNDINFO_get_unicode(nint ptr);
		[DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "BOUNDINFO_set_unicode")]
		private static extern void BOUNDINFO_set_unicode(nint ptr, int value);

		#endregion

		/// <summary>
		/// Address of the native structure; every accessor passes it as the first argument.
		/// </summary>
		private nint
			_ptr;
		/// <summary>
		/// True only when this instance allocated the structure and must free it.
		/// </summary>
		private bool
			_allocated;

		/// <summary>
		/// Borrows the pointer: the finalizer will not free it, so the native side keeps ownership
		/// and sets its lifetime.
		/// </summary>
		internal BOUNDINFO(nint ptr)
		{
			_allocated = false;
			_ptr = ptr;
		}

		/// <summary>
		/// Allocates a structure that this instance owns for its whole life.
		/// </summary>
		internal BOUNDINFO()
		{
			_allocated = true;
			_ptr = BOUNDINFO_allocate();
		}

		/// <summary>
		/// Runs on the finalizer thread when the wrapper is collected, so an owned structure has no
		/// deterministic release point.
		/// </summary>
		~BOUNDINFO()
		{
			if (_allocated)
			{
				BOUNDINFO_free(_ptr);
			}
		}

		/// <summary>
		/// Raw address, for passing the same structure back to native calls.
		/// </summary>
		internal nint
			ptr { get { return _ptr; }}

		/// <summary>
		/// Getter converts the returned wchar_t pointer to a string; setter hands over a native
		/// copy made by FromString. WorkspaceBuilder reads this as the workspace file to embed.
		/// </summary>
		internal string
			stmpws
			{
				get { return Interop.wchar_t.ToString(BOUNDINFO_get_stmpws(_ptr)); }
				set { BOUNDINFO_set_stmpws(_ptr, Interop.wchar_t.FromString(value)); }
			}
		/// <summary>
		/// Output assembly path; WorkspaceBuilder uses an empty value to choose an in-memory
		/// assembly and skip writing files.
		/// </summary>
		internal string
			sexe
			{
				get { return Interop.wchar_t.ToString(BOUNDINFO_get_sexe(_ptr)); }
				set { BOUNDINFO_set_sexe(_ptr, Interop.wchar_t.FromString(value)); }
			}
		internal string
			sresource
			{
				get { return Interop.wchar_t.ToString(BOUNDINFO_get_sresource(_ptr)); }
				set { BOUNDINFO_set_sresource(_ptr, Interop.wchar_t.FromString(value)); }
			}
		internal string
			scmdline
			{
				get { return Interop.wchar_t.ToString(BOUNDINFO_get_scmdline(_ptr)); }
				set { BOUNDINFO_set_scmdline(_ptr, Interop.wchar_t.FromString(value)); }
			}
		internal string
			sicon
			{
				get { return Interop.wchar_t.ToString(BOUNDINFO_get_sicon(_ptr)); }
				set { BOUNDINFO_set_sicon(_ptr, Interop.wchar_t.FromString(value)); }
			}
		internal string
			ssignkey
			{
				get { return Interop.wchar_t.ToString(BOUNDINFO_get_ssignkey(_ptr)); }
				set { BOUNDINFO_set_ssignkey(_ptr, Interop.wchar_t.FromString(value)); }
			}
		internal string
			ssigntool
			{
				get { return Interop.wchar_t.ToString(BOUNDINFO_get_ssigntool(_ptr)); }
				set { BOUNDINFO_set_ssigntool(_ptr, Interop.wchar_t.FromString(value)); }
			}
		/// <summary>
		/// Marshalled as the enum's underlying integer; WorkspaceBuilder tests ENGINE_F_MULTIHOST
		/// and ENGINE_F_RUNTIME here.
		/// </summary>
		internal EngineFlags
			flags
			{
				get { return BOUNDINFO_get_flags(_ptr); }
				set { BOUNDINFO_set_flags(_ptr, value); }
			}
		/// <summary>
		/// Plain integer field, read and written directly on each access.
		/// </summary>
		internal int
			eval_duration
			{
				get { return BOUNDINFO_get_eval_duration(_ptr); }
				set { BOUNDINFO_set_eval_duration(_ptr, value); }
			}
		/// <summary>
		/// Enum field marshalled by value like flags.
		/// </summary>
		internal ISOLATION
			isolation
			{
				get { return BOUNDINFO_get_isolation(_ptr); }
				set { BOUNDINFO_set_isolation(_ptr, value); }
			}
		/// <summary>
		/// Integer field, passed through unchanged in both directions.
		/// </summary>
		internal int
			unicode
			{
				get { return BOUNDINFO_get_unicode(_ptr); }
				set { BOUNDINFO_set_unicode(_ptr, value); }
			}
		}
}
