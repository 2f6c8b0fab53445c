/*
 * Drives the bridge's thunks through Interp the way the interpreter would, and checks each job end
 * to end: event handlers, exceptions and their messages, handle lifetime and Dispose, enumeration,
 * operators, reflection and auto-complete, stack sections, the .NET request thread and typed
 * delegates. The nested classes are small .NET targets whose behaviour makes each outcome visible,
 * such as counters, a blocking ToString or a conversion operator that reads the stack. Static
 * helpers wrap the repeated thunk call shapes and the polling of a ThreadMap. The first group of
 * tests covers one job each; the second covers the rules and error answers those jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Telsalin.CoreBridge;
using Telsalin.CoreBridge.Exceptions;
using Xunit;
using Assert = Xunit.Assert;

namespace Telsalin.Net.Bridge.Tests
{
    /// <summary>Events, exceptions, lifetime, enumeration, operators, reflection, stack, threads, delegates.</summary>
    public class RuntimeTests
    {
        /// <summary>
        /// Send returns null when no handler is attached, and Handlers counts the attached
        /// delegates, so tests can see a handler replaced or removed.
        /// </summary>
        public class Ticker
        {
            public event Func<string, string> Sent;
            public string Send(string s) => Sent?.Invoke(s);
            public int Handlers => Sent?.GetInvocationList().Length ?? 0;
        }

        /// <summary>
        /// Fail throws a plain exception; FailWith hides a TelsalinErrorException as the inner
        /// exception of a plain one.
        /// </summary>
        public class Thrower
        {
            public static void Fail(string msg) => throw new InvalidOperationException(msg);
            public static void FailWith(int code) => throw new Exception("outer", new TelsalinErrorException((Error)code));
        }

        public class Disposable : IDisposable
        {
            /// <summary>
            /// Counts Dispose calls, so a test can tell a handle release that disposes from one
            /// that does not.
            /// </summary>
            public int Disposed;
            public void Dispose() => Disposed++;
        }

        /// <summary>
        /// == compares Value while Equals compares references. A result of 1 for two distinct Money
        /// objects with equal Value therefore shows the operator ran, not Equals.
        /// </summary>
        public class Money
        {
            public int Value;
            public static bool operator ==(Money a, Money b) => a.Value == b.Value;
            public static bool operator !=(Money a, Money b) => a.Value != b.Value;
            public override bool Equals(object o) => ReferenceEquals(this, o);
            public override int GetHashCode() => 0;
        }

        /// <summary>
        /// Holds the same data as Money but has no operator; it is the control case in
        /// RunOperatorEqualAndNotEqual.
        /// </summary>
        public class Coin { public int Value; }

        /// <summary>
        /// Implements IDisposable, so the class tree lists the interface at both the Gauge level
        /// and the GaugeBase level.
        /// </summary>
        public class GaugeBase : IDisposable { public void Dispose() { } }

        /// <summary>
        /// Members that start with Re feed the GetMembers prefix search; the two Scale overloads
        /// feed the display forms.
        /// </summary>
        public class Gauge : GaugeBase
        {
            public int Reading { get; set; }
            public void Read() { }
            public void Reset() { }
            public int Scale(int n) => n;
            public double Scale(double d) => d;
        }

        /// <summary>The interpreter asks for the stack while converting the result of a callback.</summary>
        public class Probe
        {
            internal static Interp I;
            public static object Seen;
            /// <summary>
            /// Runs when the callback's int result is converted to Probe. It reads stack section 0
            /// into a new local slot and keeps what it reads in Seen.
            /// </summary>
            public static implicit operator Probe(int n)
            {
                var lp = I.Local();
                I.Call(Slot.GetNthStackSection, lp, 0);
                Seen = I.ReadAt(lp);
                return new Probe();
            }
        }

        /// <summary>
        /// Outer calls Inner, which calls Fn, so the stack read during the conversion lists Inner
        /// above Outer.
        /// </summary>
        public class Caller
        {
            public Func<int, Probe> Fn;
            public Probe Outer() => Inner();
            Probe Inner() => Fn(7);
        }

        public class ThreadProbe
        {
            /// <summary>
            /// Starts with no count and a maximum of 1. ToString therefore blocks until the test
            /// releases the gate through the ReleaseSemaphore thunk, or gives up after 10 s.
            /// </summary>
            public Semaphore Gate = new Semaphore(0, 1);
            /// <summary>
            /// Returns the running thread's name, so the result shows which thread served the
            /// request.
            /// </summary>
            public override string ToString() => Gate.WaitOne(10000) ? Thread.CurrentThread.Name : "timeout";
        }

        /// <summary>The request block (ThreadMap) as the interpreter fills it.</summary>
        static class Map
        {
            [DllImport("Host")] public static extern nint ThreadMapAllocate();
            [DllImport("Host")] public static extern int ThreadMapSetSTATE(nint m, uint state);
            [DllImport("Host")] public static extern uint ThreadMapGetSTATE(nint m);
            [DllImport("Host")] public static extern nint ThreadMapGetNET_FROM_APL(nint m);
            [DllImport("Host")] public static extern int ThreadMapWAIT(nint sdy, nint m);

            /// <summary>Waits as the interpreter does until the map reaches state (false after 10 s).</summary>
            public static bool Until(Interp I, nint m, uint state)
            {
                // Polls rather than blocking: each pass calls ThreadMapWAIT and yields. The
                // deadline stops a thread that never answers from hanging the test.
                var end = DateTime.Now.AddSeconds(10);
                while (ThreadMapGetSTATE(m) != state && DateTime.Now < end)
                {
                    ThreadMapWAIT(I.Sdy, m);
                    Thread.Yield();
                }
                return ThreadMapGetSTATE(m) == state;
            }
        }

        const int EEXCEPTION = 90, EDOMAIN = 11, ELENGTH = 5;

        /// <summary>ExecuteMethod on the named method with the given arguments; returns the error and the result slot.</summary>
        static (int, nint) Execute(Interp I, object target, Type type, string name, params nint[] args)
        {
            // The target's handle serves both to find the member and as the call's id. With no
            // arguments, the args pocket is 0 rather than an empty nest.
            nint id = I.Handle(target);
            var block = I.ExecuteArgs(I.Member(id, I.Handle(type), name), id, args.Length > 0 ? I.Nest(args) : 0);
            // Returns the error code and the address of the args slot, where the result is left.
            return (I.CallInt(Slot.ExecuteMethod, block), Interp.Get(block, "ExecuteMethodArgs", "args"));
        }

        /// <summary>
        /// A null function name passes 0; the tests use this to remove the handler.
        /// </summary>
        static nint SetHandler(Interp I, object o, string ev, string fn, Dictionary<string, Delegate> d = null) =>
            I.Call(Slot.SetEventHandlerWeak, I.Handle(o), 1, I.Handle(d), 0, 0, I.U8(ev), fn == null ? 0 : I.U8(fn));

        static string Message(Interp I, nint exception, int elsize, int mlen)
        {
            // The buffer holds mlen elements of elsize bytes. The thunk returns the length n, and
            // n+1 elements are copied to include the terminating NUL, which is asserted and then
            // trimmed. An elsize of 2 is read as UTF-16; any other size is read as UTF-32.
            var buf = Marshal.AllocHGlobal(elsize * mlen);
            int n = I.CallInt(Slot.GetExceptionMessage, exception, buf, elsize, mlen);
            var bytes = new byte[elsize * (n + 1)];
            Marshal.Copy(buf, bytes, 0, bytes.Length);
            Marshal.FreeHGlobal(buf);
            var s = (elsize == 2 ? Encoding.Unicode : Encoding.UTF32).GetString(bytes);
            Assert.EndsWith("\0", s);
            return s.TrimEnd('\0');
        }

        /// <summary>Runs f on a new thread (not the interpreter's) and gives its result or exception.</summary>
        static object OnOtherThread(Func<object> f)
        {
            object r = null;
            // An exception is returned as the result, so callers can assert on it like any other
            // value.
            var t = new Thread(() => { try { r = f(); } catch (Exception e) { r = e; } });
            t.Start();
            t.Join();
            return r;
        }

        // ---- one test for each job ----

        [Fact]
        public void EventRunsAnInterpreterFunction()
        {
            // The workspace lists onSent; with it as the handler, Send returns the string it was
            // given.
            using var I = new Interp("onSent");
            var ticker = new Ticker();
            Assert.Equal(1, I.CallInt(Slot.NameIsEvent, I.Handle(ticker), 0, I.W("Sent")));
            Assert.Equal(1, (int)SetHandler(I, ticker, "Sent", "onSent"));
            Assert.Equal("hello", ticker.Send("hello"));
        }

        [Fact]
        public void ExceptionsAreMadeReadAndReported()
        {
            using var I = new Interp();
            // Takes an error code, message, stack text and function name. The asserts show they
            // become the exception's Message and StackTrace, with a fixed Source.
            var e = I.Call(Slot.CreateTelsalinException, EDOMAIN, I.W("DOMAIN ERROR"), I.W("f[2] x÷0"), I.W("f"), 0);
            var te = Assert.IsType<TelsalinException>(Interp.Obj(e));
            Assert.Equal(("DOMAIN ERROR", "f[2] x÷0", "Telsalin APL"), (te.Message, te.StackTrace, te.Source));
            // The message is read back with 2-byte elements here and with 4-byte elements for the
            // next exception.
            Assert.Equal("DOMAIN ERROR", Message(I, e, 2, 64));

            var made = I.Call(Slot.CreateException, I.Local(I.Str("disk full")));
            Assert.Equal("disk full", Message(I, made, 4, 64));

            // A plain exception thrown by a called method comes back as EEXCEPTION.
            Assert.Equal(EEXCEPTION, Execute(I, null, typeof(Thrower), "Fail", I.Str("boom")).Item1);
        }

        [Fact]
        public void DestroyDupHandleAndCallDispose()
        {
            using var I = new Interp();
            var d = new Disposable();
            // Destroying a duplicate with 0 leaves the original handle usable and the object
            // undisposed.
            nint h = I.Handle(d), dup = I.Call(Slot.DupHandle, h);
            Assert.NotEqual(h, dup);
            Assert.Equal(1, I.CallInt(Slot.Destroy, dup, 0));
            Assert.Same(d, Interp.Obj(h));
            Assert.Equal(0, d.Disposed);

            var handles = I.Out(2);
            Marshal.WriteIntPtr(handles, I.Handle(d));
            Marshal.WriteIntPtr(handles, IntPtr.Size, I.Handle(new Disposable()));
            // CallDispose on two handles disposes both objects and answers 0.
            Assert.Equal(0, I.CallInt(Slot.CallDispose, handles, 2));
            Assert.Equal(1, d.Disposed);
            Assert.Equal(1, ((Disposable)Interp.Obj(Marshal.ReadIntPtr(handles, IntPtr.Size))).Disposed);

            // Destroying with 1 disposes the object again, so the count reaches 2.
            Assert.Equal(1, I.CallInt(Slot.Destroy, h, 1));
            Assert.Equal(2, d.Disposed);
        }

        [Fact]
        public void EnumeratorGivesItemsOneByOneThenAll()
        {
            using var I = new Interp();
            var list = I.Handle(new List<string> { "a", "bc", "def" });
            var en = I.Call(Slot.EnumeratorCreate, list);
            var seen = new List<object>();
            var lp = I.Local();
            // Four reads for three items. The slot is cleared before each call, so the null fourth
            // read shows the end was reached, while GetNext still answers 0.
            for (int i = 0; i < 4; i++)
            {
                Host.set_pp(I.Sdy, lp, new int[0], 0, 0, 0);
                Assert.Equal(0, I.CallInt(Slot.EnumeratorGetNext, en, lp));
                seen.Add(I.ReadAt(lp));
            }
            Assert.Equal(new object[] { "a", "bc", "def", null }, seen);

            var all = I.Local();
            // A fresh enumerator is made for GetAll, as the first one is already at its end.
            Assert.Equal(0, I.CallInt(Slot.EnumeratorGetAll, I.Call(Slot.EnumeratorCreate, list), all));
            Assert.Equal(new object[] { "a", "bc", "def" }, I.ReadAt(all));
        }

        [Theory]
        [InlineData(true, 21, 1)]
        [InlineData(true, 24, 0)]
        [InlineData(false, 21, 0)]
        [InlineData(false, 24, 1)]
        public void RunOperatorEqualAndNotEqual(bool withOperator, int token, int expected)
        {
            using var I = new Interp();
            // Both pairs hold Value 5 in distinct objects. Money answers 1 for token 21 and 0 for
            // token 24, and Coin answers the reverse.
            object a = withOperator ? new Money { Value = 5 } : new Coin { Value = 5 };
            object b = withOperator ? new Money { Value = 5 } : new Coin { Value = 5 };
            var rslt = I.Local();
            Assert.Equal(0, I.CallInt(Slot.RunOperator, I.Local(), I.Handle(a), I.Handle(b), rslt, token));
            Assert.Equal(expected, I.ReadAt(rslt));
        }

        [Fact]
        public void ReflectionAndAutoComplete()
        {
            using var I = new Interp();
            var lp = I.Local();
            Assert.Equal(1, I.CallInt(Slot.SenseSearch, I.Assemblies("System.Private.CoreLib"), lp, I.W("System.Text"), I.W("StringB")));
            Assert.Equal(new object[] { "StringBuilder" }, I.ReadAt(lp));

            var gauge = I.Handle(new Gauge());
            // The Re prefix matches four members, among them the static ReferenceEquals inherited
            // from object.
            Assert.Equal(4, I.CallInt(Slot.GetMembers, gauge, 0, lp, 8 | 4, 0, I.W("Re")));
            Assert.Equal(new object[] { "Read", "Reading", "ReferenceEquals", "Reset" }, I.ReadAt(lp));

            // The display-form block takes the member list for Scale and leaves one string per
            // overload in its rslt slot.
            var form = Interp.Alloc("GetMethodDisplayFormArgs");
            Interp.Set(form, "GetMethodDisplayFormArgs", "methods", I.Member(gauge, 0, "Scale"));
            Assert.Equal(1, I.CallInt(Slot.GetMethodDisplayForm, form));
            Assert.Equal(new object[] { "Int32 Scale(Int32)", "Double Scale(Double)" }, I.ReadAt(Interp.Get(form, "GetMethodDisplayFormArgs", "rslt")));

            // Each level of the tree is the type followed by its interfaces, running from Gauge
            // down to object.
            Assert.Equal(0, I.CallInt(Slot.GetClassTree, gauge, 0, lp));
            Assert.Equal(new object[] {
                new object[] { typeof(Gauge), typeof(IDisposable) },
                new object[] { typeof(GaugeBase), typeof(IDisposable) },
                new object[] { typeof(object) } }, I.ReadAt(lp));

            Assert.Equal(1, I.CallInt(Slot.FindOverrideTargets, I.Handle(typeof(Gauge)), 0, 0));
        }

        [Fact]
        public void StackSectionInsideACallFromTheInterpreter()
        {
            using var I = new Interp();
            // Probe reads the stack through this Interp, so it is set before any call.
            Probe.I = I;
            var fn = I.Local(I.Fn("echo"));
            // CreateTypedDelegate replaces the function in the local slot with a Func<int, Probe>
            // delegate, which Caller then invokes.
            Assert.Equal(1, I.CallInt(Slot.CreateTypedDelegate, I.Handle(typeof(Func<int, Probe>)), fn, 0));
            var caller = new Caller { Fn = (Func<int, Probe>)I.ReadAt(fn) };
            // FullName writes nested classes with +, while the stack lists them with a dot.
            var name = typeof(Caller).FullName.Replace('+', '.');
            for (int call = 0; call < 2; call++)   // reflection runs a first call and later ones in two ways
            {
                Assert.Equal(0, Execute(I, caller, typeof(Caller), "Outer").Item1);
                Assert.Equal(new object[] { name + ".Inner", name + ".Outer" }, Probe.Seen);
            }
        }

        [Fact]
        public void NetThreadServesARequestAndASemaphoreIsReleased()
        {
            using var I = new Interp();
            var probe = new ThreadProbe();
            // The map carries the request before the thread is made: its param_ptr points at a
            // CallToStringArgs block for the probe.
            nint map = Map.ThreadMapAllocate(), args = Interp.Alloc("CallToStringArgs");
            Interp.Set(args, "CallToStringArgs", "obj", I.Handle(probe));
            Interp.Set(Map.ThreadMapGetNET_FROM_APL(map), "NET_FROM_APL", "param_ptr", args);
            Map.ThreadMapSetSTATE(map, 25);   // SYNC_DO_TOSTRING
            Assert.Equal(0, I.CallInt(Slot.CreateNetThread, map));
            try
            {
                // Releasing the gate lets the probe's ToString finish. The map then reaches 26,
                // and the result is the serving thread's name.
                Assert.Equal(0, I.CallInt(Slot.ReleaseSemaphore, I.Handle(probe.Gate)));
                Assert.True(Map.Until(I, map, 26));
                Assert.StartsWith("TelsalinSyncThread:APL_tid=", (string)I.ReadAt(Interp.Get(args, "CallToStringArgs", "rslt")));
            }
            finally
            {
                // The thread is ended even when an assert fails, so it does not outlive the test.
                Map.ThreadMapSetSTATE(map, 71);   // SYNC_DO_ENDTHREAD
                Assert.True(Map.Until(I, map, 72));
            }
        }

        [Fact]
        public void TypedDelegateRunsAnInterpreterFunctionFromAnyThread()
        {
            using var I = new Interp();
            var lp = I.Local(I.Fn("twice"));
            // The delegate answers the value it is given, both on the test's thread and on a new
            // one.
            Assert.Equal(1, I.CallInt(Slot.CreateTypedDelegate, I.Handle(typeof(Func<int, int>)), lp, 0));
            var f = Assert.IsType<Func<int, int>>(I.ReadAt(lp));
            Assert.Equal(4, f(4));
            Assert.Equal(5, OnOtherThread(() => f(5)));
        }

        // ---- the rules and error paths these jobs rest on ----

        [Fact]
        public void EventHandlersAreReplacedRemovedAndCheckedByName()
        {
            using var I = new Interp("first", "second");
            var ticker = new Ticker();
            // Send is a method, not an event, so NameIsEvent answers 0; SetHandler answers 0 for
            // an unknown event name.
            Assert.Equal(0, I.CallInt(Slot.NameIsEvent, I.Handle(ticker), 0, I.W("Send")));
            Assert.Equal(0, (int)SetHandler(I, ticker, "Nope", "first"));

            // With the dictionary, a second handler for Sent replaces the first instead of adding
            // to it. A null name then removes the handler and empties the dictionary.
            var d = new Dictionary<string, Delegate>();
            I.CallInt(Slot.NameIsEvent, I.Handle(ticker), 0, I.W("Sent"));
            SetHandler(I, ticker, "Sent", "first", d);
            SetHandler(I, ticker, "Sent", "second", d);
            Assert.Equal(1, ticker.Handlers);
            Assert.Equal(1, (int)SetHandler(I, ticker, "Sent", null, d));
            Assert.Empty(d);
            Assert.Null(ticker.Send("gone"));
        }

        [Fact]
        public void AnUnlistedFunctionFailsOnEitherThread()
        {
            // The workspace lists no functions. On the thread that made it, the call fails with
            // MissingMethodException; on another thread, it fails with a TelsalinException that
            // names the function.
            using var I = new Interp();
            var ticker = new Ticker();
            I.CallInt(Slot.NameIsEvent, I.Handle(ticker), 0, I.W("Sent"));
            SetHandler(I, ticker, "Sent", "missing");
            Assert.Throws<MissingMethodException>(() => ticker.Send("x"));
            Assert.Equal("Method not found missing", Assert.IsType<TelsalinException>(OnOtherThread(() => ticker.Send("x"))).Message);
        }

        [Theory]
        [InlineData(typeof(Action))]
        [InlineData(typeof(Func<double, string, object[]>))]
        public void DelegateArgumentsArePackedByCount(Type type)
        {
            using var I = new Interp();
            var lp = I.Local(I.Fn("f"));
            Assert.Equal(1, I.CallInt(Slot.CreateTypedDelegate, I.Handle(type), lp, 0));
            var f = (Delegate)I.ReadAt(lp);
            // The Action is called with no arguments; the Func gets its two arguments back as an
            // object array.
            if (f is Action a) a();
            else Assert.Equal(new object[] { 2.5, "abc" }, ((Func<double, string, object[]>)f)(2.5, "abc"));
        }

        [Fact]
        public void ExceptionCodesAndMessageLength()
        {
            using var I = new Interp();
            // The inner TelsalinErrorException's code comes back, not EEXCEPTION.
            Assert.Equal(ELENGTH, Execute(I, null, typeof(Thrower), "FailWith", I.Num(ELENGTH)).Item1);

            // An error code with no stack or function gives a TelsalinErrorException whose en is
            // the matching Error member.
            var e = I.Call(Slot.CreateTelsalinException, 0x8008, I.W("not here"), 0, 0, 0);
            Assert.Equal(Error.NET_NOT_IMPLEMENTED_EXCEPTION, Assert.IsType<TelsalinErrorException>(Interp.Obj(e)).en);

            var made = I.Call(Slot.CreateException, I.Local(I.Str("abcdefgh")));
            // Room for 5 UTF-16 elements keeps four characters plus the NUL; 9 UTF-32 elements fit
            // all eight characters plus the NUL.
            Assert.Equal("abcd", Message(I, made, 2, 5));
            Assert.Equal("abcdefgh", Message(I, made, 4, 9));
        }

        [Fact]
        public void WhatAThunkCannotUseIsAnsweredWithoutThrowing()
        {
            using var I = new Interp();
            // Each thunk here gets something it cannot use and answers with a value instead of
            // throwing. It gives 0 for a non-enumerable object, a null semaphore handle or a
            // zeroed handle slot, and 1 for destroying a handle to a non-IDisposable object. It
            // gives EDOMAIN for a null type or an operator on ints, and 0 with a null slot for a
            // delegate made from a number.
            var plain = I.Handle(new object());
            Assert.Equal(0, I.Call(Slot.EnumeratorCreate, plain));
            Assert.Equal(0, I.CallInt(Slot.ReleaseSemaphore, 0));
            Assert.Equal(0, I.CallInt(Slot.CallDispose, I.Out(1), 1));
            Assert.Equal(1, I.CallInt(Slot.Destroy, plain, 1));
            Assert.Equal(EDOMAIN, I.CallInt(Slot.GetClassTree, 0, 0, I.Local()));
            Assert.Equal(EDOMAIN, I.CallInt(Slot.RunOperator, I.Local(), I.Handle(1), I.Handle(1), I.Local(), 2));

            var lp = I.Local(I.Num(3));
            Assert.Equal(0, I.CallInt(Slot.CreateTypedDelegate, I.Handle(typeof(Action)), lp, 0));
            Assert.Null(I.ReadAt(lp));
        }

        [Fact]
        public void NetThreadServesRequestsOneAfterAnother()
        {
            using var I = new Interp();
            // from is the map's NET_FROM_APL part, which carries each request's parameters and
            // error.
            nint map = Map.ThreadMapAllocate(), from = Map.ThreadMapGetNET_FROM_APL(map);
            Assert.Equal(0, I.CallInt(Slot.CreateNetThread, map));
            try
            {
                var stack = Interp.Alloc("GetStackArgs");
                Interp.Set(from, "NET_FROM_APL", "param_ptr", stack);
                // err starts at -1, so a 0 afterwards shows the thread wrote it.
                Interp.Set(from, "NET_FROM_APL", "err", -1);
                Map.ThreadMapSetSTATE(map, 11);   // SYNC_DO_GETSTACK
                Assert.True(Map.Until(I, map, 12));
                Assert.Equal(0, (int)Interp.Get(from, "NET_FROM_APL", "err"));

                // A second request on the same thread creates an enumerator over an int array, and
                // the result is an IEnumerator.
                var en = Interp.Alloc("AccessEnumeratorArgs");
                Interp.Set(en, "AccessEnumeratorArgs", "enumerable", I.Handle(new[] { 1, 2 }));
                Interp.Set(from, "NET_FROM_APL", "param_ptr", en);
                Map.ThreadMapSetSTATE(map, 49);   // SYNC_DO_ENUMERATORCREATE
                Assert.True(Map.Until(I, map, 50));
                Assert.IsAssignableFrom<System.Collections.IEnumerator>(Interp.Obj(Interp.Get(en, "AccessEnumeratorArgs", "rslt")));
            }
            finally
            {
                Map.ThreadMapSetSTATE(map, 71);   // SYNC_DO_ENDTHREAD
                Assert.True(Map.Until(I, map, 72));
            }
        }
    }
}
