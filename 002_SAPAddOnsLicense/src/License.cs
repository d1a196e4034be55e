/*
 * Signs and verifies license payloads and host challenge messages with ECDSA over SHA-256.
 * LicenseSigner serializes a payload to UTF-8 JSON with the shared options, signs those exact
 * bytes, and wraps both, base64url-encoded, in a SignedLicense with a key id. LicenseVerifier
 * loads public keys by id and reverses the steps: it decodes, checks the signature against the
 * decoded bytes, and only then deserializes the payload. LicenseHello builds the message that both
 * the signing and the checking side must produce identically for a host and nonce. The enums and
 * string constants name the error, block and status codes.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SAP_AddOns_License;

public sealed record SignedLicense(
    string Kid,
    string Payload,
    string Sig);

public enum ReleaseVerifyError { BadFormat, UnknownKey, BadSignature, NewerFormat }

public enum LicenseVerifyError { BadFormat, UnknownKey, BadSignature, NewerVersion }

public enum PackageProblem { None, NotOurs, Unreadable, Broken, TooLarge }

public static class LicenseJson
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively, and null properties
    /// are left out on write, so signed payload bytes never contain null fields.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

public static class LicenseSigner
{
    public static SignedLicense Sign(LicensePayload payload, ECDsa key, string kid)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, LicenseJson.Options);
        // P1363 gives a raw fixed-length r||s signature (64 bytes on P-256), the same format that
        // Verify and VerifyHello pass to VerifyData.
        var sig = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The signature covers the serialized bytes, and the verifier checks it against the
        // decoded bytes, so the payload never has to be reserialized to match.
        return new SignedLicense(kid, Base64Url.EncodeToString(bytes), Base64Url.EncodeToString(sig));
    }

    public static (string PrivatePem, string PublicPem) NewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportECPrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    public static string PublicPem(ECDsa key) => key.ExportSubjectPublicKeyInfoPem();
}

public sealed class LicenseVerifier
{
    /// <summary>
    /// Ordinal comparison makes key ids case-sensitive, so "k1" and "K1" are different keys.
    /// </summary>
    private readonly Dictionary<string, ECDsa> _keys = new(StringComparer.Ordinal);

    public LicenseVerifier(IReadOnlyDictionary<string, string> publicKeysPem)
    {
        foreach (var (kid, pem) in publicKeysPem)
        {
            var ecdsa = ECDsa.Create();
            // The curve comes from the imported PEM, so a key exported by LicenseSigner.NewKeyPair
            // loads as P-256.
            ecdsa.ImportFromPem(pem.AsSpan());
            _keys[kid] = ecdsa;
        }
    }

    public LicenseVerification Verify(string json)
    {
        SignedLicense? signed;
        // Blank input and malformed JSON both become null, which the other overload reports as
        // BadFormat instead of throwing.
        try { signed = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<SignedLicense>(json, LicenseJson.Options); }
        catch (JsonException) { signed = null; }
        return Verify(signed);
    }

    public LicenseVerification Verify(SignedLicense? signed)
    {
        if (signed is null || string.IsNullOrEmpty(signed.Kid) || string.IsNullOrEmpty(signed.Payload) || string.IsNullOrEmpty(signed.Sig))
            return new LicenseVerification(null, LicenseVerifyError.BadFormat);
        if (!_keys.TryGetValue(signed.Kid, out var key))
            return new LicenseVerification(null, LicenseVerifyError.UnknownKey);

        byte[] payloadBytes, sigBytes;
        try
        {
            payloadBytes = Base64Url.DecodeFromChars(signed.Payload.AsSpan());
            sigBytes = Base64Url.DecodeFromChars(signed.Sig.AsSpan());
        }
        catch (FormatException) { return new LicenseVerification(null, LicenseVerifyError.BadFormat); }

        // The signature is checked before the payload JSON is parsed, so unsigned bytes never
        // reach the deserializer.
        if (!key.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return new LicenseVerification(null, LicenseVerifyError.BadSignature);

        LicensePayload? payload;
        try { payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, LicenseJson.Options); }
        catch (JsonException) { return new LicenseVerification(null, LicenseVerifyError.BadFormat); }
        if (payload is null) return new LicenseVerification(null, LicenseVerifyError.BadFormat);
        // A payload with V above 1 fails as NewerVersion even though its signature is valid, while
        // V of 0 or 1 passes.
        if (payload.V > 1) return new LicenseVerification(null, LicenseVerifyError.NewerVersion);

        return new LicenseVerification(payload, null);
    }

    public bool VerifyHello(string? kid, string? host, string? nonce, string? sig)
    {
        // A missing kid or sig, or an unknown kid, returns false instead of throwing.
        if (kid is null || sig is null || !_keys.TryGetValue(kid, out var key)) return false;
        byte[] sigBytes;
        try { sigBytes = Base64Url.DecodeFromChars(sig.AsSpan()); }
        catch (FormatException) { return false; }
        // Message normalizes the host, so " Srv01 " and "srv01" verify against the same signature.
        return key.VerifyData(LicenseHello.Message(host!, nonce!), sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}

public static class LicenseHello
{
    /// <summary>
    /// The message is a fixed prefix line, then the trimmed lower-case host, then the nonce, joined
    /// by newlines.
    /// </summary>
    public static byte[] Message(string host, string nonce) =>
        Encoding.UTF8.GetBytes("sapaddons-license-hello\n" + host.Trim().ToLowerInvariant() + "\n" + nonce);

    /// <summary>
    /// Accepts 16 to 128 characters drawn only from ASCII letters, digits, '-' and '_'. A
    /// 15-character nonce fails, and so does one containing a '.'.
    /// </summary>
    public static bool ValidNonce(string? nonce) =>
        nonce is not null && nonce.Length is >= 16 and <= 128 &&
        nonce.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    public static string Sign(ECDsa key, string host, string nonce) =>
        Base64Url.EncodeToString(key.SignData(Message(host, nonce), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
}

public sealed record LicenseVerification(LicensePayload? Payload, LicenseVerifyError? Error)
{
    /// <summary>
    /// Ok depends only on Payload, and Verify sets a payload only together with a null error.
    /// </summary>
    public bool Ok => Payload is not null;
}

public static class LicenseErrors
{
    public const string BadRequest = "bad_request";
    public const string BadCode = "bad_code";
    public const string CodeNotFound = "code_not_found";
    public const string CodeActivationExpired = "code_activation_expired";
    public const string InUseElsewhere = "in_use_elsewhere";
    public const string TooManyMoves = "too_many_moves";
    public const string TrialDeviceUsed = "trial_device_used";
    public const string WrongHost = "wrong_host";
    public const string LicenseBlocked = "license_blocked";
    public const string UnknownActivation = "unknown_activation";
    public const string TooManyAttempts = "too_many_attempts";
    public const string NoSuchRelease = "no_such_release";
}

public enum LicenseBlock { None, TrialEnded, Expired, Suspended, Revoked, Replaced, OfflineOver, ClockBack }
public enum LicenseWarning { None, Expiring, NotChecked }
public enum LicenseFileKind { None, Request, License }

public static class LicenseFileErrors
{
    public const string Empty = "empty";
    public const string NoBlock = "no_block";
    public const string Cut = "cut";
    public const string Broken = "broken";
}

public enum LicenseCodeError { Empty, BadCharacters, WrongLength, CheckFailed }

public static class LicenseStatuses
{
    public const string Active = "active";
    public const string Expired = "expired";
    public const string Suspended = "suspended";
    public const string Revoked = "revoked";
    public const string Replaced = "replaced";
}
