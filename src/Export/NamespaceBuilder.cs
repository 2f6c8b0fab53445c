/*
 * Builds one interpreter namespace into a .NET TypeBuilder, in three phases. The constructor
 * resolves names, generic parameters and the base type, defines the type, and adds the hidden
 * fields that hold the ToTelsalin callback object, the namespace index and the disposed flag.
 * EmitFunction and EmitField then add members one at a time as the interpreter reports them.
 * Fields that have initial values are queued. FinalizeNamespace must run last: it adds default
 * constructors, writes the field-initializer bodies, adds Dispose and Finalize, and calls
 * CreateType, after which the type can't change.
 */
namespace Telsalin.CoreBridge.Export
{
  using System;
  using System.Reflection;
  using System.Reflection.Emit;
  using System.Collections.Generic;
  using System.Linq;
  using System.IO;

  /// <summary>
  /// One instance exists per exported namespace. The constructor registers its TypeBuilder with the
  /// workspace so that later namespaces can resolve it by name.
  /// </summary>
  class NamespaceBuilder
  {

    internal ExportStructs.NAMESPACEINFO namespaceinfo_;
    internal WorkspaceBuilder workspace_builder_;

    /// <summary>
    /// Both are defined empty in the constructor and get their IL only in FinalizeNamespace, after
    /// every EmitField call has filled the initializer lists.
    /// </summary>
    internal MethodBuilder initializeInstanceFields_;
    internal MethodBuilder initializeSharedFields_;

    /// <summary>
    /// name of the class (without the namepsace)
    /// </summary>
    private string classname_;
    /// <summary>
    /// name of teh class's namespace
    /// </summary>
    private string namespacename_;

    /// <summary>
    /// This is the dotted name from the namespace info, for example "A.B.C", and it is passed
    /// unchanged to DefineType.
    /// </summary>
    private string fullname_;

    /// <summary>
    /// the generic type parameters of the class
    /// </summary>
    internal string[] genericTypeParameters_;

    /// <summary>
    /// true if this is a .NET interface
    /// </summary>
    internal bool is_interface_;
    /// <summary>
    /// true if this is a .NET struct and not a class
    /// </summary>
    internal bool is_value_type_;
    /// <summary>
    /// our cached copy of the workspace_ object from workspace_builder
    /// </summary>
    internal Workspace workspace_;

    /// <summary>
    /// An array of assemblies to consider whe resolving types.
    /// </summary>
    private Assembly[] Assemblies_;

    /// <summary>
    /// An array of namespaces to consider when resolving types and methods.
    /// </summary>
    private string[] Using_;

    /// <summary>
    /// The TypeBuilder we use to build the namespace
    /// </summary>
    internal TypeBuilder typeBuilder_;

    /// <summary>
    /// The FieldBuilder we use to retain a copy of the ToTelsalin interface
    /// for shared members
    /// </summary>
    internal FieldBuilder staticToTelsalinField_;
    /// <summary>
    /// The FieldBuilder we use to retain a copy of the ToTelsalin interface
    /// for instance members.
    /// </summary>
    internal FieldBuilder instanceToTelsalinField_;
    /// <summary>
    /// The FieldBuilder we use for an instance member's Telsalin workspace namespace index.
    /// </summary>
    internal FieldBuilder idxBuilder_;
    /// <summary>
    /// The FieldBuilder we use to maintain our disposed state
    /// </summary>
    internal FieldBuilder disposedBuilder_;

    /// <summary>
    /// The instance-side accessor for the namespace index (idx_)
    /// </summary>
    internal MethodBuilder get_idx_;

    /// <summary>
    /// The true .NET IDisposable.Dispose() method
    /// </summary>
    internal MethodBuilder IDisposable_Dispose_;

    /// <summary>
    /// The GenericParameterBuilder objects for teh generic type parameters
    /// </summary>
    internal GenericTypeParameterBuilder[] genericTypeParameterBuilders_;
    /// <summary>
    /// The most-derived class exported (or imported) from the .NET Framework
    /// for this export namespace
    /// </summary>
    internal Type basetype_;
    /// <summary>
    /// When these stay false, FinalizeNamespace emits a default instance constructor and a default
    /// class constructor.
    /// </summary>
    internal bool hasConstructors_;
    internal bool hasClassConstructors_;


    /// <summary>
    /// A Dictionary of all the properties emitted in this namespace.
    /// </summary>
    internal Dictionary<string, PropertyBuilder> properties_;

