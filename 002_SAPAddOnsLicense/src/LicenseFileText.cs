using System.Buffers.Text;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SAP_AddOns_License;

/// <summary>What was read from a request/license block — function-style result instead of exceptions.</summary>
public sealed record LicenseFileRead(
    LicenseFileKind Kind,
    LicenseFileRequest? Request,
    SignedLicense? License,
    string? Error)
{
    /// <summary>True when a request or license block was found and valid.</summary>
    public bool Ok => Error is null;
}

/// <summary>
/// The request/license file text. Machine-written, human-framed, mail-safe.
/// Stays clear of rules that most often break email: a body line that starts with "From ",
/// "<" / ">" (misread as a quote or tag), "---", "*", ".". Hence the framed block rather than a
/// bare blob, standard 64-character lines, and no leading url/token=.
/// The reader also recognises the older block labels, so old files keep working.
/// </summary>
public static class LicenseFileText
{
    public const string RequestLabel = "VERIMPORT REQUEST";
    public const string LicenseLabel = "VERIMPORT LICENSE";

    public const string OldRequestLabel = "SAP ADDONS REQUEST";
    public const string OldLicenseLabel = "SAP ADDONS LICENSE";

    private const int LineLength = 64;

    /// <summary>The request file, framed.</summary>
    public static string WriteRequest(LicenseFileRequest request)
    {
        string[] header =
        [
            "Verimport – YÊU CẦU KÍCH HOẠT BẰNG FILE",
            $"Máy: {request.MachineName} · Tạo lúc: {Vietnam(request.CreatedAt, "HH:mm dd/MM/yyyy")} · Verimport {request.AppVersion}",
            "Gửi file này cho nhà cung cấp Verimport. File có mã license của bạn; không có dữ liệu SAP, user hay mật khẩu.",
        ];
        return Block(header, RequestLabel, JsonSerializer.SerializeToUtf8Bytes(request, LicenseJson.Options));
    }

    /// <summary>The license file, framed.</summary>
    public static string WriteLicense(SignedLicense licence, LicensePayload payload, string machineName)
    {
        string[] header =
        [
            "Verimport – GIẤY PHÉP (KÍCH HOẠT BẰNG FILE)",
            $"Cấp cho: {payload.Customer} · Máy: {machineName} · Hết hạn: cuối ngày {Day(payload.ExpiresAt)}",
            "Nhập file này ở màn Kích hoạt hoặc Setting → License trên máy chủ. Không sửa nội dung file.",
        ];
        return Block(header, LicenseLabel, JsonSerializer.SerializeToUtf8Bytes(licence, LicenseJson.Options));
    }

    /// <summary>File name suggestion.</summary>
    public static string RequestFileName(string machineName, DateTimeOffset createdAt) =>
        $"Verimport-yeu-cau-{Safe(machineName)}-{Vietnam(createdAt, "yyyyMMdd")}.txt";

    public static string LicenseFileName(string machineName, DateTimeOffset expiresAt) =>
        $"Verimport-giay-phep-{Safe(machineName)}-het-han-{LicenseRules.VietnamDate(expiresAt).ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.txt";

    /// <summary>
    /// Read back what a file holds, or tell why it does not. The block type decides which of the
    /// two it can be; quotation marks (> ...) and mail/forum wrapping are ignored.
    /// </summary>
    public static LicenseFileRead Read(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new LicenseFileRead(LicenseFileKind.None, null, null, "empty");
        }

