/*
 * Phone media items, and pages of them with a total and done flag.
 */
namespace Reclaim.Core;

public sealed record PhoneMediaItem(long Id, string Path, long Size, DateTimeOffset Date, int Width, int Height, string Mime, ulong DHash, double Sharpness);
public sealed record MediaPage(IReadOnlyList<PhoneMediaItem> Items, int Total, bool Done);
