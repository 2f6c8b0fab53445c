/*
 * Defines an assembly attribute whose constructor stores a workspace as raw bytes.
 */
using System;
using System.Reflection.Emit;

namespace Telsalin.CoreBridge.Export
{
  [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
  public class WorkspaceAttribute : Attribute
  {
    public byte[] _ws;

    public WorkspaceAttribute(byte[] ws)
    {
      _ws = ws;
    }
  }
}
