using Evvarix.Helpers;

namespace Evvarix.MemoryMap
{

    /// <summary>
    /// Byte offsets into the calibration memory of layout version 2, which describes up to four
    /// channels A to D.
    /// </summary>
    public enum MM2_Positions
    {
        /// <summary>    
        /// 2 Bytes Checksumme      
        /// </summary> 
        CHECKSUM = 0,
        /// <summary>       
        /// Version       
        /// </summary>        
        MM_VERSION = 2,
        /// <summary>               
        /// System-ID (Board)              
        /// </summary>                
        SYSID = 5,
        /// <summary>                
        /// 4 bytes Batchnr              
        /// </summary>                
        BATCH_NR = 9,
        /// <summary>                  
        /// 3 byte Seriennr              
        /// </summary>                
        SERIAL_NR = 13,
        /// <summary>                  
        /// Year - 2000                
        /// </summary>                
        PROD_DATE = 16,
        /// <summary>    
        /// Pos 1 : 0 = referenced, 1 = not referenced                  
        /// Pos 2-3 : 0 =  OSRAM BDC ; 1 = SFH (S14248) ; 2 = SFH (S14086)
        /// Pos 4-5 : not used                
        /// </summary>                
        SENSOR_ID = 18,
        /// <summary>  
        /// 0=2deg, 1=10deg              
        /// </summary>                
        OBSERVER = 19,
        /// <summary>                
        /// Anzahl im Module       
        /// </summary>                
        CHANNELS = 20,
        /// <summary>                
        /// Mired        
        /// </summary>                
        MIREK_MIN = 21,
        /// <summary>                
        /// Mired          
        /// </summary>                
        MIREK_MAX = 22,
        /// <summary>               
        /// Lumen Target         
        /// </summary>                
        LUMEN_TARGET = 23,
        /// <summary>                
        /// Powerlimit im %        
        /// </summary>                
        POWER_LIMIT = 24,
        /// <summary>                
        /// Normfactor            
        /// </summary>                
        NORM_FACTOR = 25,
        /// <summary>                
        /// ScaleX + TXR          
        /// </summary>                
        X_MULTIPLIER = 27,
        /// <summary>                
        /// Z + RZ            
        /// </summary>                
        Z_MULTIPLIER = 28,
        /// <summary>                
        /// Temp          
        /// </summary>                
        CRIT_TEMP = 29,
        /// <summary>                
        /// Temp HHysterese            
        /// </summary>                
        POWER_RED_TEMP = 30,
        /// <summary>                
        /// Temp OFF            
        /// </summary>                
        OFF_TEMP = 31,
        /// <summary>
        /// Each NTC coefficient spans two bytes, so the offsets step by two.
        /// </summary>
        NTC_COEF3 = 32, NTC_COEF2 = 34, NTC_COEF1 = 36, NTC_COEF0 = 38,

