/*
 * Holds a version 3 memory map of a three-channel module as a 190-byte buffer and converts it to
 * and from the base class's properties. The byte-array constructor checks the length, copies the
 * bytes into the private buffer and decodes them with FromByteArray. ToByteArray writes the
 * properties back into that same buffer and stamps the checksum last. Bytes that no field maps
 * keep whatever was loaded. ToMMProperty turns the current properties into numbered rows for
 * display.
 */
using System;
using System.Collections.Generic;
using Xceed.Wpf.Toolkit;
using System.IO.Ports;

namespace Evvarix.MemoryMap
{
    /// <summary>
    /// Memory Map Version 3
    /// </summary>
    public class MM3Data : MMPILEDData
    {
        /// <summary>
        /// Stride between the drive blocks of successive channels; the PowerLimit conversion also
        /// uses it as its factor of ten.
        /// </summary>
        private const int OFFSET_DRIVE_PARAMS = 10;
        /// <summary>
        /// Stride between optical blocks; each block fills 24 of its 30 bytes, so channel 2 spans
        /// 160–183.
        /// </summary>
        private const int OFFSET_OPTICAL_PARAMS = 30;
        /// <summary>
        /// The byte constructor rejects any other length; the last mapped byte is 183, leaving
        /// 184–189 spare.
        /// </summary>
        public const int MEMORY_MAP_SIZE = 190;

        /// <summary>
        /// Sizes both parameter arrays, and ToByteArray writes it to byte 17 in place of the
        /// ChannelCount property.
        /// </summary>
        private const int ANZCHANNELS = 3;
        private const int VERSION = 3;

        public MM3Data() : base()
        {
            this.Version = VERSION;
            this.ChannelCount = ANZCHANNELS;
            this.Size = MEMORY_MAP_SIZE;

            // Row dictionary that every ToMMProperty call clears and reuses.
            this.d = new Dictionary<int, MMProperty>();
            this._buffer = new byte[MEMORY_MAP_SIZE];

            this.ChannelDriveParams = new DrivingParams[ANZCHANNELS];
            this.ChannelOpticalParams = new OpticalParams[ANZCHANNELS];
        }

        public MM3Data(byte[] buffer)
            : this()
        {
            // The length must match exactly; a null buffer throws when Length is read.
            if (buffer.Length != MEMORY_MAP_SIZE)
                throw new ArgumentOutOfRangeException("Buffer size invalid!");

            // Copying keeps the caller's array separate from the internal buffer, which
            // ToByteArray later rewrites and returns.
            buffer.CopyTo(this._buffer, 0);
            this.FromByteArray(ref this._buffer);
        }

