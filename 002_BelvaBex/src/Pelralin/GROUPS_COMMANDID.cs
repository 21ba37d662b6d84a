/*
 * Group command codes as bytes, numbered one after another from 0 to 5.
 */
#region Using Directives


#endregion

namespace Pelralin
{
	#region GROUPS_COMMANDID

	public enum GROUPS_COMMANDID : byte
	{
		ADD = 0,
		VIEW = 1,
		GET = 2,
		REMOVE = 3,
		REMOVE_ALL = 4,
		ADD_IF_IDENTIFYING = 5
	}

	#endregion

}
