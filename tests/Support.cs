using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Data;
using Modbus.Device;
using Xunit;

namespace Synolio.NexusModbus.Tests
{
    /// <summary>
    /// Tests that start the ModbusServer or NexusClient singletons, or read the event log, run one
    /// at a time.
    /// </summary>
    [CollectionDefinition("Singletons", DisableParallelization = true)]
    public class SingletonsCollection
    {
    }

    static class Support
    {
        public const string Source = "Synolio.NexusModbus";

        static Support()
        {
            // Mono's EventLog writes its entries as files in this folder; Windows ignores it.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "NexusModbusTests-" + Guid.NewGuid()));
        }

        public static int ModbusPort
        {
            get
            {
                return int.Parse(ConfigurationManager.AppSettings["ModbusPort"]);
            }
        }

        public static int NexusPort
        {
            get
            {
                return int.Parse(ConfigurationManager.AppSettings["nexusLoggerPort"]);
            }
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// The counter's four words, most significant first.
        /// </summary>
        public static ushort[] Words(ulong counter)
        {
            return new ushort[] { (ushort)(counter >> 48), (ushort)(counter >> 32), (ushort)(counter >> 16), (ushort)counter };
        }

        /// <summary>
        /// A master's read of wire addresses 0-3 from the server on port, or null when it can't read.
        /// </summary>
        public static ushort[] ReadServer(int port)
        {
            using (ModBusReader master = new ModBusReader())
            {
                master.IPAddress = IPAddress.Loopback;
                master.Port = port;
                master.SetReadBlock(new ModBusBlock[] { new ModBusBlock { Reference = 0, Length = 8 } });
                byte[] bytes = new byte[master.Length];
                try
                {
                    master.Connect();
                    master.Read(bytes);
                }
                catch (Exception)
                {
                    return null;
                }
                return Enumerable.Range(0, 4).Select(i => (ushort)((bytes[2 * i] << 8) | bytes[2 * i + 1])).ToArray();
            }
        }

        /// <summary>
        /// The program's entries in the Application log. Two threads that log at once can leave
        /// Mono's file log an empty entry, which throws when read; it is passed over.
        /// </summary>
        public static List<EventLogEntry> LogEntries()
        {
            List<EventLogEntry> entries = new List<EventLogEntry>();
            if (!EventLog.Exists("Application"))
                return entries;
            using (EventLog log = new EventLog("Application"))
            {
                for (int i = 0; i < log.Entries.Count; i++)
                {
                    try
                    {
                        EventLogEntry entry = log.Entries[i];
                        if (entry.Source == Source)
                            entries.Add(entry);
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
            }
            return entries;
        }

        public static string[] LogMessages()
        {
            return LogEntries().Select(e => e.Message).ToArray();
        }
    }

    /// <summary>
    /// A meter: the NModbus replacement serving a counter at 2885-2888.
    /// </summary>
    sealed class Meter : IDisposable
    {
        private readonly ModbusTcpSlave _slave;

        public Meter(ulong counter, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _slave = ModbusTcpSlave.CreateTcp(1, listener);
            _slave.DataStore = DataStoreFactory.CreateDefaultDataStore();
            ushort[] words = Support.Words(counter);
            for (int i = 0; i < 4; i++)
                _slave.DataStore.HoldingRegisters[2885 + 1 + i] = words[i];
            _slave.Listen();
        }

        public void Dispose()
        {
            _slave.Dispose();
        }
    }
}
