/*
 * Runs NexusClient against a fake meter on the configured meter port with the ModbusServer
 * singleton running, checking that the counter reaches the server's registers and the read event.
 */
using System;
using System.Linq;
using Xunit;

namespace Synolio.NexusModbus.Tests
{
    [Collection("Singletons")]
    public class NexusClientTests
    {
        [Fact]
        public void KeepsRetryingUntilTheMeterIsUp()
        {
            Func<int> connectFailures = () => Support.LogMessages().Count(m => m.StartsWith("Unable to connect to the Nexus Meter"));
            // Failures logged by earlier tests are counted first, so only a new one shows this run
            // tried and failed before the meter existed.
            int failures = connectFailures();
            ModbusServer.Instance.Start();
            NexusClient.Instance.Start();
            try
            {
                Assert.True(Support.WaitFor(() => connectFailures() > failures));
                using (new Meter(0x0102030405060708, Support.NexusPort))
                {
                    // 0x0102030405060708 splits into four words, most significant first, once a
                    // retry reaches the meter.
                    Assert.True(Support.WaitFor(() => ModbusServer.Instance.Registers.SequenceEqual(new ushort[] { 0x0102, 0x0304, 0x0506, 0x0708 })));
                }
            }
            finally
            {
                NexusClient.Instance.Stop();
                ModbusServer.Instance.Stop();
            }
        }

        [Fact]
        public void RaisesOnReadNexusClientWithTheCounter()
        {
            ulong read = 0;
            // Subscribed before Start so the first read is seen; removed in the finally block
            // because the singleton outlives the test.
            ModbusReadEventHandler handler = (sender, rwatthour) => read = rwatthour;
            NexusClient.Instance.OnReadNexusClient += handler;
            using (new Meter(0xFEDCBA9876543210, Support.NexusPort))
            {
                ModbusServer.Instance.Start();
                NexusClient.Instance.Start();
                try
                {
                    Assert.True(Support.WaitFor(() => read == 0xFEDCBA9876543210));
                    Assert.Equal(Support.Words(0xFEDCBA9876543210), ModbusServer.Instance.Registers);
                }
                finally
                {
                    NexusClient.Instance.Stop();
                    ModbusServer.Instance.Stop();
                    NexusClient.Instance.OnReadNexusClient -= handler;
                }
            }
        }
    }
}
