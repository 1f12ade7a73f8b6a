using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Reclaim.Core;

/// Talks to the on-phone helper app, which runs with the phone's own Messages permission.
/// Requests and responses are newline-terminated JSON over a forwarded local port.
public sealed class TextsHelperClient : ITextsHelper, IAsyncDisposable
{
    public const string Package = "com.renratia.reclaimhelper";

    private const string Service = Package + "/.HelperService";
    private readonly AdbService adb;
    private readonly string serial;
    private readonly string socketName;
    private readonly string token;
    private readonly int localPort;
    private string? previousSmsPackage;
    private bool forwarded;

    private TextsHelperClient(AdbService adb, string serial, string socketName, string token, int localPort)
    {
        this.adb = adb;
        this.serial = serial;
        this.socketName = socketName;
        this.token = token;
        this.localPort = localPort;
    }

    /// Installs the helper, starts its server and proves the link end to end.
    public static async Task<TextsHelperClient> StartAsync(AdbService adb, string serial, string apkPath, CancellationToken ct)
    {
        if (!File.Exists(apkPath))
        {
            throw new FileNotFoundException("The phone helper app was not found next to Phone Reclaim.", apkPath);
        }

        await adb.InstallApkAsync(serial, apkPath, ct).ConfigureAwait(false);
        // Granting does not move default-app roles, so the owner's actual messaging app keeps
        // the normal write path until Delete enters its short cleanup window.
        foreach (var permission in new[] { "android.permission.READ_SMS", "android.permission.READ_CONTACTS" })
        {
            await adb.GrantPermissionAsync(serial, Package, permission, ct).ConfigureAwait(false);
        }

        // 24 random bytes give a 48-character hex token; it is sent with every request and is new
        // for each session.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // 8 random bytes give a 16-character lowercase hex suffix, so each session gets its own
        // abstract socket name.
        var socketName = $"reclaim-{Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant()}";
        await adb.StartHelperServiceAsync(serial, Service, socketName, token, ct).ConfigureAwait(false);
        var port = await adb.ForwardAbstractSocketAsync(serial, socketName, ct).ConfigureAwait(false);
        // Set here so that DisposeAsync removes the port forward once it exists, even if the hello
        // loop below then fails.
        var client = new TextsHelperClient(adb, serial, socketName, token, port) { forwarded = true };

        // The service needs a moment to bind its socket after the process starts.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await client.HelloAsync(ct).ConfigureAwait(false);
                return client;
            }
            catch (IOException) when (attempt < 15)
            {
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
        }
    }

    /// Delete owns the default-app window. Opening it resets the helper's events and promotes the
    /// helper; disposing the window collects the events and restores the previous owner.
    public async Task<DeleteWindow> EnterDeleteWindowAsync(CancellationToken ct)
    {
        // Read before any change, because this value is what RestoreDefaultAsync puts back.
        var previous = await adb.GetDefaultSmsPackageAsync(serial, ct).ConfigureAwait(false);
        // Reset before promoting, so the counts returned when the window closes only cover this
        // window.
        await SendAsync(new { cmd = "resetEvents", token }, ct).ConfigureAwait(false);
        // If the helper is already default, previousSmsPackage is not set here, so restoring
        // leaves the role alone.
        if (previous != Package)
        {
            // Recorded before the switch, so a later failure in this method still lets disposal
            // restore the owner's app.
            previousSmsPackage = previous;
            try
            {
                await adb.SetDefaultSmsPackageAsync(serial, Package, ct).ConfigureAwait(false);
            }
            // The role is commonly protected; the role request below asks the owner instead.
            catch (IOException)
            {
            }

            // The set call may have been swallowed, so the helper's own report decides whether the
            // role was gained.
            if (!(await HelloAsync(ct).ConfigureAwait(false)).IsDefaultSms)
            {
                // Ask the owner through the phone's own role request and wait for the answer.
                await adb.StartRoleRequestAsync(serial, Package + "/.RoleActivity", ct).ConfigureAwait(false);
                // The owner gets 90 seconds to answer the prompt, checked once a second.
                var deadline = DateTime.UtcNow.AddSeconds(90);
                while (!(await HelloAsync(ct).ConfigureAwait(false)).IsDefaultSms)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        // Cleared because the helper never became default, so there is nothing to
                        // restore.
                        previousSmsPackage = null;
                        throw new NotDefaultSmsException();
                    }
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
            }
        }
        return new DeleteWindow(this);
    }

    private async Task<bool> RestoreDefaultAsync()
    {
        // The field is cleared before any await. A second call, from the window and then from the
        // client's disposal, returns true without touching the phone.
        var previous = previousSmsPackage;
        previousSmsPackage = null;
        if (string.IsNullOrEmpty(previous))
        {
            return true;
        }

        try
        {
            // CancellationToken.None is used so restoring still runs after the caller's token has
            // been cancelled.
            await adb.SetDefaultSmsPackageAsync(serial, previous, CancellationToken.None).ConfigureAwait(false);
        }
        // Restoring the owner's app is still the required first disposal outcome. Observe the phone's
        // actual default afterward; a mismatch opens the default-apps settings.
        catch (Exception error) when (error is IOException or TimeoutException)
        {
        }

        var actual = await adb.GetDefaultSmsPackageAsync(serial, CancellationToken.None).ConfigureAwait(false);

        // Ordinal comparison. A null or different actual default counts as not restored.
        var restored = string.Equals(actual, previous, StringComparison.Ordinal);
        if (!restored)
        {
            try
            {
                await adb.OpenDefaultAppsSettingsAsync(serial, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or TimeoutException)
            {
            }
        }
        return restored;
    }

    public async Task<HelperStatus> HelloAsync(CancellationToken ct)
    {
        var response = await SendAsync(new { cmd = "hello", token }, ct).ConfigureAwait(false);
        return new HelperStatus(
            response.GetProperty("version").GetInt32(),
            response.GetProperty("isDefaultSms").GetBoolean(),
            response.GetProperty("canReadSms").GetBoolean(),
            response.GetProperty("canReadContacts").GetBoolean(),
            response.GetProperty("receivedDuringCleanup").GetInt32(),
            response.GetProperty("missedPictureMessages").GetInt32());
    }

    public async Task<IReadOnlyList<TextThread>> ThreadsAsync(CancellationToken ct)
    {
        var response = await SendAsync(new { cmd = "threads", token }, ct).ConfigureAwait(false);
        return TextsParser.ParseThreads(response.GetProperty("threads"));
    }

    public async Task<IReadOnlyList<TextMessage>> MessagesAsync(long threadId, CancellationToken ct)
    {
        var response = await SendAsync(new { cmd = "messages", token, threadId }, ct).ConfigureAwait(false);
        return TextsParser.ParseMessages(response.GetProperty("messages"));
    }

    /// Pulls one attachment's raw bytes: a JSON header with the length and an optional SHA-256,
    /// followed by exactly that many bytes, which are checked against the digest.
    public async Task<TextPartData> PartAsync(long partId, CancellationToken ct)
    {
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await connection.WriteLineAsync(new { cmd = "part", token, id = partId }, ct).ConfigureAwait(false);
        var header = await connection.ReadJsonAsync(ct).ConfigureAwait(false);
        if (!header.GetProperty("ok").GetBoolean())
        {
            throw new IOException(header.GetProperty("error").GetString());
        }

        var length = header.GetProperty("length").GetInt32();
        // A length of zero returns an empty array without reading.
        var bytes = await connection.ReadExactAsync(length, ct).ConfigureAwait(false);
        // Without a sha256 field the check is skipped. The locally computed digest is still
        // returned.
        var wanted = header.TryGetProperty("sha256", out var digest) ? digest.GetString() ?? "" : "";
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (wanted.Length > 0 && !wanted.Equals(actual, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("An attachment was damaged in transfer.");
        }
        return new TextPartData(bytes, actual);
    }

    /// Deletes the given messages on the phone. The helper only deletes the ids it is handed,
    /// so this just forwards the caller's selection.
    public async Task<DeleteOutcome> DeleteAsync(IReadOnlyList<TextMessage> messages, CancellationToken ct)
    {
        if (messages.Count == 0)
        {
            return new DeleteOutcome([], []);
        }

        // Each id is sent with its kind, because ids are only unique within a kind.
        var ids = messages.Select(m => new { kind = m.Kind, id = m.Id }).ToArray();
        var response = await SendAsync(new { cmd = "delete", token, ids }, ct).ConfigureAwait(false);
        // Results are keyed as "kind:id", for example "sms:42".
        var deleted = response.GetProperty("deleted").EnumerateArray()
            .Select(e => $"{e.GetProperty("kind").GetString()}:{e.GetProperty("id").GetInt64()}").ToArray();
        var failed = response.GetProperty("failed").EnumerateArray()
            .Select(e => new KeyValuePair<string, string>(
                $"{e.GetProperty("kind").GetString()}:{e.GetProperty("id").GetInt64()}",
                e.TryGetProperty("error", out var err) ? err.GetString() ?? "unknown" : "unknown"))
            .ToArray();
        return new DeleteOutcome(deleted, failed);
    }

    private async Task<JsonElement> SendAsync(object request, CancellationToken ct)
    {
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await connection.WriteLineAsync(request, ct).ConfigureAwait(false);
        var response = await connection.ReadJsonAsync(ct).ConfigureAwait(false);
        if (!response.GetProperty("ok").GetBoolean())
        {
            var reason = response.GetProperty("error").GetString() ?? "The phone helper reported an error.";
            // The helper's "not-default" reply becomes NotDefaultSmsException, so callers can tell
            // a lost role from other errors.
            throw reason == "not-default" ? new NotDefaultSmsException() : new IOException(reason);
        }
        return response;
    }

    private async Task<HelperConnection> OpenAsync(CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(IPAddress.Loopback, localPort, ct).ConfigureAwait(false);
        }
        catch (SocketException error)
        {
            // The client is disposed here because it is never handed to HelperConnection on this
            // path.
            tcp.Dispose();
            throw new IOException("Lost the connection to the phone helper. Reconnect the phone and try again.", error);
        }
        return new HelperConnection(tcp);
    }

    /// Ends the session: stops the helper's server, restores a changed default app and drops
    /// the port forward.
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Each step is wrapped separately, so a dead helper or a dropped link does not stop
            // the restore and the forward removal.
            using var connection = await OpenAsync(CancellationToken.None).ConfigureAwait(false);
            await connection.WriteLineAsync(new { cmd = "stop", token }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or SocketException or TimeoutException)
        {
        }
        await RestoreDefaultAsync().ConfigureAwait(false);
        if (forwarded)
        {
            try
            {
                await adb.RemoveForwardAsync(serial, localPort, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or TimeoutException)
            {
            }
        }
    }

    public sealed class DeleteWindow(TextsHelperClient owner) : IAsyncDisposable
    {
        public bool RestoredAutomatically { get; private set; } = true;
        public HelperStatus? Events { get; private set; }

        public async ValueTask DisposeAsync()
        {
            // Events are read before the role is handed back, while the helper still holds the
            // cleanup counts. If that fails, Events stays null.
            try { Events = await owner.HelloAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (IOException) { }
            // False means the phone's default differs from the recorded one and the default-apps
            // settings were opened.
            RestoredAutomatically = await owner.RestoreDefaultAsync().ConfigureAwait(false);
        }
    }

    /// One short-lived request/response connection. Every caller here opens, uses and
    /// disposes its own.
    private sealed class HelperConnection(TcpClient client) : IDisposable
    {
        private const byte JsonResponseDelimiter = (byte)'\n';
        /// <summary>
        /// Caps one JSON line at 64 MiB.
        /// </summary>
        private const int MaximumJsonResponseBytes = 64 * 1024 * 1024;
        private readonly NetworkStream stream = client.GetStream();

        public async Task WriteLineAsync(object value, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value) + "\n");
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        public async Task<JsonElement> ReadJsonAsync(CancellationToken ct)
        {
            // Reads one byte at a time so nothing past the newline is consumed. In PartAsync the
            // raw attachment bytes follow right after the header.
            var line = new List<byte>(256);
            var one = new byte[1];
            while (true)
            {
                var read = await stream.ReadAsync(one, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new IOException("The phone helper closed the connection.");
                }
                if (one[0] == JsonResponseDelimiter)
                {
                    break;
                }
                line.Add(one[0]);
                if (line.Count > MaximumJsonResponseBytes)
                {
                    throw new IOException("The phone helper sent too much data.");
                }
            }
            // Clone so the element stays valid after the JsonDocument is discarded.
            return JsonDocument.Parse(Encoding.UTF8.GetString(line.ToArray())).RootElement.Clone();
        }

        public async Task<byte[]> ReadExactAsync(int length, CancellationToken ct)
        {
            var buffer = new byte[length];
            var read = 0;
            while (read < length)
            {
                var part = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                if (part == 0)
                {
                    throw new IOException("The attachment transfer was cut off.");
                }
                read += part;
            }
            return buffer;
        }

        public void Dispose()
        {
            try
            {
                // An IOException while closing the stream is ignored so the TcpClient is still
                // disposed.
                stream.Dispose();
            }
            catch (IOException)
            {
            }
            client.Dispose();
        }
    }
}
