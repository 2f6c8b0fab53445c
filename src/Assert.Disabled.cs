/*
 * IsTrue never evaluates its delegate and does nothing, and Enabled always reports false.
 */
using System;

namespace Telsalin.CoreBridge;
internal static class Assert
{
  public delegate bool expression_delegate();
  public static void IsTrue(expression_delegate del) { }

  public static bool Enabled() => false;

  public class AssertException : Exception
  {
    public AssertException(string msg) : base(msg)
    {
    }
  }
}
