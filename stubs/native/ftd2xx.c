/* Stand-in for the FTDI USB driver library ftd2xx.dll (DllImport "ftd2xx.dll" in
 * 002_BelvaBex/src/FTD2XX/FTD2XXDLL.cs; Mono finds it as libftd2xx.so beside the assemblies).
 * No FTDI device is attached here: FT_Open finds no device, and every call on a handle
 * reports it invalid, as the driver does when nothing was opened. Status values: FT_STATUS. */
#include <stdint.h>

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2 };

uint32_t FT_Open(int32_t deviceNumber, uint32_t *handle)
{
    (void)deviceNumber;
    (void)handle;
    return FT_DEVICE_NOT_FOUND;
}

uint32_t FT_Close(uint32_t h) { (void)h; return FT_INVALID_HANDLE; }

uint32_t FT_Write(uint32_t h, const void *buf, uint32_t len, uint32_t *written)
{
    (void)h; (void)buf; (void)len;
    if (written)
        *written = 0;
    return FT_INVALID_HANDLE;
}

uint32_t FT_ResetDevice(uint32_t h) { (void)h; return FT_INVALID_HANDLE; }
uint32_t FT_SetDivisor(uint32_t h, uint16_t divisor) { (void)h; (void)divisor; return FT_INVALID_HANDLE; }
uint32_t FT_SetDataCharacteristics(uint32_t h, uint8_t bits, uint8_t stop, uint8_t parity)
{
    (void)h; (void)bits; (void)stop; (void)parity;
    return FT_INVALID_HANDLE;
}
uint32_t FT_SetFlowControl(uint32_t h, uint16_t flow, uint8_t xon, uint8_t xoff)
{
    (void)h; (void)flow; (void)xon; (void)xoff;
    return FT_INVALID_HANDLE;
}
uint32_t FT_ClrRts(uint32_t h) { (void)h; return FT_INVALID_HANDLE; }
uint32_t FT_Purge(uint32_t h, uint32_t mask) { (void)h; (void)mask; return FT_INVALID_HANDLE; }
uint32_t FT_SetBreakOn(uint32_t h) { (void)h; return FT_INVALID_HANDLE; }
uint32_t FT_SetBreakOff(uint32_t h) { (void)h; return FT_INVALID_HANDLE; }
