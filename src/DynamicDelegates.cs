using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Remoting;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices.Marshalling;
using System.Collections.Immutable;
using static Telsalin.CoreBridge.GCHANDLE;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Builds forwarding classes at run time: each generated type stores a ToTelsalin target plus
    /// the function name and instance, and its Invoke packs its arguments into one object and
    /// passes them to ToTelsalin.Call.
    /// </summary>
    internal class DynamicDelegates
    {
        /// <summary>
        /// Emits a public constructor that takes seven arguments in the order of constructorArgs
        /// and fills the fields that Invoke reads. Argument 0 is "this", so the seven parameters
        /// are Ldarg 1 to 7.
        /// </summary>
        static void DefineDelegateConstructor(TypeBuilder tBuilder, FieldBuilder[] fields)
        {
            ILGenerator il;

            // The order here must match the object array built in CreateNamedDelegate, because
            // Activator.CreateInstance matches the constructor by these types.
            Type[] constructorArgs = {
                typeof(nint),   // workspace handle
                typeof(nint),   // native fn
                typeof(int),    // cls
                typeof(int),    // inst
                typeof(string), // FnName
                typeof(object), // "owner" class  - null if unrelated to an instance
                typeof(WeakReferences),
            };

            ConstructorBuilder constructor = tBuilder.DefineConstructor(
                      MethodAttributes.Public,
                      CallingConventions.Standard,
                      constructorArgs);

            il = constructor.GetILGenerator();

            Type toTelsalinType = typeof(ToTelsalin);

            // The lookup includes non-public constructors, and its five parameter types must match
            // ToTelsalin's constructor exactly, or it returns null and Newobj fails when the IL
            // runs.
            ConstructorInfo toTelsalin_ctor =
                toTelsalinType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                    null,
                                    new Type[] { typeof(nint), typeof(nint), typeof(int), typeof(bool), typeof(WeakReferences) },
                                    null);

            // Create ToTelsalin object
            il.Emit(OpCodes.Ldarg_0);
            // Passes the workspace handle, the native fn and cls to the ToTelsalin constructor.
            // "this" is already loaded underneath them for the Stfld that follows.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Ldarg_3);
            il.Emit(OpCodes.Ldc_I4, 0); // not native object
            il.Emit(OpCodes.Ldarg, 7); //  weak references
            il.Emit(OpCodes.Newobj, toTelsalin_ctor);

            // fields[3] ($cls) is never assigned here, so it keeps its default of 0.
            il.Emit(OpCodes.Stfld, fields[0]);             // to telsalin object

            il.Emit(OpCodes.Ldarg_0);
            // Argument 4 is inst and argument 5 is FnName, matching the order in constructorArgs.
            il.Emit(OpCodes.Ldarg, 4);
            il.Emit(OpCodes.Stfld, fields[1]);             // instance

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg, 5);
            il.Emit(OpCodes.Stfld, fields[2]);             // name

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg, 6);
            il.Emit(OpCodes.Stfld, fields[4]);             // owner

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg, 7);
            il.Emit(OpCodes.Stfld, fields[5]);             // weak references

            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Returns the forwarding type called name, creating it on first use. The type is built in
        /// its own assembly, so a later call with the same name reuses that assembly's type. fn is
        /// not used here.
        /// </summary>
        static Type CreateDelegateType(string name, string fn, MethodInfo method)
        {
            Assembly a = TelsalinDelegateAssembly.GetExistingAssembly(name);
            AssemblyBuilder assemblyBuilder = null;
            Type t = null;


            // Defining a type with the same name twice would create a second assembly, so an
            // existing one is reused.
            if (null != a)
            {
                // We've already defined this type, return it.

                return a.GetType(name);
            }

            assemblyBuilder = TelsalinDelegateAssembly.GetAssemblyBuilder(name);


            // t is always null at this point, because every earlier path has already returned.
            if (null == t)
            {
                string module_name = name + "_Module";
                #region Basic
                ModuleBuilder mBuilder = assemblyBuilder.DefineDynamicModule(module_name);

                // Create the type
                TypeBuilder tBuilder = mBuilder.DefineType(name, TypeAttributes.Public );

                #endregion

                Type toTelsalin = typeof(ToTelsalin);

                // FIELDS
                FieldBuilder[] fields = new[]{
                    tBuilder.DefineField("$ToTelsalin", toTelsalin, FieldAttributes.Private),  // toTelsalin object
                    tBuilder.DefineField("$inst", typeof(int), FieldAttributes.Private), // $inst  - Instance
                    tBuilder.DefineField("$FnName", typeof(string), FieldAttributes.Private), // Function Name
                    tBuilder.DefineField("$cls", typeof(int), FieldAttributes.Private), // $cls Class
                    tBuilder.DefineField("$owner", typeof(object), FieldAttributes.Private),
                    tBuilder.DefineField("$weaks", typeof(WeakReferences), FieldAttributes.Private)
                };

                DefineDelegateConstructor(tBuilder, fields);

                // Invoke copies the parameter and return types of the target delegate's Invoke, so
                // Delegate.CreateDelegate can bind it to that delegate type.
                var param = method.GetParameters();
                var paramType = param.Select((x) => x.ParameterType).ToArray();

                MethodBuilder methodBuilder = tBuilder.DefineMethod("Invoke",
                                                 MethodAttributes.HideBySig | MethodAttributes.Public,
                                                 method.ReturnType,
                                                 paramType);


                ILGenerator il = methodBuilder.GetILGenerator();

                for (int i = 0; i < param.Length; ++i)
                {
                    // Parameter positions start at 1, because position 0 is the return value.
                    methodBuilder.DefineParameter(i + 1, param[i].Attributes, param[i].Name);
                }

#region Call
                // This pushes the arguments for ToTelsalin.Call in the order of args below:
                // target, name, null sync fn, instance, count, packed arguments, return type and
                // the weak flag.
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, fields[0]);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, fields[2]); // fnname
                il.Emit(OpCodes.Ldnull); // syncfn
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, fields[1]); // instance
                il.Emit(OpCodes.Ldc_I4, paramType.Length); // argument count
                // How the arguments are packed depends on the count. With no arguments null is
                // passed. A single argument is passed directly, boxed if it is a value type. Two
                // or more go into an object[]; for example, (int a, string b) becomes new
                // object[]{ box(a), b }.
                switch (paramType.Length)
                {
                    case 0:
                        il.Emit(OpCodes.Ldnull);
                        break;
                    case 1:
                        if (paramType[0].IsValueType)
                        {
                            //Box argument
                            il.Emit(OpCodes.Ldarg, 1);
                            il.Emit(OpCodes.Box, paramType[0]);
                        }
                        else
                        {
                            il.Emit(OpCodes.Ldarg_1);
                        }
                        break;
                    default:
                        //Create object array
                        il.Emit(OpCodes.Ldc_I4, paramType.Length);
                        il.Emit(OpCodes.Newarr, typeof(Object));
                        for (int i = 0; i < paramType.Length; ++i)
                        {

                            // Dup keeps the array reference on the stack after Stelem_Ref consumes
                            // one copy, so the finished array is left for the call.
                            il.Emit(OpCodes.Dup);

                            //Set array item (value to set)
                            // STELEM semantics require the constant to appear before the value
                            il.Emit(OpCodes.Ldc_I4, i);

                            if (paramType[i].IsValueType)
                            {
                                //Box argument
                                il.Emit(OpCodes.Ldarg, i + 1);
                                il.Emit(OpCodes.Box, paramType[i]);
                            }
                            else
                            {
                                il.Emit(OpCodes.Ldarg, i + 1);
                            }
                            //Set item into array
                            il.Emit(OpCodes.Stelem_Ref);
                        }
                        break;
                } // switch (paramType.Length)

                // The return type is loaded as a Type object, with ldtoken followed by
                // GetTypeFromHandle, so Call can convert the result. A void method passes null.
                if (method.ReturnType != typeof(void))
                {
                    // returnType
                    var type = typeof(Type);
                    var getTypeFromHandle = type.GetMethod(nameof(System.Type.GetTypeFromHandle), [typeof(RuntimeTypeHandle)]);
                    il.Emit(OpCodes.Ldtoken, method.ReturnType);
                    il.Emit(OpCodes.Call, getTypeFromHandle);

                }
                else
                {
                    il.Emit(OpCodes.Ldnull);
                }

                // weak
                il.Emit(OpCodes.Ldc_I4, 0);

                // These types must match a public ToTelsalin.Call overload, or GetMethod returns
                // null.
                Type[] args = [
                    typeof(string),
                    typeof(string),
                    typeof(int),
                    typeof(int),
                    typeof(object),
                    typeof(Type),
                    typeof(bool)];

                // call ToTelsalin::Call
                var call = toTelsalin.GetMethod(nameof(ToTelsalin.Call), args);
                il.Emit(OpCodes.Callvirt, call);

                // Handle return value.
                if (method.ReturnType == typeof(void))
                {
                    // Call leaves a value on the stack even for a void delegate, so it is popped
                    // to keep the stack balanced at Ret.
                    il.Emit(OpCodes.Pop);
                }
                else if (method.ReturnType.IsValueType)
                {
                    // A value-type result has to be unboxed. For a reference-type result the
                    // object is returned without a cast.
                    il.Emit(OpCodes.Unbox_Any, method.ReturnType);
                }

