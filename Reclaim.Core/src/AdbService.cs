/*
 * Runs Google's adb (Android Platform Tools) for every Android job: lists phones; hashes, copies,
 * dates and deletes files in shared storage; reads storage, app sizes and access; starts the phone
 * helper; sends screen input; and moves a phone to Wi-Fi debugging. Each call is one adb process
 * whose output is parsed into the records callers use. A failing call becomes an IOException with
 * a readable sentence, and cancelling the token kills the process. Shell commands are ones the
 * phone's own shell (toybox) runs, with every path single-quoted.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Reclaim.Core;

/// <summary>An Android device as adb lists it. State is adb's word for it: device, unauthorized,
/// offline…; only "device" can be used.</summary>
public sealed record AndroidDevice(string Serial, string State, string Model)
{
    public bool IsAuthorized => State == "device";
    public string Label => IsAuthorized ? $"{Model} ({Serial})"
        : $"{Model} ({Serial}) — {(State == "unauthorized" ? "unlock it and allow USB debugging" : State)}";
}

/// <summary>What the phone's adb shell may read: raw userdata and the message database folders of
/// the main profile. Permission checks only; nothing is read.</summary>
public sealed record PhoneRecoveryAccess(
    string AdbUserId, string EncryptionType, string EncryptionState, bool StandardUserdataReadable,
    bool GoogleMessagesDirectoryReadable, bool TelephonyDirectoryReadable, DateTimeOffset CheckedUtc)
{
    public bool AnyMessageDirectoryReadable => GoogleMessagesDirectoryReadable || TelephonyDirectoryReadable;
}

public sealed partial class AdbService
{
    /// <summary>The keys the screen page sends; each value is Android's key code.</summary>
    public enum PhoneKey { Home = 3, Back = 4, VolumeUp = 24, VolumeDown = 25, Power = 26, Enter = 66, Delete = 67, AppSwitch = 187, Wake = 224 }

    /// <summary>Shared storage as the phone paths of every caller spell it.</summary>
    const string Shared = "/sdcard/";

    /// <summary>Uses <paramref name="configuredPath"/> (AppSettings.AdbPath) when that file exists,
    /// else adb on PATH, else the usual platform-tools folders.</summary>
    public AdbService(string? configuredPath)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Executable = !string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath) ? configuredPath
            : Locate("adb", new[] { Environment.GetEnvironmentVariable("ANDROID_HOME"), Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT") }
                    .Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d!, "platform-tools"))
                    .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools"))
                    .Append(Path.Combine(home, "Library", "Android", "sdk", "platform-tools"))
                    .Append(Path.Combine(home, "Android", "Sdk", "platform-tools"))
                    .Append("/opt/homebrew/bin").Append("/usr/local/bin"));
    }

    /// <summary>The adb program in use, or null when none was found.</summary>
    public string? Executable { get; }

    /// <summary>scrcpy on PATH, beside the app or in the usual Homebrew folders; null when absent.</summary>
    public static string? FindScrcpy() => Locate("scrcpy", [AppContext.BaseDirectory, "/opt/homebrew/bin", "/usr/local/bin"]);

    /// <summary>A program on PATH, else in one of <paramref name="more"/>; null when absent.</summary>
    internal static string? Locate(string tool, IEnumerable<string> more)
        => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Concat(more)
            .Select(d => Path.Combine(d, OperatingSystem.IsWindows() ? tool + ".exe" : tool)).FirstOrDefault(File.Exists);

    /// <summary>Throws unless the path is a file in the phone's shared storage with no ".." step.</summary>
    public static void ValidateSharedPath(string phonePath)
    {
        if (!phonePath.StartsWith(Shared, StringComparison.Ordinal) || phonePath.Length == Shared.Length
            || phonePath.Split('/').Contains("..") || phonePath.Any(char.IsControl))
            throw new ArgumentException($"“{phonePath}” isn't a file in the phone's shared storage.");
    }

    public async Task<IReadOnlyList<AndroidDevice>> DevicesAsync(CancellationToken ct)
    {
        var r = await RunAsync(ct, "devices", "-l").ConfigureAwait(false);
        Check(r, "adb couldn't list the phones");
        // "SERIAL   device usb:1-1 product:x model:Pixel_7 device:y" (the serial padded with spaces);
        // an unauthorized phone has no model.
        return r.Lines.Where(l => !l.StartsWith("List of devices", StringComparison.Ordinal)
            && l.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).Length > 1).Select(l =>
        {
            var words = l.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            var model = words.FirstOrDefault(w => w.StartsWith("model:", StringComparison.Ordinal))?[6..].Replace('_', ' ');
            return new AndroidDevice(words[0], words[1], model ?? "Android phone");
        }).ToArray();
    }

    // ─── Files in shared storage ─────────────────────────────────────────────────────────────

    /// <summary>SHA-256 of a phone file, hashed on the phone, as uppercase hex.</summary>
    public async Task<string> HashPhoneFileAsync(string serial, string path, CancellationToken ct)
    {
        var hash = Check(await ShellAsync(serial, "sha256sum " + Q(path), ct).ConfigureAwait(false), $"Couldn't read {path} on the phone").Split(' ')[0];
        return hash.Length == 64 ? hash.ToUpperInvariant() : throw new IOException($"The phone gave no hash for {path}.");
    }

    /// <summary>Uppercase hex SHA-256 by phone path; files that can't be read are left out.</summary>
    public async Task<IReadOnlyDictionary<string, string>> HashPhoneFilesAsync(string serial, string[] paths, CancellationToken ct)
    {
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var chunk in paths.Chunk(100))
            foreach (var line in (await ShellAsync(serial, "sha256sum " + string.Join(' ', chunk.Select(Q)), ct).ConfigureAwait(false)).Lines)
                if (line.IndexOf("  ", StringComparison.Ordinal) == 64) hashes[line[66..]] = line[..64].ToUpperInvariant();
        return hashes;
    }

    /// <summary>Pulls the files into <paramref name="localDir"/> under their own names; true when adb
    /// reported no failure.</summary>
    public async Task<bool> PullManyAsync(string serial, string[] remotePaths, string localDir, CancellationToken ct)
    {
        Directory.CreateDirectory(localDir);
        return (await RunAsync(ct, ["-s", serial, "pull", "-a", .. remotePaths, localDir]).ConfigureAwait(false)).Code == 0;
    }

    public async Task PullAsync(string serial, string remote, string local, CancellationToken ct)
        => Check(await RunAsync(ct, "-s", serial, "pull", "-a", remote, local).ConfigureAwait(false), $"Couldn't copy {remote} from the phone");

    public async Task PushAsync(string serial, string local, string remote, CancellationToken ct)
        => Check(await RunAsync(ct, "-s", serial, "push", local, remote).ConfigureAwait(false), $"Couldn't copy {Path.GetFileName(local)} to the phone");

    public async Task SetPhoneFileTimeAsync(string serial, string path, DateTimeOffset when, CancellationToken ct)
        => Check(await ShellAsync(serial, $"touch -c -m -d @{when.ToUnixTimeSeconds()} {Q(path)}", ct).ConfigureAwait(false), $"Couldn't set the date of {path}");

    public async Task<bool> PhoneFileExistsAsync(string serial, string path, CancellationToken ct)
    {
        var r = await ShellAsync(serial, "test -e " + Q(path), ct).ConfigureAwait(false);
        return r.Code is 0 or 1 ? r.Code == 0 : throw new IOException($"Couldn't look for {path} on the phone: {r.Message}");
    }

    /// <summary>Renames in one phone command, replacing what is at <paramref name="to"/>, so the place
    /// is never empty (PhoneShrinkService swaps a smaller copy in; PhoneRestoreService looks first).</summary>
    public async Task ReplacePhoneFileAsync(string serial, string from, string to, CancellationToken ct)
        => Check(await ShellAsync(serial, $"mv -f {Q(from)} {Q(to)}", ct).ConfigureAwait(false), $"Couldn't move {from} into place");

    /// <summary>Asks the phone's media scanner to add the file to the gallery.</summary>
    public Task ScanMediaFileAsync(string serial, string path, CancellationToken ct)
        => AmAsync(serial, "broadcast -a android.intent.action.MEDIA_SCANNER_SCAN_FILE -d " + Q("file://" + path), $"The phone didn't scan {path}", ct);

    public async Task DeletePhoneFileAsync(string serial, string path, CancellationToken ct)
        => Check(await ShellAsync(serial, "rm -f " + Q(path), ct).ConfigureAwait(false), $"Couldn't delete {path}");

    /// <summary>Deletes the files; a path maps to true only when the phone then reports it missing.</summary>
    public async Task<IReadOnlyDictionary<string, bool>> DeletePhoneFilesAsync(string serial, string[] paths, CancellationToken ct)
    {
        var gone = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var chunk in paths.Chunk(100))
        {
            var list = string.Join(' ', chunk.Select(Q));
            await ShellAsync(serial, "rm -f " + list, ct).ConfigureAwait(false);
            var left = await ShellAsync(serial, "ls -d " + list, ct).ConfigureAwait(false);
            foreach (var p in chunk) gone[p] = !left.Lines.Contains(p) && left.Error.Contains(p + ": No such file");
        }
        return gone;
    }

    // ─── Scans and checks ─────────────────────────────────────────────────────────────────────

    /// <summary>Storage totals, every visible file in shared storage, and each app's sizes.</summary>
    public async Task<PhoneSpaceScan> CheckPhoneSpaceAsync(string serial, CancellationToken ct)
    {
        // The last df line: "/dev/block/dm-46 1K-blocks Used Available Use% /data".
        var df = Check(await ShellAsync(serial, "df -k /data", ct).ConfigureAwait(false), "Couldn't read the phone's storage size")
            .Trim().Split('\n')[^1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var storage = new StorageSpace(long.Parse(df[1]) * 1024, long.Parse(df[2]) * 1024, long.Parse(df[3]) * 1024);
        var (files, warnings) = await WalkAsync(serial, false, ct).ConfigureAwait(false);
        // diskstats lists the packages and their sizes as parallel JSON arrays.
        var stats = (await ShellAsync(serial, "dumpsys diskstats", ct).ConfigureAwait(false)).Text;
        T[]? Field<T>(string label) => Regex.Match(stats, "^" + label + @": (\[.*\])\r?$", RegexOptions.Multiline) is { Success: true } m
            ? JsonSerializer.Deserialize<T[]>(m.Groups[1].Value) : null;
        var (names, code, data, cache) = (Field<string>("Package Names"), Field<long>("App Sizes"), Field<long>("App Data Sizes"), Field<long>("Cache Sizes"));
        var apps = new List<PhoneAppUsage>();
        if (names is null || code?.Length != names.Length || data?.Length != names.Length || cache?.Length != names.Length)
            warnings.Add("App sizes aren't available from this phone yet; Android measures them about once a day.");
        else
            apps.AddRange(names.Select((n, i) => new PhoneAppUsage(n, n, code[i], data[i], cache[i])).OrderByDescending(a => a.Total));
        return new PhoneSpaceScan(storage, files, apps, warnings, DateTimeOffset.UtcNow);
    }

    /// <summary>Every visible file in the phone's shared storage.</summary>
    public async Task<ScanResult> ScanAsync(string serial, IProgress<ScanProgress>? progress = null, CancellationToken cancellation = default)
    {
        var (files, warnings) = await WalkAsync(serial, false, cancellation).ConfigureAwait(false);
        progress?.Report(new ScanProgress(files.Count, Shared));
        return new ScanResult(files, warnings);
    }

    /// <summary>Walks shared storage, hidden trash folders included, for trash, app and backup candidates.</summary>
    public async Task<DeletedCheckResult> CheckDeletedItemsAsync(string serial, CancellationToken ct)
    {
        var (files, warnings) = await WalkAsync(serial, true, ct).ConfigureAwait(false);
        var found = files.Select(DeletedItemClassifier.Classify).OfType<RecoverableFile>().ToArray();
        return new DeletedCheckResult(files.Count, new ScanResult(found, warnings), DateTimeOffset.UtcNow);
    }

    /// <summary>Encryption settings, the adb user, and whether raw userdata and the main profile's
    /// message database folders are readable.</summary>
    public async Task<PhoneRecoveryAccess> CheckRecoveryAccessAsync(string serial, CancellationToken ct)
    {
        async Task<string> Prop(string name)
            => (await ShellAsync(serial, "getprop " + name, ct).ConfigureAwait(false)).Text.Trim() is { Length: > 0 } v ? v : "unknown";
        var type = await Prop("ro.crypto.type").ConfigureAwait(false);
        var state = await Prop("ro.crypto.state").ConfigureAwait(false);
        var user = Check(await ShellAsync(serial, "id -u", ct).ConfigureAwait(false), "Couldn't read the adb user").Trim();
        return new PhoneRecoveryAccess(user, type, state,
            await ReadableAsync(serial, "/dev/block/by-name/userdata", ct).ConfigureAwait(false)
                || await ReadableAsync(serial, "/dev/block/bootdevice/by-name/userdata", ct).ConfigureAwait(false),
            await ReadableAsync(serial, "/data/user/0/com.google.android.apps.messaging/databases", ct).ConfigureAwait(false),
            await ReadableAsync(serial, "/data/user_de/0/com.android.providers.telephony/databases", ct).ConfigureAwait(false),
            DateTimeOffset.UtcNow);
    }

    async Task<bool> ReadableAsync(string serial, string path, CancellationToken ct)
        => (await ShellAsync(serial, "test -r " + Q(path), ct).ConfigureAwait(false)).Code == 0;

    /// <summary>Regular files under /sdcard with size and date; unreadable folders become warnings.
    /// Files in hidden folders or with hidden names are left out unless asked for.</summary>
    async Task<(List<RecoverableFile> Files, List<string> Warnings)> WalkAsync(string serial, bool hidden, CancellationToken ct)
    {
        var r = await ShellAsync(serial, "find /sdcard/ -type f -exec stat -c '%s %Y %n' {} +", ct).ConfigureAwait(false);
        var files = new List<RecoverableFile>();
        foreach (var line in r.Lines)
        {
            var parts = line.Split(' ', 3);
            if (parts.Length < 3 || !long.TryParse(parts[0], out var size) || !long.TryParse(parts[1], out var time)) continue;
            var path = parts[2].Replace("//", "/");
            var relative = path.StartsWith(Shared, StringComparison.Ordinal) ? path[Shared.Length..] : null;
            if (relative is null || (!hidden && relative.Split('/').Any(s => s.StartsWith('.')))) continue;
            files.Add(new RecoverableFile { SourcePath = path, RelativePath = relative, Size = size, Modified = DateTimeOffset.FromUnixTimeSeconds(time) });
        }
        if (files.Count == 0 && r.Code != 0) throw new IOException("Couldn't list the phone's files: " + r.Message);
        files.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath));
        return (files, r.Error.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(20).ToList());
    }

    // ─── Apps ─────────────────────────────────────────────────────────────────────────────────

    /// <summary>Packages the user installed (not part of the phone's system).</summary>
    public async Task<IReadOnlySet<string>> GetUserAppsAsync(string serial, CancellationToken ct)
        => Packages(Check(await ShellAsync(serial, "pm list packages -3", ct).ConfigureAwait(false), "Couldn't list the phone's apps")).ToHashSet();

    public async Task ClearAppDataAsync(string serial, string package, CancellationToken ct)
        => Expect(await ShellAsync(serial, "pm clear " + Q(package), ct).ConfigureAwait(false), "Success", $"The phone didn't clear {package}'s data");

    /// <summary>Copies the app's installer files (base and split APKs) into <paramref name="targetDir"/>;
    /// returns the saved files.</summary>
    public async Task<IReadOnlyList<string>> SaveAppInstallerAsync(string serial, string package, string targetDir, CancellationToken ct)
    {
        var apks = Packages((await ShellAsync(serial, "pm path " + Q(package), ct).ConfigureAwait(false)).Text).ToArray();
        if (apks.Length == 0) throw new IOException($"The phone didn't report an installer for {package}.");
        Directory.CreateDirectory(targetDir);
        var saved = new List<string>();
        foreach (var apk in apks)
        {
            var local = Path.Combine(targetDir, $"{package}-{apk[(apk.LastIndexOf('/') + 1)..]}");
            await PullAsync(serial, apk, local, ct).ConfigureAwait(false);
            saved.Add(local);
        }
        return saved;
    }

    public async Task UninstallAppAsync(string serial, string package, CancellationToken ct)
        => Expect(await RunAsync(ct, "-s", serial, "uninstall", package).ConfigureAwait(false), "Success", $"The phone didn't uninstall {package}");

    /// <summary>Opens Google's Photos, Messages or Files app on the phone, where its trash is.</summary>
    public async Task OpenRecoveryAppAsync(string serial, PhoneRecoveryApp app, CancellationToken ct)
    {
        var package = app switch
        {
            PhoneRecoveryApp.Photos => "com.google.android.apps.photos",
            PhoneRecoveryApp.Messages => "com.google.android.apps.messaging",
            _ => "com.google.android.apps.nbu.files",
        };
        var r = await ShellAsync(serial, $"monkey -p {package} -c android.intent.category.LAUNCHER 1", ct).ConfigureAwait(false);
        if (r.Code != 0 || r.Text.Contains("No activities")) throw new IOException($"Google {app} isn't installed on the phone.");
    }

    static IEnumerable<string> Packages(string text)
        => text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("package:", StringComparison.Ordinal)).Select(l => l[8..]);

    // ─── The phone helper ─────────────────────────────────────────────────────────────────────

    public async Task InstallApkAsync(string serial, string apkPath, CancellationToken ct)
        => Expect(await RunAsync(ct, "-s", serial, "install", "-r", apkPath).ConfigureAwait(false), "Success", $"The phone didn't install {Path.GetFileName(apkPath)}");

    /// <summary>Grants a runtime permission. One this Android version lacks or the app doesn't ask
    /// for is skipped.</summary>
    public async Task GrantPermissionAsync(string serial, string package, string permission, CancellationToken ct)
    {
        var r = await ShellAsync(serial, $"pm grant {Q(package)} {Q(permission)}", ct).ConfigureAwait(false);
        if (r.Code != 0 && !Regex.IsMatch(r.Error + r.Text, "Unknown permission|has not requested permission|not a changeable permission"))
            throw new IOException($"The phone didn't grant {permission}: {r.Message}");
    }

    /// <summary>Starts the helper's foreground service with the socket name and token as string extras
    /// "socket" and "token".</summary>
    public Task StartHelperServiceAsync(string serial, string component, string socketName, string token, CancellationToken ct)
        => AmAsync(serial, $"start-foreground-service -n {Q(component)} --es socket {Q(socketName)} --es token {Q(token)}", "The phone helper didn't start", ct);

    /// <summary>Forwards a free local port to the phone's abstract socket; returns the port.</summary>
    public async Task<int> ForwardAbstractSocketAsync(string serial, string socketName, CancellationToken ct)
    {
        var text = Check(await RunAsync(ct, "-s", serial, "forward", "tcp:0", "localabstract:" + socketName).ConfigureAwait(false), "Couldn't reach the phone helper");
        return int.TryParse(text.Trim(), out var port) ? port : throw new IOException("adb didn't report a port for the phone helper.");
    }

    public async Task RemoveForwardAsync(string serial, int localPort, CancellationToken ct)
        => Check(await RunAsync(ct, "-s", serial, "forward", "--remove", $"tcp:{localPort}").ConfigureAwait(false), "Couldn't close the helper's connection");

    /// <summary>The package holding the SMS role, or null when none does.</summary>
    public async Task<string?> GetDefaultSmsPackageAsync(string serial, CancellationToken ct)
    {
        var r = await ShellAsync(serial, "cmd role get-role-holders android.app.role.SMS", ct).ConfigureAwait(false);
        // Android 9 and older have no role service; the secure setting says the same there.
        if (r.Code != 0) r = await ShellAsync(serial, "settings get secure sms_default_application", ct).ConfigureAwait(false);
        var value = Check(r, "Couldn't read the default messaging app").Trim().Split('\n')[0].Trim();
        return value is "" or "null" ? null : value;
    }

    /// <summary>Makes the package the default messaging app; IOException when the phone refuses.</summary>
    public async Task SetDefaultSmsPackageAsync(string serial, string package, CancellationToken ct)
    {
        var r = await ShellAsync(serial, "cmd role add-role-holder android.app.role.SMS " + Q(package), ct).ConfigureAwait(false);
        if (r.Code != 0 || (r.Text + r.Error).Contains("Exception"))
            throw new IOException($"The phone didn't make {package} the default messaging app: {r.Message}");
    }

    /// <summary>Opens the activity that asks the user to approve the messaging-app switch.</summary>
    public Task StartRoleRequestAsync(string serial, string component, CancellationToken ct)
        => AmAsync(serial, "start -n " + Q(component), "The phone didn't show the messaging-app request", ct);

    public Task OpenDefaultAppsSettingsAsync(string serial, CancellationToken ct)
        => AmAsync(serial, "start -a android.settings.MANAGE_DEFAULT_APPS_SETTINGS", "The phone didn't open its default-apps settings", ct);

    async Task AmAsync(string serial, string args, string what, CancellationToken ct)
    {
        var r = await ShellAsync(serial, "am " + args, ct).ConfigureAwait(false);
        // am reports most failures as an "Error" line with a zero exit code.
        if (r.Code != 0 || r.Lines.Any(l => l.StartsWith("Error", StringComparison.Ordinal))) throw new IOException($"{what}: {r.Message}");
    }

    // ─── Screen ───────────────────────────────────────────────────────────────────────────────

    /// <summary>The phone's screen as PNG bytes, at the phone's own pixel size.</summary>
    public async Task<byte[]> CaptureScreenAsync(string serial, CancellationToken ct)
    {
        var r = await RunAsync(ct, "-s", serial, "exec-out", "screencap", "-p").ConfigureAwait(false);
        if (r.Code != 0 || r.Bytes.Length < 8 || !r.Bytes.AsSpan(1, 3).SequenceEqual("PNG"u8))
            throw new IOException("The phone didn't send a picture of its screen. Unlock it and try again.");
        return r.Bytes;
    }

    public Task TapAsync(string serial, int x, int y, CancellationToken ct) => InputAsync(serial, $"tap {x} {y}", ct);

    public Task SwipeAsync(string serial, int x1, int y1, int x2, int y2, int ms, CancellationToken ct)
        => InputAsync(serial, $"swipe {x1} {y1} {x2} {y2} {ms}", ct);

    public Task KeyAsync(string serial, PhoneKey key, CancellationToken ct) => InputAsync(serial, $"keyevent {(int)key}", ct);

    /// <summary>Types plain text; Android's input command reads %s as a space.</summary>
    public Task TypeTextAsync(string serial, string text, CancellationToken ct) => InputAsync(serial, "text " + Q(text.Replace(" ", "%s")), ct);

    async Task InputAsync(string serial, string args, CancellationToken ct)
        => Check(await ShellAsync(serial, "input " + args, ct).ConfigureAwait(false), "The phone didn't take that input");

    /// <summary>Opens scrcpy's live window of the phone, using the same adb.</summary>
    public Process StartScrcpy(string scrcpyPath, string serial)
    {
        var start = new ProcessStartInfo(scrcpyPath) { UseShellExecute = false, ArgumentList = { "-s", serial } };
        if (Executable is not null) start.Environment["ADB"] = Executable;
        return Process.Start(start) ?? throw new IOException("scrcpy didn't start.");
    }

    // ─── Wi-Fi ────────────────────────────────────────────────────────────────────────────────

    /// <summary>Switches the USB-connected phone to adb over Wi-Fi and connects; returns its address.</summary>
    public async Task<string> SwitchToWifiAsync(string serial, CancellationToken ct)
    {
        var ip = Regex.Match((await ShellAsync(serial, "ip -f inet addr show wlan0", ct).ConfigureAwait(false)).Text, @"inet (\d+\.\d+\.\d+\.\d+)");
        if (!ip.Success) throw new IOException("The phone isn't on Wi-Fi. Connect it to the same Wi-Fi as this computer, then try again.");
        Check(await RunAsync(ct, "-s", serial, "tcpip", "5555").ConfigureAwait(false), "The phone didn't switch to Wi-Fi debugging");
        var address = ip.Groups[1].Value + ":5555";
        // adb restarts on the phone after tcpip, so the first tries may be refused.
        for (var attempt = 1; ; attempt++)
        {
            await Task.Delay(1000, ct).ConfigureAwait(false);
            try { await ConnectAsync(address, ct).ConfigureAwait(false); return address; }
            catch (IOException) when (attempt < 5) { }
        }
    }

    public async Task PairAsync(string hostPort, string code, CancellationToken ct)
    {
        if (hostPort.Trim().Length == 0 || code.Trim().Length == 0)
            throw new ArgumentException("Type the pairing address and the 6-digit code the phone shows.");
        var r = await RunAsync(ct, "pair", hostPort.Trim(), code.Trim()).ConfigureAwait(false);
        if (!r.Text.Contains("Successfully paired")) throw new IOException($"Pairing with {hostPort.Trim()} failed: {r.Message}");
    }

    public async Task ConnectAsync(string hostPort, CancellationToken ct)
    {
        if (hostPort.Trim().Length == 0) throw new ArgumentException("Type the address and port the phone shows under Wireless debugging.");
        var r = await RunAsync(ct, "connect", hostPort.Trim()).ConfigureAwait(false);
        // adb connect can exit with 0 when it failed, so its words decide.
        if (!r.Text.Contains("connected to")) throw new IOException($"Couldn't connect to {hostPort.Trim()}: {r.Message}");
    }

    // ─── Running adb ──────────────────────────────────────────────────────────────────────────

    sealed record Result(int Code, byte[] Bytes, string Error)
    {
        public string Text => Encoding.UTF8.GetString(Bytes);
        public IEnumerable<string> Lines => Text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);
        /// <summary>The first telling line of what adb printed, for an error sentence.</summary>
        public string Message => (Error + "\n" + Text).Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0 && !Regex.IsMatch(l, "^(Exception occurred|Starting|Broadcasting|Performing)"))
            is { } line ? AdbPrefix().Replace(line, "") : $"adb ended with code {Code}.";
    }

    [GeneratedRegex("^(adb: )?(error: )?")]
    private static partial Regex AdbPrefix();

    /// <summary>adb's own words for a phone it can't reach, which fail every command alike.</summary>
    [GeneratedRegex(@"^(adb: |error: )(device|no devices|more than one|closed)", RegexOptions.Multiline)]
    private static partial Regex Unreachable();

    static string Check(Result r, string what) => r.Code == 0 ? r.Text : throw new IOException($"{what}: {r.Message}");

    static void Expect(Result r, string word, string what)
    {
        if (r.Code != 0 || !r.Text.Contains(word)) throw new IOException($"{what}: {r.Message}");
    }

    static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

    Task<Result> ShellAsync(string serial, string command, CancellationToken ct) => RunAsync(ct, "-s", serial, "shell", command);

    async Task<Result> RunAsync(CancellationToken ct, params string[] args)
    {
        ct.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(Executable ?? throw new IOException("Android Platform Tools (adb) weren't found. Install them, then try again."))
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Win32Exception e) { throw new IOException($"adb couldn't be started: {e.Message}", e); }
        using (ct.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } }))
        {
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            var output = new MemoryStream();
            await process.StandardOutput.BaseStream.CopyToAsync(output, CancellationToken.None).ConfigureAwait(false);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var r = new Result(process.ExitCode, output.ToArray(), await error.ConfigureAwait(false));
            if (r.Code != 0 && Unreachable().IsMatch(r.Error))
                throw new IOException(r.Error.Contains("unauthorized")
                    ? "The phone hasn't allowed this computer yet. Unlock it and accept the USB debugging prompt."
                    : "The phone isn't connected any more. Check the cable, unlock the phone and try again.");
            return r;
        }
    }
}
