using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syvalix.Licensing;

/// <summary>
/// Talks to the license server and keeps a verified copy of the
/// current license on disk.
///
/// The token that comes back from the server is checked against the embedded
/// public key before it is used or stored, so a tampered file (or a bad
/// response) can never grant anything — the worst a damaged file can do is
/// report itself invalid.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private readonly LicenseProduct product;
    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> clock;
    private readonly ECDsa verifier;

    public string MachineId { get; }

    /// <param name="handler">Network handler. Null in the field; supplied by tests.</param>
    /// <param name="machineIdOverride">Tests pin the machine identity here.</param>
    /// <param name="clock">Tests pin "now" here so expiry is deterministic.</param>
    public LicenseClient(LicenseProduct product, HttpMessageHandler? handler = null,
        string? machineIdOverride = null, Func<DateTimeOffset>? clock = null)
    {
        this.product = product;
        // A caller-supplied handler stays owned by the caller's HttpClient; Dispose below disposes
        // only this client.
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Bounds every request; a timeout surfaces as TaskCanceledException, which PostAsync maps
        // to "offline".
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SyvalixLicensing/1.0 (" + product.ProductId + ")");
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);

        verifier = ECDsa.Create();
        // Throws on a malformed PEM, so a bad embedded key fails construction rather than every
        // later check.
        verifier.ImportFromPem(product.PublicKeyPem);

        // Computed once per client; every request and every Evaluate compares against this value.
        MachineId = machineIdOverride ?? MachineIdentity.Get(product.StorageFolder);
    }

    private string TokenPath => Path.Combine(product.StorageFolder, product.ProductId + ".license");

    /// <summary>The verified current state, read from disk. No network.</summary>
    public LicenseStatus Current()
    {
        string? token = null;
        try
        {
            // Trimmed so a trailing newline added by an editor does not break the single-dot split
            // in Verify.
            if (File.Exists(TokenPath)) token = File.ReadAllText(TokenPath).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Treated exactly like "never activated" — never a reason to crash.
        }

        // A missing or unreadable file reports Unlicensed, never Invalid.
        return token is null ? new LicenseStatus(LicenseState.Unlicensed, null, "Not activated.") : Evaluate(token);
    }

    /// <summary>Verify + judge a token. Public only so tests can drive it directly.</summary>
    public LicenseStatus Evaluate(string token)
    {
        // Checks run in a fixed order: signature, product, machine, status, expiry. The first
        // failure wins, so a revoked license on another machine reports WrongMachine.
        LicensePayload? payload = Verify(token);
        if (payload is null)
            return new LicenseStatus(LicenseState.Invalid, null, "The license file is damaged or was not issued by Brightwell Tools.");
        if (payload.Product != product.ProductId)
            return new LicenseStatus(LicenseState.Invalid, null, "This license is for a different product.");
        // Both sides are hex hashes, so ASCII encoding is lossless; FixedTimeEquals returns false
        // on differing lengths without throwing.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(payload.Machine), Encoding.ASCII.GetBytes(MachineId)))
            return new LicenseStatus(LicenseState.WrongMachine, payload,
                "This license was activated on a different computer. Enter your key to activate this one.");
        // Only the exact lowercase string "active" counts; any other status reads as Revoked.
        if (payload.Status != "active")
            return new LicenseStatus(LicenseState.Revoked, payload,
                "This license is no longer active. Contact Brightwell Tools support if you think this is a mistake.");
        // Strictly greater: at exactly Expires the license is still Active.
        if (clock().ToUnixTimeSeconds() > payload.Expires)
            return new LicenseStatus(LicenseState.Expired, payload,
                "Connect to the internet once so the license can be confirmed.");

        return new LicenseStatus(LicenseState.Active, payload, "Licensed to " + payload.Email + ".");
    }

    /// <summary>Recover what the server signed, or null if it isn't genuine.</summary>
    public LicensePayload? Verify(string token)
    {
        try
        {
            int dot = token.IndexOf('.');
            // Exactly one dot, not at the start; "abc", ".x" and "a.b.c" are rejected before
            // decoding.
            if (dot <= 0 || dot != token.LastIndexOf('.')) return null;

            byte[] payload = Base64Url.Decode(token[..dot]);
            byte[] signature = Base64Url.Decode(token[(dot + 1)..]);

            // Signed over the exact bytes sent, so formatting changes can't help.
            if (!verifier.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                                     DSASignatureFormat.Rfc3279DerSequence))
                return null;

            // Can still return null for the JSON literal null, which callers treat the same as a
            // bad signature.
            return JsonSerializer.Deserialize<LicensePayload>(payload);
        }
        catch (Exception ex) when (ex is FormatException or JsonException
            or CryptographicException or ArgumentException)
        {
            return null; // not base64, not JSON, not a signature — all simply "not ours"
        }
    }

    /// <summary>True once an online check is due but still allowed to keep working.</summary>
    public bool NeedsRefresh(LicenseStatus status) =>
        status.License is { } p
        && status.State is LicenseState.Active or LicenseState.Expired
        && clock().ToUnixTimeSeconds() >= p.RefreshAfter;

    /// <summary>Whether this specific phone is already on the licence.</summary>
    public bool IsPhoneRegistered(LicenseStatus status, string rawPhoneId) =>
        status.IsActive && status.License!.Phones.Contains(PhoneHash(rawPhoneId));

    /// <summary>Spend one of this licence's phone allowances on the current phone.</summary>
    public async Task<LicenseStatus> RegisterPhoneAsync(string rawPhoneId, string label, CancellationToken ct)
    {
        var status = Current();
        if (!status.IsActive) throw new LicenseException("not_active", status.Message);
        // Returns before the network call, so registering twice spends no extra allowance.
        if (IsPhoneRegistered(status, rawPhoneId)) return status; // already there, nothing to spend

        string token = await PostAsync("phone", new
        {
            product = product.ProductId,
            license = status.License!.LicenseId,
            machine = MachineId,
            phone = PhoneHash(rawPhoneId),
            label,
        }, ct).ConfigureAwait(false);
        return Store(token);
    }

    /// <summary>
    /// The pseudonym the server expects for a phone. Done here, as well as on
    /// the server, so the hardware identifier never leaves the device.
    /// </summary>
    public static string PhoneHash(string rawPhoneId) => Hash("syvalix-phone:" + rawPhoneId.Trim());

    public async Task<LicenseStatus> ActivateAsync(string key, string computerName, string appVersion, CancellationToken ct)
    {
        // Normalizing first lets pasted keys with spaces, lowercase or missing dashes pass the
        // format check.
        key = LicenseKey.Normalize(key);
        if (!LicenseKey.IsWellFormed(key))
            throw new LicenseException("bad_key", "That doesn't look like a Syvalix license key. It should look like RVTS-XXXXX-XXXXX-XXXXX-XXXXX.");

        string token = await PostAsync("activate", new
        {
            product = product.ProductId,
            key,
            machine = MachineId,
            computer = computerName,
            app = appVersion,
        }, ct).ConfigureAwait(false);

        return Store(token);
    }

    /// <summary>Ask whether this machine's license still holds. Returns the
    /// current state unchanged if there is no license to refresh.</summary>
    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct)
    {
        var status = Current();
        // Any state that has a payload, including WrongMachine and Revoked, is still sent for
        // refresh.
        if (status.License is null) return status;

        string token = await PostAsync("refresh", new
        {
            product = product.ProductId,
            license = status.License.LicenseId,
            machine = MachineId,
        }, ct).ConfigureAwait(false);

        return Store(token);
    }

    public async Task DeactivateAsync(CancellationToken ct)
    {
        var status = Current();
        // With no readable license the server is not told; the local file is still deleted.
        if (status.License is not null)
            await PostAsync("deactivate", new
            {
                product = product.ProductId,
                license = status.License.LicenseId,
                machine = MachineId,
            }, ct).ConfigureAwait(false);

        // A server failure throws before this point, so the local license survives a failed
        // deactivation.
        try { File.Delete(TokenPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private LicenseStatus Store(string token)
    {
        // A token for another machine, or a revoked or expired one, still has a payload and is
        // stored; only unverifiable or wrong-product tokens are refused.
        var status = Evaluate(token);
        if (status.License is null)
            throw new LicenseException("bad_token", "The license server sent a license this app could not verify.");

        Directory.CreateDirectory(product.StorageFolder);

        // Write-then-move so an interrupted save can't leave a half-written file
        // that then fails verification forever.
        string tmp = TokenPath + ".tmp";
        // A fixed temp name, so two saves running at once share one temp file.
        File.WriteAllText(tmp, token);
        File.Move(tmp, TokenPath, overwrite: true);

        return status;
    }

    /// <summary>Post a request and return the signed token from the reply.</summary>
    private async Task<string> PostAsync(string action, object body, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(product.ServerUrl.TrimEnd('/') + "/api.php?action=" + action, body, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new LicenseException("offline",
                "Couldn't reach the Brightwell Tools license server. Check your internet connection and try again. " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new LicenseException("offline", "The license server took too long to answer. Try again in a moment.");
        }

        using (response)
        {
            ServerReply? reply = null;
            try
            {
                reply = await response.Content.ReadFromJsonAsync<ServerReply>(ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                // A web error page instead of our JSON is surfaced below as a
                // readable failure rather than a stack trace.
            }

            if (reply is null)
                throw new LicenseException("server",
                    $"The license server returned an unexpected answer (HTTP {(int)response.StatusCode}).");

            // Non-success HTTP codes are not checked directly; the reply body's Ok flag decides.
            if (!reply.Ok || reply.Token is null)
                throw new LicenseException(reply.Error ?? "server",
                    reply.Message ?? "The license server refused the request.");

            return reply.Token;
        }
    }

    public void Dispose()
    {
        http.Dispose();
        verifier.Dispose();
    }

    /// <summary>Stable hash of a raw identifier.</summary>
    internal static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 32).ToLowerInvariant();

    private sealed record ServerReply(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message);
}
