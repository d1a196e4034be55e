using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Maps the human-readable cells of an uploaded document onto the values SAP expects:
/// - references (customer, item, warehouse, …) resolve to their code;
/// - enumerations (Yes/No, document type) resolve to the enum value.
/// References are checked against the lists saved with the template.
/// </summary>
public sealed class DocumentValueMapper
{
    /// <summary>Visible reference: code first — "C00000 – CÔNG TY TNHH THƯƠNG MẠI …".</summary>
    public const string Separator = " – ";

    private readonly Dictionary<string, DocumentFieldReference> _references;
    private readonly Dictionary<string, string?> _dataTypes;
    private readonly IReadOnlyCollection<string>? _openPaths;

    public DocumentValueMapper(SavedDocumentTemplate? saved, IReadOnlyCollection<string>? openPaths = null)
    {
        _openPaths = openPaths;
        // References without values are dropped, so their paths are passed through without checks;
        // with duplicate paths the first entry wins.
        _references = (saved?.References ?? new List<DocumentFieldReference>())
            .Where(r => r.Values.Count > 0)
            .GroupBy(r => r.Path, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        _dataTypes = (saved?.Columns ?? new List<DocumentTemplateColumn>())
            .GroupBy(c => c.Path, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().DataType, StringComparer.Ordinal);
    }

    /// <summary>Option list + enum value for a Yes/No column.</summary>
    public static readonly IReadOnlyList<Option> YesNo = new[]
    {
        new Option("tYES", "Yes"),
        new Option("tNO", "No")
    };

    private static readonly Dictionary<string, string> OldLabels =
        new(StringComparer.OrdinalIgnoreCase) { ["Có"] = "tYES", ["Không"] = "tNO" };

    /// <summary>Fields sent as numbers when the column data type is unknown.</summary>
    private static readonly HashSet<string> NumericReferenceFields = new(StringComparer.Ordinal)
    {
        "BPL_IDAssignedToInvoice", "SalesPersonCode", "DocumentsOwner",
        "PaymentGroupCode", "TransportationCode", "UoMEntry", "ContactPersonCode"
    };

    public sealed record Option(string Value, string Label);

    public static IReadOnlyList<Option>? EnumOptions(string path, string dataType)
    {
        var field = path.Split('.').Last();
        if (field == "DocType")
            return new[]
            {
                new Option("dDocument_Items", "Hàng hóa"),
                new Option("dDocument_Service", "Dịch vụ")
            };
        if (field == "DownPaymentType")
            return new[]
            {
                new Option("dptRequest", "Yêu cầu trả trước"),
                new Option("dptInvoice", "Hóa đơn trả trước")
            };
        // Document type and down payment type are matched by field name regardless of data type;
        // any BoYesNoEnum type or UseBaseUnits gets Yes/No.
        return field == "UseBaseUnits" || dataType.EndsWith("BoYesNoEnum", StringComparison.Ordinal) ? YesNo : null;
    }

    /// <summary>Value or label, case-insensitive — or a legacy Yes/No label.</summary>
    public static Option? Find(IReadOnlyList<Option> options, string text)
    {
        var found = options.FirstOrDefault(o =>
            o.Value.Equals(text, StringComparison.OrdinalIgnoreCase) || o.Label.Equals(text, StringComparison.OrdinalIgnoreCase));
        // Legacy labels are applied only after the value and label checks fail, and only when the
        // mapped value is among the given options.
        return found ?? (OldLabels.TryGetValue(text, out var value) ? options.FirstOrDefault(o => o.Value == value) : null);
    }

    /// <summary>Visible text of a reference value: code, then name and the first part of its context.</summary>
    public static string ReferenceText(DocumentReferenceValue value)
    {
        // Only the part of the context before the first separator, or before " — ", is shown, so
        // the visible text stays short.
        var context = value.Context.Length > 0 ? value.Name + " · " + value.Context.Split(Separator)[0].Split(" — ")[0] : value.Name;
        // With an empty name and context the text is the bare code, and CodeOf then returns it
        // unchanged.
        return context.Trim().Length > 0 ? value.Id + Separator + context.Trim() : value.Id;
    }

    /// <summary>
    /// The code of a visible reference. Codes may contain the separator (OITW.WhsCode "DEL – WH / HQ"):
    /// the part before the first separator is used, unless only the part after the last separator
    /// is a known value — or the whole text is already a known value.
    /// </summary>
    public static string CodeOf(string text, Func<string, bool>? known = null)
    {
        text = text.Trim();
        var first = text.IndexOf(Separator, StringComparison.Ordinal);
        // A text without a separator, or one starting with it, is taken whole; so is a text that
        // is itself a known code, which keeps codes containing the separator intact.
        if (first <= 0 || known is not null && known(text)) return text;
        var left = text[..first].Trim();
        var right = text[(text.LastIndexOf(Separator, StringComparison.Ordinal) + Separator.Length)..].Trim();
        // Example: "DEL – WH / HQ – Main" gives left "DEL" and right "Main"; "Main" is returned
        // only when "DEL" is unknown and "Main" is known, otherwise "DEL" is returned.
        return known is not null && !known(left) && known(right) ? right : left;
    }

    /// <summary>Returns the SAP value; adds an issue when it cannot be resolved.</summary>
    public object? Map(string path, object? value, string label, int? line, List<DocumentIssue> issues)
    {
        if (value is null) return null;
        var text = DocumentWorkbook.Display(value).Trim();

        // Issues report line fields without the "DocumentLines[0]." prefix, while lookups still
        // use the full path.
        var field = path.StartsWith("DocumentLines[0].", StringComparison.Ordinal) ? path["DocumentLines[0].".Length..] : path;
        var dataType = _dataTypes.GetValueOrDefault(path) ?? "";

        if (EnumOptions(path, dataType) is { } options)
        {
            var match = Find(options, text);
            if (match is not null) return match.Value;
            issues.Add(new DocumentIssue { Field = field, Line = line, Message = $"{label}: '{text}' không hợp lệ. Chọn một trong: {string.Join(", ", options.Select(o => o.Label))}." });
            return value;
        }
        // Paths with neither enum options nor a reference list are returned exactly as read from
        // the cell.
        if (!_references.TryGetValue(path, out var reference)) return value;

        string? code = null;
        bool Known(string candidate) => reference.Values.Any(v => v.Id.Equals(candidate, StringComparison.OrdinalIgnoreCase));

        // Exact code; or a "Code – Name" text; or a unique name.
        var exact = reference.Values.FirstOrDefault(v => v.Id.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) code = exact.Id;
        else if (text.Contains(Separator, StringComparison.Ordinal)) code = CodeOf(text, Known);
        else
        {
            var match = reference.Values.Where(v => v.Name.Trim().Equals(text, StringComparison.OrdinalIgnoreCase)).ToList();
            // An ambiguous name is an error and the raw cell value is kept; no code is guessed.
            if (match.Count > 1)
            {
                issues.Add(new DocumentIssue { Field = field, Line = line, Message = $"{label}: tên '{text}' trùng ở nhiều mục (mã {string.Join(", ", match.Select(v => v.Id))}). Chọn từ danh sách hoặc ghi mã." });
                return value;
            }
            if (match.Count == 1) code = match[0].Id;
        }

        // Open paths accept values missing from the list without a warning.
        if ((code is null || !Known(code)) && _openPaths?.Contains(path) == true)
            return ToSapValue(code ?? text, field, dataType);
        // An unknown value is only a warning: the typed text is still sent, and SAP validates it
        // on import.
        if (code is null || !Known(code))
        {
            var stamped = reference.UpdatedAt is { } updatedAt ? $" lúc {updatedAt.ToLocalTime():dd/MM/yyyy HH:mm}" : "";
            issues.Add(new DocumentIssue
            {
                Severity = "warning",
                Field = field,
                Line = line,
                Message = $"{label}: '{text}' không có trong danh mục đã tải{stamped}. SAP sẽ kiểm tra khi import; tải lại file mẫu để cập nhật danh mục."
            });
        }
        // When no code was resolved, the trimmed text is sent instead.
        return ToSapValue(code ?? text, field, dataType);
    }

    /// <summary>Column data type wins; known numeric fields are used when the type is unknown.</summary>
    private static object? ToSapValue(string text, string field, string dataType)
    {
        // An integer that fails to parse stays as text, so a bad number reaches SAP unchanged
        // instead of being dropped.
        if (dataType is "Edm.Int16" or "Edm.Int32" or "Edm.Int64"
            || dataType.Length == 0 && NumericReferenceFields.Contains(field))
            return long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : text;
        if (dataType is "Edm.Double" or "Edm.Decimal")
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var decimalNumber) ? decimalNumber : text;
        return text;
    }
}
