/*
 * Builds two dialogs in code. ConfirmWindow asks a yes/no question and records in Confirmed
 * whether its action button closed it. WifiWindow offers three phone actions: switch a USB phone
 * to Wi-Fi, pair with a code, or connect by address. Each action goes through Do, which shows
 * progress, applies a shared 60-second timeout, writes the result or a readable error to the
 * status line, and copies only successes to MainWindow.Status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Reclaim.Desktop.Views;

namespace Reclaim.Desktop
{
    sealed class ConfirmWindow : Window
    {
        /// <summary>
        /// Stays false unless the action button was used, so Cancel and closing the window any
        /// other way both leave it false; read it after the window has closed.
        /// </summary>
        public bool Confirmed { get; private set; }

        public ConfirmWindow(string title, string message, string action, bool danger)
        {
            Title = title; Width = 480; SizeToContent = SizeToContent.Height;
            CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;

            var confirm = danger ? Ui.Gold(action) : Ui.Primary(action);
            // Confirmed is set before Close so it already holds true once the window is closed.
            confirm.Click += (_, _) => { Confirmed = true; Close(); };
            var cancel = Ui.Ghost("Cancel"); cancel.Click += (_, _) => Close();

            Content = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 12, Children =
            {
                Ui.H2(title), Ui.Muted(message, 14),
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(0, 8, 0, 0), Children = { cancel, confirm } },
            } };
        }
    }

    sealed class WifiWindow : Window
    {
        /// <summary>
        /// Supplies the ready-phone lookup, the Adb object used by every action, and the Status
        /// that successful results are copied to.
        /// </summary>
        readonly MainWindow main;
        /// <summary>
        /// One status line shared by all three actions, which Do overwrites with progress and then
        /// the result or error.
        /// </summary>
        readonly TextBlock status = Ui.Muted("", 14);
        readonly TextBox pairAddress = new TextBox { Watermark = "IP address and port, like 192.168.1.20:41235" };
        readonly TextBox pairCode = new TextBox { Watermark = "6-digit pairing code" };
        readonly TextBox connectAddress = new TextBox { Watermark = "IP address and port, like 192.168.1.20:37123" };

        public WifiWindow(MainWindow main)
        {
            this.main = main;
            Title = "Connect over Wi-Fi"; Width = 560; SizeToContent = SizeToContent.Height;
            CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;

            var switchButton = Ui.Primary("Switch the plugged-in phone to Wi-Fi");
            // Both awaits use the one token from Do, so the 60 seconds cover finding the phone and
            // the switch together.
            switchButton.Click += async (_, _) => await Do(async ct =>
            {
                var device = await main.ReadyPhoneAsync(ct);
                var address = await main.Adb.SwitchToWifiAsync(device.Serial, ct);
                return $"Connected over Wi-Fi at {address}. You can unplug the cable. (The phone forgets this when it restarts.)";
            });

            // Empty text boxes send empty strings, never null, and Connect does not depend on Pair
            // having run in this window.
            var pair = Ui.Ghost("Pair"); pair.Click += async (_, _) => await Do(async ct => { await main.Adb.PairAsync(pairAddress.Text ?? "", pairCode.Text ?? "", ct); return "Paired. Now enter the address shown at the top of the Wireless debugging screen and choose Connect."; });
            var connect = Ui.Primary("Connect"); connect.Click += async (_, _) => await Do(async ct => { await main.Adb.ConnectAsync(connectAddress.Text ?? "", ct); return "Connected over Wi-Fi. The phone now shows up on every page."; });
            var close = Ui.Ghost("Close"); close.Click += (_, _) => Close();

            Content = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 10, Children =
            {
                Ui.H2("Phone plugged in by USB right now"),
                Ui.Muted("Handy when the charging port is loose or you want to move around. The phone and this computer must be on the same Wi-Fi.", 14),
                switchButton,
                new Border { Height = 1, Background = Ui.Brush("#E3EAE9"), Margin = new Avalonia.Thickness(0, 8) },
                Ui.H2("No cable (Android 11 or newer)"),
                Ui.Muted("On the phone: Settings → Developer options → Wireless debugging → turn it on → Pair device with pairing code. Type the address and code it shows.", 14),
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,150,8,Auto"), Children = { pairAddress, At(pairCode, 2), At(pair, 4) } },
                Ui.Muted("Then type the address at the top of the Wireless debugging screen (its port is different from the pairing one).", 14),
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto"), Children = { connectAddress, At(connect, 2) } },
                status,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { close } },
            } };
        }

        /// <summary>
        /// Sets the Grid column and returns the same control so it fits inside a Children
        /// initializer; in the pairing row, columns 1 and 3 are 8-pixel gaps.
        /// </summary>
        static Control At(Control c, int column) { Grid.SetColumn(c, column); return c; }

        /// <summary>
        /// Each click starts its own run with its own timeout, so with overlapping clicks,
        /// whichever run finishes last sets the status.
        /// </summary>
        async Task Do(Func<CancellationToken, Task<string>> action)
        {
            status.Text = "Working…";
            // A timeout so a phone that gets unplugged mid-switch (or sits on a dead
            // wireless-debugging screen) fails with a readable sentence instead of
            // spinning forever.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            try
            {
                status.Text = await action(timeout.Token);
                // Only a success reaches the main window, and a failure stays in this dialog.
                main.Status = status.Text;
            }
            catch (Exception e) when (e is System.IO.IOException or ArgumentException or TimeoutException or OperationCanceledException or InvalidOperationException)
            {
                // Cancellation, including TaskCanceledException, which derives from
                // OperationCanceledException, gets a fixed sentence, and the other filtered types
                // show their own message; any other exception type leaves Do uncaught.
                status.Text = e is OperationCanceledException
                    ? "The phone didn't answer in time."
                    : e.Message;
            }
        }
    }
}
