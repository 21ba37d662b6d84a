using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelvaBex
{
    /// <summary>
    /// Represents ZigBee Network
    /// </summary>
    public class ZigbeeNetwork
    {
        public ulong ExtendedPANID { get; set; }

        /// <summary>
        /// Shows the 64-bit id as eight colon-separated hex pairs, most significant first;
        /// 0x0123456789ABCDEF becomes "01:23:45:67:89:AB:CD:EF".
        /// </summary>
        public string sExtendedPANID
        {
            get { 
                string qwExtendedPANID = string.Format("{0:X16}",ExtendedPANID);
                StringBuilder sb = new StringBuilder(24);
                for (int i = 0; i < 8; i++)
                {
                    sb.Append(qwExtendedPANID.Substring(i*2,2)+":");
                }
                // Removes the colon after the last pair.
                sb.Remove(sb.Length-1, 1);
                return sb.ToString();    
            }
        }

        public byte LogicalChannel { get; set; }

        public bool PermitJoining { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZigbeeNetwork"/> class.
        /// </summary>
        /// <param name="m_qwExtendedPANID">The extended PAN id.</param>
        /// <param name="m_nLogicalChannel">The logical channel.</param>
        /// <param name="m_bPermitJoining">The permit joining flag.</param>
        public ZigbeeNetwork(ulong m_qwExtendedPANID, byte m_nLogicalChannel, byte m_bPermitJoining)
        {
            ExtendedPANID = m_qwExtendedPANID;
            LogicalChannel = m_nLogicalChannel;
            // Any nonzero byte means joining is permitted.
            PermitJoining = m_bPermitJoining > 0;
        }

    }
}
