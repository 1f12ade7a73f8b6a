/*
 * Builds a fixed-width license window whose lower body is rebuilt from the client's current status
 * each time Render runs. The constructor stores the client, product and reason text, docks a
 * static header on top and calls Render once. Render clears the body and draws either the licensed
 * details with manage and deactivate buttons, or the activation form with buy, key entry and
 * account buttons. A shared message line is always appended last. The activate and deactivate
 * handlers call the client, re-render on success and then write their outcome into that line.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Syvalix.Licensing;
using Reclaim.Desktop.Views;

namespace Reclaim.Desktop
{
    // The license flow: activate with a purchased key, deactivate to free a computer, buy online.
    internal sealed class LicenseWindow : Window
    {
        private readonly LicenseClient client;
        private readonly LicenseProduct product;
        /// <summary>
        /// Shown above the activation form when non-empty; it must not be null because
        /// RenderActivate reads its Length.
        /// </summary>
        private readonly string reason;
        /// <summary>
        /// Holds everything that changes with license state; the header sits outside it, so it
        /// survives each rebuild.
        /// </summary>
        private readonly StackPanel body = new StackPanel { Margin = new Thickness(24) };
        /// <summary>
        /// One block reused across renders, so handlers can still write to it after Render has
        /// replaced every other child.
        /// </summary>
        private readonly TextBlock message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

        public LicenseWindow(LicenseClient client, LicenseProduct product, string reason)
        {
            this.client = client;
            this.product = product;
            this.reason = reason;

            Title = "Tallberg Phone Reclaim · License";
            Width = 520;
            // Width is fixed and height follows content, so switching between the active and
            // activation layouts resizes the window vertically.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;

            var header = new Border
            {
                Background = Ui.Brush("#0A1A30"),
                Padding = new Thickness(24, 20),
                Child = Ui.Stack(
                    new TextBlock { Text = "Tallberg", Foreground = Ui.Brush("#F5B93F"), FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = "Phone Reclaim", Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = "Lifetime license · Windows and Mac · up to 3 phones",
                        Foreground = Ui.Brush("#9DB1C9"), Margin = new Thickness(0, 4, 0, 0) }),
            };
            var panel = new DockPanel();
            // The header is added before the body because DockPanel by default lets its last child
            // fill the remaining space, leaving the body below the docked header.
            panel.Children.Add(Dock(header, Avalonia.Controls.Dock.Top));
            panel.Children.Add(body);
            Content = panel;
            Render();
        }

        private void Render()
        {
            // Clearing first lets Render be called again after activation or deactivation without
            // stacking a second set of controls.
            body.Children.Clear();
            LicenseStatus status = client.Current();
            if (status.IsActive)
                RenderActive(status);
            else
                RenderActivate(status);
            // The text is reset here, so the handlers write their outcome only after Render
            // returns. Clear also detached the block, and re-adding it keeps it last.
            message.Text = "";
            body.Children.Add(message);
        }

        private void RenderActivate(LicenseStatus status)
        {
            if (reason.Length > 0)
                body.Children.Add(new TextBlock { Text = reason, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10) });
            // Only these four states show the status message in the failure brush; any other
            // inactive state shows the form without it.
            if (status.State == LicenseState.Unlicensed || status.State == LicenseState.Invalid
                || status.State == LicenseState.WrongMachine || status.State == LicenseState.Revoked)
                body.Children.Add(new TextBlock { Text = status.Message, Foreground = Ui.Brush("#B42318"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

            body.Children.Add(Ui.Muted("Scanning and previewing are free. Saving, recovering and deleting need a license: " +
                "one payment of $39.95, yours for life.", 14));
            var buy = Ui.Gold("Buy now · $39.95");
            buy.Margin = new Thickness(0, 14, 0, 18);
            buy.HorizontalAlignment = HorizontalAlignment.Left;
            buy.Click += (_, _) => MainWindow.OpenUrl(product.CheckoutUrl);
            body.Children.Add(buy);

            body.Children.Add(new TextBlock { Text = "Already bought it? Enter your license key:", FontWeight = FontWeight.SemiBold });
            var key = new TextBox { FontFamily = new FontFamily("Consolas, monospace"), FontSize = 16,
                Margin = new Thickness(0, 6, 0, 8), Watermark = "RVTS-XXXXX-XXXXX-XXXXX-XXXXX" };
            body.Children.Add(key);
            var activate = Ui.Primary("Activate");
            activate.HorizontalAlignment = HorizontalAlignment.Left;
            activate.Click += async (_, _) =>
            {
                // A disabled button raises no Click, so a second activation cannot start while
                // this one is awaited; finally re-enables it even after a failure.
                activate.IsEnabled = false;
                message.Foreground = Ui.Brush("#697B85");
                message.Text = "Activating…";
                try
                {
                    // A null key is sent as an empty string, together with this computer's name
                    // and the app version.
                    await client.ActivateAsync(key.Text ?? "", Environment.MachineName, MainWindow.AppVersion, CancellationToken.None);
                    // On success the status is now active, so Render swaps in the licensed view
                    // before the thank-you text is set.
                    Render();
                    message.Foreground = Ui.Brush("#172B36");
                    message.Text = "Activated. Thank you for supporting Tallberg Software LLC!";
                }
                catch (LicenseException ex)
                {
                    // Only LicenseException is caught; its message is shown as-is and the form
                    // stays in place for another try.
                    message.Foreground = Ui.Brush("#B42318");
                    message.Text = ex.Message;
                }
                finally { activate.IsEnabled = true; }
            };

            body.Children.Add(activate);
            var account = Ui.Ghost("Lost your key? Manage your license online");
            // Removing the style classes and zeroing the border and padding makes this button draw
            // as bare coloured text.
            account.Classes.Clear();
            account.Background = Brushes.Transparent;
            account.BorderThickness = new Thickness(0);
            account.Foreground = Ui.Brush("#087E78");
            account.Margin = new Thickness(0, 14, 0, 0);
            account.Padding = new Thickness(0);
            account.Click += (_, _) => MainWindow.OpenUrl(product.AccountUrl);
            body.Children.Add(account);
        }

        private void RenderActive(LicenseStatus status)
        {
            // Reached only when IsActive is true, and the null-forgiving operator relies on
            // License being set in that case.
            LicensePayload license = status.License!;
            body.Children.Add(new TextBlock { Text = "Licensed ✓", FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Ui.Brush("#15803D") });
            body.Children.Add(Line("Registered to " + license.Email));
            body.Children.Add(Line($"Key {license.KeyHint} · {license.Edition} license"));
            body.Children.Add(Line($"Computers: {license.MachinesUsed} of {license.MaxMachines}"));
            // For example, two phones labelled A and B with a limit of 3 give "Phones: 2 of 3 (A,
            // B)". With no labels the parenthesised part is left off.
            body.Children.Add(Line($"Phones: {license.Phones.Count} of {license.MaxPhones}" +
                (license.PhoneLabels.Count > 0 ? " (" + string.Join(", ", license.PhoneLabels) + ")" : "")));

            var manage = Ui.Ghost("Manage phones & computers");
            manage.Margin = new Thickness(0, 16, 0, 0);
            manage.HorizontalAlignment = HorizontalAlignment.Left;
            manage.Click += (_, _) => MainWindow.OpenUrl(product.AccountUrl);
            body.Children.Add(manage);

            var deactivate = Ui.Ghost("Deactivate this computer");
            deactivate.Margin = new Thickness(0, 8, 0, 0);
            deactivate.HorizontalAlignment = HorizontalAlignment.Left;
            // Unlike activation, this button stays enabled while the call is awaited.
            deactivate.Click += async (_, _) =>
            {
                try
                {
                    await client.DeactivateAsync(CancellationToken.None);
                    // After deactivation Render shows the activation form, and the confirmation
                    // goes into the message line it just reset.
                    Render();
                    message.Text = "This computer was deactivated.";
                }
                catch (LicenseException ex)
                {
                    message.Foreground = Ui.Brush("#B42318");
                    message.Text = ex.Message;
                }
            };
            body.Children.Add(deactivate);
        }

        /// <summary>
        /// A detail row with a small top gap that wraps long values such as email addresses.
        /// </summary>
        private static TextBlock Line(string text) =>
            new TextBlock { Text = text, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Sets the attached DockPanel.Dock value and returns the same control, so it can be added
        /// inline.
        /// </summary>
        private static Control Dock(Control c, Dock d) { DockPanel.SetDock(c, d); return c; }
    }
}
