/*
 * Holds an assertion helper whose condition is passed as a Boolean delegate, with Enabled
 * reporting false.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Telsalin.CoreBridge
{
  static class Assert
  {
    public delegate Boolean expression_delegate();

    public static void IsTrue(expression_delegate del) {}

    public static bool Enabled() => false;

    public class AssertException : Exception { public AssertException(string msg) : base(msg) { } }

  }
}
