/*
 * Request codes and matching response codes as ushort values; each response is its request with
 * bit 0x8000 set.
 */
#region Using Directives


#endregion

// specifies the namespace of this module ( "class file" )

namespace Pelralin
{
	#region ZDO_REQUESTS

	public enum ZDO_REQUESTS : ushort
	{
		IEEE_Addr = 0x0001,
		Bind_req = 0x0021,
		Unbind_req = 0x0022,

		Mgmt_Lqi = 0x0031,
		Mgmt_Rtg = 0x0032,
		Mgmt_Bind_req = 0x0033,
		Mgmt_Leave = 0x0034,
		Mgmt_Permit_joining = 0x0036,
	}

	#endregion

	#region ZDO_RESPONSES

	/// <summary>
	/// For example, Bind_req 0x0021 with 0x8000 set gives Bind_rsp 0x8021.
	/// </summary>
	public enum ZDO_RESPONSES : ushort
	{
		IEEE_Addr = 0x8001,
		Bind_rsp = 0x8021,
		Unbind_rsp = 0x8022,

		Mgmt_Lqi = 0x8031,
		Mgmt_Rtg = 0x8032,
		Mgmt_Bind_rsp = 0x8033,
		Mgmt_Leave = 0x8034,
		Mgmt_Permit_joining = 0x8036,
	}

	#endregion
}
