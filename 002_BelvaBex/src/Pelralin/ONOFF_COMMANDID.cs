/*
 * On/off command codes as bytes: off 0, on 1, toggle 2.
 */
#region Using Directives


#endregion

namespace Pelralin
{
    #region ONOFF_COMMANDID

    public enum ONOFF_COMMANDID : byte
    {
        OFF = 0,
        ON = 1,
        TOGGLE = 2,
    }

    #endregion
}
