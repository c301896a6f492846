// Stands in for NModbus's Modbus TCP slave (the library is not served here): only what ModbusServer
// and the meter stand-in call.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Modbus.Device
{
    /// <summary>
    /// Accepts masters on a listener and answers each on a background thread of its own: function 3
    /// (read holding registers) from the DataStore, any other function with exception code 1.
    /// </summary>
    public class ModbusTcpSlave : ModbusSlave
    {
        private const byte ReadHoldingRegisters = 3;
        private const byte IllegalFunction = 1;

        private readonly TcpListener _listener;
        private readonly List<TcpClient> _masters = new List<TcpClient>();
        private bool _disposed;

        private ModbusTcpSlave(TcpListener listener)
        {
            _listener = listener;
        }

        /// <summary>
        /// The unit id is not checked: each answer repeats the unit id of its request.
        /// </summary>
        public static ModbusTcpSlave CreateTcp(byte unitId, TcpListener listener)
        {
            return new ModbusTcpSlave(listener);
        }

        /// <summary>
        /// The masters connected now.
        /// </summary>
        public TcpClient[] Masters
        {
            get
            {
                lock (_masters)
                {
                    return _masters.ToArray();
                }
            }
        }

        public override void Listen()
        {
            Thread accept = new Thread(Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient master = _listener.AcceptTcpClient();
                    lock (_masters)
                    {
                        if (_disposed)
                        {
                            master.Close();
                            return;
                        }
                        _masters.Add(master);
                    }
                    Thread serve = new Thread(() => Serve(master));
                    serve.IsBackground = true;
                    serve.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Answers the master's frames until it leaves, sends a frame that can't be answered, or
        /// the slave is disposed.
        /// </summary>
        private void Serve(TcpClient master)
        {
            try
            {
                NetworkStream stream = master.GetStream();
                // Transaction id (2), protocol id (2), length (2) and unit id (1), then the PDU.
                byte[] header = new byte[7];
                while (ReadFully(stream, header))
                {
                    byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    if (!ReadFully(stream, pdu))
                        break;
                    OnRequestReceived();

                    byte[] reply = Answer(pdu);
                    byte[] frame = new byte[header.Length + reply.Length];
                    Array.Copy(header, frame, header.Length);
                    frame[4] = (byte)((reply.Length + 1) >> 8);
                    frame[5] = (byte)(reply.Length + 1);
                    Array.Copy(reply, 0, frame, header.Length, reply.Length);
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception)
            {
                // The master left or was closed, or its frame could not be answered.
            }
            finally
            {
                lock (_masters)
                {
                    _masters.Remove(master);
                }
                master.Close();
            }
        }

        private byte[] Answer(byte[] pdu)
        {
            if (pdu[0] != ReadHoldingRegisters)
                return new byte[] { (byte)(pdu[0] | 0x80), IllegalFunction };

            int address = (pdu[1] << 8) | pdu[2];
            int count = (pdu[3] << 8) | pdu[4];
            byte[] reply = new byte[2 + 2 * count];
            reply[0] = ReadHoldingRegisters;
            reply[1] = (byte)(2 * count);
            lock (DataStore.SyncRoot)
            {
                for (int i = 0; i < count; i++)
                {
                    ushort value = DataStore.HoldingRegisters[address + 1 + i];
                    reply[2 + 2 * i] = (byte)(value >> 8);
                    reply[3 + 2 * i] = (byte)value;
                }
            }
            return reply;
        }

        private static bool ReadFully(NetworkStream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Stops accepting and closes the masters.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (_masters)
            {
                _disposed = true;
            }
            _listener.Stop();
            foreach (TcpClient master in Masters)
                master.Close();
        }
    }
}
