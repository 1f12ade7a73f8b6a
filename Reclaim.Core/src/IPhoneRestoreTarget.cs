using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Reclaim.Core;

/// <summary>Writes contacts, calls and texts from a backup back onto the phone.</summary>
public interface IPhoneRestoreTarget
{
    Task<InsertResult> InsertContactsAsync(IReadOnlyList<PhoneContact> contacts, CancellationToken ct);

    Task<InsertResult> InsertCallsAsync(IReadOnlyList<CallRecord> calls, CancellationToken ct);

    Task<InsertResult> InsertMessagesAsync(IReadOnlyList<RestoreMessage> messages, CancellationToken ct);

    /// <summary>Makes the helper the default SMS app until the returned handle is disposed.</summary>
    Task<IAsyncDisposable> EnterMessagingWindowAsync(CancellationToken ct);
}
