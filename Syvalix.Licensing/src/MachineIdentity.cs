using Microsoft.Win32;
using System.Diagnostics;

namespace Syvalix.Licensing;

/// <summary>
/// A stable pseudonym for this computer, sent to the server so a licence can be
/// pinned to one machine.
///
/// It is a hash of an operating-system identifier, not the identifier itself, so
/// the server never learns anything about the hardware. It also never changes
/// between launches — that is the whole point, since the seat has to survive a
/// restart to stay activated.
///
/// If the platform identifier can't be read (some locked-down Linux/MAC setups),
/// a GUID saved to the app's local folder is used instead. The trade-off is that
/// clearing that folder looks like a new machine and uses up an activation; we
/// accept that rather than failing to license at all.
/// </summary>
public static class MachineIdentity
{
    public static string Get(string storageFolder)
    {
        string? raw = null;
        try
        {
            // Any branch that yields no value falls through to the saved install id below.
            if (OperatingSystem.IsWindows())
            {
                // Set once at OS install and independent of the user account.
                raw = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", null) as string;
            }
            else if (OperatingSystem.IsMacOS())
            {
                raw = MacPlatformUuid();
            }
            else if (File.Exists("/etc/machine-id"))
            {
                raw = File.ReadAllText("/etc/machine-id").Trim();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or System.Security.SecurityException
                                      or InvalidOperationException
                                      or System.ComponentModel.Win32Exception)
        {
            raw = null;
        }

        // Empty or whitespace output from any source is treated the same as unreadable.
        if (string.IsNullOrWhiteSpace(raw)) raw = FallbackId(storageFolder);

        // Prefixed differently from PhoneHash, so the same raw id never yields the same machine
        // and phone hash.
        return LicenseClient.Hash("syvalix-machine:" + raw);
    }

    private static string? MacPlatformUuid()
    {
        // Built into macOS at a fixed path, so Process.Start is safe — we never
        // interpret shell syntax.
        var psi = new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi);
        if (p is null) return null;
        string output = p.StandardOutput.ReadToEnd();
        // Waits only after reading all output, so a full pipe cannot block the child; the read
        // itself has no timeout.
        p.WaitForExit(5000);

        foreach (string line in output.Split('\n'))
            if (line.Contains("IOPlatformUUID", StringComparison.Ordinal))
                return line.Split('"').FirstOrDefault(l => l.Length == 36);
        return null;
    }

    private static string FallbackId(string storageFolder)
    {
        string file = Path.Combine(storageFolder, "install.id");
        try
        {
            // Reused forever once written, which is what keeps the fallback identity stable across
            // launches.
            if (File.Exists(file)) return File.ReadAllText(file).Trim();
            Directory.CreateDirectory(storageFolder);
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(file, id);
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Last resort when the folder can't be written; the machine name is not guaranteed
            // unique or stable.
            return Environment.MachineName;
        }
    }
}
