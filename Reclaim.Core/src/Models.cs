using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Reclaim.Core;

/// <summary>One line of history. Enough to remember what happened without keeping the file.</summary>
public sealed record TaskRecord(
    DateTimeOffset When, string Task, string Device, string Result, string? Folder)
{

    public string WhenLabel => When.LocalDateTime.ToString("MMM d, h:mm tt");
    /// <summary>
    /// Entries with no device show the task alone, without a dangling separator.
    /// </summary>
    public string Line => Device.Length == 0 ? Task : Task + " · " + Device;
}

/// <summary>
/// Everything worth remembering between launches, in one place.
/// Small on purpose: a settings file that grows is a settings file nobody reads.
/// </summary>
public sealed class AppSettings
{
    public double? WindowLeft   { get; set; }
    public double? WindowTop    { get; set; }
    public double? WindowWidth  { get; set; }
    public double? WindowHeight { get; set; }
    public bool    WindowMaximized { get; set; }

    public int LastPage           { get; set; }
    /// <summary>
    /// Defaults only apply when the key is absent from the file; a saved false is kept.
    /// </summary>
    public bool StayOnTop         { get; set; } = true;

    public string? LastDeviceSerial { get; set; }
    public string? LastDeviceModel  { get; set; }
    public string? LastSaveFolder   { get; set; }

    /// <summary>
    /// Destination folders, per task. Three workers each remember their own:
    /// the place someone last put their rescued photos is not the place they
    /// keep card recoveries or export texts without digging through Pictures.
    /// </summary>
    public string? LastSpaceDestination { get; set; }   // Free Up Space (and any legacy destination)
    public string? LastCardDestination  { get; set; }   // Recover from Card
    public string? LastTextsDestination { get; set; }   // Export Texts

    /// <summary>Show every removable drive when scanning a card, not only DCIM-bearing ones.</summary>
    public bool ShowAllCardDrives { get; set; }

    /// <summary>Where phone backups go, and whether photos there are sorted into year/month folders.</summary>
    public string? BackupFolder { get; set; }
    public bool BackupSortByDate { get; set; }

    public List<TaskRecord> History { get; set; } = new();
    public string? AdbPath          { get; set; }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Where app settings live on this machine.
    /// </summary>
    public static string Folder { get; set; } = DefaultFolder();

    /// <summary>
    /// Where app data lives on this machine for the current user.
    /// Single source of truth for this folder: settings.json and logs/ both
    /// resolve through here. The logs/ folder is a sibling of settings.json.
    /// </summary>
    public static string DefaultFolder()
    {
        var root = OperatingSystem.IsMacOS()
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // An empty special-folder path would make the combined path relative to the working
        // directory, so the temp folder is used instead.
        if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
        return Path.Combine(root, "Harborlight Labs", "Harborlight Phone Reclaim");
    }

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A file that deserializes to null (the literal "null") falls back to defaults instead
            // of returning null.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options)
                       ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or JsonException or NotSupportedException)
        {
            // A settings file we can't read shouldn't stop the app from opening.
            try { File.Copy(FilePath, FilePath + ".damaged", overwrite: true); }
            catch (Exception exCopy) when (exCopy is IOException
                                           or UnauthorizedAccessException) { }
        }
        // Reached when the file is absent or unreadable; after a read failure the bad file is
        // copied aside as .damaged, and the next Save overwrites the original.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Write-then-replace: a crash mid-write must not leave an empty file.
            var tmp = FilePath + ".tmp";
            // Trimming here rather than in Record means a list loaded over the cap is also cut on
            // the next save. With 205 entries, the first 5 (oldest) go, leaving 200.
            if (History.Count > MaxHistory)
                History.RemoveRange(0, History.Count - MaxHistory);
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            // The temp file is written fully first, so the replace swaps in a complete file or
            // leaves the old one; a failed write leaves settings.json untouched.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException) { /* non-fatal */ }
    }

    /// <summary>
    /// The oldest entries are dropped first when the list is capped on the way out.
    /// </summary>
    public const int MaxHistory = 200;

    public void Record(string task, string device, string result, string? folder = null)
    {
        History.Add(new TaskRecord(DateTimeOffset.Now, task, device, result, folder));
        // Every record writes the whole settings file, so a failed save is swallowed and the entry
        // stays in memory only.
        Save();
    }

    /// <summary>
    /// History is appended in time order, so the last element is the newest.
    /// </summary>
    public TaskRecord? LastTask => History.Count == 0 ? null : History[^1];
    public static string LogFolder => Path.Combine(Folder, "logs");
}
