/*
 * Wraps workspace values passed by reference so that a .NET call can write results back into them.
 * ByRefConverter recognises a ByRef argument, hands the call its current Value and returns the
 * ByRef itself alongside. Save collects ByRefs from the argument vector before a call, and Restore
 * copies the call's argument array back into them afterwards, matching by argument position.
 * Assigning Value coerces the value to the declared type when that type is a value type.
 */
using System;
using Telsalin.CoreBridge;
namespace Telsalin
{
    class ByRefException : Exception
    {
        public ByRefException(Exception e) : base("Unexpected Error", e) { }
    }
    class ByRefConverter : WorkspaceConverter<ByRef>
    {
        internal override Type ConvertedType() { return typeof(ByRef); }
        /// <summary>
        /// Returns true for any argument; the weight is EXACT only when the stored object is a
        /// ByRef, and NONE otherwise, which the overload scorer counts as no match.
        /// </summary>
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            weight = WEIGHT.NONE;
            if (t.IsByRef) t = t.GetElementType();
            Object arg = args.GetInnerObject(index);
            if (arg is ByRef) weight = WEIGHT.EXACT;
            return true;
        }
        internal override bool ConvertToTypeAndByRef(LOCALP args, int[] index, Type t, out Object obj, out ByRef byref)
        {
            Object o_byref = args.GetInnerObject(index);
            // Precondition: only ByRef arguments reach this method, because CanConvertToType
            // scored them EXACT. The ByRef is returned as well so that its Value can be updated
            // after the call.
            Assert.IsTrue(() => o_byref is ByRef);
            byref = (ByRef)o_byref;
            obj = byref.Value;
            return true;
        }
        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, Object obj)
        {
            args.objtonamespace(obj, index);
        }
    }
    public class ByRef
    {
        object original_ = null;
        internal Object value_ = null; // unconverted object
        /// <summary>
        /// Target type for coercion in the Value setter; the constructor replaces null with Object,
        /// so it is never null.
        /// </summary>
        internal Type type_;
        public static ByRef[] EmptyByRefArray = new ByRef[0];
        private ByRef(object v, Type t, object o)
        {
            this.value_ = v;
            this.original_ = o;
            this.type_ = t;
            if (this.type_ == null) this.type_ = typeof(System.Object);
        }
        public Object Value {
            get { return value_; }
            set
            {
                // For value types, Convert.ChangeType coerces the value, e.g. type_ Int32 with 3.0
                // stores the int 3. A failure, such as null or an unparsable string, is wrapped in
                // ByRefException. Reference types are stored as given, without a type check.
                if (type_.IsValueType)
                {
                    try
                    {
                        value_ = System.Convert.ChangeType(value, type_);
                    }
                    catch (Exception e) { throw new ByRefException(e); }
                }
                else
                {
                    value_ = value;
                }
            }
        }
        public ByRef() : this(null, null, null) {}
        public ByRef(Type t) : this(null, t, null) {}
        public ByRef(Object v) : this(v, null, null) {}
        public ByRef(Object v, Type t) : this(v, t, null) { }
        /// <summary>
        /// Returns null rather than throwing for a non-ByRef, which lets Save mark the slots that
        /// are not by-reference.
        /// </summary>
        internal static ByRef Convert(Object obj)
        {
            if (!(obj is ByRef)) return null;
            return (ByRef)obj;
        }
        /// <summary>
        /// Converts the workspace data to type_ and then assigns through Value, so the value-type
        /// coercion still applies.
        /// </summary>
        public void SetValue(LOCALP lp, int[] index)
        {
            Value = Converters.ConvertToType(lp, index, this.type_);
        }
        public void SetValue(LOCALP lp)
        {
            Value = Converters.ConvertToType(lp, type_);
        }
        /// <summary>
        /// Scans only a nested (pointer) argument vector, building an array indexed by argument
        /// position whose entries stay null for non-object or non-ByRef items. For example, the
        /// arguments (1, r, 'x') with r a ByRef give [null, r, null]. It returns null when no ByRef
        /// is found.
        /// </summary>
        public static ByRef[] Save(LOCALP args)
        {
            ByRef[] byrefs = null;
            bool require = false;
            if (args.p != null && (args.p.eltype == ELTYPE.APLPNTR))
            {
                Int64 bound = args.p.bound;
                byrefs = new ByRef[bound];
                for(Int64 i=0; i < bound; i++)
                {
                    POCKET p = args.get_p_at(i);
                    if (p.isobject)
                    {
                        byrefs[i] = ByRef.Convert(p.GetInnerObject());
                        require |= (byrefs[i] != null);
                    }
                }
            }
            return require ? byrefs : null;
        }
        /// <summary>
        /// Args must be in the same positions as the byrefs array. Each non-null slot receives
        /// Args[i] through Value, so coercion and ByRefException can occur here. A null byrefs
        /// array does nothing.
        /// </summary>
        public static void Restore(ByRef[] byrefs, object[] Args)
        {
            if (byrefs != null)
            {
                for (Int64 i = 0; i < byrefs.Length; i++)
                {
                    if (byrefs[i] != null) byrefs[i].Value = Args[i];
                }
            }
        }
    }
    public class TelsalinInterpreter : Interpreter
    {
        public TelsalinInterpreter(string path) : base(path, null) { }
        public TelsalinInterpreter() : base(null, null) { }
    }
}
