using System;

namespace Syvalix.Licensing
{
    /// <summary>Identity + transport for a licensed product.</summary>
    /// <param name="ProductId">The slug configured in licence-service (and encoded into every licence).</param>
    /// <param name="DisplayName">Shown in the UI and prefilled into a key request.</param>
    /// <param name="ServerUrl">Base URL of the deployed licence-service, e.g. "https://licence.example".</param>
    /// <param name="PublicKeyPem">The matching RSA *public* key, PEM (-----BEGIN PUBLIC KEY-----…). The private key stays on the server.</param>
    /// <param name="StorageFolder">Per-user folder for the licence file.</param>
    public sealed record LicenseProduct(
        string ProductId,
        string DisplayName,
        string ServerUrl,
        string PublicKeyPem,
        string StorageFolder)
    {
        /// <summary>Public checkout page for this product on the licence server.</summary>
        public string CheckoutUrl => ServerUrl.TrimEnd('/') + "/checkout.php?product=" + Uri.EscapeDataString(ProductId);

        /// <summary>Public self-service account page ("Manage your licence") on the licence server.</summary>
        public string AccountUrl => ServerUrl.TrimEnd('/') + "/account.php";
    }
}
