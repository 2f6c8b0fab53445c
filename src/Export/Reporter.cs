/*
 * Sends info and error text to the workspace at the current indentation level. Indent and Exdent
 * bracket nested emit work, and Exdent never drops below zero.
 */
using System;
using Telsalin.CoreBridge.Exceptions;

namespace Telsalin.CoreBridge.Export
{
  class Reporter
  {
    private Workspace workspace_;
    private int tab_level;

    internal Reporter(Workspace workspace)
    {
      this.workspace_ = workspace;
      this.tab_level = 0;
    }

    internal void Indent()
    {
      this.tab_level += 1;
    }

    internal void Exdent()
    {
      this.tab_level = Math.Max(0, this.tab_level - 1);
    }

    internal void Error(string msg)
    {
      this.workspace_.OutputErrorString(msg, this.tab_level);
    }
    internal void Info(string msg)
    {
      this.workspace_.OutputInfoString(msg, this.tab_level);
    }

    internal void Exception(Exception e)
    {
      Utils.DisplayException(this.workspace_, e);
    }
  }
}
