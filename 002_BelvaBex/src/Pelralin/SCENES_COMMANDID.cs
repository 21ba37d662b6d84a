/*
 * Scene command codes stored as single bytes.
 */
#region Using Directives


#endregion

namespace Pelralin
{
    #region SCENES_COMMANDID

    public enum SCENES_COMMANDID : byte
    {
        ADD = 0,
        VIEW = 1,
        REMOVE = 2,
        REMOVE_ALL = 3,
        STORE = 4,
        RECALL = 5,
        GET = 6,
        /// <summary>
        /// The enhanced and copy commands start at 64, leaving 7 to 63 unnamed.
        /// </summary>
        ENHANCED_ADD = 64,
        ENHANCED_VIEW = 65,
        COPY = 66,
    }

    #endregion
}
