/*
 * Converts between interpreter pockets and values typed as object, or as arrays of objects.
 * CanConvertToType scores how well a pocket fits a target type, and ConvertToType then produces
 * the value, trying a user-defined implicit operator last. ConvertToTypedArray and
 * ConvertToObjectArray fill a new .NET array from a pocket's elements in row-major order.
 * ConvertArray and ConvertToPocket go the other way: they write a .NET array into a nested pointer
 * pocket, or hand any other object to objtonamespace.
 */
using System;
using Telsalin;
using System.Reflection;
using Telsalin.CoreBridge.Exceptions;

namespace Telsalin.CoreBridge
{
    internal class ObjectConverter : WorkspaceConverter<Object>
    {
        /// <summary>
        /// Lets a non-object pocket match an array type only when that array's element type passes
        /// Converters.IsNullableType.
        /// </summary>
        private static bool CanConvertToObject(Type t)
        {
            return Converters.IsNullableType(t);
        }

        /// <summary>
        /// Always returns true, and the score is carried in weight. An object pocket scores EXACT
        /// when its object is null or an instance of t, EXACT_BUT_GENERIC_OBJECT when t is object
        /// itself, and NONE otherwise.
        /// </summary>
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            POCKET p = args.get_p_at(index);

            weight = WEIGHT.GENERIC;
            if (p.isobject)
            {
                Object obj = p.GetObject();
                // 
                // A null object, or an instance of the type, is an exact match.
                // If type is object, the match is the generic one.
                //

                weight = (obj == null || t.IsInstanceOfType(obj))
                            ? ((t == typeof(Object)) ? WEIGHT.EXACT_BUT_GENERIC_OBJECT : WEIGHT.EXACT)
                            : WEIGHT.NONE;
            }
            else
            {
                // The && binds tighter than ||, so this means t is object, or t is an array whose
                // element type qualifies.
                if (t == typeof(Object) || t.IsArray && CanConvertToObject(t.GetElementType()))
                    weight = WEIGHT.GENERIC;
                else if (Cast.CanOpImplicit(t, p))
                    weight = WEIGHT.IMPLICIT;
                else
                    weight = WEIGHT.NONE;
            }
            return true;
        }

        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out Object obj)
        {
            POCKET p = args.get_p_at(index);

            obj = null;
            if (p.isobject)
                obj = p.GetObject();
            else
            {
                // A non-object pocket is first converted to its own inferred type; for example, a
                // rank-1 APLLONG pocket becomes an int[] before it is tested against t.
                Type pType = p.inferType();
                obj = Converters.ConvertToType(args, index, pType);
            }
            // A null result is returned without any cast attempt.
            if (obj != null && !t.IsInstanceOfType(obj))
            {
                //
                // There was no exact cast.  Let's try an implicit cast.
                // Note that at this point the only way for this to succeed
                // is for an implicit cast to a user-defined type.
                //
                Object implicitObj = Cast.CallOpImplicit(t, p);
                // When no implicit operator yields a value, obj keeps the inferred-type value even
                // though it is not an instance of t.
                if (implicitObj != null)
                    obj = implicitObj;
            }
            return true;
        }

        internal static void ConvertToTypedArray<T>(LOCALP args, int[] index, out Object obj, get_element_delegate<T> get_element)
        {
            POCKET p = args.get_p_at(index);
            Array arr;
            int rank = p.rank;
            long[] shape;
            // A general scalar is treated as a one-element vector, so shape {1} is used in place
            // of its empty shape.
            if (rank == 0 && p.type == TYPE.TYPEGEN)
            {
                rank = 1;
                shape = new long[] { 1 };
            }
            else
            {
                shape = p.shape;
            }
            obj = arr = Array.CreateInstance(typeof(T), shape);
            //
            // P is a general array
            //
            if (rank == 1)
            {
                // CreateInstance with a one-element shape gives a zero-based T[], so this cast
                // succeeds.
                var O = arr as T[];
                for (int i = 0; i < p.bound; i++)
                    O[i] = get_element(p, i);
            }
            else
            {
                //
                // For higher-rank arrays, step through the index in row-major order.
                //
                int[] index_ = new int[rank];
                for (int i = 0; i < rank; i++)
                    index_[i] = 0;
                // The index is advanced like an odometer. For shape {2,3}, after element [0,2] the
                // last index becomes 3 and carries, giving [1,0].
                for (int i = 0; i < p.bound; i++)
                {
                    arr.SetValue(get_element(p, i), index_);
                    index_[rank - 1]++;
                    // No carry is done after the last element. There, the first index would reach
                    // its bound and the carry would step to index -1.
                    if (i < p.bound - 1)
                        for (int j = rank - 1; j >= 0; j--)
                        {
                            if (index_[j] >= shape[j])
                            {
                                index_[j - 1]++;
                                index_[j] = 0;
                            }
                        }
                }
            }
        }
        /// <summary>
        /// Works the same as ConvertToTypedArray, but the element type is chosen at run time from
        /// T.
        /// </summary>
        internal static void ConvertToObjectArray(System.Type T, LOCALP args, int[] index, out Object obj, get_element_delegate<Object> get_element)
        {
            POCKET p = args.get_p_at(index);
            Array arr;
            int rank = p.rank;
            long[] shape;
            if (rank == 0 && p.type == TYPE.TYPEGEN)
            {
                rank = 1;
                shape = new long[] { 1 };
            }
            else
            {
                shape = p.shape;
            }
            obj = arr = Array.CreateInstance(T, shape);      
            //
            // P is a general array
            //
            if (rank == 1)
            {
                // The object[] view relies on array covariance, which requires T to be a reference
                // type.
                var O = (object[])arr;
                for (int i = 0; i < p.bound; i++)
                    O[i] = get_element(p, i);
            }
            else
            {
                //
                // For higher-rank arrays, step through the index in row-major order.
                //
                int[] index_ = new int[rank];
                for (int i = 0; i < rank; i++)
                    index_[i] = 0;
                for (int i = 0; i < p.bound; i++)
                {
                    arr.SetValue(get_element(p, i), index_);
                    index_[rank - 1]++;
                    if (i < p.bound - 1)
                        for (int j = rank - 1; j >= 0; j--)
                        {
                            if (index_[j] >= shape[j])
                            {
                                index_[j - 1]++;
                                index_[j] = 0;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Builds a pointer-element pocket with a's shape at index and fills its slots one by one;
        /// foreach walks a multi-dimensional array in row-major order.
        /// </summary>
        internal static void ConvertArray(LOCALP args, int[] index, Type t, Array a)
        {
            bool box = false;
            args.mkarray(ELTYPE.APLPNTR, a.GetShape(), index);

            int[] index_ = LOCALP.extend_index(index);
            // An empty array still gets slot 0 filled, from the element type rather than from a
            // value.
            if (a.Length == 0)
            {
                args.objtopock(t.GetElementType(), null, index_);
            }
            else
            {
                foreach (Object obj in a)
                {
                    args.objtopock(obj, null, index_);
                    // Nulls add nothing here. box becomes true as soon as any element is a boxed
                    // value type.
                    if (obj is not null)
                        box |= obj.GetType().IsValueType;
                    index_[0]++;
                }
            }
            // args.coalesce is called only when at least one element was a value type.
            box = box ? args.coalesce(index) : false;
        }

        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out Object obj)
        {
            // The element type of the requested array type decides the created array, and each
            // element is read with POCKET.ToObject.
            ConvertToObjectArray(t.GetElementType(), args, index, out obj, (p, i) => p.ToObject(i));

            return true;
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, Object obj)
        {
            // Arrays become nested pockets; every other object is handed to objtonamespace.
            if (t.IsArray)
            {
                ConvertArray(args, index, t, (Array)obj);
            }
            else
            {
                args.objtonamespace(obj, index);
            }
        }

        /// <summary>
        /// Returns the element at a flat row-major position of the pocket.
        /// </summary>
        internal delegate T get_element_delegate<T>(POCKET p, int element_index);
    }
}
