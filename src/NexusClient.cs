/*
 * Polls a remote Modbus device, whose address and port come from app settings, and republishes its
 * reading through the local Modbus server. A dedicated thread reads one 8-byte block about once a
 * second and decodes it as a 64-bit value. The thread then splits that value into four 16-bit
 * words for ModbusServer.Registers and raises OnReadNexusClient. Start and Stop control the
 * thread. The ModBusReader is configured when the single instance is created.
 */
namespace Synolio.NexusModbus
{
    using System;
    using System.Diagnostics.Contracts;
    using System.Net;
    using System.Configuration;
    using System.Threading;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Diagnostics;

    public class NexusClient
    {
        private static NexusClient _instance;
        private ModBusReader _reader;
        /// <summary>
        /// MinValue makes the first pass of the loop sample immediately.
        /// </summary>
        private DateTime _lastSample = DateTime.MinValue;
        private Thread _readerThread;
        private bool _running = true;

        public static NexusClient Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NexusClient();
                }
                return _instance;
            }
        }

        private NexusClient()
        {
            DefineModbusReader();
        }

        private void DefineModbusReader()
        {
            ModBusBlock block = new ModBusBlock();
            // Eight bytes starting at register 2885, so Read requests four registers.
            block.Reference = 2885;
            block.Length = (ushort)Marshal.SizeOf(typeof(UInt64));

            _reader = new ModBusReader();
            // IPAddress.Parse throws if the setting is missing or malformed, and that exception
            // surfaces from the first Instance access. A missing port setting converts to 0.
            _reader.IPAddress = IPAddress.Parse(ConfigurationManager.AppSettings["nexusLoggerAddress"]);
            _reader.Port = Convert.ToInt32(ConfigurationManager.AppSettings["nexusLoggerPort"]);

            _reader.SetReadBlock(new ModBusBlock[] {block});            
        }

        private void Read()
        {
            try
            {
                while (_running)
                {
                    DateTime now = DateTime.UtcNow;

                    // The loop wakes every 100 ms, but a sample is taken only once more than a
                    // second has passed since the last attempt.
                    if ((now - _lastSample).TotalSeconds > 1)
                    {
                        if (_reader == null)
                            DefineModbusReader();

                        try
                        {
                            byte[] bytes = new byte[_reader.Length];

                            // Connection failures are only logged; the connection is tried again
                            // at the next sample.
                            if (!_reader.Connected)
                            {
                                try
                                {
                                    _reader.Connect();
                                }
                                catch (Exception e)
                                {
                                    Helper.WriteToLog(string.Format("Unable to connect to the Nexus Meter.\\nMessage: {0}\\nStack Trace:{1}", e.Message, e.StackTrace), EventLogEntryType.Error);
                                }
                            }

                            if (_reader.Connected)
                            {
                                _reader.Read(bytes);

                                ulong rwatthour = 0;
                                
                                using (MemoryStream ms = new MemoryStream(bytes))
                                {
                                    using (BinaryReader br = new BinaryReader(ms))
                                    {
                                        // The bytes arrive most significant first, and Swap.UInt64
                                        // reverses all eight, so wire bytes 00 00 00 00 00 01 00
                                        // 02 give 65538.
                                        rwatthour = Swap.UInt64(br.ReadUInt64());

                                        // The value is written out as 64 binary digits and cut
                                        // into four 16-bit words, a being the most significant;
                                        // 65538 gives a=0, b=0, c=1, d=2.
                                        string binRWArray = Convert.ToString((long)rwatthour, 2).PadLeft(64, '0');
                                        ushort a = Convert.ToUInt16(binRWArray.Substring(0, 16), 2);
                                        ushort b = Convert.ToUInt16(binRWArray.Substring(16, 16), 2);
                                        ushort c = Convert.ToUInt16(binRWArray.Substring(32, 16), 2);
                                        ushort d = Convert.ToUInt16(binRWArray.Substring(48, 16), 2);

                                        ModbusServer.Instance.Registers = new ushort[] { a, b, c, d };

                                        // The event is copied to a local first, so an unsubscribe
                                        // between the null check and the call cannot leave a null
                                        // handler.
                                        ModbusReadEventHandler handler = OnReadNexusClient;
                                        if (handler != null)
                                            handler(this, rwatthour);
                                    }
                                }
                            }
                        }
                        catch 
                        {                            
                        }                        

                        // The time is recorded whether or not the read succeeded, so a failing
                        // device is retried at most about once a second.
                        _lastSample = now;
                    }

                    // Stop's Interrupt is normally received during this sleep, and the loop then
                    // ends through the catch below.
                    Thread.Sleep(100);
                }
            }
            catch (ThreadInterruptedException)
            {
                _running = false;
            }
            catch (ThreadAbortException)
            {
                _running = false;
            }
            catch (Exception ex)
            {
                // After any other error the thread logs and ends; nothing in this class restarts
                // it.
                Helper.WriteToLog("Nexus Reader: " + ex.Message, EventLogEntryType.Error);
                Thread.Sleep(30);
            }
        }


        public event ModbusReadEventHandler OnReadNexusClient;

        /// <summary>
        /// Start the meter reader.
        /// </summary>
        public void Start()
        {
            // A Thread cannot be started twice, so Start must come after construction or after
            // Stop, which clears _readerThread.
            if (_readerThread == null)
            {
                _readerThread = new Thread(new ThreadStart(Read));
                _readerThread.Name = "NexusLogger Reader Thread";
            }

            _running = true;
            _readerThread.Start();
        }

        /// <summary>
        /// Stops the meter reader.
        /// </summary>
        public void Stop()
        {
            if (_readerThread != null)
            {
                _readerThread.Interrupt();
                // Waits up to 5 seconds, then drops the thread reference either way so the next
                // Start builds a new thread.
                _readerThread.Join(5000);
                _running = false;
                _readerThread = null;
            }
        }
    }
}
