namespace Syvalix.Licensing;

/// <summary>
/// Syvalix license-key format: RVTS-XXXXX-XXXXX-XXXXX-XXXXX
///   * uses only characters that are hard to confuse (no 0, 1, I, L, O, U) so
///     keys survive being read aloud or typed from a printout
///   * the last character is a check character over the rest, so typos are
///     caught before the server is asked
/// </summary>
public static class LicenseKey
{
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Accepts any amount of whitespace/dash variation, returns RVTS-X-X-X-X.</summary>
    public static string Normalize(string key)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char ch in key.ToUpperInvariant())
        {
            // Maps the banned look-alikes to 1 and 0; since neither is in Alphabet, such keys then
            // fail IsWellFormed rather than being silently corrected.
            char c = ch switch { 'I' or 'L' => '1', 'O' => '0', _ => ch };
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
        }
        string body = sb.ToString();
        // The prefix is optional; 20 characters with or without RVTS normalize the same way.
        if (body.StartsWith("RVTS", StringComparison.Ordinal)) body = body[4..];

        // Wrong length returns the input only trimmed and uppercased, and IsWellFormed then
        // rejects it.
        if (body.Length != 20) return key.Trim().ToUpperInvariant();

        return $"RVTS-{body[..5]}-{body[5..10]}-{body[10..15]}-{body[15..]}";
    }

    public static bool IsWellFormed(string key)
    {
        // 28 = "RVTS-" (5) + four groups of 5 + three dashes.
        if (key.Length != 28 || !key.StartsWith("RVTS-", StringComparison.Ordinal)) return false;
        string body = key[5..].Replace("-", "");
        if (body.Length != 20 || body.Any(c => !Alphabet.Contains(c))) return false;

        // Check character is a rolling sum over the earlier ones.
        int sum = 0;
        // Kept below 1,000,003 each step, so sum * 31 + 29 stays far inside int range.
        for (int i = 0; i < 19; i++) sum = (sum * 31 + Alphabet.IndexOf(body[i])) % 1_000_003;
        // Example: a final sum of 65 gives index 65 % 30 = 5, the character '7'.
        return body[19] == Alphabet[sum % Alphabet.Length];
    }
}
