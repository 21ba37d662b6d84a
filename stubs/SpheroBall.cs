// Stand-in for a Sphero ball (the public Sphero API 1.x over its Bluetooth serial link), reached
// through the BTWIN32Wrapper stand-in as a TCP server on loopback. It checks each command packet,
// answers with the simple response (with data for versioning, voltage trip points and option
// flags), keeps the LED, back LED and roll it is given and, while streaming is on, sends sensor
// frames from a script, each frame in two pieces as the Bluetooth link delivers them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SpheroRAW.Stubs
{
    public class SpheroBall : IDisposable
    {
        public static readonly byte[] Version = { 0x02, 0x02, 0x01, 0x01, 0x12, 0x33, 0x44, 0x55, 0x01, 0x0A };
        public static readonly byte[] VoltageTripPoints = { 0x02, 0xBC, 0x02, 0x8A }; // 7.00 V, 6.50 V
        public static readonly byte[] OptionFlags = { 0x00, 0x00, 0x00, 0x00 };
        // Mask bits of the frame values, in the order sent: IMU pitch, roll, yaw, filtered accel X, Y, Z
        static readonly uint[] MaskBits = { 0x40000, 0x20000, 0x10000, 0x08000, 0x04000, 0x02000 };

        readonly TcpListener _listener;
        readonly Thread _thread;
        readonly short[][] _script;
        volatile bool _stop;
        readonly List<byte[]> _commands = new List<byte[]>();

        public byte Red, Green, Blue, BackLED, Speed;
        public ushort Heading;
        public volatile bool Streaming;
        uint _mask;
        int _periodMs, _frame;

        /// <param name="script">frames of pitch, roll, yaw, accel X, Y, Z, sent in turn while streaming</param>
        public SpheroBall(params short[][] script)
        {
            _script = script;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _thread = new Thread(Run) { IsBackground = true, Name = "Sphero ball" };
            _thread.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>Commands received so far: DID, CID, data.</summary>
        public List<byte[]> Commands { get { lock (_commands) return _commands.ToList(); } }

        void Run()
        {
            while (!_stop)
            {
                if (!_listener.Pending()) { Thread.Sleep(10); continue; }
                using (Socket s = _listener.AcceptSocket())
                {
                    s.NoDelay = true;
                    Serve(s);
                }
                Streaming = false;
            }
        }

        void Serve(Socket s)
        {
            List<byte> rx = new List<byte>();
            byte[] buf = new byte[256];
            DateTime next = DateTime.MaxValue;
            while (!_stop)
            {
                if (s.Poll(10000, SelectMode.SelectRead))
                {
                    int n;
                    try { n = s.Receive(buf); } catch (SocketException) { return; }
                    if (n == 0) return; // link closed
                    rx.AddRange(buf.Take(n));
                    try { while (Parse(s, rx)) { } } catch (SocketException) { return; } // the client hung up
                    if (Streaming && next == DateTime.MaxValue) next = DateTime.Now.AddMilliseconds(_periodMs);
                    if (!Streaming) next = DateTime.MaxValue;
                }
                if (Streaming && DateTime.Now >= next)
                {
                    try { SendFrame(s); } catch (SocketException) { return; }
                    next = next.AddMilliseconds(_periodMs);
                }
            }
        }

        // Takes one command packet FF F? DID CID SEQ DLEN <data> CHK off rx; false when none is complete.
        bool Parse(Socket s, List<byte> rx)
        {
            while (rx.Count > 0 && rx[0] != 0xFF) rx.RemoveAt(0);
            if (rx.Count < 6) return false;
            if ((rx[1] & 0xFC) != 0xFC) { rx.RemoveAt(0); return true; }
            int len = 6 + rx[5];
            if (rx.Count < len) return false;
            byte[] p = rx.Take(len).ToArray();
            rx.RemoveRange(0, len);
            byte did = p[2], cid = p[3], seq = p[4];
            bool answer = (p[1] & 0x01) != 0;
            if (Checksum(p, 2, len - 1) != p[len - 1])
            {
                if (answer) Reply(s, 0x02, seq, new byte[0]); // ECHKSUM
                return true;
            }
            byte[] data = p.Skip(6).Take(len - 7).ToArray();
            lock (_commands) _commands.Add(new byte[] { did, cid }.Concat(data).ToArray());
            byte[] reply = new byte[0];
            if (did == 0x00 && cid == 0x02) reply = Version;
            else if (did == 0x00 && cid == 0x23) reply = VoltageTripPoints;
            else if (did == 0x02 && cid == 0x36) reply = OptionFlags;
            else if (did == 0x02 && cid == 0x20) { Red = data[0]; Green = data[1]; Blue = data[2]; }
            else if (did == 0x02 && cid == 0x21) BackLED = data[0];
            else if (did == 0x02 && cid == 0x30) { Speed = data[0]; Heading = (ushort)(data[1] << 8 | data[2]); }
            else if (did == 0x00 && cid == 0x22) Streaming = false; // sleep
            else if (did == 0x02 && cid == 0x11)
            {
                // N (divisor of 400 Hz), M (frames per packet, 1 here), mask, packet count (0 = endless)
                _periodMs = 1000 * (data[0] << 8 | data[1]) / 400;
                _mask = (uint)(data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7]);
                _frame = 0;
                Streaming = _mask != 0;
            }
            if (answer) Reply(s, 0x00, seq, reply);
            return true;
        }

        void Reply(Socket s, byte rc, byte seq, byte[] data)
        {
            List<byte> p = new List<byte> { 0xFF, 0xFF, rc, seq, (byte)(data.Length + 1) };
            p.AddRange(data);
            p.Add(Checksum(p, 2, p.Count));
            s.Send(p.ToArray());
        }

        void SendFrame(Socket s)
        {
            short[] values = _script[_frame++ % _script.Length];
            List<byte> data = new List<byte>();
            for (int i = 0; i < MaskBits.Length; i++)
                if ((_mask & MaskBits[i]) != 0) { data.Add((byte)(values[i] >> 8)); data.Add((byte)values[i]); }
            int dlen = data.Count + 1;
            List<byte> p = new List<byte> { 0xFF, 0xFE, 0x03, (byte)(dlen >> 8), (byte)dlen };
            p.AddRange(data);
            p.Add(Checksum(p, 2, p.Count));
            byte[] b = p.ToArray();
            s.Send(b, 0, b.Length / 2, SocketFlags.None);
            Thread.Sleep(20);
            s.Send(b, b.Length / 2, b.Length - b.Length / 2, SocketFlags.None);
        }

        static byte Checksum(IList<byte> p, int from, int to)
        {
            int sum = 0;
            for (int i = from; i < to; i++) sum += p[i];
            return (byte)~sum;
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join(2000);
            _listener.Stop();
        }
    }
}
