/*
 * Sorts a photo collection into byte-identical copies, look-alike shots, blurry pictures and
 * screenshots, then moves the chosen extras aside. Photos are measured first, by
 * MeasureFolderAsync from disk or FromPhone from phone data, so each carries a size, date,
 * gradient hash and sharpness. AnalyzeAsync runs the content hash through the supplied confirmHash
 * delegate only for size-and-hash collisions, links look-alikes with union-find, and sets keep and
 * selected flags on the items. MoveToReviewFolderAsync then relocates the chosen items. PhotoInfo
 * objects are changed in place (Sha256, IsKeep, IsSelected), so results share state with the input
 * list.
 */
using System.IO;
using System.IO.Enumeration;
using System.Numerics;
using System.Security.Cryptography;

namespace Reclaim.Core;

public enum PhotoGroupKind { Exact, Similar }

public sealed class PhotoGroup
{
    public required PhotoGroupKind Kind { get; init; }
    public required IReadOnlyList<PhotoInfo> Photos { get; init; }
    /// <summary>The single copy that stays.</summary>
    public PhotoInfo Keep => Photos.FirstOrDefault(p => p.IsKeep) ?? Photos[0];
    /// <summary>
    /// Everything but the keeper is reclaimable. For example, three 2 MB copies give 4 MB.
    /// </summary>
    public long ExtraBytes => Photos.Where(p => !ReferenceEquals(p, Keep)).Sum(p => p.Size);
    public string Title => Kind == PhotoGroupKind.Exact ? $"{Photos.Count} identical copies" : $"{Photos.Count} similar shots";
    public string Detail => $"{Keep.Name} · {FileTypes.FormatSize(ExtraBytes)} in the extras";
}

public sealed record PhotoCleanupResult(
    IReadOnlyList<PhotoGroup> Exact,
    IReadOnlyList<PhotoGroup> Similar,
    IReadOnlyList<PhotoInfo> Blurry,
    IReadOnlyList<PhotoInfo> Screenshots,
    int PhotosChecked,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Each total counts what removing the extras would free. Blurry and screenshot lists have no
    /// keeper, so their whole size counts.
    /// </summary>
    public long ExactBytes => Exact.Sum(g => g.ExtraBytes);
    public long SimilarBytes => Similar.Sum(g => g.ExtraBytes);
    public long BlurryBytes => Blurry.Sum(p => p.Size);
    public long ScreenshotBytes => Screenshots.Sum(p => p.Size);
}

public static class PhotoCleanup
{
    /// <summary>Burst frames only count as the same moment this close together.</summary>
    public static readonly TimeSpan BurstWindow = TimeSpan.FromMinutes(15);
    /// <summary>Gradient-hash distance under which two shots are the same real moment in time.</summary>
    public const int SimilarDistance = 10;
    /// <summary>Under this, two pictures are the same picture saved at different settings, whatever their dates.</summary>
    public const int NearIdenticalDistance = 3;
    /// <summary>Laplacian variance on a 256-pixel thumbnail; below it a picture counts as blurry.</summary>
    public const double BlurThreshold = 30;

    public static readonly string[] PhotoExtensions = [".jpg", ".jpeg", ".png", ".heic", ".heif", ".webp"];

