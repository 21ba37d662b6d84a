using System;

namespace BelvaBex
{
    /// <summary>
    /// Defines the data structure used to hold a data
    /// packet to/from ZigBee USB Stick
    /// Length: 30 Bytes
    /// </summary> 
    struct ZBCalibrationData
    {
        private const int FADETIME = 200; // 2 seconds

        public const int DEFAULT_MODULENR = 0;		// if the module-nr is flexible for a certain command and there's no special module-nr that has to be used, use this one!

        /// <summary>
        /// On the wire the frame is laid out as: 0 = 0x02, 1 = command, 2 = module, 3..27 payload,
        /// 28 = CRC, 29 = 0x03.
        /// </summary>
        private byte byStart;                       // 0. byte
        public ZBCommand byCmd;                     // 1. byte
        public byte ModuleNr;                       // 2. byte
        public byte[] data;                         // 3. - 28. byte, max.: 26 Bytes
        private byte byCRC;                         // 28. byte
        private byte byStop;                        // 29. byte

        public byte bytes2send;                     // after 'ToByteArray' cast, this property contains the nr of filled bytes in the bytearray  /-+-/
        public byte[] byArrBuffer;                  // after 'ToByteArray' cast, this property contains the bytearray  /-+-/

        public const int BUFFERSIZE_SERIAL2USB = 30;// arraylenght (->standard msg-length)

        /// <summary>
        /// Generates a calibration frame using the passed parameters.
        /// Data-by-reference-copying is avoided by using iteration.
        /// </summary>
        public static ZBCalibrationData NewFrame(ZBCommand cmd, byte[] data)
        {
            // The payload is copied element by element, so later changes to the caller's array do
            // not reach the frame. With null data the field stays null and the payload bytes go
            // out as zeros.
            ZBCalibrationData frame = new ZBCalibrationData();
            frame.byStart = 0x02;
            frame.byCmd = cmd;
            frame.ModuleNr = 0;     // always use alias, if known, instead of ModuleNr!

            if (data != null)
            {
                frame.data = new byte[data.Length];
                for (int i = 0; i < data.Length; i++)
                    frame.data[i] = data[i]; // data-copying
            }

            frame.byStop = 0x03;
            return frame;
            
        }

        /// <summary>
        /// Returns the calibration frame as an array of bytes,
        /// to be able to send it via USB (with USB-UART-Converter)
        /// </summary>
        public byte[] ToByteArray()
        {
            // This mutates the struct. Called on a copy (a value returned from a property, or a
            // readonly field), byArrBuffer and bytes2send are set only on that copy.
            byArrBuffer = new byte[BUFFERSIZE_SERIAL2USB];   // one frame on the USB-line is a minimum of 30 Byte!

            byArrBuffer[0] = byStart;
            byArrBuffer[1] = (byte)byCmd;
            byArrBuffer[2] = ModuleNr;
            byArrBuffer[29] = byStop;

            if (data != null)
            {
                // At most 25 payload bytes fit. A 26th byte is overwritten by the CRC, a 27th
                // replaces the stop byte written above, and more than 27 throws
                // IndexOutOfRangeException.
                for (int i = 0; i < data.Length; i++)
                    byArrBuffer[i + 3] = data[i];
            }

            // The CRC must come after every other byte is in place. It covers bytes 1..27, leaving
            // out the start byte and the stop byte.
            byArrBuffer[28] = calcCRC(28);                    // HERE USE 28 -> last bytetoken pos

            bytes2send = BUFFERSIZE_SERIAL2USB;
            return byArrBuffer;
        }

        // bytewise counting, not slipping cast. See documentation
        // "Link Layer Specification" section ... for further information
        private byte calcCRC(int end)
        {
            // This is a reflected CRC-8 with start value 0 and polynomial 0x8C, processing each
            // byte least significant bit first. The halving with & 0xFF acts as a logical right
            // shift because the values are never negative. For example, the single byte 0x01 from
            // crc = 0 gives 0x5E.
            int bit;
            int crc = 0;

            for (int i = 1; i < end; i += 1)
            {
                int _byte = byArrBuffer[i];

                for (int j = 0; j < 8; j += 1)
                {
                    bit = 1 & (_byte ^ crc);
                    crc = (crc / 2) & 0xFF;
                    _byte = (_byte / 2) & 0xFF;

                    if (bit != 0)
                    {
                        crc ^= 0x8C;
                    }
                }
            }
            byCRC = (byte)crc;
            return byCRC;
        }
    }

    public struct SensorData
    {
        public int ID; 
        public double C0;
        public double C1;
        public double C2;
        public double C3;
        public SensorComponent sensorType;

        public SensorData(int id, double c0, double c1, double c2, double c3, SensorComponent sensor)
        {
            this.ID = id;
            this.C0 = c0;
            this.C1 = c1;
            this.C2 = c2;
            this.C3 = c3;
            this.sensorType = sensor;
        }
    }
}