        // CR/LF pairs and lone CRs are both folded to LF so files saved on any platform split the
        // same way; every line is then trimmed and stripped of leading '>' marks before the frame
        // markers are matched.
        List<string> lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(Unquote).ToList();
        // The new and old license labels are tried before the request labels, so a text that holds
        // both kinds of block reads as a license.
        foreach ((string label, LicenseFileKind kind) in new (string, LicenseFileKind)[]
        {
            (LicenseLabel, LicenseFileKind.License),
            (OldLicenseLabel, LicenseFileKind.License),
            (RequestLabel, LicenseFileKind.Request),
            (OldRequestLabel, LicenseFileKind.Request),
        })
        {
            int start = lines.FindIndex(l => l == "-----BEGIN " + label + "-----");
            if (start < 0)
            {
                continue;
            }

            // The END marker is searched only after its BEGIN; a BEGIN with no matching END
            // reports "cut" at once, and the labels further down the list are not tried.
            int end = lines.FindIndex(start + 1, l => l == "-----END " + label + "-----");
            if (end < 0)
            {
                return new LicenseFileRead(kind, null, null, "cut");
            }

            // The lines between the markers are joined and all whitespace is dropped, so a block
            // rewrapped at any width by mail or a forum still decodes.
            string b64 = new string(string.Concat(lines.Skip(start + 1).Take(end - start - 1))
                .Where(c => !char.IsWhiteSpace(c)).ToArray());
            try
            {
                byte[] json = Base64Url.DecodeFromChars(b64.AsSpan());
                if (kind == LicenseFileKind.License)
                {
                    SignedLicense? license = JsonSerializer.Deserialize<SignedLicense>(json, LicenseJson.Options);
                    // A license counts as readable only when kid, payload and sig are all
                    // non-empty; the signature itself is not checked here.
                    bool sane = license is not null && license.Kid is { Length: > 0 }
                        && license.Payload is { Length: > 0 } && license.Sig is { Length: > 0 };

                    return sane ? new LicenseFileRead(kind, null, license, null) : new LicenseFileRead(kind, null, null, "broken");
                }

                LicenseFileRequest? request = JsonSerializer.Deserialize<LicenseFileRequest>(json, LicenseJson.Options);
                // A request needs type "request", version 1 or lower, and a non-empty code and
                // machine key; anything else reads as "broken".
                bool ok = request is { Type: "request", V: <= 1, Code.Length: > 0, MachineKey.Length: > 0 };
                return ok ? new LicenseFileRead(kind, request, null, null) : new LicenseFileRead(kind, null, null, "broken");
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
                return new LicenseFileRead(kind, null, null, "broken");
            }
        }

        // Reached only when no BEGIN marker for any known label was found.
        return new LicenseFileRead(LicenseFileKind.None, null, null, "no_block");
    }

    private static string Block(string[] header, string label, byte[] content)
    {
        // Base64url: no '+' '/' '=' (those rewrite easily when pasted); '-' and '_' copy fine.
        string b64 = Base64Url.EncodeToString(content);
        StringBuilder builder = new StringBuilder();
        foreach (string line in header)
        {
            // Lines are always written with CRLF; the reader accepts CRLF, CR or LF.
            builder.Append(line).Append("\r\n");
        }

        builder.Append("-----BEGIN ").Append(label).Append("-----\r\n");
        // Cuts the text into 64-character lines with a shorter last line, e.g. 150 characters give
        // lines of 64, 64 and 22.
        for (int i = 0; i < b64.Length; i += LineLength)
        {
            builder.Append(b64, i, Math.Min(LineLength, b64.Length - i)).Append("\r\n");
        }

        return builder.Append("-----END ").Append(label).Append("-----\r\n").ToString();
    }

    /// <summary>Peel the quote marks a mail client puts in front.</summary>
    private static string Unquote(string line)
    {
        string s = line.Trim();
        // Removes nested quote levels such as "> > ", which is why a forwarded reply still matches
        // the markers.
        while (s.StartsWith('>'))
        {
            s = s[1..].TrimStart();
        }

        return s;
    }

    private static string Vietnam(DateTimeOffset at, string format) =>
        at.ToOffset(LicenseRules.VietnamOffset).ToString(format, CultureInfo.InvariantCulture);

    private static string Day(DateTimeOffset at) =>
        LicenseRules.VietnamDate(at).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    private static string Safe(string name)
    {
        // Every character other than an ASCII letter, digit, '-' or '_' becomes '-', and the ends
        // are trimmed of '-'; e.g. "Máy chủ 1" turns into "M-y-ch--1".
        string safe = new string((name ?? string.Empty).Trim().Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray())
            .Trim('-');
        // An empty result falls back to "may"; longer names are cut to 40 characters.
        return safe.Length == 0 ? "may" : safe[..Math.Min(40, safe.Length)];
    }
}