#endregion
                il.Emit(OpCodes.Ret);

                t = tBuilder.CreateType();
            }

            return t;
        }





        #region Non-Duplicatable


        /// <summary>
        /// Wraps the workspace function FnName in a delegate of type t, creating the forwarding
        /// type if needed. Returns null if t has no Invoke method. The weak flag is not used in
        /// this method.
        /// </summary>
        public static Delegate CreateNamedDelegate(Workspace workspace, int inst, int cls, Type t, string FnName, bool weak)
        {
            Delegate result = null;
            string fullName = t.ToString();
            MethodInfo mi = t.GetMethod("Invoke");

            if (mi != null)
            {
                // Builds a valid type name from the full name of t. For example,
                // System.Action`1[System.Int32] becomes
                // TelsalinDelegate_System_Action`1_System_Int32_. Names that differ only in the
                // replaced characters map to the same type.
                string tDelegate = "TelsalinDelegate_";
                tDelegate += fullName;
                tDelegate = tDelegate.Replace('.', '_');
                tDelegate = tDelegate.Replace('+', '_');
                tDelegate = tDelegate.Replace('[', '_');
                tDelegate = tDelegate.Replace(']', '_');
                tDelegate = tDelegate.Replace(',', '_');

                if (result == null)
                {
                    Type delegateType = CreateDelegateType(tDelegate, FnName, mi);
                    // The order of these values must match constructorArgs in
                    // DefineDelegateConstructor.
                    object[] targetparameters = [
                        workspace.sdyalog,
                        IntPtr.Zero,      // Native function
                        cls,    // Class
                        inst,   // instance
                        FnName, // Name
                        null,
                        new WeakReferences(inst, cls)
                    ];

                    object o = Activator.CreateInstance(delegateType, targetparameters); // CreateInstance => DynamicAssembly ctor

                    result = Delegate.CreateDelegate(t, o, "Invoke");
                }
            }

            return result;
        }



        public static Delegate CreateDelegate(Workspace workspace, Type t, POCKET p)
        {

            Delegate result = null;

            if (p.GetFunctionInfo(out string FnName, out int inst, out int cls))
            {
                result = CreateNamedDelegate(workspace, inst, cls, t, FnName, true);
            }

            return result;
        }


        /// <summary>
        /// Called from native code: ip points to a workspace value that describes the function.
        /// Returns null if that value does not name a function.
        /// </summary>
        internal static Delegate CreateTypedDelegate(IntPtr   sdyalog, Type type, IntPtr ip)
        {
            Workspace workspace = new(sdyalog);

            LOCALP p = new LOCALP(workspace, ip);
            Delegate result = null;

            if (p.p.GetFunctionInfo(out string FnName, out int inst, out int cls))
            {
                result = CreateNamedDelegate(workspace, inst, cls, type, FnName, false /* weak */);
            }

            // The result is written back into p after the release.
            p.release();
            Converters.ConvertToPocket(p, typeof(object), result);
            return result;
        }

        #endregion
    }
}
