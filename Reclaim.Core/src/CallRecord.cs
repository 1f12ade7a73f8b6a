/*
 * A call log entry that turns its raw fields into display labels.
 */
namespace Reclaim.Core;

public sealed record CallRecord(long Id, string Number, string Name, System.DateTimeOffset Date, int DurationSeconds, CallType Type)
{
    /// <summary>
    /// Name is shown only when it has non-space text.
    /// </summary>
    public string Who => Name.Trim().Length > 0 ? $"{Name} ({Number})" : Number.Length > 0 ? Number : "Private number";
    /// <summary>
    /// 75 seconds gives "1:15" and 3700 gives "1:01:40"; zero or negative gives a dash.
    /// </summary>
    public string DurationLabel => DurationSeconds > 0
        ? System.TimeSpan.FromSeconds(DurationSeconds).ToString(DurationSeconds >= 3600 ? "h\\:mm\\:ss" : "m\\:ss", System.Globalization.CultureInfo.InvariantCulture)
        : "—";
    public string TypeLabel => Type switch
    {
        CallType.Incoming => "Incoming", CallType.Outgoing => "Outgoing", CallType.Missed => "Missed",
        CallType.Rejected => "Declined", CallType.Blocked => "Blocked", CallType.Voicemail => "Voicemail", _ => "Other",
    };
    /// <summary>
    /// Converted to local time and formatted with the current culture.
    /// </summary>
    public string DateLabel => Date.LocalDateTime.ToString("MMM d, yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>
/// The kind of call. The members after Other follow Android's call log codes 1 to 6, and calls.json
/// stores them by name.
/// </summary>
public enum CallType { Other, Incoming, Outgoing, Missed, Voicemail, Rejected, Blocked }
