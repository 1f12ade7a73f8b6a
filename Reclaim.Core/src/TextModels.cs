/*
 * Defines data shapes for text conversations: threads summarised for a list, single messages with
 * their attachment parts, the helper's reported status, and an attachment's bytes with a SHA-256
 * hash. Messages can be selected in a bound view and build their display labels from their own
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Reclaim.Core;

public sealed record TextThread(
    long Id,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> Names,
    int SmsCount,
    int MmsCount,
    long Bytes,
    DateTimeOffset LastDate,
    string Snippet)
{
    /// <summary>
    /// Each address shows its name at the same index when that name is not blank, else the raw
    /// address; empty entries are dropped. Past three, the rest collapse to a count, so five parts
    /// give "A, B, C +2"; none at all gives "Unknown sender".
    /// </summary>
    public string Title => Addresses.Select((a, i) => i < Names.Count && !string.IsNullOrWhiteSpace(Names[i]) ? Names[i] : a)
        .Where(p => p.Length > 0).ToArray() is { Length: > 0 } parts
        ? parts.Length > 3 ? string.Join(", ", parts.Take(3)) + $" +{parts.Length - 3}" : string.Join(", ", parts)
        : "Unknown sender";

    /// <summary>
    /// Sum of the SMS and MMS counts as parsed; the two are not checked for overlap.
    /// </summary>
    public int MessageCount => SmsCount + MmsCount;
    public string SizeLabel => FileTypes.FormatSize(Bytes);
    public string Detail => $"{MessageCount:N0} messages · {MmsCount:N0} picture/group · last {LastDate.LocalDateTime:MMM d, yyyy}";
}

public sealed class TextMessage : INotifyPropertyChanged
{
    public required string Kind { get; init; }
    public required long Id { get; init; }
    public required long ThreadId { get; init; }
    public string Address { get; init; } = "";
    public string Box { get; init; } = "other";
    public DateTimeOffset Date { get; init; }
    public string Body { get; init; } = "";
    public long Bytes { get; init; }
    public IReadOnlyList<TextPart> Parts { get; init; } = Array.Empty<TextPart>();
    /// <summary>
    /// Only a Box of exactly "sent" counts as sent. Any other value, including the default, makes
    /// Meta show the Address.
    /// </summary>
    public bool IsSent => Box == "sent";
    public string Meta => $"{(IsSent ? "You" : Address)} · {DateLabel} · {SizeLabel}";
    /// <summary>
    /// Parts that are neither image nor video, such as text or contact parts, do not count as
    /// media.
    /// </summary>
    public bool HasMedia => Parts.Any(p => p.IsImage || p.IsVideo);
    public string SizeLabel => FileTypes.FormatSize(Bytes);
    public string DateLabel => Date.LocalDateTime.ToString("MMM d, yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Falls back from body text to a list of part labels, then to "(empty)" when both are missing.
    /// </summary>
    public string Summary => Body.Length > 0 ? Body
        : Parts.Count > 0 ? string.Join(", ", Parts.Select(p => p.IsImage ? "Photo" : p.IsVideo ? "Video" : p.Name))
        : "(empty)";
    /// <summary>
    /// Kind keeps SMS and MMS ids apart, since the same number may appear in both, so "sms:5" and
    /// "mms:5" stay distinct keys.
    /// </summary>
    public string Key => $"{Kind}:{Id}";

    private bool selected;
    public bool IsSelected
    {
        get => selected;
        set
        {
            // Raises the event only on a real change, so setting the same value twice notifies
            // nobody.
            if (selected == value) return;
            selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed record HelperStatus(int Version, bool IsDefaultSms, bool CanReadSms, bool CanReadContacts,
    int ReceivedDuringCleanup, int MissedPictureMessages);

public sealed record TextPartData(byte[] Bytes, string Sha256);

/// <summary>The files that were deleted and those that could not be, each with a message.</summary>
public sealed record DeleteOutcome(IReadOnlyList<string> Deleted, IReadOnlyList<KeyValuePair<string, string>> Failed);

/// <summary>
/// What a printed or exported conversation shows: messages from <see cref="From"/> up to but not
/// including <see cref="To"/> (null = open), with or without pictures.
/// </summary>
public sealed record PrintOptions(DateTimeOffset? From, DateTimeOffset? To, bool IncludePictures, string PhoneName,
    string OwnerLabel)
{
    public bool Includes(DateTimeOffset date) => (From is null || date >= From) && (To is null || date < To);
}
