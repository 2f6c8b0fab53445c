/*
 * Carries out the interpreter's equality and inequality comparisons on .NET objects. RunOperator
 * maps EQUAL and NOTEQUAL to op_Equality and op_Inequality and returns EDOMAIN for any other
 * token. RunBoolOperator calls _RunOperator, writes the bool into the result pocket as 1 or 0, and
 * turns exceptions into an Error. _RunOperator looks for a static operator method first, then
 * falls back to Object.Equals. If it still has no result, it throws NotSupportedException.
 */
using System;
using System.Reflection;
using Telsalin.CoreBridge.Exceptions;

namespace Telsalin.CoreBridge
{
#pragma warning disable S1104 // Fields should not have public accessibility
    internal class Operators
    {
        /// <summary>
        /// These values are the codes the caller passes. Only EQUAL and NOTEQUAL reach an operator
        /// here.
        /// </summary>
        internal enum Token
        {
            LESS = 19,
            LESSEQ = 20,
            GREATER = 23,
            GREATEQ = 22,
            EQUAL = 21,
            NOTEQUAL = 24,
            PLUS = 2,
            TIMES = 4,
            MINUS = 3,
            DIVIDE = 5,
            STILE = 10,
            DOWNSTILE = 7,
            UPSTILE = 6,
        }

        public static object _RunOperator(Workspace workspace, IntPtr args, IntPtr hl, IntPtr hr, string op, Token fn)
        {
            object rslt = null;
            Error error = Error.ENONE;
            LOCALP p_args = new(workspace, args);
            // template is whichever operand handle is set, and it is used only on the one-operand
            // path.
            object template = hl.NonZero() ? hl.toObject() : hr.toObject();

            if (hl.NonZero() && hr.NonZero())
            {
                //
                // If both are non-zero, then this must be an operator || ...
                //
                MethodInfo methodInfo;
                var p = new object[] { hl.toObject(), hr.toObject() };
                var types = new Type[] { p[0].GetType(), p[1].GetType() };
                // The lookup needs an exact match on both parameter types. It tries the left type,
                // then the right type, so comparing an A with a B searches A for op(A,B) and then
                // B.
                if (null == (methodInfo = types[0].GetMethod(op, types)))
                    methodInfo = types[1].GetMethod(op, types);
                if (methodInfo != null)
                    rslt = methodInfo.Invoke(null, p);
                else if (fn == Token.EQUAL)
                    rslt = p[0].Equals(p[1]);
                else if (fn == Token.NOTEQUAL)
                    rslt = !p[0].Equals(p[1]);
            }
            else
            {
                // With one operand, the method is found by name on that object's type, and its
                // arguments come from the pocket in p_args.
                Type type = template.GetType();
                var membercache = MemberCache.Find(type, op, (nt, no, n) => nt.FindMembers(MemberTypes.Method,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, Type.FilterName, n));
                if (membercache != null)
                {
                    //
                    // It is possible to get several methods returned by FindMembers, but only one
                    // can pass BindSignature.  Find it...
                    //
                    var method = Arguments.FindMatch(membercache.fns, p_args, out error);
                    if (method != null)
                    {
                        // p_args contains argument pocket mappings.  Arguments.Convert
                        // performs the actual conversion to the reflection object array.
                        var Args = Arguments.Convert(method, null, null, p_args, out ByRef[] _);
                        // Passing null as the target to Invoke assumes the matched method is
                        // static.
                        rslt = method.fn.Invoke(null, Args);
                    }
                }
            }
            // Reached when no method was found, or when a found method returned null.
            if (rslt == null)
            {
                //
                // Use the default equality, in case an operator is less than perfectly
                // reflected into a.NET object.  Note that comparing strings is tricky
                // because aren't the same exact object
                //
                object left = hl.NonZero() ? hl.toObject() : null;
                object right = hr.NonZero() ? hr.toObject() : null;
                if (fn == Token.EQUAL)
                {
                    rslt = left.Equals(right);
                }
                else if (fn == Token.NOTEQUAL)
                {
                    rslt = !left.Equals(right);
                }
            }

            if (rslt == null)
                throw new NotSupportedException();
            return rslt;
        }

        public static Error RunBoolOperator(Workspace workspace, IntPtr args, IntPtr hl, IntPtr hr, IntPtr rslt, string fnname, Token fn)
        {
            Error error = Error.ENONE;
            try
            {
                LOCALP pocket = new(workspace, rslt);
                // The cast assumes the operator returned a bool. Any other result throws
                // InvalidCastException, which is reported as an Error.
                bool result = (bool)_RunOperator(workspace, args, hl, hr, fnname, fn);
                pocket.int32topock(result ? 1 : 0);
            }
            catch (Exception e)
            {
                error = Utils.ReturnException(workspace, e);
            }
            return error;
        }
        public static int RunOperator(Workspace workspace, IntPtr args, IntPtr hl, IntPtr hr, IntPtr rslt, Token fn)
        {
            // EDOMAIN is the result for every token the switch does not handle.
            Error error = Error.EDOMAIN;
            switch (fn)
            {
                case Token.EQUAL:
                    error = RunBoolOperator(workspace, args, hl, hr, rslt, "op_Equality", fn);
                    break;
                case Token.NOTEQUAL:
                    error = RunBoolOperator(workspace, args, hl, hr, rslt, "op_Inequality", fn);
                    break;
            }
            return (int)error;
        }
    }
#pragma warning restore S1104
}
