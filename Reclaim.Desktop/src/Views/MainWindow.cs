/*
 * The main window, built in code: the product name, the page list and the licence entry on the left,
 * the chosen page on the right, and a status line with a progress bar and Cancel at the bottom.
 * RunAsync runs one job at a time and turns its failure into the status line. Also wraps one
 * duplicate-contact group as a row whose selection starts on and notifies bound views
 * when it changes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Linq;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Media;
using Reclaim.Core;
using Syvalix.Licensing;
using LicenseException = Syvalix.Licensing.LicenseException;

namespace Reclaim.Desktop.Views;

public sealed class MainWindow : Window
{
    /// <summary>Pages in navigation order; AppSettings.LastPage is an index into this list.</summary>
    private static readonly (string Key, string Title, Func<MainWindow, Control> Create)[] PageList =
    [
        ("recover", "Find & save files", m => new RecoverPage(m)),
        ("deleted", "Deleted items", m => new DeletedPage(m)),
        ("deep", "Deep scan", m => new DeepPage(m)),
        ("card", "Memory card", m => new CardPage(m)),
        ("space", "Free up space", m => new SpacePage(m)),
        ("cleanup", "Photo cleanup", m => new CleanupPage(m)),
        ("texts", "Texts", m => new TextsPage(m)),
        ("contacts", "Contacts & calls", m => new ContactsPage(m)),
        ("whatsapp", "WhatsApp", m => new WhatsAppPage(m)),
        ("backup", "Backup & restore", m => new BackupPage(m)),
        ("iphone", "iPhone", m => new IPhonePage(m)),
        ("screen", "Broken screen", m => new ScreenPage(m)),
        ("samsung", "Broken Samsung", m => new SamsungPage(m)),
        ("tech", "Tech", m => new TechPage(m)),
    ];

    private readonly Dictionary<string, Control> pages = new();
    private readonly ListBox nav = new() { Background = Brushes.Transparent };
    private readonly ContentControl host = new() { Padding = new Thickness(24) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly ProgressBar progress = new() { Width = 220, IsVisible = false, Margin = new Thickness(12, 0), Minimum = 0, Maximum = 100 };
    private readonly Button cancel = Ui.Ghost("Cancel");
    private readonly Button licenseEntry = Ui.Ghost("");
    private readonly LicenseProduct product;
    private readonly LicenseClient license;
    private CancellationTokenSource? running;

    public static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public AppSettings Settings { get; } = AppSettings.Load();
    public AdbService Adb { get; }
    public FfmpegTool Ffmpeg { get; } = new();
    /// <summary>The helper connection the last ConnectHelperAsync made; shared by every page until disconnected.</summary>
    public TextsHelperClient? Helper { get; private set; }
    private string? helperSerial;
    /// <summary>
    /// The helper package ships in a "helper" folder beside the program; connecting refuses to
    /// start without it.
    /// </summary>
    private static string HelperApk => Path.Combine(AppContext.BaseDirectory, "helper", "reclaim-helper.apk");
    public string Status { get => status.Text ?? ""; set => status.Text = value; }
    public bool IsIdle => running is null;
    public bool IsLicensed => license.Current().IsActive;

    public MainWindow()
    {
        // No private key exists for this public key, so no licence can be made for it here.
        product = new LicenseProduct("phone-reclaim", "Phone Reclaim",
            Environment.GetEnvironmentVariable("RECLAIM_LICENSE_SERVER") ?? "https://licence.example",
            """
            -----BEGIN PUBLIC KEY-----
            MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEP8de7ouW6Z6h7i43Ej4qUEZWyNxV
            GnyMtP7jJ6lBnEjk+KPesH7ullj+rHMxhHltC7ZTaWZXNjVaxMCbw5ktxg==
            -----END PUBLIC KEY-----
            """, AppSettings.Folder);
        license = new LicenseClient(product);
        Adb = new AdbService(Settings.AdbPath);

        Title = "Phone Reclaim";
        Width = Settings.WindowWidth ?? 1180;
        Height = Settings.WindowHeight ?? 800;
        if (Settings.WindowLeft is { } x && Settings.WindowTop is { } y)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint((int)x, (int)y);
        }
        if (Settings.WindowMaximized) WindowState = WindowState.Maximized;
        Background = Ui.Brush("#F4F7F6");

        foreach (var page in PageList) nav.Items.Add(page.Title);
        nav.SelectionChanged += (_, _) => Show(nav.SelectedIndex);
        licenseEntry.Click += async (_, _) => await ShowLicenseAsync();
        cancel.IsVisible = false;
        cancel.Click += (_, _) => running?.Cancel();
        ShowLicenseState();

        var left = new DockPanel { Width = 230, Background = Brushes.White };
        var name = new TextBlock { Text = "Phone Reclaim", FontSize = 20, FontWeight = FontWeight.SemiBold,
            Foreground = Ui.Brush("#087E78"), Margin = new Thickness(16, 20, 16, 16) };
        DockPanel.SetDock(name, Dock.Top);
        DockPanel.SetDock(licenseEntry, Dock.Bottom);
        licenseEntry.Margin = new Thickness(12);
        licenseEntry.HorizontalAlignment = HorizontalAlignment.Stretch;
        left.Children.Add(name);
        left.Children.Add(licenseEntry);
        left.Children.Add(nav);

        var bottom = new DockPanel { Margin = new Thickness(16, 8) };
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(progress, Dock.Right);
        bottom.Children.Add(cancel);
        bottom.Children.Add(progress);
        bottom.Children.Add(status);
        var bar = new Border { Background = Brushes.White, BorderBrush = Ui.Brush("#E3EAE9"), BorderThickness = new Thickness(0, 1, 0, 0), Child = bottom };

        var root = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(left);
        root.Children.Add(bar);
        root.Children.Add(host);
        Content = root;

        if (PageList.Length > 0) nav.SelectedIndex = Math.Clamp(Settings.LastPage, 0, PageList.Length - 1);
        Status = "Ready.";
        Closing += (_, _) =>
        {
            running?.Cancel();
            SaveWindow();
            // The helper may hold the default-SMS role, so it is stopped before the app goes.
            DisconnectHelperAsync().GetAwaiter().GetResult();
        };
    }

    private void Show(int index)
    {
        if (index < 0) return;
        var (key, _, create) = PageList[index];
        // The Tech page takes its history when built, so it is built anew on each visit.
        if (key == "tech" || !pages.TryGetValue(key, out var page)) pages[key] = page = create(this);
        host.Content = page;
        Settings.LastPage = index;
        Settings.Save();
    }

    public void Navigate(string pageKey) => nav.SelectedIndex = Array.FindIndex(PageList, p => p.Key == pageKey);

    private void SaveWindow()
    {
        Settings.WindowMaximized = WindowState == WindowState.Maximized;
        if (WindowState == WindowState.Normal)
        {
            Settings.WindowLeft = Position.X;
            Settings.WindowTop = Position.Y;
            Settings.WindowWidth = Width;
            Settings.WindowHeight = Height;
        }
        Settings.Save();
    }

    /// <summary>Runs one job at a time with a Cancel button; a failure becomes the status line and is logged.</summary>
    public async Task RunAsync(Func<CancellationToken, Task> work, bool showProgress = false)
    {
        if (running is not null) return;
        using var cts = running = new CancellationTokenSource();
        progress.IsIndeterminate = !showProgress;
        progress.Value = 0;
        progress.IsVisible = cancel.IsVisible = true;
        try { await work(cts.Token); }
        catch (OperationCanceledException) { Status = "Stopped."; }
        catch (Exception e)
        {
            Status = e.Message;
            try
            {
                Directory.CreateDirectory(AppSettings.LogFolder);
                File.AppendAllText(Path.Combine(AppSettings.LogFolder, "errors.log"), $"{DateTimeOffset.Now:u} {e}\n");
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
        }
        finally
        {
            progress.IsVisible = cancel.IsVisible = false;
            running = null;
        }
    }

    public void ReportProgress(double percent)
    {
        if (!double.IsFinite(percent)) return;
        progress.IsIndeterminate = false;
        progress.Value = Math.Clamp(percent, 0, 100);
    }

    public void RecordTask(string task, string? device, string result, string? folder = null) =>
        Settings.Record(task, device ?? "", result, folder);

    public async Task<string?> PickFolderAsync(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<bool> ConfirmAsync(string title, string message, string action, bool danger = false)
    {
        var window = new ConfirmWindow(title, message, action, danger);
        await window.ShowDialog(this);
        return window.Confirmed;
    }

    public Task<IReadOnlyList<AndroidDevice>> RefreshDevicesAsync(CancellationToken ct) => Adb.DevicesAsync(ct);

    /// <summary>The first phone that trusts this computer; IOException with what to do when there is none.</summary>
    public async Task<AndroidDevice> ReadyPhoneAsync(CancellationToken ct = default)
    {
        var devices = await RefreshDevicesAsync(ct);
        return devices.FirstOrDefault(d => d.IsAuthorized) ?? throw new IOException(devices.Count == 0
            ? "No Android phone found. Connect it with a USB cable and turn on USB debugging."
            : "Phone detected but not ready. Unlock it and approve this computer.");
    }

    /// <summary>The helper on the ready phone, started there unless it already runs on that phone.</summary>
    public async Task<(TextsHelperClient Client, AndroidDevice Device)> ConnectHelperAsync(CancellationToken ct)
    {
        var device = await ReadyPhoneAsync(ct);
        if (Helper is null || helperSerial != device.Serial)
        {
            await DisconnectHelperAsync();
            if (!File.Exists(HelperApk)) throw new IOException("The phone helper app is missing from this build.");
            Helper = await TextsHelperClient.StartAsync(Adb, device.Serial, HelperApk, ct);
            helperSerial = device.Serial;
        }
        return (Helper, device);
    }

    public async Task DisconnectHelperAsync()
    {
        var helper = Helper;
        Helper = null;
        // An IOException while shutting the helper down is ignored, so the app still ends up disconnected.
        if (helper is not null) { try { await helper.DisposeAsync().ConfigureAwait(false); } catch (IOException) { } }
    }

    public async Task SaveReportAsync<T>(string title, string suggestedFileName, T report)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            { Title = title, SuggestedFileName = suggestedFileName, DefaultExtension = "json" });
        if (file?.TryGetLocalPath() is not { } path) return;
        try
        {
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            Status = "Saved " + path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Status = e.Message; }
    }

    /// <summary>Opens an address or a folder with the system's handler; nothing happens where there is none.</summary>
    public static void OpenUrl(string urlOrPath)
    {
        try { Process.Start(new ProcessStartInfo(urlOrPath) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException) { }
    }

    public static void OpenFolder(string folder) => OpenUrl(folder);

    private void ShowLicenseState() => licenseEntry.Content = IsLicensed ? "Licensed ✓" : "Activate";

    public async Task<bool> ShowLicenseAsync(string reason = "")
    {
        await new LicenseWindow(license, product, reason).ShowDialog(this);
        ShowLicenseState();
        return IsLicensed;
    }

    /// <summary>True when the licence lets this action go ahead, and the phone, if any, is on it.</summary>
    public async Task<bool> RequireLicenseAsync(string action, AndroidDevice? device = null)
    {
        var state = license.Current();
        if (license.NeedsRefresh(state))
            try { state = await license.RefreshAsync(CancellationToken.None); }
            catch (LicenseException) { } // An active licence keeps working while the server can't be reached.
        if (!state.IsActive && !await ShowLicenseAsync(action + " needs a license.")) return false;
        state = license.Current();
        if (device is null || license.IsPhoneRegistered(state, device.Serial)) return true;
        if (state.PhonesUsed >= state.MaxPhones)
        {
            Status = $"This license already covers {state.MaxPhones} phones. Manage them from the license window.";
            return false;
        }
        try { await license.RegisterPhoneAsync(device.Serial, device.Model, CancellationToken.None); }
        catch (Exception e) when (e is LicenseException or IOException or UnauthorizedAccessException)
        {
            Status = e.Message;
            return false;
        }
        return true;
    }
}

// Row VM for the duplicate-contacts dialog.
internal sealed class DuplicateRow : INotifyPropertyChanged
{
    private bool selected;
    public DuplicateRow(ContactDuplicateGroup group) { Group = group; selected = true; }
    public ContactDuplicateGroup Group { get; }
    /// <summary>
    /// Raises PropertyChanged on every set, even when the value is unchanged.
    /// </summary>
    public bool IsSelected { get => selected; set { selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
    /// <summary>
    /// Rebuilt from Group.Contacts on each read; a detail is appended in parentheses only when
    /// non-empty, e.g. "Ann (x)  ·  Bo".
    /// </summary>
    public string Names => string.Join("  ·  ", Group.Contacts.Select(c => c.DisplayName + (c.Detail.Length > 0 ? " (" + c.Detail + ")" : "")));
    public event PropertyChangedEventHandler? PropertyChanged;
}
