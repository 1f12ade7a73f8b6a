namespace Reclaim.Core;

/// <summary>What a backup actually read from, with the open connections it needs. <paramref name="Data"/> owns no
/// cleanup of its own, so whoever builds this is responsible for closing it; that stays with the caller rather than
/// being hidden in here.</summary>
public sealed record BackupSources(string Serial, string Model, IPhoneDataSource? Data, ITextsHelper? Texts);
