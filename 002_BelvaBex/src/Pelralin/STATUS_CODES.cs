#region Using Directives


#endregion

namespace Pelralin
{
    #region STATUS_CODES

    /// <summary>
    /// Status of the stick and its stack (the ZBSTACK_ codes listed with the startup handler in
    /// PelralinDLL); 0 is success.
    /// </summary>
    public enum STATUS_CODES : byte
    {
        LL_SUCCESS = 0x00,
        ARGUMENT_INVALID = 0x7F,
        INVALID_PARAMETER = 0xE8,
        INVALID_TASK = 0xE9,
        MAX_FLASH_WRITE_CYCLES_EXCEEDED = 0xEC
    }

    #endregion

    #region ZIGBEE_LIBRARY_STATUS_CODES

    /// <summary>
    /// Status a lamp returns in a cluster library (ZCL) response.
    /// </summary>
    public enum ZIGBEE_LIBRARY_STATUS_CODES : byte
    {
        LL_SUCCESS = 0x00,
        /// <summary>
        /// The entry exists already, e.g. the lamp is in the group.
        /// </summary>
        DUPLICATE_ENTRY = 0x8A
    }

    #endregion

    #region DEVICE_OBJECTS_SERVICES_RESPONSE_STATUS

    /// <summary>
    /// Status of a device object (ZDO) response.
    /// </summary>
    public enum DEVICE_OBJECTS_SERVICES_RESPONSE_STATUS : byte
    {
        SUCCESS = 0x00
    }

    #endregion
}
