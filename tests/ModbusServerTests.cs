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
                Assert.True(Support.WaitFor(() => Support.ReadServer(Support.ModbusPort) != null));
                ModbusServer.Instance.Registers = new ushort[] { 0x1234, 0xABCD, 0, 0xFFFF };

                Assert.Equal(new ushort[] { 0x1234, 0xABCD, 0, 0xFFFF }, Support.ReadServer(Support.ModbusPort));
                Assert.Equal(new ushort[] { 0x1234, 0xABCD, 0, 0xFFFF }, ModbusServer.Instance.Registers);
            }
            finally
            {
                ModbusServer.Instance.Stop();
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
                Assert.Null(Support.ReadServer(Support.ModbusPort));
            }
        }
    }
}
