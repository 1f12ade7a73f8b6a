using Reclaim.Core;
using Xunit;

public class WhatsAppSamsungTests
{
    [Fact]
    public void SamsungUsbCheckFindsDownloadModeAndDriverProblems()
    {
        var check = SamsungUsbCheck.FromDevices([
            new(@"USB\VID_04E8&PID_6860&MI_00\6&1A2B&0&0000", "SAMSUNG Mobile USB Modem", "ssudmdm", 0x0180200A, 0),
            new(@"USB\VID_04E8&PID_685D\5&3C4D&0&2", "", "", 0x01802400, 28),
            new(@"usb\vid_04e8&pid_685d\5&3c4d&0&2", "duplicate", "", 0, 0),
            new(@"USB\VID_046D&PID_C52B\5&1&0&3", "Logitech receiver", "usbccgp", 0, 0),
            new(@"USB\ROOT_HUB30\4&2F&0&0", "Root hub", "USBHUB3", 0, 0),
            new(@"HID\VID_046D&PID_C52B\7&1", "Mouse", "mouhid", 0, 0)]);
        Assert.Equal((4, 1, 2), (check.UsbNodeCount, check.UnidentifiedUsbNodeCount, check.Connections.Count));
        var download = check.Connections[0];
        Assert.True(download.DownloadModeCandidate && check.HasDownloadCandidate);
        Assert.Equal(("VID_04E8&PID_685D", "Samsung USB device"), (download.UsbId, download.Name));
        Assert.Contains("driver is not installed (code 28)", download.DriverLabel);
        Assert.False(check.Connections[1].DownloadModeCandidate);
        Assert.Equal("Possible Download Mode connection found", check.Headline);
        Assert.Equal("No Samsung USB connection found", SamsungUsbCheck.FromDevices([]).Headline);
    }

    [Fact]
    public void MacIoregListingBecomesUsbSnapshots()
    {
        const string listing = """
            +-o Root  <class IORegistryEntry, id 0x100000100, retain 28>
              +-o AppleT8103USBXHCI@00000000  <class AppleT8103USBXHCI, id 0x1000002d7, registered, matched, active, busy 0 (0 ms), retain 65>
              | {
              |   "IOClass" = "AppleT8103USBXHCI"
              | }
              | +-o SAMSUNG_Android@00100000  <class IOUSBHostDevice, id 0x100000a0b, registered, matched, active, busy 0 (0 ms), retain 30>
              |   {
              |     "idProduct" = 26717
              |     "USB Product Name" = "SAMSUNG USB"
              |     "idVendor" = 1256
              |     "USB Serial Number" = "R58M12345"
              |   }
              +-o USB2.0 Hub@01100000  <class IOUSBHostDevice, id 0x100000b0c, registered, matched, active, busy 0 (0 ms), retain 20>
                {
                  "idProduct" = 1552
                  "idVendor" = 1507
                }
            """;
        var devices = MacUsbService.ParseIoreg(listing);
        Assert.Equal([@"USB\VID_04E8&PID_685D\R58M12345", @"USB\VID_05E3&PID_0610\01100000"], devices.Select(d => d.InstanceId));
        Assert.Equal(["SAMSUNG USB", "USB2.0 Hub"], devices.Select(d => d.Name));
        Assert.True(SamsungUsbCheck.FromDevices(devices).HasDownloadCandidate);
    }
}
