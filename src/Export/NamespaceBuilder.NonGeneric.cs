/*
 * Builds one runtime type in a dynamic module from a NAMESPACEINFO description, then fills it
 * member by member and seals it. The constructor resolves the base class, defines the TypeBuilder,
 * registers it with the workspace, and adds hidden fields for the ToTelsalin links, the index and
 * the disposed flag, plus two field-initializer methods with no body yet. Callers then feed fields
 * through EmitField and functions through EmitFunction; fields with an initial value are recorded
 * in an instance list and a shared list. FinalizeNamespace must come last: it adds default
 * constructors where none were emitted, writes the initializer bodies from those lists, adds
 * Dispose and Finalize, and calls CreateType.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Reflection.Emit;
using Telsalin.CoreBridge.ExportStructs;

namespace Telsalin.CoreBridge.Export
{
internal class NamespaceBuilder
{
  internal NAMESPACEINFO	namespaceinfo_;
  internal WorkspaceBuilder	workspace_builder_;
  internal MethodBuilder	initializeInstanceFields_;
  internal MethodBuilder	initializeSharedFields_;

  string	classname_;
  string	namespacename_;
  string	fullname_;
  internal
  bool		is_interface_;
  internal
  bool		is_value_type_;
  internal
  Workspace     workspace_;

  /// <summary>
  /// Null when the namespace lists no assemblies; passed as is to Types.ResolveType and to
  /// Function.
  /// </summary>
  Assembly[] Assemblies_;
  string[] Using_;

  internal
  TypeBuilder	typeBuilder_;

  /// <summary>
  /// Two ToTelsalin links, one static and one per instance; the emitted getter prefers the instance
  /// field whenever it is non-null.
  /// </summary>
  internal FieldBuilder staticToTelsalinField_;
  internal FieldBuilder instanceToTelsalinField_;

  /// <summary>
  /// $idx is returned by the emitted $get_idx method and passed to InstanceDispose when the object
  /// is disposed.
  /// </summary>
  internal FieldBuilder idxBuilder_;
  internal FieldBuilder disposedBuilder_;

  internal MethodBuilder     get_idx_;
  internal MethodBuilder     IDisposable_Dispose_;

  /// <summary>
  /// Set elsewhere as constructors are emitted; FinalizeNamespace adds a default constructor only
  /// while the matching flag is still false.
  /// </summary>
  internal bool hasConstructors_;
  internal bool hasClassConstructors_;
  /// <summary>
  /// Cache keyed by name, so several accessors for one property share one PropertyBuilder.
  /// </summary>
  internal Dictionary<string, PropertyBuilder> properties_;

  bool hasDefaultMember_;

  internal int idxTemplate_;

  /// <summary>
  /// Fields with a usable initial value; DefineFieldInitializers emits one initializer call per
  /// entry, in list order.
  /// </summary>
  internal List<FieldBuilder> initializedInstanceFields_ = new ();

  internal List<FieldBuilder> initializedSharedFields_ = new ();


  [DllImport("Host", CharSet = CharSet.Unicode)]
  static extern IntPtr NAMESPACEINFO_get_nth_interface_handle(IntPtr sdyalog, IntPtr lp, int n);

  /// <summary>
  /// Asks the host for the n-th interface handle of this namespace and unwraps it as a Type;
  /// AddInterfaceImplementations counts n up from 0 and stops at the first null.
  /// </summary>
  internal Type NthInterface(Workspace workspace, int n)
  {
    var handle = NAMESPACEINFO_get_nth_interface_handle(workspace.sdyalog, namespaceinfo_.cls(workspace).lp, n);
    return GCHANDLE.Object<Type>(handle);
  }

  void AddInterfaceImplementations()
  {
    int i=0;
    Type iface = null;
    while ((iface = NthInterface(workspace_, i++)) != null)
    {
      typeBuilder_.AddInterfaceImplementation(iface);
    }
  }

  internal
  PropertyBuilder GetProperty(string name, Type Rslt, Type[] Args)
  {
    PropertyBuilder prop;
    // The first call fixes the property's type and index types; later calls with the same name
    // return that builder, whatever Rslt and Args they pass.
    if (!properties_.TryGetValue(name, out prop)){
      prop = typeBuilder_.DefineProperty(name, PropertyAttributes.None, Rslt, Args);
      properties_.Add(name, prop);
    }
    return prop;
  }

  void Compiling(string name, bool doing, Error err)
  {
  }

  /// <summary>
  /// Converts the namespace's using list into a string array for the fallback type resolver.
  /// </summary>
  string[] ReadUsing (LOCALP lp)
  {
    return (string[]) Converters.ConvertToType (lp, typeof(string[]));
  }

  void DefineIDXGetterFunction ()
  {
    // A private virtual method whose body is just this, ldfld $idx, ret, so it depends on
    // idxBuilder_ being defined first.
    get_idx_ = typeBuilder_.DefineMethod ("$get_idx",
                                          MethodAttributes.Private  |
                                          MethodAttributes.Virtual,
                                          typeof(int), null);

    ILGenerator IL = get_idx_.GetILGenerator ();
    IL.Emit (OpCodes.Ldarg_0);
    IL.Emit (OpCodes.Ldfld, idxBuilder_);
    IL.Emit (OpCodes.Ret);
  }

  /// <summary>
  /// Returns the short Name rather than FullName, or (null, null) when nothing resolves; a null or
  /// empty name gives object.
  /// </summary>
  internal (string, Type) ResolveType(string name)
  {
    Type type = null;

    if (String.IsNullOrEmpty (name))
    {
      type = typeof(object);
    }
    else
    {
      // Array and by-ref suffixes are cut off only for the workspace lookup, and put back on the
      // workspace type found; the fallback resolver gets the full name.
      var typename = name.Split (new char[] { '[', '&' })[0];

      // Looking in the workspace first lets types still being built in this module be referenced
      // by name.
      type = workspace_builder_.workspace_.FindTypeBuilder(namespaceinfo_.idx, typename);

      if (null == type)
      {
        // Only Item2 of the fallback's result is used; its name part is ignored.
        type = Types.ResolveType(workspace_builder_.reporter_, Assemblies_ , Using_ , name).Item2;
      }
      else
      {
        // "[]" makes an array, "[,]" an array of rank 2 and "&" a by-ref type, left to right.
        foreach (var suffix in name.Substring (typename.Length).Split (']'))
        {
          // Example: for "Foo[,]&" the remainder "[,]&" splits into "[," and "&"; "[," trims to
          // "[" and gives MakeArrayType(2) because its length is 2, then "&" makes it by-ref. For
          // "Foo[]" the pieces are "[" and "", and the empty one changes nothing.
          type = suffix == "&" ? type.MakeByRefType () : suffix == "[" ? type.MakeArrayType () :
                 suffix.Trim (',') == "[" ? type.MakeArrayType (suffix.Length) : type;
        }
      }
    }

    return  (type != null ? type.Name : null, type);
  }

  internal NamespaceBuilder (WorkspaceBuilder workspace_builder, NAMESPACEINFO namespaceinfo)
  {
    namespaceinfo_ = namespaceinfo;
    workspace_builder_ = workspace_builder;

    fullname_   = namespaceinfo_.name;

    // For "A.B.C" x is 3, giving namespace "A.B" and class "C"; with no dot, or only a leading
    // one, the whole name is the class name.
    int x = fullname_.LastIndexOf('.');

    workspace_ = workspace_builder_.workspace_;

    if (namespaceinfo_.ass != null)
    {
      Assemblies_ = namespaceinfo_.ass.ToArray();
    }

    // Assemblies_ and Using_ must be set before the ResolveType call below, which passes both to
    // the fallback resolver.
    Using_ = ReadUsing (namespaceinfo_.qusing (workspace_));

    properties_ = new Dictionary<string, PropertyBuilder>(0);

    Type basetype = null;

    // idxTemplate_ keeps the namespace index; a null or empty base class name resolves to object
    // just below.
    idxTemplate_ = namespaceinfo_.idx;
    (_, basetype) = ResolveType(namespaceinfo_.baseclass);
    is_interface_=namespaceinfo_.is_interface;

    if (x > 0)
    {
      namespacename_ = fullname_.Substring (0,x);
      classname_ = fullname_.Substring (x+1);
    }
    else
    {
      namespacename_ = "";
      classname_ = fullname_;
    }

    TypeAttributes ta = TypeAttributes.Public;

    // A void base class is taken to mean a value-like type, so it derives from ValueType and is
    // sealed with sequential layout.
    if (null != basetype && basetype.Equals(typeof(void)))
    {
      basetype = typeof(ValueType);
      is_value_type_ = true;
      ta|=TypeAttributes.Sealed;
      ta|=TypeAttributes.SequentialLayout;
    };

    // Defined in the module owned by the WorkspaceBuilder under the full dotted name.
    typeBuilder_ = workspace_builder_.moduleBuilder_.DefineType(fullname_, ta, basetype);

    // This Indent is undone by the Exdent after CreateType in FinalizeNamespace, so members
    // emitted in between are reported one level deeper.
    workspace_builder.reporter_.Info("Emitting Type " + classname_);
    workspace_builder_.reporter_.Indent();

    // Registering the builder under its index lets ResolveType find this type, including in its
    // own field types and signatures.
    workspace_.SaveTypeBuilder(typeBuilder_, namespaceinfo_.idx);

    Type todyalog_talk = typeof(ToTelsalin);

    staticToTelsalinField_ = typeBuilder_.DefineField ("$ToTelsalinStatic",
                                                     todyalog_talk,
                                                     FieldAttributes.Private | FieldAttributes.Static);

    instanceToTelsalinField_ = typeBuilder_.DefineField ("$ToTelsalinInstance",
                                                       todyalog_talk,
                                                       FieldAttributes.Private);

    idxBuilder_ = typeBuilder_.DefineField ("$idx", typeof(int), FieldAttributes.Private);
    disposedBuilder_ = typeBuilder_.DefineField ("$disposed", typeof(bool), FieldAttributes.Private);

    // Must follow the $idx field definition above, since the getter's body loads that field.
    DefineIDXGetterFunction ();

    // Declared now so the initializer methods exist as MethodBuilders while members are emitted;
    // their bodies are written only in FinalizeNamespace, after every EmitField call has filled
    // the lists.
    DeclareFieldInitializers ();


    AddInterfaceImplementations();

  }

  /// <summary>
  /// Must be called once, after all fields and functions are emitted, because CreateType completes
  /// the type; any exception is reported and turned into EEXCEPTION.
  /// </summary>
  internal Error FinalizeNamespace ()
  {
    Error ret = Error.ENONE;
    try
    {
      // Interfaces get no default instance constructor, but a default class constructor is still
      // added below when none was emitted.
      if (!hasConstructors_ &&
          !is_interface_)
      {
        new Function.Overload().EmitDefaultConstructor(this);
      }

      if (!hasClassConstructors_)
      {
        new Function.Overload().EmitDefaultClassConstructor(this,workspace_builder_.multihost_);
      }

      // Initializers and Dispose/Finalize are emitted here so they see every field recorded by
      // EmitField before CreateType.
      DefineFieldInitializers ();

      DefineFinalizers ();

      typeBuilder_.CreateType();
      workspace_builder_.reporter_.Exdent();
      workspace_builder_.reporter_.Info("Emitted Type " + classname_);
    }
    catch (Exception e)
    {
      workspace_builder_.reporter_.Exception(e);
      ret = Error.EEXCEPTION;
    }

    return ret;
  }

  /// <summary>
  /// Exports each overload in turn; error keeps only the last overload's result, so 1 means the
  /// last export returned ENONE and nothing threw, otherwise 0.
  /// </summary>
  internal int EmitFunction(string name, IntPtr info)
  {
    Error error = Error.ENONE;
    var um_args = new LOCALP(workspace_builder_.workspace_);

    try
    {
      var fn = new Function(this, Assemblies_, Using_, name, info);
      for (var overload = fn.Overloads; overload != null; overload = overload.Next())
      {
        error = overload.Export(this, overload.PropNames_);
        workspace_builder_.reporter_.Info("Emitted function " + overload.ToString());
      }
    }
    catch (Exception e)
    {
      workspace_builder_.reporter_.Exception(e);
      error = Error.EEXCEPTION;
    }

    // Runs after both the success and the exception path.
    um_args.Cutp();

    return (error == Error.ENONE) ? 1 : 0;
  }

  /// <summary>
  /// Only the first name becomes the type's DefaultMemberAttribute; later calls are ignored.
  /// </summary>
  internal void AddDefaultMember(string name)
  {
    if (!hasDefaultMember_){
      object [] args= new object[] {name};
      Type [] types = new Type[] {typeof (string)};
      ConstructorInfo constructor = typeof(System.Reflection.DefaultMemberAttribute).GetConstructor(types);
      var da_builder = new CustomAttributeBuilder(constructor, args);
      typeBuilder_.SetCustomAttribute(da_builder);
      hasDefaultMember_ = true;
    }
  }

  /// <summary>
  /// Emitted in two passes around the caller's own IL: pass 1 pushes this, pass 2 stores the value
  /// the caller left on the stack, into the instance field when the argument at
  /// interpreter_arg_index is non-null, else into the static field. Other pass values emit nothing.
  /// </summary>
  internal void EmitToTelsalinFieldSetter(ILGenerator IL, int pass, int interpreter_arg_index)
  {
    if (pass == 1)
    {
      IL.Emit(OpCodes.Ldarg_0);
      return;
    }

    if (pass == 2)
    {
      var has_interpreter = IL.DefineLabel();
      var done = IL.DefineLabel();

      // ldnull followed by cgt_un yields 1 for a non-null reference, so the branch is taken when
      // an interpreter argument was passed.
      IL.Emit(OpCodes.Ldarg, interpreter_arg_index);
      IL.Emit(OpCodes.Ldnull);
      IL.Emit(OpCodes.Cgt_Un);
      IL.Emit(OpCodes.Brtrue_S, has_interpreter);
      IL.Emit(OpCodes.Stfld, staticToTelsalinField_);

      IL.Emit(OpCodes.Br_S, done);
      IL.MarkLabel(has_interpreter);

      IL.Emit(OpCodes.Stfld, instanceToTelsalinField_);
      IL.MarkLabel(done);
    }
  }


  /// <summary>
  /// Leaves one ToTelsalin on the stack: for static members the static field; for instance members
  /// the instance field when it is non-null, otherwise the static one.
  /// </summary>
  internal void EmitToTelsalinFieldGetter(ILGenerator IL, bool static_member)
  {
    var has_instance_toTelsalin = IL.DefineLabel();
    var done = IL.DefineLabel();

    if (static_member)
    {
      IL.Emit(OpCodes.Ldsfld, staticToTelsalinField_);
    }
    else
    {
      IL.Emit(OpCodes.Ldarg_0);         // We are an instance method
      IL.Emit(OpCodes.Ldfld, instanceToTelsalinField_);
      IL.Emit(OpCodes.Ldnull);
      IL.Emit(OpCodes.Cgt_Un);
      IL.Emit(OpCodes.Brtrue_S, has_instance_toTelsalin);

      IL.Emit(OpCodes.Ldarg_0); // The static one
      IL.Emit(OpCodes.Ldfld, staticToTelsalinField_);
      IL.Emit(OpCodes.Br_S, done);
      IL.MarkLabel(has_instance_toTelsalin);

      IL.Emit(OpCodes.Ldarg_0);
      IL.Emit(OpCodes.Ldfld, instanceToTelsalinField_);
      IL.MarkLabel(done);
    }
  }


  internal void EmitToTelsalinFieldGetter(ILGenerator IL)
  {
    EmitToTelsalinFieldGetter(IL, false);
  }

  /// <summary>
  /// IDisposable has a single method, so entry 0 of the base type's interface map is its Dispose
  /// implementation; the result is null when the base does not implement IDisposable or the map
  /// cannot be read.
  /// </summary>
  MethodInfo base_dispose()
  {
    MethodInfo base_dispose = null;

    if (typeof (IDisposable).IsAssignableFrom (typeBuilder_.BaseType))
      {
        try
          {
            base_dispose = typeBuilder_.BaseType.GetInterfaceMap (typeof(IDisposable)).TargetMethods [0];
          }
        catch (Exception) { }
      }

    return base_dispose;
  }

  bool base_disposes()
  {
    return null != base_dispose ();
  }

  //
  // Call Dispose, but ignore the result
  //

  void InjectInstanceDisposeCall (ILGenerator IL)
  {
    // We need the Telsalin class
    EmitToTelsalinFieldGetter(IL, false);

    // Arguments after the ToTelsalin: $idx, the constant 1 and the current $disposed flag.
    IL.Emit (OpCodes.Ldarg_0);
    IL.Emit (OpCodes.Ldfld, idxBuilder_);
    IL.Emit (OpCodes.Ldc_I4, 1);
    IL.Emit (OpCodes.Ldarg_0);
    IL.Emit (OpCodes.Ldfld, disposedBuilder_);
    IL.Emit (OpCodes.Call, typeof(ToTelsalin).GetMethod ("InstanceDispose"));
    IL.Emit (OpCodes.Pop); // Ignore the result

    IL.Emit (OpCodes.Ldarg_0); // Mark us as disposed
    IL.Emit (OpCodes.Ldc_I4, 1);
    IL.Emit (OpCodes.Stfld, disposedBuilder_);

  }

  void InjectBaseDisposeCall (ILGenerator IL)
  {
    // We can only call the base if the base disposes
    if (base_disposes())
    {
      IL.Emit (OpCodes.Ldarg_0);
      IL.Emit (OpCodes.Call, base_dispose ());
    }
  }

  /// <summary>
  /// Pushes this so GC.SuppressFinalize stops the Finalize override from running after an explicit
  /// Dispose.
  /// </summary>
  void InjectSuppressFinalize (ILGenerator IL)
  {
    IL.Emit (OpCodes.Ldarg_0);
    IL.Emit (OpCodes.Call, typeof(GC).GetMethod ("SuppressFinalize"));
  }

  /// <summary>
  /// Base Dispose runs first, then the interpreter-side dispose, then finalization is suppressed.
  /// </summary>
  void InjectDisposeSequence (ILGenerator IL)
  {
    InjectBaseDisposeCall (IL);
    InjectInstanceDisposeCall (IL);
    InjectSuppressFinalize (IL);
  }

  /// <summary>
  /// PrivateScope is 0, so OR-ing this into Finalize's attributes adds no flag.
  /// </summary>
  MethodAttributes InterfaceAttributes ()
  {
    return MethodAttributes.PrivateScope;
  }

  /// <summary>
  /// Does nothing when a Dispose method has already been emitted for this type, or for an
  /// interface.
  /// </summary>
  void DefineFinalizers ()
  {
    if (null == IDisposable_Dispose_ && !is_interface_)
    {
      ILGenerator IL;
      MethodAttributes mattrs;

      // FamANDAssem together with Family equals Public, so by default $Dispose is a public virtual
      // method.
      mattrs = MethodAttributes.FamANDAssem |
        MethodAttributes.Family |
        MethodAttributes.Virtual|
        MethodAttributes.HideBySig;

      //
      // If we have a base then we need to override
      // the IDisposable.Dispose of our base
      //
      if(base_disposes())
      {
        var bd = base_dispose();
        mattrs = bd.Attributes;

        // Only a virtual, non-final base Dispose is overridden, and the override copies its
        // attributes.
        if ((mattrs & (MethodAttributes.Virtual|MethodAttributes.Final)) == MethodAttributes.Virtual)
        {
          IDisposable_Dispose_ = typeBuilder_.DefineMethod("$Dispose",
                                                           bd.Attributes,
                                                           null, null);
          typeBuilder_.DefineMethodOverride(IDisposable_Dispose_, bd);
        }
      }

      //
      // If we didnt get one from our base then make one
      //
      if (null == IDisposable_Dispose_)
      {
        //
        // If we dont have an implementation for IDisposable
        // then we need to define one
        //
        if(!base_disposes())
        {
          // Declared only when the base does not already implement IDisposable.
          typeBuilder_.AddInterfaceImplementation(typeof(IDisposable));
        };

        // Reached when the base has no Dispose or a final or non-virtual one; in that last case
        // mattrs still holds the base's attributes, so the new method takes them. The override
        // maps straight to IDisposable.Dispose.
        IDisposable_Dispose_ = typeBuilder_.DefineMethod("$Dispose",
                                                         mattrs,
                                                         null, null);

        typeBuilder_.DefineMethodOverride(IDisposable_Dispose_,
                                          typeof(IDisposable).GetMethod ("Dispose"));
      }

      IL = IDisposable_Dispose_.GetILGenerator();

      // Tear down whatever we need to.
      InjectDisposeSequence(IL);

      IL.Emit(OpCodes.Ret);

      //
      // Override Finalize to call our IDisposable_Dispose
      //
      var Finalize = typeBuilder_.DefineMethod("Finalize",
                                              MethodAttributes.FamANDAssem |
                                              MethodAttributes.Family |
                                              MethodAttributes.Virtual |
                                              MethodAttributes.HideBySig |
                                              InterfaceAttributes (),
                                              null, null);


      IL = Finalize.GetILGenerator ();

      // Call our Dispose with Exception handling

      IL.BeginExceptionBlock ();
      // The Dispose call sits in a try block whose catch drops the exception object, so a failing
      // Dispose does not leave Finalize.
      IL.Emit (OpCodes.Ldarg_0);
      IL.Emit (OpCodes.Call, IDisposable_Dispose_);
      IL.BeginCatchBlock (typeof(System.Exception));
      IL.Emit (OpCodes.Pop); // Dont kill off Finaliser thread
      IL.EndExceptionBlock ();

      // If our parent defined a finalizer then we need to
      // call that.
      var base_finalizer = typeBuilder_.BaseType.GetMethod ("Finalize",
                           BindingFlags.Public|
                           BindingFlags.NonPublic|
                           BindingFlags.Instance);
      // A base Finalize, when found, runs after Dispose and outside the try block.
      if (null != base_finalizer)
      {
        IL.Emit (OpCodes.Ldarg_0);
        IL.Emit (OpCodes.Call, base_finalizer);
      }
      IL.Emit (OpCodes.Ret);

    }
  }

  void DeclareFieldInitializers ()
  {
    initializeInstanceFields_ = typeBuilder_.DefineMethod ("$InitializeInstanceFields",
                                                           MethodAttributes.Private, null, null);
    initializeSharedFields_ = typeBuilder_.DefineMethod ("$InitializeSharedFields",
                                                         MethodAttributes.Private | MethodAttributes.Static, null, null);
  }

  /// <summary>
  /// Each recorded field becomes one call: the instance version passes ToTelsalin, this, the Type
  /// of the type being built and the field name; the shared version omits this. With an empty list
  /// a body is just ret.
  /// </summary>
  void DefineFieldInitializers()
  {
    Type tp=typeof(ToTelsalin);
    MethodInfo GetTypeFromHandle = typeof(Type).GetMethod("GetTypeFromHandle");
    MethodInfo miInstanceInitializer = tp.GetMethod ("InitializeInstanceField");
    MethodInfo miSharedInitializer = tp.GetMethod ("InitializeSharedField");

    var IL = initializeInstanceFields_.GetILGenerator(); // Start with Instance

    foreach (var builder_ in initializedInstanceFields_)
    {

      EmitToTelsalinFieldGetter(IL);
      
      // Args
      IL.Emit (OpCodes.Ldarg_0); // Field owner

      IL.Emit (OpCodes.Ldtoken, typeBuilder_); // Field Type
      IL.Emit (OpCodes.Call, GetTypeFromHandle);

      // The field name
      IL.Emit (OpCodes.Ldstr, builder_.Name);

      // Go
      IL.Emit (OpCodes.Call, miInstanceInitializer); // Init the field

    }
    IL.Emit (OpCodes.Ret);

    // Now do the shared version

    IL = initializeSharedFields_.GetILGenerator();


    foreach (var builder_ in initializedSharedFields_)
    {
      EmitToTelsalinFieldGetter(IL, true);

      IL.Emit (OpCodes.Ldtoken, typeBuilder_); // Field Type
      IL.Emit (OpCodes.Call, GetTypeFromHandle);

      // The field name
      IL.Emit (OpCodes.Ldstr, builder_.Name);

      // Go
      IL.Emit (OpCodes.Call, miSharedInitializer); // Init the field
    }

    IL.Emit (OpCodes.Ret);

  }

  /// <summary>
  /// Records a field only when the host supplies an initial value. A converted value is
  /// XML-serialized into an InitialFieldValueAttribute; a null for a reference type is recorded
  /// without the attribute; a null for a value type, or any failure, is reported and the field is
  /// not recorded, while EmitField still succeeds.
  /// </summary>
  void AddInitialFieldValue(FieldBuilder builder_,
			    NETFIELDINFO fld,
			    List<FieldBuilder> list)
  {
    try
    {
      var initial = fld.value(workspace_);

      if (initial.get_p_at() != null)
	{
	  object [] args   = { null, null};
	  Type [] types    = { typeof(byte[]), typeof(Type)};
	  ConstructorInfo constructor;
	  CustomAttributeBuilder builder;
	  Type type;

	  var o = Converters.ConvertToType(initial, builder_.FieldType);

          if (null == o && builder_.FieldType.IsValueType)
          {
            throw new ArgumentException ("cannot convert");
          }

          if (null != o)
          {
            // The serializer uses the converted object's runtime type, which can be more specific
            // than the field type, and that same type is stored in the attribute.
            var serializer = new System.Xml.Serialization.XmlSerializer(o.GetType());
            var S = new System.IO.MemoryStream();
            serializer.Serialize(S,o);
            args[0] = S.ToArray();
            types[0] = typeof(byte[]);
            args[1] = o.GetType ();
            types[1] = typeof(Type);
            type = typeof(InitialFieldValueAttribute);
            constructor = type.GetConstructor(types);
            builder = new CustomAttributeBuilder(constructor, args);
            builder_.SetCustomAttribute(builder);
          }

	  list.Add(builder_);
	}
    }
    catch (Exception)
    {
      workspace_builder_.reporter_.Error("Initial value for field " + "\"" + builder_.Name + "\""
					 + "  could not be serialized");
    }
  }

  /// <summary>
  /// Defines one field from a NETFIELDINFO and returns ENONE, or the error
  /// Exceptions.Utils.ReturnException gives for a thrown exception.
  /// </summary>
  internal Error EmitField (IntPtr um_args)
  {
    Error ret = Error.ENONE;

    try
    {
      var args = new NETFIELDINFO(um_args);

      // Protected wins over public; shared adds Static. Public shared maps to FamANDAssem | Family,
      // which is 6, the value of Public.
      FieldAttributes attributes = FieldAttributes.PrivateScope;

      // Example: PROTECTED with PUBLIC and SHARED gives Family | Static, since protected is
      // checked first.
      if (args.flags.HasFlag(CallFlags.OOF_PROTECTED))
      {
	if (args.flags.HasFlag(CallFlags.OOF_SHARED))
	{
	  attributes = FieldAttributes.Family | FieldAttributes.Static;
	}
	else
	{
	  attributes = FieldAttributes.Family;
	}
      }
      else
      {
	if (args.flags.HasFlag(CallFlags.OOF_PUBLIC))
	{
	  if (args.flags.HasFlag(CallFlags.OOF_SHARED))
	  {
	    attributes = FieldAttributes.FamANDAssem | FieldAttributes.Family | FieldAttributes.Static;
	  }
	  else
	  {
	    attributes = FieldAttributes.Public;
	  }
	}
	else
	{
	  if (args.flags.HasFlag(CallFlags.OOF_SHARED))
	  {
	    attributes = FieldAttributes.Private | FieldAttributes.Static;
	  }
	  else
	  {
	    attributes = FieldAttributes.Private;
	  }
	}
      }

      var type_lp = args.type (workspace_);

      // Without a type in the description, the field is typed object.
      Type type = typeof(object);

      if (type_lp.get_p_at() != null)
      {
        var typename = Converters.ConvertToString(type_lp);
        (_, type) = ResolveType(typename);
      }

      var builder_ = typeBuilder_.DefineField(args.name, type, attributes);

      // Shared fields feed $InitializeSharedFields, all others $InitializeInstanceFields.
      if (args.flags.HasFlag(CallFlags.OOF_SHARED))
      {
	AddInitialFieldValue (builder_, args, initializedSharedFields_);
      }
      else
      {
	AddInitialFieldValue (builder_, args, initializedInstanceFields_);

      }
    }
    catch (Exception e)
    {
      ret = Exceptions.Utils.ReturnException (workspace_, e);
    }

    return ret;

  }

}

}