    /// <summary>
    /// Has this namespace been given a default member
    /// </summary>
    private bool hasDefaultMember_;

    /// <summary>
    /// A temporary during construction of the namespace which holds the namespace index_
    /// used within the workspace.
    /// </summary>
    internal int idxTemplate_;

    /// <summary>
    /// Our parent namespace
    /// </summary>
    internal NamespaceBuilder parentNamespace_;


    /// <summary>
    /// Properties are cached by name, so a getter and a setter for the same name share one
    /// PropertyBuilder. Rslt and Args are used only when the name is first seen; later calls return
    /// the cached builder whatever they pass.
    /// </summary>
    internal PropertyBuilder GetProperty(string name, Type Rslt, Type[] Args)
    {
      PropertyBuilder p = null;

      if (!properties_.TryGetValue(name, out p))
      {
        p = this.typeBuilder_.DefineProperty(name, PropertyAttributes.None, Rslt, Args);
        properties_.Add(name, p);
      }

      return p;
    }

    private void Compiling(string name, bool doing, Error err)
    {
    }

    /// <summary>
    /// Reads the Namespace's Using object and translates it into a string array
    /// </summary>
    /// <param name="lp"></param>
    /// <returns></returns>
    private string[] ReadUsing(LOCALP lp)
    {
      return (string[])Converters.ConvertToType(lp, typeof(string[]));
    }
    /// <summary>
    /// Emits the form of the ToTelsalin.Idx_  property
    /// </summary>
    private void DefineIDXGetterFunction()
    {
      // The getter is private and virtual and returns this.$idx. It must be defined after
      // idxBuilder_ exists, which the constructor ensures.
      get_idx_ = typeBuilder_.DefineMethod(
          "$get_idx",
          MethodAttributes.Private | MethodAttributes.Virtual,
          typeof(int), null);
      ILGenerator IL = get_idx_.GetILGenerator();
      IL.Emit(OpCodes.Ldarg_0);
      IL.Emit(OpCodes.Ldfld, idxBuilder_);
      IL.Emit(OpCodes.Ret);
    }

    /// <summary>
    /// Resolves the type for the supplied name into the full name and Type object. This ensures
    /// types outside of the saved workspace can be accessed.
    /// </summary>
    /// <param name="name">The fullname, short-name or type name in question</param>
    /// <returns>The full typename and the Type</returns>
    internal (string, Type) ResolveType(string name)
    {
      Type t = null;

      // A null or empty name means an untyped value, so it resolves to object.
      if (string.IsNullOrEmpty(name))
      {
        t = typeof(object);
      }
      else
      {
        // The array or by-ref suffix is cut off before looking among types still being built, so
        // "Point[]" and "Point&" are both looked up as "Point", and then put back on the type found.
        string stripped = name.Split(new[] { '[', '&' })[0];
        t = workspace_builder_.workspace_.FindTypeBuilder(namespaceinfo_.idx, stripped);
        // The full, uncut name goes to the general resolver only when no workspace type matched.
        if (t == null)
        {
          (_, t) = Types.ResolveType(workspace_builder_.reporter_, Assemblies_, Using_, name);
        }
        else
        {
          // "[]" makes an array, "[,]" an array of rank 2 and "&" a by-ref type, left to right.
          foreach (string suffix in name.Substring(stripped.Length).Split(']'))
          {
            t = suffix == "&" ? t.MakeByRefType() : suffix == "[" ? t.MakeArrayType() :
                suffix.Trim(',') == "[" ? t.MakeArrayType(suffix.Length) : t;
          }
        }
      }

      // The first item is the Type's short Name, not a full name. Both items are null when nothing
      // resolved.
      return (t?.Name, t);
    }

    public Type GetGenericParameter(string name)
    {
      if (genericTypeParameters_ == null)
      {
        return null;
      }

      // Names and builders were created from the same array in the constructor, so a name's
      // position also indexes its GenericTypeParameterBuilder. Parent parameters come first.
      int tp_idx = Array.IndexOf(genericTypeParameters_, name);
      if (tp_idx == -1)
      {
        return null;
      }
      return genericTypeParameterBuilders_[tp_idx];
    }

    internal void UpdateBaseType(Type basetype)
    {
      this.basetype_ = basetype;
      // The base type is changed on the TypeBuilder too, so the two stay in step. This must happen
      // before CreateType.
      this.typeBuilder_.SetParent(basetype_);
    }

