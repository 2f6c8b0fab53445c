/*
 * Turns exported function descriptions, read from LNS pocket structures, into Reflection.Emit
 * members on the type a NamespaceBuilder is building. Function reads the flags, property names,
 * base constructor arguments and the first Overload. Each Overload decodes its own result and
 * Parameter list and reaches the next overload through Next. Export then defines a type
 * initializer, constructor, property accessor or plain method. The emitted IL packs the arguments,
 * calls ToTelsalin.Call with the instance index and disposed flag, converts the result and copies
 * by-reference arguments back; parameterless interface Dispose functions also get a dispose
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml.Serialization;

using Telsalin.CoreBridge.ExportStructs;

namespace Telsalin.CoreBridge.Export
{
    /// <summary>
    /// Holds one exported name. Every Overload built from it copies Flags_, PropNames_ and
    /// BaseConstructorArgs_, so these describe the name as a whole rather than a single signature.
    /// </summary>
    class Function
    {
        /// <summary>
        /// Becomes the internal name of every overload, and also their external name unless an
        /// overload supplies its own.
        /// </summary>
        internal string Name_;
        /// <summary>
        /// Head of the overload chain; further overloads come from calling Next on it, and it is
        /// null when pocket 1 of the info block is absent.
        /// </summary>
        internal Overload Overloads;
        Assembly[] Assemblies_;
        string[] Using_;
        string PropNames_;
        string BaseConstructorArgs_;
        CallFlags Flags_;
        /// <summary>
        /// Supplies ResolveType for parameter and interface names; the nested classes reach it
        /// through their Function.
        /// </summary>
        NamespaceBuilder namespace_;

        internal Function(NamespaceBuilder parentnamespace, Assembly[] Assemblies, string[] Using, string name, IntPtr info)
        {
            Name_ = name;
            namespace_ = parentnamespace;
            // The info block is read by slot: value 1 holds the call flags, pocket 3 the property
            // names, pocket 0 the base constructor arguments and pocket 1 the first overload.
            LNS lns = new LNS(namespace_.workspace_, info);
            Using_ = Using;
            Assemblies_ = Assemblies;

            Flags_ = (CallFlags)(uint)lns.ValueAt(1);

            POCKET p = lns.PocketAt(3);
            // An absent pocket leaves PropNames_ null, while an absent base constructor argument
            // pocket gives an empty string.
            PropNames_ = (p == null) ? null : (string)p;

            p = lns.PocketAt(0);
            BaseConstructorArgs_ = (p == null) ? "" : (string)p;

            // Must come last, because the Overload constructor copies Flags_, BaseConstructorArgs_
            // and PropNames_ from this object.
            Overloads = Overload.FromPocket(this, lns.PocketAt(1));
        }

        /// <summary>
        /// One declared argument or the result of an overload, with its name, resolved type and
        /// whether that type is by reference.
        /// </summary>
        internal class Parameter
        {
            internal string Name_;
            internal string TypeName_;
            internal Type Type_;
            internal bool is_result_;
            internal bool by_ref_;

            internal static int ParamCount(LNS lns)
            {
                // Each parameter takes NPTRS (two) pockets, name then type name, so six pockets
                // give three parameters; a null list counts as zero parameters.
                return (lns == null ? 0 : lns.PCOUNT / NPTRS);
            }

            /// <summary>
            /// Placeholder used by the parameterless Overload: a result defaults to void, an
            /// argument has no type at all.
            /// </summary>
            internal Parameter(bool is_result)
            {
                is_result_ = is_result;
                Name_ = null;
                TypeName_ = null;
                Type_ = null;
                by_ref_ = false;
                if (is_result_)
                    Type_ = typeof(void);
            }

            internal Parameter(Function function, LNS lns, int index, bool is_result)
            {
                is_result_ = is_result;
                if (lns != null)
                {
                    POCKET p;

                    // For index 2 the name is read from pocket 4 and the type name from pocket 5;
                    // a missing name becomes the internal name built from "param_2".
                    p = lns.PocketAt(index * NPTRS);
                    Name_ = (p == null) ? Tools.InternalName("param_" + index.ToString()) : (string)p;

                    ArgFlags flags = (ArgFlags)(uint)lns.ValueAt(index);

                    p = lns.PocketAt(1 + (index * NPTRS));
                    string TypeName = (string)p;

                    (TypeName_, Type_) = function.namespace_.ResolveType(TypeName);
                    // by_ref_ follows the resolved type, so it is true exactly when ResolveType
                    // returned a by-reference type; a null resolved type would throw here.
                    by_ref_ = Type_.IsByRef;
                }
                else
                {
                    // With no list, as for an absent result pocket, the parameter has no name or
                    // type name, and only a result gets a type (void).
                    Name_ = null;
                    TypeName_ = null;
                    Type_ = null;
                    if (is_result_)
                        Type_ = typeof(void);
                }
            }

            /// <summary>
            /// Gives "type name" for arguments and only the type name for a result, as used by
            /// Overload.ToString.
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(TypeName_);
                if (!is_result_)
                    sb.Append(" " + Name_);
                return sb.ToString();
            }

            /// <summary>
            /// Pockets per parameter; ParamCount and the pocket offsets in the constructor both
            /// depend on it.
            /// </summary>
            static int NPTRS = 2;
        }

        /// <summary>
        /// An Overload is itself an LNS over its pocket: pocket 0 is the result list, pocket 1 the
        /// argument list, pocket 2 an optional external name, and Link leads to the next overload.
        /// </summary>
        internal class Overload : LNS
        {
            internal Parameter Rslt_;
            internal Parameter[] Parameters_;
            /// <summary>
            /// ExternalName_ names the emitted member and drives the Dispose check, while
            /// InternalName_, set only to the function name, is what the generated IL passes to
            /// ToTelsalin.Call.
            /// </summary>
            internal string ExternalName_;
            internal string InternalName_;
            internal Function Function_;

            internal CallFlags Flags_;
            internal string PropNames_;
            internal string BaseConstructorArgs_;

            internal bool shared_;
            internal bool virtual_;
            internal bool override_;
            internal bool protected_;
            internal bool constructor_;
            internal bool class_constructor_;
            internal bool web_method_;
            internal bool interface_fn_;
            internal bool setter_;
            internal bool getter_;
            internal bool indexer_;

            /// <summary>
            /// Set by FullInterfaceName for interface functions; OverrideInterfaceMethod looks the
            /// method up on it.
            /// </summary>
            private Type interface_type_;

            /// <summary>
            /// Parameterless form for emitting code that needs no decoded signature, as in
            /// EmitDefaultClassConstructor: no arguments and a void result.
            /// </summary>
            internal Overload()
            {
                Parameters_ = new Parameter[0];
                Rslt_ = new Parameter(true);
            }

            /// <summary>
            /// Resolves everything before the last dot as a type and rebuilds the name with the
            /// resolved qualifier, e.g. "IShape.Area" with IShape resolving to "Geo.IShape" gives
            /// "Geo.IShape.Area".
            /// </summary>
            private string FullInterfaceName(string name)
            {
                // assume the interface function imports are of the form <default ns qualifier>.<fn name>,
                int i = name.LastIndexOf('.');
                // The name must contain a dot; without one LastIndexOf gives -1 and Substring
                // throws, which Export would report as an exception.
                string fn = name.Substring(0, i);

                (string fqname, Type interface_type) = Function_.namespace_.ResolveType(fn);
                // Kept so that Export can later map the emitted method onto the interface's
                // method.
                interface_type_ = interface_type;
                return fqname + name.Substring(i);
            }


            /// <summary>
            /// Decodes everything Export needs; the flags come from the owning Function, so all
            /// overloads of one name share them.
            /// </summary>
            public Overload(Function function, POCKET p) : base(p)
            {
                Function_ = function;
                Flags_ = Function_.Flags_;
                BaseConstructorArgs_ = function.BaseConstructorArgs_;
                shared_ = Flags_.HasFlag(CallFlags.OOF_SHARED);
                constructor_ = Flags_.HasFlag(CallFlags.OOF_CTOR);
                class_constructor_ = Flags_.HasFlag(CallFlags.OOF_CCTOR);
                setter_ = Flags_.HasFlag(CallFlags.OOF_SETTER);
                getter_ = Flags_.HasFlag(CallFlags.OOF_GETTER);
                indexer_ = Flags_.HasFlag(CallFlags.OOF_INDEXER);
                virtual_ = Flags_.HasFlag(CallFlags.OOF_VIRTUAL);
                override_ = Flags_.HasFlag(CallFlags.OOF_OVERRIDE);
                protected_ = Flags_.HasFlag(CallFlags.OOF_PROTECTED);
                interface_fn_ = Flags_.HasFlag(CallFlags.OOF_INTERFACEFN);
                web_method_ = false;

                // Both names start as the function name; only the external one can be replaced
                // from pocket 2, and for interface functions it is then expanded to its fully
                // qualified interface form.
                ExternalName_ = InternalName_ = Function_.Name_;

                POCKET pname = PocketAt(2);
                string name = (pname != null) ? (string)pname : null;
                if (name != null)
                {
                    ExternalName_ = name;
                    if (interface_fn_) 
                        ExternalName_ = FullInterfaceName(ExternalName_);
                }

                LNS rpn = LNS.FromPocket(PocketAt(0));

                // The result is read as parameter 0 of the list in pocket 0; with no list it stays
                // void with no type name.
                Rslt_ = new Parameter(Function_, rpn, 0, true);
                // Only the displayed name is filled in here: constructors show no result type,
                // everything else shows void.
                if (Rslt_.TypeName_ == null)
                    Rslt_.TypeName_ = constructor_ ? "" : "void";

                rpn = LNS.FromPocket(PocketAt(1));
                // Argument i reads pockets 2i and 2i+1 of the list in pocket 1.
                Parameters_ = new Parameter[Parameter.ParamCount(rpn)];
                for (int i = 0; i < Parameter.ParamCount(rpn); ++i)
                    Parameters_[i] = new Parameter(Function_, rpn, i, false);

                PropNames_ = Function_.PropNames_;
            }

            internal static Overload FromPocket(Function function, POCKET p)
            {
                // A missing pocket yields null, which is how the chain walked by Next ends.
                return (p == null) ? null : new Overload(function, p);
            }

            /// <summary>
            /// Takes the part after the last dot and adds get_ or set_ unless already there; e.g.
            /// "Geo.IShape.Area" as a getter gives "get_Area", or "Geo.IShape.get_Area" when full.
            /// With no dot the whole name is used and the prefix is empty.
            /// </summary>
            string GetPropertyAccessorName(bool full)
            {
                int dpos = ExternalName_.LastIndexOf('.');
                string name = ExternalName_.Substring(dpos + 1);

                if (setter_ && !name.StartsWith("set_")) name = "set_" + name;
                if (getter_ && !name.StartsWith("get_")) name = "get_" + name;
                if (full)
                {
                    string ns = ExternalName_.Substring(0, dpos + 1);
                    name = ns + name;
                }
                return (name);
            }

            /// <summary>
            /// Leaves the instance index on the stack: the stored idx field when non-zero,
            /// otherwise the value returned by calling get_idx_ on this.
            /// </summary>
            void EmitIDXGetterCall(NamespaceBuilder nsBuilder, ILGenerator IL)
            {
                Label IdxGetTrue = IL.DefineLabel();
                Label HaveIdx = IL.DefineLabel();

                IL.Emit(OpCodes.Ldarg_0);
                IL.Emit(OpCodes.Ldfld, nsBuilder.idxBuilder_);
                IL.Emit(OpCodes.Ldc_I4_0);
                // Ceq yields 1 when the field is zero, so Brtrue branches to the getter call for
                // an unset index.
                IL.Emit(OpCodes.Ceq);

                IL.Emit(OpCodes.Brtrue, IdxGetTrue);

                IL.Emit(OpCodes.Ldarg_0);
                IL.Emit(OpCodes.Ldfld, nsBuilder.idxBuilder_);
                // Both branches push exactly one int, so the stack is balanced where they meet at
                // HaveIdx.
                IL.Emit(OpCodes.Br, HaveIdx);

                IL.MarkLabel(IdxGetTrue);
                IL.Emit(OpCodes.Ldarg_0);
                IL.Emit(OpCodes.Callvirt, nsBuilder.get_idx_);

                IL.MarkLabel(HaveIdx);
            }

            /// <summary>
            /// Finds the base type's implementation of IDisposable.Dispose through its interface
            /// map; IDisposable has a single method, so TargetMethods[0] is that one. Any exception
            /// while mapping yields null, as does a base type that is not disposable.
            /// </summary>
            MethodInfo base_dispose(NamespaceBuilder nsBuilder)
            {
                MethodInfo dispose_mi = null;

                // See if the base type implements IDisposable.
                if (typeof(IDisposable).IsAssignableFrom(nsBuilder.typeBuilder_.BaseType))
                {
                    try
                    {
                        InterfaceMapping x = nsBuilder.typeBuilder_.BaseType.GetInterfaceMap(typeof(IDisposable));
                        dispose_mi = x.TargetMethods[0];
                    }
                    catch (Exception)
                    { }
                }
                return dispose_mi;
            }

            bool base_disposes(NamespaceBuilder nsBuilder)
            {
                // Runs the full lookup; InjectBaseDisposeCall then repeats it to obtain the call
                // target.
                return null != base_dispose(nsBuilder);
            }

            void InjectBaseDisposeCall(NamespaceBuilder nsBuilder, ILGenerator IL)
            {
                if (base_disposes(nsBuilder))
                {
                    // Calls the base Dispose with a non-virtual Call on this, so the override
                    // being built is not dispatched to again.
                    IL.Emit(OpCodes.Ldarg_0);
                    IL.Emit(OpCodes.Call, base_dispose(nsBuilder));
                }
            }

            /// <summary>
            /// Emits InstanceDispose(idx, 1, disposed) on the ToTelsalin object, discards its
            /// result and then sets disposed to 1, so later generated calls pass true as their
            /// disposed argument.
            /// </summary>
            void InjectInstanceDisposeCall(NamespaceBuilder nsBuilder, ILGenerator IL)
            {
                nsBuilder.EmitToTelsalinFieldGetter(IL, false);
                IL.Emit(OpCodes.Ldarg_0);                             // our instance 
                IL.Emit(OpCodes.Ldfld, nsBuilder.idxBuilder_);
                IL.Emit(OpCodes.Ldc_I4, 1);                           // with destructor
                IL.Emit(OpCodes.Ldarg_0);
                IL.Emit(OpCodes.Ldfld, nsBuilder.disposedBuilder_);   // already disposed?
                IL.Emit(OpCodes.Call, typeof(ToTelsalin).GetMethod("InstanceDispose"));
                IL.Emit(OpCodes.Pop);
                IL.Emit(OpCodes.Ldarg_0);                             // finally, mark as disposed
                IL.Emit(OpCodes.Ldc_I4, 1);
                IL.Emit(OpCodes.Stfld, nsBuilder.disposedBuilder_);
            }

            void InjectSuppressFinalize(NamespaceBuilder nsBuilder, ILGenerator IL)
            {
                IL.Emit(OpCodes.Ldarg_0);
                // Passes this to GC.SuppressFinalize.
                IL.Emit(OpCodes.Call, typeof(System.GC).GetMethod("SuppressFinalize"));
            }

            /// <summary>
            /// Order is base Dispose, instance disposal, then finalizer suppression; Export appends
            /// it after the Call IL, so the exported function's own body runs first.
            /// </summary>
            void InjectDisposeSequence(NamespaceBuilder nsBuilder, ILGenerator IL)
            {
                InjectBaseDisposeCall(nsBuilder, IL);
                InjectInstanceDisposeCall(nsBuilder, IL);
                InjectSuppressFinalize(nsBuilder, IL);
            }

            /// <summary>
            /// Defines a public constructor and names its parameters at 1-based positions, since
            /// position 0 of DefineParameter is the return value. With and_interpreter, ArgTypes
            /// must already contain the extra Interpreter type, which is named $Interpreter at
            /// position Parameters_.Length + 1.
            /// </summary>
            ConstructorBuilder DefineSingleConstructor(NamespaceBuilder nsBuilder, Type[] ArgTypes, bool and_interpreter)
            {
                ConstructorBuilder conbuilder = nsBuilder.typeBuilder_.DefineConstructor(
                    MethodAttributes.Public,
                    CallingConventions.Standard,
                    ArgTypes);

                for (int i = 0; i < Parameters_.Length; ++i)
                {
                    string paramName = Parameters_[i].Name_;
                    ParameterBuilder pb =
                        conbuilder.DefineParameter(
                            i + 1,
                            Parameters_[i].by_ref_ ?
                                // bit odd, but whatever...
                                ParameterAttributes.Out | ParameterAttributes.In :
                                ParameterAttributes.In,
                            paramName);
                }

                // additional interpreter instance to be used as the implicit interpreter 
                // in Telsalin code upon Apply.
                if (and_interpreter)
                {
                    ParameterBuilder p = conbuilder.DefineParameter(
                        Parameters_.Length + 1,
                        ParameterAttributes.In,
                        "$Interpreter");
                }
                return conbuilder;
            }

            /// <summary>
            /// Emits static setup into a type initializer: outside ptr mode, and only when no
            /// interpreter argument is used, the static ToTelsalin field is set from
            /// ToTelsalin.Load(typeof(built type)); then initializeSharedFields_ is called. In ptr
            /// mode nothing is emitted, and the caller adds the Ret.
            /// </summary>
            internal void EmitClassConstructorBody(
                NamespaceBuilder nsBuilder,
                ILGenerator IL,
                string FnName,
                bool and_interpreter)
            {
                // Static initialisation runs only when not in ptr mode. In multihost mode the
                // ToTelsalin field is set by the constructor, so only the shared fields are
                // initialised here.
                if (IntPtr.Zero == nsBuilder.workspace_builder_.ptrs_)
                {
                    if (!and_interpreter)   // idisp mode always sets this in c'tor
                    {
                        Type toTelsalinType = typeof(ToTelsalin);
                        MethodInfo getTypeFromHandle = typeof(System.Type).GetMethod("GetTypeFromHandle");
                        MethodInfo toString = typeof(object).GetMethod("ToString");
                        MethodInfo loadMethod =
                            toTelsalinType.GetMethod("Load", new Type[] { typeof(Type) });

                        // Ldtoken followed by GetTypeFromHandle is the IL form of typeof for the
                        // type under construction.
                        IL.Emit(OpCodes.Ldtoken, nsBuilder.typeBuilder_);
                        IL.Emit(OpCodes.Call, getTypeFromHandle);
                        IL.Emit(OpCodes.Call, loadMethod);
                        IL.Emit(OpCodes.Stsfld, nsBuilder.staticToTelsalinField_);
                    }
                    IL.Emit(OpCodes.Call, nsBuilder.initializeSharedFields_);
                }
            }

            internal void EmitDefaultClassConstructor(NamespaceBuilder nsBuilder, bool and_interpreter)
            {
                // Value types get no type initializer from this method.
                if (!nsBuilder.typeBuilder_.IsValueType)
                {
                    ConstructorBuilder ctorBuilder = nsBuilder.typeBuilder_.DefineTypeInitializer();
                    ILGenerator IL = ctorBuilder.GetILGenerator();

                    // A fresh parameterless Overload suffices because the body reads only
                    // nsBuilder.
                    Overload o = new Overload();
                    o.EmitClassConstructorBody(nsBuilder, IL, null, and_interpreter);

                    // The body method emits no Ret, so it is added here.
                    IL.Emit(OpCodes.Ret);
                }
            }


            /// <summary>
            /// The ptr mode check comes first: with a non-zero ptrs_ a new ToTelsalin is built from
            /// raw pointers and stored in the static field. Otherwise, with an interpreter
            /// argument, the field setter is emitted around a ToTelsalin constructed from that
            /// interpreter. After that, instance fields are initialised, disposed is cleared, and
            /// InstanceCreate's result is stored as the instance index.
            /// </summary>
            void EmitConstructorBody(
                NamespaceBuilder nsBuilder,
                ILGenerator IL,
                int interpreter_arg_index)
            {
                // now for the constructor body, to:
                //  initialize the To.Telsalin field if not set
                //  insert default auto fields according to idxTemplate_
                //  call InstanceCreate.

                Type toTelsalinType = typeof(ToTelsalin);
                ConstructorInfo toTelsalinCtor;
                MethodInfo toString = typeof(object).GetMethod("ToString");

                // In ptr mode every constructor call builds a new ToTelsalin from values captured
                // when the type was built, together with idxTemplate_ and the debug flag, and
                // overwrites the static field.
                if (nsBuilder.workspace_builder_.ptrs_ != IntPtr.Zero)
                {
                    // we don't take an initialized interpreter in ptr mode.
                    Type[] ArgTypes = new Type[]
                    {
                        typeof(IntPtr),
                        typeof(IntPtr),
                        typeof(int),
                        typeof(bool),
                        typeof(WeakReferences)
                    };
                    // Matches a public ToTelsalin constructor taking two IntPtr, an int, a bool
                    // and WeakReferences; the pushes below follow that order.
                    toTelsalinCtor = toTelsalinType.GetConstructor(ArgTypes);

                    // IntPtr values are emitted as 64-bit constants, so the generated code carries
                    // the pointers as they were when the type was built.
                    IL.Emit(OpCodes.Ldc_I8,
                        nsBuilder.workspace_builder_.workspace_.sdyalog.ToInt64());
                    IL.Emit(OpCodes.Ldc_I8,
                        nsBuilder.workspace_builder_.ptrs_.ToInt64());
                    IL.Emit(OpCodes.Ldc_I4,
                        nsBuilder.idxTemplate_);
                    IL.Emit(OpCodes.Ldc_I4,
                        (nsBuilder.workspace_builder_.debug_ == true ? 1 : 0));
                    IL.Emit(OpCodes.Ldnull);        // the weakreferences object

                    IL.Emit(OpCodes.Newobj, toTelsalinCtor);
                    IL.Emit(OpCodes.Stsfld, nsBuilder.staticToTelsalinField_);
                }
                else
                {
                    // Outside ptr mode with no interpreter argument (index -1) no ToTelsalin is
                    // created here, and whatever the static field already holds is used.
                    if (interpreter_arg_index >= 0)
                    {
                        Type[] ArgTypes = new Type[]
                        {
                            typeof(string),
                            typeof(string),
                            typeof(bool),
                            typeof(Type),
                            typeof(string),
                            typeof(string),
                            typeof(Interpreter)
                        };
                        toTelsalinCtor = toTelsalinType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, ArgTypes);

                        // The construction is bracketed by EmitToTelsalinFieldSetter with stage
                        // arguments 1 and 2, both given the interpreter argument index.
                        nsBuilder.EmitToTelsalinFieldSetter(IL, 1, interpreter_arg_index);

                        // The seven constructor arguments are pushed in signature order: assembly
                        // name, ExternalName_, debug flag, the built type, two nulls and the
                        // interpreter argument.
                        IL.Emit(OpCodes.Ldstr,
                            nsBuilder.workspace_builder_.assemblyBuilder_.GetName().Name);
                        IL.Emit(OpCodes.Ldstr,
                            ExternalName_);
                        IL.Emit(OpCodes.Ldc_I4,
                            nsBuilder.workspace_builder_.debug_ == true ? 1 : 0);
                        IL.Emit(OpCodes.Ldtoken, nsBuilder.typeBuilder_);
                        IL.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle"));
                        IL.Emit(OpCodes.Ldnull);        // idispbuilder
                        IL.Emit(OpCodes.Ldnull);        // weak references object
                        IL.Emit(OpCodes.Ldarg, interpreter_arg_index);

                        IL.Emit(OpCodes.Newobj, toTelsalinCtor);
                        nsBuilder.EmitToTelsalinFieldSetter(IL, 2, interpreter_arg_index);
                    }
                }

                // Instance fields are initialised before InstanceCreate, so the instance handed
                // over already has them.
                IL.Emit(OpCodes.Ldarg_0);
                IL.Emit(OpCodes.Call, nsBuilder.initializeInstanceFields_);

                // The first this is the target of the final Stfld into idxBuilder_; the second is
                // consumed by the Stfld that clears disposed.
                IL.Emit(OpCodes.Ldarg_0);
                IL.Emit(OpCodes.Ldarg_0);
                IL.Emit(OpCodes.Ldc_I4, 0);
                IL.Emit(OpCodes.Stfld, nsBuilder.disposedBuilder_);

                // Stack before the call holds the ToTelsalin receiver, this and a null destructor;
                // the int result goes into idxBuilder_ through the this pushed earlier.
                nsBuilder.EmitToTelsalinFieldGetter(IL, false);
                IL.Emit(OpCodes.Ldarg_0);                              // pass instance
                IL.Emit(OpCodes.Ldnull);                               // dtor
                IL.Emit(OpCodes.Call, toTelsalinType.GetMethod("InstanceCreate"));   // set our instance
                IL.Emit(OpCodes.Stfld, nsBuilder.idxBuilder_);
            }


            /// <summary>
            /// Returns the IL of the constructor that holds the real body, without a Ret, for
            /// Export to continue. With and_interpreter two constructors are made: one taking
            /// ArgTypes that forwards to one with an extra Interpreter argument, passing null for
            /// it.
            /// </summary>
            internal ILGenerator DefineConstructors(NamespaceBuilder nsBuilder, Type[] ArgTypes, bool and_interpreter)
            {
                int argnum = ArgTypes.Length;
                if (and_interpreter)
                {
                    // e.g. ArgTypes (int, string) becomes (int, string, Interpreter).
                    Type[] NewArgTypes = new Type[argnum + 1];
                    ArgTypes.CopyTo(NewArgTypes, 0);
                    NewArgTypes[argnum] = typeof(Interpreter);
                    // a new constructor builder with the extra parameter
                    // initialization (common part) must be done in the interpreter-taking 
                    // constructor. 
                    // Then, force that constructor.

                    // (because we don't want the explicit instance to take an IDispatch
                    // builder, in the idispatch case).
                    ConstructorBuilder nonInterpreterCtor = DefineSingleConstructor(nsBuilder, ArgTypes, false);
                    ConstructorBuilder interpreterCtor = DefineSingleConstructor(nsBuilder, NewArgTypes, true);

                    // non-Interpreter constructor has to call the Interpreter constructor only
                    var IL = nonInterpreterCtor.GetILGenerator();

                    // Reloads this and each declared argument unchanged, then null fills the
                    // interpreter slot.
                    IL.Emit(OpCodes.Ldarg, 0);      // push this
                    for (int i = 0; i < argnum; i++)
                        IL.Emit(OpCodes.Ldarg, i + 1);
                    IL.Emit(OpCodes.Ldnull);        // push null interpreter
                    IL.Emit(OpCodes.Call, interpreterCtor);
                    IL.Emit(OpCodes.Ret);

                    // now fill in the body of the interpreter ctor with our common code
                    IL = interpreterCtor.GetILGenerator();
                    // Value types get no base constructor call.
                    if (!nsBuilder.is_value_type_)
                        EmitBaseConstructor(nsBuilder.typeBuilder_, IL);
                    // argnum + 1 is the interpreter's argument index because argument 0 is this;
                    // with two declared arguments it is 3.
                    EmitConstructorBody(nsBuilder, IL, argnum + 1);

                    return IL;      // caller adds initialization
                }
                else
                {
                    ConstructorBuilder nonInterpreterCtor = DefineSingleConstructor(nsBuilder, ArgTypes, false);
                    var IL = nonInterpreterCtor.GetILGenerator();
                    if (!nsBuilder.is_value_type_)
                        EmitBaseConstructor(nsBuilder.typeBuilder_, IL);
                    // -1 tells EmitConstructorBody there is no interpreter argument.
                    EmitConstructorBody(nsBuilder, IL, -1);
                    return IL;      // caller adds initialization
                }
            }

            // This only takes one form, base class with no parameters
            bool EmitBaseConstructor(TypeBuilder tb, ILGenerator IL)
            {
                // First, we need the base type
                Type baseType = tb.BaseType;

                // Construct a list of types for each argument.  Since we only have
                // one possibility, this is very easy
                Type[] ConstructorArgTypes = new Type[0];

                // Also, our search of the list of constructors for a type can be
                // complicated.  This needs to be changed if something more than
                // the most basic types are used.
                ParameterModifier[] modifier = new ParameterModifier[0];

                string baseName = baseType.ToString();

                // Do the search here
                ConstructorInfo baseConstructor = baseType.GetConstructor(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    ConstructorArgTypes,
                    modifier);

                // See if we found it
                if (baseConstructor != null)
                {
                    // Only a parameterless base constructor, public or not, is searched for; if
                    // none exists nothing is emitted and false is returned, leaving the
                    // constructor without a base call.
                    IL.Emit(OpCodes.Ldarg_0);               // push this
                    IL.Emit(OpCodes.Call, baseConstructor);
                }
                return (null != baseConstructor);
            }


            /// <summary>
            /// Defines a public parameterless constructor; for value types its body is only Ret,
            /// otherwise it calls the parameterless base constructor and the common body with no
            /// interpreter.
            /// </summary>
            internal void EmitDefaultConstructor(NamespaceBuilder nsBuilder)
            {
                ILGenerator IL;

                Type[] ArgTypes = new Type[0];

                ConstructorBuilder conbuilder = nsBuilder.typeBuilder_.DefineConstructor(
                    MethodAttributes.Public,
                    CallingConventions.Standard,
                    ArgTypes);

                IL = conbuilder.GetILGenerator();
                if (!nsBuilder.is_value_type_)
                {
                    EmitBaseConstructor(nsBuilder.typeBuilder_, IL);
                    EmitConstructorBody(nsBuilder, IL, -1);
                }
                IL.Emit(OpCodes.Ret);
            }

            /// <summary>
            /// Looks up the unqualified name, with get_ or set_ added for accessors, on
            /// interface_type_ with the same argument types, and maps fnBuilder onto the match.
            /// Returns false when there is no interface type or no match.
            /// </summary>
            private bool OverrideInterfaceMethod(NamespaceBuilder nsBuilder, MethodInfo fnBuilder, string name, Type[] ArgTypes)
            {
                bool overrode = false;

                // see if we're overriding a method in an interface
                string propName = GetPropertyAccessorName(false);

                if (interface_type_ != null)
                {
                    MethodInfo iface_method  = interface_type_.GetMethod(propName, ArgTypes);
                    if (iface_method != null)
                    {
                        // we are overriding an interface!
                        nsBuilder.typeBuilder_.DefineMethodOverride(fnBuilder, iface_method);
                        overrode = true;
                    }
                }
                return overrode;
            }

            /// <summary>
            /// Emits one overload into nsBuilder's type; returns ENONE, or EEXCEPTION after any
            /// exception has been passed to the reporter.
            /// </summary>
            internal Error Export(NamespaceBuilder nsBuilder, string PropName)
            {
                Error error = Error.ENONE;
                // Argument index of the first declared argument: 1 for instance members, where
                // this is argument 0, and 0 for static ones.
                int dispBase = 1;
                
                try
                {
                    MethodBuilder mb = null;

                    var toType = typeof(System.Type);
                    var toType_GetType = toType.GetMethod("GetTypeFromHandle");

                    string name = ExternalName_;
                    if (ExternalName_ != null)
                        name = ExternalName_;

// since this array is directly addressed in the ldarg instruction, ensure
// that we don't mess it up by inserting new parameters!
                    Type[] ArgTypes = new Type[Parameters_.Length];
                    for (int i = 0; i < Parameters_.Length; ++i)
                        ArgTypes[i] = Parameters_[i].Type_;

                    // load result type
                    Type RsltType = typeof(void);
                    // The resolved result type decides the emitted return type, the result
                    // conversion and whether the call's result is popped.
                    Type Type = Rslt_.Type_;

                    ILGenerator IL = null;

                    // A class constructor gets a type initializer that only returns, and the rest
                    // of Export is skipped for it.
                    if (class_constructor_)
                    {
                        ConstructorBuilder ccb = nsBuilder.typeBuilder_.DefineTypeInitializer();
                        IL = ccb.GetILGenerator();
                        IL.Emit(OpCodes.Ret);
                    }
                    else if (constructor_)
                    {
                        // Constructors take the interpreter-argument form only in multihost mode.
                        // The returned IL continues into the common Call sequence below, so a
                        // constructor also calls ToTelsalin.Call for InternalName_ after its
                        // setup.
                        IL = DefineConstructors(nsBuilder, ArgTypes, nsBuilder.workspace_builder_.multihost_);
                        nsBuilder.hasConstructors_ = true;
                    }
                    else
                    {
                        if (getter_ || setter_)
                        {
                            // make sure the accessor function is defined here, so that if is
                            // overriding a base class method, the virtual method definition is
                            // seen correctly.
                            string methodName = GetPropertyAccessorName(true);
                            // FamANDAssem (2) combined with Family (4) gives 6, the value of
                            // MethodAttributes.Public, so these accessors are public.
                            MethodAttributes attrs =
                                MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                MethodAttributes.HideBySig | MethodAttributes.SpecialName;

                            // Virtual wins: a shared accessor becomes static only when it is not
                            // virtual, override or an interface function.
                            if (virtual_ | override_ | interface_fn_)
                                attrs |= MethodAttributes.Virtual;
                            else
                            {
                                if (shared_)
                                    attrs |= MethodAttributes.Static;
                            }

                            // Getter and setter both use the result type and the full argument
                            // list, so the property from GetProperty gets that type and index
                            // signature.
                            mb = nsBuilder.typeBuilder_.DefineMethod(methodName, attrs, Type, ArgTypes);

                            // This code relies on pretty specific config values at the moment:
                            // that getter and setter fns have the same signature.
                            // in theory, is could be that they have different rank
                            // but that's not supported at the moment. 
                            if (!interface_fn_)
                            {
                                // if it's an interface function, it will
                                // be defined in terms of the accessors, so these will get overridden
                                // by the DefineMethodOverride below, and will otherwise,
                                // be invoked by the interface.

                                PropertyBuilder pb = nsBuilder.GetProperty(PropName, Type, ArgTypes);
                                string _info;
                                // A getter overload becomes the property's get method, anything
                                // else here its set method; an indexer also registers PropName as
                                // the type's default member.
                                if (getter_)
                                {
                                    _info = "Property get function for " + PropName;
                                    pb.SetGetMethod(mb);
                                }
                                else
                                {
                                    _info = "Property set function for " + PropName;
                                    pb.SetSetMethod(mb);
                                }
                                if (indexer_)
                                    nsBuilder.AddDefaultMember(PropName);
                            }
                        }
                        else
                        {
                            // if it's protected, we treat it as virtual.
                            if (protected_)
                            {
                                // Protected methods are Family and Virtual, so not public.
                                mb = nsBuilder.typeBuilder_.DefineMethod(
                                    ExternalName_,
                                    MethodAttributes.Family |
                                    MethodAttributes.Virtual |
                                    MethodAttributes.HideBySig,
                                    Type,
                                    ArgTypes);
                            }
                            else if (virtual_ | override_ | interface_fn_)
                            {
                                // Public and virtual, used for virtual, override and interface
                                // functions.
                                mb = nsBuilder.typeBuilder_.DefineMethod(
                                    ExternalName_,
                                    MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                    MethodAttributes.Virtual |
                                    MethodAttributes.HideBySig,
                                    Type,
                                    ArgTypes);
                            }
                            else if (shared_)
                            {
                                // Public static for shared methods, without HideBySig.
                                mb = nsBuilder.typeBuilder_.DefineMethod(
                                    ExternalName_,
                                    MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                    MethodAttributes.Static,
                                    Type,
                                    ArgTypes);
                            }
                            else
                            {
                                // Public non-virtual instance method.
                                mb = nsBuilder.typeBuilder_.DefineMethod(
                                    ExternalName_,
                                    MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                    MethodAttributes.HideBySig,
                                    Type,
                                    ArgTypes);
                            }
                        }


                        // Interface functions, accessors included, are mapped onto the interface
                        // member found by name and argument types; with no match the method stays
                        // unmapped.
                        if (interface_fn_)
                             OverrideInterfaceMethod(nsBuilder, mb, name, ArgTypes);


                        // Now define our parameter names.  This doesn't
                        // affect the semantics of the function, but is much
                        // Cleaner for user interaction.
                        for (int param = 0; param < Parameters_.Length; ++param)
                        {
                            // Positions are 1-based; by-reference arguments are marked In and Out,
                            // others In.
                            ParameterBuilder paramBuilder = mb.DefineParameter(
                               param + 1,
                               Parameters_[param].by_ref_ ? (ParameterAttributes.In | ParameterAttributes.Out) : ParameterAttributes.In,
                               Parameters_[param].Name_);
                        }
                        IL = mb.GetILGenerator();
                    }

                    // Interfaces and type initializers get no forwarding body; every other member
                    // forwards to ToTelsalin.Call.
                    if (!nsBuilder.is_interface_ && !class_constructor_)
                    {
                        var byReferenceType = typeof(ByRef);
                        var byReferenceConstructor = byReferenceType.GetConstructor(new Type[] { typeof(object), typeof(Type) });
                        var byReferenceGetValueMethod = byReferenceType.GetMethod("get_Value");

                        if (shared_)
                        {
                            // argument positions change by a pointer if it's declared as an instance fn
                            dispBase = 0;
                        }

                        // Pushes the ToTelsalin receiver, then the name, property name, instance
                        // index, count, argument(s), result type and disposed flag. This order
                        // matches the seven-argument Call overload looked up below.
                        nsBuilder.EmitToTelsalinFieldGetter(IL, shared_);

                        // The generated code passes InternalName_, the function name, not
                        // ExternalName_.
                        IL.Emit(OpCodes.Ldstr, InternalName_);

                        if (PropName != null)
                            IL.Emit(OpCodes.Ldstr, PropName);
                        else
                            IL.Emit(OpCodes.Ldnull);

                        // Static members pass instance index 0; instance members pass the index
                        // left by EmitIDXGetterCall.
                        if (shared_)
                            IL.Emit(OpCodes.Ldc_I4, 0);
                        else
                            EmitIDXGetterCall(nsBuilder, IL);

                        // One ByRef local is declared per by-reference argument, and the loads and
                        // stores below assume these occupy local slots from 0 upward in argument
                        // order.
                        for (int param = 0; param < Parameters_.Length; ++param)
                            if (Parameters_[param].by_ref_ || ArgTypes[param].IsByRef)
                                IL.DeclareLocal(byReferenceType);

                        int argIndex;
                        int byRefLocal;

                        // The count and argument object depend on arity: none gives 0 and null,
                        // one (except for getters) the single value, more an object array.
                        switch (Parameters_.Length)
                        {
                            case 0:
                                IL.Emit(OpCodes.Ldc_I4, 0);  // Len = zero
                                IL.Emit(OpCodes.Ldnull);
                                break;

                            // A one-argument getter, e.g. an indexer get with one index, falls to
                            // the default case and passes a one-element array.
                            case 1 when !getter_:
                                IL.Emit(OpCodes.Ldc_I4, 1);  // Len = one
                                IL.Emit(OpCodes.Ldarg, dispBase);
                                // Value arguments are boxed; for a by-reference argument the
                                // referenced value is loaded (Ldobj and Box for value types,
                                // Ldind_Ref otherwise) so Call sees the caller's current value.
                                if (ArgTypes[0].IsValueType)
                                {
                                    IL.Emit(OpCodes.Box, ArgTypes[0]);
                                }
                                else if (ArgTypes[0].IsByRef)
                                {
                                    if (ArgTypes[0].GetElementType().IsValueType)
                                    {
                                        IL.Emit(OpCodes.Ldobj, ArgTypes[0].GetElementType());
                                        IL.Emit(OpCodes.Box, ArgTypes[0].GetElementType());
                                    }
                                    else
                                    {
                                        IL.Emit(OpCodes.Ldind_Ref);
                                    }
                                }

                                // A by-reference argument is wrapped in a ByRef holding the value
                                // and its element type; the wrapper is kept in local 0 for the
                                // write-back and also passed as the argument.
                                if (ArgTypes[0].IsByRef)
                                {
                                    IL.Emit(OpCodes.Ldtoken, ArgTypes[0].GetElementType());
                                    IL.Emit(OpCodes.Call, toType_GetType);
                                    IL.Emit(OpCodes.Newobj, byReferenceConstructor);
                                    IL.Emit(OpCodes.Stloc, 0);
                                    IL.Emit(OpCodes.Ldloc, 0);
                                }
                                else if (Parameters_[0].by_ref_)
                                {
                                    IL.Emit(OpCodes.Ldtoken, Parameters_[0].Type_);
                                    IL.Emit(OpCodes.Call, toType_GetType);
                                    IL.Emit(OpCodes.Newobj, byReferenceConstructor);
                                    IL.Emit(OpCodes.Stloc, 0);
                                    IL.Emit(OpCodes.Ldloc, 0);
                                }
                                break;

                            default:
                                // The first constant is Call's count argument, the second the
                                // length of the new object array that becomes its argument object.
                                IL.Emit(OpCodes.Ldc_I4,
                                    Parameters_.Length);   // Len = Parameters_.Length
                                IL.Emit(OpCodes.Ldc_I4, Parameters_.Length);
                                IL.Emit(OpCodes.Newarr, typeof(object));

                                argIndex = 0;
                                byRefLocal = 0;    // keep track of which one we're storing in a
                                for (; argIndex < Parameters_.Length; ++argIndex)
                                {
                                    // Dup keeps the array on the stack for the next element;
                                    // Stelem_Ref consumes the copy, the index and the value.
                                    IL.Emit(OpCodes.Dup);
                                    IL.Emit(OpCodes.Ldc_I4, argIndex);
                                    IL.Emit(OpCodes.Ldarg, argIndex + dispBase);
                                    if (ArgTypes[argIndex].IsValueType)
                                    {
                                        IL.Emit(OpCodes.Box, ArgTypes[argIndex]);
                                    }
                                    else if (ArgTypes[argIndex].IsByRef)
                                    {
                                        if (ArgTypes[argIndex].GetElementType().IsValueType)
                                        {
                                            IL.Emit(OpCodes.Ldobj, ArgTypes[argIndex].GetElementType());
                                            IL.Emit(OpCodes.Box, ArgTypes[argIndex].GetElementType());
                                        }
                                        else
                                        {
                                            IL.Emit(OpCodes.Ldind_Ref);
                                        }
                                    }

                                    // byRefLocal advances only for by-reference types, pairing
                                    // each wrapper with the next declared ByRef local.
                                    if (ArgTypes[argIndex].IsByRef)
                                    {
                                        IL.Emit(OpCodes.Ldtoken, ArgTypes[argIndex].GetElementType());
                                        IL.Emit(OpCodes.Call, toType_GetType);
                                        IL.Emit(OpCodes.Newobj, byReferenceConstructor);
                                        IL.Emit(OpCodes.Stloc, byRefLocal);
                                        IL.Emit(OpCodes.Ldloc, byRefLocal);
                                        ++byRefLocal;
                                    }

                                    IL.Emit(OpCodes.Stelem_Ref);
                                }
                                break;
                        }

                        // Here we need to emit code to get the return type
                        if (typeof(void) != Type)
                        {
                            // The declared result type is passed as a Type object, or null for
                            // void.
                            IL.Emit(OpCodes.Ldtoken, Type);
                            IL.Emit(OpCodes.Call, toType_GetType);
                        }
                        else
                        {
                            IL.Emit(OpCodes.Ldnull);
                        }

                        var toTelsalinType = typeof(ToTelsalin);
                        // Now the final call
                        if (shared_)
                            IL.Emit(OpCodes.Ldc_I4, 0);   // zero for 'disposed' result 
                        else
                        {
                            // Instance members pass their current disposed field value.
                            IL.Emit(OpCodes.Ldarg_0);
                            IL.Emit(OpCodes.Ldfld, nsBuilder.disposedBuilder_);
                        }

                        // Looks up the seven-parameter Call overload; if no such method exists
                        // GetMethod returns null and Emit throws, which Export reports as
                        // EEXCEPTION.
                        IL.Emit(OpCodes.Callvirt, toTelsalinType.GetMethod(
                            "Call",
                            new Type[]{
                                typeof(string),
                                typeof(string),
                                typeof(int),
                                typeof(int),
                                typeof(object),
                                typeof(Type),
                                typeof(bool)
                        }));

                        // and graft the result back to the parameters, so that we can set byrefs.
                        if (null == Type || Type.Equals(typeof(void)))
                        {
                            // For void members the returned object is discarded.
                            IL.Emit(OpCodes.Pop);
                        }
                        else
                        {
                            // Value-type results go through Convert.ChangeType to the declared
                            // type before Unbox and Ldobj, so e.g. a double returned for an int
                            // result becomes an int; reference-type results are left as the
                            // returned object.
                            if (Type.IsValueType)
                            {
                                var changeTypeMethod = typeof(System.Convert)
                                    .GetMethod("ChangeType", new Type[] { typeof(object), typeof(Type) });

                                // the result may need converting to the declared value type
                                IL.Emit(OpCodes.Ldtoken, Type);
                                IL.Emit(OpCodes.Call, toType_GetType);
                                IL.Emit(OpCodes.Call, changeTypeMethod);

                                IL.Emit(OpCodes.Unbox, Type);
                                IL.Emit(OpCodes.Ldobj, Type);
                            }
                        }

                        // The result, if any, stays on the stack under this loop, which pushes and
                        // consumes its own values, so the final Ret returns it.
                        argIndex = 0;
                        byRefLocal = 0;      // byRef counter

                        // and finally set byRef arguments
                        for (; argIndex < Parameters_.Length; ++argIndex)
                        {
                            // byRefLocal advances for each by-reference argument, matching the
                            // order in which the locals were filled.
                            if (Parameters_[argIndex].by_ref_ || ArgTypes[argIndex].IsByRef)
                            {
                                if (ArgTypes[argIndex].IsByRef)
                                {
                                    // Pushes the address of the caller's variable, then the value
                                    // held in the ByRef wrapper, which Call may have replaced.
                                    IL.Emit(OpCodes.Ldarg, argIndex + dispBase);
                                    IL.Emit(OpCodes.Ldloc, byRefLocal);
                                    IL.Emit(
                                      OpCodes.Call,
                                      byReferenceGetValueMethod
                                    );

                                    if (ArgTypes[argIndex].GetElementType().IsValueType)
                                    {
                                        // For value types the boxed value is unboxed to an address
                                        // and Cpblk copies sizeof bytes into the caller's
                                        // variable; reference values are stored with Stind_Ref.
                                        IL.Emit(OpCodes.Unbox, ArgTypes[argIndex].GetElementType());
                                        IL.Emit(OpCodes.Sizeof, ArgTypes[argIndex].GetElementType());
                                        IL.Emit(OpCodes.Cpblk);
                                    }
                                    else
                                    {
                                        IL.Emit(OpCodes.Stind_Ref);
                                    }
                                }

                                ++byRefLocal;
                            }
                        }

                        // Only a parameterless interface function named Dispose or
                        // System.IDisposable.Dispose gets the dispose sequence and is recorded as
                        // the type's IDisposable.Dispose.
                        if (string.Compare(name, "Dispose") == 0 ||
                            string.Compare(name, "System.IDisposable.Dispose") == 0)
                        {
                            if (ArgTypes.Length == 0 && interface_fn_)
                            {
                                // we've got an idispose impl!
                                nsBuilder.IDisposable_Dispose_ = mb;
                                InjectDisposeSequence(nsBuilder, IL);
                            }
                        }

                        // Also ends constructor bodies, which DefineConstructors left open.
                        IL.Emit(OpCodes.Ret);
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
                // Non-property form: the generated code passes null as the property name.
                return Export(nsBuilder, null);
            }

            internal Overload Next()
            {
                // Follows the LNS link to build the next overload, or null at the end of the
                // chain.
                return FromPocket(Function_, Link());
            }

            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                // Formats as result, name and comma-separated arguments, e.g. "int Add(int a,int
                // b)"; a constructor's empty result type leaves a leading space.
                sb.Append(Rslt_.ToString() + " " + ExternalName_ + "(");
                for (int i = 0; i < Parameters_.Length; i++)
                {
                    sb.Append(Parameters_[i].ToString());
                    if (i != Parameters_.Length - 1)
                        sb.Append(",");
                }
                sb.Append(")");
                return sb.ToString();
            }
        }
    }
}