        /// <summary>
        /// Reads every field from buf at fixed offsets. The stored checksum is taken as is and not
        /// compared with CalcChecksum. The channel loops use the array lengths (3), not the
        /// ChannelCount read from byte 17.
        /// </summary>
        public override void FromByteArray(ref byte[] buf)
        {
            this._Checksum = BitConverter.ToUInt16(buf, 0);
            this.Version = buf[2];
            this.SystemID = BitConverter.ToUInt16(buf, 3);
            this.BatchNr = BitConverter.ToUInt32(buf, 5);
            this.SerialNr = BitConverter.ToUInt32(buf, 9);
            // Bytes 13–14 hold a count of whole days after the reference date below; a count of 2
            // means two days later.
            ushort calDate = BitConverter.ToUInt16(buf, 0xD);

            DateTime dtRef = new DateTime(1899, 12, 30);
            TimeSpan ts = new TimeSpan(calDate, 0, 0, 0);
            Date = dtRef.Add(ts);

            this.SensorID = buf[15];
            this.Observer = buf[16];

            this.ChannelCount = buf[17]; 

            // Mired bounds are stored halved to fit a byte, so 150 reads as 300 and the largest
            // value is 510.
            this.MirekMin = (uint)buf[18] * 2;
            this.MirekMax = (uint)buf[19] * 2;

            this.LumenLimit = BitConverter.ToUInt16(buf, 20);
            // Stored in tenths; integer division drops the remainder, so a raw 1234 becomes 123.
            this.PowerLimit = (ushort)(BitConverter.ToUInt16(buf, 22)/OFFSET_DRIVE_PARAMS);
            this.Yb = BitConverter.ToUInt16(buf, 24);

            this.XNorm = buf[26];
            this.ZNorm = buf[27];

            this.TempCritical = buf[50];
            this.TempReduction = buf[51];
            this.TempOff = buf[52];
            
            // The NTC coefficients are whole numbers, written back by ToByteArray.
            this.NTCCoeff3 = BitConverter.ToInt16(buf, 53);
            this.NTCCoeff2 = BitConverter.ToInt16(buf, 55);
            this.NTCCoeff1 = BitConverter.ToInt16(buf, 57);
            this.NTCCoeff0 = BitConverter.ToInt16(buf, 59);

            // Each channel's 10-byte drive block starts at 70 + 10·c: current, Vf, VfpDeg, LEDCnt,
            // then a 16-bit power, with 4 spare bytes.
            int offset = OFFSET_DRIVE_PARAMS;

            for (int c = 0; c < this.ChannelDriveParams.Length; c++)
            {
                // Current is stored in units of 10 (byte 35 gives 350) and Vf in quarters (byte 13
                // gives 3.25).
                this.ChannelDriveParams[c].Current = buf[70+c*offset]*10u;
                this.ChannelDriveParams[c].Vf = (float)(buf[71 + c * offset]) / 4;
                this.ChannelDriveParams[c].VfpDeg = buf[72 + c * offset];
                this.ChannelDriveParams[c].LEDCnt = buf[73 + c * offset];
                // Power is stored in tenths: a raw 125 gives 12.5.
                this.ChannelDriveParams[c].Power = BitConverter.ToUInt16(buf, 74 + c * offset) / 10f;
            }

            offset = OFFSET_OPTICAL_PARAMS;

            // Each optical block holds twelve 16-bit values in order: the d triple, the k triple,
            // then the mA and Age triples.
            for (int c = 0; c < this.ChannelOpticalParams.Length; c++)
            {
                this.ChannelOpticalParams[c].dX = BitConverter.ToUInt16(buf, 100 + c * offset);
                this.ChannelOpticalParams[c].dY = BitConverter.ToUInt16(buf, 102 + c * offset);
                this.ChannelOpticalParams[c].dZ = BitConverter.ToUInt16(buf, 104 + c * offset);

                this.ChannelOpticalParams[c].kX = BitConverter.ToUInt16(buf, 106 + c * offset);
                this.ChannelOpticalParams[c].kY = BitConverter.ToUInt16(buf, 108 + c * offset);
                this.ChannelOpticalParams[c].kZ = BitConverter.ToUInt16(buf, 110 + c * offset);

                this.ChannelOpticalParams[c].dXmA = BitConverter.ToUInt16(buf, 112 + c *offset);
                this.ChannelOpticalParams[c].dYmA = BitConverter.ToUInt16(buf, 114 + c * offset);
                this.ChannelOpticalParams[c].dZmA = BitConverter.ToUInt16(buf, 116 + c * offset);

                this.ChannelOpticalParams[c].dXAge = BitConverter.ToUInt16(buf, 118 + c*offset);
                this.ChannelOpticalParams[c].dYAge = BitConverter.ToUInt16(buf, 120 + c * offset);
                this.ChannelOpticalParams[c].dZAge = BitConverter.ToUInt16(buf, 122 + c * offset);
            }

        }

