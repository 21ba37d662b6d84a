/*
 * Bundles a NeoLinkData value with an IPEndPoint, a 16-bit short address and a DestinationMode
 * into one struct for handlers.
 */
using System.Net;

using BelvaBex;

namespace NeoLinkBox
{
    /// <summary>
    /// Passing by ref lets a handler change the caller's struct fields in place.
    /// </summary>
    public delegate void NeoLinkHandlerDelegate(ref NeoLinkData2 frame);

    public struct NeoLinkData2
    {
        public NeoLinkData nl;
        public ushort shortAddress;
        public DestinationMode mode;
        public IPEndPoint ep;

        public NeoLinkData2(NeoLinkData d, IPEndPoint p, ushort s, DestinationMode m)
        {
            nl = d;
            ep = p;
            shortAddress = s;
            mode = m;
        }
    }
}
