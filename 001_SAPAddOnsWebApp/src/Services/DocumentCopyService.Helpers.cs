/*
 * Holds the shared state and helper routines of a document copy service that reads open SAP
 * documents, checks spreadsheet rows against them and caches the check results. ParseFilter turns
 * a raw user filter into a Query, and OpenFilter turns that Query into an open-only SAP document
 * filter. For each row, Skip and Finish set its skip status and error text from the collected
 * issues. Summarize then totals the finished rows into the response, and Store caches it under a
 * CheckId. ConvertValue, ShouldSend and SameValue decide which cell values are sent and how they
 * are typed as JSON.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Cached check responses keyed by CheckId; Store removes expired entries and entries beyond
    /// the keep cap before it adds a new one.
    /// </summary>
    private readonly ConcurrentDictionary<string, StoredCheck> _checks = new();
    private readonly ConcurrentDictionary<string, string> _running = new();
    /// <summary>
    /// A semaphore with one slot, so only one caller at a time can hold it.
    /// </summary>
    private readonly SemaphoreSlim _starting = new(1, 1);
    private readonly ConcurrentDictionary<string, LotCheckJob> _lotChecks = new();

    public DocumentCopyService(DbConfigurationService configurations, UdfSapService sap, DocumentTemplateService templates, DocumentImportService imports, IDataProtectionProvider protection, IWebHostEnvironment environment, SapReadService reads)
    {
        _configurations = configurations;
        _templates = templates;
        _imports = imports;
        _reads = reads;
        // The rules file is read once, at construction, so a missing or unreadable file makes
        // construction fail; a JSON null falls back to empty rules.
        var path = Path.Combine(environment.ContentRootPath, "Config", "CopyFlowRules.json");
        // Protected payloads can only be unprotected by a protector created with this same purpose
        // string.
        _signer = protection.CreateProtector("SAPAddOns.CopyImport.RowLink.v1");
        _rules = JsonSerializer.Deserialize<CopyRules>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? new();
    }

    /// <summary>
    /// The public entry point calls the overload with its flag set to false.
    /// </summary>
    public Task<DocumentImportJobResponse> StartAsync(DocumentCopyStartRequest request, CancellationToken cancellationToken) => StartAsync(request, false, cancellationToken);

    /// <summary>
    /// Flow rules are keyed as "Source&gt;Target"; a pair with no entry gets an empty FlowRule
    /// instead of null.
    /// </summary>
    private FlowRule Flow(string sourceType, string targetType) => _rules.Flows.GetValueOrDefault(sourceType + ">" + targetType) ?? new();

    /// <summary>
    /// Locked fields are the union of the global locked list, the flow's own list and the workbook
    /// link fields, compared case-sensitively.
    /// </summary>
    private HashSet<string> LockedFor(string sourceType, string targetType) =>
        new(_rules.Locked.Concat(Flow(sourceType, targetType).Locked).Concat(DocumentCopyWorkbook.LinkFields), StringComparer.Ordinal);

    // Coerces an untrusted filter. Dates default to the last 30 days when blank; numbers must be
    // positive digits only, separated by spaces, commas or semicolons, at most NumberLimit.
    private static Query ParseFilter(DocumentCopyFilter filter)
    {
        // A blank or whitespace date takes the fallback; otherwise only the exact yyyy-MM-dd form
        // is accepted.
        static DateTime Date(string text, DateTime fallback, string label)
        {
            if (text.Trim().Length == 0)
            {
                return fallback;
            }
            if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                throw new ArgumentException(label + " không hợp lệ ('" + text + "').");
            }
            return date;
        }
        if (filter.Target is null)
        {
            throw new ArgumentException("Chọn công ty trước.");
        }
        if (!DocumentCopyFlows.IsAllowed(filter.SourceType, filter.TargetType))
        {
            throw new ArgumentException("Luồng chứng từ không hợp lệ. Chọn lại loại chứng từ ở bước 1.");
        }
        // To is resolved first because the default for From depends on it: if both are blank, the
        // range runs from 30 days before today up to today.
        var to = Date(filter.ToDate, DateTime.Today, "Đến ngày");
        var from = Date(filter.FromDate, to.AddDays(-30), "Từ ngày");
        if (from > to)
        {
            throw new ArgumentException("Từ ngày phải trước hoặc bằng Đến ngày.");
        }
        var numbers = new List<int>();
        // Splitting on runs of whitespace, commas or semicolons means "12, 12;7" gives the parts
        // 12, 12 and 7; empty parts from leading or trailing separators are dropped.
        foreach (var part in System.Text.RegularExpressions.Regex.Split(filter.DocNumbers ?? "", "[\\s,;]+").Where(p => p.Length > 0))
        {
            // NumberStyles.None rejects signs, spaces and decimal points, so "-5", "+5" and "5.0"
            // all fail, and zero is also rejected.
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n <= 0)
            {
                throw new ArgumentException("Số chứng từ '" + part + "' không hợp lệ: chỉ nhập số, cách nhau bằng dấu phẩy hoặc xuống dòng.");
            }
            numbers.Add(n);
        }
        // Duplicates are removed before the limit is checked, so "12, 12;7" counts as two numbers.
        numbers = [.. numbers.Distinct()];
        if (numbers.Count > NumberLimit)
        {
            throw new ArgumentException($"Nhập tối đa {NumberLimit} số chứng từ mỗi lần.");
        }
        return new Query(from, to, numbers, PartnerCode(filter.Customer), filter.SalesPersonCode, filter.BranchId);
    }

    /// <summary>
    /// When document numbers are given, the date range is dropped, so those documents are found
    /// whatever their date; a blank partner code adds no card filter.
    /// </summary>
    private static SapDocumentFilter OpenFilter(Query query, IReadOnlyCollection<int>? entries = null) => new()
    {
        OpenOnly = true,
        From = query.Numbers.Count != 0 ? null : query.From,
        To = query.Numbers.Count != 0 ? null : query.To,
        DocNums = query.Numbers,
        CardCodes = query.Card.Length > 0 ? [query.Card] : [],
        SalesPerson = query.SalesPerson,
        Branch = query.Branch,
        DocEntries = entries?.Distinct().ToList() ?? []
    };

    // The picker shows "TÊN – MÃ": the partner code identifies it in SAP.
    private static string PartnerCode(string text)
    {
        // Example: "Acme – C001" gives "C001". LastIndexOf lets a name that itself contains the
        // separator still split at the last one. Text that has no separator, or that begins with
        // one, is returned trimmed and otherwise unchanged.
        var trim = (text ?? "").Trim();
        var dash = trim.LastIndexOf(" – ", StringComparison.Ordinal);
        return dash > 0 ? trim[(dash + " – ".Length)..].Trim() : trim;
    }

    private void Store(DocumentCopyCheckResponse response, DocumentCopyWorkbook.MarkerInfo marker, UdfSapTargetRow target, LotCheckData? lots = null, string? id = null)
    {
        // Evict anything past its lifetime or beyond the keep cap (oldest first).
        foreach (var stale in _checks.Values.Where(c => DateTimeOffset.UtcNow - c.CreatedAt > CheckLifetime)
                     .Concat(_checks.Values.OrderByDescending(c => c.CreatedAt).Skip(KeptChecks)).ToList())
        {
            _checks.TryRemove(stale.Id, out _);
        }
        // A caller-supplied id replaces the stored entry with that id; without one, a new
        // 32-character hex GUID is used.
        response.CheckId = id ?? Guid.NewGuid().ToString("N");
        _checks[response.CheckId] = new StoredCheck(response.CheckId, DocumentCopyWorkbook.CompanyKey(target), response.SourceType, response.TargetType, response, marker, DateTimeOffset.UtcNow) { Lots = lots };
    }

    private static void Summarize(DocumentCopyCheckResponse response, int documents, int rows, List<string> warnings, string extra = "")
    {
        // A line with no parsed quantity (null) or a quantity of zero or less is not counted, nor
        // is any line marked as an error.
        response.LineCount = response.Documents.Sum(d => d.Lines.Count(l => l.Quantity > 0 && !l.Error));
        // Skipped rows are excluded from the error and warning totals, so issues on rows that are
        // already done do not block the rest.
        response.ErrorCount = response.Rows.Where(r => r.SkipStatus.Length == 0).Sum(r => r.Issues.Count(i => i.Severity == "error"));
        response.WarningCount = response.Rows.Where(r => r.SkipStatus.Length == 0).Sum(r => r.Issues.Count(i => i.Severity == "warning"));
        response.CheckedAt = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        var read = response.Rows.Count(r => r.SkipStatus.Length == 0);
        var broken = response.Rows.Count(r => r.SkipStatus.Length == 0 && r.Error.Length > 0);
        response.Success = true;
        // The second sentence has three cases: no unskipped rows, at least one unskipped row with
        // an error, or the count of rows ready to go.
        response.Message = $"Đã đọc {documents} {(response.SourceType.Length == 0 ? "chứng từ" : DocumentCopyWorkbook.Lower(response.SourceType))}, {rows} dòng{extra}; đã đối chiếu với SAP lúc {response.CheckedAt}."
            + (read == 0 ? " Không còn chứng từ nào cần tạo." : broken > 0 ? $" Có {broken} chứng từ lỗi cần sửa." : $" Sẵn sàng tạo {read} {DocumentCopyWorkbook.Lower(response.TargetType)}.")
            + (warnings.Count > 0 ? " " + string.Join(" ", warnings) : "");
    }

    // Does the exported value still stand for "the value now"?
    private static bool SameValue(string exported, string now, string field, SavedDocumentTemplate template)
    {
        // Checks run in order: a case-insensitive text match, then a numeric match within 1e-9 (so
        // "1.0" equals "1"), then a display match.
        if (exported.Equals(now, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (double.TryParse(exported, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(now, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
        {
            return Math.Abs(a - b) < 1e-9;
        }
        // An exported "name – code" display counts as equal when either side of the separator
        // equals the current value; otherwise the exported text is looked up among the field's
        // enum options.
        if (!exported.StartsWith(now + " – ", StringComparison.OrdinalIgnoreCase) && !exported.EndsWith(" – " + now, StringComparison.OrdinalIgnoreCase))
        {
            var options = DocumentValueMapper.EnumOptions(field, template.Columns.FirstOrDefault(c => c.Path == field)?.DataType ?? "");
            return options is not null && DocumentValueMapper.Find(options, exported)?.Value == now;
        }
        return true;
    }

    private static void Skip(DocumentImportPayloadRow row, List<DocumentIssue> issues, string previousEntry, string previousDraft, string previousStatus, string message)
    {
        // A status from an earlier run is kept; only a row that is newly blank gets SKIPPED_EMPTY
        // and the warning.
        row.SkipStatus = DocumentWorkbook.PreviousSkip(previousEntry, previousDraft, previousStatus) is { Length: > 0 } skip ? skip : "SKIPPED_EMPTY";
        if (row.SkipStatus == "SKIPPED_EMPTY")
        {
            issues.Add(new DocumentIssue { Severity = "warning", Message = message });
        }
    }

    private static void Finish(DocumentImportPayloadRow row, List<DocumentIssue> issues)
    {
        row.Issues = issues;
        // Because && binds tighter than ||, this reads (error on Link) or (error whose message
        // contains the fixed phrase). Either case clears the skip, so the row shows as an error
        // instead of being silently skipped.
        if (row.SkipStatus.Length > 0 && issues.Any(i => i.Severity == "error" && i.Field == "Link" || i.Severity == "error" && i.Message.Contains("không thể thay đổi")))
        {
            row.SkipStatus = "";
        }
        // Skipped rows carry no error text; other rows join all of their error messages with " |
        // ".
        row.Error = row.SkipStatus.Length > 0 ? "" : string.Join(" | ", issues.Where(i => i.Severity == "error").Select(i => i.Message));
    }

    private static void FillLines(DocumentCopyDocument display, List<SourceRow> rows, JsonElement document, Func<SourceRow, string, string> cell)
    {
        // A document that is not an object, or that has no DocumentLines array, gives no source
        // lines, so every row falls back to its own cells.
        List<JsonElement> lines = document.ValueKind == JsonValueKind.Object && document.TryGetProperty("DocumentLines", out var array) && array.ValueKind == JsonValueKind.Array ? array.EnumerateArray().ToList() : [];
        foreach (var row in rows)
        {
            var baseLine = Key(row.Values, "DocumentLines[0].LineNum") ?? 0;
            var source = lines.FirstOrDefault(l => Int(l, "LineNum", -1) == baseLine);
            var found = source.ValueKind == JsonValueKind.Object;
            // Item code and name come from SAP when the line is found, but quantity and warehouse
            // always come from the sheet; the shown line number is VisualOrder plus 1, or base
            // line plus 1 when the line is not found.
            display.Lines.Add(new DocumentCopyLine
            {
                BaseLine = baseLine,
                ExcelRow = row.ExcelRow,
                LineNo = found ? Int(source, "VisualOrder", baseLine) + 1 : baseLine + 1,
                ItemCode = found ? Text(source, "ItemCode") : cell(row, "DocumentLines[0].ItemCode"),
                ItemName = found ? Text(source, "ItemDescription") : cell(row, "DocumentLines[0].ItemDescription"),
                Quantity = double.TryParse(cell(row, "DocumentLines[0].Quantity"), NumberStyles.Float, CultureInfo.InvariantCulture, out var quantity) ? quantity : null,
                Warehouse = cell(row, "DocumentLines[0].WarehouseCode")
            });
        }
    }

    private static bool ShouldSend(object? value, object? original, bool inherited)
    {
        var cell = DocumentWorkbook.Display(value).Trim();
        // A blank cell is never sent; an inherited cell is sent only when its trimmed text differs
        // from the original's.
        return cell.Length > 0 && (!inherited || !cell.Equals(DocumentWorkbook.Display(original).Trim(), StringComparison.Ordinal));
    }

    private static JsonNode? ConvertValue(string path, object? value, string dataType, string label, int? line, DocumentValueMapper mapper, List<DocumentIssue> issues)
    {
        var raw = DocumentWorkbook.Display(value).Trim();
        var prefix = line is null ? "" : $"Dòng #{line}: ";
        if (dataType.StartsWith("Edm.Date", StringComparison.Ordinal))
        {
            // Any accepted date format is rewritten as yyyy-MM-dd; a date that cannot be parsed
            // adds an issue and yields null, so nothing is sent for it.
            if (DateTime.TryParseExact(raw, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            issues.Add(new DocumentIssue { Field = path, Line = line, Message = $"{prefix}{label}: ngày '{raw}' không hợp lệ. Gõ dạng năm-tháng-ngày, ví dụ 2026-10-13." });
            return null;
        }
        var mapped = mapper.Map(path, value, label, line, issues);
        if (dataType == "Edm.Double" || dataType == "Edm.Decimal" || dataType == "Edm.Int16" || dataType == "Edm.Int32" || dataType == "Edm.Int64")
        {
            if (mapped is string text)
            {
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                {
                    // For integer types the parsed double is cast to long, which truncates: "3.7"
                    // becomes 3.
                    return dataType.StartsWith("Edm.Int", StringComparison.Ordinal) ? (long)number : number;
                }
                issues.Add(new DocumentIssue { Field = path, Line = line, Message = $"{prefix}{label}: '{raw}' phải là số." });
                return null;
            }
        }
        // Mapped values that are not strings pass through with their type; any other type is sent
        // as its display text.
        return mapped switch
        {
            null => null,
            long longValue => longValue,
            int intValue => intValue,
            double doubleValue => doubleValue,
            bool boolValue => boolValue,
            string stringValue => stringValue,
            _ => JsonValue.Create(DocumentWorkbook.Display(mapped))
        };
    }

    /// <summary>
    /// Returns null when the field is missing or its trimmed display text is not an integer, so
    /// callers can choose their own default.
    /// </summary>
    private static int? Key(IReadOnlyDictionary<string, object?> values, string field) =>
        int.TryParse(DocumentWorkbook.Display(values.GetValueOrDefault(field)).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// Prints up to six decimals with no trailing zeros: 2.5 prints as "2.5" and 1.0/3 as
    /// "0.333333".
    /// </summary>
    private static string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
