using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace SAP_AddOns_License;

// ════════════════════════════════════════════════════════════════════
//  LicenseEvaluation
// ════════════════════════════════════════════════════════════════════
// Result of a licensing decision: the block, the soft warning, the days
// left and the offline cutoff.

/// <summary>The licensing state, with both the block and the warning carried.</summary>
public sealed record LicenseEvaluation(
    LicenseBlock Block,
    LicenseWarning Warning,
    int DaysLeft,
    DateTimeOffset OfflineUntil)
{
    /// <summary>True whenever a block is set.</summary>
    public bool Blocked => Block != LicenseBlock.None;
}

// ════════════════════════════════════════════════════════════════════
//  ReleaseManifest
// ════════════════════════════════════════════════════════════════════
// The signed *release* manifest for the self-update channel
// (sapaddons-release): which files exist, their SHA-256 + size, and the
// release notes. The hashes are covered by the ECDSA signature.

public sealed record ReleaseNote(string Version, string Date, List<string> Items);

public sealed record ReleaseFile(string Path, long Size, string Sha256);

public sealed record ReleaseManifest
{
    public const string KindName = "sapaddons-release";
    public const int CurrentFormat = 1;

    public string Kind { get; init; } = KindName;
    public int V { get; init; } = CurrentFormat;
    public string Version { get; init; } = "";
    public string Date { get; init; } = "";
    public List<ReleaseNote> Notes { get; init; } = [];
    public List<ReleaseFile> Files { get; init; } = [];
}

/// <summary>A manifest signed with a key id; payload and signature are base64url.</summary>
public sealed record SignedRelease(string Kid, string Payload, string Sig);

// ════════════════════════════════════════════════════════════════════
//  ReleaseSigner
// ════════════════════════════════════════════════════════════════════
// Signing side of the release channel. The payload bytes are signed verbatim
// and then embedded as base64url, so the checker can verify the exact inner
// bytes — no canonical-form risk.

public static class ReleaseSigner
{
    /// <summary>Sign serialized manifest bytes with the release key.</summary>
    public static SignedRelease Sign(ReleaseManifest manifest, ECDsa key, string kid)
    {
        // The exact serialized bytes are what get signed and then embedded, so the verifier checks
        // these bytes and never a re-serialized form.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(manifest, LicenseJson.Options);
        byte[] sig = key.SignData(payload, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new SignedRelease(kid,
            Base64Url.EncodeToString(payload),
            Base64Url.EncodeToString(sig));
    }

    public static string ToJson(SignedRelease signed) =>
        JsonSerializer.Serialize(signed, LicenseJson.Options);
}

// ════════════════════════════════════════════════════════════════════
//  ReleaseVerification
// ════════════════════════════════════════════════════════════════════
// Verifies a signed release. The manifest travels as base64url-encoded bytes
// in Payload. A manifest from a NEWER app (v too high) is refused as such,
// not misreported as bad.

public sealed record ReleaseVerification(
    ReleaseManifest? Manifest,
    ReleaseVerifyError? Error,
    SignedRelease? Signed = null)
{
    /// <summary>
    /// Ok is true only on full success, since every failure path returns a null manifest.
    /// </summary>
    public bool Ok => Manifest != null;
}

public sealed class ReleaseVerifier
{
    private readonly Dictionary<string, ECDsa> _keys =
        new(StringComparer.Ordinal);

    public ReleaseVerifier(IReadOnlyDictionary<string, string> publicKeysPem)
    {
        foreach (var (kid, pem) in publicKeysPem)
        {
            // Each key id gets its own ECDsa instance, which is held for the verifier's lifetime.
            var key = ECDsa.Create();
            key.ImportFromPem(pem);
            _keys[kid] = key;
        }
    }

