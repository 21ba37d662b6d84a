/*
 * Color-control command codes backed by byte, so each member converts to exactly one byte.
 */
#region Using Directives


#endregion

namespace Pelralin
{
    #region COLOR_CONTROL_COMMANDID

    public enum COLOR_CONTROL_COMMANDID : byte
    {
        MOVE_TO_HUE = 0,
        MOVE_HUE = 1,
        STEP_HUE = 2,
        MOVE_TO_SATURATION = 3,
        MOVE_SATURATION = 4,
        STEP_SATURATION = 5,
        MOVE_TO_HUE_AND_SATURATION = 6,
        MOVE_TO_COLOR = 7,
        MOVE_COLOR = 8,
        STEP_COLOR = 9,
        MOVE_TO_CCT = 10,
        /// <summary>
        /// Values jump from 10 to 64 here, and 69, 70 and 72 to 74 also have no member.
        /// </summary>
        ENHANCED_MOVE_TO_HUE = 64,
        ENHANCED_MOVE_HUE = 65,
        ENHANCED_STEP_HUE = 66,
        ENHANCED_MOVE_TO_HUE_AND_SATURATION = 67,
        COLOR_LOOP_SET = 68,
        STOP_MOVE_STEP = 71,
        MOVE_CCT = 75,
        STEP_CCT = 76,
    }

    #endregion
}
