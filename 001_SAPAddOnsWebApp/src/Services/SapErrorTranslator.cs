/*
 * Turns a raw Service Layer or DI API error string into a Vietnamese sentence for business users.
 * The text is tested against an ordered list of rules; the first matching rule supplies the
 * message, and if none match, a trimmed copy of the raw text from ShortSapMessage is used.
 * Translate then adds a location suffix from the first "[line: n]" marker and the first
 * "[TABLE.Field]" marker in the text. An optional callback can turn the field code into an
 * on-screen caption.
 */
using System.Text.RegularExpressions;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Chuyển lỗi kỹ thuật từ Service Layer / DI API thành câu cho người dùng nghiệp vụ.
/// </summary>
public static partial class SapErrorTranslator
{
    /// <summary>
    /// Order matters because Translate takes the first rule that matches. For example, text
    /// containing both "ItemCode" and "batch" gets the item-code message, because that rule comes
    /// before the batch/serial rule.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        new(Pattern("Uncommittable transaction"),
            "Quy tắc kiểm tra riêng trên database của công ty (TransactionNotification hoặc trigger) gặp lỗi khi lưu chứng từ, nên SAP đã hủy toàn bộ. Chứng từ chưa được tạo. Nhờ người phụ trách SAP kiểm tra code tùy chỉnh cho loại chứng từ này."),
        new(Pattern(@"negative (inventory|stock)|falls into negative|-10\b.*inventory|quantity.*exceeds.*(available|on hand)"),
            "Tồn kho không đủ: mặt hàng sẽ bị âm kho. Kiểm tra số lượng tồn tại kho của dòng hàng, hoặc cấu hình cho phép xuất âm."),
        new(Pattern(@"(period|posting period).*(lock|closed)|date deviates from permissible range|locked period"),
            "Ngày hạch toán nằm trong kỳ kế toán đã khóa hoặc ngoài khoảng ngày cho phép. Đổi ngày hạch toán hoặc nhờ kế toán mở kỳ."),
        new(Pattern(@"(business partner|BP).*(inactive|frozen|blocked)|(inactive|frozen).*(business partner|BP)"),
            "Khách hàng / nhà cung cấp đang bị khóa (Inactive) tại ngày chứng từ. Kích hoạt lại đối tác hoặc đổi ngày."),
        new(Pattern(@"item.*(inactive|frozen)|(inactive|frozen).*item"),
            "Mặt hàng đang bị khóa (Inactive) tại ngày chứng từ. Kích hoạt lại mặt hàng hoặc bỏ dòng này."),
        new(Pattern(@"OCRD|CardCode|business partner.*(not found|invalid|does not exist)|invalid BP"),
            "Mã khách hàng / nhà cung cấp không đúng hoặc không tồn tại trong công ty."),
        new(Pattern(@"OITM|ItemCode|item.*(not found|invalid|does not exist)"),
            "Mã hàng không đúng hoặc không tồn tại trong công ty."),
        new(Pattern(@"OWHS|WhsCode|WarehouseCode|warehouse.*(not found|invalid|does not exist)"),
            "Mã kho không đúng, không tồn tại hoặc mặt hàng chưa được khai báo ở kho này."),
        new(Pattern(@"VatGroup|TaxCode|tax code|OVTG|OSTC"),
            "Mã thuế không đúng hoặc không dùng được cho loại chứng từ này."),
        new(Pattern(@"batch|serial"),
            "Mặt hàng quản lý theo lô hoặc serial: cần chỉ định lô / số serial cho dòng hàng. Màn hình này chưa hỗ trợ nhập lô / serial."),
        new(Pattern(@"Illegal value entered|Invalid value|Value too long|value.*not valid"),
            "Có giá trị không hợp lệ: sai kiểu dữ liệu, quá dài hoặc không thuộc danh sách giá trị cho phép (thường gặp ở trường tùy chỉnh UDF)."),
        new(Pattern(@"currency|exchange rate|DocRate"),
            "Tiền tệ hoặc tỷ giá không hợp lệ. Kiểm tra loại tiền của đối tác và bảng tỷ giá ngày hạch toán."),
        new(Pattern(@"account.*(not found|invalid|inactive|locked)|AccountCode|OACT"),
            "Tài khoản kế toán không đúng, không tồn tại hoặc đang bị khóa."),
        new(Pattern(@"(No matching records found|-2028)"),
            "SAP không tìm thấy dữ liệu được tham chiếu (mã khách hàng, mặt hàng, kho, thuế…). Kiểm tra lại các mã trong chứng từ."),
        new(Pattern(@"(not authorized|no authorization|permission|authorization)"),
            "Tài khoản SAP dùng để import không có quyền tạo loại chứng từ này. Nhờ quản trị SAP cấp quyền."),
        new(Pattern(@"(session|login).*(expired|timeout|invalid)|Invalid session"),
            "Phiên đăng nhập SAP đã hết hạn. Chạy lại import cho các chứng từ chưa tạo."),
    ];

    /// <summary>
    /// Matches markers like "[line: 3]" in any letter case and captures the digits as group 1.
    /// </summary>
    [GeneratedRegex(@"\[line:\s*(\d+)\]", RegexOptions.IgnoreCase)]
    private static partial Regex LinePattern();

    /// <summary>
    /// Matches markers like "[RDR1.ItemCode]". The table part must be uppercase letters, digits or
    /// underscores, and group 1 captures only the field name, here "ItemCode".
    /// </summary>
    [GeneratedRegex(@"\[[A-Z0-9_]+\.([A-Za-z0-9_]+)\]")]
    private static partial Regex FieldPattern();

    /// <summary>
    /// Every rule pattern ignores case and culture. Each one is built once, when the static Rules
    /// array is initialised.
    /// </summary>
    private static Regex Pattern(string pattern)
        => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Câu thông báo cho người dùng.
    /// </summary>
    /// <param name="raw">Lỗi kỹ thuật từ API.</param>
    /// <param name="captionOf">
    /// Đổi mã cột SAP thành nhãn người dùng đang thấy. Trả null khi không tra được.
    /// Bỏ qua thì dùng mã SAP.
    /// </param>
    public static string Translate(string raw, Func<string, string?>? captionOf = null)
    {
        // A null input is treated as empty text. No rule pattern matches empty text, so the
        // fallback message is used with an empty detail.
        var text = raw ?? "";
        var matched = Rules.FirstOrDefault(r => r.Pattern.IsMatch(text))?.Message;
        var message = matched ?? $"SAP từ chối chứng từ: {ShortSapMessage(text)}";

        var where = new List<string>();
        // Only the first line marker and the first field marker in the text are reported.
        var lineMatch = LinePattern().Match(text);
        if (lineMatch.Success)
        {
            where.Add($"dòng hàng {lineMatch.Groups[1].Value}");
        }
        var fieldMatch = FieldPattern().Match(text);
        if (fieldMatch.Success)
        {
            // If captionOf is omitted or returns null, the raw SAP field code is shown instead.
            var field = fieldMatch.Groups[1].Value;
            where.Add($"cột {captionOf?.Invoke(field) ?? field}");
        }
        // For example, a matched message plus the text "[line: 2]" and "[RDR1.Quantity]" gives
        // "message (Vị trí: dòng hàng 2, cột Quantity.)". If neither marker is present, the
        // message is returned with no suffix.
        return where.Count > 0
            ? $"{message} (Vị trí: {string.Join(", ", where)}.)"
            : message;
    }

    /// <summary>
    /// Bóc phần tiền tố kỹ thuật ở đầu thông báo (Service Layer / DI API) và cắt còn tối đa 400 ký tự.
    /// </summary>
    public static string ShortSapMessage(string raw)
    {
        // The three prefixes are removed in sequence and each is anchored at the start. The HTTP
        // wrapper is removed first, so an "SAP n:" prefix behind it can still be stripped. "SAP DI
        // API n:" is not matched by the "SAP n:" pattern because the word after "SAP " is not a
        // number.
        var cleaned = Regex.Replace(raw ?? "", @"^POST \S+ — HTTP \d+:\s*", "");
        cleaned = Regex.Replace(cleaned, @"^SAP -?\d+:\s*", "");
        cleaned = Regex.Replace(cleaned, @"^SAP DI API -?\d+:\s*", "");
        // Text longer than 400 characters is cut to 400 and an ellipsis is added, so the result
        // can be 401 characters long.
        return cleaned.Length <= 400 ? cleaned : cleaned[..400] + "…";
    }

    /// <summary>
    /// Pairs a compiled pattern with the user-facing message returned when that pattern matches.
    /// </summary>
    private sealed record Rule(Regex Pattern, string Message);
}
