using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Reclaim.Core;

/// <summary>Reads the phone's contacts, call log and calendar for a backup.</summary>
public interface IPhoneDataSource
{
    Task<IReadOnlyList<PhoneContact>> ContactsAsync(CancellationToken ct);

    Task<IReadOnlyList<CallRecord>> CallsAsync(CancellationToken ct);

    Task<IReadOnlyList<CalendarEvent>> EventsAsync(CancellationToken ct);
}
