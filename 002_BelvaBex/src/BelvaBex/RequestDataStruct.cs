/*
 * Bundles one request: target short address, cluster id, payload, destination mode and endpoint.
 * The constructor sets all five and keeps a reference to the payload array.
 */
using Evvarix.Helpers;

namespace BelvaBex
{
    struct RequestDataStruct
    {
        public ushort shortaddress;
        public ushort clusterId;
        public byte[] payLoad;
        public DestinationMode mode;
        public byte Endpoint;

        public RequestDataStruct(ushort sa, ushort clid, byte[] pl, DestinationMode m, byte ep)
        {
            shortaddress = sa;
            clusterId = clid;
            payLoad = pl;
            mode = m;
            Endpoint = ep;
        }
    }
}
