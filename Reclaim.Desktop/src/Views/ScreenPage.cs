/*
 * Mirrors a phone by repeatedly taking screenshots over adb and drives it by turning pointer input
 * on the picture into phone coordinates. StartAsync finds a phone through main, shows the first
 * capture, then runs a background loop that posts each new frame to the UI thread. Show records
 * the phone's pixel size, which ToPhone, WheelAsync and the swipe button rely on to aim their
 * input. Every action goes through Send, which refuses while no phone is known and bounds each
 * call with a timeout. Stop cancels the loop; it runs when the show button is pressed again and
 * when the page leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Reclaim.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Reclaim.Desktop.Views;

/// <summary>
/// One way of seeing and driving a phone whose screen is gone: a view
/// that mirrors it, clicks anywhere to tap, buttons that do what the hardware
/// keys would, and a box that types into whatever on the phone is waiting.
///
/// It works through adb alone. scrcpy, where it is installed, opens a
/// smoother live window, but it is not required.
/// </summary>
internal sealed class ScreenPage : UserControl
{
	private readonly MainWindow main;
	private readonly Image screen = new() { Stretch = Stretch.Uniform,
	                                        Cursor = new Cursor(StandardCursorType.Hand) };
	private readonly Border frame;
	private readonly TextBlock headline = Ui.H2("Not started");
	private readonly TextBox typeBox = new() { Watermark = "Type here, then press Send text" };
	private readonly StackPanel controls;
	/// <summary>
	/// Token source of the running capture loop; non-null means live, which is how StartAsync
	/// decides to stop instead of start.
	/// </summary>
	private CancellationTokenSource loop;
	/// <summary>
	/// Set once a phone is found; driving methods refuse to act while it is null.
	/// </summary>
	private string serial;

	//  The phone's real pixels, so a click lands where the finger points.
	private int pixelWidth, pixelHeight;

	//  Where the last press was, so a drag reads as a swipe.
	private Point? down;
	/// <summary>
	/// Time of the press, used for the swipe duration and to tell a tap from a long press.
	/// </summary>
	private DateTime downAt;
	/// <summary>
	/// Kept so a second click does not open another live window while this one is still running.
	/// </summary>
	private Process scrcpy;

	/// <summary>
	/// Fixed height of the picture; its width is derived from the phone's own aspect ratio in Show.
	/// </summary>
	private const double ScreenHeight = 600;

	public ScreenPage(MainWindow main)
	{
		this.main = main;

		// Positions are in the image's coordinates; ReleasedAsync maps them to phone pixels.
		screen.PointerPressed  += (_, e) => { down = e.GetPosition(screen); downAt = DateTime.UtcNow; };
		screen.PointerReleased += async (_, e) => await ReleasedAsync(e.GetPosition(screen));
		screen.PointerWheelChanged += async (_, e) => await WheelAsync(e.Delta.Y);

		frame = new Border { CornerRadius = new CornerRadius(18), Padding = new Thickness(8),
		                     HorizontalAlignment = HorizontalAlignment.Center,
		                     Background = Ui.Brush("#0B1418"), Height = ScreenHeight + 16, Width = 300,
		                     Child = screen };

		var swipe = Ui.Ghost("Swipe up");
		swipe.Click += Swipe;
		var send = Ui.Primary("Send text");
		send.Click += SendText;
		var enter = Ui.Ghost("Enter");
		enter.Click += Enter;

		controls = Ui.Stack(
			Ui.H2("Buttons"),
			Pad(new WrapPanel { Children = { Spaced(Key("Back", AdbService.PhoneKey.Back)),
			              Spaced(Key("Home", AdbService.PhoneKey.Home)),
			              Spaced(Key("Recent apps", AdbService.PhoneKey.AppSwitch)),
			              Spaced(Key("Wake", AdbService.PhoneKey.Wake)),
			              Spaced(swipe),
			              Spaced(Key("Power", AdbService.PhoneKey.Power)),
			              Spaced(Key("Volume +", AdbService.PhoneKey.VolumeUp)),
			              Spaced(Key("Volume −", AdbService.PhoneKey.VolumeDown)) } }, 8),
			Pad(Ui.H2("Typing"), 14),
			Pad(typeBox, 8),
			Pad(Ui.Row(8, send, enter,
			              Key("Delete", AdbService.PhoneKey.Delete)), 8),
			Pad(Ui.Muted("Click to tap. Drag to swipe. Use the mouse wheel to scroll. Typing sends plain letters, numbers and punctuation; for a PIN, type it and press Enter.", 14), 14),
			Pad(Ui.Note("Once you can see the screen, save what matters: use Backup & restore, Free up space or Texts while the phone is connected.", "#FFF6E5"), 14));
		// Hidden until the first capture has been shown.
		controls.IsVisible = false;

		var show = Ui.Primary("Show the phone's screen");
		show.Click += async (_, _) => await StartAsync();

		var smooth = Ui.Ghost("Open smooth live window");
		smooth.Click += async (_, _) => await SmoothAsync();

		Content = new ScrollViewer { Content = Ui.Stack(Ui.Card(new DockPanel
			{
				Children =
				{
					DockR(Ui.Row(8, smooth, show)),
					Ui.Stack(headline,
						Pad(Ui.Muted("This works when USB debugging was turned on and this computer was allowed before the screen broke. If not, try Broken Samsung for other ways in.", 14), 6))
				}
			}, 16),
			new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,20,*"),
				Children =
				{
					Ui.Card(frame, 0),
					Col(Ui.Card(controls, 0), 2)
				} }) };

		// Leaving the page cancels the capture loop so it stops polling the phone.
		DetachedFromVisualTree += (_, _) => Stop();
	}

	private async Task StartAsync()
	{
		// The show button toggles: pressing it while live stops the loop.
		if (loop is not null) { Stop(); return; }

		//  It has to find a phone first, so this page can be the first stop
		//  and not an afterthought under the connection steps.
		serial = null;
		await main.RunAsync(async ct =>
		{
			var d = await main.ReadyPhoneAsync(ct);
			var png = await main.Adb.CaptureScreenAsync(d.Serial, ct);
			serial = d.Serial;
			Show(png);
			headline.Text = d.Model + " · live";
			controls.IsVisible = true;
			main.Status = "Showing the phone's screen. Click it to tap.";
		});
		// When no phone was found or its first capture failed, serial stays null and no loop starts.
		if (serial is null) return;

		var cts = new CancellationTokenSource();
		loop = cts;
		// The loop reads this local copy and its own token source, so later changes to the fields
		// don't redirect or restart it.
		var s = serial;

		_ = Task.Run(async () =>
		{
			var misses = 0;
			while (!cts.IsCancellationRequested)
			{
				try
				{
					var png = await main.Adb.CaptureScreenAsync(s, cts.Token);
					// The bitmap and the controls must be touched on the UI thread, so each frame
					// is posted there.
					Dispatcher.UIThread.Post(() => Show(png));
					misses = 0;
					//  Touch blocks for the whole capture, so give the screen a
					//  moment to show fresh before taking the next one.
					await Task.Delay(500, cts.Token);
				}
				catch (OperationCanceledException) { return; }
				catch
				{
					// Only four failures in a row stop the loop; a success resets the count, so
					// the odd dropped capture is skipped.
					if (++misses == 4)
						Dispatcher.UIThread.Post(() =>
						{
							main.Status = "The phone stopped sending its screen. Check the cable, then start again.";
							Stop();
						});
					await Task.Delay(1000, cts.Token);
				}
			}
		}, cts.Token);
	}

	/// <summary>
	/// The new bitmap is swapped in before the old one is disposed, so the image never holds a
	/// disposed source. For a 1080×2400 capture, w = 600·1080/2400 = 270, giving a 286-wide frame.
	/// </summary>
	private void Show(byte[] png)
	{
		using var ms = new MemoryStream(png);
		var bitmap = new Bitmap(ms);
		var old = screen.Source as Bitmap;
		screen.Source = bitmap;
		old?.Dispose();
		pixelWidth = bitmap.PixelSize.Width;
		pixelHeight = bitmap.PixelSize.Height;
		//  Keep the phone's own shape, so a tap on the picture lands where the
		//  finger is on the glass.
		var w = ScreenHeight * pixelWidth / Math.Max(1, pixelHeight);
		screen.Width = w;
		screen.Height = ScreenHeight;
		frame.Width = w + 16;
	}

	private void Stop()
	{
		loop?.Cancel();
		loop = null;
		// Shows "Stopped" only if a phone had been found.
		headline.Text = serial is null ? "Not started" : "Stopped";
	}

	//  ─── Driving the phone ───────────────────────────────────────────

	private (int x, int y) ToPhone(Point p) =>
		((int)(p.X / Math.Max(1, screen.Bounds.Width) * pixelWidth),
		 (int)(p.Y / Math.Max(1, screen.Bounds.Height) * pixelHeight));

	private async Task ReleasedAsync(Point up)
	{
		// A release without a recorded press is ignored; clearing down makes each press yield one
		// action.
		if (serial is null || down is not { } from) return;
		down = null;

		// Scales by the share of the rendered bounds: a click at (135, 300) on a 270×600 picture
		// lands at (540, 1200) on a 1080×2400 phone. Max(1, …) avoids dividing by zero before
		// layout.
		var (x, y) = ToPhone(from);
		var (x2, y2) = ToPhone(up);
		// Measured in view units, not phone pixels; under 6 counts as a still press.
		var distance = Math.Sqrt(Math.Pow(up.X - from.X, 2) + Math.Pow(up.Y - from.Y, 2));
		// A 50 ms flick is sent as 80 ms; a one-second hold stays 1000 ms and, being over 600,
		// becomes a swipe from a point to itself.
		var ms = (int)Math.Clamp((DateTime.UtcNow - downAt).TotalMilliseconds, 80, 2000);

		//  A still press is a tap. A hold is a long press — the phone reads
		//  those as "long press", which matters for widgets and some menus.
		await Send(ct => distance < 6
			? (ms > 600 ? main.Adb.SwipeAsync(serial, x, y, x, y, ms, ct)
			            : main.Adb.TapAsync(serial, x, y, ct))
			: main.Adb.SwipeAsync(serial, x, y, x2, y2, ms, ct));
	}

	private async Task WheelAsync(double delta)
	{
		if (serial is null) return;
		//  A notch is scrolled as a short swipe the way a finger on the
		//  screen would do it, in whichever direction the wheel moved.
		var x = pixelWidth / 2;
		var from = pixelHeight / 2;
		// On a 2400-high phone a positive delta swipes from 1200 to 1800 and a negative one to
		// 600; a zero delta swipes to the same point.
		var to = from + Math.Sign(delta) * (int)(pixelHeight * 0.25);
		await Send(ct => main.Adb.SwipeAsync(serial, x, from, x, to, 200, ct));
	}

	private async Task Send(Func<CancellationToken, Task> action)
	{
		// Expected failures from adb end up in the status line; any other exception propagates to
		// the caller.
		if (serial is null) { main.Status = "Show the phone's screen first."; return; }
		using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
		try { await action(cts.Token); }
		catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
		{
			main.Status = "The phone didn't take that: " + ex.Message;
		}
	}

	private async Task SmoothAsync()
	{
		var tool = AdbService.FindScrcpy();
		if (tool is null)
		{
			main.Status = OperatingSystem.IsMacOS()
				? "The smooth live window needs scrcpy. In Terminal run \"brew install scrcpy\", then try again. The screen view on this page works without it."
				: "The smooth live window tool (scrcpy) isn't installed with this copy. The screen view on this page works without it.";
			return;
		}

		await main.RunAsync(async ct =>
		{
			var d = await main.ReadyPhoneAsync(ct);
			// The already-open check comes after ReadyPhoneAsync, so a phone must be ready even
			// when the window exists.
			if (scrcpy is { HasExited: false })
			{
				main.Status = "The live window is already open.";
				return;
			}
			scrcpy = main.Adb.StartScrcpy(tool, d.Serial);
			main.Status = "Opened a live window of the phone. Close it when you're done.";
		});
	}

	//  ─── Widgets ──────────────────────────────────────────────────────

	private static Control Spaced(Control c)
	{
		// These helpers set a layout property and return the same control so it can be used inline
		// in the initializers.
		c.Margin = new Thickness(0, 0, 8, 8);
		return c;
	}

	private static Control Col(Control c, int col)
	{
		Grid.SetColumn(c, col);
		return c;
	}

	private static Control Pad(Control c, double top)
	{
		c.Margin = new Thickness(0, top, 0, 0);
		return c;
	}

	private static Control DockR(Control c)
	{
		DockPanel.SetDock(c, Dock.Right);
		return c;
	}

	private Button Key(string label, AdbService.PhoneKey key)
	{
		var b = Ui.Ghost(label);
		// The null-forgiving serial is reached only through Send, which checks serial before
		// invoking the action.
		b.Click += async (_, _) => await Send(ct => main.Adb.KeyAsync(serial!, key, ct));
		return b;
	}

	/// <summary>
	/// Swipes up the middle from 90% to 30% of the height in 300 ms; on a 2400-high phone, from y
	/// 2160 to 720.
	/// </summary>
	private async void Swipe(object sender, Avalonia.Interactivity.RoutedEventArgs e) =>
		await Send(ct => main.Adb.SwipeAsync(serial!, pixelWidth / 2, pixelHeight * 9 / 10,
			pixelWidth / 2, pixelHeight * 3 / 10, 300, ct));

	private async void SendText(object sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		// The text is read before the box is cleared, so it is sent once and the box is ready for
		// the next entry.
		var text = typeBox.Text ?? "";
		typeBox.Text = "";
		await Send(ct => main.Adb.TypeTextAsync(serial!, text, ct));
	}

	private async void Enter(object sender, Avalonia.Interactivity.RoutedEventArgs e) =>
		await Send(ct => main.Adb.KeyAsync(serial!, AdbService.PhoneKey.Enter, ct));
}
