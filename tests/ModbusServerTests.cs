/*
 * Starts and stops the ModbusServer singleton and reads it as a master would, through
 * Support.ReadServer at wire addresses 0-3. The tests cover the register round trip, the default
 * port, the window the map file sets, and a restart in one process.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Synolio.NexusModbus.Tests
{
    [Collection("Singletons")]
    public class ModbusServerTests
    {
        [Fact]
        public void MastersReadTheRegistersOfTheMapWindowOverModbusPort()
        {
            ModbusServer.Instance.Start();
            try
            {
                // Waits until a master's read succeeds, which shows the server is listening.
                Assert.True(Support.WaitFor(() => Support.ReadServer(Support.ModbusPort) != null));
                ModbusServer.Instance.Registers = new ushort[] { 0x1234, 0xABCD, 0, 0xFFFF };

                // Wire addresses 0-3 return the values just set, so the window's first register is
                // address 0.
                Assert.Equal(new ushort[] { 0x1234, 0xABCD, 0, 0xFFFF }, Support.ReadServer(Support.ModbusPort));
                Assert.Equal(new ushort[] { 0x1234, 0xABCD, 0, 0xFFFF }, ModbusServer.Instance.Registers);
            }
            finally
            {
                ModbusServer.Instance.Stop();
            }
        }

        [Fact]
        public void WithoutAPortSettingMastersReadOnPort502()
        {
            // The server runs in a domain of its own, whose settings have no ModbusPort.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings /></configuration>");
            // The domain loads the same program from this folder but reads the empty settings
            // file, and its ModbusServer.Instance is a separate singleton.
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("Without ModbusPort", null, setup);
            try
            {
                domain.DoCallBack(StartServer);
                Assert.True(Support.WaitFor(() => Support.ReadServer(502) != null));
            }
            finally
            {
                // Stopping it inside its domain closes its listener before the domain is unloaded.
                domain.DoCallBack(StopServer);
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        static void StartServer()
        {
            ModbusServer.Instance.Start();
        }

        static void StopServer()
        {
            ModbusServer.Instance.Stop();
        }

        [Fact]
        public void TheWindowRunsFromTheLowestToTheHighestObjectOfTheMap()
        {
            string map = File.ReadAllText(ModbusServer.Instance.MapFile);
            // Objects at 40001 with four fields and at 44001 with one give a window from 40001 to
            // 44001 inclusive: 44001 - 40001 + 1 = 4001 registers.
            File.WriteAllText(ModbusServer.Instance.MapFile, "<ModbusServerMap><object startAddress=\"40001\"><field/><field/><field/><field/></object><object startAddress=\"44001\"><field/></object></ModbusServerMap>");
            ModbusServer.Instance.Start();
            try
            {
                Assert.True(Support.WaitFor(() => Support.ReadServer(Support.ModbusPort) != null));
                // Four values fill only the window's start; the length stays 4001.
                ModbusServer.Instance.Registers = new ushort[] { 1, 2, 3, 4 };

                ushort[] window = ModbusServer.Instance.Registers;
                Assert.Equal(4001, window.Length);
                Assert.Equal(new ushort[] { 1, 2, 3, 4 }, window.Take(4));
            }
            finally
            {
                ModbusServer.Instance.Stop();
                // Puts the shipped map back after Stop, so later tests see the usual window.
                File.WriteAllText(ModbusServer.Instance.MapFile, map);
            }
        }

        [Fact]
        public void StopsWithoutEndingTheProcessAndStartsAgain()
        {
            for (int round = 0; round < 2; round++)
            {
                ModbusServer.Instance.Start();
                try
                {
                    Assert.True(Support.WaitFor(() => Support.ReadServer(Support.ModbusPort) != null));
                }
                finally
                {
                    ModbusServer.Instance.Stop();
                }
                // Right after Stop no master can read, and the second round shows Start works
                // again in the same process.
                Assert.Null(Support.ReadServer(Support.ModbusPort));
            }
        }
    }
}
