#region Using Directives


#endregion

namespace Pelralin
{
    #region EVVARIX_COMMANDID

    /// <summary>
    /// Commands of the manufacturer cluster EVVARIX_SPECIFIC (0xFC01), named when logged. No
    /// command of it is sent, none is known.
    /// </summary>
    public enum EVVARIX_COMMANDID : byte
    {
    }

    #endregion
}
