/*
 * Builds the members of a runtime-emitted type from function records read out of the workspace,
 * then emits IL that forwards every call back into the interpreter. A Function reads one named
 * entry: its flags, property names, base-constructor arguments and optional interface. It then
 * hands its chain of overloads to Overload. Each Overload resolves its result and parameter types
 * and defines a MethodBuilder up front, except for constructors; later, Export fills in the
 * signature and body. Generated bodies push the ToTelsalin instance, the instance index, the
 * arguments (boxed, or wrapped in ByRef when passed by reference) and the expected result type,
 * call ToTelsalin.Call, then convert the result and copy by-reference values back.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using Telsalin.CoreBridge.ExportStructs;


namespace Telsalin.CoreBridge.Export
{
  /// <summary>
  /// One interpreter function exposed on the type being built, holding the settings shared by all
  /// of its overloads.
  /// </summary>
  class Function
  {
    /// <summary>
    /// Describes one parameter or the result of an overload: its name, the type name as written,
    /// and the resolved Type, which is a by-reference type when by_ref_ is set.
    /// </summary>
    internal class Parameter
    {
      internal string Name_ = null;
      internal string TypeName_ = null;
      internal Type Type_ = null;

      internal bool is_result_;
      internal bool by_ref_ = false;

      /// <summary>
      /// Each parameter occupies two consecutive pockets in its record, the name then the type
      /// name, so pocket index*2 holds the name and index*2+1 the type.
      /// </summary>
      static int  NPTRS = 2;      //Names.Count, TypeNames.Count

      internal static int ParamCount(LNS lns)
      {
        // A null record means no parameters; otherwise PCOUNT is halved, so a PCOUNT of 6 gives 3
        // parameters.
        return (lns == null) ? 0 : lns.PCOUNT / NPTRS;
      }

      /// <summary>
      /// Used by the empty Overload: a result defaults to void, while a non-result leaves Type_
      /// null.
      /// </summary>
      internal Parameter(bool is_result)
      {
        if (is_result_ = is_result)  Type_ = typeof(void);
      }

      /// <summary>
      /// Reads parameter index from the record. Parameter 1 with PCOUNT 6 takes its name from
      /// pocket 2 and its type name from pocket 3, and a missing name becomes the internal name
      /// built from "param_1". Types resolve through the overload so that its generic parameters
      /// are visible.
      /// </summary>
      internal Parameter(Overload overload, LNS lns, int index, bool is_result)
      {
        is_result_ = is_result;

        if (lns != null)
        {
          POCKET namePocket = lns.PocketAt(index * NPTRS);
          Name_ = (namePocket != null) ? (string)namePocket : Tools.InternalName("param_" + index);//always a string

          ArgFlags flags = (ArgFlags)lns.ValueAt(index);

          string TypeName = (string)lns.PocketAt(1 + index * NPTRS);

          (TypeName_, Type_) = overload.ResolveType (TypeName);

          // by_ref_ follows the resolved type, so a by-reference parameter arises only when the
          // type name resolves to a by-reference type.
          by_ref_ = Type_.IsByRef;
        }
        else
        {
          // With no record, the result stays void and a plain parameter keeps a null name and
          // type.
          if (is_result_) Type_ = typeof(void);
        }
      }

      /// <summary>
      /// Results print only their type name; parameters print the type then the name, as in "int
      /// count".
      /// </summary>
      public override string ToString()
      {
        var sb = new StringBuilder();
        sb.Append(TypeName_);
        if (!is_result_)
          sb.Append(" " + Name_);
        return sb.ToString();
      }
    }

    internal string Name_;
    internal Overload Overloads;
    Assembly[] Assemblies_;
    string[] Using_;
    /// <summary>
    /// Property names and base-constructor arguments are read once per function and copied into
    /// each overload.
    /// </summary>
    string PropNames_;
    string BaseConstructorArgs_;
    CALLFLAGS Flags_;
    /// <summary>
    /// The owning namespace builder; its type builder receives every method and constructor defined
    /// here.
    /// </summary>
    NamespaceBuilder namespace_;

    /// <summary>
    /// Record slots read below: value 1 holds the flags, pocket 0 the base-constructor arguments,
    /// pocket 1 the first overload, pocket 3 the property names and pocket 4 a saved interface.
    /// Flags and names must be set before the overloads are built, because each Overload
    /// constructor copies them from this object.
    /// </summary>
    internal Function(NamespaceBuilder parentnamespace, Assembly[] Assemblies, string[] Using, string name, IntPtr info)
    {
      Name_ = name;
      namespace_ = parentnamespace;

      LNS lns = new LNS(new LOCALP(namespace_.workspace_, info).p);

      Using_ = Using;
      Assemblies_ = Assemblies;

      Flags_ = (CALLFLAGS)lns.ValueAt(1);
      POCKET props = lns.PocketAt(3);
      PropNames_ = (props != null) ? (string)props : null;

      POCKET base_ctor = lns.PocketAt(0);
      // A missing base-constructor argument string becomes empty.
      BaseConstructorArgs_ = (base_ctor == null) ? "" : (string)base_ctor;

      Type iface =  null;

      var saved_interface = lns.PocketAt(4);
      if (saved_interface != null)
      {
        iface = saved_interface.GetSavedInterface (parentnamespace);
      }
      // A method tied to an interface is accepted only if the class being built already lists that
      // interface; otherwise construction throws.
      if (iface != null)
      {
        bool IsAmongInterfaces = false;
        foreach (Type i in parentnamespace.typeBuilder_.GetInterfaces())
          if (i == iface)
            IsAmongInterfaces = true;

        if (IsAmongInterfaces == false)
          throw new Exception("Method's interface is not one of the interfaces this class implements");
      }

      Overloads = Overload.FromPocket(this, iface, lns.PocketAt(1));
    }

    /// <summary>
    /// One signature of a function, and a record reader in its own right. Pocket 0 holds the result
    /// record, 1 the parameters, 2 an optional external name and 3 optional generic parameter
    /// names, and Link gives the next overload.
    /// </summary>
    internal class Overload : LNS
    {
      internal Parameter Rslt_;
      internal Parameter[] Parameters_;
      internal string ExternalName_;
      internal string InternalName_;
      internal Function Function_;
      internal CALLFLAGS Flags_;
      internal string PropNames_;
      internal string BaseConstructorArgs_;
      internal bool shared_, virtual_, override_, protected_, constructor_, class_constructor_, web_method_, interface_fn_, setter_, getter_, indexer_;
      Type interface_type_;
      internal MethodBuilder fnBuilder_;

      internal string [] genericParameterNames_;
      internal GenericTypeParameterBuilder [] genericParameterTypes_;



      /// <summary>
      /// Empty overload with no parameters and a void result, enough for emitting the default type
      /// initializer.
      /// </summary>
      internal Overload() : base()
      {
        Parameters_ = new Parameter[0];
        Rslt_ = new Parameter(is_result: true);                   //void return value
      }

      /// <summary>
      /// Qualifies an interface member name. For "Ns.IFoo.Bar", the prefix "Ns.IFoo" is resolved
      /// through the namespace, which also records interface_type_, and ".Bar" is appended to the
      /// resolved name. The name is expected to contain a dot.
      /// </summary>
      string FullInterfaceName(string name)
      {
        int prefix_length = name.LastIndexOf('.');

        string prefix = name.Substring(0, prefix_length);

        string resolved_name;

        (resolved_name, interface_type_) = Function_.namespace_.ResolveType(prefix);
        resolved_name += name.Substring(prefix_length);

        return resolved_name;
      }

      /// <summary>
      /// Resolves a type name in three steps: first this method's own generic parameters, then the
      /// enclosing type's generic parameters, then the namespace's general resolution. Generic
      /// parameter names come back unchanged as the resolved name.
      /// </summary>
      public (string ResolvedName, Type Type) ResolveType (string name)
      {
        Type type = null;

        // First of all, it may be a generic parameter name already populated in genericParameterNames_

        if (genericParameterNames_ != null)
        {
          int idx = Array.IndexOf (genericParameterNames_, name);
          if (idx != -1)
          {
            type = genericParameterTypes_[idx];
          }
        }

        // If we're still at it, maybe it's a generic parameter name of the namespace itself
        NamespaceBuilder ns = Function_.namespace_;
        if (type == null)
          type = ns.GetGenericParameter (name);

        if (type != null)
          return (name, type);
        else
          return ns.ResolveType (name);


      }

      /// <summary>
      /// Picks method attributes from the flags and defines the method with no signature yet;
      /// Export sets the return and parameter types later. FamANDAssem combined with Family has the
      /// same value as Public, so every method except the protected case is public.
      /// </summary>
      internal void CreateMethodBuilder(NamespaceBuilder nsBuilder)
      {
        MethodAttributes attributes;

        string name = ExternalName_;
        if (getter_ || setter_)
        {   //special name and attribute methods for getters and setters
          // Accessors are named get_X or set_X, keeping any interface qualifier, and are marked
          // SpecialName; they are static only when not virtual, override or interface.
          name = GetPropertyAccessorName(true);
          attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.SpecialName;
          if (virtual_ | override_ | interface_fn_)
            attributes |= MethodAttributes.Virtual;
          else if (shared_)
            attributes |= MethodAttributes.Static;
        }
        else if (protected_)
        {
          attributes = MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig;
        }
        else if (virtual_ | override_ | interface_fn_)
        {
          attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig;
        }
        else if (shared_)
        {
          attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static;
        }
        else
        {
          attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig;
        }

        // Members of an interface type have no body, so they must be abstract and virtual and take
        // their own slot.
        if (nsBuilder.typeBuilder_.IsInterface)
        {
          attributes |= MethodAttributes.NewSlot | MethodAttributes.Abstract | MethodAttributes.Virtual;
        }

        // Interface implementations are sealed and take a new slot; OverrideInterfaceMethod in
        // Export links them to the interface member.
        if (interface_fn_)
        {
          attributes |= MethodAttributes.Final | MethodAttributes.NewSlot;
        }

        fnBuilder_ = nsBuilder.typeBuilder_.DefineMethod(name, attributes);
      }

      /// <summary>
      /// Copies the function-level flags into individual booleans, works out the external name, and
      /// defines the method builder and its generic parameters. Only then does it resolve the
      /// result and parameter types. Generic parameters must be defined first, since ResolveType
      /// looks them up by name.
      /// </summary>
      public Overload(Function function, Type iface, POCKET p) : base(p)
      {
        Function_ = function;
        Flags_ = Function_.Flags_;

        BaseConstructorArgs_ = function.BaseConstructorArgs_;

        shared_ = Flags_.HasFlag(CALLFLAGS.OOF_SHARED);
        constructor_ = Flags_.HasFlag(CALLFLAGS.OOF_CTOR);
        class_constructor_ = Flags_.HasFlag(CALLFLAGS.OOF_CCTOR);
        setter_ = Flags_.HasFlag(CALLFLAGS.OOF_SETTER);
        getter_ = Flags_.HasFlag(CALLFLAGS.OOF_GETTER);
        indexer_ = Flags_.HasFlag(CALLFLAGS.OOF_INDEXER);
        virtual_ = Flags_.HasFlag(CALLFLAGS.OOF_VIRTUAL);
        override_ = Flags_.HasFlag(CALLFLAGS.OOF_OVERRIDE);
        protected_ = Flags_.HasFlag(CALLFLAGS.OOF_PROTECTED);
        interface_fn_ = Flags_.HasFlag(CALLFLAGS.OOF_INTERFACEFN);
        web_method_ = false;

        ExternalName_ = InternalName_ = Function_.Name_;
        interface_type_ = iface;
        var p1 = PocketAt(2);
        string mapping = (p1 != null) ? (string)p1 : null;
        // A mapping replaces the external name. For an interface method with no known interface
        // type, the mapping is qualified through FullInterfaceName, which also sets
        // interface_type_.
        if (mapping != null)
        {
          ExternalName_ = mapping;

          if (interface_fn_ && interface_type_ == null)
            ExternalName_ = FullInterfaceName(ExternalName_);
        }

        // Constructors are defined later by DefineConstructors, so they get no method builder.
        if (constructor_ == false)
        {
          CreateMethodBuilder(Function_.namespace_);
        }

        // Generic parameter names come from a string pocket of length bound.
        // DefineGenericParameters needs fnBuilder_, which CreateMethodBuilder has just made.
        POCKET generic_p = PocketAt(3);
        if (generic_p != null)
        {
          genericParameterNames_ = new string[generic_p.bound];
          for (int i = 0; i < generic_p.bound; i++)
          {
            genericParameterNames_[i] = generic_p.GetString(i);
          }
          genericParameterTypes_ = fnBuilder_.DefineGenericParameters (genericParameterNames_);
        }

        LNS lns = LNS.FromPocket(PocketAt(0));
        Rslt_ = new Parameter(this, lns, 0, is_result: true);
        // A result without a type name reads as void, or as nothing for a constructor.
        if (Rslt_.TypeName_ == null) Rslt_.TypeName_ = constructor_ ? "" : "void";

        lns = LNS.FromPocket(PocketAt(1));
        int npar = Parameter.ParamCount(lns);
        Parameters_ = new Parameter[npar];
        for (int i = 0; i < npar; i++)
          Parameters_[i] = new Parameter(this, lns, i, is_result: false);

        PropNames_ = Function_.PropNames_;
      }

      /// <summary>
      /// A null pocket ends the chain of overloads and yields null.
      /// </summary>
      internal static Overload FromPocket(Function function, System.Type iface, POCKET p)
      {
        return (p == null) ? null : new Overload(function, iface, p);
      }


      /// <summary>
      /// Builds the accessor name from the external name. For "IFoo.Bar" with getter_ set, the
      /// short name becomes "get_Bar", and with full it is "IFoo.get_Bar". With no dot, LastIndexOf
      /// gives -1, so the whole name is used and the qualifier is empty. A name that already has
      /// the prefix is left as is.
      /// </summary>
      string GetPropertyAccessorName(bool full)
      {
        int prefix_length = ExternalName_.LastIndexOf('.');
        string name = ExternalName_.Substring(prefix_length + 1);

        if (setter_ && !name.StartsWith("set_"))
        {
          name = "set_" + name;
        }
        if (getter_ && !name.StartsWith("get_"))
        {
          name = "get_" + name;
        }
        if (full)
        {
          string qualifier = ExternalName_.Substring (0, prefix_length + 1);
          name = qualifier + name;
        }

        return name;
      }

      /// <summary>
      /// Emits code that leaves the instance index on the stack. If the idx field is zero, the
      /// value comes from calling get_idx_ on this; otherwise the field itself is used.
      /// </summary>
      void EmitIDXGetterCall(NamespaceBuilder nsBuilder, ILGenerator IL)
      {
        Label nonzero = IL.DefineLabel();
        Label resume = IL.DefineLabel();

        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Ldfld, nsBuilder.idxBuilder_);
        IL.Emit(OpCodes.Ldc_I4_0);
        IL.Emit(OpCodes.Ceq);

        IL.Emit(OpCodes.Brtrue, nonzero);
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Ldfld, nsBuilder.idxBuilder_);
        IL.Emit(OpCodes.Br, resume);

        IL.MarkLabel(nonzero);
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Callvirt, nsBuilder.get_idx_);
        IL.MarkLabel(resume);
      }

      /// <summary>
      /// Finds the base type's implementation of IDisposable.Dispose through its interface map.
      /// Returns null when the base type is not disposable or the lookup throws.
      /// </summary>
      MethodInfo base_dispose(NamespaceBuilder nsBuilder)
      {
        MethodInfo disposer = null;

        if (typeof(IDisposable).IsAssignableFrom(nsBuilder.typeBuilder_.BaseType))
        {
          try
          {
            disposer = nsBuilder.typeBuilder_.BaseType.GetInterfaceMap(typeof(IDisposable)).TargetMethods[0];
          }
          catch (System.Exception) {}
        }

        return disposer;
      }
      bool base_disposes(NamespaceBuilder nsBuilder) => null != base_dispose(nsBuilder);

      /// <summary>
      /// Calls the base Dispose with a non-virtual call on this, so the generated Dispose does not
      /// dispatch back into itself.
      /// </summary>
      void InjectBaseDisposeCall(NamespaceBuilder nsBuilder, ILGenerator IL)
      {
        if (base_disposes(nsBuilder))
        {
          IL.Emit(OpCodes.Ldarg_0);
          IL.Emit(OpCodes.Call, base_dispose(nsBuilder));
        }
      }

      /// <summary>
      /// Emits ToTelsalin.InstanceDispose(idx, 1, disposed), drops its result, then sets the
      /// disposed field to 1; later forwarded calls pass this flag on to ToTelsalin.Call.
      /// </summary>
      void InjectInstanceDisposeCall(NamespaceBuilder nsBuilder, ILGenerator IL)
      {
        nsBuilder.EmitToTelsalinFieldGetter(IL, false);
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Ldfld, nsBuilder.idxBuilder_);
        IL.Emit(OpCodes.Ldc_I4, 1);
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Ldfld, nsBuilder.disposedBuilder_);
        IL.Emit(OpCodes.Call, typeof(ToTelsalin).GetMethod("InstanceDispose"));
        IL.Emit(OpCodes.Pop);
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Ldc_I4, 1);
        IL.Emit(OpCodes.Stfld, nsBuilder.disposedBuilder_);
      }

      void InjectSuppressFinalize (NamespaceBuilder nsBuilder, ILGenerator IL)
      {
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Call, typeof(System.GC).GetMethod("SuppressFinalize"));
      }


      /// <summary>
      /// Order in the generated Dispose: the base class first, then the interpreter instance, then
      /// finalization is suppressed.
      /// </summary>
      void InjectDisposeSequence (NamespaceBuilder nsBuilder, ILGenerator IL)
      {
        InjectBaseDisposeCall (nsBuilder, IL);
        InjectInstanceDisposeCall (nsBuilder, IL);
        InjectSuppressFinalize (nsBuilder, IL);
      }

      /// <summary>
      /// Defines a public constructor with the given types and names its parameters, marking
      /// by-reference ones In and Out. Position 0 is the return value, so parameter i is defined at
      /// i + 1.
      /// </summary>
      ConstructorBuilder DefineSingleConstructor (NamespaceBuilder nsBuilder, Type[] ArgTypes, bool and_interpreter)
      {
        ConstructorBuilder cbuilder = nsBuilder.typeBuilder_.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, ArgTypes);

        for (int i = 0; i < Parameters_.Length; i++)
        {
          string PName = Parameters_[i].Name_;

          ParameterBuilder pb = cbuilder.DefineParameter(i + 1,
                                               Parameters_[i].by_ref_ ? ParameterAttributes.Out | ParameterAttributes.In : ParameterAttributes.In,
                                               PName);
        }

        if (and_interpreter)
        {
          ParameterBuilder pb = cbuilder.DefineParameter(Parameters_.Length + 1, ParameterAttributes.In, "$Interpreter");
        }

        return cbuilder;
      }

      /// <summary>
      /// The type initializer does anything only when ptrs_ is zero. Without an interpreter
      /// argument, it stores ToTelsalin.Load(this type) in the static field; in both cases it then
      /// calls the shared-field initializer.
      /// </summary>
      internal void EmitClassConstructorBody (NamespaceBuilder nsBuilder, ILGenerator IL, string FnName, bool and_interpreter)
      {
        if (IntPtr.Zero == nsBuilder.workspace_builder_.ptrs_)
        {
          if (!and_interpreter)
          {
            Type tSelf = typeof(ToTelsalin);
            MethodInfo mGetTypeFromHandle = typeof(Type).GetMethod("GetTypeFromHandle", [typeof(RuntimeTypeHandle)]);
            MethodInfo mLoad = typeof(ToTelsalin).GetMethod("Load", [typeof(Type)]);
            MethodInfo mToString = typeof(object).GetMethod("ToString", Type.EmptyTypes);

            IL.Emit(OpCodes.Ldtoken, nsBuilder.typeBuilder_);
            IL.Emit(OpCodes.Call, mGetTypeFromHandle);
            IL.Emit(OpCodes.Call, mLoad);
            IL.Emit(OpCodes.Stsfld, nsBuilder.staticToTelsalinField_);

          }

          IL.Emit(OpCodes.Call, nsBuilder.initializeSharedFields_);
        }
      }

      /// <summary>
      /// Value types get no type initializer; other types get one holding the class constructor
      /// body and a return.
      /// </summary>
      internal void EmitDefaultClassConstructor (NamespaceBuilder nsBuilder, bool and_interpreter)
      {
        if (!nsBuilder.typeBuilder_.IsValueType)
        {
          var ctor_builder = nsBuilder.typeBuilder_.DefineTypeInitializer();
          var IL = ctor_builder.GetILGenerator();
          var overload = new Overload();
          overload.EmitClassConstructorBody(nsBuilder, IL, null, and_interpreter);
          IL.Emit(OpCodes.Ret);
        }
      }


      /// <summary>
      /// Emits the shared constructor body. With workspace pointers, a ToTelsalin is built from
      /// constant 64-bit values, the index template and the debug flag, and stored in the static
      /// field. Without pointers but with an interpreter argument, one is built from the assembly
      /// name, external name, debug flag, this type and the interpreter argument. Instance fields
      /// are then initialized, disposed is cleared and InstanceCreate assigns the idx field.
      /// </summary>
      void EmitConstructorBody (NamespaceBuilder nsBuilder, ILGenerator IL, int interpreter_arg_index)
      {
        Type tSelf = typeof(ToTelsalin);
        ConstructorInfo cSelf;
        MethodInfo mToString = typeof(object).GetMethod("ToString", Type.EmptyTypes);

        if (nsBuilder.workspace_builder_.ptrs_ != IntPtr.Zero)
        {
          Type[] staticToTelsalinConstructorParams = new[] { typeof(IntPtr), typeof(IntPtr), typeof(int), typeof(bool), typeof(WeakReferences) };
          cSelf = tSelf.GetConstructor(staticToTelsalinConstructorParams);

          IL.Emit(OpCodes.Ldc_I8, nsBuilder.workspace_builder_.workspace_.sdyalog.ToInt64());
          IL.Emit(OpCodes.Ldc_I8, nsBuilder.workspace_builder_.ptrs_.ToInt64());
          IL.Emit(OpCodes.Ldc_I4, nsBuilder.idxTemplate_);
          IL.Emit(OpCodes.Ldc_I4, nsBuilder.workspace_builder_.debug_ ? 1 : 0);
          IL.Emit(OpCodes.Ldnull); //no weak object references
          IL.Emit(OpCodes.Newobj, cSelf);
          IL.Emit(OpCodes.Stsfld, nsBuilder.staticToTelsalinField_);
        }
        else if (interpreter_arg_index >= 0)
        {
          Type[] toTelsalinConstructorParams = new[] { typeof(string), typeof(string), typeof(bool), typeof(Type), typeof(string), typeof(string), typeof(Interpreter) };

          cSelf = tSelf.GetConstructor (BindingFlags.Instance | BindingFlags.Public, toTelsalinConstructorParams);

          // EmitToTelsalinFieldSetter brackets the new ToTelsalin: phase 1 runs before its
          // arguments are pushed and phase 2 after Newobj.
          nsBuilder.EmitToTelsalinFieldSetter (IL, 1, interpreter_arg_index);

          IL.Emit(OpCodes.Ldstr, nsBuilder.workspace_builder_.assemblyBuilder_.GetName().Name);
          IL.Emit(OpCodes.Ldstr, ExternalName_);
          IL.Emit(OpCodes.Ldc_I4, nsBuilder.workspace_builder_.debug_ ? 1 : 0);
          IL.Emit(OpCodes.Ldtoken, nsBuilder.typeBuilder_);
          MethodInfo mGetTypeFromHandle = typeof(Type).GetMethod("GetTypeFromHandle", [typeof(RuntimeTypeHandle)]);
          IL.Emit(OpCodes.Call, mGetTypeFromHandle);
          IL.Emit(OpCodes.Ldnull);
          IL.Emit(OpCodes.Ldnull);
          IL.Emit(OpCodes.Ldarg, interpreter_arg_index);

          IL.Emit(OpCodes.Newobj, cSelf);
          nsBuilder.EmitToTelsalinFieldSetter(IL, 2, interpreter_arg_index);
        }

        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Call, nsBuilder.initializeInstanceFields_);

        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Ldc_I4, 0);
        IL.Emit(OpCodes.Stfld, nsBuilder.disposedBuilder_);


        nsBuilder.EmitToTelsalinFieldGetter(IL, false);
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Ldnull);
        IL.Emit(OpCodes.Call, tSelf.GetMethod("InstanceCreate"));
        IL.Emit(OpCodes.Stfld, nsBuilder.idxBuilder_);

      }


      /// <summary>
      /// With multihost set, two constructors are made. A public one takes the declared arguments
      /// and forwards them plus a null interpreter; a second one with an extra Interpreter
      /// parameter holds the body. With two arguments, the interpreter is argument 3, since
      /// argument 0 is this. The returned generator belongs to the constructor holding the body,
      /// and Export appends the forwarded call and return to it.
      /// </summary>
      internal ILGenerator DefineConstructors (NamespaceBuilder nsBuilder, Type[] ArgTypes, bool and_interpreter)
      {
        ILGenerator IL = null;
        int argnum = ArgTypes.Length;
        if (and_interpreter)
        {
          Type[] ArgTypesWithInterpreter = new Type[argnum + 1];
          ArgTypes.CopyTo(ArgTypesWithInterpreter, 0);
          ArgTypesWithInterpreter[argnum] = typeof(Interpreter);

          ConstructorBuilder CPublic = DefineSingleConstructor (nsBuilder, ArgTypes, and_interpreter: false);
          ConstructorBuilder CWithInterpreter = DefineSingleConstructor (nsBuilder, ArgTypesWithInterpreter, and_interpreter: true);


          IL = CPublic.GetILGenerator();
          IL.Emit(OpCodes.Ldarg, 0);
          for (int i = 0; i < argnum; i++) IL.Emit(OpCodes.Ldarg, i + 1);
          IL.Emit(OpCodes.Ldnull);
          IL.Emit(OpCodes.Call, CWithInterpreter);
          IL.Emit(OpCodes.Ret);

          IL = CWithInterpreter.GetILGenerator();
          if (!nsBuilder.is_value_type_)
            EmitBaseConstructor(nsBuilder.typeBuilder_, IL);
          EmitConstructorBody (nsBuilder, IL, argnum + 1);
        }
        else
        {
          ConstructorBuilder CPublic = DefineSingleConstructor(nsBuilder, ArgTypes, and_interpreter: false);

          IL = CPublic.GetILGenerator();

          if (!nsBuilder.is_value_type_)
            EmitBaseConstructor(nsBuilder.typeBuilder_, IL);
          EmitConstructorBody(nsBuilder, IL, -1);
        }
        return IL;
      }

      /// <summary>
      /// Applies to a virtual method that the base type also declares with the same argument types.
      /// It defines a non-virtual "$BASE" + name method that loads this and every argument (indices
      /// 0 to ArgTypes.Length) and calls the base method directly, giving a non-virtual route to
      /// the base implementation.
      /// </summary>
      void EmitBaseDefinitionCall(NamespaceBuilder nsBuilder, MethodBuilder fnBuilder, Type[] ArgTypes)
      {
        if ((fnBuilder.Attributes & MethodAttributes.Virtual) != 0)
        {
          BindingFlags binding = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
          MethodInfo baseMethod = nsBuilder.typeBuilder_.BaseType.GetMethod(fnBuilder.Name, binding, null, ArgTypes, null);
          if (baseMethod != null)
          {
            var idx = 0;
            string name = "$BASE" + fnBuilder.Name;

            MethodBuilder baseDefinition = nsBuilder.typeBuilder_.DefineMethod(name, fnBuilder.Attributes & ~MethodAttributes.Virtual, fnBuilder.ReturnType, ArgTypes);

            ILGenerator IL = baseDefinition.GetILGenerator();

            for (idx = 0; idx <= ArgTypes.Length; idx++)
              IL.Emit(OpCodes.Ldarg, idx);

            IL.Emit(OpCodes.Call, baseMethod);

            IL.Emit(OpCodes.Ret);
          }
        }
      }

      /// <summary>
      /// Calls the base type's parameterless constructor, public or not, when one exists. For an
      /// open generic base, the constructor is looked up on the generic definition and mapped back
      /// through TypeBuilder.GetConstructor. Returns whether a call was emitted.
      /// </summary>
      bool EmitBaseConstructor(TypeBuilder tb, ILGenerator IL)
      {
        Type baseType = tb.BaseType;
        if (baseType.ContainsGenericParameters)
        {
          baseType = baseType.GetGenericTypeDefinition();
        }
        Type[] baseConstructorArgTypes = new Type[0];
        var baseCtorFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // The call to Constructor must be done on the provisional constructor builder returned by GetConstructor
        ConstructorInfo baseCtor = baseType.GetConstructor(baseCtorFlags, null, baseConstructorArgTypes, null);
        if (baseCtor != null && baseCtor.ContainsGenericParameters)
        {
          baseCtor = TypeBuilder.GetConstructor(tb.BaseType, baseCtor);
        }

        if (baseCtor != null)
        {
          IL.Emit(OpCodes.Ldarg_0);                        // push "this"
          IL.Emit(OpCodes.Call, baseCtor);
        }
        return baseCtor != null;
      }

      /// <summary>
      /// Public parameterless constructor. Value types return at once; other types call the base
      /// constructor, then run the shared constructor body without an interpreter argument.
      /// </summary>
      internal void EmitDefaultConstructor(NamespaceBuilder nsBuilder)
      {
        ILGenerator IL;
        Type[] parameterTypes = new Type[0];

        ConstructorBuilder ctor = nsBuilder.typeBuilder_.DefineConstructor(
                                                                            MethodAttributes.Public,
                                                                            CallingConventions.Standard,
                                                                            parameterTypes);


        IL = ctor.GetILGenerator();

        if (!nsBuilder.is_value_type_)
        {
          EmitBaseConstructor(nsBuilder.typeBuilder_, IL);

          EmitConstructorBody(nsBuilder, IL, -1);
        }
        IL.Emit(OpCodes.Ret);
      }


      /// <summary>
      /// Links an implementation to an interface member, found by the last segment of name and by
      /// argument types. For an open generic interface, the member is looked up on the definition
      /// and mapped back. Returns false when interface_type_ is null or no member matches.
      /// </summary>
      bool OverrideInterfaceMethod(NamespaceBuilder nsBuilder, MethodInfo fnBuilder, string name, Type[] ArgTypes)
      {
        bool overridden = false;

        int prefix_length = name.LastIndexOf('.');
        string method_name = name.Substring(prefix_length + 1);

        if (interface_type_ != null)
        {
          Type iface = (interface_type_.ContainsGenericParameters) ? interface_type_.GetGenericTypeDefinition() : interface_type_;

          MethodInfo method = iface.GetMethod(method_name, ArgTypes);

          if (method != null)
          {
            if (method.ContainsGenericParameters)
            {
              method = TypeBuilder.GetMethod(interface_type_, method);
            }

            nsBuilder.typeBuilder_.DefineMethodOverride(fnBuilder, method);
            overridden = true;
          }
        }
        return overridden;
      }

      /// <summary>
      /// Completes the overload: sets the signature and defines a constructor, type initializer or
      /// property accessor as needed, then emits a body that forwards the call into the
      /// interpreter. Any exception is reported and turned into EEXCEPTION, so one failing overload
      /// returns an error instead of throwing.
      /// </summary>
      internal Error Export(NamespaceBuilder nsBuilder, string PropName)
      {
        Error error = Error.ENONE;
        // self is the argument index of the first declared parameter: 1 for instance members,
        // where argument 0 is this, and 0 for shared ones.
        int self = 1;
        try
        {
          MethodBuilder fnBuilder = fnBuilder_;

          Type tType = typeof(Type);
          MethodInfo mGetTypeFromHandle = tType.GetMethod("GetTypeFromHandle", [typeof(RuntimeTypeHandle)]);
          string ExternalName = ExternalName_;
          string InternalName = InternalName_;
          if (ExternalName != null)
          {
            ExternalName = ExternalName_;
          }
          if (PropName != null)
          {
            ExternalName = PropName;
          }

          // For "IFoo.Bar", the interface is found by its simple Name "IFoo" among the type's
          // interfaces, and ExternalName becomes "Bar". The first match wins, and interface_type_
          // keeps its earlier value when none matches.
          if (interface_fn_)
          {
            int prefix_length = ExternalName.LastIndexOf('.');
            string interface_name = ExternalName.Substring(0, prefix_length);
            ExternalName = ExternalName.Substring(prefix_length + 1);

            foreach (Type iface in nsBuilder.typeBuilder_.GetInterfaces())
            {
              if (iface.Name == interface_name)
              {
                interface_type_ = iface;
                break;
              }
            }
          }

          Type[] ArgTypes = new Type[Parameters_.Length];
          for (int i = 0; i < Parameters_.Length; i++)
            ArgTypes[i] = Parameters_[i].Type_;
          Type voidType = typeof(void);
          Type ResultType = Rslt_.Type_;

          // Constructors have no method builder; their argument types go to DefineConstructors
          // instead.
          if (fnBuilder != null)
          {
            fnBuilder.SetReturnType(ResultType);
            fnBuilder.SetParameters(ArgTypes);
          }
          ILGenerator IL = null;

          // A class constructor gets an empty initializer and no forwarding body.
          if (class_constructor_)
          {
            var cb = nsBuilder.typeBuilder_.DefineTypeInitializer();
            IL = cb.GetILGenerator();
            IL.Emit(OpCodes.Ret);
          }
          else if (constructor_)
          {
            IL = DefineConstructors(nsBuilder, ArgTypes, and_interpreter: nsBuilder.workspace_builder_.multihost_);
            nsBuilder.hasConstructors_ = true;
          }
          else
          {
            if (getter_ || setter_)
            {
              // Property accessors are attached to the property the namespace builder holds under
              // PropName; an indexer also makes PropName the type's default member.
              if (!interface_fn_)
              {//regular property name qualifier should not be used for interface property definitions, their class is not in the interpreter tree unless it implements another interface function
                PropertyBuilder pb = nsBuilder.GetProperty(
                                                            name: PropName,
                                                            Rslt: ResultType,
                                                            Args: ArgTypes);
                string DefFnName;
                if (getter_)
                {
                  DefFnName = "Property get function for " + PropName;
                  pb.SetGetMethod(fnBuilder);
                }
                else
                {
                  DefFnName = "Property set function for " + PropName;
                  pb.SetSetMethod(fnBuilder);
                }

                if (indexer_)
                  nsBuilder.AddDefaultMember(PropName);
              }
            }

            //define type overrides

            if (!nsBuilder.is_interface_)
            {
              EmitBaseDefinitionCall(nsBuilder, fnBuilder, ArgTypes);
            }

            for (int i = 0; i < Parameters_.Length; i++)
            {
              string PName = Parameters_[i].Name_;
              ParameterBuilder pb = fnBuilder.DefineParameter(i + 1, Parameters_[i].by_ref_ ? ParameterAttributes.Out | ParameterAttributes.In : ParameterAttributes.In, PName);
            }

            IL = fnBuilder.GetILGenerator();
          }

          // Forwarding body. The stack is built for ToTelsalin.Call(internal name, property name
          // or null, instance index, argument count, arguments, result type or null, disposed
          // flag).
          if (!nsBuilder.is_interface_ && !class_constructor_)
          {
            Type tByRef = typeof(ByRef);
            ConstructorInfo ctorByRef = tByRef.GetConstructor(new[] { typeof(Object), typeof(Type) });
            MethodInfo getValue = tByRef.GetMethod("get_Value", Type.EmptyTypes);
            if (shared_)
              self = 0;

            nsBuilder.EmitToTelsalinFieldGetter(IL, shared_);
            IL.Emit(OpCodes.Ldstr, InternalName);
            {
              if (PropName != null)
              {
                IL.Emit(OpCodes.Ldstr, PropName);
              }
              else
              {
                IL.Emit(OpCodes.Ldnull);
              }
            }

            // Shared members pass instance index 0.
            if (shared_)
            {
              IL.Emit(OpCodes.Ldc_I4, 0);
            }
            else
            {
              EmitIDXGetterCall(nsBuilder, IL);
            }

            // calls
            for (int i = 0; i < Parameters_.Length; i++)
            {
              // One ByRef local is declared per by-reference parameter, in parameter order. The
              // locals are numbered from 0 in that same order when filled and when read back after
              // the call.
              if (Parameters_[i].by_ref_ || ArgTypes[i].IsByRef) IL.DeclareLocal(tByRef);
            }

            // No arguments pass a count of 0 and null, and a single argument is passed on its own.
            // More arguments, or an indexer getter's single argument, go into an object array
            // whose length is also the count.
            switch (Parameters_.Length)
            {
              case 0:
                IL.Emit(OpCodes.Ldc_I4, 0);
                IL.Emit(OpCodes.Ldnull);
                break;
              case 1 when !getter_:
                IL.Emit(OpCodes.Ldc_I4, 1);
                IL.Emit(OpCodes.Ldarg, self + 0);
                // A generic parameter is boxed too, which leaves a reference type unchanged.
                if (ArgTypes[0].IsValueType || ArgTypes[0].IsGenericParameter)
                {
                  IL.Emit(OpCodes.Box, ArgTypes[0]);
                }
                else if (ArgTypes[0].IsByRef)
                {
                  // A by-reference argument is read through its address: a value type with ldobj
                  // and box, a reference with ldind.ref.
                  if (ArgTypes[0].GetElementType().IsValueType)
                  {
                    IL.Emit(OpCodes.Ldobj, ArgTypes[0].GetElementType());
                    IL.Emit(OpCodes.Box, ArgTypes[0].GetElementType());
                  }
                  else
                    IL.Emit(OpCodes.Ldind_Ref);
                }

                // The value read is wrapped in a ByRef together with its element type and kept in
                // local 0, so the interpreter's value can be copied back after the call.
                if (ArgTypes[0].IsByRef)
                {
                  IL.Emit(OpCodes.Ldtoken, ArgTypes[0].GetElementType());
                  IL.Emit(OpCodes.Call, mGetTypeFromHandle);
                  IL.Emit(OpCodes.Newobj, ctorByRef);
                  IL.Emit(OpCodes.Stloc, 0);
                  IL.Emit(OpCodes.Ldloc, 0);
                }
                else if (Parameters_[0].by_ref_)
                {
                  IL.Emit(OpCodes.Ldtoken, Parameters_[0].Type_);
                  IL.Emit(OpCodes.Call, mGetTypeFromHandle);
                  IL.Emit(OpCodes.Newobj, ctorByRef);
                  IL.Emit(OpCodes.Stloc, 0);
                  IL.Emit(OpCodes.Ldloc, 0);
                }
                break;
              default:
                // The count is pushed first and the array length second. Each element is then
                // filled by dup, index, value and stelem.ref; for three parameters, the array
                // holds arguments self to self + 2.
                IL.Emit(OpCodes.Ldc_I4, Parameters_.Length);
                IL.Emit(OpCodes.Ldc_I4, Parameters_.Length);
                IL.Emit(OpCodes.Newarr, typeof(Object));
                int nextByRefLocal = 0;
                for (int i = 0; i < Parameters_.Length; i++)
                {
                  IL.Emit(OpCodes.Dup);
                  IL.Emit(OpCodes.Ldc_I4, i);
                  IL.Emit(OpCodes.Ldarg, i + self);
                  if (ArgTypes[i].IsValueType || ArgTypes[i].IsGenericParameter)
                  {
                    IL.Emit(OpCodes.Box, ArgTypes[i]);
                  }
                  else if (ArgTypes[i].IsByRef)
                  {
                    if (ArgTypes[i].GetElementType().IsValueType)
                    {
                      IL.Emit(OpCodes.Ldobj, ArgTypes[i].GetElementType());
                      IL.Emit(OpCodes.Box, ArgTypes[i].GetElementType());
                    }
                    else
                      IL.Emit(OpCodes.Ldind_Ref);
                  }

                  if (ArgTypes[i].IsByRef)
                  {
                    IL.Emit(OpCodes.Ldtoken, ArgTypes[i].GetElementType());
                    IL.Emit(OpCodes.Call, mGetTypeFromHandle);
                    IL.Emit(OpCodes.Newobj, ctorByRef);
                    // nextByRefLocal advances only for by-reference parameters, matching the order the
                    // locals were declared.
                    IL.Emit(OpCodes.Stloc, nextByRefLocal);
                    IL.Emit(OpCodes.Ldloc, nextByRefLocal++);
                  }
                  IL.Emit(OpCodes.Stelem_Ref);
                }
                break;
            }

            // The result type is passed as a Type so the interpreter knows what to return; void
            // passes null.
            if (voidType != ResultType)
            {
              IL.Emit(OpCodes.Ldtoken, ResultType);
              IL.Emit(OpCodes.Call, mGetTypeFromHandle);
            }
            else
            {
              IL.Emit(OpCodes.Ldnull);
            }

            Type tSelf = typeof(ToTelsalin);
            // Shared members pass false for disposed; instances pass their disposed field.
            if (shared_)
            {
              IL.Emit(OpCodes.Ldc_I4, 0);
            }
            else
            {
              IL.Emit(OpCodes.Ldarg_0);
              IL.Emit(OpCodes.Ldfld, nsBuilder.disposedBuilder_);
            }

            IL.Emit(OpCodes.Callvirt, tSelf.GetMethod("Call", [typeof(string), typeof(string), typeof(int), typeof(int), typeof(Object), typeof(Type), typeof(bool)]));

            // A void result is dropped. Value types and generic parameters go through
            // Convert.ChangeType and are then unboxed; other results stay as the returned object.
            if (null == ResultType || ResultType.Equals(typeof(void)))
            {
              IL.Emit(OpCodes.Pop);
            }
            else if (ResultType.IsValueType || ResultType.IsGenericParameter)
            {
              Type tConvert = typeof(System.Convert);
              var argtypes = new[] { typeof(object), typeof(Type) };
              MethodInfo CTMethod = tConvert.GetMethod("ChangeType", argtypes);
              IL.Emit(OpCodes.Ldtoken, ResultType);
              IL.Emit(OpCodes.Call, mGetTypeFromHandle);
              IL.Emit(OpCodes.Call, CTMethod);
              IL.Emit(OpCodes.Unbox_Any, ResultType);
            }

            // byRefLocal counts the ByRef locals in the same order they were filled.
            int byRefLocal = 0;

            for (int i = 0; i < Parameters_.Length; i++)
            {
              if (Parameters_[i].by_ref_ || ArgTypes[i].IsByRef)
              {
                // Write-back loads the parameter's address, then the ByRef's Value. Value types
                // are unboxed and copied with cpblk over sizeof bytes; references are stored with
                // stind.ref.
                if (ArgTypes[i].IsByRef)
                {
                  IL.Emit(OpCodes.Ldarg, i + self);
                  IL.Emit(OpCodes.Ldloc, byRefLocal);
                  IL.Emit(OpCodes.Call, getValue);
                  if (ArgTypes[i].GetElementType().IsValueType)
                  {
                    IL.Emit(OpCodes.Unbox, ArgTypes[i].GetElementType());
                    IL.Emit(OpCodes.Sizeof, ArgTypes[i].GetElementType());
                    IL.Emit(OpCodes.Cpblk);
                  }
                  else
                    IL.Emit(OpCodes.Stind_Ref);
                }
                byRefLocal++;
              }
            }

            // Only a parameterless interface Dispose, named plainly or as
            // System.IDisposable.Dispose, gets the dispose sequence. It is placed after the
            // forwarded call and write-back and before the return, and the namespace builder
            // records the method as the type's Dispose.
            if (0 == String.Compare(ExternalName, "Dispose") || 0 == String.Compare(ExternalName, "System.IDisposable.Dispose"))
            {
              if (ArgTypes.Length == 0 && interface_fn_)
              {
                nsBuilder.IDisposable_Dispose_ = fnBuilder;
                InjectDisposeSequence(nsBuilder, IL);
              }
            }
            IL.Emit(OpCodes.Ret);

            // Interface implementations are bound to their interface member once the body is
            // complete.
            if (interface_fn_)
            {
              OverrideInterfaceMethod(nsBuilder, fnBuilder, ExternalName, ArgTypes);
            }
          }
        }
        catch (Exception ex)
        {
          error = Error.EEXCEPTION;
          nsBuilder.workspace_builder_.reporter_.Exception(ex);
        }

        return error;
      }

      internal Error Export(NamespaceBuilder nsBuilder)
      {
        return Export(nsBuilder, null);
      }

      /// <summary>
      /// The next overload in the chain is read from Link with no interface type; any interface
      /// mapping on it is resolved from its own name instead.
      /// </summary>
      internal Overload Next()
      {
        return FromPocket( Function_, null, Link());
      }

      /// <summary>
      /// Formats the signature with a comma after every parameter, for example "int Foo(string
      /// a,int b,)".
      /// </summary>
      public override string ToString()
      {
        var sb = new StringBuilder();
        sb.Append(Rslt_.ToString() + " " + ExternalName_ + "(");
        foreach (Parameter p in Parameters_)
          sb.Append(p.ToString() + ",");
        sb.Append(")");
        return sb.ToString();
      }
    }

  }
}
