using Telsalin;
using Telsalin.CoreBridge;
using System;
using System.Diagnostics;
using System.Diagnostics.Contracts;

namespace Telsalin.CoreBridge
{
  /// <summary>
  /// Cuts the managed stack trace into sections, one per nested bridge call, and reports the frames
  /// of one section back to the interpreter as class and method names.
  /// </summary>
  class Stack
  {
    /// <summary>
    /// Frame text is split on the platform newline, so a trace built with other line endings would
    /// yield a single frame.
    /// </summary>
    static string[] newline = new string[] { Environment.NewLine };
    /** GetNthStackSection - get the array of classnames for the nth enclosing CoreBridge call
    * first deduce the part of the stack that we're in - basically cut it off at the first
    * Telsalin.CoreBridge.ToTelsalin.Call and the first invocation stuff above it
    * this deals with the variety of ways one can make an invocation (
    *  System.RuntimeMethodInfo.Invoke/ System.RuntimeMethodInfo.InvokeNonEmitWithConstraints
    *  ,System.RuntimeFieldInfo.InternalGetValue, System.RuntimeFieldInfo.GetValue
    *  ,System.RuntimeMethodHandle.InvokeMethod; on .NET 10 System.Reflection.MethodBaseInvoker.* or InvokeStub_*
    */
    public static int GetNthStackSection(Workspace workspace,LOCALP lp,int nth)
    {
      string[] classnames = null;
      try
      {
        string[] frames = System.Environment.StackTrace.Split(newline, StringSplitOptions.None);
        int first = 0, last = -1; 
        const string ToTelsalinCallFrame = "   at Telsalin.CoreBridge.ToTelsalin.Call(";
        const string RuntimeMethodInvokeFrame = "   at System.Reflection.MethodBaseInvoker.";
        const string RuntimeFieldInvokeFrame = "   at InvokeStub_";
        int i , count = nth + 1;
        for (i = 0; i < frames.Length; i++)
        {
          // it might be deeper than 2 , like  Event handling etc.
          if (frames[i].StartsWith(ToTelsalinCallFrame))
          {
            // Skips the call frame and the one right after it; the section starts two frames below
            // the bridge call.
            first = i + 2;
            count--;
          }
          else if (frames[i].StartsWith(RuntimeMethodInvokeFrame) || frames[i].StartsWith(RuntimeFieldInvokeFrame))
          {
            // Each invoke frame moves the end of the section, so without a break the last invoke
            // frame in the trace wins.
            last = i;
            // count starts at nth+1 and drops once per bridge call frame, so nth=0 stops at the
            // first invoke frame after the first bridge call.
            if (count == 0)
              break;
          }
        }
        if (last != -1)
        {
          // If no bridge call frame was seen, first stays 0 and the section runs from the top of
          // the trace.
          classnames = new string[last - first];
          for (i = first; i < last; i++)
          {
              string s = frames[i];
              // Keeps the text before the argument list and drops the six-character "   at "
              // prefix; a frame without '(' throws and is swallowed below.
              s = s.Substring(0, s.IndexOf('(')).Remove(0,6);
              classnames[i - first] = s;
          }
        }
      }
      catch (Exception) { }
      // Any failure leaves classnames null, and then nothing is written to the pocket; the method
      // still returns 0.
      if (classnames != null)
        lp.stringstopock(classnames);
      return 0;
    }
  }
}
