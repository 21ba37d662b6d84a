/*
 * Describes a group by id, name, description and member device addresses, serialized as a data
 * contract. The Name setter also derives ShortName, which Displayname shows.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace BelvaBex
{
    [DataContract]
    public class Group
    {
        [DataMember]
        public ushort ID { get; private set; }
        public string ShortName { get; private set; }
        /// <summary>
        /// Pads the ID to two digits: ID 3 with short name "Hall" gives "03-Hall".
        /// </summary>
        public string Displayname { get { return ID.ToString("00") + "-" + ShortName; } }
        [DataMember]
        public string Name
        {
            get { return _name; }
            // Empty input becomes "Group <ID>". _name keeps the full text, while ShortName is cut
            // to 15 characters and passed through ASCII, which turns non-ASCII characters into
            // '?'. A null value would throw at Length; the constructor substitutes the default
            // name to avoid that.
            set
            {
                if (value == string.Empty)
                    value = "Group " + ID.ToString();
                _name = value;
                if (value.Length > 15)
                    value = value.Substring(0, 15);
                asciiString = Encoding.ASCII.GetBytes(value);
                ShortName = Encoding.ASCII.GetString(asciiString);
            }
        }
        private string _name;
        [DataMember]
        public string Description;
        private byte[] asciiString;
        [DataMember]
        public List<ushort> Devices { get; private set; }
        public string DeviceDisplayString
        {
            get
            {
                StringBuilder sb = new StringBuilder(100);

                foreach (var d in Devices)
                {
                    // Writes each address as four hex digits followed by a comma, so [0x12,
                    // 0xABCD] gives "0012,ABCD,".
                    sb.Append(d.ToString("X4") + ",");
                }
                return sb.ToString();
            }
        }
        public Group(ushort id, string name)
        {
            this.ID = id;
            if (name != null)
                this.Name = name;
            else
                this.Name = "Group " + id.ToString();
            this.Description = string.Empty;
            this.Devices = new List<ushort>();
        }
    }
    }
