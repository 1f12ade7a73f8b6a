/*
 * Reaches a connected iPhone through libimobiledevice's command-line tools: idevice_id lists the
 * phones, idevicepair tells whether this computer is trusted, ideviceinfo gives the name, model and
 * storage, and ifuse mounts the phone's media (the camera roll under DCIM/) as a local folder,
 * which fusermount -u (umount on a Mac) lets go of again. A tool that can't be started gives an
 * IOException.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Reclaim.Core;

// A connected iPhone, read only
public sealed class IPhoneService
{
    private static readonly string[] Tools = ["idevice_id", "ideviceinfo", "idevicepair", "ifuse"];

    /// <summary>True when every libimobiledevice tool this service runs is on the PATH.</summary>
    public bool ToolsAvailable => Tools.All(t => AdbService.Locate(t, []) is not null);

    /// <summary>The connected iPhones. An unpaired one is listed too, with what it tells before Trust is tapped.</summary>
    public async Task<IReadOnlyList<IPhoneDevice>> ListDevicesAsync(CancellationToken ct = default)
    {
        var list = await RunAsync("idevice_id", ct, "-l").ConfigureAwait(false);
        if (list.Exit != 0) throw new IOException("The iPhone list could not be read: " + Said(list));
        var devices = new List<IPhoneDevice>();
        foreach (string udid in list.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct())
        {
            bool paired = (await RunAsync("idevicepair", ct, "-u", udid, "validate").ConfigureAwait(false)).Exit == 0;
            // Simple mode asks nothing that needs the pairing, so an untrusted phone still gives its name.
            var info = await ValuesAsync(ct, paired ? ["-u", udid] : ["-u", udid, "-s"]).ConfigureAwait(false);
            devices.Add(new IPhoneDevice(udid, info.GetValueOrDefault("DeviceName") ?? "iPhone", info.GetValueOrDefault("ProductType") ?? "", paired));
        }
        return devices;
    }

    /// <summary>The phone's storage, or null when it won't say (not trusted, or unplugged).</summary>
    public async Task<IPhoneStorage?> GetStorageAsync(string udid, CancellationToken ct)
    {
        var usage = await ValuesAsync(ct, "-u", udid, "-q", "com.apple.disk_usage").ConfigureAwait(false);
        long Number(params string[] keys) => keys.Select(k => long.TryParse(usage.GetValueOrDefault(k), out long v) ? v : 0).FirstOrDefault(v => v > 0);
        long total = Number("TotalDiskCapacity", "TotalDataCapacity");
        if (total <= 0) return null;
        return new IPhoneStorage(total, Number("TotalDataAvailable", "AmountDataAvailable"), Number("PhotoUsage"), Number("VideoUsage"));
    }

    /// <summary>Mounts the phone's media in a new temporary folder and returns that folder.</summary>
    public async Task<string> MountMediaAsync(string udid, CancellationToken ct)
    {
        string mount = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "reclaim-iphone-" + Guid.NewGuid().ToString("N"))).FullName;
        (int Exit, string Output, string Error) run;
        try
        {
            run = await RunAsync("ifuse", ct, mount, "-u", udid).ConfigureAwait(false);
        }
        catch
        {
            TryDelete(mount);
            throw;
        }
        if (run.Exit != 0)
        {
            TryDelete(mount);
            throw new IOException("The iPhone's photos could not be opened. Unlock the iPhone, tap Trust and try again. " + Said(run));
        }
        return mount;
    }

    /// <summary>Unmounts a folder from MountMediaAsync and removes the emptied folder.</summary>
    public async Task UnmountAsync(string mountPath, CancellationToken ct)
    {
        var run = OperatingSystem.IsMacOS()
            ? await RunAsync("umount", ct, mountPath).ConfigureAwait(false)
            : await RunAsync("fusermount", ct, "-u", mountPath).ConfigureAwait(false);
        if (run.Exit != 0) throw new IOException("The iPhone could not be unmounted from " + mountPath + ": " + Said(run));
        TryDelete(mountPath);
    }

    /// <summary>What a tool said: its error output, else its normal output.</summary>
    private static string Said((int Exit, string Output, string Error) run) => run.Error.Trim() is { Length: > 0 } error ? error : run.Output.Trim();

    private static void TryDelete(string folder)
    {
        // Not recursive: a folder that still holds files is left alone.
        try { Directory.Delete(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>ideviceinfo's "Key: value" lines; empty when it fails.</summary>
    private static async Task<Dictionary<string, string>> ValuesAsync(CancellationToken ct, params string[] args)
    {
        var (exit, output, _) = await RunAsync("ideviceinfo", ct, args).ConfigureAwait(false);
        var values = new Dictionary<string, string>();
        if (exit != 0) return values;
        foreach (string line in output.Split('\n'))
        {
            int colon = line.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0 && !line.StartsWith(' ')) values[line[..colon]] = line[(colon + 2)..].TrimEnd('\r');
        }
        return values;
    }

    private static async Task<(int Exit, string Output, string Error)> RunAsync(string tool, CancellationToken ct, params string[] args)
    {
        var start = new ProcessStartInfo(AdbService.Locate(tool, []) ?? tool) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new IOException(tool + " could not be started.");
        }
        catch (Win32Exception)
        {
            throw new IOException($"iPhone support isn't set up: {tool} wasn't found. Install libimobiledevice and ifuse, then reconnect the iPhone.");
        }
        using (process)
        {
            var output = process.StandardOutput.ReadToEndAsync(ct);
            var error = process.StandardError.ReadToEndAsync(ct);
            try
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
                throw;
            }
            return (process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
        }
    }
}
