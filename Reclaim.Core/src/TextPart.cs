namespace Reclaim.Core;

/// <summary>Lightweight part metadata for selection UI; bulky bytes stay lazy.</summary>
public sealed record TextPart(long Id, string ContentType, string Name, long Bytes)
{
    /// <summary>
    /// Content-type prefixes are matched case-insensitively, so "Image/PNG" still counts as an
    /// image.
    /// </summary>
    public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    public bool IsVideo => ContentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
}
