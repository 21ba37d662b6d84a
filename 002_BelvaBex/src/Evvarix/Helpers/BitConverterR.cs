/*
 * Reads signed and unsigned 16, 32 and 64-bit integers from a byte array in reverse byte order.
 * Each method copies its 2, 4 or 8 bytes reversed into one shared static buffer, then converts
 * that buffer with BitConverter from offset 0, so on a little-endian host the bytes are read as
 * big-endian.
 */
using System;

namespace Evvarix.Helpers
{
    class BitConverterR
    {
        /// <summary>
        /// Eight bytes fit the widest read, and every method refills this same buffer, so each call
        /// overwrites the bytes of the one before.
        /// </summary>
        private static byte[] _internalbuf = new byte[8];

        private static void getBytesReverse(byte[] buf, int startindex, int size)
        {
            for (int a = 0; a < size; a++)
            {
                // Example: buf {0x12, 0x34} with startindex 0 and size 2 becomes {0x34, 0x12},
                // which ToUInt16 reads as 0x1234 on a little-endian host.
                _internalbuf[a] = buf[startindex + size - a - 1];
            }
        }
        public static ushort ToUInt16(byte[] buf, int startindex)
        {
            getBytesReverse(buf, startindex, 2);
            return BitConverter.ToUInt16(_internalbuf, 0);
        }
        public static uint ToUInt32(byte[] buf, int startindex)
        {
            getBytesReverse(buf, startindex, 4);
            return BitConverter.ToUInt32(_internalbuf, 0);            
        }
        public static ulong ToUInt64(byte[] buf, int startindex)
        {
            getBytesReverse(buf, startindex, 8);
            return BitConverter.ToUInt64(_internalbuf, 0);
        }
        public static short ToInt16(byte[] buf, int startindex)
        {
            getBytesReverse(buf, startindex, 2);
            return BitConverter.ToInt16(_internalbuf, 0);
        }
        public static int ToInt32(byte[] buf, int startindex)
        {
            getBytesReverse(buf, startindex, 4);
            return BitConverter.ToInt32(_internalbuf, 0);
        }
        public static long ToInt64(byte[] buf, int startindex)
        {
            getBytesReverse(buf, startindex, 8);
            return BitConverter.ToInt64(_internalbuf, 0);
        }
    }
}
