namespace Reclaim.Core;

/// <summary>What to restore.</summary>
public sealed record RestoreOptions(
    BackupParts Parts,
    bool PhotosAndVideosOnly = false);