    internal void UpdateInterface(Type iface)
    {
      this.typeBuilder_.AddInterfaceImplementation(iface);
    }

    /// <summary>
    /// AddInitialFieldValue adds a field here only when it has an initial value.
    /// DefineFieldInitializers emits one InitializeInstanceField or InitializeSharedField call per
    /// entry.
    /// </summary>
    internal List<FieldBuilder> initializedInstanceFields_ = new List<FieldBuilder>();

    internal List<FieldBuilder> initializedSharedFields_ = new List<FieldBuilder>();



    internal NamespaceBuilder(WorkspaceBuilder workspace_builder, ExportStructs.NAMESPACEINFO namespaceinfo)
    {
      namespaceinfo_ = namespaceinfo;
      workspace_builder_ = workspace_builder;
      fullname_ = namespaceinfo_.name;
      // The position is taken now and used further down to split the name into namespace and class
      // name.
      int lastdot = fullname_.LastIndexOf('.');

      this.workspace_ = workspace_builder_.workspace_;

      if (namespaceinfo_.ass != null)
      {
        this.Assemblies_ = namespaceinfo_.ass.ToArray();
      }

      // Converts the namespace's using list into strings. ResolveType searches these along with
      // Assemblies_, which stays null when no assemblies were given.
      this.Using_ = this.ReadUsing(namespaceinfo_.qusing(workspace_));

      this.properties_ = new Dictionary<string, PropertyBuilder>(0);

      this.basetype_ = namespaceinfo_.basetype;

      this.idxTemplate_ = namespaceinfo_.idx;

      // A non-zero ns is a saved handle to the enclosing NamespaceBuilder. A nested type inherits
      // its parent's generic parameters.
      if (0 != namespaceinfo_.ns)
      {
        this.parentNamespace_ = (NamespaceBuilder)GCHANDLE.GetSavedObject(namespaceinfo_.ns);
        this.genericTypeParameters_ = this.parentNamespace_.genericTypeParameters_;

      }

      // The own parameters are space separated and are appended after the parent's. For example,
      // parent ["T"] plus "U V" gives ["T","U","V"].
      if (namespaceinfo_.genericTypeParameters != "")
      {
        string[] TypeParameterNames = namespaceinfo_.genericTypeParameters.Split(' ');

        if (this.genericTypeParameters_ == null)
        {
          this.genericTypeParameters_ = TypeParameterNames;
        }
        else
        {
          this.genericTypeParameters_ = this.genericTypeParameters_.Concat(TypeParameterNames).ToArray();
        }
      }

      // The base class name is resolved only when the info carried no Type. An empty name yields
      // object.
      if (this.basetype_ == null)
      {
        this.basetype_ = this.ResolveType(namespaceinfo_.baseclass).Item2;
      }

      this.is_interface_ = namespaceinfo_.is_interface;

      // "A.B.C" splits at the last dot into namespace "A.B" and class "C". A name with no dot, or
      // whose only dot is at position 0, keeps the whole name as the class name.
      if (lastdot > 0)
      {
        this.namespacename_ = fullname_.Substring(0, lastdot);
        this.classname_ = fullname_.Substring(1 + lastdot);

      }
      else
      {
        this.namespacename_ = "";
        this.classname_ = fullname_;
      }

      TypeAttributes typeAttributes = TypeAttributes.Public;

      // A base type of void marks a struct, which derives from ValueType and is made sealed with
      // sequential layout.
      if (basetype_ != null && this.basetype_.Equals(typeof(void)))
      {
        /* A structure */
        this.basetype_ = typeof(ValueType);
        this.is_value_type_ = true;
        typeAttributes |= TypeAttributes.Sealed;
        typeAttributes |= TypeAttributes.SequentialLayout;
      }

      if (is_interface_)
      {
        // ClassSemanticsMask has the same value as TypeAttributes.Interface. Interfaces must be
        // abstract and have no base type, so basetype_ is cleared.
        typeAttributes |= TypeAttributes.ClassSemanticsMask;
        typeAttributes |= TypeAttributes.Abstract;
        this.basetype_ = null;
      }


      typeBuilder_ = workspace_builder_.moduleBuilder_.DefineType(fullname_, typeAttributes, basetype_);
      workspace_builder.reporter_.Info("Emitting Type " + classname_);
      // Each Indent here is matched by the Exdent after CreateType in FinalizeNamespace.
      workspace_builder_.reporter_.Indent();

      // The builder is registered before any member is emitted, so ResolveType in this or another
      // namespace can find it through FindTypeBuilder.
      workspace_.SaveTypeBuilder(typeBuilder_, namespaceinfo_.idx);


      if (genericTypeParameters_ != null)
      {
        // Defining them here, before any member, lets field and method signatures refer to the
        // generic parameters.
        this.genericTypeParameterBuilders_ = this.typeBuilder_.DefineGenericParameters(genericTypeParameters_);
      }

      Type tTody = typeof(ToTelsalin);
      // The static callback slot is defined for every type, including interfaces. The instance
      // slot, index and disposed flag exist only for classes and structs.
      staticToTelsalinField_ = typeBuilder_.DefineField("$ToTelsalinStatic", tTody,
          FieldAttributes.Private | FieldAttributes.Static);

      if (!is_interface_)
      {
        instanceToTelsalinField_ = typeBuilder_.DefineField("$ToTelsalinInstance", tTody,
          FieldAttributes.Private);
        idxBuilder_ = typeBuilder_.DefineField("$idx", typeof(int),
          FieldAttributes.Private);
        disposedBuilder_ = typeBuilder_.DefineField("$disposed", typeof(bool),
          FieldAttributes.Private);
        DefineIDXGetterFunction();
      }

      // Only the method shells are declared here. Their bodies need the complete field lists,
      // which exist only at finalization.
      DeclareFieldInitializers();
    }

