/*
 * Checks the structure of import payloads before sending, looks up master data by code through
 * paged OData GET requests, and provides small helpers for reading cells, numbers, dates and
 * serial or batch tracking keys. StructuralChecks reads the static field-name lists and
 * DateFormats and records each problem through Check against the payload row, with a field name
 * and an optional 1-based line number. ReadByCodesAsync relies on NextLink to follow server paging
 * and on Text to pick each element's key.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Sap.Data.Hana;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Import chứng từ từ file Excel lên SAP B1 (Service Layer): kiểm tra dữ liệu rồi gửi từng chứng từ, theo dõi tiến độ qua job.
/// </summary>
public sealed partial class DocumentImportService
{
    /// <summary>
    /// A null naming policy keeps property names exactly as declared on the serialized types, and
    /// the output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = true
    };

    private static readonly TimeSpan JobLifetime = TimeSpan.FromHours(12);

    private static readonly string[] JournalDateFields = ["ReferenceDate", "DueDate", "TaxDate"];
    private static readonly string[] JournalAmountFields = ["Debit", "Credit", "FCDebit", "FCCredit"];

    private static readonly string[] PaymentDateFields = ["DocDate", "TaxDate", "DueDate", "TransferDate"];
    private static readonly string[] PaymentNumberFields = ["CashSum", "TransferSum", "DocRate", "BankChargeAmount"];
    private static readonly string[] PaymentAccountFields = ["CashAccount", "TransferAccount", "ControlAccount"];

    // Các trường ngày nào xuất hiện ở form/import (DocDate phần header).
    private static readonly string[] DateFields = ["DocDate", "DocDueDate", "TaxDate"];

    /// <summary>Trường số ở cấp header (cash discount / down payment percentage).</summary>
    private static readonly string[] HeaderNumberFields = ["DocRate", "DiscountPercent", "DownPaymentPercentage"];

    /// <summary>Trường số ở cấp line.</summary>
    private static readonly string[] LineNumberFields =
        ["Quantity", "UnitPrice", "Price", "PriceAfterVAT", "DiscountPercent", "LineTotal", "Rate"];

    /// <summary>
    /// These are exact formats for TryParseExact in invariant culture. For example, "2026-10-12"
    /// and "20261012" pass, but "12/10/2026" fails, and so does "2026-10-12T08:00:00.123" because
    /// it has no trailing Z.
    /// </summary>
    private static readonly string[] DateFormats =
        ["yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ"];

    /// <summary>
    /// Holds the state of one import run: the target environment, host and company, the request,
    /// the result rows, and a status and message that start as "RUNNING" and a preparing message.
    /// StopRequested and FinishedAt stay mutable after construction.
    /// </summary>
    private sealed class ImportJob
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");
        public string Environment { get; init; } = "";
        public string Host { get; init; } = "";
        public string Company { get; init; } = "";
        public required DocumentImportExecuteRequest Request { get; init; }
        public required List<DocumentImportResultRow> Results { get; init; }
        public object Gate { get; } = new();
        public string Status { get; set; } = "RUNNING";
        public string Message { get; set; } = "Đang chuẩn bị kết nối SAP...";
        /// <summary>
        /// Set once in UTC when the job object is created.
        /// </summary>
        public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
        public bool StopRequested { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
    }

    /// <summary>
    /// Adds one Check entry per problem, so a row can collect several issues. Only a missing or
    /// empty DocumentLines array ends the checks early. Inventory documents skip the CardCode
    /// requirement.
    /// </summary>
    private static void StructuralChecks(DocumentImportPayloadRow row, JsonElement payload, string documentType)
    {
        // IsPurchase only chooses the wording of the message (supplier or customer). It does not
        // change whether the check runs.
        if (!MarketingDocumentTypes.IsInventory(documentType) && Text(payload, "CardCode").Length == 0)
        {
            Check(row, "CardCode", null, $"Thiếu mã {(MarketingDocumentTypes.IsPurchase(documentType) ? "nhà cung cấp" : "khách hàng")} (CardCode).");
        }

        // Validate ngày trước khi gửi
        foreach (var field in DateFields)
        {
            var raw = Text(payload, field);
            // Empty values are skipped. Any non-empty value must match one of DateFormats exactly.
            if (raw.Length > 0 && !DateTime.TryParseExact(raw, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                Check(row, field, null, $"Ngày không hợp lệ ('{raw}'). Dùng dạng 2026-10-12 hoặc định dạng ngày của Excel.");
            }
        }

        foreach (var field in HeaderNumberFields)
        {
            NumberCheck(row, payload, field, null);
        }

        // The DocType comparison ignores case. Service documents need AccountCode on each line
        // instead of ItemCode, and they skip the positive-quantity rule.
        var serviceInvoice = Text(payload, "DocType").Equals("dDocument_Service", StringComparison.OrdinalIgnoreCase);
        // A missing, non-array or empty DocumentLines gives one issue with an empty field name.
        // Line-level checks have nothing to run on, so the method returns.
        if (!payload.TryGetProperty("DocumentLines", out var lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0)
        {
            Check(row, "", null, "Chứng từ chưa có dòng hàng nào.");
            return;
        }

        var lineNumber = 0;
        foreach (var line in lines.EnumerateArray())
        {
            // The counter goes up before the object check, so reported numbers stay 1-based array
            // positions even when non-object entries are skipped.
            lineNumber++;
            if (line.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (serviceInvoice && Text(line, "AccountCode").Length == 0)
            {
                Check(row, "AccountCode", lineNumber, $"Dòng hàng {lineNumber}: chứng từ dịch vụ cần tài khoản (AccountCode).");
            }

            if (!serviceInvoice && Text(line, "ItemCode").Length == 0)
            {
                Check(row, "ItemCode", lineNumber, $"Dòng hàng {lineNumber}: thiếu mã hàng (ItemCode).");
            }

            foreach (var field in LineNumberFields)
            {
                NumberCheck(row, line, field, lineNumber);
            }

            if (!serviceInvoice && line.TryGetProperty("Quantity", out var quantity))
            {
                var value = Number(quantity);
                // A null result does not match this pattern, so an unparseable Quantity is
                // reported only once, by NumberCheck. For example, "abc" gives null and is skipped
                // here, while "0" gives 0 and is reported.
                if (value is <= 0)
                {
                    Check(row, "Quantity", lineNumber, $"Dòng hàng {lineNumber}: số lượng phải lớn hơn 0.");
                }
            }
        }
    }

    /// <summary>
    /// JSON numbers are read directly. Strings are parsed with the Float style in invariant
    /// culture, so "1.5" parses but "1,5" gives null. Any other kind, such as a boolean or an
    /// object, also gives null.
    /// </summary>
    private static double? Number(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : null;
    }

    private static void NumberCheck(DocumentImportPayloadRow row, JsonElement element, string field, int? line)
    {
        // An absent or null property counts as unset, not as an error.
        if (!element.TryGetProperty(field, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return;
        }

        if (Number(value) is null)
        {
            // The line prefix is added only for line-level fields. The raw JSON text of the value
            // is quoted back in the message.
            Check(row, field, line, $"{(line.HasValue ? $"Dòng hàng {line}: " : "")}{field} phải là số ('{value}'). Dùng dấu chấm cho phần thập phân hoặc nhập dạng số trong Excel.");
        }
    }

    /// <summary>Dịch BusinessPartners.CardType của SAP sang tên hiển thị.</summary>
    private static string CardTypeText(string type)
    {
        // Any CardType other than the three listed falls back to a generic label.
        return type switch
        {
            "cCustomer" => "khách hàng",
            "cSupplier" => "nhà cung cấp",
            "cLid" => "khách hàng tiềm năng (Lead)",
            _ => "đối tác loại khác"
        };
    }

    /// <summary>
    /// Tra cứu master data theo nhóm mã (chunk 10) bằng bộ lọc OData: key eq 'code1' or key eq 'code2'...,
    /// đọc tiếp theo nextLink.
    /// </summary>
    private static async Task<Dictionary<string, JsonElement>> ReadByCodesAsync(
        UdfSapService.UdfSapCompanySession session, string baseUrl, string entity, string key, string select,
        IReadOnlyList<string> codes, CancellationToken cancellationToken)
    {
        // Keys ignore case, so a code that differs only in case still finds its element. A later
        // element with the same code overwrites an earlier one.
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Each group of 10 codes keeps the $filter short and gets its own paging loop.
        foreach (var chunk in codes.Chunk(10))
        {
            // Single quotes are doubled following OData string-literal rules, so O'Neil becomes
            // 'O''Neil'.
            var filter = string.Join(" or ", chunk.Select(code => $"{key} eq '{code.Replace("'", "''")}'"));
            var path = $"{entity}?$select={select}&$filter={Uri.EscapeDataString(filter)}";
            // The visited set is kept per chunk. It ends the loop if the server returns a next
            // link already requested, and the loop also ends when NextLink returns "".
            var visited = new HashSet<string>(StringComparer.Ordinal);
            while (path.Length > 0 && visited.Add(path))
            {
                var response = await session.SendRequestAsync(path, HttpMethod.Get, "", cancellationToken);
                if (!response.Success)
                {
                    // A failed page throws and abandons the whole lookup, including results from
                    // earlier chunks.
                    throw new InvalidOperationException($"Không đọc được {entity} (HTTP {response.StatusCode}).");
                }

                using var document = JsonDocument.Parse(response.ResponseBody);
                foreach (var element in document.RootElement.GetProperty("value").EnumerateArray())
                {
                    var code = Text(element, key);
                    if (code.Length > 0)
                    {
                        // Clone is needed because the JsonDocument is disposed at the end of each
                        // page. Elements whose key value is empty are skipped.
                        result[code] = element.Clone();
                    }
                }

                path = NextLink(document.RootElement, entity, baseUrl);
            }
        }

        return result;
    }
    private static string NextLink(JsonElement root, string entity, string baseUrl)
    {
        if (!root.TryGetProperty("odata.nextLink", out var next) && !root.TryGetProperty("@odata.nextLink", out next))
        {
            return "";
        }

        var link = next.GetString() ?? "";
        if (link.StartsWith($"{entity}?", StringComparison.Ordinal))
        {
            return link;
        }

        return baseUrl.Length > 0 && Uri.TryCreate(link, UriKind.Absolute, out var absolute) && new Uri(baseUrl).IsBaseOf(absolute)
            ? new Uri(baseUrl).MakeRelativeUri(absolute).ToString() is { } path && path.StartsWith($"{entity}?", StringComparison.Ordinal) ? path : ""
            : "";
    }

    /// <summary>
    /// Upper-casing makes item and number compare without case, even though the collections below
    /// use ordinal comparison. For example, ("it1", "b-7") gives "IT1|B-7".
    /// </summary>
    internal static string TrackingKey(string item, string number)
    {
        return (item + "|" + number).ToUpperInvariant();
    }

    /// <summary>
    /// Gathers serial keys, and batch totals keyed by item and batch, across all lines. A document
    /// without a DocumentLines array gives empty collections.
    /// </summary>
    internal static (HashSet<string> Serials, Dictionary<string, double> Batches) TrackingNumbers(JsonElement document)
    {
        var serials = new HashSet<string>(StringComparer.Ordinal);
        var batches = new Dictionary<string, double>(StringComparer.Ordinal);
        if (!document.TryGetProperty("DocumentLines", out var lines) || lines.ValueKind != JsonValueKind.Array)
        {
            return (serials, batches);
        }

        foreach (var line in lines.EnumerateArray())
        {
            var itemCode = DocumentCopyService.Text(line, "ItemCode");
            if (line.TryGetProperty("SerialNumbers", out var numbers) && numbers.ValueKind == JsonValueKind.Array)
            {
                foreach (var serial in numbers.EnumerateArray())
                {
                    serials.Add(TrackingKey(itemCode, DocumentCopyService.Text(serial, "InternalSerialNumber")));
                }
            }

            if (line.TryGetProperty("BatchNumbers", out numbers) && numbers.ValueKind == JsonValueKind.Array)
            {
                foreach (var batch in numbers.EnumerateArray())
                {
                    var key = TrackingKey(itemCode, DocumentCopyService.Text(batch, "BatchNumber"));
                    // Quantities for the same item and batch are summed, and a missing Quantity
                    // counts as 0. Rounding to 6 decimals limits floating-point drift, so batch B1
                    // with 2.5 and 1.25 totals 3.75.
                    batches[key] = Math.Round(batches.GetValueOrDefault(key) + (DocumentCopyService.Number(batch, "Quantity") ?? 0), 6);
                }
            }
        }

        return (serials, batches);
    }

    internal static string DocEntryText(IReadOnlyDictionary<string, object> row)
    {
        return DocumentWorkbook.Display(row.GetValueOrDefault("DocEntry")).Trim();
    }

    internal static string CellText(Dictionary<string, object> row, string column)
    {
        // A missing column or a null value gives "". Other values are converted in invariant
        // culture and trimmed.
        return Convert.ToString(row.GetValueOrDefault(column), CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    internal static DateTime? PeriodDate(Dictionary<string, object> period, string key)
    {
        // Only the date part is kept. A missing or unparseable value gives null.
        return DateTime.TryParse(Convert.ToString(period.GetValueOrDefault(key), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.Date
            : null;
    }

    internal static string ImportIdText(IReadOnlyDictionary<string, object> row)
    {
        return DocumentWorkbook.Display(row.GetValueOrDefault("ImportId")).Trim();
    }

    internal static string ValueText(Dictionary<string, object> row, string column)
    {
        return Convert.ToString(row.GetValueOrDefault(column), CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>
    /// Null and DBNull give null. Any other value is turned into a string in invariant culture and
    /// then parsed, so a double 12.5 becomes "12.5" and then 12.5.
    /// </summary>
    internal static double? ParseNumber(object? value)
    {
        if (value is null or DBNull)
        {
            return null;
        }

        return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
    }

    internal static string CountText(int documents, int issues, string documentWord, string issueWord)
    {
        // The issue count is appended only when it exceeds the document count. For example, (3, 5)
        // gives "3 chứng từ w (5 i)", while (3, 3) gives just "3 chứng từ w".
        return $"{documents} chứng từ {documentWord}{(issues > documents ? $" ({issues} {issueWord})" : "")}";
    }

    /// <summary>
    /// This is static, so one setting is shared by every use of the class. It can be changed from
    /// the default of 10 seconds.
    /// </summary>
    internal static TimeSpan ReconcileDelay { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Result of sending one document. DraftEntry defaults to empty when it is not given.
    /// </summary>
    private sealed record SendOutcome(string Status, int StatusCode, string DocEntry, string DocNum, string Error, string Detail, string DraftEntry = "");
}
