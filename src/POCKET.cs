/*
 * Wraps a pointer to an interpreter array header and decodes it on demand. One header word packs
 * the type, rank and element type into bit fields. The dimensions follow that word, and the
 * element data follows the dimensions. The instance accessors read the shape, count and elements
 * and infer a matching .NET type. The static getarray, mkstring, mkstringarray and mkobject
 * factories ask the Workspace for new pockets and fill them. Object pockets hold GC handles that
 * the workspace resolves back to .NET objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.Intrinsics;

#pragma warning disable S1104 // Fields should not have public accessibility
#pragma warning disable IDE1006 // Don't care about naming style


[assembly: CLSCompliant(true)]
namespace Telsalin.CoreBridge
{
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matching the C name")]
    public class POCKET
    {
        /// <summary>
        /// Offsets count pointer-sized slots from the header start, matching the byte arithmetic in
        /// data.
        /// </summary>
        private const int offsetof_zones = 2;
        private const int offsetof_dims = 3;
        /// <summary>
        /// zones packs the type in bits 0–3, the rank in bits 4–7 and the element type in bits
        /// 8–11; for example, 0x312 decodes to type 2, rank 1 and element type 3.
        /// </summary>
        private const UInt64 MASK_TYPE = 0xF;
        private const int OFFSET_TYPE = 0;
        private const UInt64 MASK_RANK = 0xF0;
        private const int OFFSET_RANK = 4;
        private const UInt64 MASK_ETYP = 0xF00;
        private const int OFFSET_ETYP = 8;

        internal IntPtr ptr_;
        internal Workspace workspace_;

        internal POCKET(Workspace workspace, IntPtr ptr)
        {
            ptr_ = ptr;
            workspace_ = workspace;
        }

        /// <summary>
        /// Read from memory on every access, so the decoded properties follow any change the
        /// interpreter makes to the header.
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matching the C name")]
        private UInt64 zones => (UInt64)ptr_.ReadIntPtr(offsetof_zones);

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matching the C name")]
        private static int bits_of(UInt64 value, UInt64 mask, int shift) => (int)((value & mask) >> shift);

        /// <summary>
        /// rank, eltype, shape, data and bound all assert this, so they apply only to general or
        /// simple arrays.
        /// </summary>
        public bool isarray => (type == TYPE.TYPEGEN) || (type == TYPE.TYPESIMPLE);

        public bool isfunction => (type == TYPE.TYPEDEFUNCT) || (type == TYPE.TYPESTACK);

        public TYPE type => (TYPE)(bits_of(zones, MASK_TYPE, OFFSET_TYPE));

        public int rank
        {
            get
            {
                Assert.IsTrue(() => isarray);
                return bits_of(zones, MASK_RANK, OFFSET_RANK);
            }
        }
        public ELTYPE eltype
        {
            get
            {
                Assert.IsTrue(() => isarray);
                return (ELTYPE)bits_of(zones, MASK_ETYP, OFFSET_ETYP);
            }
        }
        public Int64[] shape
        {
            get
            {
                Assert.IsTrue(() => isarray);
                // Rank comes from a four-bit field, so at most 15 dimensions are read.
                Int64[] dims = new Int64[rank];
                ptr_.ReadArray(offsetof_dims, dims, rank);
                return dims;
            }
        }

        internal IntPtr data
        {
            get
            {
                Assert.IsTrue(() => isarray);
                // Data starts right after the dimensions; for rank 2 on a 64-bit process that is
                // (3+2)*8 = 40 bytes in.
                return ptr_ + (offsetof_dims + rank) * IntPtr.Size;
            }
        }

        internal Int64 bound
        {
            get
            {
                Assert.IsTrue(() => isarray);
                Int64 bound = 1;
                // Object pockets count as one element whatever their shape. Otherwise the count is
                // the product of the dimensions: {2,3} gives 6, a scalar's empty shape gives 1,
                // and any zero dimension gives 0.
                if (!isobject)
                    foreach (Int64 shape_i in shape)
                        bound *= shape_i;
                return bound;
            }
        }

        public bool isobject => type == TYPE.TYPESTACK;

        /// <summary>
        /// A zero pointer maps to null, not to a wrapper around address zero.
        /// </summary>
        internal static POCKET New(Workspace workspace, IntPtr p)
        {
            if (p == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                return new POCKET(workspace, p);
            }
        }

        internal Object GetInnerObject()
        {
            Assert.IsTrue(() => isobject);
            var handle = workspace_.doGetObject(ptr_);
            return GCHANDLE.Object(handle);
        }

        /// <summary>
        /// Asks the interpreter for the interface this pocket names, as seen from the namespace
        /// being built; null when there is none.
        /// </summary>
        internal Type GetSavedInterface(Export.NamespaceBuilder ns)
        {
            // The handle to the builder lives only for the call and is destroyed before returning.
            nint h = GCHANDLE.Create(ns);
            var t = (Type)GCHANDLE.GetSavedObject(workspace_.doGetSavedInterface(h, ptr_));
            GCHANDLE.Destroy(h);
            return t;
        }

        internal Object GetObject()
        {
            Object rslt = GetInnerObject();
            // A ByRef wrapper is unwrapped, so callers get the referenced value rather than the
            // box.
            if (rslt is ByRef v)
                rslt = v.Value;
            return rslt;
        }

        internal string GetString(int index)
        {
            string rslt = null;
            // An index other than -1 reads the nested pocket pointer in that data slot and
            // recurses. -1 means this pocket is itself the character data. Any other element type
            // yields null.
            if (index != -1)
            {
                POCKET p = new(workspace_, data.ReadIntPtr(index));
                rslt = p.GetString(-1);
            }
            else
            {
                switch (eltype)
                {
                    case ELTYPE.APLWCHAR8:
                        // bound is the character count, so a multi-row character matrix is read as
                        // one run of rows.
                        rslt = Marshal.PtrToStringAnsi(data, (int)bound);
                        break;
                    case ELTYPE.APLWCHAR16:
                        rslt = Marshal.PtrToStringUni(data, (int)bound);
                        break;
                    case ELTYPE.APLWCHAR32:
                        rslt = StringConverter.APLWCHAR32ToString(data, (int)bound);
                        break;
                }
            }

            return rslt;
        }

        public static explicit operator string(POCKET p)
        {
            string rslt = null;
            if (p != null)
            {
                rslt = p.GetString(-1);
            }

            return rslt;
        }

        /// <summary>
        /// Rank 1 uses MakeArrayType() because MakeArrayType(1) gives the distinct T[*] type, not a
        /// zero-based T[].
        /// </summary>
        internal static Type arrayof(Type t, int rank)
        {
            switch (rank)
            {
                case 0:
                    return t;
                case 1:
                    return t.MakeArrayType();
                default:
                    return t.MakeArrayType(rank: rank);
            }
        }

        private bool AllStrings()
        {
            // An empty array never counts as all strings. Each nested element must be a simple
            // pocket of 8-, 16- or 32-bit characters.
            bool all_strings = bound != 0;

            for (int i = 0; i < bound; i++)
            {
                IntPtr cptr = data.ReadIntPtr(i);
                UInt64 zones = (UInt64)cptr.ReadIntPtr(offsetof_zones);

                TYPE c_t = (TYPE)bits_of(zones, MASK_TYPE, OFFSET_TYPE);
                if (c_t != TYPE.TYPESIMPLE)
                {
                    return false;
                }
                ELTYPE c_e = (ELTYPE)bits_of(zones, MASK_ETYP, OFFSET_ETYP);
                if (c_e != ELTYPE.APLWCHAR8 && c_e != ELTYPE.APLWCHAR16 && c_e != ELTYPE.APLWCHAR32)
                {
                    return false;
                }
            }

            return all_strings;
        }

        internal Type inferType()
        {
            //
            // returns the <type> (int[], etc.) associated with a POCKET
            // or null if the POCKET cannot be converted via inference.
            //
            Type t = null;
            // Types other than general and simple, such as functions, leave t null.
            switch (type)
            {
                case TYPE.TYPEGEN:
                    // A general scalar is treated as a vector. A nested vector holding only
                    // character pockets becomes string[], while a mixed one becomes object[].
                    t = arrayof(AllStrings() ? typeof(string) : typeof(object), rank == 0 ? 1 : rank);
                    break;
                case TYPE.TYPESIMPLE:
                    switch (eltype)
                    {
                        case ELTYPE.APLBOOL:
                            t = arrayof(typeof(bool), rank);
                            break;
                        case ELTYPE.APLSINT:
                            t = arrayof(typeof(sbyte), rank);
                            break;
                        case ELTYPE.APLINTG:
                            t = arrayof(typeof(Int16), rank);
                            break;
                        case ELTYPE.APLLONG:
                            t = arrayof(typeof(Int32), rank);
                            break;
                        case ELTYPE.APLDOUB:
                            t = arrayof(typeof(double), rank);
                            break;
                        case ELTYPE.APLDECF_BID:
                            t = arrayof(typeof(decimal), rank);
                            break;
                        case ELTYPE.APLWCHAR8:
                            // A character vector becomes string, a character scalar becomes char,
                            // and higher ranks become char arrays such as char[,].
                            t = rank == 1 ? typeof(string) : arrayof(typeof(char), rank);
                            break;
                        case ELTYPE.APLWCHAR16:
                            t = rank == 1 ? typeof(string) : arrayof(typeof(char), rank);
                            break;
                        case ELTYPE.APLWCHAR32:
                            t = rank == 1 ? typeof(string) : arrayof(typeof(char), rank);
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                    break;
            }
            return t;
        }

        internal double GetDouble(int index)
        {
            double rslt = Double.NaN;
            switch (eltype)
            {
                case ELTYPE.APLSINT:
                    // The small integer types are read straight from data. Every other type goes
                    // through doGetNumber.
                    rslt = Convert.ToDouble(data.ReadSByte(index));
                    break;
                case ELTYPE.APLINTG:
                    rslt = Convert.ToDouble(data.ReadInt16(index));
                    break;
                case ELTYPE.APLLONG:
                    rslt = Convert.ToDouble(data.ReadInt32(index));
                    break;
                default:
                    rslt = workspace_.doGetNumber(ptr_, index);
                    break;
            }
            Assert.IsTrue(() => rslt != Double.NaN);
            return rslt;
        }

        internal double GetDouble()
        {
            //
            // Get the value of a scalar pocket.
            //
            Assert.IsTrue(() => rank == 0);
            return GetDouble(0);
        }

        /// <summary>
        /// Boxes the element at a flat position in the type its element type implies.
        /// </summary>
        public Object ToObject(int index)
        {
            Object rslt = null;
            switch (eltype)
            {
                case ELTYPE.APLBOOL:
                    // Booleans are read through doGetNumber, and any nonzero value becomes true.
                    rslt = workspace_.doGetNumber(ptr_, index) != 0;
                    break;
                case ELTYPE.APLSINT:
                    rslt = data.ReadSByte(index);
                    break;
                case ELTYPE.APLINTG:
                    rslt = data.ReadInt16(index);
                    break;
                case ELTYPE.APLLONG:
                    rslt = data.ReadInt32(index);
                    break;
                case ELTYPE.APLDOUB:
                    rslt = workspace_.doGetNumber(ptr_, index);
                    break;
                case ELTYPE.APLWCHAR8:
                    rslt = (Char)data.ReadByte(index);
                    break;
                case ELTYPE.APLWCHAR16:
                    rslt = (Char)data.ReadInt16(index);
                    break;
                case ELTYPE.APLDECF_BID:
                    rslt = GetDecimal(index);
                    break;
                // A nested element is wrapped in a temporary LOCALP and converted as object; Cutp
                // in finally releases it even when the conversion throws.
                case ELTYPE.APLPNTR:
                    POCKET p = new(workspace_, data.ReadIntPtr(index));
                    var localp = new LOCALP(p);
                    try
                    {
                        rslt = Converters.ConvertToType(localp, new int[] { }, typeof(Object));
                    }
                    finally
                    {
                        localp.Cutp();
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
            return rslt;
        }

        internal Decimal GetDecimal(int index)
        {
            Decimal rslt;
            if (eltype == ELTYPE.APLDECF_BID)
            {
                rslt = workspace_.getDecimal(ptr_, index);
            }
            else
            {
                // Element types other than the decimal format go through GetDouble, so they take
                // that method's double-valued path.
                rslt = Convert.ToDecimal(GetDouble(index));
            }
            return rslt;
        }

        internal char GetChar()
        {
            Assert.IsTrue(() => rank == 0);
            Char rslt = (char)0;
            bool ok = false;
            switch (eltype)
            {
                case ELTYPE.APLWCHAR8:
                    rslt = Convert.ToChar(data.ReadByte(0));
                    ok = true;
                    break;
                case ELTYPE.APLWCHAR16:
                    // The cast to UInt16 is needed because a code unit such as 0xFFFF reads as -1,
                    // and Convert.ToChar rejects a negative Int16.
                    rslt = Convert.ToChar((UInt16)data.ReadInt16(0));
                    ok = true;
                    break;
                case ELTYPE.APLWCHAR32:
                    // A 32-bit character is rejected rather than narrowed to a 16-bit char.
                    throw new OverflowException();
            }
            Assert.IsTrue(() => ok);
            return rslt;
        }

        internal static POCKET getarray(Workspace workspace, ELTYPE totype, int[] shape, IntPtr data, ELTYPE fmtype)
        {
            return new POCKET(workspace, workspace.getarray(totype, shape, data, fmtype));
        }

        /// <summary>
        /// Makes a 16-bit character scalar and writes the char's code unit into its data.
        /// </summary>
        internal static POCKET getarray(Workspace workspace, char val)
        {
            POCKET rslt = getarray(workspace, ELTYPE.APLWCHAR16);
            var n = Convert.ToInt32(val);
            UInt16 v = (UInt16)n;
            Marshal.WriteInt16(rslt.data, (Int16)v);
            return rslt;
        }
        internal static unsafe POCKET getarray<T>(Workspace workspace, T val, ELTYPE totype, ELTYPE fmtype) where T : struct
        {
            POCKET rslt;
            // The boxed value stays pinned while the workspace copies from its address, and is
            // freed straight after.
            GCHandle pin = GCHandle.Alloc(val, GCHandleType.Pinned);
            void* ptr = (void*)pin.AddrOfPinnedObject();
            // An empty shape makes a scalar.
            rslt = getarray(workspace, totype, new int[0], (IntPtr)ptr, fmtype);
            pin.Free();

            return rslt;
        }
        internal static POCKET getarray(Workspace workspace, decimal val)
        {
            POCKET rslt = getarray(workspace, ELTYPE.APLDECF_BID, new int[0]);
            workspace.setDecimal(rslt.ptr_, 0, val);
            return rslt;
        }
        internal static POCKET getarray(Workspace workspace, ELTYPE eltype, int[] shape)
        {
            return getarray(workspace, eltype, shape, IntPtr.Zero, ELTYPE.NONE);
        }

        internal static POCKET getarray(Workspace workspace, ELTYPE eltype)
        {
            return getarray(workspace, eltype, new int[0]);
        }

        internal unsafe void putarray(Array array)
        {
            //
            // The array is an intrinsic array type, copy it out.
            //
            bool success = true;
            ELTYPE a_type = array.GetELTYPE();
            int[] shape = array.GetShape();
            Assert.IsTrue(() => eltype != ELTYPE.NONE);

            // A byte array bound for a boolean pocket is described to copy_out as APLSINT.
            if (a_type == ELTYPE.NET_BYTE && eltype == ELTYPE.APLBOOL)
                a_type = ELTYPE.APLSINT;

            GCHandle pin = GCHandle.Alloc(array, GCHandleType.Pinned);
            void* ptr = (void*)pin.AddrOfPinnedObject();
            // A false result from copy_out becomes NotSupportedException.
            success = workspace_.copy_out(ptr_, (IntPtr)ptr, a_type);
            pin.Free();
            if (!success)
                throw new NotSupportedException();
        }

        internal static POCKET mkstring(Workspace workspace, string s)
        {
            return new POCKET(workspace, workspace.StringToPock(s));
        }

        /// <summary>
        /// count sizes the array up front, so strings should yield exactly count items.
        /// </summary>
        internal static POCKET mkstringarray(Workspace workspace, IEnumerable<string> strings, int count)
        {
            LOCALP p = new(workspace);
            p.mkarray(ELTYPE.APLPNTR, count);
            int index = 0;
            foreach (string s in strings)
            {
                p.stringtopock(s, index++);
            }

            // An empty result gets the NC_CZILDE constant in slot 0.
            if (index == 0)
                p.constanttopock(POCKET_CONSTANTS.NC_CZILDE, 0);
            return p.returnDispose();
        }
        internal static POCKET mkstringarray(Workspace workspace, Array strings)
        {
            LOCALP p = new(workspace);
            p.mkarray(ELTYPE.APLPNTR, strings.GetShape(), LOCALP.null_index);
            int index = 0;
            foreach (string s in strings)
            {
                p.stringtopock(s, index++);
            }

            if (index == 0)
                p.constanttopock(POCKET_CONSTANTS.NC_CZILDE, 0);
            return p.returnDispose();
        }
        internal static POCKET Constant(Workspace workspace, POCKET_CONSTANTS which)
        {
            return new POCKET(workspace, workspace.Constant(which));
        }

        internal static POCKET mkobject(Workspace workspace, Object obj, Type as_type)
        {
            POCKET rslt;
            // null becomes the NC_NULL constant. Otherwise handles to the object and to as_type
            // are passed, and as_type is null when the one-argument overload is used.
            if (obj == null)
            {
                rslt = Constant(workspace, POCKET_CONSTANTS.NC_NULL);
            }
            else
            {
                IntPtr handle = GCHANDLE.Create(obj);
                IntPtr type = GCHANDLE.Create(as_type);

                rslt = New(workspace, workspace.getnamespace(handle, type));
            }
            return rslt;
        }


        internal static POCKET mkobject(Workspace workspace, Object obj)
        {
            return mkobject(workspace, obj, null);
        }
        internal static POCKET scalnum(Workspace workspace, int val)
        {
            return new POCKET(workspace, workspace.scalnum(val));
        }

        internal bool GetFunctionInfo(out string name, out int inst, out int cls)
        {
            return workspace_.GetFunctionInfo(ptr_, out name, out inst, out cls);
        }

        internal int MinMax(out int min, out int max)
        {
            return workspace_.MinMax(ptr_, out min, out max);
        }
    }
}
