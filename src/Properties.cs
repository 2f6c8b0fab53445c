/*
 * Reads and writes .NET properties, indexers included, for the interpreter. GetMatchAndArgs picks
 * the getter or setter overload that fits the argument pocket and converts the arguments.
 * FindPropMatch stores that choice in AccessPropertyArgs so that a later InvokePropMatch can run
 * it. GetProperty and SetProperty match and invoke in a single call. FindNetDefaultProp finds a
 * type's default member and returns a handle to its MemberCache. It wraps arrays of rank 1 to 3 in
 * an ArrayIndexer so they expose an indexer.
 */
using Telsalin.CoreBridge.Exceptions;
using System;
using System.Reflection;
using Telsalin.CoreBridge.MethodStructs;

namespace Telsalin.CoreBridge
{
#pragma warning disable S1104 // Fields should not have public accessibility
    internal static class Properties
    {
        /// <summary>
        /// Because it has a C# indexer, the compiler gives this type a DefaultMemberAttribute
        /// naming Item, which FindNetDefaultProp then finds. The two- and three-index versions work
        /// the same way.
        /// </summary>
        public class ArrayIndexer1<T>
        {
            internal T[] _array;
            public ArrayIndexer1(T[] array)
            {
                _array = array;
            }
            public T this[int i0]
            {
                get => _array[i0];
                set => _array[i0] = value;
            }
        }
        public class ArrayIndexer2<T>
        {
            internal T[,] _array;
            public ArrayIndexer2(T[,] array)
            {
                _array = array;
            }
            public T this[int i0, int i1]
            {
                get => _array[i0, i1];
                set => _array[i0, i1] = value;
            }
        }
        public class ArrayIndexer3<T>
        {
            internal T[,,] _array;
            public ArrayIndexer3(T[,,] array)
            {
                _array = array;
            }
            public T this[int i0, int i1, int i2]
            {
                get => _array[i0, i1, i2];
                set => _array[i0, i1, i2] = value;
            }
        }
        public static Error GetMatchAndArgs(Workspace workspace, AccessPropertyArgs args, out object[] Args, out MethodBaseCache overload)
        {
            Error error = Error.ENONE;
            MemberCache props = args.props;
            object obj = args.id;
            LOCALP p_args = args.pargs(workspace);
            Args = null;
            overload = null;
            // args.assign chooses the setter list over the getter list. Arguments are converted
            // only when the match succeeds, and any ByRef outputs are dropped.
            overload = Arguments.FindMatch(args.assign ? props.setters : props.getters, p_args, out error);
            if (error == Error.ENONE)
            {
                Args = Arguments.Convert(overload, null, obj, p_args, out ByRef[] byrefs);
            }
            return error;
        }

        public static Error FindPropMatch(Workspace workspace, NET_FROM_APL from_apl)
        {
            Error rslt = Error.ENONE;
            // On success, the converted arguments and the overload are stored back into args for
            // InvokePropMatch to consume.
            AccessPropertyArgs args = new AccessPropertyArgs(from_apl.param_ptr);
            rslt = GetMatchAndArgs(workspace, args, out object[] Args, out MethodBaseCache overload);
            if (rslt == Error.ENONE)
            {
                args.args = Args;
                args.prop = overload;
            }
            return rslt;
        }


        internal static Error InvokePropMatch(Workspace workspace, AccessPropertyArgs args)
        {
            Error error = Error.ENONE;
            try
            {
                // Takes back the values FindPropMatch stored, destroying each handle as it is
                // read.
                var Args = (object[])GCHANDLE.Destroy(args.args_ptr);
                MethodBaseCache overload = (MethodBaseCache)GCHANDLE.Destroy(args.prop_ptr);
                args.rslt = overload.fn.Invoke(args.id, Args);
            }
            catch (Exception e)
            {
                // For EEXCEPTION the inner exception is placed in args.rslt so the caller can
                // report it; every other error is only returned.
                var (err, inner) = Utils.GetReturnableException(e);
                if (err == Error.EEXCEPTION)
                    args.rslt = inner;
                error = err;
            }
            return error;
        }
        public static int GetProperty(Workspace workspace, AccessPropertyArgs args)
        {
            Error error = Error.ENONE;
            try
            {
                error = GetMatchAndArgs(workspace, args, out object[] Args, out MethodBaseCache overload);
                if (error == Error.ENONE)
                {
                    var p_args = args.pargs(workspace);
                    var result = overload.fn.Invoke(args.id, Args);
                    // The argument pocket is released and then reused to carry the property value
                    // back.
                    p_args.release();
                    p_args.objtopock(result);
                }
            }
            catch (Exception e)
            {
                error = Utils.ReturnException(workspace, e);
            }
            return (int)error;
        }

