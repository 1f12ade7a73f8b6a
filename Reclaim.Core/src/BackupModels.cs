/*
 * Keeps the backup's file index, which decides whether a phone file needs copying again by
 * matching its path, size and modified time against the recorded entries. Also holds records for
 * the backup summary and the chosen options. The index has a serialised list and a lookup by phone
 * path that is built lazily; Add updates both so they stay in step.
 */
namespace Reclaim.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>
/// The index of what a phone backup on disk holds, so the app can tell which files are
/// already up to date instead of re-copying everything.
/// </summary>
public sealed class BackupIndex
{
    public int Format { get; set; } = 1;
    public List<BackupFileEntry> Files { get; set; } = [];

    [JsonIgnore] private Dictionary<string, BackupFileEntry>? byPath;
    /// <summary>
    /// Built on first use; when Files holds the same path more than once, the last entry wins, just
    /// as Add's overwrite does.
    /// </summary>
    private Dictionary<string, BackupFileEntry> ByPath => byPath ??= Files
        .GroupBy(f => f.PhonePath, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

    /// <summary>
    /// True if what's on disk is the same bytes as what's on the phone, decided by size and time alone.
    /// </summary>
    public bool HasCurrent(RecoverableFile file)
    {
        // A missing size or time on the phone side becomes -1. Time is compared in whole Unix
        // seconds, so a phone time of 1,700,000,000.9 s matches a stored 1,700,000,000.
        if (ByPath.TryGetValue(file.SourcePath, out var e))
            return e.Size == file.Size.GetValueOrDefault(-1)
                && e.Modified == (file.Modified?.ToUnixTimeSeconds() ?? -1);
        return false;
    }

    public BackupFileEntry? Find(string phonePath) => ByPath.GetValueOrDefault(phonePath);

    public void Add(BackupFileEntry entry)
    {
        Files.Add(entry);
        ByPath[entry.PhonePath] = entry;
    }
}

/// <summary>One file as the backup recorded it.</summary>
public sealed record BackupFileEntry(string PhonePath, string SavedAs, long Size, long Modified, string Sha256);

/// <summary>Small summary of a backup — what's there.</summary>
public sealed record BackupManifest(
    int Format,
    string? Application,
    string? PhoneModel,
    string? PhoneSerial,
    DateTimeOffset LastBackupUtc,
    BackupParts Parts,
    int Files,
    int Contacts,
    int Calls,
    int Events,
    int Conversations);

/// <summary>What to back up.</summary>
public sealed record BackupOptions(
    BackupParts Parts,
    BackupFileScope Scope = BackupFileScope.PhotosAndVideos,
    bool SortPhotosByDate = false);

/// <summary>The parts a backup or restore covers.</summary>
[Flags]
public enum BackupParts { None = 0, Contacts = 1, CallHistory = 2, Calendar = 4, Texts = 8, Files = 16 }

/// <summary>Which phone files a backup copies.</summary>
public enum BackupFileScope { PhotosAndVideos, AllPhoneStorage }

/// <summary>An iPhone backup folder as its Info.plist and Manifest describe it.</summary>
public sealed record IPhoneBackupInfo(string Folder, string DeviceName, string ProductType, string ProductVersion,
    DateTimeOffset? LastBackup, bool Encrypted)
{
    public string IosVersion => ProductVersion;
    public string Label => $"{DeviceName} · {(LastBackup is { } d ? d.LocalDateTime.ToString("MMM d, yyyy") : "unknown date")}{(Encrypted ? " · encrypted" : "")}";
}

/// <summary>What one iPhone backup export wrote.</summary>
public sealed record IPhoneBackupExport(string Folder, int Photos, int Conversations, int Messages, int Contacts,
    int Calls, IReadOnlyList<string> Warnings);