        /// <summary>
        /// Rewrites the internal buffer in place and returns that same array, so later calls change
        /// what earlier callers hold. Unmapped bytes such as 28–49 and 61–69 keep their loaded
        /// values, or zero in a default-built map.
        /// </summary>
        public override byte[] ToByteArray()
        {
            this._buffer[2] = this.Version;
            CopyTo(ref this._buffer, 3, this.SystemID, false);
            CopyTo(ref this._buffer, 5, this.BatchNr, false);
            CopyTo(ref this._buffer, 9, this.SerialNr, false);

            DateTime dtRef = new DateTime(1899, 12, 30);
            TimeSpan ts = this.Date - dtRef;
            // Only whole days are stored, so any time of day in Date is lost.
            CopyTo(ref this._buffer, 13, (ushort)ts.Days, false);

            this._buffer[15] = this.SensorID;
            this._buffer[16] = this.Observer;

            this._buffer[17] = ANZCHANNELS;

            // Halving drops odd values: 301 is stored as 150 and reads back as 300.
            this._buffer[18] = (byte)(this.MirekMin/2);
            this._buffer[19] = (byte)(this.MirekMax / 2);

            CopyTo(ref this._buffer, 20, (ushort)this.LumenLimit, false);
            // Inverse of the read: a limit of 123 is stored as 1230.
            CopyTo(ref this._buffer, 22, (ushort)(this.PowerLimit*OFFSET_DRIVE_PARAMS), false);

            CopyTo(ref this._buffer, 24, this.Yb, false);

            this._buffer[26] = this.XNorm;
            this._buffer[27] = this.ZNorm;

            this._buffer[50] = this.TempCritical;
            this._buffer[51] = this.TempReduction;
            this._buffer[52] = this.TempOff;

            CopyTo(ref this._buffer, 53, (short)this.NTCCoeff3, false);
            CopyTo(ref this._buffer, 55, (short)this.NTCCoeff2, false);
            CopyTo(ref this._buffer, 57, (short)this.NTCCoeff1, false);
            CopyTo(ref this._buffer, 59, (short)this.NTCCoeff0, false);

            int offset = OFFSET_DRIVE_PARAMS;
            for (int c = 0; c < this.ChannelDriveParams.Length; c++)
            {
                // Inverse of FromByteArray's scaling; the division and casts truncate, so a
                // current of 355 reads back as 350.
                this._buffer[70+c*offset] = (byte)(this.ChannelDriveParams[c].Current/10);
                this._buffer[71 + c * offset] = (byte)(this.ChannelDriveParams[c].Vf*4);
                this._buffer[72 + c * offset] = this.ChannelDriveParams[c].VfpDeg;
                this._buffer[73 + c * offset] = this.ChannelDriveParams[c].LEDCnt;
                // A power of 12.57 is stored as 125 and reads back as 12.5.
                CopyTo(ref this._buffer, (74+c*offset), (ushort)(this.ChannelDriveParams[c].Power*10), false);
            }

            offset = OFFSET_OPTICAL_PARAMS;

            for (int c = 0; c < this.ChannelOpticalParams.Length; c++)
            {
                CopyTo(ref this._buffer, (100 + c * offset), this.ChannelOpticalParams[c].dX, false);
                CopyTo(ref this._buffer, (102 + c * offset), this.ChannelOpticalParams[c].dY, false);
                CopyTo(ref this._buffer, (104 + c * offset), this.ChannelOpticalParams[c].dZ, false);

                CopyTo(ref this._buffer, (106 + c * offset), this.ChannelOpticalParams[c].kX, false);
                CopyTo(ref this._buffer, (108 + c * offset), this.ChannelOpticalParams[c].kY, false);
                CopyTo(ref this._buffer, (110 + c * offset), this.ChannelOpticalParams[c].kZ, false);

                CopyTo(ref this._buffer, (112 + c * offset), this.ChannelOpticalParams[c].dXmA, false);
                CopyTo(ref this._buffer, (114 + c * offset), this.ChannelOpticalParams[c].dYmA, false);
                CopyTo(ref this._buffer, (116 + c * offset), this.ChannelOpticalParams[c].dZmA, false);

                CopyTo(ref this._buffer, (118 + c*offset), this.ChannelOpticalParams[c].dXAge, false);
                CopyTo(ref this._buffer, (120 + c * offset), this.ChannelOpticalParams[c].dYAge, false);
                CopyTo(ref this._buffer, (122 + c * offset), this.ChannelOpticalParams[c].dZAge, false);
            }
            
            
            this.setChecksum(0, true); // Checksum must be set with actual data
            return this._buffer;
        }

        /// <summary>
        /// Writes the checksum both to _Checksum and to bytes 0–1; with calcNew false the given
        /// value is stored unchanged.
        /// </summary>
        protected override void setChecksum(ushort value, bool calcNew)
        {
            ushort chk = value;
            if (calcNew)
            {
                chk = this.CalcChecksum();
            }
            this._Checksum = chk;
            CopyTo(ref this._buffer, 0, chk, false);
        }
        /// <summary>
        /// Sums bytes 2–189 of the internal buffer and skips the two checksum bytes, so the sum
        /// never includes itself. The largest possible sum, 188 × 255 = 47940, fits in a ushort
        /// without wrapping. It reads _buffer, so it reflects the last load or ToByteArray, not
        /// property changes made since.
        /// </summary>
        public override ushort CalcChecksum()
        {
            ushort chk = 0;
            for (int i = 2; i < this._buffer.Length; i++)
            {
                chk += this._buffer[i];
            }
            return chk;
        }

