/*
 * Holds one network node's serializable record: number, short address, endpoint, group ids,
 * coordinates, identifiers and type. Runtime-only state sits alongside it: a per-device copy of
 * the attribute template from ZenriRa.Attributes and a concurrent neighbour table keyed by
 * address. The constructor and the OnDeserialized hook both rebuild those two, because they are
 * not data members. ModelIdentifier reads the model string and, as a side effect, updates Name and
 * type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Pelralin;

namespace BelvaBex
{
    [DataContract]
    public class DeviceData
    {
        private string _name;
        [DataMember]
        public int Nr { get; private set; }
        [DataMember]
        public string Name { get { return _name; } set { if (value != _name) { _name = value; } } }
        [DataMember]
        public ushort Address { get; private set; }
        /// <summary>
        /// Prints four upper-case hex digits after 0x, so address 26 gives "0x001A".
        /// </summary>
        public string AddressHex { get { return string.Format("0x{0:X04}", Address); } }
        [DataMember]
        public byte EndPoint { get; set; }
        [DataMember]
        public List<ushort> Groups { get; private set; }
        public string GroupsDisplayString { get { return string.Join(",", Groups.ToArray()); ; } }
        public string ModelIdentifier
        {
            get
            {
                // Reads attribute 0x0005 of the Basic cluster. The lookup needs Attributes built
                // and both keys present, otherwise indexing throws.
                if (Attributes[Pelralin.CLUSTER_ID.BASIC][0x0005].StringVal != null)
                {
                    _name = Attributes[Pelralin.CLUSTER_ID.BASIC][0x0005].StringVal;
                    // A name containing "PI-LED LTC" marks the device LIGHT, "Wally" marks it
                    // WALLY, and anything else UNKNOWN. A null value also sets UNKNOWN but keeps
                    // the previous name.
                    if (_name.Contains("PI-LED LTC"))
                        this.type = ZigbeeDevice.LIGHT;
                    else if (_name.Contains("Wally"))
                        this.type = ZigbeeDevice.WALLY;
                    else
                        this.type = ZigbeeDevice.UNKNOWN;
                    return _name;
                }
                else
                    this.type = ZigbeeDevice.UNKNOWN;
                return string.Empty;
            }
        }
        [DataMember]
        public float[] coords { get; set; }
        [DataMember]
        public string[] identifier { get; set; }
        [DataMember]
        public ZigbeeDevice type { get; set; }
        public int lastLQI { get; set; }
        public int cntReleased { get; set; }
        public ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> Attributes;

        private ConcurrentDictionary<ushort, CNeighbourTableListRecord> _NeighbourDeviceList;
        public ConcurrentDictionary<ushort, CNeighbourTableListRecord> Neighbours { get { return _NeighbourDeviceList; } }

        /// <summary>
        /// New device item
        /// </summary>
        public DeviceData(int _Nr, ushort _address, byte _endpoint)
        {
            Nr = _Nr;
            Address = _address;
            Groups = new List<ushort>();
            EndPoint = _endpoint;
            cntReleased = 0;
            if (ZenriRa.Attributes != null)
                CloneAttributes(ZenriRa.Attributes);
            _name = String.Empty;
            coords = new float[3];
            identifier = new string[3] {string.Empty, string.Empty, string.Empty };
            type = ZigbeeDevice.UNKNOWN;
            _NeighbourDeviceList = new ConcurrentDictionary<ushort, CNeighbourTableListRecord>();
        }
        /// <summary>
        /// Data-contract deserialization skips the constructor, so the attribute copy and an empty
        /// neighbour table are rebuilt here. Neighbours, lastLQI and cntReleased are not data
        /// members, so they start empty or zero after loading.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            if (ZenriRa.Attributes != null)
                CloneAttributes(ZenriRa.Attributes);
            _NeighbourDeviceList = new ConcurrentDictionary<ushort, CNeighbourTableListRecord>();
        }
        /// <summary>
        /// Returns false and keeps the existing record when the address is already in the table.
        /// </summary>
        public bool AddDevice(ushort wAddress, CNeighbourTableListRecord nb)
        {
            return _NeighbourDeviceList.TryAdd(wAddress, nb);
        }
        /// <summary>
        /// Builds a new ZB_Attribute for each template entry from its cluster id, identifier, name,
        /// type and flags, so devices don't share attribute objects. Only the outer map is
        /// read-only; the per-cluster dictionaries stay writable.
        /// </summary>
        private void CloneAttributes(IDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> a)
        {
            IDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> atts = new Dictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>>();
            foreach (var cl in a)
            {
                atts.Add(cl.Key, new Dictionary<int, ZB_Attribute>(cl.Value.Count));
                foreach (var att in a[cl.Key])
                {
                    atts[cl.Key].Add(att.Key, new ZB_Attribute(att.Value.ClusterId, att.Value.Identifier, att.Value.Name, att.Value.Type, att.Value.Mandatory, att.Value.ReadOnly));
                }
            }
            Attributes = new ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>>(atts);

        }
        public string Info
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Address = " + AddressHex);
                sb.AppendLine("Name = " + _name);
                // coords must hold at least three entries here, or indexing throws.
                sb.AppendLine(string.Format("coords = {0} / {1} / {2}", coords[0], coords[1], coords[2]));
                sb.AppendLine("groups = " + string.Join(", ", Groups.ToArray()));
                return sb.ToString();
            }
        }
    }

}
