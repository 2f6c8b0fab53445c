/*
 * Builds a collectible dynamic assembly for an APL workspace being exported, keeping one
 * NamespaceBuilder per namespace name. On finalization it embeds the saved workspace file as an
 * assembly attribute, writes the assembly to disk and writes an MSBuild include file next to it.
 * Callers get the builder as a GC handle from NewWorkspace, call NewNamespace for each namespace,
 * and finish with FinalizeWorkspace. Settings come from the WORKSPACEINFO and BOUNDINFO wrappers
 * read in the constructor. Clean, FinalizeWorkspace and NewNamespace catch exceptions and pass
 * them to Reporter, so none escape.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using Telsalin.CoreBridge.ExportStructs;

namespace Telsalin.CoreBridge.Export
{
	internal class WorkspaceBuilder
	{
		/// <summary>
		/// Lets a Comment overload write several lines between one pair of XML comment markers.
		/// </summary>
		private delegate void comment_writer_delegate(System.IO.StreamWriter include);

		#region Attributes

		WORKSPACEINFO							workspaceinfo_;
		BOUNDINFO								boundinfo_;

		AssemblyName							assemblyName_;
		string									assembly_;
		internal Reporter						reporter_;

		internal Workspace						workspace_;
		internal AssemblyBuilder				assemblyBuilder_;
		internal ModuleBuilder					moduleBuilder_;
		internal bool							multihost_;
		internal bool							debug_;

		internal nint							ptrs_;

		// This data-structure records all namespaces which are being converted to
		// .Net code.

		internal Dictionary<string, NamespaceBuilder>	namespacedictionary_;

		#endregion

		/// <summary>
		/// Returns ENONE when there is no file to delete as well as when deletion succeeds.
		/// </summary>
		internal Error Clean()
		{
			try
			{
				if (File.Exists(assembly_))
				{
					File.Delete(assembly_);
				}
			}
			catch (System.Exception e)
			{
				reporter_.Exception(e);

				return Error.EEXCEPTION;
			}

			return Error.ENONE;
		}

		internal WorkspaceBuilder(Workspace workspace, nint um_args, nint ptrs)
		{
			workspaceinfo_ = new WORKSPACEINFO(um_args);
			boundinfo_ = new BOUNDINFO(workspaceinfo_.bInfo);

			multihost_ = boundinfo_.flags.HasFlag(EngineFlags.ENGINE_F_MULTIHOST);
			// Debug mode is on whenever the runtime flag is absent.
			debug_ =
				!boundinfo_.flags.HasFlag(EngineFlags.ENGINE_F_RUNTIME);

			namespacedictionary_ = new Dictionary<string, NamespaceBuilder>(10);

			workspace_ = workspace;
			reporter_ = new Reporter(workspace);
			assembly_ = boundinfo_.sexe;
			ptrs_ = ptrs;

			assemblyName_ = new AssemblyName();

			// Without an output path the assembly gets a fixed in-memory name; otherwise
			// "/out/app.dll" becomes "/out/app" and then "app".
			if (string.IsNullOrEmpty(assembly_))
				assemblyName_.Name = "TelsalinActiveWorkspace";
			else
				assemblyName_.Name = Path.GetFileName(Path.ChangeExtension(assembly_, null));

			// RunAndCollect lets the runtime unload the assembly once nothing references it.
			assemblyBuilder_ = AssemblyBuilder.DefineDynamicAssembly
				(assemblyName_, AssemblyBuilderAccess.RunAndCollect);

			moduleBuilder_ = assemblyBuilder_.DefineDynamicModule(assemblyName_.Name + "_module");
		}

		/// <summary>
		/// Names are matched with the default ordinal, case-sensitive comparison. A known name
		/// keeps its builder and state and only gets a fresh NAMESPACEINFO for the new arguments.
		/// </summary>
		internal NamespaceBuilder FindNamespaceBuilder(nint um_args)
		{
			NAMESPACEINFO ninfo = new NAMESPACEINFO(um_args);
			string fullname = ninfo.name;

			if (namespacedictionary_.TryGetValue(fullname, out var nsb))
			{
				nsb.namespaceinfo_ = new NAMESPACEINFO(um_args);
			}

			else
			{
				nsb = new NamespaceBuilder(this, ninfo);
				namespacedictionary_.Add(fullname, nsb);
			}

			return nsb;
		}

		/// <summary>
		/// Attaches a WorkspaceAttribute built from the raw bytes, so the workspace content travels
		/// in the emitted assembly's metadata.
		/// </summary>
		static void AddWorkspaceAttribute(AssemblyBuilder ass, byte[] ws)
		{
			Type[]
				parameters = new Type[] { typeof(byte[]) };
			object[]
				args = new object[] { ws };
			Type
				type = typeof(WorkspaceAttribute);
			ConstructorInfo
				ci = type.GetConstructor(parameters);
			CustomAttributeBuilder
				cab = new CustomAttributeBuilder(ci, args);
			ass.SetCustomAttribute(cab);
		}

		/// <summary>
		/// Reads the whole workspace file into memory before attaching it.
		/// </summary>
		void AddWorkspaceResource(string wsid)
		{
			var
				iostream = File.Open(wsid, FileMode.Open, FileAccess.Read);
			int
				length = (int)iostream.Length;
			byte[]
				workspace = new byte[length];

			iostream.Read(workspace, 0, length);
			iostream.Close();

			AddWorkspaceAttribute(assemblyBuilder_, workspace);
		}

		/// <summary>
		/// This overload puts the markers on their own lines; the string overload writes the
		/// marker, text and closing marker on a single line.
		/// </summary>
		void Comment(System.IO.StreamWriter include, comment_writer_delegate content)
		{
			// comment header

			include.WriteLine("<!--");

			// comment content

			content(include);

			// comment footer
			
			include.WriteLine("-->");
		}

		void Comment(System.IO.StreamWriter include, string content)
		{
			// comment header

			include.Write("<!-- ");

			include.Write(content);

			// comment footer
			
			include.WriteLine(" -->");
		}

		/// <summary>
		/// Writes "&lt;full sexe path&gt;.csproj", so "C:\out\app.dll" gives
		/// "C:\out\app.dll.csproj". The TelsalinBinDir and AssemblyDir properties defined first are
		/// referenced later through $(...) in the HintPath and Content items.
		/// </summary>
		internal void CreateProjectInclude()
		{
			string
				p = System.IO.Path.GetFullPath(boundinfo_.sexe),
				IncludeFullName = p + ".csproj";

			System.IO.StreamWriter include = File.CreateText(IncludeFullName);

			Comment(include, delegate(System.IO.StreamWriter include)
			{
				include.WriteLine("This file was created by Telsalin Version " +
					this.workspace_.VersionString + " on " + System.DateTime.Now.ToString());
				include.WriteLine();
				include.WriteLine("To use this assembly add the following to your project file (*.csproj)");
				include.WriteLine();
				include.WriteLine("<Import Project=\"" + IncludeFullName + "\"/>");
			});
			include.WriteLine();

			include.WriteLine("<Project>");
			include.WriteLine();

			// 1. global properties

			include.WriteLine("\t<PropertyGroup>");
			include.WriteLine();

			Comment(include, "location of \"telsalin\" binaries");

			include.WriteLine("\t\t<TelsalinBinDir>" + CoreBridge.Location + "</TelsalinBinDir>");
			include.WriteLine();

			Comment(include, "location of created APL assembly");

			// AssemblyDir is the directory of the output path, where the generated assembly is
			// expected under its assembly name plus ".dll".
			include.WriteLine("\t\t<AssemblyDir>" + System.IO.Path.GetDirectoryName(p) + "</AssemblyDir>");
			include.WriteLine();

			include.WriteLine("\t</PropertyGroup>");
			include.WriteLine();

			// 2.  project references

			include.WriteLine("\t<ItemGroup>");

			// all platforms

			include.WriteLine("\t\t<Reference Include=\"" + assemblyName_.ToString() + "\" HintPath=\"$(AssemblyDir)/" + assemblyName_.ToString() + ".dll\"/>");
			include.WriteLine("\t\t<Reference Include=\"bridge\" HintPath=\"$(TelsalinBinDir)/Telsalin.Net.Bridge.dll\"/>");
			include.WriteLine();

			Comment(include, "all platforms (via wildcard)");

			// Wildcard Content items copy the matching native host libraries into the consuming
			// project's output directory.
			include.WriteLine("\t\t<Content Include=\"$(TelsalinBinDir)/Telsalin.Net.bridge.Host*.dll\" CopyToOutputDirectory=\"PreserveNewest\"/>");
			include.WriteLine();

			Comment(include, "all platforms");

			include.WriteLine("\t\t<PackageReference Include=\"System.Configuration.ConfigurationManager\" Version=\"6.0.0\" />");
			include.WriteLine();

			Comment(include, "Windows");

			include.WriteLine("\t\t<Content Include=\"$(TelsalinBinDir)/telsalin190_64*.dll\" CopyToOutputDirectory=\"PreserveNewest\"/>");
			include.WriteLine("\t\t<Content Include=\"$(TelsalinBinDir)/*nethost.dll\" CopyToOutputDirectory=\"PreserveNewest\"/>");
			include.WriteLine();

			Comment(include, "Linux");
			
			include.WriteLine("\t\t<Content Include=\"$(TelsalinBinDir)/telsalin190_64*.so\" CopyToOutputDirectory=\"PreserveNewest\"/>");
			include.WriteLine("\t\t<Content Include=\"$(TelsalinBinDir)/*nethost.so\" CopyToOutputDirectory=\"PreserveNewest\"/>");
			include.WriteLine();

			Comment(include, "OSX");

			include.WriteLine("\t\t<Content Include=\"$(TelsalinBinDir)/telsalin190_64*.dylib\" CopyToOutputDirectory=\"PreserveNewest\"/>");
			include.WriteLine("\t\t<Content Include=\"$(TelsalinBinDir)/*nethost.dylib\" CopyToOutputDirectory=\"PreserveNewest\"/>");
			include.WriteLine();

			// 3. Footer

			include.WriteLine("\t</ItemGroup>");
			include.WriteLine("</Project>");
			include.Close();
		}

		/// <summary>
		/// The attribute is attached before Tools.GenerateAssembly gets the builder, and the
		/// include file is written afterwards. Nothing is written when there is no output path.
		/// </summary>
		internal void FinalizeWorkspace()
		{
			try
			{
				if (!string.IsNullOrEmpty(assembly_))
				{
					AddWorkspaceResource(boundinfo_.stmpws);
				
					Tools.GenerateAssembly(assemblyBuilder_, assembly_);
					
					CreateProjectInclude();
				}
			}
			catch (System.Exception e)
			{
				reporter_.Exception(e);
			}
		}

		/// <summary>
		/// Returns zero if lookup or handle creation fails; the failure is only reported.
		/// </summary>
		internal nint NewNamespace(nint um_args)
		{
			nint returnvalue = IntPtr.Zero;

			try
			{
				NamespaceBuilder nsb = FindNamespaceBuilder(um_args);

				returnvalue = GCHANDLE.Create(nsb);
			}
			catch (System.Exception e)
			{
				reporter_.Exception(e);
			}

			return returnvalue;
		}

		/// <summary>
		/// The builder is created and dropped at once; constructor exceptions are not caught here.
		/// </summary>
		public static int NewCoreExe(Workspace workspace, nint um_args, nint ptrs)
		{
			WorkspaceBuilder wsb = new WorkspaceBuilder(workspace, um_args, ptrs);

			// N.B. if that didn't work, wsb objects gets collected.

			return (int)Error.ENONE;
		}

		/// <summary>
		/// Previously emitted libraries are offered for unloading before a new builder exists.
		/// </summary>
		public static nint NewWorkspace(Workspace workspace, nint um_args, nint ptrs)
		{
			CoreBridge.AttemptToUnloadEmittedLibraries();

			nint returnvalue = IntPtr.Zero;

			WorkspaceBuilder wsb = new WorkspaceBuilder(workspace, um_args, ptrs);

			Error ret = Error.ENONE;

			// N.B. if this didn't work, wsb objects gets collected.

			if (ret == Error.ENONE)
			{
				// The GC handle is what keeps the builder alive after the local reference is
				// cleared below.
				returnvalue = GCHANDLE.Create(wsb);
			}

			wsb = null;

			return returnvalue;
		}
	} // class WorkspaceBuilder
} // Telsalin.CoreBridge.Export