    internal Error FinalizeNamespace()
    {
      Error error = Error.ENONE;

      try
      {
        // A default constructor is emitted only when no exported overload defined one. Interfaces
        // never get an instance constructor.
        if (!hasConstructors_ && !is_interface_)
        {
          new Function.Overload().EmitDefaultConstructor(this);
        }

        if (!hasClassConstructors_)
        {
          new Function.Overload().EmitDefaultClassConstructor(this, workspace_builder_.multihost_);
        }

        // Initializer bodies and the dispose and finalize methods must all be emitted before
        // CreateType, because the type is sealed against changes after it.
        DefineFieldInitializers();

        DefineFinalizers();

        typeBuilder_.CreateType();
        workspace_builder_.reporter_.Exdent();
        workspace_builder_.reporter_.Info("Emitted Type " + classname_);

      }
      catch (Exception e)
      {
        workspace_builder_.reporter_.Exception(e);
        // A failure is reported through the reporter and turned into EEXCEPTION, so the caller
        // never sees the exception itself.
        error = Error.EEXCEPTION;
      }

      return error;
    }

    internal int EmitFunction(string name, System.IntPtr info)
    {
      Error error = Error.ENONE;

      try
      {
        Function f = new Function(this,
            Assemblies_, Using_,
            name, info);

        // Every overload is exported in list order. Each result overwrites error, so only the last
        // overload's result reaches the return value.
        for (Function.Overload ovld = f.Overloads; !(ovld == null); ovld = ovld.Next())
        {
          if (ovld.PropNames_ != null)
          {
            error = ovld.Export(this, ovld.PropNames_);
          }
          else
          {
            error = ovld.Export(this);
          }
          workspace_builder_.reporter_.Info("Emitted function " + ovld.ToString());
        }

      }
      catch (Exception e)
      {
        workspace_builder_.reporter_.Exception(e);
        error = Error.EEXCEPTION;
      }

      // The caller gets 1 for success and 0 for failure, including any exception thrown while
      // building the Function.
      return (error == Error.ENONE) ? 1 : 0; /* may be expanded to have more clever responses for multiple overloads */
    }
    /// <summary>
    /// Adds a default member to the class - this allows Telsalin to call a default method/property
    /// that would be used for indexed access
    /// </summary>
    /// <param name="name">the name of the default member</param>
    internal void AddDefaultMember(string name)
    {
      // Only the first call has any effect, because a type carries one DefaultMemberAttribute.
      // Later names are ignored.
      if (!hasDefaultMember_)
      {
        CustomAttributeBuilder cab = new CustomAttributeBuilder(
            typeof(System.Reflection.DefaultMemberAttribute).GetConstructor(
                new Type[] { typeof(string) }), new object[] { name });

        typeBuilder_.SetCustomAttribute(cab);
        hasDefaultMember_ = true;
      }
    }

