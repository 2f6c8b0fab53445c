/*
 * Drives the core bridge three ways: the raw entry points return tables, System.Math.Max is
 * resolved and called through the ExecuteMethod slot, and a TelsalinInterpreter carries a setting
 * into its workspace across Load and Unload.
 */
using System;
using System.Runtime.InteropServices;
using Telsalin.CoreBridge;
using Xunit;
using Assert = Xunit.Assert;

namespace Telsalin.Net.Bridge.Tests
{
    public class StartTests
    {
        [Fact]
        public void InitCoreBridgeAndLoadInDefaultContextGiveAValidTable()
        {
            // Only the first pointer-sized field of each returned table is checked, against 1.
            Assert.Equal(1, Marshal.ReadIntPtr(CoreBridge.CoreBridge.InitCoreBridge()));
            Assert.Equal(1, Marshal.ReadIntPtr(CoreBridge.CoreBridge.LoadInDefaultContext()));
        }

        [Fact]
        public void MathMaxIsFoundAndCalledThroughTheTable()
        {
            using var I = new Interp();
            var math = I.Type("System.Math");
            nint list = I.Member(0, math, "Max", out int memberClass);
            Assert.Equal(3, memberClass);

            // With 3 and 7.5 passed as one nested list, Max should give 7.5, which the call writes
            // back into the args field of ExecuteMethodArgs.
            var args = I.ExecuteArgs(list, 0, I.Nest(I.Num(3), I.Dbl(7.5)));
            Assert.Equal(0, I.CallInt(Slot.ExecuteMethod, args));
            Assert.Equal(7.5, I.ReadAt(Interp.Get(args, "ExecuteMethodArgs", "args")));
        }

        [Fact]
        public void TelsalinInterpreterLoadsWithItsSettingsAndUnloads()
        {
            var interpreter = new TelsalinInterpreter();
            // The setting is added before Load.
            interpreter.AddSetting("MAXWS", "64M");
            Assert.NotEqual(0, interpreter.Load(null));
            Assert.True(interpreter.IsLoaded());
            Assert.Equal("64M", interpreter.workspace_.GetSetting("MAXWS"));
            Assert.True(interpreter.Unload());
            Assert.False(interpreter.IsLoaded());
        }
    }
}
