/*
 * One finished file search kept on this computer: where it looked, when, and what it found. It is
 * saved as a JSON .reclaimscan file named after the source and the scan time, so saving the same
 * search again (after files were moved off the phone) replaces its file instead of adding one.
 * Filter narrows the found files by text, kind, PDF and extension for the Recover page.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reclaim.Core;

public sealed record FileSearchSnapshot(RecoverySource Source, DateTimeOffset ScannedAt, ScanResult Results)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The files whose relative path contains <paramref name="text"/> (any case; empty matches
    /// all), of the given kind (null = any), PDFs only when asked, and with the given extension:
    /// null = any, "" = none, ".jpg" matches "A.JPG".
    /// </summary>
    public IReadOnlyList<RecoverableFile> Filter(string? text, FileKind? kind, bool pdfOnly, string? ext)
    {
        text = text?.Trim();
        return Results.Files.Where(f =>
            (string.IsNullOrEmpty(text) || f.RelativePath.Contains(text, StringComparison.OrdinalIgnoreCase)) &&
            (kind is null || f.Kind == kind) &&
            (!pdfOnly || Path.GetExtension(f.RelativePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) &&
            (ext is null || Path.GetExtension(f.RelativePath).Equals(ext, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    /// <summary>Writes this search into <paramref name="folder"/>, replacing an earlier save of it.</summary>
    public async Task SaveAsync(string folder, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        var name = string.Concat(Source.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var path = Path.Combine(folder, $"{ScannedAt.UtcDateTime:yyyyMMdd-HHmmss} {name}.reclaimscan");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(this, Json), ct).ConfigureAwait(false);
    }

    /// <summary>Reads a saved search; a file that is not one throws InvalidDataException.</summary>
    public static async Task<FileSearchSnapshot> OpenAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        try
        {
            return await JsonSerializer.DeserializeAsync<FileSearchSnapshot>(stream, Json, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("This saved search is empty.");
        }
        catch (JsonException)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a saved file search.");
        }
    }
}
