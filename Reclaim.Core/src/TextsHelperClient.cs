/*
 * Drives a helper app on an Android phone through adb and a forwarded socket. StartAsync installs
 * the helper, grants its permissions and starts its service with a fresh random socket name and
 * token. It then forwards that socket to a local TCP port and polls hello until the helper
 * answers. After that, every operation opens its own loopback connection through OpenAsync, writes
 * one JSON line carrying the token and reads one JSON line back; attachment, thumbnail and
 * picture-message transfers add raw bytes on that same connection. Deleting needs the helper to be
 * the default messaging app, so EnterDeleteWindowAsync records the previous default in shared
 * state, and both DeleteWindow and the client's own disposal restore it at most once.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Reclaim.Core;

/// <summary>
/// Runs the text-message helper on a phone and talks to it over adb.
///
/// The flow is linear: install, grant, start the helper's foreground service, open an
/// abstract unix socket forward, speak newline-delimited JSON. Each request opens its own
/// connection. The helper runs with the phone's own Messages permission.</summary>
public sealed class TextsHelperClient : ITextsHelper, IAsyncDisposable, IPhoneDataSource, IPhoneRestoreTarget
{
    public const string Package = "com.renratia.reclaimhelper";
    /// <summary>
    /// Component name handed to adb when starting the foreground service, built from the package
    /// plus a relative class name.
    /// </summary>
    const string Service = Package + "/.HelperService";
    /// <summary>
    /// StartAsync grants these one at a time after every install and before the service starts.
    /// </summary>
    public static readonly string[] HelperPermissions =
    {
        "android.permission.READ_SMS",
        "android.permission.READ_CONTACTS", "android.permission.WRITE_CONTACTS",
        "android.permission.READ_CALL_LOG", "android.permission.WRITE_CALL_LOG",
        "android.permission.READ_CALENDAR",
        "android.permission.READ_MEDIA_IMAGES", "android.permission.READ_EXTERNAL_STORAGE",
    };

    /// <summary>Lowest helper protocol version that supports the data operations.</summary>
    public const int DataProtocolVersion = 2;

    readonly AdbService adb;
    /// <summary>
    /// socketName and token are generated fresh by each StartAsync call, and the token travels
    /// inside every request body.
    /// </summary>
    readonly string serial, socketName, token;
    /// <summary>
    /// Host port that adb returned for the forward; every connection goes to loopback at this port.
    /// </summary>
    readonly int localPort;
    /// <summary>
    /// Only StartAsync sets this, once the forward exists; DisposeAsync removes the forward only
    /// when it is true.
    /// </summary>
    bool forwarded;

    public async Task EnsureDataSupportAsync(CancellationToken ct)
    {
        // Reads the version from hello: a reported 1 throws below, while 2 or higher passes.
        var hello = await HelloAsync(ct).ConfigureAwait(false);
        if (hello.Version < DataProtocolVersion)
            throw new IOException("The phone helper is an older version. Disconnect and connect again to update it.");
    }

    public async Task<IReadOnlyList<PhoneContact>> ContactsAsync(CancellationToken ct)
    {
        // Each read sends one op with the token and passes the named array from the reply to the
        // parser; a reply without that property throws from GetProperty.
        var r = await SendAsync(new { op = "contacts", token }, ct).ConfigureAwait(false);
        return PhoneDataParser.ParseContacts(r.GetProperty("contacts"));
    }

    public async Task<IReadOnlyList<CallRecord>> CallsAsync(CancellationToken ct)
    {
        var r = await SendAsync(new { op = "calls", token }, ct).ConfigureAwait(false);
        return PhoneDataParser.ParseCalls(r.GetProperty("calls"));
    }

    public async Task<IReadOnlyList<CalendarEvent>> EventsAsync(CancellationToken ct)
    {
        var r = await SendAsync(new { op = "events", token }, ct).ConfigureAwait(false);
        return PhoneDataParser.ParseEvents(r.GetProperty("events"));
    }

    public async Task<InsertResult> LinkContactsAsync(IReadOnlyList<IReadOnlyList<long>> groups, CancellationToken ct)
    {
        // Each group of ids is serialized as a nested array, and the reply's counts become an
        // InsertResult through Result.
        var r = await SendAsync(new { op = "linkContacts", token, groups }, ct).ConfigureAwait(false);
        return Result(r);
    }

    public async Task<InsertResult> InsertContactsAsync(IReadOnlyList<PhoneContact> contacts, CancellationToken ct)
    {
        // Contacts travel in chunks so a large book never becomes one multi-megabyte
        // request line.
        var total = InsertResult.Empty;
        // For example, 250 contacts give three requests of 100, 100 and 50, with their results
        // summed through Plus; an empty list sends nothing and returns InsertResult.Empty.
        foreach (var chunk in contacts.Chunk(100))
        {
            // Maps each contact to the lowercase field names the helper reads; the nested phone,
            // email and address projections are enumerated when the request is serialized.
            var wire = chunk.Select(c => new
            {
                displayName = c.DisplayName,
                given = c.Given, family = c.Family, middle = c.Middle,
                prefix = c.Prefix, suffix = c.Suffix,
                organization = c.Organization, title = c.Title, note = c.Note,
                birthday = c.Birthday,
                phones = c.Phones.Select(p => new { number = p.Number, type = p.Type }),
                emails = c.Emails.Select(e => new { address = e.Address, type = e.Type }),
                addresses = c.Addresses.Select(a => new
                {
                    street = a.Street, city = a.City, region = a.Region,
                    postCode = a.PostCode, country = a.Country, type = a.Type,
                }),
            });
            var r = await SendAsync(new { op = "insertContacts", token, contacts = wire.ToArray() }, ct).ConfigureAwait(false);
            total = total.Plus(Result(r));
        }
        return total;
    }

    public async Task<InsertResult> InsertCallsAsync(IReadOnlyList<CallRecord> calls, CancellationToken ct)
    {
        var total = InsertResult.Empty;
        // Call records are smaller, so 300 go in each request; 700 calls give 300, 300 and 100.
        foreach (var chunk in calls.Chunk(300))
        {
            // Dates go over the wire as Unix milliseconds, and the call type goes as the name
            // returned by CallTypeName.
            var wire = chunk.Select(c => new
            {
                number = c.Number, name = c.Name,
                date = c.Date.ToUnixTimeMilliseconds(),
                duration = c.DurationSeconds,
                type = PhoneDataParser.CallTypeName(c.Type),
            });
            var r = await SendAsync(new { op = "insertCalls", token, calls = wire.ToArray() }, ct).ConfigureAwait(false);
            total = total.Plus(Result(r));
        }
        return total;
    }

    public async Task<InsertResult> InsertMessagesAsync(IReadOnlyList<RestoreMessage> messages, CancellationToken ct)
    {
        // Plain messages go in batches over the control connection. A message with media is
        // sent on its own small transfer: the helper needs the raw bytes, and putting them
        // in the request line would mean a base64 copy of every attachment in memory.
        var total = InsertResult.Empty;

        // Only messages with no parts are batched here, 300 per request.
        foreach (var chunk in messages.Where(m => m.Parts.Count == 0).Chunk(300))
        {
            var wire = chunk.Select(m => new
            {
                address = m.Address.Length > 0 ? m.Address : (m.Recipients.FirstOrDefault() ?? ""),
                body = m.Body,
                date = m.Date.ToUnixTimeMilliseconds(),
                box = m.Box,
            });
            var r = await SendAsync(new { op = "insertSms", token, messages = wire.ToArray() }, ct).ConfigureAwait(false);
            total = total.Plus(Result(r));
        }

        // Messages with parts are sent one per connection after all batches have finished.
        foreach (var message in messages.Where(m => m.Parts.Count > 0))
        {
            // Cancellation is checked between messages, so a cancel stops before the next transfer
            // starts.
            ct.ThrowIfCancellationRequested();
            // Only IOException and UnauthorizedAccessException, including a failed file read,
            // become one failed count and the loop continues; any other exception ends the call,
            // and the batches already sent stay on the phone.
            try { total = total.Plus(await InsertMmsAsync(message, ct).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { total = total.Plus(new InsertResult(0, 0, 1, new[] { ex.Message })); }
        }
        return total;
    }

    async Task<InsertResult> InsertMmsAsync(RestoreMessage m, CancellationToken ct)
    {
        // blobs and parts are filled in the same order, and that order is the order the bytes are
        // sent in.
        var blobs = new List<byte[]>();
        var parts = new List<object>();
        foreach (var p in m.Parts)
        {
            // Each attachment file is read fully into memory.
            var bytes = await File.ReadAllBytesAsync(p.FilePath, ct).ConfigureAwait(false);
            // Files over 100 MiB (104,857,600 bytes) are left out of both lists, so the manifest
            // still describes exactly the bytes that follow. If every part is skipped, the request
            // is still sent with an empty parts list.
            if (bytes.Length > 100L * 1024 * 1024) continue;
            blobs.Add(bytes);
            // length and the lowercase SHA-256 hex describe exactly the blob written later for
            // this part.
            parts.Add(new
            {
                contentType = p.ContentType, name = p.Name, length = bytes.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            });
        }

        // The raw bytes follow the request line, so the transfer gets its own
        // short-lived connection.
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // The request line goes first; then each blob follows in part order with no separator, and
        // the length fields in the line mark where each one ends.
        await connection.WriteLineAsync(new
        {
            op = "insertMms", token, address = m.Address, recipients = m.Recipients,
            box = m.Box, date = m.Date.ToUnixTimeMilliseconds(), body = m.Body, parts,
        }, ct).ConfigureAwait(false);
        foreach (var blob in blobs)
            await connection.WriteRawAsync(blob, ct).ConfigureAwait(false);

        // A single reply is read only after every blob has been written.
        var response = await connection.ReadJsonAsync(ct).ConfigureAwait(false);
        if (!response.GetProperty("ok").GetBoolean())
        {
            var error = response.GetProperty("error").GetString() ?? "The phone helper reported an error.";
            // Unlike SendAsync, an ordinary error here becomes one failed count instead of an
            // exception; only "not-default" throws.
            return error == "not-default" ? throw new NotDefaultSmsException()
                                          : new InsertResult(0, 0, 1, new[] { error });
        }
        return Result(response);
    }

    /// <summary>
    /// Hands out the delete window as a plain IAsyncDisposable, so disposing it restores the
    /// previous default app.
    /// </summary>
    public async Task<IAsyncDisposable> EnterMessagingWindowAsync(CancellationToken ct)
        => await EnterDeleteWindowAsync(ct).ConfigureAwait(false);

    public async Task<MediaPage> MediaAsync(int offset, int limit, CancellationToken ct)
    {
        // offset and limit pass through unchanged; total and done from the reply tell the caller
        // whether more pages remain.
        var r = await SendAsync(new { op = "media", token, offset, limit }, ct).ConfigureAwait(false);
        // A negative date is clamped to 0, which is the Unix epoch. A dhash that is missing or not
        // valid hex becomes 0, and a missing or non-numeric sharp becomes -1; width and height are
        // cast to int.
        var items = r.GetProperty("items").EnumerateArray().Select(e => new PhoneMediaItem(
            PhoneDataParser.Long(e, "id"), PhoneDataParser.Str(e, "path"),
            PhoneDataParser.Long(e, "size"),
            DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, PhoneDataParser.Long(e, "date"))),
            (int)PhoneDataParser.Long(e, "width"),
            (int)PhoneDataParser.Long(e, "height"),
            PhoneDataParser.Str(e, "mime"),
            ulong.TryParse(PhoneDataParser.Str(e, "dhash"),
                           System.Globalization.NumberStyles.HexNumber, null, out var h) ? h : 0UL,
            e.TryGetProperty("sharp", out var sh) && sh.ValueKind == JsonValueKind.Number
                ? sh.GetDouble() : -1)).ToArray();
        return new MediaPage(items, r.GetProperty("total").GetInt32(), r.GetProperty("done").GetBoolean());
    }

    public async Task<byte[]> ThumbnailAsync(long mediaId, CancellationToken ct)
    {
        // The preview bytes follow the header line, so this uses its own connection instead of
        // SendAsync.
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await connection.WriteLineAsync(new { op = "thumb", token, mediaId }, ct).ConfigureAwait(false);
        var r = await connection.ReadJsonAsync(ct).ConfigureAwait(false);
        if (!r.GetProperty("ok").GetBoolean()) throw new IOException(r.GetProperty("error").GetString());
        var length = r.GetProperty("length").GetInt32();
        // The length is bounded to 0 through 4 MiB (4,194,304) before any allocation, so a header
        // claiming 5,000,000 throws here.
        if (length < 0 || length > 4 * 1024 * 1024) throw new IOException("The phone sent an unexpected preview.");
        return await connection.ReadExactAsync(length, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts are read through Long and cast to int; in errors, empty strings are dropped and only
    /// the first 20 remaining strings are kept.
    /// </summary>
    static InsertResult Result(JsonElement r) => new(
        (int)PhoneDataParser.Long(r, "added"), (int)PhoneDataParser.Long(r, "skipped"),
        (int)PhoneDataParser.Long(r, "failed"),
        PhoneDataParser.Items(r, "errors").Select(e => e.GetString() ?? "").Where(e => e.Length > 0).Take(20).ToArray());

    /// <summary>
    /// Private, so StartAsync is the only way to get a client, and only after its adb setup has
    /// run.
    /// </summary>
    private TextsHelperClient(AdbService adb, string serial, string socketName, string token, int localPort)
    {
        this.adb = adb;
        this.serial = serial;
        this.socketName = socketName;
        this.token = token;
        this.localPort = localPort;
    }

    /// <summary>Starts the helper, waits for it to answer, and returns a connected client.</summary>
    public static async Task<TextsHelperClient> StartAsync(
        AdbService adb, string serial, string apkPath, CancellationToken ct)
    {
        // Checked before any adb call, so a missing file changes nothing on the phone.
        if (!File.Exists(apkPath)) throw new FileNotFoundException("The phone helper app was not found next to Phone Reclaim.", apkPath);

        // The helper is installed on every start, and its permissions are granted afterwards.
        await adb.InstallApkAsync(serial, apkPath, ct).ConfigureAwait(false);
        // Granting does not move default-app roles, so the owner's actual messaging app keeps
        // the normal write path until Delete enters its short cleanup window.
        foreach (var p in HelperPermissions)
            await adb.GrantPermissionAsync(serial, Package, p, ct).ConfigureAwait(false);

        // 24 random bytes give a 48-character uppercase hex token; 8 bytes give 16 lowercase hex
        // characters after the socket name's prefix.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var socketName = "reclaim-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        await adb.StartHelperServiceAsync(serial, Service, socketName, token, ct).ConfigureAwait(false);
        // The returned host port becomes localPort, which OpenAsync connects to.
        var port = await adb.ForwardAbstractSocketAsync(serial, socketName, ct).ConfigureAwait(false);

        // Set here so that DisposeAsync removes the port forward once it exists; the hello loop
        // below disposes the client when it fails or is cancelled.
        var client = new TextsHelperClient(adb, serial, socketName, token, port) { forwarded = true };

        // The service needs a moment after the foreground call before the socket accepts.
        // Poll with `hello`; a timeout here means the apk never came up, not a slow phone.
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                // Attempts 0 through 14 that fail with IOException wait and retry, while the
                // IOException on attempt 15 propagates. That makes at most 16 tries and 15 waits,
                // about 4.5 s of delay; any other exception leaves at once.
                try
                {
                    await client.HelloAsync(ct).ConfigureAwait(false);
                    return client;
                }
                catch (IOException) when (attempt < 15)
                {
                    // The delay honours ct, so a cancel ends the polling.
                    await Task.Delay(300, ct).ConfigureAwait(false);
                }
            }
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Enters the brief window in which Reclaim must be the phone's default messaging app
    /// so the helper may delete text messages, reactions and attachment bytes. Call only
    /// after the durable backup has been verified, then restore before returning control
    /// to the user. Opening it resets the helper's events and promotes the helper; disposing the
    /// window collects the events and restores the previous owner.
    /// </summary>
    public async Task<DeleteWindow> EnterDeleteWindowAsync(CancellationToken ct)
    {
        // The current default is read before anything changes, because it is what must be restored
        // later.
        var previous = await adb.GetDefaultSmsPackageAsync(serial, ct).ConfigureAwait(false);
        // A not-ok reply throws here, before any switch is attempted; the reply's content is not
        // used. Reset before promoting, so the counts returned when the window closes only cover
        // this window.
        await SendAsync(new { op = "resetEvents", token }, ct).ConfigureAwait(false);
        // When the helper is already the default, previousSmsPackage stays as it is and disposal
        // has nothing new to restore.
        if (previous != Package)
        {
            // Recorded before the switch is attempted, so disposal restores it whichever path
            // below ends with the helper as default.
            previousSmsPackage = previous;
            try
            {
                await adb.SetDefaultSmsPackageAsync(serial, Package, ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // Some Android builds cannot be switched remotely; the role request below
                // asks the user to approve the change on the phone.
            }
            // The helper's own report decides, not whether the adb call returned without error.
            if (!(await HelloAsync(ct).ConfigureAwait(false)).IsDefaultSms)
            {
                await adb.StartRoleRequestAsync(
                    serial, Package + "/.RoleActivity", ct).ConfigureAwait(false);

                // Waits up to 90 seconds for the user, asking hello once a second.
                var deadline = DateTime.UtcNow.AddSeconds(90);
                while (!(await HelloAsync(ct).ConfigureAwait(false)).IsDefaultSms)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        // Cleared on timeout because the switch never took effect, so a later
                        // restore does not touch the phone.
                        previousSmsPackage = null;
                        throw new NotDefaultSmsException();
                    }
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
            }
        }
        return new DeleteWindow(this);
    }

    /// <summary>
    /// Shared between EnterDeleteWindowAsync, which sets it, and RestoreDefaultAsync, which
    /// consumes it.
    /// </summary>
    string? previousSmsPackage;

    async Task<bool> RestoreDefaultAsync()
    {
        // The value is taken and cleared first, so only one of the window's or the client's
        // disposal acts; the later caller sees null and returns true.
        var previous = previousSmsPackage;
        previousSmsPackage = null;
        // Null or empty means no switch was made, so this returns true without calling adb.
        if (previous is not { Length: > 0 })
            return true;
        try
        {
            // CancellationToken.None keeps a cancelled caller from leaving the helper as default.
            // Set failures are ignored because the readback below decides the result.
            await adb.SetDefaultSmsPackageAsync(serial, previous, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException) { }
        // Success means adb now reports exactly the package recorded earlier.
        var restored = await adb.GetDefaultSmsPackageAsync(serial, CancellationToken.None).ConfigureAwait(false) == previous;
        if (!restored)
        {
            // If restoring failed, the default-apps settings screen opens so the user can choose
            // on the phone, and the method returns false.
            try { await adb.OpenDefaultAppsSettingsAsync(serial, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or TimeoutException) { }
        }
        return restored;
    }

    /// <summary>Disposing it restores the previous default messaging app.</summary>
    public sealed class DeleteWindow : IAsyncDisposable
    {
        readonly TextsHelperClient owner;
        /// <summary>
        /// RestoredAutomatically starts true and is replaced by what RestoreDefaultAsync returns on
        /// dispose.
        /// </summary>
        public DeleteWindow(TextsHelperClient owner)
        { this.owner = owner; RestoredAutomatically = true; }
        public bool RestoredAutomatically { get; private set; }
        /// <summary>
        /// The helper's status as read when this window is disposed; null when the phone
        /// did not answer.
        /// </summary>
        public HelperStatus? Events { get; private set; }

        /// <summary>
        /// Status is read first, while the helper is still default, and restoring comes after. An
        /// IOException from hello leaves Events null, and the restore still runs.
        /// </summary>
        public async ValueTask DisposeAsync()
        { try { Events = await owner.HelloAsync(CancellationToken.None).ConfigureAwait(false); }
          catch (IOException) { /* the caller reports its own connection error */ }
          RestoredAutomatically = await owner.RestoreDefaultAsync().ConfigureAwait(false); }
    }

    public async Task<HelperStatus> HelloAsync(CancellationToken ct)
    {
        // Every field is required, and a missing one throws. StartAsync polling,
        // EnsureDataSupportAsync and the delete window all rely on this call.
        var r = await SendAsync(new { op = "hello", token }, ct).ConfigureAwait(false);
        return new HelperStatus(
            r.GetProperty("version").GetInt32(),
            r.GetProperty("isDefaultSms").GetBoolean(),
            r.GetProperty("canReadSms").GetBoolean(),
            r.GetProperty("canReadContacts").GetBoolean(),
            r.GetProperty("receivedDuringCleanup").GetInt32(),
            r.GetProperty("missedPictureMessages").GetInt32());
    }

    public async Task<IReadOnlyList<TextThread>> ThreadsAsync(CancellationToken ct)
    {
        var r = await SendAsync(new { op = "threads", token }, ct).ConfigureAwait(false);
        return TextsParser.ParseThreads(r.GetProperty("threads"));
    }

    public async Task<IReadOnlyList<TextMessage>> MessagesAsync(long threadId, CancellationToken ct)
    {
        // threadId is passed through as is, and the reply's messages array is parsed.
        var r = await SendAsync(new { op = "messages", token, threadId }, ct).ConfigureAwait(false);
        return TextsParser.ParseMessages(r.GetProperty("messages"));
    }

    /// <summary>
    /// Pulls one attachment's raw bytes: a JSON header with the length and an optional SHA-256,
    /// followed by exactly that many bytes, which are checked against the digest.
    /// </summary>
    public async Task<TextPartData> PartAsync(long partId, CancellationToken ct)
    {
        // The part's bytes follow the header, so it gets its own connection.
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await connection.WriteLineAsync(new { op = "part", token, partId }, ct).ConfigureAwait(false);
        var header = await connection.ReadJsonAsync(ct).ConfigureAwait(false);
        if (!header.GetProperty("ok").GetBoolean())
            throw new IOException(header.GetProperty("error").GetString());

        var length = header.GetProperty("length").GetInt32();
        var data = await connection.ReadExactAsync(length, ct).ConfigureAwait(false);
        var expected = header.TryGetProperty("sha256", out var h) ? h.GetString() ?? "" : "";
        var actual = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        // The hash is checked only when the header carries a non-empty sha256, and case is
        // ignored; the returned hash is always the lowercase one computed here.
        if (expected.Length > 0 && !expected.Equals(actual, StringComparison.OrdinalIgnoreCase))
            throw new IOException("An attachment was damaged in transfer.");
        return new TextPartData(data, actual);
    }

    /// <summary>
    /// Deletes the given messages on the phone. The helper only deletes the ids it is handed,
    /// so this just forwards the caller's selection.
    /// </summary>
    public async Task<DeleteOutcome> DeleteAsync(IReadOnlyList<TextMessage> messages, CancellationToken ct)
    {
        // An empty list returns an empty outcome without contacting the phone.
        if (messages.Count == 0) return new DeleteOutcome(Array.Empty<string>(), Array.Empty<KeyValuePair<string, string>>());
        // Each id is sent with its kind, because ids are only unique within a kind.
        var wire = messages.Select(m => new { kind = m.Kind, id = m.Id }).ToArray();
        var r = await SendAsync(new { op = "delete", token, messages = wire }, ct).ConfigureAwait(false);

        // Outcomes are keyed as kind and id joined by a colon, so kind k with id 42 gives "k:42";
        // a failure without an error reads "unknown".
        var deleted = r.GetProperty("deleted").EnumerateArray()
            .Select(e => $"{e.GetProperty("kind").GetString()}:{e.GetProperty("id").GetInt64()}").ToArray();
        var failed = r.GetProperty("failed").EnumerateArray()
            .Select(e => new KeyValuePair<string, string>(
                $"{e.GetProperty("kind").GetString()}:{e.GetProperty("id").GetInt64()}",
                e.TryGetProperty("error", out var er) ? er.GetString() ?? "unknown" : "unknown"))
            .ToArray();
        return new DeleteOutcome(deleted, failed);
    }

    internal async Task<JsonElement> SendAsync(object request, CancellationToken ct)
    {
        // One connection per request, closed when the method returns.
        using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await connection.WriteLineAsync(request, ct).ConfigureAwait(false);
        var response = await connection.ReadJsonAsync(ct).ConfigureAwait(false);
        if (!response.GetProperty("ok").GetBoolean())
        {
            var error = response.GetProperty("error").GetString() ?? "The phone helper reported an error.";
            // The "not-default" error becomes NotDefaultSmsException; any other error becomes an
            // IOException carrying the helper's text.
            throw error == "not-default" ? new NotDefaultSmsException() : new IOException(error);
        }
        return response;
    }

    async Task<HelperConnection> OpenAsync(CancellationToken ct)
    {
        var socket = new TcpClient();
        try
        {
            // Connection failures are rethrown as IOException, so callers such as the StartAsync
            // polling loop catch a single exception type.
            await socket.ConnectAsync(IPAddress.Loopback, localPort, ct).ConfigureAwait(false);
        }
        catch (SocketException ex)
        {
            // The socket is disposed here because no HelperConnection will own it.
            socket.Dispose();
            throw new IOException("Lost the connection to the phone helper. Reconnect the phone and try again.", ex);
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect leaves no HelperConnection to own the socket either.
            socket.Dispose();
            throw;
        }
        return new HelperConnection(socket);
    }

    /// <summary>
    /// Asks the helper to leave at once, restores the phone's previous SMS app, and only then
    /// removes the port forward. When no change was made, Android is not asked at all.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The stop line is sent without waiting for a reply, and connection errors are ignored so
        // cleanup continues.
        try { using var c = await OpenAsync(CancellationToken.None).ConfigureAwait(false); await c.WriteLineAsync(new { op = "stop", token }, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or SocketException or TimeoutException) { }
        // Restoring goes through adb rather than the socket, so it works even when the helper is
        // already gone.
        await RestoreDefaultAsync().ConfigureAwait(false);
        if (forwarded)
        {
            try { await adb.RemoveForwardAsync(serial, localPort, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or TimeoutException) { }
        }
    }

    /// <summary>One accepted connection. Owns its socket; disposing it closes only that one.</summary>
    sealed class HelperConnection : IDisposable
    {
        const byte JsonResponseDelimiter = (byte)'\n';
        /// <summary>
        /// Caps one JSON line at 64 MiB.
        /// </summary>
        const int MaximumJsonResponseBytes = 64 * 1024 * 1024;
        readonly TcpClient client;
        readonly NetworkStream stream;

        public HelperConnection(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        /// <summary>
        /// JsonSerializer writes compact output and escapes newlines inside strings, so the
        /// appended newline is the only one and marks the end of the message.
        /// </summary>
        public async Task WriteLineAsync(object value, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value) + "\n");
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        public async Task WriteRawAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct)
        {
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads one byte at a time so nothing after the newline is consumed; bytes that follow a
        /// header stay in the stream for ReadExactAsync.
        /// </summary>
        public async Task<JsonElement> ReadJsonAsync(CancellationToken ct)
        {
            var buffer = new List<byte>(256);
            var one = new byte[1];
            while (true)
            {
                var n = await stream.ReadAsync(one, ct).ConfigureAwait(false);
                if (n == 0) throw new IOException("The phone helper closed the connection.");
                if (one[0] == JsonResponseDelimiter) break;
                buffer.Add(one[0]);
                // A control response is tiny; one that is not means the stream is desynced.
                if (buffer.Count > MaximumJsonResponseBytes) throw new IOException("The phone helper sent too much data.");
            }
            // Clone gives an element that no longer depends on the parsed document.
            return JsonDocument.Parse(Encoding.UTF8.GetString(buffer.ToArray())).RootElement.Clone();
        }

        /// <summary>
        /// Loops because one ReadAsync may return fewer bytes than asked for; a length of 0 returns
        /// an empty array without reading.
        /// </summary>
        public async Task<byte[]> ReadExactAsync(int length, CancellationToken ct)
        {
            var buffer = new byte[length];
            var read = 0;
            while (read < length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                if (n == 0) throw new IOException("The attachment transfer was cut off.");
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            // Errors from closing the stream are ignored so the client is still disposed.
            try { stream.Dispose(); } catch (IOException) { }
            client.Dispose();
        }
    }
}
