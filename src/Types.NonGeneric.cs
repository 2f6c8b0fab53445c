/*
 * Reflection helpers for code completion and type lookup. They take assemblies, types and objects
 * from handles resolved by GCHANDLE, search exported types, members, constructors and class
 * hierarchies, and hand results back through LOCALP or through new handles. Completion search and
 * member listing both build distinct, sorted name sequences and return how many there are. Member,
 * constructor and event lookups go through MemberCache.Find, and FindMembers supplies the search
 * for IsMember.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Telsalin.CoreBridge;

static class Types {
	/// <summary>
	/// Returns the next dotted segment after the typed prefix for the first using that matches. For
	/// example, with using "System" and prefix "Coll", System.Collections.ArrayList gives
	/// "Collections". An empty using means the prefix alone is matched. Generic types, nested types
	/// and non-matching types give null.
	/// </summary>
	static string GetAutoCompleteText(System.Type t, string[] usings, string prefix) {
		if (t.IsGenericType || t.IsNested)
			return null;
		var n = t.FullName;
		foreach (var u in usings) {
			string p = u.Length == 0 ? prefix : (u + '.' + prefix);
			// Index just past the prefix's last dot, so the part of the prefix already typed is
			// kept in the result.
			var from = p.LastIndexOf('.') + 1;
			if (n.StartsWith(p)) {
				n = n.Substring(from);
				var dot = n.IndexOf('.');
				if (dot > -1)
					n = n.Remove(dot);
				return n;
			}
		}
		return null;
	}

	/// <summary>
	/// ac is a handle to a List&lt;Assembly&gt;, and qusing holds the using namespaces separated by
	/// double quotes. Any exception during the search returns 0 for the whole call.
	/// </summary>
	public static int SenseSearch(Workspace workspace, nint ac, nint lp, string qusing, string sp) {
		try {
			var assemblies = (List<Assembly>) GCHANDLE.Object(ac);
			var usings = qusing.Split('"');
			// Distinct collapses the many types that share one namespace segment into a single
			// entry before sorting.
			var results = from s in (from a in assemblies
									 from t in a.GetExportedTypes()
									 let r = GetAutoCompleteText(t, usings, sp)
									 where !string.IsNullOrEmpty(r)
									 select r).Distinct()
			orderby s
			select s;

			// results is a deferred query, so each Count call and the enumeration run the search
			// again.
			new LOCALP(workspace, lp).stringstopock(results, results.Count());
			return results.Count();
		} catch (Exception) {
			return 0;
		}
	}

	/// <summary>
	/// Drops special-name fields, methods and properties, such as property accessors and operator
	/// methods. Every other member kind passes.
	/// </summary>
	static bool IsValidMember(MemberInfo m, string sp) {
		bool special = false;
		switch (m.MemberType) {
		case MemberTypes.Field:
			special = ((FieldInfo) m).IsSpecialName;
			break;
		case MemberTypes.Method:
			special = ((MethodInfo) m).IsSpecialName;
			break;
		case MemberTypes.Property:
			special = ((PropertyInfo) m).IsSpecialName;
			break;
		}
		return !special; 
	}

	/// <summary>
	/// classes is a bit mask: 8 selects methods, 4 fields and properties, 256 events. Public static
	/// members across the hierarchy are always searched. Instance members are added only when the
	/// handle resolves to an object. Appending '*' makes Type.FilterName match by prefix.
	/// </summary>
	public static int GetMembers(Workspace workspace, nint handle, nint type, nint lp, int classes, int NonPublic, string sp) {
		var (obj, objtype) = GCHANDLE.GetObjectAndType(handle, type);
		var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;

		MemberTypes mtypes = 0;
		if ((classes & 8) != 0)
			mtypes |= MemberTypes.Method;

		if ((classes & 4) != 0)
			mtypes |= MemberTypes.Field | MemberTypes.Property;

		if ((classes & 256) != 0)
			mtypes |= MemberTypes.Event;

		if (obj is not null)
			flags |= BindingFlags.Instance;


		var results = from s in (from m in objtype!.FindMembers(mtypes, flags, Type.FilterName, sp + '*')
								 where IsValidMember(m, sp)
								 select m.Name).Distinct()
		orderby s
		select s;

		new LOCALP(workspace, lp).stringstopock(results, results.Count());
		return results.Count();
	}

	/// <summary>
	/// Returns true as soon as any exported type's full name starts with name plus a dot. An
	/// assembly whose type listing throws is skipped.
	/// </summary>
	public static bool IsNamespace(Workspace workspace, nint ac, string name) {
		var assemblies = (List<Assembly>) GCHANDLE.Object(ac);
		string ns_name = name + '.';

		foreach (var assembly in assemblies) {
			try {
				var results = from t in assembly.GetExportedTypes()
							  where t.FullName.StartsWith(ns_name)
							  select t;

				if (results.Count() != 0) {
					return true;
				}
			} catch { }
		}
		return false;
	}

	/// <summary>
	/// The first assembly whose GetType finds the exact full name wins. An exception ends the whole
	/// search and gives null.
	/// </summary>
	public static System.Type? IsType(List<Assembly> assemblies, string name) {
		try {
			foreach (var a in assemblies) {
				var atype = a.GetType(name);
				if (atype != null) {
					return atype!;
				}
			}
		} catch { }
		return null;
	}

	public static System.Type? GetTypeOf(nint ac, string name) {
		var assemblies = (List<Assembly>) GCHANDLE.Object(ac);
		return IsType(assemblies, name);
	}

	/// <summary>
	/// On success, a handle to the Type is written into handle and 1 is returned.
	/// </summary>
	public static int IsType(Workspace workspace, nint ac, string name, nint handle) {
		var atype = GetTypeOf(ac, name);
		if (atype != null) {
			GCHANDLE.CreateIn(atype, handle);
			return 1;
		}

		return 0;
	}

	static void ClearPtr(nint ptr) {
		if (IntPtr.Zero != ptr)
			Marshal.WriteIntPtr(ptr, IntPtr.Zero);
	}

	/// <summary>
	/// Public constructors are cached under the key ":.ctor:" and returned as a new handle to the
	/// cache entry.
	/// </summary>
	public static nint GetConstructors(Workspace workspace, nint type, nint flags) {
		var t = (System.Type) GCHANDLE.Object(type);
		var info = MemberCache.Find(t, ":.ctor:", (t, _, _) => t.GetConstructors());

		return GCHANDLE.Create(info!);
	}

	/// <summary>
	/// Matches the exact name. FlattenHierarchy is added only when there is no object, so inherited
	/// statics are found only in that case.
	/// </summary>
	public static MemberInfo[] FindMembers(System.Type type, object? obj, string name) {
		// Find a Field, Method, or Property

		var flags = BindingFlags.Static | BindingFlags.Public;

		if (obj != null)
			flags |= BindingFlags.Instance;
		else
			flags |= BindingFlags.FlattenHierarchy;

		var result = type.FindMembers(MemberTypes.Field | MemberTypes.Method | MemberTypes.Property,
									  flags, Type.FilterName, name);
		return result;
	}

	/// <summary>
	/// Both outputs are reset first, so on failure p_list is zero and p_fsyn is 0. Returns the
	/// member's class code, or 10 plus a handle when the name is a public nested type, or 0.
	/// </summary>
	public static int IsMember(Workspace workspace, nint handle, nint type, string name, nint p_fsyn, nint p_list, int iflags) {
		int result = 0;
		try {
			ClearPtr(p_list);
			p_fsyn.WriteInt32(0);

			var (obj, objtype) = GCHANDLE.GetObjectAndType(handle, type);
			var info = MemberCache.Find(objtype!, obj, name, iflags, FindMembers);

			if (info != null) {
				GCHANDLE.CreateIn(info, p_list);
				p_fsyn.WriteInt32((int) info.MemberSyntax);
				result = info.MemberClass;
			} else {
				var t = objtype!.GetNestedType(name);
				if (t != null) {
					GCHANDLE.CreateIn(t, p_list);
					result = 10;
				}
			}
		} catch (Exception) {
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Returns 1 only for a non-zero handle whose type has a public instance event with that name.
	/// </summary>
	internal static int NameIsEvent(Workspace workspace, nint handle, nint type, string event_name) {
		MemberCache? info_ = null;

		if (IntPtr.Zero != handle) {
			var (_, objtype) = GCHANDLE.GetObjectAndType(handle, type);
			info_ = MemberCache.Find(objtype!, event_name,
									 (t, _, n) => t.FindMembers(MemberTypes.Event, BindingFlags.Instance |
															BindingFlags.Public, Type.FilterName, n));
		}

		return info_ != null ? 1 : 0;
	}

	/// <summary>
	/// The first pass counts the base chain, and the second fills hier from t up to Object; a class
	/// deriving directly from Object gives n = 2. Row j holds the class at index 0, followed by its
	/// interfaces. Any exception yields EDOMAIN.
	/// </summary>
	internal static int GetClassTree(Workspace workspace, nint obj, nint type, nint plp) {
		var ecode = Error.ENONE;
		try {
			var (_, t) = GCHANDLE.GetObjectAndType(obj, type);
			int n = 0;
			LOCALP lp = new LOCALP(workspace, plp);

			var x = t;
			while (x is not null) {
				n++;  // the height of the class tree
				x = x.BaseType;
			}

			var hier = new System.Type[n];
			int i = 0;
			x = t;
			while (x is not null) {
				hier[i++] = x; // class hierarchy goes in an array
				x = x.BaseType;
			}

			lp.mkarray(ELTYPE.APLPNTR, n);
			for (int j = 0; j < n; j++) {
				var interfaces = hier[j].GetInterfaces();
				lp.mkarray(ELTYPE.APLPNTR, 1 + interfaces.Length, j);
				lp.objtopock(hier[j], null, 0, j);

				for (i = 0; i < interfaces.Length; i++)
					lp.objtopock(interfaces[i], null, i + 1, j);
			}
		} catch (Exception) {
			ecode = Error.EDOMAIN;
		}

		return (int) ecode;
	}

	/// <summary>
	/// Only the text before the first comma of each using is taken as the namespace. For example,
	/// "System.Text, x" with "StringBuilder" tries System.Text.StringBuilder. If nothing matches,
	/// Type.GetType(partial) is tried as a last resort.
	/// </summary>
	internal static (string? full, System.Type? type) ResolveType(Export.Reporter reporter, Assembly[] assemblies, string[] Using, string partial) {
		Type? type;
		if (!string.IsNullOrEmpty(partial)) {
			foreach (var referencedNamespace in Using) {
				var parts = referencedNamespace.Split(",");
				var ns = (parts.Length == 0) ? referencedNamespace : parts[0];
				var full = ns + ((ns.Length == 0) ? "" : ".") + partial;

				foreach (var assembly in assemblies) {
					if (null != (type = assembly.GetType(full))) {
						reporter.Info($"Type \"{partial}\" resolved to {full}");
						return (full, type);
					}
				}
			}
		}

		if (null != (type = System.Type.GetType(partial))) {
			reporter.Info($"Type \"{partial}\" resolved to {partial}");
			return (partial, type);
		}

		reporter.Error($"Could not resolve Type \"{partial}\"");
		return (null, null);
	}

	internal static ExportStructs.TypeFlags GetTypeFlags(Type? t) {
		ExportStructs.TypeFlags tf = 0;
		if (t != null) {
			if (t.IsInterface) tf |= ExportStructs.TypeFlags.DOTNET_ISINTERFACE;
			if (t.IsSealed) tf |= ExportStructs.TypeFlags.DOTNET_ISSEALED;
		}
		return tf;
	}

	/// <summary>
	/// An AmbiguousMatchException means overloads exist, so the name counts as found. Any other
	/// exception gives false.
	/// </summary>
	internal static bool IsInterfaceMethod(Type t, string name) {
		bool result = false;
		try {
			var m = t.GetMethod(name);
			result = m != null;
		} catch (Exception e) {
			if (e is AmbiguousMatchException) {
				result = true;
			}
		} return result;
	}

	internal static int FindOverrideTargets(Type t, object asms, LOCALP fn) {
		var assemblies = (List<Assembly>) asms;

		return 0;
	}

	/// <summary>
	/// With a parent type, only its public nested types are searched. Otherwise the name is looked
	/// up as a full name across the assemblies.
	/// </summary>
	public static System.Type? GetMyType(Workspace workspace, System.Type? pType, List<Assembly> ass, string name) {
		Type? t;
		if (pType != null) {
			t = pType.GetNestedType(name);
		} else {
			t = Types.IsType(ass, name);
		}
		return t;
	}
}
