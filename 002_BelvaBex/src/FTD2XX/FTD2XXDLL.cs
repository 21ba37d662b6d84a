using System;
using System.Runtime.InteropServices;

namespace FTD2XX
{
    /// <summary>
    /// Calls into the FTDI USB driver (ftd2xx.dll) used by the USB DMX path. The handle is held as
    /// a 32-bit value, as the callers keep it; the callers' char arguments are the driver's 16-bit
    /// USHORT values.
    /// </summary>
    public static class FTD2XXDLL
    {
        private const string ModuleName = "ftd2xx.dll";

        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_Open(int deviceNumber, ref uint ftHandle);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_Close(uint ftHandle);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_Write(uint ftHandle, IntPtr lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_ResetDevice(uint ftHandle);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_SetDivisor(uint ftHandle, [MarshalAs(UnmanagedType.U2)] char usDivisor);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_SetDataCharacteristics(uint ftHandle, byte uWordLength, byte uStopBits, byte uParity);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_SetFlowControl(uint ftHandle, [MarshalAs(UnmanagedType.U2)] char usFlowControl, byte uXon, byte uXoff);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_ClrRts(uint ftHandle);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_Purge(uint ftHandle, uint dwMask);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_SetBreakOn(uint ftHandle);
        [DllImport(ModuleName)]
        public static extern FT_STATUS FT_SetBreakOff(uint ftHandle);
    }
}
