/*
 * Byte-order helpers that pair with BinaryReader and BinaryWriter, which use little-endian order,
 * to produce and read the big-endian Modbus fields. Each method rearranges the bytes of its
 * by-value argument through an unsafe pointer and returns that copy, so the caller's variable is
 * left unchanged.
 */
namespace Synolio.NexusModbus
{
    using System;

    public sealed class Swap
    {
        /// <summary>
        /// The class has only static members, so it is never instantiated.
        /// </summary>
        private Swap()
        {
        }

        public static int Int32(int number)
        {
            unsafe
            {
                byte* pNum = (byte*)(&number);
                // Bytes 0 and 3 trade places, then bytes 1 and 2, so 0x11223344 becomes
                // 0x44332211.
                byte temp = *(pNum + 3);
                *(pNum + 3) = *pNum;
                *(pNum) = temp;
                temp = *(pNum + 2);
                *(pNum + 2) = *(pNum + 1);
                *(pNum + 1) = temp;
            }
            return number;
        }

        [CLSCompliant(false)]
        public static ulong UInt64(ulong number)
        {
            unsafe
            {
                uint* pNum = (uint*)(&number);
                // Swapping the two 32-bit halves and reversing each one reverses all eight bytes,
                // so 0x0102030405060708 becomes 0x0807060504030201.
                uint temp = Swap.UInt32(*(pNum));
                *(pNum) = Swap.UInt32(*(pNum + 1));
                *(pNum + 1) = temp;
            }

            return number;
        }

        [CLSCompliant(false)]
        public static uint UInt32(uint number)
        {
            unsafe
            {
                byte* pNum = (byte*)(&number);
                byte temp = *(pNum + 3);
                *(pNum + 3) = *pNum;
                *(pNum) = temp;
                temp = *(pNum + 2);
                *(pNum + 2) = *(pNum + 1);
                *(pNum + 1) = temp;
            }
            return number;
        }

        public static float Single(float number)
        {
            unsafe
            {
                byte* pNum = (byte*)(&number);
                byte temp = *(pNum + 3);
                *(pNum + 3) = *pNum;
                *(pNum) = temp;
                temp = *(pNum + 2);
                *(pNum + 2) = *(pNum + 1);
                *(pNum + 1) = temp;
            }
            return number;
        }

        public static short Int16(short number)
        {
            unsafe
            {
                byte* pNum = (byte*)(&number);
                byte temp = *(pNum + 1);
                *(pNum + 1) = *pNum;
                *(pNum) = temp;
            }
            return number;
        }
        [CLSCompliant(false)]
        public static ushort UInt16(ushort number)
        {
            unsafe
            {
                byte* pNum = (byte*)(&number);
                // 0x1234 becomes 0x3412; ModBusReader uses this to put transaction ids, references
                // and counts in network order.
                byte temp = *(pNum + 1);
                *(pNum + 1) = *pNum;
                *(pNum) = temp;
            }
            return number;
        }
    }
}