        /// <summary>
        /// Runtime counters take four bytes each, ending at offset 48 where the ageing words begin.
        /// </summary>
        TOT_RUNTIME = 40,
        TOT_RUNTIME_CRIT = 44,
        /// <summary>
        /// Two-byte ageing value per channel, from offset 48 up to 55.
        /// </summary>
        CHA_AGEING = 48, CHB_AGEING = 50, CHC_AGEING = 52, CHD_AGEING = 54,
        /// <summary>
        /// Per-channel single-byte parameters sit in eight-byte blocks from 72, 80, 88 and 96; the
        /// power bytes for channels A to C are packed together at 76 to 78 instead.
        /// </summary>
        CHA_TAR_CURRENT = 72, CHA_FOR_VOLTAGE = 73, CHA_VOLTAGE_DEG = 74, CHA_LED_COUNT = 75, CHA_POWER = 76,
        CHB_POWER = 77,   CHC_POWER = 78,   
        CHB_TAR_CURRENT = 80, CHB_FOR_VOLTAGE = 81, CHB_VOLTAGE_DEG = 82, CHB_LED_COUNT = 83, 
        CHC_TAR_CURRENT = 88, CHC_FOR_VOLTAGE = 89, CHC_VOLTAGE_DEG = 90, CHC_LED_COUNT = 91, 
        CHD_TAR_CURRENT = 96, CHD_FOR_VOLTAGE = 97, CHD_VOLTAGE_DEG = 98, CHD_LED_COUNT = 99, 
        /// <summary>
        /// X,Y,Z: unsigned short, Temp signed WORD
        /// </summary>
        CHA_BX_1931 = 112, CHA_BY_1931 = 114, CHA_BZ_1931 = 116, 
        /// <summary>
        /// Slope % (1931): unsigned WORD
        /// </summary>
        CHA_MX_DEG_1931 = 118, CHA_MY_DEG_1931 = 120, CHA_MZ_DEG_1931 = 122,
        /// <summary>
        /// Second set of base and slope words beside the 1931 set, in the same order.
        /// </summary>
        CHA_BX_19OT = 124, CHA_BY_19OT = 126, CHA_BZ_19OT = 128, 
        CHA_MX_DEG_19OT = 130, CHA_MY_DEG_19OT = 132, CHA_MZ_DEG_19OT = 134,
        /// <summary>
        /// Signed Word bzw. Short
        /// </summary>
        CHA_DX_CURRENT = 136, CHA_DY_CURRENT = 138, CHA_DZ_CURRENT = 140,
        /// <summary>
        /// dX1, dY1, dZ1
        /// </summary>
        CHA_DX_AGEING = 142, CHA_DY_AGEING = 144, CHA_DZ_AGEING = 146,
        /// <summary>
        /// Each channel's optical block is 36 bytes: base and slope for each set, current and
        /// ageing corrections, so channel B starts at 112 + 36 = 148.
        /// </summary>
        CHB_BX_1931 = 148, CHB_BY_1931 = 150, CHB_BZ_1931 = 152, CHB_MX_DEG_1931 = 154, CHB_MY_DEG_1931 = 156, CHB_MZ_DEG_1931 = 158,
        CHB_BX_19OT = 160, CHB_BY_19OT = 162, CHB_BZ_19OT = 164, CHB_MX_DEG_19OT = 166, CHB_MY_DEG_19OT = 168, CHB_MZ_DEG_19OT = 170,
        CHB_DX_CURRENT = 172, CHB_DY_CURRENT = 174, CHB_DZ_CURRENT = 176, CHB_DX_AGEING = 178, CHB_DY_AGEING = 180, CHB_DZ_AGEING = 182, 
        CHC_BX_1931 = 184, CHC_BY_1931 = 186, CHC_BZ_1931 = 188, CHC_MX_DEG_1931 = 190, CHC_MY_DEG_1931 = 192, CHC_MZ_DEG_1931 = 194,
        CHC_BX_19OT = 196, CHC_BY_19OT = 198, CHC_BZ_19OT = 200, CHC_MX_DEG_19OT = 202, CHC_MY_DEG_19OT = 204, CHC_MZ_DEG_19OT = 206,
        CHC_DX_CURRENT = 208, CHC_DY_CURRENT = 210, CHC_DZ_CURRENT = 212, CHC_DX_AGEING = 214, CHC_DY_AGEING = 216, CHC_DZ_AGEING = 218,
        CHD_BX_1931 = 220, CHD_BY_1931 = 222, CHD_BZ_1931 = 224, CHD_MX_DEG_1931 = 226, CHD_MY_DEG_1931 = 228, CHD_MZ_DEG_1931 = 230,
        CHD_BX_19OT = 232, CHD_BY_19OT = 234, CHD_BZ_19OT = 236, CHD_MX_DEG_19OT = 238, CHD_MY_DEG_19OT = 240, CHD_MZ_DEG_19OT = 242,
        /// <summary>
        /// Channel D's last word starts at 254 and ends at 255, so the layout fills exactly 256
        /// bytes.
        /// </summary>
        CHD_DX_CURRENT = 244, CHD_DY_CURRENT = 246, CHD_DZ_CURRENT = 248, CHD_DX_AGEING = 250, CHD_DY_AGEING = 252, CHD_DZ_AGEING = 254, 
    }
    /// <summary>
    /// Byte offsets for layout version 3, which holds a single channel and shifts most header
    /// fields relative to version 2.
    /// </summary>
    internal enum MM3_Positions
    {
        /// <summary>
        /// 2 Bytes Checksumme
        /// </summary>
        CHECKSUM = 0,
        /// <summary>
        /// Version
        /// </summary>
        MM_VERSION = 2,
        /// <summary>
        /// System-ID (Board)
        /// </summary>
        SYSID = 3,
        /// <summary>
        /// 4 bytes Batchnr
        /// </summary>
        BATCH_NR = 5,
        /// <summary> 
        /// Seriennr 
        /// </summary>
        SERIAL_NR = 9,
        /// <summary> 
        /// Year - 2000
        /// </summary>
        PROD_DATE = 13,
        /// <summary> 
        /// Pos 1 : 0 = referenced, 1 = not referenced
        /// Pos 2-3 : 0 =  OSRAM BDC ; 1 = SFH (S14248) ; 2 = SFH (S14086)
        /// Pos 4-5 : not used
        /// </summary>
        SENSOR_ID = 15,
        /// <summary>
        /// 0=2deg, 1=10deg
        /// </summary>
        OBSERVER = 16,
        /// <summary> 
        /// Anzahl im Module 
        /// </summary>
        CHANNELS = 17,

