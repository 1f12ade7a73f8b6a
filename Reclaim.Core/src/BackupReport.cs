namespace Reclaim.Core;

/// <summary>What a backup did, enough for a human to know whether it is safe to carry on or worth starting again:
/// what was copied, what was already there, what failed, and what the records contain.</summary>
public sealed record BackupReport(
    string Folder,
    int FilesCopied,
    int FilesAlreadySaved,
    int FilesFailed,
    long BytesCopied,
    int Contacts,
    int Calls,
    int Events,
    int Conversations,
    int Messages,
    bool Cancelled,
    bool StoppedForSpace,
    IReadOnlyList<string> Warnings);
