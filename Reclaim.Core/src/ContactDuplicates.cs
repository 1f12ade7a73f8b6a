/*
 * Groups contacts into likely-duplicate sets with a union-find over contact indexes. Each
 * criterion maps a contact to match keys, and any two contacts sharing a non-empty key are joined.
 * Every resulting set of two or more becomes a group labelled with the criteria that matched
 * inside it.
 */
namespace Reclaim.Core;


/// <summary>Groups contacts that look like the same person (by shared phone/email or identical name).</summary>
public static class ContactDuplicates
{
    /// <summary>
    /// Keeps ASCII digits only. Fewer than 7 digits gives an empty key, which Find skips, and more
    /// than 10 keeps the last 10, so "+1 (555) 123-4567" and "555-123-4567" both become
    /// "5551234567".
    /// </summary>
    public static string NormalizePhone(string number)
    {
        var digits = new string(number.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length < 7) return "";
        return digits.Length > 10 ? digits[^10..] : digits;
    }

    public static string NormalizeName(string name) =>
        string.Join(' ', name.ToLowerInvariant().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    public static IReadOnlyList<ContactDuplicateGroup> Find(IReadOnlyList<PhoneContact> contacts)
    {
        int n = contacts.Count;
        var parent = Enumerable.Range(0, n).ToArray();

        int Find(int i)
        {
            // Path halving: each step points a node at its grandparent, which keeps later lookups
            // short.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        // Union contacts that share the same key (phone, email or name).
        (string Label, Func<PhoneContact, IEnumerable<string>> Keys)[] criteria =
        {
            ("same name", c => [NameKey(c)]),
            ("same phone number", c => c.Phones.Select(p => NormalizePhone(p.Number))),
            ("same email", c => c.Emails.Select(e => e.Address.Trim().ToLowerInvariant())),
        };
        foreach (var (_, keys) in criteria)
        {
            var firstSeen = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < n; i++)
            {
                // Empty keys are skipped so contacts without a usable value never match each
                // other.
                foreach (var key in keys(contacts[i]).Where(k => k.Length > 0).Distinct())
                {
                    if (firstSeen.TryGetValue(key, out int other))
                    {
                        int a = Find(i), b = Find(other);
                        if (a != b) parent[a] = b;
                    }
                    else firstSeen[key] = i;
                }
            }
        }

        var groups = new List<ContactDuplicateGroup>();
        foreach (var grouped in Enumerable.Range(0, n).GroupBy(Find).Where(g => g.Count() > 1))
        {
            var members = grouped.Select(i => contacts[i]).ToArray();
            // A criterion's label is listed when one of its keys occurs in at least two members,
            // so a group joined transitively shows every criterion that linked some pair.
            var why = criteria.Where(k => members.SelectMany(m => k.Keys(m).Where(x => x.Length > 0).Distinct()).GroupBy(x => x).Any(g => g.Count() > 1))
                              .Select(k => k.Label);
            groups.Add(new ContactDuplicateGroup(members, string.Join(", ", why)));
        }
        return groups.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    private static string NameKey(PhoneContact c)
    {
        string name = NormalizeName(c.Name.Length > 0 ? c.Name : c.Given + " " + c.Family);
        return name.Length >= 3 ? name : "";   // ignore very short / empty names to avoid false matches
    }
}

/// <summary>Contacts that look like one person, and the criteria that matched.</summary>
public sealed record ContactDuplicateGroup(IReadOnlyList<PhoneContact> Contacts, string Reason)
{
    /// <summary>The name of the most complete contact.</summary>
    public string Title => Contacts.OrderByDescending(c => c.Completeness).First().DisplayName;
    public string Detail => $"{Contacts.Count} contacts · {Reason}";
}
