namespace Syvalix.Licensing;

/// <summary>
/// Overall state of the licence as far as this app can tell.
/// Only Active lets the app run; every other state carries a message meant for the user.
/// </summary>
public enum LicenseState
{
    /// <summary>No license file on this machine yet — ask for a key.</summary>
    Unlicensed,
    /// <summary>Good license. App runs.</summary>
    Active,
    /// <summary>Signed but past its expiry.</summary>
    Expired,
    /// <summary>Server says the license is no longer active (revoked, refunded or superseded).</summary>
    Revoked,
    /// <summary>License exists but is tied to a different computer.</summary>
    WrongMachine,
    /// <summary>File won't verify against the embedded public key — tampered or wrong product.</summary>
    Invalid,
}
