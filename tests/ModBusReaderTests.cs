/*
 * Drives ModBusReader against a one-connection fake device on a loopback port, which records each
 * 12-byte request and answers with a canned frame sent in two writes. The tests check the request
 * bytes, where reply data lands in the buffer, and which ModBusException a bad reply raises.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Synolio.NexusModbus.Tests
{
    public class ModBusReaderTests
    {
        /// <summary>
        /// A reply frame of unit 1 with the given function code and data.
        /// </summary>
        private static byte[] Frame(byte function, params byte[] data)
        {
            // Bytes 4-5 give the length of what follows: unit id, function and data. Frame(3, 2,
            // 0xB1, 0xB2) is 11 bytes with length 5.
            byte[] frame = new byte[8 + data.Length];
            frame[5] = (byte)(2 + data.Length);
            frame[6] = 1;
            frame[7] = function;
            Array.Copy(data, 0, frame, 8, data.Length);
            return frame;
        }

        /// <summary>
        /// Reads the blocks into buffer from a device on this machine that answers each 12-byte
        /// request with the next reply, sent in two parts; returns the requests.
        /// </summary>
        private static List<byte[]> Read(ModBusBlock[] blocks, byte[] buffer, params byte[][] replies)
        {
            List<byte[]> requests = new List<byte[]>();
            TcpListener device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            Thread answer = new Thread(() =>
            {
                try
                {
                    using (TcpClient master = device.AcceptTcpClient())
                    {
                        NetworkStream stream = master.GetStream();
                        foreach (byte[] reply in replies)
                        {
                            byte[] request = new byte[12];
                            // A request is a 7-byte header plus a 5-byte read PDU, so exactly 12
                            // bytes are gathered before answering.
                            for (int read = 0; read < 12; )
                                read += stream.Read(request, read, 12 - read);
                            lock (requests)
                                requests.Add(request);
                            // Holding back the last two bytes for 100 ms makes the reader wait for
                            // the whole frame rather than trust a single read.
                            stream.Write(reply, 0, reply.Length - 2);
                            Thread.Sleep(100);
                            stream.Write(reply, reply.Length - 2, 2);
                        }
                        Thread.Sleep(500);
                    }
                }
                catch (Exception)
                {
                }
            });
            answer.IsBackground = true;
            answer.Start();

            try
            {
                using (ModBusReader reader = new ModBusReader())
                {
                    reader.IPAddress = IPAddress.Loopback;
                    reader.Port = ((IPEndPoint)device.LocalEndpoint).Port;
                    reader.SetReadBlock(blocks);
                    reader.Connect();
                    reader.Read(buffer);
                }
            }
            finally
            {
                device.Stop();
            }
            return requests;
        }

        [Fact]
        public void SendsOneRequestPerNonEmptyBlockAndCopiesTheDataInBlockOrder()
        {
            ModBusBlock[] blocks = new ModBusBlock[]
            {
                new ModBusBlock { Reference = 2885, Length = 4 },
                new ModBusBlock { Reference = 100, Length = 0 },
                new ModBusBlock { Reference = 10, Length = 2 }
            };
            byte[] buffer = new byte[6];

            // Lengths count bytes: 4 at 2885 become a read of 2 registers, the empty block sends
            // nothing, 2 at 10 become 1 register, and the data fills the buffer back to back.
            List<byte[]> requests = Read(blocks, buffer, Frame(3, 4, 0xA1, 0xA2, 0xA3, 0xA4), Frame(3, 2, 0xB1, 0xB2));

            Assert.Equal(new byte[] { 0xA1, 0xA2, 0xA3, 0xA4, 0xB1, 0xB2 }, buffer);
            Assert.Equal(2, requests.Count);
            // Transaction 0, length 6, unit 1, function 3, address 0x0B45 (2885), count 2.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 6, 1, 3, 0x0B, 0x45, 0, 2 }, requests[0]);
            // Transaction id 1, address 10, count 1.
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 6, 1, 3, 0, 10, 0, 1 }, requests[1]);
        }

        [Fact]
        public void AnExceptionReplyThrowsItsCode()
        {
            // 0x83 is function 3 with its high bit set, the exception form; its data byte 2 comes
            // back as Error.
            ModBusException e = Assert.Throws<ModBusException>(() => Read(new ModBusBlock[] { new ModBusBlock { Reference = 2885, Length = 8 } }, new byte[8], Frame(0x83, 2)));

            Assert.Equal(2, e.Error);
        }

        [Fact]
        public void AnyOtherFunctionCodeThrowsInvalidProtocol()
        {
            // Function 4 is neither 3 nor an exception reply, so it is refused even though the
            // byte count fits.
            ModBusException e = Assert.Throws<ModBusException>(() => Read(new ModBusBlock[] { new ModBusBlock { Reference = 2885, Length = 8 } }, new byte[8], Frame(4, 8, 0, 0, 0, 0, 0, 0, 0, 0)));

            Assert.Equal("Invalid protocol", e.Message);
            Assert.Equal(0, e.Error);
        }
    }
}
