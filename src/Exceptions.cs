using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using Telsalin.CoreBridge;

namespace Telsalin.CoreBridge
{
    class Exceptions
    {
        // If there is a TargetInvocationException, return inner
        internal static Exception? GetInnerException(Exception? e)
        {
            // Only one level is unwrapped; a TargetInvocationException nested inside another stays
            // in the result.
            if (e is TargetInvocationException)
            {
                // Don't care about the outer exception
                e = e.InnerException;
            }
            return e;
        }

        internal static Error MapExceptionToError(Exception? e)
        {
            // Stays EEXCEPTION when the chain is null or holds no TelsalinErrorException.
            var error = Error.EEXCEPTION;
            while (e != null)
            {
                if (e is TelsalinErrorException d)
                {
                    // If we find an APL error, we let that take precedence
                    error = d.en;
                }
                // Walks the whole InnerException chain, so a TelsalinErrorException nested at any
                // depth wins; if several are nested, the innermost one's code is returned.
                e = e.InnerException;
            }
            return error;
        }

        /// <summary>
        /// Wrap an exception by keeping a handle to it in the workspace.
        /// Also return an appropriate error value to be returned
        /// </summary>
        internal static Error ReturnException(Workspace workspace, Exception e)
        {
            var exception = GetInnerException(e);
            var err = MapExceptionToError(exception);
            // A handle is kept only for exceptions that map to no interpreter error code, since
            // those are the ones the interpreter must fetch and report.
            if (err == Error.EEXCEPTION)
            {
                // We need to keep a reference to the exception to pass it back to Telsalin
                var hExc = GCHANDLE.Create(exception);
                workspace.getexception(hExc);
            }
            return err;
        }


        /// <summary>
        /// Exception thrown when APL returns an error (other than EOK)
        /// </summary>
        public class TelsalinErrorException : Exception
        {
            public Error en;
            public TelsalinErrorException(Error err) : base("An APL error of type " + (int)err + " occured")
            {
                en = err;
            }
        }

        /// <summary>
        /// Exception thrown by .NET code that correspond to Telsalin.NET Bridge exception.
        /// (Effectively that are the subset of managed exceptions thrown by .NET code called
        ///  from Telsalin and that we expect)
        /// </summary>
        [Serializable]
        public class TelsalinException : Exception
        {
            string _APLStack;
            string _Source;
            public TelsalinException(int error, string msg, string stack, string source, Exception inner) : base(msg, inner)
            {
                _APLStack = stack;
                // Source is fixed here and the source argument is not stored, so Source reads as
                // this constant until set again.
                Source = "Telsalin APL";
            }

            public override string Source { get => _Source; set => _Source = value; }
            /// <summary>
            /// StackTrace reports the interpreter stack passed in, not the .NET stack.
            /// </summary>
            public override string StackTrace => _APLStack;
        }
    }
}