        /// <summary> 
        /// Mired 
        /// </summary>
        MIREK_MIN = 18,
        /// <summary> 
        /// Mired   
        /// </summary>
        MIREK_MAX = 19,
        /// <summary> 
        /// Lumen Target      
        /// </summary>
        LUMEN_TARGET = 20,
        /// <summary> 
        /// Powerlimit im %
        /// </summary>
        POWER_LIMIT = 22,
        /// <summary> 
        /// Normfactor      
        /// </summary>
        NORM_FACTOR = 24,
        /// <summary> 
        /// ScaleX + TXR  
        /// </summary>
        X_MULTIPLIER = 26,
        /// <summary> 
        /// Z + RZ     
        /// </summary>
        Z_MULTIPLIER = 27,
        /// <summary> 
        /// Temp    
        /// </summary>
        CRIT_TEMP = 50,
        /// <summary> 
        /// Temp HHysterese   
        /// </summary>
        POWER_RED_TEMP = 51,
        /// <summary> 
        /// Temp OFF   
        /// </summary>
        OFF_TEMP = 52,
        /// <summary>
        /// Two-byte NTC coefficients, as in version 2 but starting at 53.
        /// </summary>
        NTC_COEF3 = 53, NTC_COEF2 = 55, NTC_COEF1 = 57, NTC_COEF0 = 59,
        /// <summary>
        /// Version 3 keeps only channel A's parameters and optical block.
        /// </summary>
        CHA_TAR_CURRENT = 70, CHA_FOR_VOLTAGE = 71, CHA_VOLTAGE_DEG = 72, CHA_LED_COUNT = 73, CHA_POWER = 74,
        /// <summary>
        /// X,Y,Z: unsigned short, Temp signed WORD
        /// </summary>
        CHA_BX_1931 = 100, CHA_BY_1931 = 102, CHA_BZ_1931 = 104,
        /// <summary>
        /// Slope % (1931): unsigned WORD
        /// </summary>
        CHA_MX_DEG_1931 = 106, CHA_MY_DEG_1931 = 108, CHA_MZ_DEG_1931 = 110,
        /// <summary>
        /// Signed Word bzw. Short
        /// </summary>
        CHA_DX_CURRENT = 112, CHA_DY_CURRENT = 114, CHA_DZ_CURRENT = 116,
        /// <summary>
        /// dX1, dY1, dZ1
        /// </summary>
        CHA_DX_AGEING = 118, CHA_DY_AGEING = 120, CHA_DZ_AGEING = 122
    }

    /// <summary>
    /// Selects how a target colour is given: chromaticity coordinates, colour temperature, or RGB.
    /// </summary>
    public enum ComputingMode
    {
        XY = 1, CCT = 2, RGB = 3
    }

    /// <summary>
    /// None is -1 so that 0 to 2 can mark a real LED type.
    /// </summary>
    public enum LEDTypeColours
    {
        None = -1,
        Phosphor = 0,
        Blau = 1,
        Rot = 2
    }

    /// <summary>
    /// Per-channel result of a simulation; fluxpercent relates a channel's flux to the total.
    /// </summary>
    public struct ChannelData 
    {
        public LEDTypeColours LEDType;
        public double gain;
        public double flux;
        public double power;
        public double fluxpercent;
    }

    /// <summary>
    /// Simulation result; valid must be checked before the other fields are used.
    /// </summary>
    public struct RALTETRAOutputData
    {
        public ChannelData[] channeldata;
        public float TotalFlux;
        public float TotalPower;
        public Tristimulus Tri;
        public CIECoords []Eck;
        public bool valid;
    }

    /// <summary>
    /// Raw 16-bit optical correction words per channel as read from calibration memory.
    /// </summary>
    public struct OpticalParams
    {
        public ushort dX;
        public ushort dY;
        public ushort dZ;
        public ushort kX;
        public ushort kY;
        public ushort kZ;
        public ushort dXmA;
        public ushort dYmA;
        public ushort dZmA;
        public ushort dXAge;
        public ushort dYAge;
        public ushort dZAge;
    }

    /// <summary>
    /// Access to one module's calibration memory; Load and Save take the module number, and
    /// isLoaded reports whether data is present.
    /// </summary>
    public interface IMemoryMap
    {
        MMPILEDData data { get; }

        bool isLoaded { get; }

        void Load(byte ModuleNr);

        bool Save(byte ModuleNr);

        bool Delete();

        float[] getCurrGains();

        /// <summary>
        /// takeActualData chooses between the data now loaded and the values given in _in.
        /// </summary>
        RALTETRAOutputData getSimulationData(RALTETRAInputData _in, bool takeActualData);

        /// <summary>
        /// Returns the corner coordinates of the reachable colour area as a two-dimensional array.
        /// </summary>
        float[,] getEckCoords();
    }
}
