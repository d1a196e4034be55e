/*
 * Generates, checks and parses 20-character license codes, and holds the records for license
 * errors and offline license-file requests. A code is 19 random characters from Alphabet plus one
 * check character computed by CheckChar. Generate and Parse both produce the hyphenated form
 * through Format. Parse returns a LicenseCodeParse, and Describe turns its error into a user
 * message.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SAP_AddOns_License
{

/// <summary>
/// Only Error and Message are required; the other properties are optional details set with init.
/// </summary>
public sealed record LicenseError(string Error, string Message)
{
    public string? MachineName { get; init; }

    public DateTimeOffset? LastSeenAt { get; init; }

    public DateTimeOffset? IssuedAt { get; init; }

    public DateTimeOffset? ActivateBy { get; init; }

    public string? Edition { get; init; }

    public string? Status { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public int? RetryAfterSeconds { get; init; }
}

public static partial class LicenseCode
{
    public const string Alphabet = "23456789BCFGHJKMNPQRSTVXZ";

    public const int Length = 20;

    public const int HintLength = 5;

    /// <summary>
    /// Holds one weight per body position, 19 in all; CheckChar indexes it by position.
    /// </summary>
    private static readonly global::System.Int32[] Weights = new[]
    {
        1, 2, 3, 4, 6, 7, 8, 9, 11, 12, 13, 14, 16, 17, 18, 19, 21, 22, 23
    };

    /// <summary>
    /// The match is not anchored, so a code embedded in surrounding text is still found; each group
    /// may be followed by any run of whitespace or hyphens.
    /// </summary>
    [global::System.Text.RegularExpressions.GeneratedRegex("([23456789BCFGHJKMNPQRSTVXZ]{5})[\\s-]*([23456789BCFGHJKMNPQRSTVXZ]{5})[\\s-]*([23456789BCFGHJKMNPQRSTVXZ]{5})[\\s-]*([23456789BCFGHJKMNPQRSTVXZ]{5})")]
    private static partial global::System.Text.RegularExpressions.Regex Groups();

    /// <summary>
    /// Sums each character's alphabet index times its position weight, then takes that sum mod 25
    /// to pick the check character. For example, "3" followed by eighteen "2"s gives 1*1 = 1, so
    /// the check character is Alphabet[1] = '3'. It throws on a wrong length or on a character
    /// outside Alphabet.
    /// </summary>
    public static char CheckChar(global::System.ReadOnlySpan<char> body)
    {
        if (body.Length != 19)
        {
            throw new global::System.ArgumentException("Cần đúng 19 ký tự.", "body");
        }
        int sum = 0;
        for (int i = 0; i < body.Length; i++)
        {
            int index = Alphabet.IndexOf(body[i]);
            if (index < 0)
            {
                throw new global::System.ArgumentException($"Ký tự '{body[i]}' không có trong bảng ký tự.", "body");
            }
            sum += Weights[i] * index;
        }
        return Alphabet[sum % Alphabet.Length];
    }

    public static string Generate()
    {
        // Alphabet.Length is passed as the exclusive upper bound, so every index drawn is valid.
        global::System.Span<char> span = stackalloc char[20];
        for (int i = 0; i < 19; i++)
        {
            span[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        span[19] = CheckChar(span.Slice(0, 19));
        return Format(new string(span));
    }

    /// <summary>
    /// Needs at least 20 characters; it returns the first 20 as four groups of 5 joined by hyphens.
    /// </summary>
    public static string Format(string body)
    {
        return string.Join('-', global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Range(0, 4), (int i) => body.Substring(i * 5, 5)));
    }

    /// <summary>
    /// Drops hyphens and returns the last 5 characters; input shorter than 5 throws.
    /// </summary>
    public static string Hint(string code)
    {
        string compact = code.Replace("-", "");
        return compact.Substring(compact.Length - 5);
    }

    /// <summary>
    /// Hashes the uppercased code with hyphens removed, so "abcde-..." and "ABCDE..." hash alike;
    /// the result is lowercase hex SHA-256.
    /// </summary>
    public static string Hash(string code)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(code.Replace("-", "").ToUpperInvariant())));
    }

    public static LicenseCodeParse Parse(string input)
    {
        // A null input is treated as empty, so it ends in the Empty error rather than throwing.
        string normalized = (input ?? "").ToUpperInvariant();
        global::System.Text.RegularExpressions.Match match = Groups().Match(normalized);
        if (match.Success)
        {
            string body = match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value + match.Groups[4].Value;
            // Compares the recomputed check character with the 20th character.
            if (CheckChar(body.AsSpan(0, 19)) != body[body.Length - 1])
            {
                return new LicenseCodeParse(null, LicenseCodeError.CheckFailed, global::System.Array.Empty<char>(), 20);
            }
            return new LicenseCodeParse(Format(body), null, global::System.Array.Empty<char>(), 20);
        }
        // The fallback only classifies why the match failed. It strips whitespace and hyphens,
        // then tests in order for an empty result, characters outside Alphabet, and then length.
        string compact = new string(global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Where(normalized, (char c) => !char.IsWhiteSpace(c) && c != '-')));
        if (compact.Length == 0)
        {
            return new LicenseCodeParse(null, LicenseCodeError.Empty, global::System.Array.Empty<char>(), 0);
        }
        // Distinct keeps each bad character once, in first-seen order, for the message.
        char[] badCharacters = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Distinct(global::System.Linq.Enumerable.Where(compact, (char c) => !Alphabet.Contains(c))));
        if (badCharacters.Length != 0)
        {
            return new LicenseCodeParse(null, LicenseCodeError.BadCharacters, badCharacters, compact.Length);
        }
        if (compact.Length == 20)
        {
            return new LicenseCodeParse(null, LicenseCodeError.CheckFailed, global::System.Array.Empty<char>(), 20);
        }
        return new LicenseCodeParse(null, LicenseCodeError.WrongLength, global::System.Array.Empty<char>(), compact.Length);
    }

    /// <summary>
    /// Returns an empty string when there is no error; CheckFailed falls through to the last
    /// message.
    /// </summary>
    public static string Describe(LicenseCodeParse parse)
    {
        global::System.Nullable<LicenseCodeError> error = parse.Error;
        if (error.HasValue)
        {
            switch (error.GetValueOrDefault())
            {
            case LicenseCodeError.Empty:
                return "Nhập mã license.";
            case LicenseCodeError.BadCharacters:
                return "Mã có ký tự không dùng trong mã license: " + string.Join(", ", parse.BadCharacters) + ". Mã license không có chữ A, D, E, I, L, O, U, W, Y và số 0, 1 — có thể bộ gõ tiếng Việt đã đổi chữ. Dán mã từ email.";
            case LicenseCodeError.WrongLength:
                return $"Mã license có {20} ký tự (4 nhóm 5 ký tự); bạn đã nhập {parse.Length} ký tự.";
            }
            return "Mã chưa đúng: có ký tự gõ nhầm. Kiểm tra lại từng ký tự, hoặc dán mã từ email.";
        }
        return "";
    }
}

/// <summary>
/// Length is 20 when the regex matched, otherwise the stripped input's length (0 when empty).
/// </summary>
public sealed record LicenseCodeParse(string? Code, LicenseCodeError? Error, IReadOnlyList<char> BadCharacters, int Length)
{
    public bool Ok => !(Code == null);
}

/// <summary>
/// Defaults mark the request as version 1 of type "request"; HardwareKey is the only optional
/// field.
/// </summary>
public sealed record LicenseFileRequest
{
    public const int CurrentVersion = 1;

    public const string RequestType = "request";

    public int V { get; init; } = CurrentVersion;

    public string Type { get; init; } = RequestType;

    public string Code { get; init; } = "";

    public string MachineKey { get; init; } = "";

    public string? HardwareKey { get; init; }

    public string InstallId { get; init; } = "";

    public string MachineName { get; init; } = "";

    public string Host { get; init; } = "";

    public string AppVersion { get; init; } = "";

    public string Os { get; init; } = "";

    public DateTimeOffset CreatedAt { get; init; }
}

}
