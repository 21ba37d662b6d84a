#region Using Directives


#endregion

namespace Pelralin
{
    #region Pelralin_Setup_Attribut

    /// <summary>
    /// Attribute ids of the manufacturer cluster PELRALIN_DEVICE_SETUP (0xFC00), written to the
    /// C4 input devices; numbered from 0 like those of EVVARIX_SPECIFIC.
    /// </summary>
    public enum Pelralin_Setup_Attribut : ushort
    {
        InputConfigurations = 0x0000,
        InputActions = 0x0001
    }

    #endregion
}
