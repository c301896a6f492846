/*
 * Reads holding registers from a remote Modbus TCP device. Connect opens a socket with 10-second
 * send and receive timeouts, then wraps it in a binary reader for replies and a memory-backed
 * writer for requests. Read sends one Read Holding Registers request for each configured block and
 * copies each reply's data bytes into the caller's buffer, one block after another. SetReadBlock
 * must be called before Read, and the buffer must hold at least Length bytes. Disconnect, which
 * Dispose also calls, closes the writer, the reader, both streams and the socket.
 */
namespace Synolio.NexusModbus
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.IO;
    using System.Diagnostics;
    using System.Threading;

    /// <summary>
    /// This class acts as a ModBus reading mechanism for reading a MODBUS device.
    /// </summary>
    public class ModBusReader : IDisposable
    {
        private IPAddress _ipAddress;
        private int _port;
        private byte _unit;
        private ushort _transaction;
        private Socket _socket;
        private BinaryReader _binReader;
        private BinaryWriter _binWriter;
        private NetworkStream _stream;
        private MemoryStream _memoryStream;
        /// <summary>
        /// Block lengths count bytes, not registers; Read requests Length / 2 registers for each
        /// block.
        /// </summary>
        private ModBusBlock[] _readBlocks;

        public ModBusReader()
        {
            _readBlocks = null;
            _transaction = 0;
            // Unit 1 is the default identifier placed in every request header.
            _unit = 1;
        }

        public byte Unit
        {
            get
            {
                return _unit;
            }
            set
            {
                _unit = value;
            }
        }

        public IPAddress IPAddress
        {
            get
            {
                return _ipAddress;
            }
            set
            {
                _ipAddress = value;
            }
        }

        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }
        public void SetReadBlock(ModBusBlock[] blocks)
        {
            _readBlocks = blocks;
        }

        /// <summary>
        /// The total byte count of all blocks is the buffer size Read needs. The ushort sum wraps
        /// past 65535, and a null block list gives 0.
        /// </summary>
        [CLSCompliant(false)]
        public ushort Length
        {
            get
            {
                ushort length = 0;

                if (_readBlocks == null)
                    return 0;

                foreach (ModBusBlock block in _readBlocks)
                    length += block.Length;

                return length;
            }
        }

        public bool Connected
        {
            get
            {
                if (_socket == null)
                    return false;
                
                // The reader exists only after Connect has opened the socket, so a true result
                // also means the streams are ready.
                return (_socket.Connected && _binReader != null);
            }
        }

        public void Connect()
        {
            // Reconnecting first releases the previous socket and streams.
            if (_socket != null)
                Disconnect();

            IPEndPoint endPoint = new IPEndPoint(_ipAddress, _port);

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 10000);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10000);

            // Socket.Connect throws on refusal or timeout; the exception goes to the caller, and
            // no streams are created.
            _socket.Connect(endPoint);

            if (_socket.Connected)
            {
                _stream = new NetworkStream(_socket);
                _binReader = new BinaryReader(_stream);

                // Each request is composed in this memory stream and sent with a single write to
                // the network stream.
                _memoryStream = new MemoryStream();
                _binWriter = new BinaryWriter(_memoryStream);
            }
        }

        public void Disconnect()
        {
            try
            {
                if (_binWriter != null)
                {
                    _binWriter.Close();
                    _binWriter = null;
                }

                if (_memoryStream != null)
                {
                    _memoryStream.Close();
                    _memoryStream = null;
                }

                if (_binReader != null)
                {
                    _binReader.Close();
                    _binReader = null;
                }

                if (_stream != null)
                {
                    _stream.Close();
                    _stream = null;
                }

                if (_socket != null)
                {
                    if (_socket.Connected)
                        _socket.Shutdown(SocketShutdown.Both);
                    _socket.Close();
                    if (_socket.Connected) Helper.WriteToLog("ModBusReader.Disconnect: Socket is still open", EventLogEntryType.Information);
                    _socket = null;
                }
            }
            catch (ThreadInterruptedException)
            {
                // An interrupt is rethrown so the interrupted thread can stop; any other failure
                // is only logged.
                throw;
            }
            catch (Exception e)
            {
                Helper.WriteToLog("ModBusReader.Disconnect: " + e.Message, EventLogEntryType.Error);
            }
        }

        public void Read(byte[] buffer)
        {
            int bufferIndex = 0;

            // Blocks with zero length are skipped and take no space in the buffer.
            foreach (ModBusBlock block in _readBlocks)
            {
                // Reading requires that the length is not 0!
                if (block.Length > 0)
                {
                    // The MBAP header goes out big-endian through Swap: transaction id, protocol
                    // id 0, then length 6, which counts the unit byte, the function code and the
                    // four PDU bytes that follow.
                    _binWriter.Write(Swap.UInt16(_transaction));
                    // The ushort counter wraps from 65535 back to 0.
                    _transaction++;

                    _binWriter.Write((ushort)0);
                    _binWriter.Write(Swap.UInt16(6)); // Length
                    _binWriter.Write(_unit); 
                    _binWriter.Write(ModbusServer.ReadHoldingRegisters);
                    _binWriter.Write(Swap.UInt16(block.Reference));
                    // Length is in bytes, so an 8-byte block requests a quantity of 4 registers,
                    // and the whole request is 12 bytes.
                    _binWriter.Write(Swap.UInt16((ushort)(block.Length / 2)));

                    _binWriter.Flush();

                    _stream.Write(_memoryStream.GetBuffer(), 0, (int)_memoryStream.Length);
                    // Rewinding lets the next request overwrite this one. Every request is exactly
                    // 12 bytes, so the stream's length stays 12 and no stale bytes are sent.
                    _memoryStream.Seek(0, SeekOrigin.Begin);

                    // The reply header is consumed but not compared with the request.
                    _binReader.ReadUInt16(); // Transaction identifier
                    _binReader.ReadUInt16(); // Protocol identifier
                    _binReader.ReadUInt16(); // Length

                    _binReader.ReadByte(); // Unit identifier
                    byte functionCode = _binReader.ReadByte();

                    switch (functionCode)
                    {
                        case ModbusServer.ReadHoldingRegisters:
                            byte byteCount = _binReader.ReadByte();
                            // ReadBytes waits for every byte of a reply that arrives in parts.
                            Array.Copy(_binReader.ReadBytes(byteCount), 0, buffer, bufferIndex, byteCount);
                            break;
                        // 131 is 0x80 | 3, the Modbus exception reply to Read Holding Registers;
                        // the byte after it is the exception code.
                        case 131:                            
                            byte error = _binReader.ReadByte();

                            throw new ModBusException("Invalid request, Exception code: " + error, error);
                        default:
                            // Any other function code is reported with error code 0.
                            throw new ModBusException("Invalid protocol", 0);
                    }

                    // The offset moves by the block's configured length, not by the reply's byte
                    // count, so blocks of 8 and 4 bytes land at offsets 0 and 8.
                    bufferIndex += block.Length;
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Disconnect();
        }
        #endregion
    }
}
