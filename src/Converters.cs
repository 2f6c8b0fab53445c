/*
 * Keeps a registry of converters keyed by a normalised .NET type and routes conversions between
 * workspace values (POCKETs reached through a LOCALP and an index path) and .NET objects. Each
 * query first checks whether the workspace value already wraps a .NET object, possibly inside a
 * ByRef. Only otherwise does it dispatch to the converter for the type's key. If that converter is
 * missing or returns false, the public entry points retry with object as the key. Converting back
 * picks a converter from the object's runtime type when no specific type is given.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Telsalin.CoreBridge
{
    internal static class Converters
    {
        /// <summary>
        /// Filled once by the static constructor and afterwards only read; each key is the
        /// converter's ConvertedType().
        /// </summary>
        private static Dictionary<Type, BaseWorkspaceConverter> converters = new();

        private static void InstallConverter(BaseWorkspaceConverter converter)
        {
            // Dictionary.Add throws on a duplicate key, so two converters reporting the same
            // ConvertedType would make the static constructor fail on first use of this class.
            converters.Add(converter.ConvertedType(), converter);
        }


        static Converters()
        {
            InstallConverter(new TupleConverter());
            InstallConverter(new DelegateConverter());
            InstallConverter(new StringConverter());
            InstallConverter(new EnumConverter());
            InstallConverter(new Int64Converter());
            InstallConverter(new Int32Converter());
            InstallConverter(new Int16Converter());
            InstallConverter(new SByteConverter());
            InstallConverter(new ByteConverter());
            InstallConverter(new BooleanConverter());
            InstallConverter(new DoubleConverter());
            InstallConverter(new ObjectConverter());
            InstallConverter(new CharConverter());
            InstallConverter(new ThisClassHasNoInConverterConverter());
            InstallConverter(new ThisClassHasNoOutConverterConverter());
            InstallConverter(new ByRefConverter());
            InstallConverter(new LOCALPConverter());
            InstallConverter(new DecimalConverter());
        }

        /// <summary>
        /// Decides only by TypeCode: Object, DateTime and String return true, and every other code,
        /// including all numeric ones, returns false.
        /// </summary>
        internal static bool IsNullableType(Type t)
        {
            bool b = false;

            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Object:
                case TypeCode.DateTime:
                case TypeCode.String:
                    b = true;
                    break;
                default:
                    break;
            }

            return b;
        }

        /// <summary>
        /// Returns false when the value is not a workspace object, leaving the caller to try
        /// converters. Otherwise it returns true and sets the weight. A wrapped null gives CAST for
        /// a type that IsNullableType accepts. An instance of t gives EXACT, or
        /// EXACT_BUT_GENERIC_OBJECT when t is object. An available implicit operator gives CAST. A
        /// ByRef whose value fits none of these still gives CAST, and anything else stays at NONE.
        /// </summary>
        internal static bool IsObject(POCKET p, Type it, out WEIGHT weight, out ByRef byref)
        {
            var t = it;           // if it is a by ref, t is the underlying type, otherwise t === it

            weight = WEIGHT.NONE;
            byref = null;
            if (p.isobject) {
                // Need to deal with the case where the object is a ByRef
                object o = p.GetInnerObject();

                if ((o != null) && typeof(ByRef).IsInstanceOfType(o)) {
                    byref = (ByRef)o;
                    // A by-ref parameter type such as Int32& is compared by its element type Int32
                    // against the value inside the ByRef.
                    if (t.IsByRef) {
                        t = t.GetElementType();
                    }
                    o = byref.Value;
                }
                if (o == null) {
                    if (Converters.IsNullableType(it)) {
                        weight = WEIGHT.CAST;
                    }
                }
                else if (t.IsInstanceOfType(o)) {
                    weight = t == typeof(object) ? WEIGHT.EXACT_BUT_GENERIC_OBJECT : WEIGHT.EXACT;
                }
                else if (Cast.CanOpImplicit(t, p)) {
                    weight = WEIGHT.CAST;
                }
                else if (null != byref) {
                    // We allow casting the underlying value. This copies the value, so will break threading
                    weight = WEIGHT.CAST;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The implicit operator is tried only when the object is not already a t. If the operator
        /// yields null, the original object is returned unchanged.
        /// </summary>
        internal static object ConvertToObject(POCKET p, Type t)
        {
            object o = p.GetObject();

            if (o != null && !t.IsInstanceOfType(o)) {
                object o1 = Cast.CallOpImplicit(t, p);
                if (o1 != null) {
                    o = o1;
                }
            }
            return o;
        }


        /// <summary>
        /// Maps a type to its registry key. By-ref types map to ByRef, and arrays map to their
        /// element type, so int[,] uses the Int32 converter. Types passing isDelegate, isEnum or
        /// isTuple map to Delegate, Enum or Tuple. Object and every other type map to themselves.
        /// </summary>
        private static Type UnderlyingType(Type t)
        {
            if (t.IsByRef)
            {
                return typeof(ByRef);
            }
            if (t == typeof(object))
            {
                return typeof(object);
            }
            else if (t.IsArray)
            {
                return t.GetElementType();
            }
            else if (t.isDelegate())
            {
                return typeof(Delegate);
            }
            else if (t.isEnum())
            {
                return typeof(Enum);
            }
            else if (t.isTuple())
            {
                return typeof(Tuple);
            }
            else
            {
                return t;
            }
        }

 

        /// <summary>
        /// keytype only chooses the converter, while t is the type actually requested; the fallback
        /// call in CanConvertToType passes object as keytype with the real t. A wrapped workspace
        /// object returns early with the weight from IsObject.
        /// </summary>
        public static bool try_canconvert_to(LOCALP args, int[] index, Type keytype, Type t, out WEIGHT weight)
        {
            Type ut = UnderlyingType(keytype);
            bool b;


            if (Converters.IsObject(args.get_p_at(index), t, out weight, out var byref)) {
                return true;
            }

            b = false;
            weight = WEIGHT.NONE;
            if (b = converters.TryGetValue(ut, out BaseWorkspaceConverter c))
            {
                b = c.CanConvertToType(args, index, t, out weight);
            }

            return b;
        }

        /// <summary>
        /// Allocates an empty array of element type et with old's rank, lengths and lower bounds; a
        /// 2x3 array with lower bounds {1,0} gives lengths {2,3} and bounds {1,0}.
        /// </summary>
        private static Array CreateArrayCopy(Array old, Type et)
        {
            int r = old.Rank;
            int[] s = new int[r];
            int[] l = new int[r];

            for (int j = 0; j < r; j++)
            {
                l[j] = old.GetLowerBound(j);
            }
            for (int j = 0; j < r; j++)
            {
                s[j] = 1 + old.GetUpperBound(j) - l[j];
            }
            return Array.CreateInstance(et, s, l);

        }

        /// <summary>
        /// Copies element by element, converting each value with Convert.ChangeType, so an element
        /// that cannot change to et throws.
        /// </summary>
        private static Array CopyArray(Array old, Type et)
        {
            var new_array = CreateArrayCopy(old, et);
            //---- the following code is only going to work on arrays with a LOWER BOUND OF 0!!
            var total = old.Length;
            int r = old.Rank;
            int[] counter = new int[r];
            int[] s = new int[r];

            // figure out the dimensions
            for (var j = 0; j < r; j++)
            {
                s[j] = 1 + old.GetUpperBound(j) - old.GetLowerBound(j);
            }
            // initialize counters for iterating,  just use 0 to start
            for (var j = 0; j < r; j++)
            {
                counter[j] = 0;
            }

            // iterate and simultaneously load up the new array
            for (var k = 0; k < total; k++)
            {
                var v = old.GetValue(counter);
                v = Convert.ChangeType(v, et);
                new_array.SetValue(v, counter);
                // Skipping the advance after the last element keeps the carry from running past
                // dimension 0, where it would index counter[-1].
                if (k < total - 1)
                {
                    // counter works like an odometer: the last dimension increments, and any digit
                    // reaching its length resets to 0 and carries left, so a 2x3 array visits
                    // (0,0),(0,1),(0,2),(1,0) and so on.
                    counter[r - 1]++;

                    for (var j = r - 1; j >= 0; j--)
                    {
                        if (counter[j] >= s[j])
                        {
                            counter[j - 1]++;
                            counter[j] = 0;
                        }
                    }
                }
            }

            return new_array;
        }


        /// <summary>
        /// Produces the value that try_canconvert_to rates. For a wrapped object inside a ByRef, an
        /// array target gets a converted copy, and a by-ref target gets the value changed to its
        /// element type unless that type is object. Non-object values go to ConvertToTypeArray for
        /// array targets and to ConvertToTypeAndByRef otherwise.
        /// </summary>
        public static bool try_convert_to(LOCALP args, int[] index, Type keytype, Type t, out object obj, out ByRef byref)
        {
            obj = null;
            byref = null;
            if (Converters.IsObject(args.get_p_at(index), t, out WEIGHT weight, out byref)) {
                obj = Converters.ConvertToObject(args.get_p_at(index), t);
                // Only a ByRef wrapper holding a value enters this block.
                if ((byref != null) && (obj != null) && (t.IsArray || t.IsByRef)) {
                    if (t.IsArray) {
                        obj = CopyArray((Array)obj, t.GetElementType());
                    }
                    else {
                        t = t.GetElementType();
                        if (t != typeof(object)) {
                            obj = Convert.ChangeType(obj, t);
                        }
                    }
                }
                return true;
            }
            var ut = UnderlyingType(keytype);
            bool b = false;

            if (b = converters.TryGetValue(ut, out BaseWorkspaceConverter c))
            {
                if (t.IsArray)
                {
                    b = c.ConvertToTypeArray(args, index, t, out obj);
                }
                else
                {
                    b = c.ConvertToTypeAndByRef(args, index, t, out obj, out byref);
                }
            }

            return b;
        }

        /// <summary>
        /// Tries the converter for t first. On false, the second attempt's result is not checked,
        /// and whatever it left in obj is returned.
        /// </summary>
        internal static object ConvertToTypeAndByRef(LOCALP args, int[] index, Type t, out ByRef byref)
        {
            byref = null;
            object obj = null;
            if (!try_convert_to(args, index, t, t, out obj, out byref))
            {
                try_convert_to(args, index, typeof(object), t, out obj, out byref);
            }
            return obj;
        }
        internal static object ConvertToType(LOCALP args, int[] index, Type t)
        {
            return Converters.ConvertToTypeAndByRef(args, index, t,  out _);
        }

        internal static object ConvertToType(LOCALP args, int index, Type t)
        {
            return Converters.ConvertToType(args, new int[] { index }, t);
        }

        internal static object ConvertToType(LOCALP args, Type t)
        {
            return Converters.ConvertToType(args, LOCALP.null_index, t);
        }

        internal static string ConvertToString(LOCALP args)
        {
            return (string)ConvertToType(args, LOCALP.null_index, typeof(string));
        }

        public static WEIGHT CanConvertToType(LOCALP args, int[] index, Type t)
        {
            WEIGHT weight = WEIGHT.NONE;
            if (!try_canconvert_to(args, index, t, t, out weight))
            {
                try_canconvert_to(args, index, typeof(object), t, out weight);
            }

            return weight;
        }

        public static WEIGHT CanConvertToType(LOCALP args, int index, Type t)
        {
            return CanConvertToType(args, new int[] { index }, t);
        }

        /// <summary>
        /// Passes an empty index path, whereas ConvertToType(args, t) passes LOCALP.null_index.
        /// </summary>
        public static WEIGHT CanConvertToType(LOCALP args, Type t)
        {
            return CanConvertToType(args, new int[0], t);
        }


        internal static void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            // With no type, or object as the type, the runtime type of obj picks the converter, so
            // a boxed 42 uses the Int32 converter and a null uses the object converter.
            if ((t == null) || (t == typeof(object))) {
                t = (obj == null) ? typeof(object) : obj.GetType();
            }

            var ut = UnderlyingType(t);

            if (converters.TryGetValue(ut, out BaseWorkspaceConverter c))
            {
                c.ConvertToPocket(args, index, t, obj);
            }
            else if (converters.TryGetValue(typeof(object), out c)) {
                c.ConvertToPocket(args, index, t, obj);
            }
        }

        internal static void ConvertToPocket(LOCALP args, Type t, object obj)
        {
            ConvertToPocket(args, LOCALP.null_index, t, obj);
        }


    }
}
