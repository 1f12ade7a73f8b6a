/*
 * Defines data shapes for text conversations: threads summarised for a list, single messages with
 * their attachment parts, the helper's reported status, and an attachment's bytes with a SHA-256
 * hash. Messages can be selected in a bound view and build their display labels from their own
 * fields.
 */
using System.ComponentModel;
using System.Globalization;

namespace Reclaim.Core;

public sealed record TextPart(long Id, string ContentType, string Name, long Bytes)
{
    /// <summary>
    /// The MIME prefix match ignores case, so "IMAGE/JPEG" also counts as an image.
    /// </summary>
    public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    public bool IsVideo => ContentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
}

public sealed record TextThread(long Id, IReadOnlyList<string> Addresses, IReadOnlyList<string> Names,
    int SmsCount, int MmsCount, long Bytes, DateTimeOffset LastDate, string Snippet)
{
    public string Title
    {
        get
        {
            // Pairs each address with the name at the same index if that name exists and is not
            // blank, and keeps the address otherwise. Empty results are dropped.
            var parts = Addresses.Select((a, i) => i < Names.Count && !string.IsNullOrWhiteSpace(Names[i]) ?
                Names[i] : a).Where(p => p.Length > 0).ToArray();
            // More than three participants show the first three plus a count, so five participants
            // give "A, B, C +2".
            return parts.Length == 0 ? "Unknown sender" :
                parts.Length > 3 ? string.Join(", ", parts.Take(3)) + $" +{parts.Length - 3}" :
                string.Join(", ", parts);
        }
    }
    public int MessageCount => SmsCount + MmsCount;
    public string SizeLabel => FileTypes.FormatSize(Bytes);
    public string Detail => $"{MessageCount:N0} messages · {MmsCount:N0} picture/group · last {LastDate.LocalDateTime:MMM d, yyyy}";
}

public sealed class TextMessage : INotifyPropertyChanged
{
    bool selected;
    public required string Kind { get; init; }
    public required long Id { get; init; }
    public required long ThreadId { get; init; }
    public string Address { get; init; } = "";
    public string Box { get; init; } = "other";
    public string Body { get; init; } = "";
    public DateTimeOffset Date { get; init; }
    public long Bytes { get; init; }
    public IReadOnlyList<TextPart> Parts { get; init; } = Array.Empty<TextPart>();
    /// <summary>
    /// Only a Box of exactly "sent" counts as sent. Any other value, including the default, makes
    /// Meta show the Address.
    /// </summary>
    public bool IsSent => Box == "sent";
    public string Meta => $"{(IsSent ? "You" : Address)} · {DateLabel} · {SizeLabel}";
    public bool HasMedia => Parts.Any(p => p.IsImage || p.IsVideo);
    public string SizeLabel => FileTypes.FormatSize(Bytes);
    public string DateLabel => Date.LocalDateTime.ToString("MMM d, yyyy h:mm tt", CultureInfo.CurrentCulture);
    /// <summary>
    /// Uses the body text first. Without it, lists the attachments as Photo, Video or their name,
    /// and falls back to "(empty)" when there are none.
    /// </summary>
    public string Summary => Body.Length > 0 ? Body :
        Parts.Count > 0 ? string.Join(", ", Parts.Select(p => p.IsImage ? "Photo" : p.IsVideo ? "Video" : p.Name)) : "(empty)";
    /// <summary>
    /// Adding Kind to Id keeps apart messages of different kinds that share an Id.
    /// </summary>
    public string Key => $"{Kind}:{Id}";
    /// <summary>
    /// The equality check stops a change event from firing when the value is set to what it already
    /// was.
    /// </summary>
    public bool IsSelected { get => selected; set { if (selected == value) return; selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed record HelperStatus(int Version, bool IsDefaultSms, bool CanReadSms, bool CanReadContacts,
    int ReceivedDuringCleanup, int MissedPictureMessages);
public sealed record TextPartData(byte[] Bytes, string Sha256);
