namespace Reclaim.Core;

/// <summary>Everything on a backup, worked out without reading a single message body - just the saved manifest, the
/// counts it records, and one walk of the Texts folder. It exists so the overview is the same whether the backup is
/// the one on disk or one somebody just chose.</summary>
public sealed record BackupSummary(
    string Folder,
    BackupManifest? Manifest,
    int Files,
    long FileBytes,
    bool HasContacts,
    bool HasCalls,
    bool HasCalendar,
    string TextsFolder,
    int Conversations);
