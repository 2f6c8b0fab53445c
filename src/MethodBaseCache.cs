using System;
using System.Reflection;
using System.Linq;

namespace Telsalin.CoreBridge
{
    internal class MethodBaseCache
    {
        internal Type[] pTypes;
        internal MethodBase fn;
        internal bool extension;
        internal Type ResultType;
        public delegate Type get_ResultType_delegate(MemberInfo m);
        /// <summary>
        /// Parameter types are captured once so overload matching avoids repeated reflection.
        /// </summary>
        internal MethodBaseCache(MethodBase fn_, bool extension_)
        {
            this.fn = fn_;
            this.extension = extension_;
            this.pTypes = fn.GetParameters().Select(x => x.ParameterType).ToArray();
        }
    }
}
