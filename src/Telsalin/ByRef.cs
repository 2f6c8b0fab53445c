/*
 * Lets workspace code pass by-reference arguments to .NET methods. A ByRef object holds a value.
 * ByRefConverter takes it out of the argument so it can be passed to the call. Save collects the
 * ByRef objects in an argument vector before the call, and Restore writes the updated arguments
 * back into them afterwards.
 */
using Telsalin.CoreBridge;
using System;

namespace Telsalin
{
    class ByRefException : System.Exception
    {
        public ByRefException(System.Exception e) : base("Unexpected Error", e)
        {
        }
    }

    /// <summary>
    /// The byref converter is used to convert between object and typed byref calls
    /// </summary>
    class ByRefConverter : WorkspaceConverter<ByRef>
    {
        internal override Type ConvertedType()
        {
            return typeof(ByRef);
        }

        /// <summary>
        /// Always reports that the argument can be converted. The weight is EXACT only when the
        /// argument holds a ByRef, and NONE otherwise, so an overload that wants a ByRef wins only
        /// when one is supplied.
        /// </summary>
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            weight = WEIGHT.NONE;

            if (t.IsByRef)
                t = t.GetElementType();

            var obj = args.GetInnerObject(index);

            if (obj is ByRef)
                weight = WEIGHT.EXACT;

            return true;
        }

        /// <summary>
        /// Returns the ByRef and its current value together, so the caller can pass the value and
        /// later write the result back to the same ByRef.
        /// </summary>
        internal override bool ConvertToTypeAndByRef(LOCALP args, int[] index, Type t, out object obj, out ByRef byref)
        {
            var o_byref = args.GetInnerObject(index);

            Assert.IsTrue(() => o_byref is ByRef);

            byref = (ByRef)o_byref;
            obj = byref.Value;
            return true;
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            args.objtonamespace(obj, index);
        }
    }

    public class ByRef
    {
        private object original_;
        internal object value_;
        internal Type type_;

        public static ByRef[] EmptyByRefArray = new ByRef[0];

        private ByRef(Object v, Type t, object o)
        {
            this.value_ = v;
            this.original_ = o;
            this.type_ = t;
            // With no type given, the type becomes object, and the setter then stores any value
            // without converting it.
            if (type_ == null)
                type_ = typeof(object);
        }

        public Object Value
        {
            get
            {
                return value_;
            }
            set
            {
                // A value type converts its new value, so with type int, setting 3.7 stores 4. A
                // value that cannot be converted, such as null or a non-numeric string, raises
                // ByRefException with the original error as its inner exception.
                if (this.type_.IsValueType)
                {
                    try
                    {
                        this.value_ = System.Convert.ChangeType(value, type_);
                    }
                    catch (Exception ex)
                    {
                        throw new ByRefException(ex);
                    }
                }
                else
                {
                    this.value_ = value;
                }
            }
        }

        public ByRef() : this(null, null, null)
        {
        }

        public ByRef(Type t) : this(null, t, null)
        {
        }
        public ByRef(Object v) : this(v, null, null)
        {
        }
        public ByRef(Object v, Type t) : this(v, t, null)
        {
        }

        internal static ByRef Convert(Object obj)
        {
            if (!(obj is ByRef))
                return null;

            return (ByRef)(obj);
        }

        public void SetValue(LOCALP lp, int[] index)
        {
            // The pocket is converted to the declared type and then goes through the Value setter,
            // so value-type conversion happens twice.
            this.Value = Converters.ConvertToType(lp, index, this.type_);
        }

        public void SetValue(LOCALP lp)
        {
            this.Value = Converters.ConvertToType(lp, this.type_);
        }

        public static ByRef[] Save(LOCALP args)
        {
            ByRef[] byrefs = null;
            bool found = false;
            // Only an argument vector with APLPNTR elements is scanned. Slots whose element is not
            // a ByRef stay null.
            if (args.p != null && args.p.eltype == ELTYPE.APLPNTR)
            {
                long count = args.p.bound;
                byrefs = new ByRef[count];
                for (long i = 0; i < count; i++)
                {
                    POCKET index_pocket = args.get_p_at(i);
                    if (index_pocket.isobject)
                    {
                        byrefs[i] = Convert(index_pocket.GetInnerObject());
                        found |= byrefs[i] != null;
                    }
                }
            }

            // Returns null when no ByRef is present, which makes the later Restore do nothing.
            return found ? byrefs : null;
        }

        public static void Restore(ByRef[] byrefs, Object[] Args)
        {
            if (byrefs != null)
            {
                // Each ByRef is matched to the same position in Args, so Args needs at least as
                // many entries as byrefs.
                for (long i = 0; i < byrefs.Length; i++)
                {
                    if (byrefs[i] != null)
                        byrefs[i].Value = Args[i];
                }
            }
        }
    }
}
