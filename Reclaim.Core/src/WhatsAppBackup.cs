using System.Globalization;
using System.Text.RegularExpressions;

namespace Reclaim.Core;

/// An encrypted WhatsApp backup found on the phone. The file itself stays on the phone; this
/// only carries the path and the little that can be known from its name. Messages are never
/// read or downloaded.
public sealed record WhatsAppBackup(
    string RemotePath,
    string Profile,
    string Name,
    string Format,
    bool IsIncremental,
    DateOnly? FilenameDate)
{
    // The optional increment and date are part of the filename; neither implies that the
    // file has been opened.
    private static readonly Regex NamePattern = new(
        @"^msgstore(?<increment>-increment-[1-9][0-9]*)?(?:-(?<date>[0-9]{4}-[0-9]{2}-[0-9]{2})\.[0-9]+)?\.db\.crypt(?<format>12|14|15)$",
        RegexOptions.CultureInvariant);

    public string KindLabel => IsIncremental ? "Incremental component" : "Full database candidate";
    public string DateLabel => FilenameDate?.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)
        ?? "Undated filename";
    public string Status => "Encrypted — messages not read";

    public static WhatsAppBackup? FromPhonePath(string path)
    {
        // Prefixes end in a slash and are compared ordinally. A file in a deeper folder keeps a
        // slash in its name and fails the anchored pattern.
        const string personal = "/sdcard/Android/media/com.whatsapp/WhatsApp/Databases/";
        const string business = "/sdcard/Android/media/com.whatsapp.w4b/WhatsApp Business/Databases/";
        const string legacy = "/sdcard/WhatsApp/Databases/";
        foreach (var (prefix, name) in new[] { (personal, "Personal"), (business, "Business"), (legacy, "Legacy") })
        {
            if (!path.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // A prefix match whose name does not fit the pattern falls through to the remaining
            // prefixes, and then to null.
            var fromName = FromName(path[prefix.Length..], path, name);
            if (fromName is not null) return fromName;
        }
        return null;
    }

    /// <summary>
    /// Called with a bare name, the path is empty and the profile is "Local".
    /// </summary>
    public static WhatsAppBackup? FromName(string name, string path = "", string profile = "Local")
    {
        var match = NamePattern.Match(name);
        if (!match.Success) return null;

        DateOnly? date = null;
        if (match.Groups["date"].Success)
        {
            // The pattern only checks digit shape. A name such as
            // "msgstore-2024-13-40.1.db.crypt14" fails here, and the whole file is rejected.
            if (!DateOnly.TryParseExact(match.Groups["date"].Value, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return null;
            }
            date = parsed;
        }
        return new WhatsAppBackup(
            path,
            profile,
            name,
            "crypt" + match.Groups["format"].Value,
            match.Groups["increment"].Success,
            date);
    }
}
