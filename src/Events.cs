/*
 * Connects .NET events to workspace functions. SetEventHandlerWeak unwraps the object, its
 * per-object event dictionary and the two UTF-8 names from native handles. AddEventHandler then
 * builds a delegate for the event's handler type, removes any handler stored under that event name
 * and attaches the new one. This keeps the dictionary in step with what is subscribed.
 */
using System.Reflection;
using static Telsalin.CoreBridge.GCHANDLE;
using System.Collections.Generic;
using System;

namespace Telsalin.CoreBridge
{
    internal static class Events
    {
        /// <summary>
        /// Replaces the handler of an event with a delegate that calls the named workspace function.
        /// </summary>
        /// <returns>0 for failure 1 for success</returns>
        internal static int AddEventHandler(Workspace workspace, Type t, object o, int idx, Dictionary<string, System.Delegate> d, int inst, int cls, string event_name, string Fn, int weak)
        {

            int ER = 0;

            MemberCache event_cache = MemberCache.Find(t, event_name);
            if (event_cache != null)
            {
                Delegate tDelegate = null;
                EventInfo ei = event_cache.event_info;

                // A null Fn builds no delegate, so the call only detaches the earlier handler.
                if (Fn != null)
                {
                    tDelegate = DynamicDelegates.CreateNamedDelegate(workspace, inst, cls, ei.EventHandlerType, Fn, false);
                }

                // The first handler for an object creates its dictionary and stores a GCHANDLE to
                // it with the workspace under idx.
                if (d == null)
                {
                    d = new Dictionary<string, Delegate>();
                    workspace.SaveEventDictionary(idx, GCHANDLE.Create(d));
                }

                Delegate tExDelegate;
                // The earlier delegate must be removed from the event before its entry is dropped,
                // because the entry is the only reference to it kept here.
                if (d.TryGetValue(event_name, out tExDelegate))
                {
                    ei.RemoveEventHandler(o, tExDelegate);
                    d.Remove(event_name);
                }


                if (tDelegate != null)
                {
                    ei.AddEventHandler(o, tDelegate);
                    d.Add(event_name, tDelegate);
                }

                ER = 1;
            }

            return ER;
        }

        internal static int SetEventHandlerWeak(Workspace workspace, nint handle, int idx, nint events, nint space, nint classdef, nint utf8_event_name, nint utf8_fn)
        {
            object o = GCHANDLE.Object(handle);
            Type t = o.GetType();
            Dictionary<string, Delegate> d = (Dictionary<string, Delegate>)GCHANDLE.Object(events);

            string event_name = StringExtensions.PtrToStringUTF8(utf8_event_name);
            string Fn = StringExtensions.PtrToStringUTF8(utf8_fn);

            return AddEventHandler(workspace,t, o, idx, d, (int)space, (int)classdef, event_name, Fn, 1);

        }
    }



}
