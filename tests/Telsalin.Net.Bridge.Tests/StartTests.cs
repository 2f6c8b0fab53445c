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
            Assert.Equal(1, Marshal.ReadIntPtr(CoreBridge.CoreBridge.InitCoreBridge()));
            Assert.Equal(1, Marshal.ReadIntPtr(CoreBridge.CoreBridge.LoadInDefaultContext()));
        }

        [Fact]
        public void MathMaxIsFoundAndCalledThroughTheTable()
        {
            using var I = new Interp();
            var math = I.Type("System.Math");
            nint fsyn = I.Out(), list = I.Out();
            Assert.Equal(3, I.CallInt(Slot.IsMember, 0, math, I.W("Max"), fsyn, list, 0));

            var args = Interp.Alloc("ExecuteMethodArgs");
            Interp.Set(args, "ExecuteMethodArgs", "methods", Marshal.ReadIntPtr(list));
            nint slot = Interp.Get(args, "ExecuteMethodArgs", "args");
            Host.set_pp(I.Sdy, slot, new int[0], 0, I.Nest(I.Num(3), I.Dbl(7.5)), 0);

            Assert.Equal(0, I.CallInt(Slot.ExecuteMethod, args));
            Assert.Equal(7.5, I.ReadAt(slot));
        }

        [Fact]
        public void TelsalinInterpreterLoadsWithItsSettingsAndUnloads()
        {
            var interpreter = new TelsalinInterpreter();
            interpreter.AddSetting("MAXWS", "64M");
            Assert.NotEqual(0, interpreter.Load(null));
            Assert.True(interpreter.IsLoaded());
            Assert.Equal("64M", interpreter.workspace_.GetSetting("MAXWS"));
            Assert.True(interpreter.Unload());
            Assert.False(interpreter.IsLoaded());
        }
    }
}
