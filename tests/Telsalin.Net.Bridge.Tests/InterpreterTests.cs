/*
 * Checks how a TelsalinInterpreter loads and unloads the shipped interpreter library. A Load
 * without a path works on a copy that is deleted when the last ToTelsalin instance is disposed,
 * while InitForTesting and an explicit path use the library where it lies. Other tests check the
 * single-thread guard, the settings written into the workspace, and how a recorded SYSERROR blocks
 * later calls until Unload. Each test leaves the library unloaded.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Telsalin.CoreBridge;
using Telsalin.CoreBridge.Exceptions;
using Xunit;
using Assert = Xunit.Assert;

namespace Telsalin.Net.Bridge.Tests
{
    public class InterpreterTests
    {
        /// <summary>
        /// Writes a SYSERROR code into a native ThreadMap, so the next CheckErrors on that map
        /// reports it.
        /// </summary>
        [DllImport("Host")] static extern void ThreadMapSetSYSERROR(nint map, int syserror);

        /// <summary>
        /// The interpreter library beside the test binaries; tests compare DllPath with it to tell
        /// the original from a copy.
        /// </summary>
        static string Shipped => Path.Combine(AppContext.BaseDirectory, "telsalin190_64_unicode.so");

        [Fact]
        public void InstancesKeepTheInterpreterLoadedAndTheLastOneUnloadsIt()
        {
            var interpreter = new TelsalinInterpreter();
            // Load(null) on an interpreter made without a path gives a non-zero handle and a
            // DllPath that differs from Shipped but exists; a second Load returns the same handle.
            var handle = interpreter.Load(null);
            Assert.NotEqual(0, handle);
            var copy = interpreter.DllPath;
            Assert.NotEqual(Shipped, copy);
            Assert.True(File.Exists(copy));
            Assert.Equal(handle, interpreter.Load(null));

            var telsalin = new ToTelsalin(interpreter);
            var first = telsalin.CreateInstance(new object());
            telsalin.CreateInstance(new object());
            Assert.Equal(2, interpreter.InstanceCount);
            Assert.True(first.idx_ > 0);
            // Instances are disposed by index, 1 then 2. The interpreter stays loaded while one is
            // left, and the last dispose unloads it and deletes the copy.
            telsalin.InstanceDispose(1, true, false);
            Assert.Equal(1, interpreter.InstanceCount);
            Assert.True(interpreter.IsLoaded());
            telsalin.InstanceDispose(2, true, false);
            Assert.Equal(0, interpreter.InstanceCount);
            Assert.False(interpreter.IsLoaded());
            Assert.False(File.Exists(copy));
        }

        [Fact]
        public void InitForTestingLoadsTheInterpreterFromObjdirWithTheWorkspaceFile()
        {
            // OBJDIR names the folder of the shipped library; the asserts show InitForTesting
            // loads it there with no copy, and Unload leaves the file in place.
            Environment.SetEnvironmentVariable("OBJDIR", Path.GetDirectoryName(Shipped));
            var dws = Path.GetTempFileName();
            File.WriteAllText(dws, "Echo\n");
            var interpreter = CoreBridge.CoreBridge.InitForTesting(dws);
            File.Delete(dws);

            Assert.Equal(Shipped, interpreter.DllPath);
            Assert.True(interpreter.IsLoaded());
            // The workspace file lists Echo, and the call with 5 returns 5.
            Assert.Equal(5, interpreter.workspace_.SyncCall(0, 1, "Echo", null, 1, 5, typeof(int), false));
            Assert.True(interpreter.Unload());
            Assert.True(File.Exists(Shipped));
        }

        [Fact]
        public void ASingleThreadedInterpreterRefusesOtherThreads()
        {
            var interpreter = new TelsalinInterpreter(Shipped) { SingleThreaded = true };
            interpreter.Load(null);
            var telsalin = new ToTelsalin(interpreter);
            Exception refused = null;
            // CreateInstance runs on a second thread and its exception is kept for the asserts;
            // the refused call adds no instance.
            var thread = new Thread(() => refused = Record.Exception(() => telsalin.CreateInstance(null)));
            thread.Start();
            thread.Join();
            Assert.Contains("only be accessed on the thread that created it", refused.Message);
            Assert.Equal(0, interpreter.InstanceCount);
            Assert.True(interpreter.Unload());
        }

        [Fact]
        public void TheCommandLineCarriesTheSettingsAndACoreNameAndFixesTheDllPath()
        {
            var interpreter = new TelsalinInterpreter(Shipped);
            // The same key is set twice, and GetSetting gives the later value.
            interpreter.AddSetting("APLKEYS", "first");
            interpreter.AddSetting("APLKEYS", "keys");
            interpreter.Load(null);
            Assert.Equal("keys", interpreter.workspace_.GetSetting("APLKEYS"));
            Assert.Equal("1", interpreter.workspace_.GetSetting("TELSALIN_NETCORE"));
            Assert.Equal(Path.ChangeExtension(Shipped, ".aplcore"), interpreter.workspace_.GetSetting("APLCORENAME"));
            // Once the library is loaded, DllPath can no longer be set.
            Assert.ThrowsAny<Exception>(() => interpreter.DllPath = "other.so");
            Assert.True(interpreter.Unload());
        }

        [Fact]
        public void ASyserrorPoisonsTheWorkspaceUntilAForcedUnload()
        {
            var interpreter = new TelsalinInterpreter(Shipped);
            interpreter.Load(null);
            var ws = interpreter.workspace_;
            var map = new ThreadMap(ws);
            // The wait is bounded to 5 s, so a hang fails the test rather than stopping it.
            Assert.True(Task.Run(() => Sync.Wait(ws, map)).Wait(5000));
            ThreadMapSetSYSERROR(map.get_ptr(), 7);
            Assert.IsType<TelsalinSyserrorException>(ws.CheckErrors(map, "Echo"));
            Assert.Same(ws.SyserrorException, interpreter.SyserrorException);

            // After the SYSERROR, workspace calls and new instances throw
            // TelsalinHadSyserrorException, yet the refused CreateInstance still counts an
            // instance that has to be disposed.
            Assert.Throws<TelsalinHadSyserrorException>(() => ws.SyncCall(0, 1, "Echo", null, 1, 5, typeof(int), false));
            var telsalin = new ToTelsalin(interpreter);
            Assert.Throws<TelsalinHadSyserrorException>(() => telsalin.CreateInstance(null));
            Assert.Equal(1, interpreter.InstanceCount);
            telsalin.InstanceDispose(1, true, false);
            // Disposing that instance leaves the library loaded; only Unload releases it, and a
            // fresh interpreter on the same path also unloads with true.
            Assert.True(interpreter.IsLoaded());
            Assert.True(interpreter.Unload());
            Assert.False(interpreter.IsLoaded());
            Assert.True(new TelsalinInterpreter(Shipped).Unload());
        }
    }
}
