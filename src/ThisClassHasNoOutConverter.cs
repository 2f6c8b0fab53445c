/*
 * Declares marker classes and the converters keyed to them. Only the In converter overrides
 * ConvertToPocket; the Out converters inherit WorkspaceConverter's behaviour unchanged.
 */
using System;
using System.Collections.Immutable;
namespace Telsalin.CoreBridge
{
    internal class ThisClassHasNoInConverterConverter: WorkspaceConverter<ThisClassHasNoInConverter>
    {
        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            // The object is written through objtonamespace at index rather than converted to a
            // value.
            args.objtonamespace(obj, index);
        }
    }

    internal class ThisClassHasNoOutConverterConverter : WorkspaceConverter<ThisClassHasNoOutConverter>
    {
    }

    // DO NOT RENAME
    #nullable disable
    public class ThisClassHasNoOutConverter
    {
        public class NoOut_Converter : WorkspaceConverter<ThisClassHasNoOutConverter>
        {
        }
    }


    public class ThisClassHasNoInConverter
    {
        public class NoIn_Converter : WorkspaceConverter<ThisClassHasNoInConverter>
        {
        }
    }
    #nullable restore
}