    public ReleaseVerification Verify(string json)
    {
        SignedRelease? signed;
        try
        {
            signed = string.IsNullOrWhiteSpace(json) ? null
                : JsonSerializer.Deserialize<SignedRelease>(json, LicenseJson.Options);
        }
        catch (JsonException) { signed = null; }
        return Verify(signed);
    }

    public ReleaseVerification Verify(SignedRelease? signed)
    {
        // Empty or missing fields are refused before the key lookup, so an empty kid reports
        // BadFormat rather than UnknownKey.
        if (signed == null || signed.Kid is not { Length: > 0 }
            || signed.Payload is not { Length: > 0 }
            || signed.Sig is not { Length: > 0 })
            return new ReleaseVerification(null, ReleaseVerifyError.BadFormat);

        // The kid is resolved before anything is decoded; matching is ordinal, so case differences
        // make it unknown.
        if (!_keys.TryGetValue(signed.Kid, out var key))
            return new ReleaseVerification(null, ReleaseVerifyError.UnknownKey);

        byte[] payloadBytes, sig;
        try
        {
            // Malformed base64url in either field surfaces as FormatException and maps to
            // BadFormat.
            payloadBytes = Base64Url.DecodeFromChars(signed.Payload.AsSpan());
            sig = Base64Url.DecodeFromChars(signed.Sig.AsSpan());
        }
        catch (FormatException)
        { return new ReleaseVerification(null, ReleaseVerifyError.BadFormat); }

        // The signature is checked over the decoded payload bytes before any JSON parsing, so only
        // signed bytes ever reach the manifest deserializer.
        if (!key.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256,
                            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return new ReleaseVerification(null, ReleaseVerifyError.BadSignature);

        ReleaseManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<ReleaseManifest>(payloadBytes, LicenseJson.Options); }
        catch (JsonException) { manifest = null; }

        // These field checks run before the format-version check, so a newer manifest that also
        // fails them reports BadFormat, not NewerFormat.
        if (manifest == null || manifest.Kind != ReleaseManifest.KindName
            || AppVersion.Parse(manifest.Version) is null
            || manifest.Files.Count == 0
            || manifest.Files.Any(f => !ReleasePackage.ValidPath(f.Path) || f.Size < 0
                                       || f.Sha256.Length != 64))
            return new ReleaseVerification(null, ReleaseVerifyError.BadFormat);

        // Format evolution: reject a newer manifest as *newer* rather than bad.
        if (manifest.V > ReleaseManifest.CurrentFormat)
            return new ReleaseVerification(null, ReleaseVerifyError.NewerFormat);

        return new ReleaseVerification(manifest, null, signed);
    }
}

// ════════════════════════════════════════════════════════════════════
//  AppVersion — numeric dotted versions (compare "10.0" vs "10.0.1")
// ════════════════════════════════════════════════════════════════════

public static class AppVersion
{
    /// <summary>Parse "major.minor[.build[.revision]]" into four parts, ignoring a
    /// "+" / "-" suffix; null if the text is not numeric-dotted.</summary>
    public static int[]? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only text before the first '+' or '-' counts, so "1.2.3-beta" parses as "1.2.3" and
        // compares equal to it.
        var main = text!.Trim().Split(['+', '-'])[0];
        var parts = main.Split('.');
        // There must be two to four parts, so a bare "10" is rejected; unused slots stay zero,
        // making "10.0" equal to "10.0.0".
        if (parts.Length is < 2 or > 4) return null;
        var v = new int[4];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out v[i]))
                return null;
        return v;
    }

    public static int Compare(string? a, string? b)
    {
        var va = Parse(a); var vb = Parse(b);
        // An unparseable version sorts below any parseable one, and two unparseable versions
        // compare equal: Compare("1.0", "x") is 1, Compare("x", "y") is 0.
        if (va == null || vb == null) return (va != null ? 1 : 0) - (vb != null ? 1 : 0);
        for (int i = 0; i < 4; i++)
            if (va[i] != vb[i]) return va[i].CompareTo(vb[i]);
        return 0;
    }
}
