/*
 * Holds a built-in map from key identifiers to PEM-encoded public keys, and gives callers their
 * own editable copy of that map.
 */
using Microsoft.Extensions.Configuration;

namespace SAP_AddOns_WebApp.Services;

public static class UpdateKeys
{
    public static readonly IReadOnlyDictionary<string, string> Production =
        new Dictionary<string, string>
        {
            ["u2026a"] = "-----BEGIN PUBLIC KEY-----\n" +
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETF9vEASo4A7VJHFRCBwqIigFP55e\n" +
                "TVXtAraMy9++mgBV6VC6ZNj+ohnIME6YTbTqeAbA7pKTKL4+SVJpyeWAXA==\n" +
                "-----END PUBLIC KEY-----",
        };

    public static Dictionary<string, string> Trusted(IConfiguration configuration)
    {
        // Copies the entries into a new dictionary that matches keys ordinally and
        // case-sensitively, so changes a caller makes never reach Production.
        return new Dictionary<string, string>(Production, StringComparer.Ordinal);
    }
}
