/*
 * Forwards build messages and exceptions to the workspace, passing a tab level that Indent raises
 * and Exdent lowers to nest output per type.
 */
using System;
using Telsalin.CoreBridge.Exceptions;

namespace Telsalin.CoreBridge.Export
{
internal class Reporter
{
  Workspace workspace_;
  int tab_level;

  internal Reporter(Workspace workspace)
  {
    workspace_ = workspace;
    tab_level  = 0;
  }

  internal void Indent()
  {
    tab_level = tab_level+1;
  }

  internal void Exdent()
  {
    // Clamped at zero, so extra Exdent calls leave the level at 0.
    tab_level = Math.Max(0, tab_level - 1);
  }

  internal void Error(string msg)
  {
    workspace_.OutputErrorString(msg, tab_level);
  }

  internal void Info(string msg)
  {
    workspace_.OutputInfoString(msg, tab_level);
  }

  internal void Exception(Exception e)
  {
    Utils.DisplayException(workspace_, e);
  }
}
}
