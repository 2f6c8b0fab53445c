/*
 * Converts managed exceptions into interpreter error codes and exception handles, prints exception
 * chains to the workspace's error output, and copies exception messages into native buffers.
 * ReturnException and SetException pin an exception with GCHANDLE.Create and pass the handle to
 * workspace.setexception; GetExceptionMessage later turns such a handle back into the exception.
 * ReturnException first unwraps one TargetInvocationException layer, and registers a handle only
 * when the mapped code is EEXCEPTION. The exception types carry a syserror code, mark the state
 * after a syserror, carry an Error value, or report an APL stack as their StackTrace.
 */
using System;
using System.Runtime.InteropServices;

namespace Telsalin.CoreBridge.Exceptions
{
	static class Utils
	{
		/// <summary>
		/// Prints the outermost exception at indent 0 and each inner exception one level deeper, as
		/// "Type: Message".
		/// </summary>
		internal static void DisplayException
			(Workspace workspace, System.Exception e, bool debug)
		{
			int indent = 0;

			while (e != null)
			{
				string
					desc = e.GetType().ToString();
				string
					detail=e.Message;
				
				if(detail != null) {
					desc += ": " + detail;
				}

				workspace.OutputErrorString(desc, indent);

				e = e.InnerException;

				++indent;
			}
		}

		public static System.Exception CreateException(Workspace workspace, LOCALP lp)
		{
			string message = (string)lp.p;

			return new System.Exception(message);
		}

		internal static void DisplayException
			(Workspace workspace, System.Exception e)
		{
			DisplayException(workspace, e, false);
		}

		/// <summary>
		/// Unwraps exactly one level, and only for reflection invocation wrappers; any other
		/// exception is returned unchanged.
		/// </summary>
		internal static System.Exception GetInnerException(this System.Exception e)
		{
			if (e is System.Reflection.TargetInvocationException)
			{
				e = e.InnerException;
			}

			return e;
		}

		/// <summary>
		/// Walks the whole inner chain, so the innermost TelsalinErrorException sets the code. With
		/// none, the result is EEXCEPTION.
		/// </summary>
		internal static Error MapExceptionToError(System.Exception e)
		{

			// search whole of inner exception tree

			Error res = Error.EEXCEPTION;

			while (e != null) {
				if(e is TelsalinErrorException) {
					TelsalinErrorException d_e = (TelsalinErrorException)e;
					// A later match overwrites an earlier one, so for Outer -> Error(A) ->
					// Error(B) the result is B.
					res = d_e.en;
				}
				e = e.InnerException;
			}
			return res;
		}

		internal static (Error retval, System.Exception? err) GetReturnableException(System.Exception e)
		{
			System.Exception inner = GetInnerException(e);
			Error retval = MapExceptionToError(inner);
			return (retval, inner);
		}

		/// <summary>
		/// A specific Error code is returned by itself; for EEXCEPTION the unwrapped exception is
		/// also parked in the workspace so its message can be fetched later.
		/// </summary>
		internal static Error ReturnException(Workspace workspace, System.Exception e)
		{
			var (retval, inner) = GetReturnableException(e);

			if (retval == Error.EEXCEPTION)
			{
				nint handle = GCHANDLE.Create(inner);

				workspace.setexception(handle);
			}

			return retval;
		}

		/// <summary>
		/// Unlike ReturnException, this neither unwraps nor maps: the given exception is always
		/// registered and the result is always EEXCEPTION.
		/// </summary>
		internal static Error SetException(Workspace workspace, System.Exception e)
		{
			nint handle = GCHANDLE.Create(e);

			workspace.setexception(handle);

			return Error.EEXCEPTION;
		}

		/// <summary>
		/// mlen is the buffer capacity in characters, terminator included. A 10-character message
		/// with mlen 5 copies 4 characters and writes the terminator at index 4; a 3-character
		/// message copies all 3. The return value excludes the terminator.
		/// </summary>
		internal static int GetExceptionMessage
			(Workspace workspace, nint handle, nint cp, int elsize, int mlen)
		{
			System.Exception e = (System.Exception)GCHANDLE.Object(handle);

			char[] message = e.Message.ToCharArray();

			int
				nchars = message.Length,
				ncopy = nchars < mlen ? nchars : mlen - 1;

			switch (elsize)
			{
				case 2:

					Marshal.Copy(message, 0, cp, ncopy);
					// The terminator goes right after the copied characters, at byte offset ncopy
					// * 2.
					Marshal.WriteInt16(cp + ncopy * elsize, (Int16)0);

					break;

				case 4:

					for (int i = 0; i < ncopy; i++)
					{
						// Each UTF-16 code unit is widened to its own 32-bit value.
						Marshal.WriteInt32(cp, message[i]);
						cp += elsize;
					}

					Marshal.WriteInt32(cp, 0);

					break;

				// Any other element size writes nothing, but the count is still returned.
				default:

					break;
			}

			return ncopy;
		}
	} // Utils

	[Serializable]
	public class TelsalinSyserrorException : System.Exception
	{
		public int code;

        public TelsalinSyserrorException(int code_)
			: base(string.Format("A syserror {0} occurred", code_))
		{
			code = code_;
		}
	}

	[Serializable]
	public class TelsalinHadSyserrorException : System.Exception
	{
		public TelsalinHadSyserrorException(System.Exception inner)
			: base("Interpreter not accessible after a syserror", inner)
		{
		}
	}

	[Serializable]
	public class TelsalinException : System.Exception
	{
		string _APLStack;

		string _Source;

		/// <summary>
		/// The error and source arguments are not stored. Source is always "Telsalin APL".
		/// </summary>
		public TelsalinException(int error, string msg, string stack, string source, System.Exception inner)
			: base(msg, inner)
		{
			_APLStack = stack;
			this.Source = "Telsalin APL";
		}

		public override string Source
		{
			get
			{
				return _Source;
			}
			set
			{
				_Source = value;
			}
		}

		/// <summary>
		/// Reports the APL stack passed to the constructor instead of the .NET stack trace.
		/// </summary>
		public override string StackTrace
		{
			get
			{
				return _APLStack;
			}
		}
	}

	public class TelsalinErrorException : System.Exception
	{
		public Error en;

		public TelsalinErrorException(Error err) : base("An APL error of type " + ((int)err) + " occurred") {
			en=err;
		}

	}
}
