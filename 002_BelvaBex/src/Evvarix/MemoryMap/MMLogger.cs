/*
 * Holds the 256-byte memory map of a three-channel LED module (version 2 layout) and converts
 * between its raw bytes and typed properties. MM2Data.FromByteArray decodes the buffer into the
 * properties, and ToByteArray encodes them back into the same buffer and stamps a 16-bit checksum
 * into bytes 0–1. ImportFromFile reads a file into the buffer, decodes it and rejects it on a
 * checksum mismatch. Export writes three files: a readable name/value list built from
 * ToMMProperty, a raw .bin copy and a per-byte hex/decimal dump. Range checks in the property
 * setters run during decoding too, so an out-of-range byte makes FromByteArray throw partway
 * through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evvarix.MemoryMap
{
    /// <summary>
    /// A labelled entry for display and export: one name with one or more value strings, such as
    /// the three components dX/dY/dZ on one line.
    /// </summary>
    public class MMProperty
    {
        public string Name;
        public string[] Value;
        /// <summary>
        /// _displaydata becomes Value as given; passing no strings leaves an empty array, which
        /// ToMMProperty uses for "-&gt;" section headings.
        /// </summary>
        public MMProperty(string _name, params string[] _displaydata)
        {
            Value = _displaydata;
            Name = _name;
        }
    }

    /// <summary>
    /// Per-channel drive settings. Because this is a struct, the decode and encode loops change it
    /// in place through array indexing (ChannelDriveParams[i].Vf = ...); a copy taken into a local
    /// would not write back.
    /// </summary>
    public struct DrivingParams
    {
        public uint Current;
        private float _Vf;
        public float Vf
        {
            get { return _Vf; }
            // Accepts 0..63 inclusive. Decoding stores byte/4, so a stored byte of 253 or more
            // (253/4 = 63.25) throws.
            set
            {
                if (value >= 0 && value <= 63)
                {
                    _Vf = value;
                }
                else
                {
                   throw new ArgumentOutOfRangeException("Vf not valid!"); 
                }
            }
        }
        public byte VfpDeg;
        public byte LEDCnt;
        private double _Power;
        public double Power
        {
            get { return _Power; }
            // Accepts 0..6500; decoding stores byte/10, at most 25.5, so decoding never trips this
            // check.
            set
            {
                if (value >= 0 && value <= 6500)
                {
                    _Power = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Power not valid!"); 
                }
            }
        }
        
    }

    /// <summary>
    /// Base for memory-map images: subclasses own the byte layout, and this class supplies byte
    /// copying, comparison, file export/import and buffer clearing over the shared _buffer.
    /// </summary>
    public abstract class MMData : IComparable
    {
        /// <summary>
        /// The raw image. A subclass must allocate it (MM2Data uses 256 bytes) before
        /// ImportFromFile, ClearBuffer or CompareTo run.
        /// </summary>
        public byte[] _buffer;
        public byte Version;
        public uint Size;
        protected ushort _Checksum;
        #region Accessors
        /// <summary>
        /// Read-only view of one raw byte, widened to int.
        /// </summary>
        public int this[int pos]
        {
            get { return _buffer[pos]; }
        }
        public UInt16 Checksum
        {
            get { return _Checksum; }
            // Writes the given value as-is into the field and bytes 0–1 without recomputing it;
            // ToByteArray uses setChecksum(0, true) to recompute instead.
            set { setChecksum(value, false); }
        }
        #endregion

        #region Methoden

        public abstract void FromByteArray(ref byte[] buf);
        public abstract byte[] ToByteArray();
        public abstract UInt16 CalcChecksum();
        public abstract IDictionary<int, MMProperty> ToMMProperty();
        protected abstract void setChecksum(UInt16 value, bool calcNew);

        #region Static methods
        /// <summary>
        /// Copies b into buffer from startindex; with reverse the bytes land back to front, e.g.
        /// {1,2,3,4} at 9 gives buffer[9..12] = {4,3,2,1}. The buffer must have room for b.Length
        /// bytes.
        /// </summary>
        public static void CopyTo(ref byte[] buffer, int startindex, byte[] b, bool reverse = false)
        {
            for (int i = 0; i < b.Length; i++)
            {
                if (reverse)
                    buffer[startindex + (b.Length - 1 - i)] = b[i];
                else
                    buffer[startindex + i] = b[i];

            }
        }
        /// <summary>
        /// The numeric overloads split the value with BitConverter, so without reverse the bytes
        /// follow the machine's byte order (low byte first on little-endian hosts).
        /// </summary>
        public static void CopyTo(ref byte[] buffer, int startindex, UInt16 param, bool reverse = false)
        {
            byte[] b = BitConverter.GetBytes(param);
            CopyTo(ref buffer, startindex, b, reverse);
        }
        public static void CopyTo(ref byte[] buffer, int startindex, UInt32 param, bool reverse = false)
        {
            byte[] b = BitConverter.GetBytes(param);
            CopyTo(ref buffer, startindex, b, reverse);
        }
        public static void CopyTo(ref byte[] buffer, int startindex, UInt64 param, bool reverse = false)
        {
            byte[] b = BitConverter.GetBytes(param);
            CopyTo(ref buffer, startindex, b, reverse);
        }
        public static void CopyTo(ref byte[] buffer, int startindex, Int16 param, bool reverse = false)
        {
            byte[] b = BitConverter.GetBytes(param);
            CopyTo(ref buffer, startindex, b, reverse);
        }
        public static void CopyTo(ref byte[] buffer, int startindex, Int32 param, bool reverse = false)
        {
            byte[] b = BitConverter.GetBytes(param);
            CopyTo(ref buffer, startindex, b, reverse);
        }
        public static void CopyTo(ref byte[] buffer, int startindex, Int64 param, bool reverse = false)
        {
            byte[] b = BitConverter.GetBytes(param);
            CopyTo(ref buffer, startindex, b, reverse);
        }
        #endregion

        /// <summary>
        /// Returns -1 when the buffer lengths differ, otherwise the index of the first differing
        /// byte, or 0 when every byte matches.
        /// </summary>
        public int CompareTo(object other)
        {
            if (this._buffer.Length != (other as MMData)._buffer.Length) return -1;
            for (int i = 0; i < this._buffer.Length; i++)
            {
                if (this._buffer[i] != (other as MMData)._buffer[i])
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes a text listing, then a .bin copy of _buffer, then a "_1.txt" byte dump, all
        /// derived from pathfname.
        /// </summary>
        public virtual void Export(string pathfname)
        {
            using (StreamWriter fs = new StreamWriter(pathfname))
            {
                IDictionary<int, MMProperty> s = this.ToMMProperty();
                // Walks keys 0..Count-1, which relies on ToMMProperty numbering its entries
                // consecutively from 0.
                for (int i = 0; i < s.Count; i++)
                {
                    // Entries whose name starts with "->" are section headings and are left out of
                    // the text file.
                    if (!s[i].Name.StartsWith("->"))
                    {
                        StringBuilder str = new StringBuilder(string.Format("{0:40} = ", s[i].Name));
                        for (int j = 0; j < s[i].Value.Length; j++)
                        {
                            // Each value is followed by "; ", so a three-value entry reads like
                            // "a; b; c; ".
                            str.Append(s[i].Value[j] + "; ");
                        }
                        fs.WriteLine(str.ToString());
                    }
                }
            }
            // *.bin File schreiben für Vergleichszwecke
            const FileMode binmode = FileMode.Create;
            FileInfo info = new FileInfo(pathfname);
            // The .bin name swaps the extension, or appends ".bin" when there is none: "map.txt"
            // becomes "map.bin".
            StringBuilder p = new StringBuilder(info.FullName);
            if (info.Extension.Length > 0)
                p.Replace(info.Extension, ".bin");
            else
                p.Append(".bin");
            using (BinaryWriter fs = new BinaryWriter(File.Open(p.ToString(), binmode)))
            {
                // FileMode.Create truncates the file, so seeking to the end still starts writing
                // at offset 0.
                fs.Seek(0, SeekOrigin.End);
                fs.Write(_buffer);
            }
            // "map.bin" becomes "map_1.txt", the dump file.
            p.Replace(".bin", "_1.txt");
            using (StreamWriter fs = new StreamWriter(File.Open(p.ToString(), binmode)))
            {
                fs.WriteLine("************************************************************");

                for (int i = 0; i < _buffer.Length; i++)
                {
                    // One line per byte: index padded to 3 characters, then the value in two-digit
                    // hex and in decimal, e.g. byte 16 holding 200 gives "16 :\t 0xC8 \t 200".
                    fs.WriteLine(string.Format("{0,-3}:\t 0x{1:X2} \t {1,-3}", i, _buffer[i]));
                }
            }
        }

        /// <summary>
        /// Loads a raw image and decodes it; the file must be exactly Size bytes and its stored
        /// checksum must match the recomputed one.
        /// </summary>
        public virtual void ImportFromFile(string pathname)
        {
            using (BinaryReader fs = new BinaryReader(File.Open(pathname, FileMode.Open)))
            {
                // Size is checked before reading, so a short or long file is rejected without
                // touching _buffer.
                if ((uint)fs.BaseStream.Length != Size) throw new ArgumentException("Size does not match!");
                fs.Read(_buffer, 0, (int)Size);
            }
            // Decoding fills _Checksum from bytes 0–1, which the next line compares with a sum of
            // the loaded bytes.
            FromByteArray(ref _buffer);
            if (_Checksum != CalcChecksum()) throw new ArgumentOutOfRangeException("Checksum not valid!");
        }

        /// <summary>
        /// Zeroes every byte in place and leaves the decoded properties unchanged.
        /// </summary>
        public void ClearBuffer()
        {
            for (int i = 0; i < _buffer.Length; i++)
            {
                _buffer[i] = 0;
            }
        }
        #endregion
    }
    /// <summary>
    /// Decoded field set of the LED module image, with range checks on some setters; the concrete
    /// subclass supplies the byte layout.
    /// </summary>
    public abstract class MMPILEDData : MMData
    {
        #region Variablen
        protected uint _SystemID = 1;
        protected UInt32 _BatchNr;
        protected UInt32 _SerialNr;
        protected DateTime _Date;
        protected Byte _SensorID;
        protected Byte _Observer;
        protected Byte _ChannelCount;
        protected UInt32 _MirekMin;
        protected UInt32 _MirekMax;
        protected UInt32 _LumenLimit;
        protected UInt32 _PowerLimit;
        protected UInt16 _Yb;
        protected Byte _XNorm;
        protected Byte _ZNorm;
        protected Byte _TempCritical;
        protected Byte _TempReduction;
        protected Byte _TempOff;
        protected float _NTCCoeff3;
        protected float _NTCCoeff2;
        protected float _NTCCoeff1;
        protected float _NTCCoeff0;
        protected DrivingParams[] _ChannelDriveParams;
        protected OpticalParams[] _ChannelOpticalParams;
        /// <summary>
        /// The dictionary ToMMProperty refills; each call clears and reuses this same instance.
        /// </summary>
        protected IDictionary<int, MMProperty> d;
        #endregion

        #region Accessors
        public byte SensorID
        {
            get { return _SensorID; }
            set 
            {
                // Only 1..10 are accepted, so an image with 0 at the SensorID byte (an all-zero
                // buffer, for one) fails to decode.
                if (value >= 1 && value <= 10)
                {
                    _SensorID = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("SensorID falsch!");
                }
                
            }
        }

        public byte Observer
        {
            get { return _Observer; }
            set
            {
                // Accepts 0..64.
                if (value <= 64)
                {
                    _Observer = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Observer falsch!");
                }

            }
        }

        /// <summary>
        /// Colour temperature in kelvin is 1e6/mirek, so the lowest CCT comes from the highest
        /// mirek: MirekMax 370 gives 1e6/370 = 2702.
        /// </summary>
        public int CCTMin
        {
            get { return (int)(1e6 / _MirekMax); }
            // Writes _MirekMax directly and skips the 100..500 check of the MirekMax setter;
            // setting 2700 stores 1e6/2700 truncated to 370.
            set { _MirekMax = (uint)(1e6 / value); }
        }
        public int CCTMax
        {
            get { return (int)(1e6 / _MirekMin); }
            set { _MirekMin = (uint)(1e6 / value); }
        }
        public uint MirekMin
        {
            get { return _MirekMin; }
            set
            {
                // MM2Data stores mirek halved in one byte, so only stored bytes 50..250 decode
                // without throwing.
                if (value >= 100 && value <= 500)
                {
                    _MirekMin = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("MirekMin falsch!");
                }
                
            }
        }
        public uint MirekMax
        {
            get { return _MirekMax; }
            set
            {
                if (value >= 100 && value <= 500)
                {
                    _MirekMax = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("MirekMax falsch!");
                }

            }
        }
        public uint LumenLimit
        {
            get { return _LumenLimit; }
            set
            {
                // Limit of 5000; with the ×25 byte scaling, stored bytes above 200 (201×25 = 5025)
                // throw during decoding.
                if (value <= 5f*1e3)
                {
                    _LumenLimit = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("LumenLimit falsch!");
                }

            }
        }
        public uint PowerLimit
        {
            get { return _PowerLimit; }
            set { _PowerLimit = value; }
        }
        public UInt32 SystemID
        {
            get { return _SystemID; }
            set { _SystemID = value; }
        }
        public UInt32 BatchNr
        {
            get { return _BatchNr; }
            set { _BatchNr = value; }
        }
        public UInt32 SerialNr
        {
            get { return _SerialNr; }
            set { _SerialNr = value; }
        }
        public DateTime Date
        {
            get { return _Date; }
            set { _Date = value; }
        }
        public byte ChannelCount
        {
            get { return _ChannelCount; }
            set { _ChannelCount = value; }
        }
        public UInt16 Yb
        {
            get { return _Yb; }
            set { _Yb = value; }
        }
        public byte XNorm
        {
            get { return _XNorm; }
            set { _XNorm = value; }
        }
        public byte ZNorm
        {
            get { return _ZNorm; }
            set { _ZNorm = value; }
        }
        public byte TempCritical
        {
            get { return _TempCritical; }
            set { _TempCritical = value; }
        }
        public byte TempReduction
        {
            get { return _TempReduction; }
            set { _TempReduction = value; }
        }
        public byte TempOff
        {
            get { return _TempOff; }
            set { _TempOff = value; }
        }
        public float NTCCoeff3
        {
            get { return _NTCCoeff3; }
            set { _NTCCoeff3 = value; }
        }
        public float NTCCoeff2
        {
            get { return _NTCCoeff2; }
            set { _NTCCoeff2 = value; }
        }
        public float NTCCoeff1
        {
            get { return _NTCCoeff1; }
            set { _NTCCoeff1 = value; }
        }
        public float NTCCoeff0
        {
            get { return _NTCCoeff0; }
            set { _NTCCoeff0 = value; }
        }
        public DrivingParams[] ChannelDriveParams
        {
            get { return _ChannelDriveParams; }
            set { _ChannelDriveParams = value; }
        }
        public OpticalParams[] ChannelOpticalParams
        {
            get { return _ChannelOpticalParams; }
            set { _ChannelOpticalParams = value; }
        }

        #endregion
    }

    /// <summary>
    /// Version 2 layout: 256 bytes, three channels, checksum in bytes 0–1 over bytes 2–39 and
    /// 72–255.
    /// </summary>
    public class MM2Data : MMPILEDData
    {
        #region Konstruktoren
        /// <summary>
        /// Allocates the buffer and the three per-channel arrays; the properties keep default
        /// values until FromByteArray or the setters fill them.
        /// </summary>
        public MM2Data()
        {
            Version = VERSION;
            ChannelCount = ANZCHANNELS;
            Size = MEMORY_MAP_SIZE;
            d = new Dictionary<int, MMProperty>();
            _buffer = new byte[MEMORY_MAP_SIZE];
            ChannelDriveParams = new DrivingParams[ANZCHANNELS];
            ChannelOpticalParams = new OpticalParams[ANZCHANNELS];

        }
        /// <summary>
        /// Erzeugt Data-Objekt mit vorhandenem Puffer
        /// </summary>
        /// <param name="buffer">Bytearray mit den Inhalt der Memory-Map</param>
        public MM2Data(byte[] buffer)
            : this()
        {
            // Only exactly 256 bytes are accepted; the input is copied, so the caller's array is
            // not written to afterwards.
            if (buffer.Length != MEMORY_MAP_SIZE) throw new ArgumentOutOfRangeException("Buffergrösse falsch!");
            buffer.CopyTo(_buffer, 0);
            this.FromByteArray(ref _buffer);
        }
        #endregion

        #region Konstanten
        private const int MEMORY_MAP_SIZE = 256;
        private const int ANZCHANNELS = 3;
        private const int VERSION = 0x02;

        /// <summary>
        /// Stride between channels in the drive block starting at byte 72: channel slots sit at 72,
        /// 80 and 88.
        /// </summary>
        private const int OFFSET_DRIVE_PARAMS = 8;
        /// <summary>
        /// Stride between channels in the optical blocks: slot 0 uses 112–123 and 136–147, slot 1
        /// 148–159 and 172–183, slot 2 184–195 and 208–219.
        /// </summary>
        private const int OFFSET_OPTICAL_PARAMS = 36;

        #endregion

        #region Methoden

        /// <summary>
        /// Decodes buf into the properties, assigning through setters so range checks can throw
        /// partway; the checksum is only loaded here and not verified.
        /// </summary>
        public override void FromByteArray(ref byte[] buf)
        {
            _Checksum = BitConverter.ToUInt16(buf, 0);
            Version = buf[2];
            SystemID = Helpers.BitConverterR.ToUInt32(buf, 5);
            // BatchNr is a 4-byte BCD number at bytes 9–12, decoded to its decimal value.
            BatchNr = Convert.ToUInt32(BcdConverter.ConvertFromBCD(Helpers.BitConverterR.ToUInt32(buf, 9)));
            // The serial number has only three bytes (13–15); a zero is put in front so a 4-byte
            // read can be used.
            byte[] serial = new byte[] { 0x00, buf[13], buf[14], buf[15] };
            SerialNr = Convert.ToUInt32(BcdConverter.ConvertFromBCD(Helpers.BitConverterR.ToUInt32(serial, 0)));
            // Bytes 16–17 count days from 30 Dec 1899, e.g. 2 decodes to 1 Jan 1900; as a ushort
            // it reaches at most 65535 days.
            ushort dat = BitConverter.ToUInt16(buf, 16);
            DateTime t = new DateTime(1899, 12, 30);
            TimeSpan ts = new TimeSpan(dat, 0, 0, 0);
            Date = t.Add(ts);
            SensorID = buf[18];
            Observer = buf[19];
            ChannelCount = buf[20];
            // Mirek values are stored halved: byte 75 gives 150 mirek.
            MirekMin = (uint)(buf[21] * 2);
            MirekMax = (uint)(buf[22] * 2);
            // Lumen limit is stored in steps of 25: byte 40 gives 1000.
            LumenLimit = (uint)(buf[23]) * 25;
            PowerLimit = buf[24];
            Yb = BitConverter.ToUInt16(buf, 25);
            XNorm = buf[27];
            ZNorm = buf[28];
            TempCritical = buf[29];
            TempReduction = buf[30];
            TempOff = buf[31];
            // Each NTC coefficient is a 16-bit sign-magnitude integer; see getNTCCoeff.
            NTCCoeff3 = getNTCCoeff(BitConverter.ToUInt16(buf, 32));
            NTCCoeff2 = getNTCCoeff(BitConverter.ToUInt16(buf, 34));
            NTCCoeff1 = getNTCCoeff(BitConverter.ToUInt16(buf, 36));
            NTCCoeff0 = getNTCCoeff(BitConverter.ToUInt16(buf, 38));

            int offset = OFFSET_DRIVE_PARAMS;
            for (int i = 0; i < ChannelDriveParams.Length; i++)
            {
                // Array index and memory slot differ: array entries 0, 1, 2 live in slots 0, 2, 1.
                int ch = getMM2Channel(i);
                // Current is stored in tens: byte 35 gives 350.
                ChannelDriveParams[i].Current = (uint)buf[72 + ch * offset] * 10;
                // Vf is stored in quarters: byte 130 gives 32.5.
                ChannelDriveParams[i].Vf = (float)buf[73 + ch * offset] / 4;
                ChannelDriveParams[i].VfpDeg = buf[74 + ch * offset];
                ChannelDriveParams[i].LEDCnt = buf[75 + ch * offset];
                // Power bytes sit in one packed run at 76–78, indexed by slot without the stride;
                // byte 12 gives 1.2.
                ChannelDriveParams[i].Power = buf[76 + ch] / 10f;
            }

            offset = OFFSET_OPTICAL_PARAMS;
            for (int i = 0; i < ChannelOpticalParams.Length; i++)
            {
                int ch = getMM2Channel(i);
                ChannelOpticalParams[i].dX = BitConverter.ToUInt16(buf, 112 + ch * offset);
                ChannelOpticalParams[i].dY = BitConverter.ToUInt16(buf, 114 + ch * offset);
                ChannelOpticalParams[i].dZ = BitConverter.ToUInt16(buf, 116 + ch * offset);
                ChannelOpticalParams[i].kX = BitConverter.ToUInt16(buf, 118 + ch * offset);
                ChannelOpticalParams[i].kY = BitConverter.ToUInt16(buf, 120 + ch * offset);
                ChannelOpticalParams[i].kZ = BitConverter.ToUInt16(buf, 122 + ch * offset);
                ChannelOpticalParams[i].dXmA = BitConverter.ToUInt16(buf, 136 + ch * offset);
                ChannelOpticalParams[i].dYmA = BitConverter.ToUInt16(buf, 138 + ch * offset);
                ChannelOpticalParams[i].dZmA = BitConverter.ToUInt16(buf, 140 + ch * offset);
                ChannelOpticalParams[i].dXAge = BitConverter.ToUInt16(buf, 142 + ch * offset);
                ChannelOpticalParams[i].dYAge = BitConverter.ToUInt16(buf, 144 + ch * offset);
                ChannelOpticalParams[i].dZAge = BitConverter.ToUInt16(buf, 146 + ch * offset);
            }
        }

        /// <summary>
        /// Reads bit 15 as the sign and bits 0–14 as the magnitude: 0x8005 gives -5 and 0x0005
        /// gives 5. The result is always a whole number.
        /// </summary>
        private float getNTCCoeff(ushort ui16)
        {
            System.Collections.BitArray b_coeff = new System.Collections.BitArray(BitConverter.GetBytes(ui16));
            bool negative = false;
            if (b_coeff[b_coeff.Length - 1])
            {
                b_coeff[b_coeff.Length - 1] = false;
                negative = true;
            }
            int[] b = new int[1];
            // A 16-bit BitArray fits in one int, so b[0] holds the value with the sign bit already
            // cleared.
            b_coeff.CopyTo(b, 0);
            return (negative) ? ((Int16)(b[0] * -1)) : ((Int16)b[0]);
        }

        /// <summary>
        /// Inverse of getNTCCoeff: the magnitude is truncated to a whole number and bit 15 marks
        /// negative, so -5.7 becomes 0x8005.
        /// </summary>
        private ushort setNTCCoeff(float coeff)
        {
            bool negative = false;
            if (coeff < 0) negative = true;
            System.Collections.BitArray b_coeff = new System.Collections.BitArray(BitConverter.GetBytes((UInt16)Math.Abs(coeff)));
            if (negative)
            {
                b_coeff[b_coeff.Length - 1] = true;
            }
            int[] b = new int[1];
            b_coeff.CopyTo(b, 0);
            return (UInt16)b[0];
        }

        /// <summary>
        /// Encodes the properties into _buffer at the offsets FromByteArray reads, then recomputes
        /// and writes the checksum. It returns _buffer itself, so later changes to the object
        /// rewrite the array the caller holds.
        /// </summary>
        public override byte[] ToByteArray()
        {
            _buffer[2] = Version;
            uint gen = Helpers.BitConverterR.ToUInt32(BitConverter.GetBytes(SystemID), 0);
            CopyTo(ref _buffer, 5, gen);
            uint bat = (uint)BcdConverter.ConvertToBCD(BatchNr);
            // The batch number is BCD-encoded and written back to front into bytes 9–12.
            CopyTo(ref _buffer, 9, BitConverter.GetBytes(bat), true);
            bat = (uint)BcdConverter.ConvertToBCD(SerialNr);
            byte[] serial = BitConverter.GetBytes(bat);
            // Keeps the low three BCD bytes, highest first, for bytes 13–15; any higher digits of
            // SerialNr are dropped.
            byte[] s = new byte[] { serial[2], serial[1], serial[0] };
            CopyTo(ref _buffer, 13, s);
            DateTime t = new DateTime(1899, 12, 30);
            // Whole days since 30 Dec 1899, truncated to ushort for bytes 16–17.
            TimeSpan ts = Date - t;
            CopyTo(ref _buffer, 16, (ushort)ts.Days);
            _buffer[18] = SensorID;
            _buffer[19] = Observer;
            // Byte 20 is always written as ANZCHANNELS (3), whatever ChannelCount holds. Three is
            // the number of channels this layout stores.
            _buffer[20] = ANZCHANNELS;
            // Halving truncates, so an odd mirek such as 151 is stored as 75 and reads back as
            // 150.
            _buffer[21] = (byte)(MirekMin / 2);
            _buffer[22] = (byte)(MirekMax / 2);
            // Lumen limit is stored as a count of 25s; 1010 is stored as 40 and reads back as
            // 1000.
            _buffer[23] = (byte)(LumenLimit / 25);
            _buffer[24] = (byte)PowerLimit;
            CopyTo(ref _buffer, 25, Yb);
            _buffer[27] = XNorm;
            _buffer[28] = ZNorm;
            _buffer[29] = TempCritical;
            _buffer[30] = TempReduction;
            _buffer[31] = TempOff;
            CopyTo(ref _buffer, 32, setNTCCoeff(NTCCoeff3));
            CopyTo(ref _buffer, 34, setNTCCoeff(NTCCoeff2));
            CopyTo(ref _buffer, 36, setNTCCoeff(NTCCoeff1));
            CopyTo(ref _buffer, 38, setNTCCoeff(NTCCoeff0));

            int offset = OFFSET_DRIVE_PARAMS;
            for (int i = 0; i < ChannelDriveParams.Length; i++)
            {
                int ch = getMM2Channel(i);
                // Current is divided by 10 and truncated to a byte: 355 is stored as 35.
                _buffer[72 + ch * offset] = (byte)(ChannelDriveParams[i].Current / 10f);
                _buffer[73 + ch * offset] = (byte)(ChannelDriveParams[i].Vf * 4);
                _buffer[74 + ch * offset] = ChannelDriveParams[i].VfpDeg;
                _buffer[75 + ch * offset] = ChannelDriveParams[i].LEDCnt;
                _buffer[76 + ch] = (byte)(ChannelDriveParams[i].Power * 10);
            }
            offset = OFFSET_OPTICAL_PARAMS;
            for (int i = 0; i < ChannelOpticalParams.Length; i++)
            {
                int ch = getMM2Channel(i);
                CopyTo(ref _buffer, 112 + ch * offset, ChannelOpticalParams[i].dX);
                CopyTo(ref _buffer, 114 + ch * offset, ChannelOpticalParams[i].dY);
                CopyTo(ref _buffer, 116 + ch * offset, ChannelOpticalParams[i].dZ);
                CopyTo(ref _buffer, 118 + ch * offset, ChannelOpticalParams[i].kX);
                CopyTo(ref _buffer, 120 + ch * offset, ChannelOpticalParams[i].kY);
                CopyTo(ref _buffer, 122 + ch * offset, ChannelOpticalParams[i].kZ);
                CopyTo(ref _buffer, 136 + ch * offset, ChannelOpticalParams[i].dXmA);
                CopyTo(ref _buffer, 138 + ch * offset, ChannelOpticalParams[i].dYmA);
                CopyTo(ref _buffer, 140 + ch * offset, ChannelOpticalParams[i].dZmA);
                CopyTo(ref _buffer, 142 + ch * offset, ChannelOpticalParams[i].dXAge);
                CopyTo(ref _buffer, 144 + ch * offset, ChannelOpticalParams[i].dYAge);
                CopyTo(ref _buffer, 146 + ch * offset, ChannelOpticalParams[i].dZAge);
            }
            // schlussendlich noch Checksum berechnen und dann in buffer kopieren
            setChecksum(0, true);
            return _buffer;
        }
        /// <summary>
        /// With calcNew the value argument is ignored and the checksum is recomputed from _buffer;
        /// either way the result goes into _Checksum and bytes 0–1.
        /// </summary>
        protected override void setChecksum(ushort value, bool calcNew)
        {
            ushort _c = value;
            if (calcNew) _c = CalcChecksum();
            _Checksum = _c;
            CopyTo(ref _buffer, 0, _c);
            
        }
        /// <summary>
        /// Maps array index to memory slot: 0→0, 1→2, 2→1; any other index maps to 0.
        /// </summary>
        private int getMM2Channel(int i)
        {
            int ch = 0;

            if (i == 0) ch = 0;
            if (i == 1) ch = 2;
            if (i == 2) ch = 1;
            return ch;
        }

        /// <summary>
        /// Adds bytes 2–39 and 72–255 (222 bytes), leaving out the checksum itself and bytes 40–71.
        /// Even at 222×255 = 56610 the ushort sum cannot wrap.
        /// </summary>
        public override UInt16 CalcChecksum()
        {
            UInt16 s = 0;
            int i = 0x02;
            for (; i < 40; i++)
            {
                s += _buffer[i];
            }
            i = 72;
            for (; i < _buffer.Length; i++)
            {
                s += _buffer[i];
            }
            return s;
        }

        /// <summary>
        /// Builds the display list with keys numbered from 0 in this order, with "-&gt;" entries as
        /// empty section headings; Export relies on this numbering.
        /// </summary>
        public override IDictionary<int, MMProperty> ToMMProperty()
        {
            int i = 0;
            d.Clear();
            d.Add(i++, new MMProperty("-> General Parameters", new string[0]));
            d.Add(i++, new MMProperty("Checksum", new string[] { Checksum.ToString() }));
            d.Add(i++, new MMProperty("Version", new string[] { Version.ToString() }));
            d.Add(i++, new MMProperty("Size", new string[] { Size.ToString() }));
            d.Add(i++, new MMProperty("SystemID", new string[] { SystemID.ToString() }));
            d.Add(i++, new MMProperty("BatchNr", new string[] { BatchNr.ToString() }));
            d.Add(i++, new MMProperty("SerialNr", new string[] { SerialNr.ToString() }));
            d.Add(i++, new MMProperty("Date", new string[] { Date.ToString("dd.MM.yyyy") }));
            d.Add(i++, new MMProperty("SensorID", new string[] { SensorID.ToString() }));
            d.Add(i++, new MMProperty("Observer", new string[] { Observer.ToString() }));
            d.Add(i++, new MMProperty("ChannelCount", new string[] { ChannelCount.ToString() }));

            d.Add(i++, new MMProperty("-> Limiting Parameters", new string[0]));
            // Pairs each stored mirek bound with the CCT derived from it, e.g. MirekMin 150 shown
            // with CCTMax 6666.
            d.Add(i++, new MMProperty("MirekMin / CCTMax", new string[] { MirekMin.ToString(), this.CCTMax.ToString() }));
            d.Add(i++, new MMProperty("MirekMax / CCTMin", new string[] { MirekMax.ToString(), CCTMin.ToString() }));
            d.Add(i++, new MMProperty("LumenLimit", new string[] { LumenLimit.ToString() }));
            d.Add(i++, new MMProperty("PowerLimit", new string[] { PowerLimit.ToString() }));

            d.Add(i++, new MMProperty("-> Normalization Parameters", new string[0]));
            d.Add(i++, new MMProperty("Yb", new string[] { Yb.ToString() }));
            d.Add(i++, new MMProperty("XNorm", new string[] { XNorm.ToString() }));
            d.Add(i++, new MMProperty("ZNorm", new string[] { ZNorm.ToString() }));

            d.Add(i++, new MMProperty("-> Temperature Parameters", new string[0]));
            d.Add(i++, new MMProperty("TempCritical", new string[] { TempCritical.ToString() }));
            d.Add(i++, new MMProperty("TempReduction", new string[] { TempReduction.ToString() }));
            d.Add(i++, new MMProperty("TempOff", new string[] { TempOff.ToString() }));
            // Coefficients are shown with up to four decimals, although decoding only produces
            // whole numbers.
            d.Add(i++, new MMProperty("NTC-Coeff 3,2,1,0", new string[] { string.Format("{0:0.####}", NTCCoeff3), string.Format("{0:0.####}", NTCCoeff2), string.Format("{0:0.####}", NTCCoeff1), string.Format("{0:0.####}", NTCCoeff0) }));

            d.Add(i++, new MMProperty("-> Driving Parameters", new string[0]));
            for (int j = 0; j < ChannelDriveParams.Length; j++)
            {
                // Labels use the array index j, not the memory slot from getMM2Channel.
                d.Add(i++, new MMProperty("Channel[" + j.ToString() + "].Current", new string[] { ChannelDriveParams[j].Current.ToString() }));
                d.Add(i++, new MMProperty("Channel[" + j.ToString() + "].LEDCnt", new string[] { ChannelDriveParams[j].LEDCnt.ToString() }));
                d.Add(i++, new MMProperty("Channel[" + j.ToString() + "].Power", new string[] { ChannelDriveParams[j].Power.ToString() }));
            }

            d.Add(i++, new MMProperty("-> Optical Parameters", new string[0]));
            for (int j = 0; j < ChannelOpticalParams.Length; j++)
            {
                d.Add(i++, new MMProperty("Channel[" + j.ToString() + "].dX / dY / dZ", new string[]{ ChannelOpticalParams[j].dX.ToString(),
                                                                                                ChannelOpticalParams[j].dY.ToString(),
                                                                                                ChannelOpticalParams[j].dZ.ToString()}));
                d.Add(i++, new MMProperty("Channel[" + j.ToString() + "].kX / kY / kZ", new string[]{ ChannelOpticalParams[j].kX.ToString(),
                                                                                                ChannelOpticalParams[j].kY.ToString(),
                                                                                                ChannelOpticalParams[j].kZ.ToString()}));
            }
            return d;
        }

        #endregion
    }
}
