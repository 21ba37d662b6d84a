/*
 * A single int-backed profile identifier, 0x0104 for home automation.
 */
#region Using Directives


#endregion

namespace Pelralin
{
    #region ZIGBEE_PROFILE_ID

    public enum ZIGBEE_PROFILE_ID : int
    {
        HOME_AUTOMATION = 0x0104,
    }

    #endregion
}
