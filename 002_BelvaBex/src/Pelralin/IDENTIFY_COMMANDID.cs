/*
 * Two identify command codes stored as single bytes, valued 0 and 1.
 */
#region Using Directives


#endregion

namespace Pelralin
{
    #region IDENTIFY_COMMANDID

    public enum IDENTIFY_COMMANDID : byte
    {
        IDENTIFY = 0,
        IDENTIFY_QUERY = 1,
    }

    #endregion
}