        /// <summary>
        /// Clears the shared dictionary, refills it and returns it, so a dictionary returned
        /// earlier changes too. Keys count up from 0 in display order, and single-text rows are
        /// section headers; with three channels there are 42 rows, keys 0–41. Only current, LED
        /// count and power are listed from each drive block, and only the d and k triples from each
        /// optical block.
        /// </summary>
        public override System.Collections.Generic.IDictionary<int, MMProperty> ToMMProperty()
        {
            int i = 0;
            this.d.Clear();

            this.d.Add(i++, new MMProperty("-> General Parameters"));
            this.d.Add(i++, new MMProperty("Checksum", this.Checksum.ToString()));
            this.d.Add(i++, new MMProperty("Version", this.Version.ToString()));
            this.d.Add(i++, new MMProperty("Size", this.Size.ToString()));
            this.d.Add(i++, new MMProperty("SystemID", this.SystemID.ToString()));
            this.d.Add(i++, new MMProperty("BatchNr", this.BatchNr.ToString()));
            this.d.Add(i++, new MMProperty("SerialNr", this.SerialNr.ToString()));
            this.d.Add(i++, new MMProperty("Date", this.Date.ToString("yyyy.MM.dd")));
            this.d.Add(i++, new MMProperty("SensorID", this.SensorID.ToString()));
            this.d.Add(i++, new MMProperty("Observer", this.Observer.ToString()));
            this.d.Add(i++, new MMProperty("ChannelCount", this.ChannelCount.ToString()));

            this.d.Add(i++, new MMProperty("-> Limiting Parameters"));
            this.d.Add(i++, new MMProperty("MirekMin / CCTMax", this.MirekMin.ToString(), this.CCTMax.ToString()));
            this.d.Add(i++, new MMProperty("MirekMax / CCTMin", this.MirekMax.ToString(), this.CCTMin.ToString()));
            this.d.Add(i++, new MMProperty("LumenLimit", this.LumenLimit.ToString()));
            this.d.Add(i++, new MMProperty("PowerLimit", this.PowerLimit.ToString()));

            this.d.Add(i++, new MMProperty("-> Normalization Parameters"));
            this.d.Add(i++, new MMProperty("Yb", this.Yb.ToString()));
            this.d.Add(i++, new MMProperty("XNorm", this.XNorm.ToString()));
            this.d.Add(i++, new MMProperty("ZNorm", this.ZNorm.ToString()));

            this.d.Add(i++, new MMProperty("-> Temperature Parameters"));
            this.d.Add(i++, new MMProperty("TempCritical", this.TempCritical.ToString()));
            this.d.Add(i++, new MMProperty("TempReduction", this.TempReduction.ToString()));
            this.d.Add(i++, new MMProperty("TempOff", this.TempOff.ToString()));
            this.d.Add(i++, new MMProperty("NTC-Coeff 3,2,1,0", 
                NTCCoeff3.ToString("0.00"), 
                NTCCoeff2.ToString("0.00"), 
                NTCCoeff1.ToString("0.00"), 
                NTCCoeff0.ToString("0.00")));
            
            this.d.Add(i++, new MMProperty("-> Driving Parameters"));
            for (int c = 0; c < this.ChannelDriveParams.Length; c++)
            {
                this.d.Add(i++, new MMProperty("Channel[" + c + "].Current", this.ChannelDriveParams[c].Current.ToString()));
                this.d.Add(i++, new MMProperty("Channel[" + c + "].LEDCnt", this.ChannelDriveParams[c].LEDCnt.ToString()));
                this.d.Add(i++, new MMProperty("Channel[" + c + "].Power", this.ChannelDriveParams[c].Power.ToString()));
            }

            this.d.Add(i++, new MMProperty("-> Optical Parameters"));
            for (int c = 0; c < this.ChannelOpticalParams.Length; c++)
            {
                this.d.Add(i++, new MMProperty("Channel[" + c + "].dX / dY / dZ",
                    this.ChannelOpticalParams[c].dX.ToString(),
                    this.ChannelOpticalParams[c].dY.ToString(),
                    this.ChannelOpticalParams[c].dZ.ToString()));

                this.d.Add(i++, new MMProperty("Channel[" + c + "].kX / kY / kZ",
                    this.ChannelOpticalParams[c].kX.ToString(),
                    this.ChannelOpticalParams[c].kY.ToString(),
                    this.ChannelOpticalParams[c].kZ.ToString()));
            }
            return this.d;
        }
    }
}
