/*
 * Gives the host item-by-item and whole-sequence access to a .NET collection held behind a
 * GCHANDLE. Create turns a handle to an IEnumerable into its IEnumerator, GetNext advances one
 * held enumerator and writes the current item into a native result slot, and GetAll drains an
 * enumerator into an object array and writes that instead.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using static Telsalin.CoreBridge.GCHANDLE;

namespace Telsalin.CoreBridge
{
    internal class Enumerators
    {

        public static IEnumerator Create(Workspace workspace, IntPtr handle)
        {
            object o = GCHANDLE.Object(handle);

            IEnumerator i = null;
            if (o is IEnumerable)
            {
                IEnumerable e = (IEnumerable)o;
                i = e.GetEnumerator();
            }
            return i;
        }

        public static int GetNext(Workspace workspace, IntPtr handle, nint vlp)
        {
            Error rc = Error.ENONE;

            IEnumerator i = (IEnumerator)GCHANDLE.Object(handle);

            // ENONE is returned whether or not an item was found; an exhausted enumerator shows
            // only as the slot at vlp being left unwritten.
            if (i.MoveNext())
            {
                // Yield the next element
                object o = i.Current;

                LOCALP args = new LOCALP(workspace, vlp);
                args.objtopock(o);
            }
            return (int) rc;
        }

        /// <summary>
        /// Reads from the enumerator's current position, so items already taken by GetNext are not
        /// included.
        /// </summary>
        public static System.Array GetAll(Workspace workspace, IEnumerator Enumerator, out Error err)
        {
            err = Error.ENONE;
            ArrayList arrayList = new ArrayList();
            while (Enumerator.MoveNext())
            {
                object o = Enumerator.Current;
                arrayList.Add(o);
            }

            return arrayList.ToArray();
        }

        public static int GetAll(Workspace workspace, IEnumerator Enumerator, nint vlp)
        {
            Error rc;
            System.Array a = GetAll(workspace, Enumerator, out rc);
            if (Error.ENONE == rc)
            {
                LOCALP vl = new LOCALP(workspace, vlp);
                vl.objtopock(a);
            }
            return (int) rc;
        }
    }
}