    internal void EmitToTelsalinFieldSetter(ILGenerator IL, int pass, int interpreter_arg_index)
    {
      // Callers emit this in two passes around their own code. Pass 1 pushes `this` as the store
      // target. Pass 2 compares the interpreter argument with null and picks the field that the
      // store goes to. Any other pass value emits nothing.
      if (pass == 1)
      {
        IL.Emit(OpCodes.Ldarg_0);
        return;
      }

      if (pass == 2)
      {
        Label has_interpreter = IL.DefineLabel();
        Label done = IL.DefineLabel();

        // if Ldarg_1 [interpreter index] is null, static ignored
        IL.Emit(OpCodes.Ldarg, interpreter_arg_index);
        IL.Emit(OpCodes.Ldnull);
        IL.Emit(OpCodes.Cgt_Un, 0);
        IL.Emit(OpCodes.Brtrue_S, has_interpreter);

        {
          // STFLD into the static field..
          IL.Emit(OpCodes.Stfld, staticToTelsalinField_);
          IL.Emit(OpCodes.Br_S, done);

          IL.MarkLabel(has_interpreter);

          // STFLD into the instance field
          IL.Emit(OpCodes.Stfld, instanceToTelsalinField_);

          IL.MarkLabel(done);
        }
      }
    }

    /// <summary>
    /// Emotes a single CIL Instruction to push either the instance or
    /// static ToTelsalin object onto the stack - these have to be emitted
    /// in slightly different ways.
    /// </summary>
    /// <param name="IL">The IL Generator to use </param>
    /// <returns></returns>
    internal void EmitToTelsalinFieldGetter(ILGenerator IL, bool static_member)
    {
      // checks that if the instance pointer isn't set, then it will always read the static pointer
      Label has_instance_toTelsalin = IL.DefineLabel();
      Label done = IL.DefineLabel();

      /* If this is for a static context, we can happily return this,
       * knowing that the setter methods will have copied the value
       * from the arguments. */

      if (static_member)
      {
        // Static code has no `this`, so it can only read the static slot. The static slot is
        // filled when the interpreter reference is passed in.
        IL.Emit(OpCodes.Ldsfld, staticToTelsalinField_);
        return;
      }
      // cgt.un against null yields 1 for a non-null reference. A set instance slot therefore
      // branches to its own load, and otherwise the static path is taken. Either way, exactly one
      // ToTelsalin value ends up on the stack.
      IL.Emit(OpCodes.Ldarg_0);
      IL.Emit(OpCodes.Ldfld, instanceToTelsalinField_);
      IL.Emit(OpCodes.Ldnull);
      IL.Emit(OpCodes.Cgt_Un, 0);
      IL.Emit(OpCodes.Brtrue_S, has_instance_toTelsalin);
      IL.Emit(OpCodes.Ldarg_0);
      IL.Emit(OpCodes.Ldfld, staticToTelsalinField_);
      IL.Emit(OpCodes.Br_S, done);
      IL.MarkLabel(has_instance_toTelsalin);
      IL.Emit(OpCodes.Ldarg_0);
      IL.Emit(OpCodes.Ldfld, instanceToTelsalinField_);

      IL.MarkLabel(done);
    }

    /// <summary>
    /// Here, we have an object case where we know we're not a STATIC context.
    /// </summary>
    /// <param name="IL">The IL Generator to use</param>
    /// <returns></returns>
    internal void EmitToTelsalinFieldGetter(ILGenerator IL)
    {
      // Instance-context shorthand, used wherever `this` is available.
      EmitToTelsalinFieldGetter(IL, false);
    }

    private MethodInfo base_dispose()
    {
      MethodInfo disposer = null;
      if (typeof(IDisposable).IsAssignableFrom(typeBuilder_.BaseType))
      {
        // IDisposable declares a single method, so the first target method in the base's interface
        // map is the base's Dispose implementation. Any failure in this lookup leaves null, which
        // callers treat as a base that does not dispose.
        try
        {
          // this is an odd way to do it but works:
          disposer = typeBuilder_.BaseType.GetInterfaceMap(typeof(IDisposable)).TargetMethods[0];
        }
        catch (Exception)
        {
        }
      }

      return disposer;
    }

    /// <summary>
    /// Determines if our base type is an IDisposable
    /// </summary>
    /// <returns></returns>
    private bool base_disposes()
    {
      // The interface map is looked up again on each call.
      return (null != base_dispose());
    }

