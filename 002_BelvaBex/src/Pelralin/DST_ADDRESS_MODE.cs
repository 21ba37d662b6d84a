/*
 * Destination address modes as ushort values, implicitly numbered 0 through 3.
 */
#region Using Directives


#endregion

namespace Pelralin
{
    #region DST_ADDRESS_MODE

    public enum DST_ADDRESS_MODE : ushort
    {
        NONE,
        GROUP,
        SHORT,
        LONG,
    }

    #endregion

}
