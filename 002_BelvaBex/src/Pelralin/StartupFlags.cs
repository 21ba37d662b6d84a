/*
 * Startup options as int bit values that combine by bitwise OR.
 */
#region Using Directives


#endregion

namespace Pelralin
{
    #region StartupFlags

    public enum StartupFlags
    {
        startupAllowResume = 0x01,
        startupAllowSecureRejoin = 0x02,
        startupAllowTrustCenterRejoin = 0x04,
        startupAllowAssociation = 0x08,
        startupAllowNetworkFormation = 0x10,
        startupDefault = 0x00,
        /// <summary>
        /// 0x0F sets the four low flags, everything except network formation (0x10).
        /// </summary>
        startupAllowJoining = 0x0F,
        /// <summary>
        /// 0x06 is secure rejoin (0x02) plus trust-center rejoin (0x04).
        /// </summary>
        startupAllowRejoining = 0x06,
        startupModes = 0x1F // startupAllowResume | startupAllowSecureRejoin | startupAllowTrustCenterRejoin | startupAllowAssociation | startupAllowNetworkFormation
    }

    #endregion

}