        internal static int SetProperty(Workspace workspace, AccessPropertyArgs args)
        {
            Error error = Error.ENONE;
            LOCALP l = new(workspace);
            try
            {
                //
                // First, what property are we getting/setting?
                MemberCache props = args.props;
                object obj = args.id;
                var p_args = args.pargs(workspace);
                // A property with no setters cannot be assigned, and reports ESYNTAX.
                if (props.setters.Count == 0)
                    error = Error.ESYNTAX;
                else
                {
                    var setter = Arguments.FindMatch(props.setters, p_args, out error);
                    if (setter != null)
                    {
                        var Args = Arguments.Convert(setter, null, obj, p_args, out ByRef[] byrefs);
                        setter.fn.Invoke(obj, Args);
                    }
                }
            }
            catch (Exception e)
            {
                error = Utils.ReturnException(workspace, e);
            }
            l.Cutp();

            return (int)error;
        }

        internal static IntPtr FindNetDefaultProp(Workspace workspace, Object obj, Type type, IntPtr pindexer, IntPtr pfnsyn)
        {
            IntPtr rslt = IntPtr.Zero;
            try
            {
                Type attr_type = typeof(System.Reflection.DefaultMemberAttribute);
                var attrs = type.GetCustomAttributes(attr_type, true);
                // Arrays carry no DefaultMemberAttribute, so they are wrapped in an indexer helper
                // instead.
                if (attrs.Length == 0 && type.IsArray)
                {
                    //
                    // If the type is an array, then it can be handled by a ArrayIndexer object.
                    // We create the helper, register it with the APL function, and then recursively
                    // call ourselves to setup the default member!
                    //
                    var args = new Object[] { obj };
                    Type indexerType = null;
                    //
                    // The index signature depends on the rank of the array.  The Indexer handles 
                    // directly represents the ordering of the index.
                    //
                    switch (type.GetArrayRank())
                    {
                        case 1:
                            indexerType = typeof(ArrayIndexer1<>).MakeGenericType(type.GetElementType());
                            break;
                        case 2:
                            indexerType = typeof(ArrayIndexer2<>).MakeGenericType(type.GetElementType());
                            break;
                        case 3:
                            indexerType = typeof(ArrayIndexer3<>).MakeGenericType(type.GetElementType());
                            break;
                    }
                    // A rank above 3 leaves indexerType null. CreateInstance then throws, the
                    // catch below absorbs it, and zero is returned.
                    Object indexerObj = Activator.CreateInstance(indexerType, args);
                    // The helper's handle is written to pindexer for the caller. The recursive
                    // call passes zero because the helper has an attribute and never reaches this
                    // branch.
                    GCHANDLE.CreateIn(indexerObj, pindexer);
                    return FindNetDefaultProp(workspace, indexerObj, indexerType, IntPtr.Zero, pfnsyn);
                }
                else if (attrs.Length == 1)
                {
                    var attr = (System.Reflection.DefaultMemberAttribute)attrs[0];
                    String defaultMemberName = attr.MemberName;
                    //
                    // Get any default properties (cf [System.Reflection.DefaultMemberAttribute])
                    // and register them with the constructor.
                    //  
                    var cache = MemberCache.Find(type, obj, defaultMemberName, 0, (nt, no, n) => nt.FindMembers(MemberTypes.Property, BindingFlags.Instance | BindingFlags.Public, Type.FilterName, n));
                    Assert.IsTrue(() => cache != null);
                    if (cache != null)
                    {
                        // The getters' syntax is written to pfnsyn, and the returned handle owns
                        // the MemberCache.
                        pfnsyn.WriteInt32((int)(cache.getters.MemberSyntax));
                        rslt = GCHANDLE.Create(cache);
                    }
                }
            }
            catch (Exception)  // S108 There's no point in this catch!  No harm, no foul...
            {
            }
            // Zero means no default member was found, or an exception was swallowed.
            return rslt;
        }




    }
#pragma warning restore S1104
}
