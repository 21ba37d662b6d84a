using System;
using BelvaBex;
using USBClassLibrary;
using Xunit;

namespace SyreTra.Tests.BelvaBex
{
    /// <summary>
    /// The USBClass stand-in lists the simulated stick (19A6:0004) and DALI interface (17B5:0020)
    /// from USBCLASS_DEVICES; the DALI interface is the DALIBusAccess stand-in, DMX over FTDI asks
    /// the ftd2xx stand-in.
    /// </summary>
    [Collection("USB devices")]
    public class DiscoveryTests
    {
        [Fact]
        public void EachDeviceTypeGivesItsInterfaceOnlyWhenPresent()
        {
            // May be null; restoring null in finally removes the variable again.
            string saved = Environment.GetEnvironmentVariable(USBClass.DevicesVariable);
            try
            {
                // GetUSBDevice scans every ';'-separated entry, so both devices can be listed in
                // any order.
                Environment.SetEnvironmentVariable(USBClass.DevicesVariable, "19A6:0004;17B5:0020");
                ColorControlDevice stick = ColorControlDevicesCollection.getColorControlDevice(DeviceType.PELRALIN_USB_STICK, "", "");
                Assert.IsType<ZenriRa>(stick);
                Assert.Equal(DeviceDiscoverResult.FOUND, stick.Discover());
                ColorControlDevice dali = ColorControlDevicesCollection.getColorControlDevice(DeviceType.LUNATONE_DALI_MOUSE, "", "");
                Assert.IsType<LTLunatone>(dali);
                Assert.Equal(DeviceDiscoverResult.FOUND, dali.Discover());
                Assert.NotEmpty(((LTLunatone)dali).SerialNumber);
                ColorControlDevice logger = ColorControlDevicesCollection.getColorControlDevice(DeviceType.TEXTFILE_LOGGER, "", "");
                Assert.IsType<ColorLogger>(logger);
                Assert.Equal(DeviceDiscoverResult.FOUND, logger.Discover());
                // The ftd2xx stand-in has no FTDI device attached.
                Assert.Equal(DeviceDiscoverResult.NOT_FOUND, ColorControlDevicesCollection.getColorControlDevice(DeviceType.DMX_FTDI, "", "").Discover());

                // GetUSBDevice turns a missing or empty value into no entries, so no VID and PID
                // match.
                Environment.SetEnvironmentVariable(USBClass.DevicesVariable, "");
                Assert.Null(ColorControlDevicesCollection.getColorControlDevice(DeviceType.PELRALIN_USB_STICK, "", ""));
                Assert.Null(ColorControlDevicesCollection.getColorControlDevice(DeviceType.LUNATONE_DALI_MOUSE, "", ""));
            }
            finally
            {
                Environment.SetEnvironmentVariable(USBClass.DevicesVariable, saved);
            }
        }
    }
}
