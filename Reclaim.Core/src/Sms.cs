/*
 * Restored messages with attachment parts, and insert tallies that can be summed.
 */
namespace Reclaim.Core;

public sealed record InsertResult(int Added, int Skipped, int Failed, IReadOnlyList<string> Errors) {
    public static InsertResult Empty { get; } = new(0, 0, 0, Array.Empty<string>());
    /// <summary>
    /// Counts are added, but the joined error list keeps only the first 50 entries, with this
    /// record's errors ahead of the other's.
    /// </summary>
    public InsertResult Plus(InsertResult other) => new(Added + other.Added, Skipped + other.Skipped, Failed + other.Failed, Errors.Concat(other.Errors).Take(50).ToArray());
}

public sealed record RestoreMessage(string Kind, string Address, IReadOnlyList<string> Recipients, string Box, DateTimeOffset Date, string Body, IReadOnlyList<RestorePart> Parts);
public sealed record RestorePart(string ContentType, string Name, string FilePath);
