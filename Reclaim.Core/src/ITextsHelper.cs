using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Reclaim.Core;

/// <summary>
/// Talks to the out-of-process texts helper over a loopback TCP connection
/// using a simple length-prefixed JSON protocol: every frame is a 4-byte
/// big-endian length followed by that many bytes of UTF-8 JSON (a request
/// object or a reply object).
/// </summary>
public interface ITextsHelper : System.IAsyncDisposable
{
    /// <summary>
    /// Probes the helper's read-only capabilities (root/mkdir/rm) - the
    /// Messages Recovery screen shows a banner when root is unavailable.
    /// </summary>
    Task<HelperStatus> HelloAsync(CancellationToken ct);

    /// <summary>Conversation thread list, newest first.</summary>
    Task<IReadOnlyList<TextThread>> ThreadsAsync(CancellationToken ct);

    /// <summary>
    /// Messages of one thread, or - when <paramref name="threadId"/> is 0 - a
    /// bulk fetch of every conversation message across all threads (used by the
    /// content index); oldest first either way.
    /// </summary>
    Task<IReadOnlyList<TextMessage>> MessagesAsync(long threadId, CancellationToken ct);

    /// <summary>An MMS attachment's raw bytes: image preview or save-to-PC.</summary>
    Task<TextPartData> PartAsync(long partId, CancellationToken ct);

    /// <summary>Deletes conversation messages.</summary>
    Task<DeleteOutcome> DeleteAsync(IReadOnlyList<TextMessage> messages, CancellationToken ct);
}
