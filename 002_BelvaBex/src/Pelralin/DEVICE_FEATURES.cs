#region Using Directives


#endregion

namespace Pelralin
{
    #region DEVICE_FEATURES

    /// <summary>
    /// Passed to SetDesignatedRole in the place of the channel mask; PERMIT_JOINING keeps the
    /// declared default there (0x00000800, channel 11).
    /// </summary>
    public enum DEVICE_FEATURES : uint
    {
        PERMIT_JOINING = 0x00000800
    }

    #endregion

    #region STACK_PROFILE

    /// <summary>
    /// Stack version, as the network descriptor counts it: 2 is "ZigBee up to r20".
    /// </summary>
    public enum STACK_PROFILE : byte
    {
        ZIGBEE_20 = 2
    }

    #endregion
}
