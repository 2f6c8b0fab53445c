/*
 * Attribute that carries a byte array, stored unchanged in _ws.
 */
using System;

namespace Telsalin.CoreBridge.Export
{
  public class WorkspaceAttribute : Attribute
  {
    public byte[] _ws;
    public WorkspaceAttribute(byte[] ws)
    {
      _ws = ws;
    }
  }
}
