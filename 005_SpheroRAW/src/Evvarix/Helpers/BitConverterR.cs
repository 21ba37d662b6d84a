using System;
using System.Linq;
using System.Text;

namespace Evvarix.Helpers
{
    /// <summary>
    /// Class can be used to convert little endian to big endian and vice versa
    /// Is needed, because Sphero API needs big endian, and c# is little endian
    /// </summary>
    class BitConverterR
    {
        // internal buffer, reused to reduce garbage collection
        private static byte[] _internalbuf = new byte[8];

        /// <summary>
        /// copy to internal buffer, then reverse the bytes
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="startindex"></param>
        /// <param name="size"></param>
        private static void getBytesReverse(byte[] buf, int startindex, int size)
        {
            // Byte i of the internal buffer takes byte size-1-i of the source, so the big-endian
            // input lands in little-endian order; with size 2 and source bytes 0x12 0x34, the
            // buffer holds 0x34 0x12 and reads back as 0x1234.
            for (int i = 0; i < size; i++)
                _internalbuf[i] = buf[startindex + size - i - 1];
        }
        
        /// <summary>
        /// reversed reading
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="startindex"></param>
        /// <returns></returns>
        public static UInt16 ToUInt16(byte[] buf, int startindex)
        {
            // The static buffer is shared by every reader, so two threads reading at once can mix
            // each other's bytes; callers must keep reads on one thread.
            getBytesReverse(buf, startindex, 2);
            // Only the first two buffer bytes are read, so leftovers from an earlier 8-byte read
            // do no harm.
            return BitConverter.ToUInt16(_internalbuf, 0);
        }
        public static UInt32 ToUInt32(byte[] buf, int startindex) 
        {
            getBytesReverse(buf, startindex, 4);
            return BitConverter.ToUInt32(_internalbuf, 0);
        }
        public static UInt64 ToUInt64(byte[] buf, int startindex) 
        {
            // Needs eight bytes from startindex onward; a shorter source throws
            // IndexOutOfRangeException while copying.
            getBytesReverse(buf, startindex, 8);
            return BitConverter.ToUInt64(_internalbuf, 0);
        }
        public static Int16 ToInt16(byte[] buf, int startindex) 
        {
            getBytesReverse(buf, startindex, 2);
            return BitConverter.ToInt16(_internalbuf, 0);
        }
        public static Int32 ToInt32(byte[] buf, int startindex) 
        {
            getBytesReverse(buf, startindex, 4);
            return BitConverter.ToInt32(_internalbuf, 0);
        }
        public static Int64 ToInt64(byte[] buf, int startindex) 
        {
            getBytesReverse(buf, startindex, 8);
            return BitConverter.ToInt64(_internalbuf, 0);
        }

        /// <summary>
        /// reversed writing
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static byte[] GetBytes(UInt16 val)
        {
            // BitConverter gives the machine's byte order, and the reverse below turns it into
            // big-endian only where that order is little-endian.
            byte[] buf = BitConverter.GetBytes(val);
            // For 0x1234 the result is 0x12 0x34, high byte first, which is the order the ball
            // expects.
            Array.Reverse(buf);
            return buf;
        }
        public static byte[] GetBytes(UInt32 val)
        {
            byte[] buf = BitConverter.GetBytes(val);
            Array.Reverse(buf);
            return buf;
        }
        public static byte[] GetBytes(UInt64 val)
        {
            byte[] buf = BitConverter.GetBytes(val);
            Array.Reverse(buf);
            return buf;
        }
        public static byte[] GetBytes(Int16 val)
        {
            byte[] buf = BitConverter.GetBytes(val);
            Array.Reverse(buf);
            return buf;
        }
        public static byte[] GetBytes(Int32 val)
        {
            byte[] buf = BitConverter.GetBytes(val);
            Array.Reverse(buf);
            return buf;
        }
        public static byte[] GetBytes(Int64 val)
        {
            byte[] buf = BitConverter.GetBytes(val);
            Array.Reverse(buf);
            return buf;
        }
    }
}
