using System.Collections.Generic;

namespace Reclaim.Core;

/// <summary>What a restore achieved.</summary>
public sealed record RestoreReport(
    int FilesRestored,
    int FilesAlreadyThere,
    int FilesFailed,
    InsertResult Contacts,
    InsertResult Calls,
    InsertResult Messages,
    bool Cancelled,
    IReadOnlyList<string> Warnings);