    /// <summary>
    /// Exact copies are resolved by full-content hash; similarity runs over the gradient hash
    /// already on every item, connected with union-find.
    /// </summary>
    public static async Task<PhotoCleanupResult> AnalyzeAsync(
        IReadOnlyList<PhotoInfo> photos,
        Func<PhotoInfo, CancellationToken, Task<string>> confirmHash,
        IProgress<ExportProgress>? progress,
        CancellationToken ct)
    {
        var warnings = new List<string>();
        // Zero-byte files take no part in any phase, and PhotosChecked counts only the remaining
        // files.
        var usable = photos.Where(p => p.Size > 0).ToArray();

        // Phase 1 — exact copies: only pictures that already share size + gradient hash can
        // possibly be byte-identical, so those are the only ones that need the full-content hash.
        var inExact = new HashSet<PhotoInfo>(ReferenceEqualityComparer.Instance);
        var exact = new List<PhotoGroup>();
        // Byte-identical files always share size and gradient hash, so only these collisions are
        // read in full. Unreadable files all have hash 0, so same-size ones still meet here and
        // get an exact check.
        var candidates = usable.GroupBy(p => (p.Size, p.DHash)).Where(g => g.Count() > 1).ToArray();
        var done = 0;
        var total = candidates.Sum(g => g.Count());
        foreach (var candidate in candidates)
        {
            foreach (var p in candidate)
            {
                ct.ThrowIfCancellationRequested();
                // A hash already stored on the item is reused, so running the analysis again skips
                // reading it.
                if (p.Sha256 is null)
                {
                    // On failure Sha256 stays null. The item is then left out of the grouping
                    // below but stays in the later phases.
                    try { p.Sha256 = await confirmHash(p, ct).ConfigureAwait(false); }
                    catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
                    {
                        warnings.Add($"{p.Name} could not be checked: {e.Message}");
                    }
                }
                progress?.Report(new ExportProgress(++done, Math.Max(1, total), p.Name));
            }
            foreach (var copy in candidate.Where(p => p.Sha256 is not null).GroupBy(p => p.Sha256!).Where(g => g.Count() > 1))
            {
                // The copy worth keeping first: straight off a camera, earliest dated, and
                // shortest path as the last word — never the first one the folder walker found.
                var ordered = copy.OrderByDescending(p => p.IsCameraOriginal).ThenBy(p => p.Date).ThenBy(p => p.Path.Length).ToArray();
                exact.Add(MakeGroup(PhotoGroupKind.Exact, ordered));
                foreach (var m in ordered)
                {
                    inExact.Add(m);
                }
            }
        }

        // Phase 2 — looks-the-same: union-find over SimilarDistance-close pairs, comparing one
        // representative per exact copy so a pair is never calculated twice.
        var reps = usable
            .Where(p => !inExact.Contains(p) || exact.Any(g => ReferenceEquals(g.Photos[0], p))).Where(Informative).OrderBy(p => p.Date).ToArray();
        // Representatives are every photo outside an exact group plus each exact group's keeper,
        // kept only if informative. They are sorted by date so that for j > i the date difference
        // below is never negative.
        var n = reps.Length;
        var parent = Enumerable.Range(0, n).ToArray();
        // Path halving points each visited node at its grandparent, which keeps later lookups
        // short.
        int Find(int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }
        for (var i = 0; i < n; i++)
        {
            if ((i & 1023) == 0)
            {
                ct.ThrowIfCancellationRequested(); // pair count grows with the collection, so the sweep can be long
            }
            for (var j = i + 1; j < n; j++)
            {
                // Two shots join if they are at most 15 minutes apart and within distance 10, or
                // at any date if within distance 3. For example, 5 minutes apart at distance 8
                // joins, two days apart at distance 8 is skipped, and two days apart at distance 2
                // joins.
                var closeEnough = (reps[j].Date - reps[i].Date) <= BurstWindow && ImageMath.Distance(reps[i].DHash, reps[j].DHash) <= SimilarDistance;
                if (!closeEnough && ImageMath.Distance(reps[i].DHash, reps[j].DHash) > NearIdenticalDistance)
                {
                    continue;                 // far away — not the same moment, not the same thumbnail
                }
                var a = Find(i);
                var b = Find(j);
                if (a != b)
                {
                    // Union is transitive, so a chain of close pairs can put two photos in one
                    // group even when they are far apart from each other.
                    parent[a] = b;
                }
            }
        }
        var similar = new List<PhotoGroup>();
        var inSimilar = new HashSet<PhotoInfo>(ReferenceEqualityComparer.Instance);
        // Indices are grouped by their root, and single photos are dropped.
        foreach (var set in Enumerable.Range(0, n).GroupBy(Find).Where(g => g.Count() > 1))
        {
            var members = set.Select(i => reps[i]).ToArray();
            // Sharpness is scaled against the sharpest member into buckets 0 to 8, so small
            // differences tie. With a maximum of 200, shots at 200 and 190 both land in bucket 8
            // and pixel count decides. Failed decodes (-1) go to 0, and the divisor is at least 1
            // so it is never zero.
            var ordered = members
                .OrderByDescending(p => Math.Round(Math.Max(0, p.Sharpness) / Math.Max(1, members.Max(x => x.Sharpness)) * 8)) // even within one moment, people keep the shot they were pleased with
                .ThenByDescending(p => p.Pixels)
                .ThenByDescending(p => p.Size)
                .ThenByDescending(p => p.IsCameraOriginal)
                .ThenBy(p => p.Date).ToArray();
            similar.Add(MakeGroup(PhotoGroupKind.Similar, ordered));
            foreach (var m in members)
            {
                inSimilar.Add(m);
            }
        }

        // Phase 3 — blur and screenshots: informational, blur never repeats a picture already in a group.
        var blurry = usable.Where(p => p.Sharpness >= 0 && p.Sharpness < BlurThreshold && !p.IsScreenshot && !inExact.Contains(p) && !inSimilar.Contains(p)
            && Informative(p)).OrderBy(p => p.Sharpness).ToArray();
        // Blurry excludes failed decodes (sharpness -1), screenshots and anything already grouped.
        // Screenshots include every flagged item, grouped or not.
        var screenshots = usable.Where(p => p.IsScreenshot).OrderBy(p => p.Date).ToArray();

        // Groups are listed largest reclaimable size first.
        return new PhotoCleanupResult(
            exact.OrderByDescending(g => g.ExtraBytes).ToArray(),
            similar.OrderByDescending(g => g.ExtraBytes).ToArray(),
            blurry,
            screenshots,
            usable.Length,
            warnings);
    }

