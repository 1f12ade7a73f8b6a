/*
 * Wraps one duplicate-contact group as a row whose selection starts on and notifies bound views
 * when it changes.
 */
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Reclaim.Core;
using Reclaim.Desktop;

namespace Reclaim.Desktop.Views;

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
