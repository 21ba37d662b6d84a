using System.Collections.Generic;

namespace SpheroRAW
{
    /// <summary>
    /// This class represents one command or response
    /// </summary>
    public class SpheroMessage
    {
        public byte sequenceId;
        public DeviceId deviceId;
        public byte cmdId; 
        public AsyncResponseIdCode asyncResponseCode;
        public ResponseCode responseCode;

        public List<byte> data;

        public bool isAnswered; // this message was answered by the sphero
        public bool isAsync; // this is a message that was initiated by the sphero
        public bool isHandled; // this message was handled by some code (e.g. outside OnMessageReceived)


        /// <summary>
        /// Defaults describe a message that came from the ball, so isAsync starts true until the
        /// command constructor clears it.
        /// </summary>
        public SpheroMessage() {
            this.sequenceId = 0;
            this.deviceId = DeviceId.SPHERO;
            this.cmdId = 0;

            this.responseCode = ResponseCode.UNKNOWN;
            this.asyncResponseCode = AsyncResponseIdCode.Invalid;

            // Data starts as an empty list rather than null, so callers can append or count
            // without checking.
            this.data = new List<byte>();

            this.isAnswered = false;
            this.isAsync = true;
            this.isHandled = false;
        }
        public SpheroMessage(byte _seqId, DeviceId _deviceId, byte _cmdId)
            : this()
        {
            // The sequence id is taken as given; zero is not rejected here even though it is
            // reserved as invalid.
            this.sequenceId = _seqId;
            this.deviceId = _deviceId;
            this.cmdId = _cmdId;

            this.isAsync = false; // normal message to sphero
        }
    }
}
