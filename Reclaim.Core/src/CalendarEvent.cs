/*
 * An immutable calendar entry; End may be null, and RRule and Duration stay as strings.
 */
namespace Reclaim.Core;

public sealed record CalendarEvent(
    long Id, string Calendar, string Title, string Description, string Location,
    System.DateTimeOffset Start, System.DateTimeOffset? End, bool AllDay, string TimeZone, string RRule, string Duration);
