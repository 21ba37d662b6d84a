/*
 * DeviceInfo bundles a device's type, protocol, transport and endpoint; GroupIDScenes ties an
 * input id to a group and a scene.
 */
using System.Net;

namespace BelvaBex
{
    public struct DeviceInfo
    {
        public DeviceType deviceType;
        public DeviceProtocol deviceProtocol;
        public TransportProtocol transportProtocol;
        public IPAddress ipAddress;
        public string comPort;
    }

    public struct GroupIDScenes
    {
        public byte inputid;
        public ushort grpid;
        public byte sceneid;
    }
}
