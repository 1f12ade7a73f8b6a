using System.ComponentModel;
using System.Globalization;

namespace Reclaim.Core;

/// <summary>The folder group a file counts toward on the space screen, e.g. camera or downloads.</summary>
public sealed record MediaOrigin(string Key, string Label);

/// <summary>
/// One file a scan found, on a phone or in a local folder, with the labels a list shows. Only the
/// tick can change after creation.
/// </summary>
public sealed class RecoverableFile : INotifyPropertyChanged
{
    bool selected;
    /// <summary>A phone path such as /sdcard/DCIM/a.jpg, or a full local path.</summary>
    public required string SourcePath { get; init; }
    public string RelativePath { get; init; } = "";
    public long? Size { get; init; }
    public DateTimeOffset? Modified { get; init; }
    public string Evidence { get; init; } = "Existing file";
    public RecoveryCategory RecoveryCategory { get; init; }
    MediaOrigin? origin;
    /// <summary>The folder group; unless set, judged from <see cref="RelativePath"/>.</summary>
    public MediaOrigin Origin { get => origin ?? MediaOriginClassifier.Classify(RelativePath); init => origin = value; }
    /// <summary>The last path segment, with either slash as separator.</summary>
    public string Name => SourcePath[(SourcePath.LastIndexOfAny(['/', '\\']) + 1)..];
    public FileKind Kind => FileTypes.Classify(Name);
    public string KindLabel => Kind.ToString();
    public string SizeLabel => Size is { } s ? FileTypes.FormatSize(s) : "";
    public string DateLabel => Modified?.LocalDateTime.ToString("MMM d, yyyy h:mm tt", CultureInfo.CurrentCulture) ?? "";
    public string SourceFolderLabel => Origin.Label;
    public bool IsSelected { get => selected; set { if (selected == value) return; selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
