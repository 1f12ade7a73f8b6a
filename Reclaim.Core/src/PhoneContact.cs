/*
 * Contact records keep name parts, phones, emails and addresses as init-only data, from which
 * PhoneContact derives a display name, a detail line and a completeness score. Completeness gives
 * 3 points per phone or email, 2 per address, and 1 each for a non-empty organization, note,
 * birthday and given or family name, so two phones, one email and an organization score 10.
 * IsSelected is its only mutable state.
 */
namespace Reclaim.Core;

public sealed record ContactPhone(string Number, string Type);
public sealed record ContactEmail(string Address, string Type);
public sealed record ContactAddress(string Street, string City, string Region, string PostCode, string Country, string Type)
{
    /// <summary>
    /// Type is ignored, and trimming the joined fields makes an address holding only whitespace
    /// count as empty.
    /// </summary>
    public bool IsEmpty => (Street + City + Region + PostCode + Country).Trim().Length == 0;
}

public sealed class PhoneContact : System.ComponentModel.INotifyPropertyChanged
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Given { get; init; } = "";
    public string Family { get; init; } = "";
    public string Middle { get; init; } = "";
    public string Prefix { get; init; } = "";
    public string Suffix { get; init; } = "";
    public string Organization { get; init; } = "";
    public string Title { get; init; } = "";
    public string Note { get; init; } = "";
    public string Birthday { get; init; } = "";
    public IReadOnlyList<ContactPhone> Phones { get; init; } = System.Array.Empty<ContactPhone>();
    public IReadOnlyList<ContactEmail> Emails { get; init; } = System.Array.Empty<ContactEmail>();
    public IReadOnlyList<ContactAddress> Addresses { get; init; } = System.Array.Empty<ContactAddress>();
    public IReadOnlyList<long> RawIds { get; init; } = System.Array.Empty<long>();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string DisplayName
    {
        get
        {
            if (Name.Trim().Length > 0) return Name.Trim();
            // Blank parts are skipped, so Given "Ann" with Family " " yields "Ann"; if both are
            // blank, Organization, the first phone and the first email follow.
            var n = string.Join(' ', new[] { Given, Family }.Where(s => s.Trim().Length > 0));
            if (n.Length > 0) return n;
            if (Organization.Trim().Length > 0) return Organization.Trim();
            return Phones.FirstOrDefault()?.Number ?? Emails.FirstOrDefault()?.Address ?? "(no name)";
        }
    }

    /// <summary>
    /// Phone numbers come before email addresses and only the first three are joined, giving an
    /// empty string when both lists are empty.
    /// </summary>
    public string Detail => string.Join(" · ", Phones.Select(p => p.Number).Concat(Emails.Select(e => e.Address)).Take(3));

    /// <summary>Richness score.</summary>
    public int Completeness => Phones.Count * 3 + Emails.Count * 3 + Addresses.Count * 2 +
                               (Organization.Length > 0 ? 1 : 0) + (Note.Length > 0 ? 1 : 0) +
                               (Birthday.Length > 0 ? 1 : 0) + (Given.Length + Family.Length > 0 ? 1 : 0);

    private bool _selected;
    public bool IsSelected
    {
        get => _selected;
        // The event fires only on a real change, so setting the same value again notifies nothing.
        set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected))); } }
    }
}
