/*
 * Lets the user check phone or local-folder photos for identical copies, similar shots, blurry
 * pictures and screenshots, tick which to remove, and then act on them; a second section lists big
 * phone videos and pictures to shrink. A check fills serial and deviceName for the phone, or
 * folderRoot for a folder, and then calls Show, which builds tile lists from the result and draws
 * the selected tab. Each tab redraw cancels the previous thumbnail loader and starts a new one
 * that fills a shared path-keyed bitmap cache. Acting removes or moves the ticked photos and then
 * prunes the tile lists; shrinking uses its own bigSerial, bigModel and the big collection.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Reclaim.Core;
using static Reclaim.Desktop.Views.Ui;

namespace Reclaim.Desktop.Views;

/// <summary>Find and remove repeated and blurry photos.</summary>
internal sealed class CleanupPage : UserControl
{
    private readonly MainWindow main;
    private readonly TextBlock headline = H2("Not checked yet");
    private readonly TextBlock explain = Muted("Check the phone's photos, or a folder on this computer (a backup, a memory card copy, or iPhone photos). Nothing is changed while checking.");
    private readonly StackPanel tabs = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly ContentControl listHost = new();
    private readonly TextBlock selectionLabel = new() { Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button act = Gold("Copy, then delete from phone");
    /// <summary>
    /// Hidden until the first finished check, because its tabs and list have nothing to show before
    /// then.
    /// </summary>
    private readonly Border resultCard;

    /// <summary>
    /// Last analysis shown; BuildTabs reads its counts and byte totals, and draws no tabs while it
    /// is null.
    /// </summary>
    private PhotoCleanupResult? result;
    private List<GroupView> exactViews = new();
    private List<GroupView> similarViews = new();
    private List<PhotoTile> blurryTiles = new();
    private List<PhotoTile> screenshotTiles = new();
    /// <summary>
    /// Tab shown by ShowTab and targeted by SelectAll; Show resets it after every check.
    /// </summary>
    private Tab tab = Tab.Exact;
    /// <summary>
    /// Set only by a phone check and cleared by a folder check, so a non-null serial means the
    /// results came from the phone.
    /// </summary>
    private string? serial, deviceName;
    /// <summary>
    /// Set only by a folder check; ActAsync tests it first to choose moving to a review folder over
    /// copying and deleting from the phone.
    /// </summary>
    private string? folderRoot;
    /// <summary>
    /// Cancellation for the running thumbnail loader; replaced on every ShowTab so only the newest
    /// loader keeps writing thumbnails.
    /// </summary>
    private CancellationTokenSource? thumbnailLoader;
    /// <summary>
    /// Bitmaps keyed by photo path, filled on the UI thread; a null entry records a failed load so
    /// the loader does not try it again. The bitmaps are disposed when the page leaves the visual
    /// tree.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> thumbCache = new(StringComparer.Ordinal);

    // Shrinking big videos and pictures.
    private readonly ObservableCollection<RecoverableFile> big = new();
    private readonly DataGrid bigGrid;
    /// <summary>
    /// SelectedIndex 0 to 2 is passed to PhoneShrinkService as the quality level, both for the
    /// estimate and for the shrink itself.
    /// </summary>
    private readonly ComboBox quality = new()
    {
        ItemsSource = new[] { "Light (best quality)", "Balanced (recommended)", "Smallest" },
        SelectedIndex = 1, Width = 220
    };
    private readonly TextBlock bigLabel = new() { Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Phone used by the last big-file search, kept apart from serial so a folder check does not
    /// affect shrinking.
    /// </summary>
    private string? bigSerial, bigModel;

    public CleanupPage(MainWindow main)
    {
        this.main = main;

        var check = Primary("Check phone photos");
        check.Click += async (_, _) => await CheckPhoneAsync();
        var folder = Ghost("Check a folder…");
        folder.Click += async (_, _) => await CheckFolderAsync();
        var suggested = Ghost("Select suggested");
        suggested.Click += (_, _) => SelectAll(true);
        var clear = Ghost("Clear");
        clear.Click += (_, _) => SelectAll(false);
        act.Click += async (_, _) => await ActAsync();

        // The result card holds the tab buttons, the tile list, and a row with the selection
        // count, the bulk tick buttons and the action button in columns 0 to 3.
        resultCard = Card(Stack(tabs,
            listHost.WithMarginTop(14),
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                Margin = new Thickness(0, 14, 0, 0),
                Children =
                {
                    selectionLabel,
                    Col(suggested, 1, 8),
                    Col(clear, 2, 8),
                    Col(act, 3, 8)
                }
            },
            Pad(new TextBlock { Text = "Each group keeps one photo (marked Keep). Ticked photos are copied to this computer and checked before they leave the phone.", Classes = { "label" } }, 8)), 16);
        resultCard.IsVisible = false;

        // Big videos and pictures.
        bigGrid = new DataGrid
        {
            ItemsSource = big, IsReadOnly = true, AutoGenerateColumns = false,
            Height = 280, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        };
        // SelectColumn gives the ticks that feed each file's IsSelected, which UpdateBigLabel and
        // ShrinkAsync read.
        bigGrid.Columns.Add(SelectColumn());
        bigGrid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Avalonia.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        bigGrid.Columns.Add(new DataGridTextColumn { Header = "Type", Binding = new Avalonia.Data.Binding("KindLabel"), Width = new DataGridLength(80) });
        bigGrid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new Avalonia.Data.Binding("SizeLabel"), Width = new DataGridLength(90) });
        bigGrid.Columns.Add(new DataGridTextColumn { Header = "Date", Binding = new Avalonia.Data.Binding("DateLabel"), Width = new DataGridLength(120) });
        bigGrid.Columns.Add(new DataGridTextColumn { Header = "Folder", Binding = new Avalonia.Data.Binding("SourceFolderLabel"), Width = new DataGridLength(130) });

        var findBig = Primary("Find big videos and photos");
        findBig.Click += async (_, _) => await FindBigAsync();
        var shrink = Gold("Shrink selected");
        shrink.Click += async (_, _) => await ShrinkAsync();
        // Changing quality only changes the estimate shown; the level used for shrinking is read
        // again when ShrinkAsync starts.
        quality.SelectionChanged += (_, _) => UpdateBigLabel();

        var bigCard = Card(Stack(new Control[]
        {
            new DockPanel { Children = { DockR(findBig), Stack(H2("Shrink big videos and photos"),
                Pad(Muted("Keep every video and photo, just smaller. The original is copied to this computer and checked first; the smaller copy replaces it on the phone with the same name and date. Files that wouldn't get at least 10% smaller are left alone."), 6)) } },
            main.Ffmpeg.IsAvailable ? new Panel() : Pad(Note(
                "This needs the free ffmpeg video tool. The Windows installer includes it; on a Mac run \"brew install ffmpeg\" in Terminal, then try again.", "#FFF6E5"), 10),
            bigGrid.WithMarginTop(12),
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(0, 12, 0, 0),
                Children = { bigLabel, Col(quality, 1, 8), Col(shrink, 2, 8) }
            }
        }), 0);

        Content = new ScrollViewer
        {
            Content = Stack(
                Card(new DockPanel
                {
                    Children =
                    {
                        DockR(Row(8, folder, check)),
                        Stack(headline, Pad(explain, 6))
                    }
                }, 16),
                resultCard,
                bigCard)
        };

        // Leaving the visual tree stops the thumbnail loader and releases every cached bitmap; the
        // cache is emptied, and coming back lets the tiles go of the released bitmaps and redraws
        // the tab, which loads fresh ones.
        DetachedFromVisualTree += (_, _) =>
        {
            thumbnailLoader?.Cancel();
            foreach (var bitmap in thumbCache.Values) bitmap?.Dispose();
            thumbCache.Clear();
        };
        AttachedToVisualTree += (_, _) =>
        {
            if (result is null) return;
            foreach (var tile in AllTiles()) tile.Thumb = null;
            ShowTab();
        };
    }

    // MARK: Checking

    private async Task CheckPhoneAsync()
    {
        // Reads the phone's media list in pages of 250 and hashes files through adb to find
        // identical copies, then shows the result.
        await main.RunAsync(async ct =>
        {
            headline.Text = "Checking the phone's photos…";

            var (helper, phone) = await main.ConnectHelperAsync(ct);
            await helper.EnsureDataSupportAsync(ct);
            var photos = new List<PhotoInfo>();
            var offset = 0;
            while (true)
            {
                // Pages are requested at offsets 0, 250, 500 and so on until the phone reports
                // Done. With 600 photos the status reads 250, 500 and then 600 of 600 (capped by
                // Math.Min), and progress goes 41.7, 83.3 and then 100 (capped).
                var page = await helper.MediaAsync(offset, 250, ct);
                photos.AddRange(page.Items.Select(PhotoCleanup.FromPhone));
                main.Status = $"Measuring photos on the phone… {Math.Min(offset + 250, page.Total):N0} of {page.Total:N0}";
                // A total of zero would divide by zero, so progress is reported only when the
                // phone gives a count.
                if (page.Total > 0)
                {
                    main.ReportProgress(Math.Min(100, (offset + 250) * 100.0 / page.Total));
                }

                if (page.Done) break;
                offset += 250;
            }

            var progress = new Progress<ExportProgress>(p =>
                main.Status = $"Checking identical copies… {p.Completed:N0} of {p.Total:N0}");

            // Identical-copy checking hashes each candidate on the phone through adb with the
            // phone's serial, so whole files are not pulled to the computer.
            var analysis = await PhotoCleanup.AnalyzeAsync(
                photos, (p, c) => main.Adb.HashPhoneFileAsync(phone.Serial, p.Path, c), progress, ct);

            // The mode fields are set before Show because Show uses serial to label the action
            // button.
            serial = phone.Serial;
            deviceName = phone.Model;
            folderRoot = null;
            Show(analysis, $"{phone.Model}: {analysis.PhotosChecked:N0} photos checked");
            main.RecordTask("Checked photos", phone.Model, Summary(analysis));
        });
    }

    private async Task CheckFolderAsync()
    {
        // Cancelling the folder picker returns before any state changes, so earlier results stay
        // on screen.
        var folder = await main.PickFolderAsync("Choose a folder of photos on this computer");
        if (folder is null) return;

        await main.RunAsync(async ct =>
        {
            headline.Text = "Checking the folder…";
            var warnings = new List<string>();

            // One progress handler is used while measuring; Math.Max(1, ...) keeps an empty folder
            // from dividing by zero.
            var progress = new Progress<ExportProgress>(p =>
            {
                main.ReportProgress(p.Completed * 100.0 / Math.Max(1, p.Total));
                main.Status = $"Measuring {p.Completed:N0} of {p.Total:N0} · {p.Name}";
            });

            // Measuring runs on a worker thread so reading many local files does not block the UI.
            var photos = await Task.Run(
                () => PhotoCleanup.MeasureFolderAsync(main.Ffmpeg, folder, progress, warnings, ct), ct);

            // Local files are hashed on the computer, and no progress is shown for this step.
            var analysis = await PhotoCleanup.AnalyzeAsync(
                photos, PhotoCleanup.HashLocalAsync, progress: null, ct);

            serial = null; deviceName = null; folderRoot = folder;
            Show(analysis, $"{Path.GetFileName(folder)}: {analysis.PhotosChecked:N0} photos checked");
            // What measuring could not read is told after the summary.
            if (warnings.Count > 0) explain.Text += " " + string.Join(" ", warnings);

            // Without ffmpeg only the identical-copy check took place, so the status says so after
            // Show writes its own message.
            if (!main.Ffmpeg.IsAvailable)
            {
                main.Status = "Only identical copies were checked. This needs the free ffmpeg video tool. The Windows installer includes it; on a Mac run \"brew install ffmpeg\" in Terminal, then try again.";
            }
            main.RecordTask("Checked a photo folder", "", Summary(analysis), folder);
        });
    }

    /// <summary>
    /// Builds one sentence from the four result lists, for the headline explanation and the task
    /// record.
    /// </summary>
    private static string Summary(PhotoCleanupResult r) =>
        $"{Count(r.Exact.Count, "set")} of identical copies ({FileTypes.FormatSize(r.ExactBytes)} in extras), " +
        $"{Count(r.Similar.Count, "set")} of similar shots ({FileTypes.FormatSize(r.SimilarBytes)}), " +
        $"{Count(r.Blurry.Count, "possibly blurry photo")}, {Count(r.Screenshots.Count, "screenshot")}.";

    /// <summary>
    /// Adds "s" unless the count is exactly 1: Count(1, "set") gives "1 set", Count(3,
    /// "screenshot") gives "3 screenshots".
    /// </summary>
    private static string Count(int n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    // MARK: Results

    private const int MaxShown = 400;

    /// <summary>
    /// Replaces all tile lists with fresh wrappers around the new result, so ticks and thumbnails
    /// from an earlier check do not carry over.
    /// </summary>
    private void Show(PhotoCleanupResult r, string title)
    {
        result = r;
        exactViews = r.Exact.Select(g => new GroupView(g)).ToList();
        similarViews = r.Similar.Select(g => new GroupView(g)).ToList();
        blurryTiles = r.Blurry.Select(p => new PhotoTile(p)).ToList();
        screenshotTiles = r.Screenshots.Select(p => new PhotoTile(p)).ToList();

        // Only duplicate extras start ticked; you mark the blurry and screenshots yourself.
        foreach (var tile in blurryTiles.Concat(screenshotTiles)) tile.Photo.IsSelected = false;

        // Every tick change on any tile recounts the whole selection, so the label matches
        // whichever tab changed it.
        foreach (var tile in AllTiles())
        {
            tile.Photo.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PhotoInfo.IsSelected)) UpdateSelection();
            };
        }

        headline.Text = title;
        // Only the first warning is shown, appended to the summary.
        explain.Text = Summary(r) + (r.Warnings.Count > 0 ? " " + r.Warnings[0] : "");
        act.Content = serial is not null ? "Copy, then delete from phone" : "Move to a review folder";
        resultCard.IsVisible = true;
        // Opens the first category that has something, in the order identical, similar, blurry,
        // screenshots; if all are empty it lands on Screenshots, which shows "Nothing found here."
        tab = r.Exact.Count > 0 ? Tab.Exact : r.Similar.Count > 0 ? Tab.Similar : r.Blurry.Count > 0 ? Tab.Blurry : Tab.Screenshots;
        BuildTabs();
        ShowTab();
        main.Status = "Checked. Nothing was changed. Review the ticked photos, then choose what to do.";
    }

    private IEnumerable<PhotoTile> AllTiles() =>
        exactViews.SelectMany(g => g.Tiles).Concat(similarViews.SelectMany(g => g.Tiles))
            .Concat(blurryTiles).Concat(screenshotTiles);

    /// <summary>
    /// Rebuilt from scratch on every tab change so only the current tab's button gets the "primary"
    /// style.
    /// </summary>
    private void BuildTabs()
    {
        tabs.Children.Clear();
        if (result is null) return;

        TabButton(Tab.Exact, "Identical copies", result.Exact.Count, result.ExactBytes);
        TabButton(Tab.Similar, "Similar shots", result.Similar.Count, result.SimilarBytes);
        TabButton(Tab.Blurry, "Possibly blurry", result.Blurry.Count, result.BlurryBytes);
        TabButton(Tab.Screenshots, "Screenshots", result.Screenshots.Count, result.ScreenshotBytes);
    }

    private void TabButton(Tab t, string label, int count, long bytes)
    {
        var button = new Button { Content = $"{label} · {count:N0}" + (bytes > 0 ? " · " + FileTypes.FormatSize(bytes) : "") };
        button.Classes.Add(t == tab ? "primary" : "");
        // A click switches the tab, then redraws the buttons and the list, in that order, so the
        // highlight follows the choice.
        button.Click += (_, _) =>
        {
            tab = t;
            BuildTabs();
            ShowTab();
        };
        tabs.Children.Add(button);
    }

    /// <summary>
    /// Redraws the current tab from the in-memory lists; it is called after tab switches, keeper
    /// changes and removals.
    /// </summary>
    private void ShowTab()
    {
        // Stops the previous loader before new tiles are built, so it does not keep loading for
        // tiles that are no longer shown.
        thumbnailLoader?.Cancel();

        Control content;
        List<PhotoTile> visibleTiles;
        if (tab is Tab.Exact or Tab.Similar)
        {
            var views = tab == Tab.Exact ? exactViews : similarViews;
            // Only the first 120 groups are drawn and all their tiles are rendered, but thumbnails
            // load for at most MaxShown tiles: 120 groups of 5 give 600 tiles, of which the first
            // 400 get pictures.
            var shown = views.Take(120).ToList();
            visibleTiles = shown.SelectMany(g => g.Tiles).Take(MaxShown).ToList();

            Control list = shown.Count == 0
                ? Muted("Nothing found here.")
                : new ItemsControl
                {
                    ItemsSource = shown,
                    ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<GroupView>((g, _) => g is null ? new Panel() : Stack(
                        new TextBlock { Text = g.Group.Title + " · " + g.Group.Detail, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 6) },
                        new WrapPanel().Also(w => { foreach (var t in g.Tiles) w.Children.Add(TileView(t, g)); })))
                };

            // The note says "largest first" but uses the group order of the result as given; this
            // method does not sort.
            if (views.Count > shown.Count)
            {
                list = Stack(list, Pad(Muted($"Showing the first {shown.Count} groups, largest first. Clean these up and check again to see the rest."), 8));
            }

            content = list;
        }
        else
        {
            var tiles = tab == Tab.Blurry ? blurryTiles : screenshotTiles;
            // Blurry and screenshot tabs draw at most MaxShown tiles and show a count line when
            // more exist.
            visibleTiles = tiles.Take(MaxShown).ToList();
            var wrap = new WrapPanel();
            foreach (var t in visibleTiles) wrap.Children.Add(TileView(t, null));

            content = tiles.Count == 0
                ? Muted("Nothing found here.")
                : Stack(
                    Muted(tab == Tab.Blurry ? "These look out of focus or shaken. Some may be pictures you meant to take that way, so nothing is ticked until you choose." : "Screenshots, oldest first. Nothing is ticked until you choose."),
                    wrap.WithMarginTop(8),
                    tiles.Count > visibleTiles.Count ? Pad(Muted($"Showing {visibleTiles.Count:N0} of {tiles.Count:N0}."), 6) : new Panel());
        }

        // The scroll height is capped so a long list does not push the action row off screen.
        listHost.Content = new ScrollViewer { Content = content, MaxHeight = 520 };

        // The label is refreshed here as well, since redrawing after removals changes what Chosen
        // finds.
        UpdateSelection();
        LoadThumbnails(visibleTiles);
    }

    /// <summary>
    /// Builds one 140-wide tile; the image binds to the tile's Thumb, so the picture appears when
    /// the loader sets it.
    /// </summary>
    private Control TileView(PhotoTile t, GroupView? group)
    {
        var image = new Image { Width = 132, Height = 132, Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Avalonia.Data.Binding("Thumb") { Source = t });

        var check = new CheckBox { Content = "Remove", FontSize = 12 };
        // Two-way binding writes the tick straight into PhotoInfo.IsSelected, which raises the
        // change that Show subscribed to.
        check.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsSelected") { Source = t.Photo, Mode = Avalonia.Data.BindingMode.TwoWay });

        var stack = new StackPanel { Width = 140, Margin = new Thickness(0, 0, 10, 10) };
        stack.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Background = Ui.Brush("#E9EFEE"), Width = 132, Height = 132, Child = image });
        stack.Children.Add(new TextBlock { Text = t.Photo.Name, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 4, 0, 0) });
        stack.Children.Add(new TextBlock { Text = t.Photo.SizeLabel + " · " + t.Photo.Date.LocalDateTime.ToString("MMM d, yyyy"), FontSize = 10.5, Foreground = Ui.Brush("#697B85") });

        if (group is not null)
        {
            // Inside a group the keeper shows a Keep pill and no checkbox, so it cannot be ticked
            // from its own tile.
            if (t.Photo.IsKeep)
            {
                stack.Children.Add(Pill("Keep", "#DDF3EE", "#087E78").Also(p => p.Margin = new Thickness(0, 4, 0, 0)));
            }
            else
            {
                stack.Children.Add(check);
                var keep = new Button { Content = "Keep this one", FontSize = 11, Padding = new Thickness(8, 3) };
                // Makes this tile the only keeper in its group and ticks every other one, then
                // redraws so the pill and checkboxes move to match.
                keep.Click += (_, _) =>
                {
                    foreach (var other in group.Tiles)
                    {
                        other.Photo.IsKeep = other == t;
                        other.Photo.IsSelected = other != t;
                    }

                    ShowTab();
                };
                stack.Children.Add(keep);
            }

            // Negative sharpness values get no label; only 0 to 29 is marked as looking blurry.
            if (t.Photo.Sharpness is >= 0 and < 30)
            {
                stack.Children.Add(new TextBlock { Text = "looks blurry", FontSize = 10.5, Foreground = Ui.Brush("#B4472B") });
            }
        }
        else
        {
            stack.Children.Add(check);
        }

        return stack;
    }

    /// <summary>
    /// Loads thumbnails one after another on a worker thread and hands each to the UI thread.
    /// </summary>
    private void LoadThumbnails(List<PhotoTile> tiles)
    {
        var cts = new CancellationTokenSource();
        // The local cts, not the field, is checked inside the loop, so a later ShowTab that
        // replaces the field still stops this loop.
        thumbnailLoader = cts;
        // Helper and serial are read once here, so the whole loop uses one source even if a new
        // check starts meanwhile.
        var helper = main.Helper;
        var s = serial;

        _ = Task.Run(async () =>
        {
            foreach (var t in tiles)
            {
                if (cts.IsCancellationRequested)
                {
                    break;
                }

                // A cached path, including a cached failure, is applied without loading it again.
                // The cache is read on the UI thread, which alone writes it.
                if (await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (!thumbCache.TryGetValue(t.Photo.Path, out var cached)) return false;
                        t.Thumb = cached;
                        return true;
                    }))
                {
                    continue;
                }

                Bitmap? bitmap = null;
                try
                {
                    // Phone results get a 280-pixel thumbnail from the helper decoded to 140 wide;
                    // folder results use the local thumbnailer.
                    if (s is not null && helper is not null)
                    {
                        var bytes = await helper.ThumbnailAsync(t.Photo.MediaId, cts.Token);
                        using var stream = new MemoryStream(bytes);
                        bitmap = Bitmap.DecodeToWidth(stream, Media.Thumbnailer.Width, BitmapInterpolationMode.HighQuality);
                    }
                    else
                    {
                        bitmap = Media.Thumbnailer.Load(t.Photo.Path).bitmap;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure except cancellation leaves the tile blank and caches null;
                    // cancellation ends the loop.
                    bitmap = null;
                }

                // Checked again after the slow load so a cancelled loader does not cache or apply
                // a bitmap after the tab changed; it releases the bitmap instead.
                if (cts.IsCancellationRequested)
                {
                    bitmap?.Dispose();
                    break;
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    thumbCache[t.Photo.Path] = bitmap;
                    t.Thumb = bitmap;
                });
            }
        }, cts.Token);
    }

    /// <summary>
    /// Affects only the current tab. In group tabs a Keep photo is never ticked, and "Select
    /// suggested" ticks every other photo in every group, including groups beyond the 120 drawn.
    /// </summary>
    private void SelectAll(bool on)
    {
        if (tab is Tab.Exact or Tab.Similar)
        {
            foreach (var group in tab == Tab.Exact ? exactViews : similarViews)
                foreach (var t in group.Tiles) t.Photo.IsSelected = on && !t.Photo.IsKeep;
        }
        else
        {
            foreach (var t in tab == Tab.Blurry ? blurryTiles : screenshotTiles) t.Photo.IsSelected = on;
        }
    }

    /// <summary>
    /// Group tiles count only when ticked and not Keep; blurry and screenshot tiles count whenever
    /// ticked. DistinctBy path keeps a photo listed in two categories from being counted or removed
    /// twice.
    /// </summary>
    private List<PhotoInfo> Chosen() => exactViews.Concat(similarViews).SelectMany(g => g.Tiles)
        .Where(t => t.Photo.IsSelected && !t.Photo.IsKeep).Select(t => t.Photo)
        .Concat(blurryTiles.Concat(screenshotTiles).Where(t => t.Photo.IsSelected).Select(t => t.Photo))
        .DistinctBy(p => p.Path).ToList();

    /// <summary>
    /// Recomputes from all four lists, not just the shown tab, so the count covers ticks made on
    /// other tabs.
    /// </summary>
    private void UpdateSelection()
    {
        var chosen = Chosen();
        selectionLabel.Text = chosen.Count == 0 ? "Nothing ticked."
            : $"{chosen.Count:N0} ticked · {FileTypes.FormatSize(chosen.Sum(p => p.Size))}";
    }

    // MARK: Acting

    private async Task ActAsync()
    {
        // Acts on every ticked photo in all tabs, not just the one on screen.
        var chosen = Chosen();
        if (chosen.Count == 0) { main.Status = "Tick the photos to remove first."; return; }

        // Folder results never touch the phone: chosen files are moved into a review folder inside
        // the checked folder after confirmation.
        var root = folderRoot;
        if (root is not null)
        {
            if (!await main.ConfirmAsync("Move to a review folder?",
                $"{chosen.Count:N0} photos ({FileTypes.FormatSize(chosen.Sum(p => p.Size))}) will be moved into a \"_Reclaim review\" folder inside {Path.GetFileName(root)}. Nothing is deleted; look them over, then delete that folder yourself when you're sure.",
                "Move them"))
            {
                return;
            }

            await main.RunAsync(async ct =>
            {
                var (moved, folder, failed) = await PhotoCleanup.MoveToReviewFolderAsync(root, chosen, ct);
                main.Status = $"Moved {moved:N0} photos to {folder}." + (failed.Count > 0 ? $" {failed.Count:N0} could not be moved." : "");
                main.RecordTask("Moved photos to review", "", $"{moved:N0} photos.", folder);
                // Unticking the moved photos clears the selection count; the tiles stay listed
                // until the next check.
                foreach (var p in chosen) p.IsSelected = false;
            }, showProgress: false);
            return;
        }

        // Phone mode needs both serial and model from the last phone check; without them nothing
        // happens.
        if (serial is null || deviceName is null) return;
        var phone = new AndroidDevice(serial, "device", deviceName);
        if (!await main.RequireLicenseAsync("Removing photos from the phone", phone)) return;

        if (!await main.ConfirmAsync("Copy, then delete from the phone?",
            $"{chosen.Count:N0} photos ({FileTypes.FormatSize(chosen.Sum(p => p.Size))}) will be copied to a folder you choose. Each one is removed from the phone only after its copy matches exactly. The photos marked Keep stay on the phone.",
            "Choose folder and continue", danger: true))
        {
            return;
        }

        var dest = await main.PickFolderAsync("Choose where to keep the copies");
        if (dest is null) return;

        // Serial is copied before the run so the copy-and-delete uses the phone shown at
        // confirmation even if the field changes.
        var s = serial;

        await main.RunAsync(async ct =>
        {
            // RelativePath is the phone path with its first eight characters dropped.
            var files = chosen.Select(p => new RecoverableFile
            {
                SourcePath = p.Path, RelativePath = p.Path[8..], Size = p.Size, Modified = p.Date
            }).ToArray();

            var progress = new Progress<ExportProgress>(p =>
            {
                main.ReportProgress(p.Completed * 100.0 / p.Total);
                main.Status = $"Copying and removing {p.Completed:N0} of {p.Total:N0} · {p.Name}";
            });

            var report = await new PhoneSpaceService(main.Adb).CopyToComputerAsync(
                s, files, dest, deleteFromPhone: true, progress, ct);

            // Only entries the service reports as deleted from the phone are pruned; photos that
            // failed stay listed and ticked.
            var removed = report.Entries.Where(e => e.DeletedFromPhone).Select(e => e.Source).ToHashSet(StringComparer.Ordinal);
            foreach (var group in exactViews.Concat(similarViews)) group.Tiles.RemoveAll(t => removed.Contains(t.Photo.Path));
            // A group left with fewer than two photos has nothing to compare against and is
            // dropped: a set of 3 with 2 removed leaves 1 and disappears.
            exactViews.RemoveAll(g => g.Tiles.Count < 2);
            similarViews.RemoveAll(g => g.Tiles.Count < 2);
            blurryTiles.RemoveAll(t => removed.Contains(t.Photo.Path));
            screenshotTiles.RemoveAll(t => removed.Contains(t.Photo.Path));
            ShowTab();

            var done = $"{report.Deleted:N0} removed ({FileTypes.FormatSize(report.BytesFreed)} freed), copies in {report.Folder}." +
                       (report.Failed > 0 ? $" {report.Failed:N0} kept on the phone." : "");
            main.Status = "Done. " + done;
            main.RecordTask("Cleaned up photos", deviceName, done, report.Folder);
        }, showProgress: true);
    }

    // MARK: Shrinking big videos and photos

    private async Task FindBigAsync()
    {
        await main.RunAsync(async ct =>
        {
            var phone = await main.ReadyPhoneAsync(ct);
            main.Status = "Looking for big videos and photos…";

            var space = await main.Adb.CheckPhoneSpaceAsync(phone.Serial, ct);
            // Keeps files the shrink service accepts that are at least 20 MiB (20,971,520 bytes)
            // for videos or 3 MiB for pictures, largest first, at most 2000.
            var files = space.Files
                .Where(PhoneShrinkService.CanShrink)
                .Where(f => (f.Kind == FileKind.Video && f.Size >= 20 * 1024 * 1024) ||
                            (f.Kind == FileKind.Photo && f.Size >= 3 * 1024 * 1024))
                .OrderByDescending(f => f.Size)
                .Take(2000)
                .ToArray();

            // The list is replaced, not merged, so each search shows only the latest phone's
            // files.
            big.Clear();
            // Each file's property changes, such as its tick, refresh the estimate label.
            foreach (var f in files) { f.PropertyChanged += (_, _) => UpdateBigLabel(); big.Add(f); }

            // The phone is saved only after listing succeeds, so ShrinkAsync always targets the
            // phone these rows came from.
            bigSerial = phone.Serial;
            bigModel = phone.Model;
            UpdateBigLabel();

            main.Status = files.Length == 0 ? "No big videos or photos found."
                : $"{files.Length:N0} big videos and photos, {FileTypes.FormatSize(files.Sum(f => f.Size ?? 0))} in all. Tick the ones to shrink.";
        }, showProgress: false);
    }

    private void UpdateBigLabel()
    {
        var chosen = big.Where(f => f.IsSelected).ToArray();
        // The estimate uses the current quality index, so it changes when the quality box changes.
        var saved = chosen.Sum(f => PhoneShrinkService.Estimate(f, quality.SelectedIndex));
        bigLabel.Text = chosen.Length == 0 ? $"{big.Count:N0} files listed. Nothing ticked."
            : $"{chosen.Length:N0} ticked · could free about {FileTypes.FormatSize(saved)} (estimate)";
    }

    private async Task ShrinkAsync()
    {
        // Runs only after a search has set bigSerial and bigModel and at least one row is ticked.
        var chosen = big.Where(f => f.IsSelected).ToArray();
        if (chosen.Length == 0 || bigSerial is null || bigModel is null)
        {
            main.Status = "Tick the videos or photos to shrink first.";
            return;
        }

        // Checked here as well as in the note, because shrinking cannot start without ffmpeg.
        if (!main.Ffmpeg.IsAvailable)
        {
            main.Status = "This needs the free ffmpeg video tool. The Windows installer includes it; on a Mac run \"brew install ffmpeg\" in Terminal, then try again.";
            return;
        }

        if (!await main.RequireLicenseAsync("Shrinking videos and photos",
                new AndroidDevice(bigSerial, "device", bigModel)))
        {
            return;
        }

        if (!await main.ConfirmAsync("Shrink these files?",
            $"{chosen.Length:N0} files will be copied to a folder you choose, then replaced on the phone by smaller copies with the same names and dates. Your full-size originals stay in that folder. Big videos take a while to shrink.",
            "Choose folder and start")) return;

        var dest = await main.PickFolderAsync("Choose where to keep the full-size originals");
        if (dest is null) return;

        // Serial and quality are read once before the run, so later changes to the controls do not
        // affect a shrink in progress.
        var s = bigSerial;
        var q = quality.SelectedIndex;

        await main.RunAsync(async ct =>
        {
            var progress = new Progress<ExportProgress>(p =>
            {
                main.ReportProgress(p.Completed * 100.0 / p.Total);
                main.Status = $"Shrinking {p.Completed:N0} of {p.Total:N0} · {p.Name}";
            });

            var report = await new PhoneShrinkService(main.Adb, main.Ffmpeg).ShrinkAsync(
                s, chosen, dest, q, progress, ct);

            // Only files whose originals were replaced on the phone leave the grid; files left as
            // they were stay listed.
            foreach (var e in report.Entries.Where(e => e.DeletedFromPhone))
            {
                var file = big.FirstOrDefault(f => f.SourcePath == e.Source);
                if (file is not null) big.Remove(file);
            }
            UpdateBigLabel();

            var done = $"{report.Shrunk:N0} shrunk, {FileTypes.FormatSize(report.BytesSaved)} freed" +
                       (report.Kept > 0 ? $", {report.Kept:N0} left as they were" : "") +
                       $". Originals are in {report.Folder}.";
            main.Status = "Done. " + done;
            main.RecordTask("Shrank videos and photos", bigModel, done, report.Folder);
        }, showProgress: true);
    }

    // MARK: Small helpers

    private enum Tab { Exact, Similar, Blurry, Screenshots }

    /// <summary>
    /// Places a control in a grid column and sets a left gap only when one is given, so a zero gap
    /// keeps any existing margin.
    /// </summary>
    private static Control Col(Control c, int col, double left = 0)
    {
        Grid.SetColumn(c, col);
        if (left > 0) c.Margin = new Thickness(left, 0, 0, 0);
        return c;
    }

    /// <summary>
    /// Replaces the whole margin with a top gap, dropping any margin set before.
    /// </summary>
    private static Control Pad(Control c, double top) { c.Margin = new Thickness(0, top, 0, 0); return c; }

    /// <summary>
    /// Docks the control to the right edge, so the panel's last child fills the rest.
    /// </summary>
    private static Control DockR(Control c) { DockPanel.SetDock(c, Dock.Right); return c; }
}