    /// <summary>A near-uniform thumbnail has almost no bits set in its gradient hash and looks
    /// "similar" to every other near-uniform thumbnail. Only pictures with real structure get compared.</summary>
    private static bool Informative(PhotoInfo p)
    {
        // A hash of 0, as given to an unreadable file, has no bits set, so such files are never
        // compared or listed as blurry.
        var bits = BitOperations.PopCount(p.DHash);
        return bits is >= 6 and <= 58;
    }

    private static PhotoGroup MakeGroup(PhotoGroupKind kind, IReadOnlyList<PhotoInfo> ordered)
    {
        // Index 0 is kept and every other item is marked for moving. This overwrites any flags an
        // item got from an earlier group.
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].IsKeep = i == 0;
            ordered[i].IsSelected = i != 0;
        }
        return new PhotoGroup { Kind = kind, Photos = ordered };
    }

    /// <summary>
    /// Folder mode: the pictures are already on disk, so the gradient hash and the sharpness
    /// both come from small decodes in parallel. A damaged file is skipped.
    /// </summary>
    public static async Task<IReadOnlyList<PhotoInfo>> MeasureFolderAsync(FfmpegTool ffmpeg, string folder,
        IProgress<ExportProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // The walk recurses and skips inaccessible folders, system files and reparse points, so
        // linked folders are not followed. Extensions are matched case-insensitively.
        var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint })
                             .Where(f => PhotoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
        var result = new List<PhotoInfo>();
        var done = 0; var failed = 0;
        // Half the cores, clamped to 1..4: 16 cores give 4 decoders, and 2 cores give 1.
        await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4), CancellationToken = ct },
            async (file, token) =>
            {
                var info = new FileInfo(file);
                byte[]? gray = null;
                try { gray = await ffmpeg.GrayThumbnailAsync(file, token).ConfigureAwait(false); }
                catch (Exception e) when (e is IOException or TimeoutException or System.ComponentModel.Win32Exception) { /* a damaged file is counted below, not fatal */ }
                // A failed decode gets hash 0 and sharpness -1, which keeps it out of similarity
                // and blur while it can still match as an exact copy.
                var photo = new PhotoInfo
                {
                    Path = file, Size = info.Length, Date = info.LastWriteTimeUtc,
                    DHash = gray is null ? 0 : ImageMath.DHash(gray, 256),
                    Sharpness = gray is null ? -1 : ImageMath.Sharpness(gray, 256)
                };
                // The lock guards the shared list and counters. Items are added in completion
                // order, not file order.
                lock (result)
                {
                    if (gray is null)
                    {
                        failed++;
                    }
                    result.Add(photo);
                    progress?.Report(new ExportProgress(++done, files.Length, photo.Name));
                }
            }).ConfigureAwait(false);
        if (failed > 0)
        {
            warnings.Add($"{failed:N0} pictures could not be read for comparing; only exact copies were checked for them.");
        }
        return result;
    }

    /// <summary>The exact-copy confirmation for a folder item: the whole file, no temp copy needed.</summary>
    public static async Task<string> HashLocalAsync(PhotoInfo photo, CancellationToken ct)
    {
        // The whole file is streamed through SHA-256 and returned as an uppercase hex string.
        await using FileStream stream = File.OpenRead(photo.Path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Moves the chosen pictures aside, preserving their relative path under a dated review
    /// folder inside the same tree, and records each move in moved-files.json. A cancelled run
    /// still records the moves it made before it throws.
    /// </summary>
    public static async Task<(int Moved, string ReviewFolder, IReadOnlyList<string> Errors)> MoveToReviewFolderAsync(
        string root, IReadOnlyList<PhotoInfo> photos, CancellationToken ct)
    {
        root = Path.GetFullPath(root);
        // The folder name uses local time to the minute, so two runs in the same minute share one
        // folder and its record.
        var review = Path.Combine(root, $"_Reclaim review {DateTime.Now:yyyy-MM-dd HHmm}");
        var errors = new List<string>();
        var records = new List<object>();
        var moved = 0;
        foreach (var p in photos)
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                var source = Path.GetFullPath(p.Path);
                // A source outside the root becomes a per-file error, and the loop goes on with
                // the next photo.
                if (!RecoveryService.IsWithin(source, root))
                {
                    throw new IOException("Outside the chosen folder.");
                }
                // The layout under the root is kept: C:\Pics\2020\a.jpg moves to the review
                // folder's 2020\a.jpg.
                var destination = Path.Combine(review, Path.GetRelativePath(root, source));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // With overwrite off, an existing destination raises IOException, which is
                // recorded as an error for that photo.
                File.Move(source, destination, false);
                records.Add(new { Original = source, NewLocation = destination });
                moved++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                errors.Add($"{p.Name}: {e.Message}");
            }
        }
        // The record is written only after a move, so if nothing moved, the returned review folder
        // path may not exist. An earlier run's record in the same folder is kept ahead of this one's.
        if (moved > 0)
        {
            var recordFile = Path.Combine(review, "moved-files.json");
            if (File.Exists(recordFile))
                records.InsertRange(0, System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(File.ReadAllText(recordFile))!.Cast<object>());
            await File.WriteAllTextAsync(recordFile,
                System.Text.Json.JsonSerializer.Serialize(records, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
        return (moved, review, errors);
    }

    /// <summary>
    /// Phone items arrive with hash and sharpness already measured. Sha256 is left unset, so
    /// confirmHash must supply it when needed.
    /// </summary>
    public static PhotoInfo FromPhone(PhoneMediaItem m) => new()
    {
        Path = m.Path, Size = m.Size, Date = m.Date, Width = m.Width, Height = m.Height,
        DHash = m.DHash, Sharpness = m.Sharpness, MediaId = m.Id
    };
}
