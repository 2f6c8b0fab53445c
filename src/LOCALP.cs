/*
 * Gives managed code a handle on one workspace register: a slot addressed by lp that holds a
 * pocket pointer, optionally followed down an index path into nested pockets. Reads use get_pp to
 * find a pointer's address and wrap what it holds; writes build a pocket and store it with set_pp.
 * Registers allocated by this class are freed once, by Dispose, while registers wrapped from an
 * existing pointer are not freed here. The topock methods each convert one managed value and
 * install it at the given index.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Telsalin.CoreBridge.Exceptions;

namespace Telsalin.CoreBridge
{
    public class LOCALP : IDisposable
    {
        internal IntPtr lp;
        internal Workspace workspace;
        private bool do_dispose;
        /// <summary>
        /// The shared empty index addresses the register itself rather than a nested item.
        /// </summary>
        public static int[] null_index;

        static LOCALP()
        {
            null_index = new int[0];
        }

        internal LOCALP(Workspace workspace_, IntPtr lp_)
        {
            this.workspace = workspace_;
            this.lp = lp_;
            this.do_dispose = false;
        }
        internal LOCALP(Workspace workspace_)
            : this(workspace_, IntPtr.Zero)
        {
            // A register allocated here is owned, so Dispose returns it to the workspace.
            this.lp = workspace_.regp_alloc();
            this.do_dispose = true;
        }
        public LOCALP(LOCALP lp, int[] index) : this(lp.workspace)
        {
            // Stores the pocket found at index in the other register into this new register, with
            // the inc flag set.
            this.install(lp.get_p_at(index), true);
        }

        public LOCALP(POCKET p) : this(p.workspace_)
        {
            this.install(p, LOCALP.null_index, true);
        }

        public void Dispose()
        {
            // The flag is cleared after freeing, so a second Dispose does nothing.
            if (this.do_dispose)
            {
                this.workspace.remp_free(lp);
                this.do_dispose = false;
            }
        }
        ~LOCALP() { }

        public POCKET returnDispose()
        {
            // The pocket is read before the register is freed; reading it afterwards would go
            // through a released slot.
            var p = this.p;
            this.Dispose();
            return p;
        }

        internal POCKET get_p_at(int[] index)
        {
            // get_pp returns the address of the pocket pointer, which is dereferenced here; an
            // index of length zero reaches the register's own pocket.
            var psp = this.workspace.get_pp(this.lp, index, index.Length);
            Assert.IsTrue(() => { return psp.NonZero(); });
            return POCKET.New(this.workspace, psp.ReadIntPtr(0));
        }
        internal POCKET get_p_at() { return this.get_p_at(LOCALP.null_index); }
        internal POCKET get_p_at(Int64 i) { return this.get_p_at(new int[] { (Int32)i }); }
        public Object GetObject(int[] index) { return this.get_p_at(index).GetObject(); }
        public double GetNumber(int[] index) { return this.get_p_at(index).GetDouble(); }
        public char GetChar(int[] index) { return this.get_p_at(index).GetChar(); }
        public Object GetInnerObject(int[] index) { return this.get_p_at(index).GetInnerObject(); }
        public POCKET p
        {
            get { return this.get_p_at(); }
        }
        internal POCKET install(POCKET p, int[] index, bool inc)
        {
            this.workspace.set_pp(this.lp, index, index.Length, p.ptr_, inc);
            return p;
        }
        internal POCKET install(POCKET p, int[] index)
        {
            // Installs without the inc flag, unlike the constructors, which pass true.
            return this.install(p, index, false);
        }
        internal POCKET install(POCKET p, bool inc)
        {
            return this.install(p, LOCALP.null_index, inc);
        }
        public void release(int[] index)
        {
            // Storing a zero pointer clears the slot.
            this.workspace.set_pp(this.lp, index, index.Length, IntPtr.Zero, false);
        }
        public void release() { this.release(LOCALP.null_index); }
        internal void Cutp()
        {
            this.workspace.cutp(this.lp);
        }
        public POCKET mkarray(ELTYPE eltype, int[] shape, int[] index)
        {
            var p = POCKET.getarray(this.workspace, eltype, shape);
            return this.install(p, index);
        }
        public POCKET mkarray(ELTYPE eltype, int bound, params int[] index)
        {
            return this.mkarray(eltype, new int[] { bound }, index);
        }
        public POCKET mkarray(ELTYPE eltype, int bound)
        {
            return this.mkarray(eltype, new int[] { bound }, LOCALP.null_index);
        }
        unsafe internal void getarray(Array array, int[] index)
        {
            var m = array.GetType().GetElementType();
            ELTYPE Dtype = array.GetELTYPE();
            ELTYPE totype = Dtype;
            var shape = array.GetShape();
            var tc = Type.GetTypeCode(m);
            // Element type overrides: bool becomes APLBOOL, byte becomes APLINTG and long becomes
            // APLDECF_BID; any other element type keeps the type from GetELTYPE as both source and
            // target.
            switch (tc)
            {
                case TypeCode.Boolean: totype = ELTYPE.APLBOOL; break;
                case TypeCode.Byte: totype = ELTYPE.APLINTG; break;
                case TypeCode.Int64: totype = ELTYPE.APLDECF_BID; break;
                default: break;
            }
            Assert.IsTrue(() => { return totype != ELTYPE.NONE; });
            // The array is pinned so its data address stays fixed while getarray reads it; the
            // handle is freed in finally even if getarray throws, and the pocket is installed only
            // after unpinning.
            var h = GCHandle.Alloc(array, GCHandleType.Pinned);
            POCKET np;
            try
            {
                var p = h.AddrOfPinnedObject().ToPointer();
                np = POCKET.getarray(this.workspace, totype, shape, new IntPtr(p), Dtype);
            }
            finally
            {
                h.Free();
            }
            this.install(np, index);
        }
        /// <summary>
        /// A NaN is refused before the pocket is made, so the slot keeps its previous value.
        /// </summary>
        public void doubletopock(double val, int[] index)
        {
            if (Double.IsNaN(val)) throw new TelsalinErrorException(Error.EDOMAIN);
            // An empty shape makes a scalar, and its single double is then copied into the
            // pocket's data.
            var p = this.mkarray(ELTYPE.APLDOUB, new int[] { }, index);
            Marshal.Copy(new double[] { val }, 0, p.data, 1);
        }
        public void decimaltopock(Decimal val, int[] index)
        {
            this.install(POCKET.getarray(this.workspace, val), index);
        }
        public void chartopock(Char val, int[] index)
        {
            this.install(POCKET.getarray(this.workspace, val), index);
        }
        public void int32topock(Int32 val, int[] index)
        {
            this.install(POCKET.scalnum(this.workspace, val), index);
        }
        public void int32topock(Int32 val)
        {
            this.int32topock(val, LOCALP.null_index);
        }
        public void int64topock(Int64 val, int[] index)
        {
            // Values within Int32 range become plain scalars; 3000000000 exceeds 2147483647, so it
            // is stored as APLDECF_BID converted from APLQUAD.
            if (val >= Int32.MinValue && val <= Int32.MaxValue) this.int32topock((Int32)val, index);
            else this.valuetopock<Int64>(val, index, ELTYPE.APLDECF_BID, ELTYPE.APLQUAD);
        }
        public void objtonamespace(object obj, int[] index)
        {
            this.install(POCKET.mkobject(this.workspace, obj), index);
        }
        public void objtonamespace(object obj)
        {
            this.objtonamespace(obj, LOCALP.null_index);
        }
        public void objtonamespace(object obj, Type as_type)
        {
            this.install(POCKET.mkobject(this.workspace, obj, as_type), LOCALP.null_index);
        }
        public void stringstopock(Array s, int[] index)
        {
            this.install(POCKET.mkstringarray(this.workspace, s), index);
        }
        public void stringstopock(string[] s, int[] index)
        {
            this.stringstopock(s as Array, index);
        }
        public void stringstopock(IEnumerable<string> s, Int32 count)
        {
            this.install(POCKET.mkstringarray(this.workspace, s, count), LOCALP.null_index);
        }
        public void stringstopock(string[] s)
        {
            this.stringstopock(s, LOCALP.null_index);
        }
        public void stringtopock(string s, int[] index)
        {
            this.install(POCKET.mkstring(this.workspace, s), index);
        }
        public void stringtopock(string s)
        {
            this.stringtopock(s, LOCALP.null_index);
        }
        public void stringtopock(string s, Int32 index)
        {
            this.stringtopock(s, new int[] { index });
        }
        public void constanttopock(POCKET_CONSTANTS which, int[] index)
        {
            this.install(POCKET.Constant(this.workspace, which), index);
        }
        public void constanttopock(POCKET_CONSTANTS which, Int32 index)
        {
            this.constanttopock(which, new int[] { index });
        }
        internal void valuetopock<T>(T val, int[] index, ELTYPE totype, ELTYPE fmtype) where T : struct
        {
            this.install(POCKET.getarray<T>(this.workspace, val, totype, fmtype), index);
        }
        public void objtopock(object obj, Type t, params int[] index)
        {
            Converters.ConvertToPocket(this, index, t, obj);
        }
        public void objtopock(object obj, Type t)
        {
            this.objtopock(obj, t, LOCALP.null_index);
        }
        public void objtopock(object obj)
        {
            this.objtopock(obj, null, LOCALP.null_index);
        }
        public bool coalesce(int[] index)
        {
            // Coalesces the pocket at the pointer address that index resolves to.
            return this.workspace.coalesce(this.workspace.get_pp(this.lp, index, index.Length));
        }
        public static int[] extend_index(int[] index)
        {
            // Prepends a leading 0: [2,5] becomes [0,2,5], and an empty index becomes [0].
            var r = index.Length;
            var index_ = new int[1 + r];
            Array.Copy(index, 0, index_, 1, r);
            index_[0] = 0;
            return index_;
        }
    }
}
