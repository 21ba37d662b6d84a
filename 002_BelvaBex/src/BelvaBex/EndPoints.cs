namespace BelvaBex
{
    /// <summary>
    /// Endpoint values a scene setting is compared with (its EndPoint is a byte).
    /// </summary>
    public static class EndPoints
    {
        /// <summary>
        /// All endpoints: ZigBee's broadcast endpoint, the setting's default.
        /// </summary>
        public const byte ALL = ZenriRa.ZIGBEE_BROADCAST_ENDPOINT;

        /// <summary>
        /// 0xFE is reserved in ZigBee, so no device endpoint (11, 12, 14, 0xE8) takes it.
        /// </summary>
        public const byte RESTART = 0xFE;
    }
}
