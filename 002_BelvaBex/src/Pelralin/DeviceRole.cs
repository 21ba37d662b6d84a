/*
 * Device roles; 129 and 130 equal router (1) and end device (2) plus 0x80.
 */
#region Using Directives


#endregion

namespace Pelralin
{
    #region DeviceRole
    public enum DeviceRole
    {
        roleCoordinator = 0,
        roleRouter = 1,
        roleEndDevice = 2,
        roleLowPowerRouter = 129,
        roleSleepingEndDevice = 130
    }

    #endregion
}
