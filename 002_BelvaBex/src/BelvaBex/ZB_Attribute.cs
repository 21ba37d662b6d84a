using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.IO.Ports;
using System.Linq;
using Pelralin;
namespace BelvaBex
{
    /// <summary>
    /// Pelralin color control (HSX) zigbee attribute.
    ///     Reference: [Pelralin HSX color control manual] 
    ///     http://www.pelralin.de/products/pelralin-if2-color-control/downloads.php?t=e
    ///     https://www.pelralin.de/de/documents/downloads/pelralin-if2-color-control/manuals/
    /// </summary>

    public class ZB_Attribute
    {
        /// <summary>
        /// Zigbee feature cluster domain.
        /// </summary>
        public CLUSTER_ID ClusterId;
        /// <summary>
        /// Zigbee feature attribute, indentifier
        /// </summary>
        public int Identifier;
        /// <summary>
        /// Zigbee feature attribute name
        /// </summary>
        public string Name;
        /// <summary>
        /// Zigbee feature attribute data type
        /// </summary>
        public ZB_DATA_TYPE Type;
        /// <summary>
        /// Variable to store the status info from Zigbee
        /// </summary>
        public byte Status;
        /// <summary>
        /// The attribute can only be read
        /// </summary>
        public bool ReadOnly;
        /// <summary>
        /// Mandatory
        /// </summary>
        public bool Mandatory;
        /// <summary>
        /// String value
        /// </summary>
        private string _StringVal;
        /// <summary>
        /// Signed int value
        /// </summary>
        private int _IntVal;
        /// <summary>
        /// signed int 64 bit value
        /// </summary>
        private Int64 _Int64Val;
        /// <summary>
        /// unsigned int value
        /// </summary>
        private uint _UIntVal;
        /// <summary>
        /// unsigned int 64 bit value
        /// </summary>
        private UInt64 _UInt64Val;
        /// <summary>
        /// Boolean value
        /// </summary>
        private bool _BoolVal;
        /// <summary>
        /// Enum value
        /// </summary>
        private int _EnumVal;
        /// <summary>
        /// Array value
        /// </summary>
        private List<byte> _ArrayVal;
        /// <summary>
        /// Gets or sets the string value of the attribute and display
        /// </summary>
        public string StringVal {
            get { return _StringVal; }
            set
            {
                // Setting the value also overwrites DisplayValue, so whichever typed setter ran
                // last decides what is displayed, regardless of Type.
                _StringVal = value;
                DisplayValue = value;
            }
        }
        /// <summary>
        /// Gets or sets the 32 bit signed integer value of the attribute and display it
        /// </summary>
        public int IntVal
        {
            get { return _IntVal; }
            set
            {
                _IntVal = value;
                // Display text uses the current culture's ToString, so a negative value may show
                // with a culture-specific sign.
                DisplayValue = value.ToString();
            }
        }
        /// <summary>
        /// Gets or sets the 64 bit signed integer value of the attribute and display it
        /// </summary>
        public Int64 Int64Val
        {
            get { return _Int64Val; }
            set
            {
                _Int64Val = value;
                DisplayValue = value.ToString();
            }
        }
        /// <summary>
        /// Gets or sets the unsigned 32 bit integer value of the attribute and display it
        /// </summary>
        public uint UIntVal
        {
            get { return _UIntVal; }
            set
            {
                _UIntVal = value;
                DisplayValue = value.ToString();
            }
        }
        /// <summary>
        /// Gets or sets the unsigned 64 bit integer value of the attribute and display it
        /// </summary>
        public UInt64 UInt64Val
        {
            get { return _UInt64Val; }
            set
            {
                _UInt64Val = value;
                DisplayValue = value.ToString();
            }
        }
        /// <summary>
        /// Gets or sets the boolean value of the attribute and display it
        /// </summary>
        public bool BoolVal
        {
            get { return _BoolVal; }
            set
            {

                // DisplayValue becomes "True" or "False", the capitalised Boolean.ToString form.
                _BoolVal = value;
                DisplayValue = value.ToString();
            }
        }
        /// <summary>
        /// Gets or sets the enumerate value of the attribute and display it
        /// </summary>
        public int EnumVal
        {
            get { return _EnumVal; }
            set
            {

                // Only the raw number is displayed, not an enum member name, e.g. 2 shows as "2".
                _EnumVal = value;
                DisplayValue = value.ToString();
            }
        }
        /// <summary>
        /// Gets the display value of the attribute
        /// </summary>
        public string DisplayValue { get; private set; }
        /// <summary>
        /// Gets or sets the array value of the attribute and display it 
        /// </summary>
        public List<byte> ArrayVal
        {
            get { return _ArrayVal; }
            set
            {
                _ArrayVal = value;
                // The bytes are displayed in hex, e.g. "80-00-80-00"; a null list displays as empty.
                DisplayValue = value == null ? string.Empty : BitConverter.ToString(value.ToArray());
            }
        }
        /// <summary>
        /// Gets or sets the array item data type of the attribute
        /// </summary>
        public ZB_DATA_TYPE ArrayDataType { set; get; }
        /// <summary>
        /// Constructor of the Zigbee attribute
        /// </summary>
        /// <param name="_ClusterID">the Zigbee feature domain</param>
        /// <param name="_Identifier">identifier of the attribute</param>
        /// <param name="_Name">name of the attribute</param>
        /// <param name="_Type">data type of the attribute</param>
        /// <param name="_Mandatory">whether the attribute is mandatory</param>
        /// <param name="_ReadOnly">whether the attribute can only be read</param>
        public ZB_Attribute(CLUSTER_ID _ClusterID, int _Identifier, string _Name, ZB_DATA_TYPE _Type, bool _Mandatory = false, bool _ReadOnly = true)
        {
            // Fields are assigned in the same order as the parameters; none of the typed value
            // fields is set, so each reads as its default (0, false or null) until a setter runs.
            this.ClusterId = _ClusterID;
            this.Identifier = _Identifier;
            this.Name = _Name;
            this.Type = _Type;
            this.Mandatory = _Mandatory;
            this.ReadOnly = _ReadOnly;
            // Status starts at 0x00 and keeps that value until code outside the constructor
            // assigns a status.
            this.Status = 0x00;              // default value
            // DisplayValue starts empty rather than null, so a display binding has text before any
            // value setter runs.
            this.DisplayValue = string.Empty;
        }
    }
}
