using Microsoft.Extensions.Configuration;

namespace SAP_AddOns_WebApp.Services;

public static class LicenseKeys
{
    /// <summary>
    /// Key identifiers map to PEM-encoded public keys of the licence issuer. This source carries no
    /// issuer key, so no signed licence, licence file or server hello verifies: every licence reads
    /// as "untrusted" and the licence gate stays closed.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Production = new Dictionary<string, string>();

    /// <summary>
    /// Returns a new copy with ordinal key comparison. Only the built-in keys are trusted: nothing is
    /// read from configuration or from files beside the program, so a key placed there is never
    /// trusted.
    /// </summary>
    public static Dictionary<string, string> Trusted(IConfiguration configuration, string contentRoot)
    {
        return new Dictionary<string, string>(Production, StringComparer.Ordinal);
    }
}
