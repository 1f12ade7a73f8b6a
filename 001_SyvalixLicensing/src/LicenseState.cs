namespace Syvalix.Licensing
{
    /// <summary>Overall state of the licence as far as this app can tell.</summary>
    public enum LicenseState
    {
        /// <summary>No licence file found.</summary>
        NotLicensed,

        /// <summary>Valid licence.</summary>
        Active,

        /// <summary>Licence exists but can no longer be trusted until it is reapproved online.</summary>
        NeedsReapproval,

        /// <summary>Licence revoked/refunded/superseded.</summary>
        Revoked,
    }
}