    /// <summary>
    /// Emits a call to the Telsalin function which disposes the object within the interpreter
    /// </summary>
    /// <param name="IL"></param>
    private void InjectInstanceDisposeCall(ILGenerator IL)
    {
      // Pushes the arguments to InstanceDispose: the callback object, the namespace index, the
      // constant 1 and the current disposed flag.
      EmitToTelsalinFieldGetter(IL); // this
      IL.Emit(OpCodes.Ldarg_0);    // this ptr
      IL.Emit(OpCodes.Ldfld, idxBuilder_); // this.idx
      IL.Emit(OpCodes.Ldc_I4, 1); // call, not a destructor call.
      IL.Emit(OpCodes.Ldarg_0);
      IL.Emit(OpCodes.Ldfld, disposedBuilder_); // with "this.disposed" as our arg
      IL.Emit(OpCodes.Call, typeof(ToTelsalin).GetMethod("InstanceDispose"));
      // The call's result is discarded. The flag is set only after the call, so the interpreter
      // sees the value from before this disposal, for example false on the first Dispose.
      IL.Emit(OpCodes.Pop);
      // this.$disposed = true
      IL.Emit(OpCodes.Ldarg_0);
      IL.Emit(OpCodes.Ldc_I4, 1);
      IL.Emit(OpCodes.Stfld, disposedBuilder_);

    }

    private void InjectBaseDisposeCall(ILGenerator IL)
    {
      // No base call is emitted when the base type has no IDisposable implementation.
      if (base_disposes())
      {
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Call, base_dispose());
      }
    }

    private void InjectSuppressFinalize(ILGenerator IL)
    {
      IL.Emit(OpCodes.Ldarg_0);
      // Dispose has already released the interpreter object, so the finalizer doesn't need to run
      // for this instance.
      IL.Emit(OpCodes.Call, typeof(System.GC).GetMethod("SuppressFinalize"));
    }

    private void InjectDisposeSequence(ILGenerator IL)
    {
      // The order is fixed: the base cleans up first, then the interpreter-side object, and
      // finalization is suppressed last.
      InjectBaseDisposeCall(IL);
      InjectInstanceDisposeCall(IL);
      InjectSuppressFinalize(IL);
    }
    private MethodAttributes InterfaceAttributes()
    {
      // PrivateScope is zero, so ORing this in leaves any flag set unchanged.
      return MethodAttributes.PrivateScope;
    }

