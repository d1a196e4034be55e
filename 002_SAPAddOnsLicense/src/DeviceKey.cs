/*
 * Derives device keys as lowercase SHA-256 hex of a tagged, trimmed, upper-cased identifier, and
 * checks raw hardware IDs and finished keys.
 */
using System.Security.Cryptography;
using System.Text;

namespace SAP_AddOns_License;

public static class DeviceKey
{
    public const string Machine = "machine", Hardware = "hardware";

    /// <summary>
    /// Putting the kind in the input gives machine and hardware hashes of one raw value different
    /// keys.
    /// </summary>
    public static string Hash(string kind, string raw) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("SAP AddOns|" + kind + "|" + raw.Trim().ToUpperInvariant())));

    public static bool IsUsableHardwareId(string raw)
    {
        var value = (raw ?? "").Trim().Replace("-", "").ToUpperInvariant();
        if (value.Length < 16) return false;
        if (value.All(c => c == '0') || value.All(c => c == 'F')) return false;
        return value != "03000200040005000006000700080009";
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form Hash produces.
    /// </summary>
    public static bool IsKey(string value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
