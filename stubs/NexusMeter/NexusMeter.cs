// Stands in for the Nexus power meter, a device this machine doesn't have: it serves a 64-bit counter
// at registers 2885-2888 over Modbus TCP on 127.0.0.1.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Data;
using Modbus.Device;

namespace Synolio.NexusModbus.Stubs
{
    /// <summary>
    /// NexusMeter.exe PORT VALUE serves VALUE; each line read from standard input then sets a new
    /// value. At the end of its input it keeps serving until it is ended.
    /// </summary>
    static class NexusMeter
    {
        private const int CounterAddress = 2885;

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: NexusMeter.exe PORT VALUE (VALUE decimal, or hexadecimal after 0x)");
                return 2;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0], CultureInfo.InvariantCulture));
            listener.Start();
            ModbusTcpSlave slave = ModbusTcpSlave.CreateTcp(1, listener);
            slave.DataStore = DataStoreFactory.CreateDefaultDataStore();
            SetCounter(slave.DataStore, args[1]);
            slave.Listen();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    SetCounter(slave.DataStore, line);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Puts the counter into wire addresses 2885-2888 (indices 2886-2889), most significant word
        /// first.
        /// </summary>
        private static void SetCounter(DataStore store, string text)
        {
            text = text.Trim();
            ulong value = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : ulong.Parse(text, CultureInfo.InvariantCulture);
            lock (store.SyncRoot)
            {
                for (int i = 0; i < 4; i++)
                    store.HoldingRegisters[CounterAddress + 1 + i] = (ushort)(value >> (48 - 16 * i));
            }
            Console.WriteLine("Counter {0} (0x{0:X16})", value);
        }
    }
}
