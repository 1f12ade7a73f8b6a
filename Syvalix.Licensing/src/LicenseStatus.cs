namespace Syvalix.Licensing
{
    /// <summary>Result of a licence check: the state, the licence (if any) and a message for the user.</summary>
    public sealed record LicenseStatus(LicenseState State, LicensePayload? License, string Message)
    {
        /// <summary>True when the licence is active and present.</summary>
        public bool IsActive => State == LicenseState.Active && License is not null;

        /// <summary>Number of devices registered on the licence.</summary>
        public int PhonesUsed => License?.Phones.Count ?? 0;

        /// <summary>Maximum number of devices allowed by the licence.</summary>
        public int MaxPhones => License?.MaxPhones ?? 0;
    }
}
