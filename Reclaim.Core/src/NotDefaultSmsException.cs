namespace Reclaim.Core;

/// Raised when the helper cannot claim Messages' default-app role; deleting is refused rather
/// than half-working.
public sealed class NotDefaultSmsException : System.IO.IOException
{
    /// <summary>
    /// Derives from IOException, so existing IOException handlers, such as the one in DeleteWindow,
    /// also catch it.
    /// </summary>
    public NotDefaultSmsException()
        : base("The helper is not the phone's default messaging app, so messages can't be deleted yet.") { }
}
