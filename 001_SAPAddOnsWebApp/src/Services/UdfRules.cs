using System.Text.RegularExpressions;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Rules for user-defined fields, so bad input is flagged before anything reaches SAP, plus the type and
/// sub type lists the form offers.
/// </summary>
public static partial class UdfRules
{
    /// <summary>Field types the UDF form offers.</summary>
    public static readonly string[] Types = ["db_Alpha", "db_Memo", "db_Numeric", "db_Date", "db_Float"];


    /// <summary>Sub types offered per type.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> SubTypesOf = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["db_Alpha"] = ["st_None", "st_Address", "st_Phone", "st_Link", "st_Image"],
        ["db_Memo"] = ["st_None", "st_Link", "st_Image"],
        ["db_Numeric"] = ["st_None"],
        ["db_Date"] = ["st_None", "st_Time"],
        ["db_Float"] = ["st_Rate", "st_Sum", "st_Price", "st_Quantity", "st_Percentage", "st_Measurement"],
    };


    /// <summary>The labels shown for each type.</summary>
    public static readonly IReadOnlyDictionary<string, string> TypeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["db_Alpha"] = "Alphanumeric", ["db_Memo"] = "Text", ["db_Numeric"] = "Numeric",
        ["db_Date"] = "Date/Time", ["db_Float"] = "Units and Totals"
    };

    /// <summary>Size ceiling for the length-bounded types.</summary>
    public static readonly IReadOnlyDictionary<string, int> MaxSize = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["db_Alpha"] = 254, ["db_Numeric"] = 11
    };

    /// <summary>Human-readable sub type name, matching the labels in the SAP UDF dialog.</summary>
    public static string SubTypeName(string? type, string subType) => subType.ToLowerInvariant() switch
    {
        "st_none" => type is null ? "Regular / Date" : type.Equals("db_Date", StringComparison.OrdinalIgnoreCase) ? "Date" : "Regular",
        "st_address" => "Address", "st_phone" => "Phone", "st_link" => "Link", "st_image" => "Image",
        "st_time" => "Time", "st_rate" => "Rate", "st_sum" => "Amount", "st_price" => "Price",
        "st_quantity" => "Quantity", "st_percentage" => "Percentage", "st_measurement" => "Measure",
        _ => subType
    };

    // Only plain letters, digits and underscores, starting with a letter, pass.
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex AliasPattern();

    /// <summary>
    /// Same rule as the alias pattern, but one leading @ is allowed for user tables.
    /// </summary>
    [GeneratedRegex(@"^@?[A-Za-z][A-Za-z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex TablePattern();

    /// <summary>Alias without a stray U_ prefix, since the form prepends it itself.</summary>
    public static string Alias(string name)
    {
        var value = (name ?? "").Trim();
        // Only one prefix is removed: "U_U_X" becomes "U_X".
        return value.StartsWith("U_", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;
    }

    /// <summary>
    /// Table as the transaction takes it: a UDT always with its @, an object table as the plain upper-case
    /// table code (OCRD, OITM, ...).
    /// </summary>
    public static string Table(string scope, string name)
    {
        var value = (name ?? "").Trim();
        if (string.Equals(scope, "Table UDT", StringComparison.OrdinalIgnoreCase))
        {
            // Any number of leading @ collapse to exactly one, so "@@ABC" and "ABC" both become
            // "@ABC".
            return "@" + value.TrimStart('@');
        }
        // Outside UDT scope a name already starting with @ keeps its casing; other codes are
        // upper-cased, so "ocrd" becomes "OCRD".
        return value.StartsWith('@') ? value : value.ToUpperInvariant();
    }

    /// <summary>Canonical spelling of a SAP-side value (the same nick may already exist with other casing).</summary>
    public static string? Canonical(string value, IEnumerable<string> allowed) =>
        allowed.FirstOrDefault(a => a.Equals((value ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Local checks of names, description, type and sub type, size limits and valid values; returns one message
    /// per problem found.
    /// </summary>
    public static List<string> Problems(string table, string alias, string description, string type,
        string subType, int size, string defaultValue, IReadOnlyCollection<(string Value, string Description)> validValues,
        string linkedTable, string linkedUdo)
    {
        List<string> problems = [];
        // A table of only "@" counts as missing rather than as a pattern failure.
        if (table.TrimStart('@').Length == 0)
        {
            problems.Add("thiếu tên bảng (ví dụ OCRD, OITM, hoặc bảng UDT).");
        }
        else if (!TablePattern().IsMatch(table))
        {
            problems.Add($"tên bảng \"{table}\" chỉ gồm chữ không dấu, số, dấu gạch dưới.");
        }
        if (alias.Length == 0)
        {
            problems.Add("thiếu tên field.");
        }
        else if (!AliasPattern().IsMatch(alias))
        {
            problems.Add($"tên field \"{alias}\" phải bắt đầu bằng chữ và chỉ gồm chữ không dấu, số, dấu gạch dưới.");
        }
        else if (alias.Length > 50)
        {
            problems.Add($"tên field \"{alias}\" dài {alias.Length} ký tự; SAP nhận tối đa 50 ký tự (không tính \"U_\").");
        }
        if (description.Trim().Length == 0)
        {
            problems.Add("thiếu mô tả (Description) của field.");
        }
        else if (description.Trim().Length > 80)
        {
            problems.Add("mô tả dài quá 80 ký tự.");
        }
        // An unknown type stops the checks here, because sub type and size rules all depend on the
        // type.
        if (!SubTypesOf.TryGetValue(type, out var subs))
        {
            problems.Add($"kiểu \"{type}\" không có trong SAP. Chọn một trong: {string.Join(", ", Types)}.");
            return problems;
        }
        if (!subs.Contains(subType, StringComparer.OrdinalIgnoreCase))
        {
            problems.Add(type.Equals("db_Float", StringComparison.OrdinalIgnoreCase)
                ? $"kiểu db_Float (Units and Totals) cần sub type là một trong: {string.Join(", ", subs)}."
                : $"sub type \"{subType}\" không dùng được với kiểu {type}. Chọn một trong: {string.Join(", ", subs)}.");
        }
        if (MaxSize.TryGetValue(type, out var max))
        {
            // Only db_Alpha and db_Numeric carry a size; for the other types size is ignored, e.g.
            // db_Alpha needs 1 to 254.
            if (size <= 0)
            {
                problems.Add($"kiểu {type} cần độ dài (Size) từ 1 đến {max}.");
            }
            else if (size > max)
            {
                problems.Add($"độ dài {size} vượt mức SAP cho kiểu {type} (tối đa {max}).");
            }
        }
        // Blank valid values are dropped before any of the value checks, so empty form rows never
        // count as duplicates or defaults.
        List<(string Value, string Description)> valid = [.. validValues.Where(v => v.Value.Trim().Length > 0)];
        // Duplicates compare trimmed and case-insensitively, so "A" and " a" clash; only the first
        // duplicate found is reported.
        var duplicate = valid.GroupBy(v => v.Value.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            problems.Add($"giá trị hợp lệ \"{duplicate.Key}\" bị trùng.");
        }
        // Values longer than the field size are flagged only for sized types with a positive size,
        // e.g. "ABCD" with size 3.
        if (MaxSize.ContainsKey(type) && size > 0)
        {
            var tooLong = valid.Select(v => v.Value.Trim()).FirstOrDefault(v => v.Length > size);
            if (tooLong is not null)
            {
                problems.Add($"giá trị hợp lệ \"{tooLong}\" dài hơn độ dài của field ({size}).");
            }
        }
        // A default is checked against valid values only when some exist; with none, any default
        // passes.
        if (defaultValue.Trim().Length > 0 && valid.Count > 0
            && !valid.Any(v => v.Value.Trim().Equals(defaultValue.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            problems.Add($"giá trị mặc định \"{defaultValue}\" không nằm trong các giá trị hợp lệ.");
        }
        if (linkedTable.Trim().Length > 0 && valid.Count > 0)
        {
            problems.Add("field liên kết bảng (Linked Table) không có giá trị hợp lệ: bỏ một trong hai.");
        }
        if (linkedTable.Trim().Length > 0 && linkedUdo.Trim().Length > 0)
        {
            problems.Add("chỉ liên kết một bảng (Linked Table) hoặc một UDO (Linked UDO), không cả hai.");
        }
        return problems;
    }

    /// <summary>Yes/No text read as a boolean; null when not recognised.</summary>
    public static bool? YesNo(string value) => (value ?? "").Trim().ToUpperInvariant() switch
    {
        "YES" or "TYES" or "TRUE" or "CÓ" or "CO" or "1" or "Y" => true,
        "NO" or "TNO" or "FALSE" or "KHÔNG" or "KHONG" or "0" or "N" => false,
        _ => null
    };
}
