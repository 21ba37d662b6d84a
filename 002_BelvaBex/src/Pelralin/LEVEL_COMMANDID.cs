/*
 * Level command codes as bytes; each WITH_ONOFF value is its counterpart in 0 to 3 plus 4.
 */
#region Using Directives


#endregion

namespace Pelralin
{
	#region LEVEL_COMMANDID

	public enum LEVEL_COMMANDID : byte
	{
		MOVE_TO_LEVEL = 0,
		MOVE = 1,
		STEP = 2,
		STOP = 3,
		MOVE_TO_LEVEL_WITH_ONOFF = 4,
		MOVE_WITH_ONOFF = 5,
		STEP_WITH_ONOFF = 6,
		STOP_WITH_ONOFF = 7,
	}

	#endregion

}
