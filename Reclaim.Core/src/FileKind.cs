namespace Reclaim.Core;

/// <summary>What a file holds, judged by its extension.</summary>
public enum FileKind
{
    Photo,
    Video,
    Audio,
    Document,
    Other,
}
