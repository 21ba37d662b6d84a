/*
 * Records color commands as lines in a tab-separated text file instead of driving hardware. The
 * constructor builds a timestamped file name from the ini setting, and Initialize creates that
 * file with its header if needed. Every set method fills a ColorData and hands it to log, which
 * appends one line under a lock. Connect, Disconnect and Discover only flip flags or report
 * success, so callers can treat the logger like any other color device.
 */
using System;
using System.IO;

using System.Net;
using System.Net.Sockets;
using BelvaBex;
using Evvarix.Helpers;

namespace BelvaBex
    {
    /// <summary>
    /// Carries one command to the logger; only the group, brightness with its unit, CCT, fade time,
    /// mode and comment reach the file.
    /// </summary>
    public struct ColorData
        {
        public UInt32 groupid;                      // group_id
        public string BrightnessString;                  // brightness

         public float  CCT;                          // correlated color temperature
        public CIECoords xy ;            // x,y value of CIE diagram
        public byte[] rgb;                          // rgb value
        public UInt16 fadetime;                     // dynamic fade time
        public string mode;                             // mode brightness/xy/rgb
        public Boolean broadcast;                   // true for broadcast, false for unicast
        public string UnitOfBrightness ;
        public string comment;

        /// <summary>
        /// As a struct constructor it must assign every field; broadcast is true only for
        /// DestinationMode.BROADCAST, and rgb starts as a zeroed three-byte array.
        /// </summary>
        public ColorData(UInt32 _groupid, string _mode, UInt16 _fadetime, DestinationMode _m)
            {
            groupid = _groupid;
            BrightnessString = "0";
            CCT = 0f;
            xy = new CIECoords(0.0, 0.0);
            fadetime = _fadetime;
            rgb = new byte[3];
            mode = _mode;
            broadcast = _m == DestinationMode.BROADCAST;
            UnitOfBrightness = String.Empty;
            comment = String.Empty;
            }
        }

    public class ColorLogger: ColorControlDevice,IColorControl
        {

        public ColorLogger():base()
            {
            Name = "ColorLogger";
             _deviceInfo.deviceType = DeviceType.TEXTFILE_LOGGER;
            _deviceInfo.deviceProtocol = DeviceProtocol.TABDELIMITED;
            _deviceInfo.transportProtocol = TransportProtocol.FILESTREAM;
            _broadcast_address = 0;
            _filenamePath = String.Empty;
            _headerLine = "Time\tgroup\tbrightness\tcct\tfadetime\tmode\tcomment";
            // The raw setting is kept in ConnectParameter, while the working name gets a suffix
            // before its extension: a setting of run.txt gives run_ plus a yyyyMMdd_HHmmss stamp
            // plus .txt, so each new logger writes a fresh file; an empty setting leaves just the
            // underscore and stamp.
            _filenamePath = _ini.Read<string>("TEXTFILE_LOGGER", "Logfile", "");
            ConnectParameter = _filenamePath;
            String ext = Path.GetExtension(_filenamePath);
            _filenamePath = Path.GetFileNameWithoutExtension(_filenamePath ) + string.Format("_{0:yyyyMMdd_HHmmss}", DateTime.Now)+ext;
            }

        public ColorLogger(string _fname ):this()
            {
            // Replaces the timestamped name built by the parameterless constructor; passing an
            // empty string lets Initialize take its argument instead.
            _filenamePath = _fname;
           
            }

        #region device control




        /// <summary>
        /// Reports FOUND without any probing, since a file target needs none, and stores that
        /// result as the availability state.
        /// </summary>
        public override DeviceDiscoverResult Discover()
            {
            DeviceDiscoverResult res = DeviceDiscoverResult.FOUND;
            _isAvailable = res;
            return res;
            }

        public override int Initialize(string filenamepath)
            {
            // The header is written only when the file is new, so initializing against an existing
            // file appends without repeating it; the writer is closed at once rather than kept
            // open.
            if (_filenamePath == String.Empty) _filenamePath = filenamepath;
            if (!File.Exists(_filenamePath))
                {
                _sw = File.CreateText(_filenamePath);
                _sw.WriteLine(_headerLine);
                _sw.Close();
                }
            _isInitialized = true;
            return 1 ;
            }


        public override int getDeviceCount()
            {
            return 1;
            }


        public override int Connect(int id)
            {
            _isConnected = true;
            return 1;
            }


        public override int Disconnect()
            {
            _isConnected = false;
            return 1; 
            }

        public override int Shutdown()
            {
            _isInitialized = false;
            return -1; 
            }



        #endregion



        #region interface

        private object _thisLock = new object();
        private string _filenamePath;
        private string _headerLine;
        private StreamWriter _sw;
        

        public bool? IsFirstScene { get; set; } = null;

        /// <summary>
        /// The lock keeps lines from concurrent callers whole, and opening with AppendText for each
        /// entry means every line is on disk when the call returns. Columns match the header:
        /// brightness 50 with unit % and CCT 2700.4 are written as 50 % and 2700 in the brightness
        /// and cct columns.
        /// </summary>
        void log(ColorData d)
            {
            lock (_thisLock)
                {
                using (StreamWriter sw = File.AppendText(_filenamePath))
                    {
                    String color = String.Format("{0:G}\t{1}\t{2} {3}\t{4:0}\t{5}\t{6}\t{7}", DateTime.Now, d.groupid, d.BrightnessString, d.UnitOfBrightness, d.CCT, d.fadetime, d.mode, d.comment);
                    sw.WriteLine(color);
                    }
                }
            }

        /// <summary>
        /// Calling ToString on the string b returns the same text, but a null b throws here before
        /// anything is logged.
        /// </summary>
        public void setCCTBrightness(UInt32 groupid, float CCT, string b, UInt16 fadetime, string UnitOfBrightness, string Comment, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
            {
            ColorData info = new ColorData(groupid, "B/CCT", fadetime, m);
            info.BrightnessString = b.ToString();
            info.UnitOfBrightness = UnitOfBrightness;
            info.CCT = CCT;
            info.comment = Comment;
            log(info);

            }

        public void setBrightness(UInt32 groupid, byte b, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
            {
            ColorData info = new ColorData(groupid, "B",  fadetime, m);
            info.BrightnessString = b.ToString();
            info.UnitOfBrightness = string.Empty;
            log(info);

            }

        public void setBrightness(UInt32 groupid, string b, UInt16 fadetime,string UnitOfBrightness, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
            {
            ColorData info = new ColorData(groupid, "B", fadetime, m);
            info.BrightnessString = b.ToString();
            info.UnitOfBrightness = UnitOfBrightness;
            log(info);

            }

        public void setXy(UInt32 groupid, CIECoords cie, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
            {
            ColorData info = new ColorData(groupid, "XY", fadetime, m);
            info.xy = cie;

            log(info);
            }

        public void setCCT(UInt32 groupid, float CCT, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
            {
            ColorData info = new ColorData(groupid,  "CCT",  fadetime, m);
            info.CCT = CCT;
            log(info);

            }

        public void setMired(UInt32 groupid, float Mirek, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
            {
            ColorData info = new ColorData(groupid, "CCT",  fadetime, m);
            info.CCT = CCT2Mired(Mirek);
            log(info);

            }

        public void setRGB(UInt32 groupid, byte[] rgb, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 255)
            {
            ColorData info = new ColorData(groupid, "RGB", fadetime, m);
            info.rgb = rgb;
            log(info);

            }

        #endregion

        }
    }
