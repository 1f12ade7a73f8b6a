/*
 * Tests Samsung USB detection on hand-built Windows device lists and on parsed macOS ioreg output,
 * then WhatsApp crypt15 backup inspection and preservation through an adb stub. Each test instance
 * gets its own temp folder, removed on dispose. The preservation test points the stub at a
 * simulated phone folder through the RECLAIM_PHONE environment variable. That variable is
 * process-wide, so the collection attribute keeps tests sharing it from running in parallel.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Reclaim.Core;
using Xunit;

namespace Reclaim.Tests;

[Collection("RECLAIM_PHONE")]
public sealed class WhatsAppSamsungTests : IDisposable
{
    /// <summary>
    /// Created per test instance; Dispose deletes it recursively, including any saved backups and
    /// reports.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("reclaim-wa-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SamsungUsbCheckFindsDownloadModeAndDriverProblems()
    {
        // Only USB instance ids count as USB nodes, so the HID mouse is excluded. The lowercase
        // copy of the PID_685D id is treated as the same node, which leaves four USB nodes from
        // five USB rows. Two of them carry the Samsung vendor id, so two connections are expected.
        var check = SamsungUsbCheck.FromDevices([
            new(@"USB\VID_04E8&PID_6860&MI_00\6&1A2B&0&0000", "SAMSUNG Mobile USB Modem", "ssudmdm", 0x0180200A, 0),
            new(@"USB\VID_04E8&PID_685D\5&3C4D&0&2", "", "", 0x01802400, 28),
            new(@"usb\vid_04e8&pid_685d\5&3c4d&0&2", "duplicate", "", 0, 0),
            new(@"USB\VID_046D&PID_C52B\5&1&0&3", "Logitech receiver", "usbccgp", 0, 0),
            new(@"USB\ROOT_HUB30\4&2F&0&0", "Root hub", "USBHUB3", 0, 0),
            new(@"HID\VID_046D&PID_C52B\7&1", "Mouse", "mouhid", 0, 0)]);
        Assert.Equal((4, 1, 2), (check.UsbNodeCount, check.UnidentifiedUsbNodeCount, check.Connections.Count));
        // The PID_685D entry comes first. Its empty name is replaced with a generic label, and its
        // problem code 28 shows up in the driver text.
        var download = check.Connections[0];
        Assert.True(download.DownloadModeCandidate && check.HasDownloadCandidate);
        Assert.Equal(("VID_04E8&PID_685D", "Samsung USB device"), (download.UsbId, download.Name));
        Assert.Contains("driver is not installed (code 28)", download.DriverLabel);
        Assert.False(check.Connections[1].DownloadModeCandidate);
        Assert.Equal("Possible Download Mode connection found", check.Headline);
        // An empty device list still yields a headline rather than failing.
        Assert.Equal("No Samsung USB connection found", SamsungUsbCheck.FromDevices([]).Headline);
    }

    [Fact]
    public void MacIoregListingBecomesUsbSnapshots()
    {
        // Vendor and product ids appear in decimal: 1256 is 0x04E8 and 26717 is 0x685D, giving
        // VID_04E8&PID_685D. The hub has no serial number, so its instance id ends with the
        // location after the @ instead.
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

    /// <summary>A crypt15 backup: header length, header field 3 holding a 16-byte nonce in field 1, data, MD5 trailer.</summary>
    static byte[] Crypt15()
    {
        // Bytes as protobuf fields: header length 20 covers tag 0x1A (field 3, length-delimited),
        // its length 18, tag 0x0A (field 1), length 16, and 16 nonce bytes (1+1+1+1+16=20). Field
        // 3's 18 is 1+1+16.
        byte[] body = [20, 0x1A, 18, 0x0A, 16, .. new byte[16], .. Encoding.ASCII.GetBytes("encrypted data")];
        return [.. body, .. MD5.HashData(body)];
    }

    [Fact]
    public async Task InspectorChecksHeaderTrailerAndName()
    {
        var good = Crypt15();
        var bad = good.ToArray();
        // Flipping one bit of the last trailer byte leaves the header intact, so only the checksum
        // status should change.
        bad[^1] ^= 1;
        // The crypt14 file holds a crypt15 header, and the notes file has a name the inspector
        // rejects with an IOException.
        foreach (var (name, bytes) in new[] { ("msgstore.db.crypt15", good), ("msgstore-2024-05-01.1.db.crypt15", bad), ("msgstore.db.crypt14", good), ("notes.db.crypt15", good) })
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
        Task<WhatsAppBackupInspection> Inspect(string name) => WhatsAppBackupInspector.InspectAsync(Path.Combine(dir, name), default);

        var ok = await Inspect("msgstore.db.crypt15");
        Assert.Equal((good.Length, Convert.ToHexString(SHA256.HashData(good))), (ok.Bytes, ok.Sha256));
        Assert.StartsWith("Recognized crypt15 header", ok.HeaderStatus);
        Assert.StartsWith("MD5 trailer matches", ok.ChecksumStatus);
        Assert.StartsWith("MD5 trailer not confirmed", (await Inspect("msgstore-2024-05-01.1.db.crypt15")).ChecksumStatus);
        Assert.Equal("Filename and encrypted header disagree", (await Inspect("msgstore.db.crypt14")).HeaderStatus);
        await Assert.ThrowsAsync<IOException>(() => Inspect("notes.db.crypt15"));
    }

    [Fact]
    public async Task PreserveAsyncSavesVerifiesAndInspectsEachBackup()
    {
        var phone = Path.Combine(dir, "phone");
        const string personal = "sdcard/Android/media/com.whatsapp/WhatsApp/Databases/msgstore.db.crypt15";
        const string business = "sdcard/Android/media/com.whatsapp.w4b/WhatsApp Business/Databases/msgstore-2024-05-01.1.db.crypt15";
        foreach (var path in new[] { personal, business })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(phone, path))!);
            File.WriteAllBytes(Path.Combine(phone, path), Crypt15());
        }
        // The stub reads this file as the connected device: serial WA01 in device state.
        File.WriteAllText(Path.Combine(phone, "phone.json"), """{"serial":"WA01","state":"device","props":{"ro.product.model":"Pixel 7"},"packages":{}}""");
        Environment.SetEnvironmentVariable("RECLAIM_PHONE", phone);
        var adb = new AdbService(Path.Combine(Phones.Stubs, "adb"));

        var scan = await adb.CheckWhatsAppBackupsAsync("WA01", default);
        Assert.Equal(["Business", "Personal"], scan.Backups.Select(b => b.Profile).Order());
        // This crypt14 path has no file in the phone folder, so its copy fails. That makes the
        // expected counts 2 verified and 1 failed, and leaves that entry with no inspection.
        var backups = scan.Backups.Append(WhatsAppBackup.FromPhonePath("/sdcard/WhatsApp/Databases/msgstore.db.crypt14")!).ToArray();
        var service = new WhatsAppPreservationService(adb);
        var report = await service.PreserveAsync("WA01", backups, Path.Combine(dir, "saved"), null, default);

        Assert.Equal((2, 1, 0, false), (report.Verified, report.Failed, report.NotAttempted, report.Cancelled));
        foreach (var e in report.Entries.Where(e => e.SavedAs is not null))
        {
            Assert.Equal(Crypt15(), File.ReadAllBytes(Path.Combine(report.Folder, e.SavedAs!)));
            Assert.StartsWith("Recognized crypt15 header", e.Inspection!.HeaderStatus);
        }
        Assert.Null(report.Entries.Single(e => e.SavedAs is null).Inspection);
        var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(report.Folder, "whatsapp-backup-report.json"))).RootElement;
        Assert.Equal(2, json.GetProperty("Verified").GetInt32());

        // An already-cancelled token stops the run before any copy, so all three backups are
        // counted as not attempted.
        var stopped = await service.PreserveAsync("WA01", backups, Path.Combine(dir, "saved"), null, new CancellationToken(true));
        Assert.Equal((true, 3), (stopped.Cancelled, stopped.NotAttempted));
    }
}
