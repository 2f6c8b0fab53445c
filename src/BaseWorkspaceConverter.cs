/*
 * Defines the contract each per-type converter follows. A converter rates how well a workspace
 * value at an index path matches a .NET type, converts it to a scalar or array object, and writes
 * a .NET object back into the workspace. WorkspaceConverter<T> supplies the key type that the
 * Converters registry uses to look the converter up.
 */
using System;
using System.Diagnostics.CodeAnalysis;


namespace Telsalin.CoreBridge
{
    public abstract class BaseWorkspaceConverter
    {
        // This method should be overridden in the derived classes
        [ExcludeFromCodeCoverage]
        internal virtual Type ConvertedType()
        {
            return null;
        }

        /// <summary>
        /// The default returns true but leaves WEIGHT.NONE, so the value counts as not matching
        /// unless a derived class sets a weight.
        /// </summary>
        internal virtual bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            weight = WEIGHT.NONE;
            return true;
        }

        /// <summary>
        /// The base conversions throw NotSupportedException, so a registered converter has to
        /// override each one the dispatcher can reach for its key type.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal virtual bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// By default no ByRef is reported and the work goes to ConvertToType; only converters that
        /// hand back a by-reference wrapper need to override this.
        /// </summary>
        internal virtual bool ConvertToTypeAndByRef(LOCALP args, int[] index, Type t, out object obj,
            out ByRef byref)
        {
            byref = null;
            return ConvertToType(args, index, t, out obj);
        }

        [ExcludeFromCodeCoverage]
        internal virtual bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            throw new NotSupportedException();
        }

        internal virtual void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            throw new NotSupportedException();
        }
    }

    public abstract class WorkspaceConverter<T> : BaseWorkspaceConverter
    {
        internal override Type ConvertedType()
        {
            return typeof(T);
        }
    }
}
