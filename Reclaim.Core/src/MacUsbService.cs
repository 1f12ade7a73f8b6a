/*
 * Lists the USB devices macOS sees with `ioreg -p IOUSB -l -w 0`, turns each one with a vendor
 * and product ID into a snapshot with a Windows-style USB\VID_xxxx&PID_yyyy\serial instance ID,
 * and hands them to SamsungUsbCheck.FromDevices. It only reads the listing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Reclaim.Core;

public static class MacUsbService
{
    private static readonly Regex NodeLine = new(@"^[\s|]*\+-o (?<name>[^@<]+?)(?:@(?<location>[0-9A-Fa-f]+))?\s+<class ", RegexOptions.CultureInvariant);
    private static readonly Regex PropertyLine = new(@"^[\s|]*""(?<key>[^""]+)"" = (?<value>.*)$", RegexOptions.CultureInvariant);

    public static async Task<SamsungUsbCheck> CheckSamsungAsync(CancellationToken ct)
    {
        using var process = Process.Start(new ProcessStartInfo("/usr/sbin/ioreg", "-p IOUSB -l -w 0")
            { RedirectStandardOutput = true, UseShellExecute = false })
            ?? throw new IOException("macOS did not return its USB device list.");
        string listing = await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        if (process.ExitCode != 0) throw new IOException("macOS did not return its USB device list.");
        return SamsungUsbCheck.FromDevices(ParseIoreg(listing));
    }

    /// <summary>
    /// Reads the nodes of an ioreg IOUSB listing. Nodes without idVendor and idProduct (the
    /// controllers) are left out; the serial number, else the location, ends the instance ID.
    /// </summary>
    public static IReadOnlyList<UsbDeviceSnapshot> ParseIoreg(string listing)
    {
        var devices = new List<UsbDeviceSnapshot>();
        string? name = null, location = null;
        var properties = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in listing.Split('\n').Append("+-o end <class "))
        {
            if (NodeLine.Match(line) is { Success: true } node)
            {
                if (name is not null && Hex("idVendor") is { } vendor && Hex("idProduct") is { } product)
                {
                    string serial = properties.GetValueOrDefault("USB Serial Number", "");
                    devices.Add(new UsbDeviceSnapshot($@"USB\VID_{vendor}&PID_{product}\{(serial.Length > 0 ? serial : location ?? name)}",
                        properties.GetValueOrDefault("USB Product Name", name), "", 0, 0));
                }
                name = node.Groups["name"].Value.Trim();
                location = node.Groups["location"].Success ? node.Groups["location"].Value : null;
                properties.Clear();
            }
            else if (PropertyLine.Match(line.TrimEnd('\r')) is { Success: true } property)
                properties[property.Groups["key"].Value] = property.Groups["value"].Value.Trim('"');
        }
        return devices;

        string? Hex(string key) => properties.TryGetValue(key, out var v)
            && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n.ToString("X4", CultureInfo.InvariantCulture) : null;
    }
}
