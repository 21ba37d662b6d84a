// Stand-in for BTWIN32Wrapper, the vendor's native Win32 Bluetooth wrapper: a serial (SPP) link
// to a paired device opened by its name. Here the link is a TCP connection. The environment value
// BTWIN32_DEVICES says which names are "paired" and where they are:
//   BTWIN32_DEVICES=Sphero-YPY=127.0.0.1:5000;Other=127.0.0.1:5001
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SpheroRAW
{
    public static class BTWIN32Wrapper
    {
        const int READ_TIMEOUT_MS = 100;
        static Socket _socket;

        static IPEndPoint Endpoint(StringBuilder name)
        {
            string list = Environment.GetEnvironmentVariable("BTWIN32_DEVICES") ?? "";
            foreach (string entry in list.Split(';'))
            {
                int eq = entry.LastIndexOf('=');
                int colon = entry.LastIndexOf(':');
                if (eq > 0 && colon > eq && entry.Substring(0, eq) == name.ToString())
                    return new IPEndPoint(IPAddress.Parse(entry.Substring(eq + 1, colon - eq - 1)),
                                          int.Parse(entry.Substring(colon + 1)));
            }
            return null;
        }

        public static bool BluetoothInitialize() { return true; }

        public static bool BluetoothAvailable() { return true; }

        public static bool BluetoothDevicePaired(StringBuilder name) { return Endpoint(name) != null; }

        public static bool BluetoothConnect(StringBuilder name, int nonblocking)
        {
            IPEndPoint ep = Endpoint(name);
            if (ep == null) return false;
            BluetoothDisconnect();
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.NoDelay = true;
                s.Connect(ep);
            }
            catch (SocketException)
            {
                s.Close();
                return false;
            }
            _socket = s;
            return true;
        }

        public static bool BluetoothDisconnect()
        {
            Socket s = _socket;
            _socket = null;
            if (s != null) s.Close();
            return true;
        }

        public static bool BluetoothSend(byte[] buf, ref int len)
        {
            Socket s = _socket;
            if (s == null) return false;
            try
            {
                int sent = 0;
                while (sent < len) sent += s.Send(buf, sent, len - sent, SocketFlags.None);
                return true;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// true with len = bytes read, true with len = 0 when nothing came within the read timeout,
        /// false when the link is closed (also while waiting) or broken.
        /// </summary>
        public static bool BluetoothReceive(byte[] buf, ref int len)
        {
            Socket s = _socket;
            int max = len;
            len = 0;
            if (s == null) return false;
            try
            {
                if (!s.Poll(READ_TIMEOUT_MS * 1000, SelectMode.SelectRead)) return _socket == s;
                len = s.Receive(buf, 0, max, SocketFlags.None);
                return len > 0;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return false;
            }
        }

        public static bool BluetoothCleanup() { return BluetoothDisconnect(); }
    }
}
