namespace Reclaim.Core;

/// <summary>
/// The three items that show on the <b>iPhone and iPad Recovery</b> and
/// <b>Android Recovery</b> sidebar screens (identical on both platforms).
/// </summary>
public enum PhoneRecoveryApp
{
    Photos,
    Messages,
    Files,
}

/// <summary>
/// The fixed order of the Recovery categories. The order drives both the
/// title-bar/results list and the grouping of the flat post-scan results.
/// </summary>
public enum RecoveryCategory
{
    /// <summary>
    /// Declaration order is the display and grouping order, so reordering members changes the
    /// results list and title bar.
    /// </summary>
    PhotosVideos,
    Documents,
    OtherFiles,
    Apps,
    Messages,
}
