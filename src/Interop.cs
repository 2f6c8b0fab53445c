/*
 * Moves strings and bytes between .NET and native memory for the host calls. All native memory
 * comes from the COM task allocator, through Allocate or StringToCoTaskMemUni, and goes back
 * through Free. That is what lets the custom marshalers release blocks built here. wchar_t
 * converts with the platform's wchar_t width, UTF-16 on Windows and UTF-32 elsewhere. Its two
 * marshalers plug that into DllImport parameters, one for single strings and one for null-ended
 * string arrays.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using static Telsalin.CoreBridge.GCHANDLE;
using static Telsalin.CoreBridge.Interop;

namespace Telsalin.CoreBridge
{
    internal static class Interop
    {
        #region Memory Management
        /// <summary>
        /// Each block from Allocate and each UTF-16 string from FromString is passed here, and Free
        /// passes the same pointer to Remove.
        /// </summary>
        private static void Add(IntPtr ptr)
        {
        }

        private static void Remove(IntPtr ptr)
        {
        }

        private static IntPtr Allocate(int size)
        {
            IntPtr iptr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(size);
            Add(iptr);

            return iptr;
        }

        internal static void Free(IntPtr ptr)
        {
            // A zero pointer is ignored, so the marshalers can hand back a null result without a
            // check.
            if (ptr.NonZero())
            {
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptr);
                Remove(ptr);
            }
        }        
        #endregion

        internal static T? ToType<T>(nint handle)
        {
            return (T?) GCHANDLE.Object(handle);
        }

        internal static nint ToHandle<T>(T obj)
        {
            return GCHANDLE.Create(obj);
        }

        #region data conversion


        /// <summary>
        /// The caller owns the copy and must release it with Free; no length travels with the
        /// pointer.
        /// </summary>
        internal static IntPtr ByteArray(byte[] bytes)
        {
            IntPtr ptr = Allocate(bytes.Length);
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, ptr, bytes.Length);

            return ptr;
        }

        #region chars


        /// <summary>
        /// Fixes the wchar_t width once per process, 2 bytes on Windows and 4 elsewhere, so
        /// FromString and ToString always take the same branch.
        /// </summary>
        private static int char_size = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? 2 : 4;

        internal static class wchar_t
        {
            internal static IntPtr FromString(string? s) // Only used for Managed to Native
            {
                IntPtr ptr = IntPtr.Zero;
                if (s != null)  // otherwise return Null Pointer
                {
                    if (Interop.char_size == 2)
                    {
                        ptr = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(s);
                        // StringToCoTaskMemUni writes the two-byte terminator itself, so only Add
                        // is needed here, and Free can release the block like any other from
                        // Allocate.
                        Interop.Add(ptr);
                    }
                    else
                    {
                        System.Text.UTF32Encoding e = new();
                        byte[] b = e.GetBytes(s);
                        // For "ab", UTF-32 gives 8 bytes, so 12 are allocated and the last 4 are
                        // cleared.
                        ptr = Interop.Allocate(4 + b.Length);  // allow 1 wchar_t NullTermination
                        System.Runtime.InteropServices.Marshal.Copy(b, 0, ptr, b.Length);
                        ptr.Memset(b.Length, 0, 4);
                    }
                }

                return ptr;
            }

            internal static unsafe string? ToString(IntPtr ptr) // only used for Native to Managed
            {
                string? result = null;
                if (ptr.NonZero())  // always return null for an error
                {
                    if (Interop.char_size == 2)
                    {
                        result = System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr);
                    }
                    else
                    {
                        System.Text.UTF32Encoding e = new();
                        int* p = (int*) ptr;
                        int n = 0;

                        // Counts 4-byte units up to the first zero unit without including it; for
                        // "ab", n ends at 8. The block must end in a zero unit.
                        while (*p != 0)
                        {
                            ++p;
                            n += 4;
                        }

                        byte[] b = new byte[n];

                        System.Runtime.InteropServices.Marshal.Copy(ptr, b, 0, n);

                        result = e.GetString(b);
                    }
                }

                return result;

            }


            /// <summary>
            /// Referenced by name in MarshalAs attributes, so the nesting Interop+wchar_t+Marshaler
            /// must not change.
            /// </summary>
            internal class Marshaler : System.Runtime.InteropServices.ICustomMarshaler
            {
                /// <summary>
                /// The runtime requires this static method and calls it to get a marshaler
                /// instance.
                /// </summary>
                static System.Runtime.InteropServices.ICustomMarshaler GetInstance(string pstrCookie)
                {
                    return new Marshaler();
                }

                void System.Runtime.InteropServices.ICustomMarshaler.CleanUpManagedData(object managedObj)
                {
                    
                }

                /// <summary>
                /// Native strings here come from FromString, so Free returns them to the same
                /// allocator.
                /// </summary>
                void System.Runtime.InteropServices.ICustomMarshaler.CleanUpNativeData(IntPtr pNativeData)
                {
                    Interop.Free(pNativeData);
                }

                [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                int System.Runtime.InteropServices.ICustomMarshaler.GetNativeDataSize()
                {
                    // -1 tells the runtime that this marshaler does not handle a value type.
                    return -1;
                }

                IntPtr System.Runtime.InteropServices.ICustomMarshaler.MarshalManagedToNative(object managedObj)
                {
                    return Interop.wchar_t.FromString((string)managedObj);
                }

                object System.Runtime.InteropServices.ICustomMarshaler.MarshalNativeToManaged(IntPtr pNativeData)
                {
                    return Interop.wchar_t.ToString(pNativeData);
                }
            }
            
            internal class ArrayMarshaler : System.Runtime.InteropServices.ICustomMarshaler
            {
                #region ICustomMarshaler
                static System.Runtime.InteropServices.ICustomMarshaler GetInstance(string pstrCookie)
                {
                    return new ArrayMarshaler();
                }
                void System.Runtime.InteropServices.ICustomMarshaler.CleanUpManagedData(object managedObj)
                {
                    
                }

                void System.Runtime.InteropServices.ICustomMarshaler.CleanUpNativeData(IntPtr pNativeData)
                {
                    // Frees each string up to the terminating null entry, then the array.
                    for (int i = 0; pNativeData.NonZero() && pNativeData.ReadIntPtr(i).NonZero(); i++)
                        Interop.Free(pNativeData.ReadIntPtr(i));
                    Interop.Free(pNativeData);
                }

                [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
                int System.Runtime.InteropServices.ICustomMarshaler.GetNativeDataSize()
                {
                    return -1;
                }

                /// <summary>
                /// An empty array gives a null pointer. The array holds no count; a null entry ends it so
                /// that CleanUpNativeData can free each string. The native side must get the length some
                /// other way.
                /// </summary>
                IntPtr System.Runtime.InteropServices.ICustomMarshaler.MarshalManagedToNative(object managedObj)
                {
                    string[] strs = (string[])managedObj;
                    IntPtr ptr = IntPtr.Zero;
                    
                    if (strs.Length != 0)
                    {
                        // For three strings in a 64-bit process this is 8 × 4 = 32 bytes, the last
                        // slot holding the terminating zero.
                        ptr = Interop.Allocate(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) * (strs.Length + 1));
                        
                        for (int i = 0; i < strs.Length; i++)
                        {
                           ptr.WriteIntPtr(Interop.wchar_t.FromString(strs[i]), i);
                        }
                        ptr.WriteIntPtr(IntPtr.Zero, strs.Length);
                    }

                    return ptr;
                }

                object System.Runtime.InteropServices.ICustomMarshaler.MarshalNativeToManaged(IntPtr pNativeData)
                {
                    // Only managed-to-native use is provided; a native-to-managed call throws.
                    throw new NotSupportedException();
                }
                #endregion
            }
        }

        #endregion

        #endregion
    }
}
