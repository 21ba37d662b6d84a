using System;

namespace BelvaBex
{
    /// <summary>
    /// Zigbee layer Binding table entry
    /// </summary>
    public class BindingTableEntry
    {
        /// <summary>
        /// Gets or sets the source address of the  binding table entry
        /// </summary>
        public UInt64 SrcAddress { get; set; }
        /// <summary>
        /// Gets or sets the source endpoint of the binding table entry
        /// </summary>
        public byte SrcEp { get; set; }
        /// <summary>
        /// Gets or sets the cluster ID of the binding table entry
        /// </summary>
        public ushort ClusterID { get; set; }
        /// <summary>
        /// Gets or sets the destination address mode of the binding table entry, expect IEEE mode
        /// </summary>
        public byte DstAddrMode { get; set; }
        /// <summary>
        /// Gets or sets the destination long address
        /// </summary>
        public UInt64 DstAddr64 { get; set; }
        /// <summary>
        /// Gets or sets the destination short address
        /// </summary>
        public ushort DstAddr { get; set; }
        /// <summary>
        /// Gets or sets the destination end point
        /// </summary>
        public byte DstEp { get; set; }
    }
}
