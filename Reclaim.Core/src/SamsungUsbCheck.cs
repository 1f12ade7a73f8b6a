/*
 * Builds a read-only report of Samsung USB devices from Windows device-node snapshots. FromDevices
 * keeps nodes whose instance ID starts with USB\ and removes duplicate IDs. It parses each ID's
 * vendor and product hex pairs with a regex and counts unparsable IDs or vendor 0000 as
 * unidentified. Vendor 04E8 nodes become connections, and listed product IDs mark Download Mode
 * candidates. The report's text properties choose among three cases: a candidate exists, only
 * plain connections exist, or there are none.
 */
using System.Text.RegularExpressions;

namespace Reclaim.Core;

/// <summary>
/// A device node as reported by Windows.
/// </summary>
public sealed record UsbDeviceSnapshot(
    string InstanceId,
    string Name,
    string Service,
    uint StatusFlags,
    uint ProblemCode);

/// <summary>A present, vendor-confirmed Samsung USB device.</summary>
public sealed record SamsungUsbConnection(
    string InstanceId,
    string Name,
    string UsbId,
    string Service,
    uint StatusFlags,
    uint ProblemCode,
    bool DownloadModeCandidate)
{
    public string ModeLabel => DownloadModeCandidate
        ? "Possible Download Mode connection"
        : "Samsung USB connection — mode unconfirmed";

    /// <summary>
    /// A zero code only means Windows reported no problem. Codes without their own case fall
    /// through to the generic message, which shows the number.
    /// </summary>
    public string DriverLabel => ProblemCode switch
    {
        0 => "No device problem reported; protocol access has not been tested.",
        28 => "Windows reports that a driver is not installed (code 28).",
        22 => "Windows reports that this device is disabled (code 22).",
        _ => $"Windows reports device problem code {ProblemCode}."
    };

    /// <summary>
    /// Produces three lines: the USB ID with the service (an empty service reads "not reported"),
    /// the raw instance ID, and the driver message.
    /// </summary>
    public string TechnicalDetail =>
        $"{UsbId} · service: {(Service.Length == 0 ? "not reported" : Service)}\n{InstanceId}\n{DriverLabel}";
}

/// <summary>Read-only Samsung USB presence/mode-identifier probe.</summary>
public sealed record SamsungUsbCheck(
    DateTimeOffset CheckedUtc,
    int UsbNodeCount,
    int UnidentifiedUsbNodeCount,
    IReadOnlyList<SamsungUsbConnection> Connections)
{
    public bool HasDownloadCandidate => Connections.Any(c => c.DownloadModeCandidate);

    // This application has not transferred, validated, or decrypted extraction data
    // from any Samsung. These flags are always false.
    public bool ProtocolTested => false;
    public bool ExtractionImplemented => false;
    public bool RecoveryPerformed => false;

    public string Model => "Not identified from USB IDs";
    /// <summary>
    /// A candidate takes precedence over the connection count. One candidate among several
    /// connections gives the Download Mode headline, not the general one.
    /// </summary>
    public string Headline => HasDownloadCandidate
        ? "Possible Download Mode connection found"
        : Connections.Count > 0 ? "Samsung USB connection found" : "No Samsung USB connection found";

    public string Summary => HasDownloadCandidate
        ? "A present USB identifier matches one used by Samsung Download Mode tools. Confirm Downloading on the phone screen and record its PRODUCT NAME. Data access has not been tested."
        : Connections.Count > 0
            ? "This computer sees Samsung USB hardware. Its mode and model are unconfirmed. No Download Mode identifier recognized by this check was found; other identifiers may exist."
            : "This computer does not currently detect a Samsung USB connection. Check the data cable, port, power, and phone mode. This result does not establish that the data is unrecoverable.";

    public string NextStep => HasDownloadCandidate
        ? "Record PRODUCT NAME (SM-...), bootloader/build information, and any lock status visible on the Downloading screen. Compatibility must be checked for that exact device before an extraction method can be added."
        : Connections.Count > 0
            ? "Record the model or visible screen text, then check its Download Mode entry procedure."
            : "Connect the Samsung using a data-capable cable, then check again. If it has entered Download Mode, it can appear here without USB debugging.";

    // Known Samsung download product identifiers. These indicate possible
    // Download Mode only; model and firmware are not decoded.
    private static readonly HashSet<string> DownloadProductIds = new()
    {
        "6601", "685D", "68C3"
    };

    /// <summary>
    /// For example, USB\VID_04E8&amp;PID_685D\ABC123 yields groups 04E8 and 685D. An optional
    /// suffix such as &amp;MI_00 may follow the PID. The last segment must contain no backslash.
    /// Case is ignored, so lowercase hex also matches.
    /// </summary>
    private static readonly Regex UsbIdPattern = new(
        @"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&[^\\]+)?\\[^\\]+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public const string Scope = "Present USB device properties only. Known Download Mode USB IDs are candidates, not protocol confirmation. Exact model, firmware, screen lock, encryption, and extraction compatibility are unknown. No device commands, driver changes, firmware writes, or personal-data acquisition are performed.";

    public static SamsungUsbCheck FromDevices(IEnumerable<UsbDeviceSnapshot> devices)
    {
        // Distinct matching ignores case and keeps the first snapshot for each instance ID.
        var usbDevices = devices
            // Only USB device nodes count, each instance once.
            .Where(d => d.InstanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
            .DistinctBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var connections = new List<SamsungUsbConnection>();
        var unidentified = 0;

        foreach (var device in usbDevices)
        {
            var match = UsbIdPattern.Match(device.InstanceId);
            // A node whose ID does not fit the pattern, or whose vendor is 0000, is counted as
            // unidentified and is not examined further.
            if (!match.Success || match.Groups[1].Value == "0000")
            {
                unidentified++;
                continue;
            }

            // Nodes from other vendors still count toward UsbNodeCount but are neither
            // unidentified nor connections.
            if (!match.Groups[1].Value.Equals("04E8", StringComparison.OrdinalIgnoreCase))
                continue;

            // Upper-casing lets a lowercase ID such as 685d match the set, whose lookup is
            // case-sensitive.
            var productId = match.Groups[2].Value.ToUpperInvariant();
            connections.Add(new SamsungUsbConnection(
                device.InstanceId,
                string.IsNullOrWhiteSpace(device.Name) ? "Samsung USB device" : device.Name,
                $"VID_04E8&PID_{productId}",
                device.Service,
                device.StatusFlags,
                device.ProblemCode,
                DownloadProductIds.Contains(productId)));
        }

        // UsbNodeCount is the number of de-duplicated USB nodes. Sorting puts candidates (true)
        // first, then orders by instance ID without regard to case, so the output order is stable.
        return new SamsungUsbCheck(DateTimeOffset.UtcNow, usbDevices.Length, unidentified,
            connections.OrderByDescending(c => c.DownloadModeCandidate)
                       .ThenBy(c => c.InstanceId, StringComparer.OrdinalIgnoreCase)
                       .ToArray());
    }
}
