/*
 * Maps the licence JSON onto a record using System.Text.Json property names, with init-only
 * properties filled in during deserialization. String and list properties start initialized, so a
 * key missing from the JSON leaves an empty value instead of null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Syvalix.Licensing
{
    /// <summary>
    /// The licence claims as stored in the licence JSON.
    /// </summary>
    public sealed record LicensePayload
    {
        [JsonPropertyName("v")]            public int Version { get; init; }
        [JsonPropertyName("lic")]          public string LicenseId { get; init; } = "";
        [JsonPropertyName("product")]      public string Product { get; init; } = "";
        [JsonPropertyName("email")]        public string Email { get; init; } = "";
        [JsonPropertyName("keyHint")]      public string KeyHint { get; init; } = "";
        /// <summary>
        /// Edition falls back to "lifetime" when the JSON omits the key.
        /// </summary>
        [JsonPropertyName("edition")]      public string Edition { get; init; } = "lifetime";

        [JsonPropertyName("machine")]      public string Machine { get; init; } = "";
        [JsonPropertyName("machinesUsed")] public int MachinesUsed { get; init; }
        [JsonPropertyName("maxMachines")]  public int MaxMachines { get; init; }

        /// <summary>
        /// LicenseStatus.PhonesUsed counts this list, so an absent key gives zero devices rather
        /// than a null reference.
        /// </summary>
        [JsonPropertyName("phones")] public List<string> Phones { get; init; } = new();

        [JsonPropertyName("phoneLabels")] public List<string> PhoneLabels { get; init; } = new();

        [JsonPropertyName("maxPhones")]    public int MaxPhones { get; init; }
        [JsonPropertyName("status")]       public string Status { get; init; } = "";
        /// <summary>
        /// These three timestamps are stored as raw numbers, and this record never converts or
        /// compares them.
        /// </summary>
        [JsonPropertyName("issued")]       public long Issued { get; init; }
        [JsonPropertyName("refreshAfter")] public long RefreshAfter { get; init; }
        [JsonPropertyName("expires")]      public long Expires { get; init; }
    }
}
