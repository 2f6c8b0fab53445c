/*
 * Reads and writes a .NET field by reflection for the interpreter. The IntPtr overloads turn their
 * handles into the target object and its cached field description, wrap the argument pointer as a
 * LOCALP, and pass them to the object overloads. Setting checks first that the pocket can be
 * converted to the field's type. Getting copies the field value into the pocket. Exceptions are
 * never rethrown; they come back as an Error from Utils.ReturnException.
 */
using Telsalin.CoreBridge.Exceptions;
using System;

namespace Telsalin.CoreBridge
{
#pragma warning disable S1104 // Fields should not have public accessibility
    internal static class Fields
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matches APL")]
        internal static Error SetField(Workspace workspace, Object o, MemberCache cache, LOCALP value)
        {
            Error error = Error.ENONE;
            try
            {
                // WEIGHT.NONE means no conversion exists, so EDOMAIN is returned and the field is
                // left unchanged.
                if (WEIGHT.NONE == Converters.CanConvertToType(value, cache.field.FieldType))
                    error = Error.EDOMAIN;
                else
                {
                    Object val = Converters.ConvertToType(value, cache.field.FieldType);
                    cache.field.SetValue(o, val);
                }
            }
            catch (Exception e)
            {
                error = Utils.ReturnException(workspace, e);
            }
            return error;
        }
    
        public static Error GetField(Workspace workspace, Object o, MemberCache cache, LOCALP value)
        {
            Error error = Error.ENONE;
            try
            {
                Object val = cache.field.GetValue(o);
                value.objtopock(val);
            }
            catch (Exception e)
            {
                error = Utils.ReturnException(workspace, e);
            }
            return error;

        }

        public static Error GetField(Workspace workspace, IntPtr handle, IntPtr method, IntPtr p_args)
        {
            // The method handle must hold a MemberCache whose field member is set, because both
            // overloads read cache.field.
            return GetField(workspace, GCHANDLE.Object(handle), GCHANDLE.Object<MemberCache>(method), new LOCALP(workspace, p_args));
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matches APL")]
        internal static Error SetField(Workspace workspace, IntPtr handle, IntPtr method, IntPtr p_args)
        {
            return SetField(workspace, GCHANDLE.Object(handle), GCHANDLE.Object<MemberCache>(method), new LOCALP(workspace, p_args));
        }
    } 

}
#pragma warning restore S1104
