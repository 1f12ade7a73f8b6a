namespace Reclaim.Core;

/// <summary>One file that is going from the device to the PC, with where it will land inside the backup folder.</summary>
public sealed record PhoneCopyItem(RecoverableFile File, string Target);
