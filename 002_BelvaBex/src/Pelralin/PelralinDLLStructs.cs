using System;

namespace Pelralin
{
    // ZigBee Network Descriptor
    public struct CZigBeeNetworkDescriptor
    {
        // order is important because it's passed/received the binary way
        public UInt64 m_qwExtendedPANID;    // Extended PAnID of the network, EUI-64
        public byte m_nLogicalChannel;     // Network logical channel in range 11 - 26
        public byte m_nStackProfile;       // Stack profile identifier, 1 identifies ZigBee
        public byte m_nZigBeeVersion;      // ZigBee version = 2 identifies up to r20 (at least)
        public byte m_nBeaconOrder;        // Bxxxx - 4 bits only, 0x0F, 15 is non BEACON
        public byte m_nSuperframeOrder;    // Sxxxx - 4 bits only, 0x0F, 15 is non BEACON
        public byte m_bPermitJoining;      // information for self and possible forms of joining nwk
        public byte m_bRouterCapacity;     // > 0 capability available
        public byte m_bEndDeviceCapacity;  // > 0 capability available

        /// <summary>
        /// C# 5 structs cannot declare a parameterless constructor, so the unused int lets this
        /// explicit one exist. It yields the same all-zero record as
        /// default(CZigBeeNetworkDescriptor).
        /// </summary>
        public CZigBeeNetworkDescriptor( int dummy)
        {
            m_qwExtendedPANID   = 0;
            m_nLogicalChannel   = 0;
            m_nStackProfile     = 0;
            m_nZigBeeVersion    = 0;
            m_nBeaconOrder      = 0;
            m_nSuperframeOrder  = 0;
            m_bPermitJoining    = 0;
            m_bRouterCapacity   = 0;
            m_bEndDeviceCapacity = 0;
        }
    }

    // ZigBee Network Neighbour List
    public struct CNeighbourTableListRecord
    {
        // MSB-first order because it's passed/received the binary way
        public UInt64 m_qwExtendedPANID;     // Extended PAnID of the network, EUI-64
        public UInt64 m_qwExtendedAddress;   // 64-bit IEEE 802.15.4 address
        public UInt16 m_wdShortAddress;      // 16-bit network address
        public byte m_nDeviceType;         // last found state for this info record

        // 5-0 Indefinite,Child,Degenerate,is SELF? capacityhints - true, 7=minimal state
        // Sen/Zig - 1:true,statusbits for secure success, protected, relationship to children
        // 4 = Rx-On-WhenIdle-State (could have MAC timeout in sleep mode)
        // 3 = SENDER: 0 = Coordinator , 1 = Router, 2 = End Device, 3 >= Sleeping
        // 2 = ZigBee is parentship/relationship: 0 = Parent, 1 = Child
        // 1 = relationship:Sibling/Indefinite, 0 = NOT
        // 0 = 0,2 PANID used, 1,3 look for better PANID

        public byte m_nPermitJoining;    // Can accept capacities for other devices, 0 = no capacity
        public byte m_nDepth;            // 0 coordinator, 1 coordinators children, 15 = undetectable
        public byte m_LQI;               // Link Quality Indicator of last access

        /// <summary>
        /// The unused int serves the same purpose as in CZigBeeNetworkDescriptor; the result equals
        /// default(CNeighbourTableListRecord).
        /// </summary>
        public CNeighbourTableListRecord( int dummy)
        {
            m_qwExtendedPANID = 0;
            m_qwExtendedAddress = 0;
            m_wdShortAddress = 0;
            m_nDeviceType = 0;
            m_nPermitJoining = 0;
            m_nDepth = 0;
            m_LQI = 0;
        }

        public int Relationship()
        {
          // This keeps bits 1..3 of the device-type byte and returns 0..7. Bit 0 and the upper
          // nibble are dropped. For example, 0x0B gives (0x0B & 0x0F) >> 1 = 5.
          return ( m_nDeviceType & 0x0F ) >> 1;
        }
    }
}
