/*
 * Wraps .NET objects in native handle blocks so native code can hold them. Create allocates a
 * normal GCHandle, which keeps the object alive, and asks the host library to build a block around
 * it. Handle reads the GCHandle back out of that block, and Object, Type and the GetSavedObject
 * forms go through it to the target. Destroy is the matching release: it frees the GCHandle and
 * returns the object it held.
 */
using System;
using System.Runtime.InteropServices;
using static Telsalin.CoreBridge.Interop;

namespace Telsalin.CoreBridge
{
#nullable enable
    internal static class GCHANDLE
    {
        /// <summary>
        /// Mirrors the start of the native block: Marshal.PtrToStructure reads only this one field,
        /// so the GCHandle must sit at offset zero.
        /// </summary>
        public struct sGCHANDLE
        {
            public GCHandle internal_handle;
        }

        [DllImport("Host")]
        private static extern nint CreateGCHANDLE(
            nint       p_gchandle,
            int        hash,
            GCHandle   handle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Telsalin.CoreBridge.Interop+wchar_t+Marshaler")]
            string? stack,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Telsalin.CoreBridge.Interop+wchar_t+Marshaler")]
            string? str,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Telsalin.CoreBridge.Interop+wchar_t+Marshaler")]
            string? type,
            nint thunks);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern nint DestroyGCHANDLE(nint handle);



        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern nint GetStack(nint handle);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern Int32 AllocationCount(nint handle);

        public static nint Handle(nint handle)
        {
            nint result = IntPtr.Zero;
            // A zero pointer gives zero without any read, so Object and its callers see null.
            if (IntPtr.Zero != handle)
            {
                sGCHANDLE s = Marshal.PtrToStructure<sGCHANDLE>(handle);
                result = (nint) s.internal_handle;
            }

            return result;
        }

        public static object Object(nint handle)
        {
            nint h = GCHANDLE.Handle(handle);

            return IntPtr.Zero == h ? null : ((GCHandle)h).Target;
        }

        public static T Object<T>(nint handle)
        {
            object result;

            nint h = GCHANDLE.Handle(handle);

            result = IntPtr.Zero == h ? null : ((GCHandle)h).Target;


            return (T)result;
        }

        /// <summary>
        /// This gets the original object not the wrapped.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handle"></param>
        public static T GetSavedObject<T>(nint handle)
        {
            return (T)GCHANDLE.Object(handle);
        }

        public static object GetSavedObject(nint handle)
        {
            return GCHANDLE.Object(handle);
        }

        /// <summary>
        /// A nonzero type handle must hold a Type, and that Type is returned in place of o's
        /// run-time type; with zero, o.GetType() is used.
        /// </summary>
        public static Type Type(object o, nint type)
        {
            if (IntPtr.Zero != type)
            {
                return (Type)GCHANDLE.Object(type);
            }
            return o.GetType();
        }
        public static (object? o, Type t) GetObjectAndType(nint o, nint t)
        {
            object? res = GCHANDLE.Object(o);
            Type type = GCHANDLE.Type(res, t);

            return (res, type);
        }

        public static nint Create(object? o)
        {
            nint result = IntPtr.Zero;
            // Null gives zero and no native block, which matches Object mapping zero back to null.
            if (o != null)
            {
                System.Runtime.InteropServices.GCHandle gch = GCHandle.Alloc(o);
                String? stack = null; // debugging info

                String? str = null;  // cached value in .NET - DEBUGGING
                String? type = null; // DEBUGGING

                // The hash code, the three null debug strings and the thunk table go to the host;
                // the first argument is passed as zero.
                result = GCHANDLE.CreateGCHANDLE(IntPtr.Zero, o.GetHashCode(), gch, stack, str, type, Telsalin.CoreBridge.CoreBridge.GetThunks());
            }
            return result;
        }

        #region TESTING



        /// <summary>
        /// This creates a new (GC)Handle and does not check any object cache.
        /// </summary>
        public static nint CreateIn(object o, nint p_gchandle)
        {
            nint result = IntPtr.Zero;
            // With a zero destination nothing is created; otherwise the new block's pointer is
            // written to p_gchandle, which GetFrom reads back.
            if (IntPtr.Zero != p_gchandle )
            {
                result = GCHANDLE.Create(o);
                Marshal.WriteIntPtr(p_gchandle, result);
            }
            return result;
        }

        public static object GetFrom(IntPtr p_gchandle)
        {
            nint i = Marshal.ReadIntPtr(p_gchandle);
            return GCHANDLE.Object(i);
        }

        #endregion

        public static void DisposeHandle(IntPtr handle)
        {
            GCHandles.DisposeHandle(handle);
        }

        public static object? Destroy(nint handle)
        {
            object? result = null;
            if (handle != IntPtr.Zero)
            {
                // The host returns the GCHandle from the block, or zero; the target is read before
                // Free, since the handle cannot be used after it.
                nint h = GCHANDLE.DestroyGCHANDLE(handle);
                if (IntPtr.Zero != h)
                {
                    GCHandle gch = (GCHandle)h;

                    result = gch.Target;
                    gch.Free();
                }
            }
            return result;
        }

        public static nint Dup(nint handle)
        {
            // Makes a second, independent block for the same object, so each copy needs its own
            // Destroy.
            return GCHANDLE.Create(GCHANDLE.Object(handle));
        }
    }
}