    /// <summary>
    /// Create IDisposable.Dispose and Finalize methods.
    /// </summary>
    private void DefineFinalizers()
    {
      /* Standard Dispose/Finalize */
      MethodBuilder Dispose_ = IDisposable_Dispose_;
      // Nothing is emitted when an exported Dispose was already bound to IDisposable_Dispose_, or
      // for an interface, which has no instance fields to dispose. That includes the Finalize
      // method below.
      if (null == (Dispose_) && !is_interface_)
      {
        // FamANDAssem (2) ORed with Family (4) gives 6, the Public access value, so the default
        // Dispose is a public, virtual, hide-by-sig method.
        MethodAttributes defaultFlags = (MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig);
        if (base_disposes())
        {
          defaultFlags = base_dispose().Attributes;
          // The base Dispose is overridden directly only when it is virtual and not final.
          // Otherwise its attributes are kept in defaultFlags and IDisposable.Dispose is
          // implemented again below.
          if (MethodAttributes.Virtual == (defaultFlags & (MethodAttributes.Virtual | MethodAttributes.Final)))
          {
            Dispose_ = typeBuilder_.DefineMethod("$Dispose", base_dispose().Attributes, null, null);
            typeBuilder_.DefineMethodOverride(Dispose_, base_dispose());
          }
        }

        if (null == (Dispose_))
        {
          if (!base_disposes())
          {
            // The interface is declared only when the base type doesn't already implement it.
            typeBuilder_.AddInterfaceImplementation(typeof(System.IDisposable));
          }

          Dispose_ = typeBuilder_.DefineMethod("$Dispose", defaultFlags, null, null);
          typeBuilder_.DefineMethodOverride(Dispose_, typeof(System.IDisposable).GetMethod("Dispose"));

        }
        ILGenerator IL = Dispose_.GetILGenerator();
        InjectDisposeSequence(IL);
        IL.Emit(OpCodes.Ret);

        // As with Dispose, the access bits 2|4 combine to 6, which makes Finalize public and
        // virtual.
        MethodBuilder Finalize_ = typeBuilder_.DefineMethod(
            "Finalize", MethodAttributes.FamANDAssem | MethodAttributes.Family |
                        MethodAttributes.Virtual | MethodAttributes.HideBySig | InterfaceAttributes());

        IL = Finalize_.GetILGenerator();

        // Any exception from Dispose during finalization is caught, and the catch block pops it,
        // so the finalizer continues to the base Finalize.
        IL.BeginExceptionBlock();
        IL.Emit(OpCodes.Ldarg_0);
        IL.Emit(OpCodes.Call, Dispose_);
        IL.BeginCatchBlock(typeof(System.Exception));
        IL.Emit(OpCodes.Pop);
        IL.EndExceptionBlock();

        Type basetype = typeBuilder_.BaseType;
        // A base type that still has open generic parameters is searched through its generic
        // definition. The method found is then mapped back onto the constructed base by
        // TypeBuilder.GetMethod.
        if (basetype.ContainsGenericParameters)
        {
          basetype = basetype.GetGenericTypeDefinition();
        }

        MethodInfo finalize = basetype.GetMethod(
            "Finalize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (finalize != null && finalize.ContainsGenericParameters)
        {
          finalize = TypeBuilder.GetMethod(typeBuilder_.BaseType, finalize);
        }

        // The base Finalize call comes after this type's own cleanup.
        if (finalize != null)
        {
          IL.Emit(OpCodes.Ldarg_0);
          IL.Emit(OpCodes.Call, finalize);
        }

        IL.Emit(OpCodes.Ret);

      }
    }

    /// <summary>
    /// Declares the methods which will initialiaze fields public fields.
    /// Note that we insert these after the methods in order to give the
    /// interpreter a chance to inform us about the field Types.
    /// </summary>
    private void DeclareFieldInitializers()
    {
      // The instance initializer is private and the shared initializer is private and static. Both
      // have no parameters and return void.
      initializeInstanceFields_ = typeBuilder_.DefineMethod("$InitializeInstanceFields", MethodAttributes.Private, null, null);
      initializeSharedFields_ = typeBuilder_.DefineMethod("$InitializeSharedFields", MethodAttributes.Private | MethodAttributes.Static, null, null);
    }

    private void DefineFieldInitializers()
    {
      Type todyType = typeof(ToTelsalin);
      MethodInfo getTypeFromHandle = typeof(Type).GetMethod("GetTypeFromHandle");
      MethodInfo initializeInstanceField = todyType.GetMethod("InitializeInstanceField");
      MethodInfo initializeSharedField = todyType.GetMethod("InitializeSharedField");

      ILGenerator IL = initializeInstanceFields_.GetILGenerator();

      // For each queued field, the emitted call passes the callback object, `this`, the runtime
      // Type of the finished class and the field name. An empty list leaves a body with only ret.
      foreach (FieldBuilder field_builder in initializedInstanceFields_)
      {
        EmitToTelsalinFieldGetter(IL);
        IL.Emit(OpCodes.Ldarg_0);
        // ldtoken plus GetTypeFromHandle gives the Type of the created class at run time, not the
        // builder.
        IL.Emit(OpCodes.Ldtoken, typeBuilder_);
        IL.Emit(OpCodes.Call, getTypeFromHandle);
        IL.Emit(OpCodes.Ldstr, field_builder.Name);
        IL.Emit(OpCodes.Call, initializeInstanceField);
      }

      IL.Emit(OpCodes.Ret);

      IL = initializeSharedFields_.GetILGenerator();

      foreach (FieldBuilder field_builder in initializedSharedFields_)
      {
        // Shared fields have no instance, so the static slot is read and no `this` is pushed.
        EmitToTelsalinFieldGetter(IL, true);

        IL.Emit(OpCodes.Ldtoken, typeBuilder_);
        IL.Emit(OpCodes.Call, getTypeFromHandle);
        IL.Emit(OpCodes.Ldstr, field_builder.Name);
        IL.Emit(OpCodes.Call, initializeSharedField);
      }

      IL.Emit(OpCodes.Ret);
    }

    private void AddInitialFieldValue(FieldBuilder builder_,
                                      ExportStructs.NETFIELDINFO fld,
                                      List<FieldBuilder> list)
    {
      try
      {
        LOCALP lp = fld.value(workspace_);
        // A field without an initial value isn't queued, so no initializer call is emitted for it.
        if (lp.get_p_at() != null)
        {
          object parsedVal = Converters.ConvertToType(lp, builder_.FieldType);
          // A value type can't hold null. A failed conversion for one is raised here and lands in
          // the catch, which reports it and does not queue the field.
          if (parsedVal == null && builder_.FieldType.IsValueType)
          {
            throw new ArgumentException("cannot convert");
          }
          if (parsedVal != null)
          {
            // The converted value is XML-serialized under its runtime type. The bytes and that
            // type are stored on the field as an InitialFieldValueAttribute, so the saved assembly
            // carries the data.
            var serializer = new System.Xml.Serialization.XmlSerializer(parsedVal.GetType());
            using (var ms = new MemoryStream())
            {
              serializer.Serialize(ms, parsedVal);
              object[] attrParams = new object[2] { ms.ToArray(), parsedVal.GetType() };
              Type[] attrTypes = new Type[] { typeof(byte[]), typeof(Type) };
              var cab = new CustomAttributeBuilder(
                      typeof(InitialFieldValueAttribute).GetConstructor(attrTypes),
                      attrParams
                  );
              builder_.SetCustomAttribute(cab);
            }
          }

          // A null value for a reference-typed field is still queued, but it has no attribute.
          list.Add(builder_);
        }
      }
      catch (Exception)
      {
        // The failure is only reported, and EmitField still returns ENONE for this field.
        this.workspace_builder_.reporter_.Error($"Initial value for field \"{builder_.Name}\"  could not be serialized");
      }
    }

    internal Error EmitField(IntPtr um_args)
    {
      Error error = Error.ENONE;

      try
      {
        ExportStructs.NETFIELDINFO fld = new ExportStructs.NETFIELDINFO(um_args);

        // Protected is tested before public, so a field with both flags becomes Family. The
        // PrivateScope start value is always replaced by one of the branches.
        FieldAttributes fa = FieldAttributes.PrivateScope;
        if (fld.flags.HasFlag(ExportStructs.CALLFLAGS.OOF_PROTECTED))
        {
          if (fld.flags.HasFlag(ExportStructs.CALLFLAGS.OOF_SHARED))
          {
            fa = FieldAttributes.Family | FieldAttributes.Static;
          }
          else
          {
            fa = FieldAttributes.Family;
          }
        }
        else if (fld.flags.HasFlag(ExportStructs.CALLFLAGS.OOF_PUBLIC))
        {
          if (fld.flags.HasFlag(ExportStructs.CALLFLAGS.OOF_SHARED))
          {
            // 2|4 gives 6, the Public value, so a public shared field becomes public static.
            fa = FieldAttributes.FamANDAssem | FieldAttributes.Family | FieldAttributes.Static;
          }
          else
          {
            fa = FieldAttributes.Public;
          }
        }
        else if (fld.flags.HasFlag(ExportStructs.CALLFLAGS.OOF_SHARED))
        {
          fa = FieldAttributes.Private | FieldAttributes.Static;
        }
        else
        {
          fa = FieldAttributes.Private;
        }

        // When no type name is given, the field is typed as object. Otherwise the name is looked up
        // among the generic parameters, then resolved through ResolveType, so workspace types and
        // generic parameters are found.
        LOCALP t = fld.type(workspace_);
        Type fieldType = typeof(object);
        if (t.get_p_at() != null)
        {
          string type = Converters.ConvertToString(t);
          fieldType = GetGenericParameter(type) ?? ResolveType(type).Item2;
        }
        FieldBuilder builder_ = this.typeBuilder_.DefineField(fld.name, fieldType, fa);

        // The shared flag decides whether the initial value goes to the static or the instance
        // initializer list.
        if (fld.flags.HasFlag(ExportStructs.CALLFLAGS.OOF_SHARED))
        {
          AddInitialFieldValue(builder_, fld, initializedSharedFields_);
        }
        else
        {
          AddInitialFieldValue(builder_, fld, initializedInstanceFields_);
        }
      }
      catch (Exception e)
      {
        // Any exception from reading the info or defining the field is turned into the returned
        // Error through the workspace.
        error = Exceptions.Utils.ReturnException(workspace_, e);
      }

      return error;
    }
  }
}
