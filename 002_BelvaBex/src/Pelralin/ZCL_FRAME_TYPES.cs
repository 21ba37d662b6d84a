#region Using Directives


#endregion

namespace Pelralin
{
    #region ZCL_FRAME_TYPES

    /// <summary>
    /// Frame type in bits 0-1 of the cluster library frame control byte.
    /// </summary>
    public enum ZCL_FRAME_TYPES : byte
    {
        PROFILE_WIDE = 0,
        CLUSTER_SPECIFIC = 1
    }

    #endregion
}
