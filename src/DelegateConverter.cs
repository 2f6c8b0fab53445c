/*
 * Lets an existing .NET delegate or a workspace function stand in for a delegate-typed parameter.
 * A wrapped object matches EXACT when assignable to the target type; otherwise, available function
 * info gives FUN or DER. Conversion builds the delegate through DynamicDelegates, and writing back
 * goes through ObjectConverter.
 */
using System;

namespace Telsalin.CoreBridge
{
    internal class DelegateConverter : WorkspaceConverter<Delegate>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT match)
        {
            POCKET p = args.get_p_at(index);

            match = WEIGHT.NONE;


            if (p.isobject) {
                object o = p.GetObject();

                if (t.IsAssignableFrom(o.GetType())) {
                    match = WEIGHT.EXACT;
                }
            }
            else {
                string nc;
                int order, fixity;

                if (p.GetFunctionInfo(out nc, out order, out fixity)) {
                    match = p.isfunction ? WEIGHT.FUN : WEIGHT.DER;
                }
            }
            return true;
        }

        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            obj = null;
            POCKET p = args.get_p_at(index);
            obj = DynamicDelegates.CreateDelegate(p.workspace_, t, p);
            // A null delegate returns false, so Converters.ConvertToTypeAndByRef then retries with
            // the object converter.
            return obj != null;
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            // Delegates are written back as plain workspace objects, the same as any other .NET
            // object.
            new ObjectConverter().ConvertToPocket(args, index, t, obj);
        }
    }
}
