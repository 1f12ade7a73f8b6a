namespace Reclaim.Core;

/// <summary>Which kind of source a scan covers - selects the engine scanner.</summary>
public enum SourceKind
{
    /// <summary>A local folder (streaming FolderScanner).</summary>
    Folder,
    /// <summary>An Android device over ADB (AdbService.ScanAsync).</summary>
    Device,
}
