using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>Message of an exception and its inner exceptions, each text once.</summary>
    private static string Flatten(Exception exception)
    {
        var messages = new List<string>();
        for (Exception? item = exception; item is not null; item = item.InnerException) messages.Add(item.Message);
        return string.Join(" | ", messages.Distinct());
    }

    /// <summary>Error-level messages of a row joined by " | "; empty when the row has none.</summary>
    private static string ErrorText(IEnumerable<DocumentIssue> issues) =>
        string.Join(" | ", issues.Where(i => i.Severity == "error").Select(i => i.Message));

    /// <summary>
    /// A date read from the company database: a DateTime as is, text in yyyy-MM-dd (with or
    /// without time) or the invariant format. Anything else gives DateTime.MinValue, which never
    /// matches a posting date.
    /// </summary>
    private static DateTime ParseSqlDate(object? value) => value switch
    {
        DateTime date => date,
        DateTimeOffset offset => offset.DateTime,
        string text when text.Trim().Length >= 10
            && DateTime.TryParseExact(text.Trim()[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) => day,
        not null when DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) => parsed,
        _ => DateTime.MinValue,
    };

    /// <summary>
    /// A foreign amount in the local currency at the given rate: multiplied with direct quotation,
    /// divided with indirect quotation, rounded to the company's amount decimals when known.
    /// </summary>
    private static double ExchangedAmount(int? decimals, bool directRate, double amount, double rate)
    {
        if (amount == 0 || rate <= 0) return 0;
        var local = directRate ? amount * rate : amount / rate;
        return decimals.HasValue ? Round(local, decimals) : local;
    }

    /// <summary>
    /// Whether a journal entry read back from SAP is the one just sent: not claimed by an earlier
    /// row, same memo and reference, same number of lines and the same debit total (half a cent
    /// apart at most). A key whose tax lines SAP still adds (LineCount -1, Debit 0) skips the line
    /// count and total.
    /// </summary>
    private static bool MatchesJournal(JsonElement entry, (string Date, string Memo, string Reference, double Debit, int LineCount) key, IReadOnlySet<string> claimed)
    {
        if (claimed.Contains(Text(entry, "JdtNum"))) return false;
        if (Text(entry, "Memo") != key.Memo || Text(entry, "Reference") != key.Reference) return false;
        var lines = entry.TryGetProperty("JournalEntryLines", out var found) && found.ValueKind == JsonValueKind.Array
            ? found.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.Object).ToList()
            : [];
        if (key.LineCount >= 0 && lines.Count != key.LineCount) return false;
        return key.Debit == 0 || Math.Abs(lines.Sum(l => Amount(l, "Debit")) - key.Debit) < 0.005;
    }

    /// <summary>
    /// Whether a payment read back from SAP is the one just sent: not claimed by an earlier row
    /// and the same reference, date and amounts.
    /// </summary>
    private static bool MatchesPayment(JsonElement payment, (string Card, string Date, string Reference, double Cash, double Transfer) key, IReadOnlySet<string> claimed) =>
        !claimed.Contains(Text(payment, "DocEntry")) && SamePayment(payment, key);

    private static readonly Regex LinePathPattern = new(@"^DocumentLines\[(\d+)\]\.(.+)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// One document from one row of a stored procedure result. In JSON mode the Payload column
    /// holds the document as a JSON object. In GRID mode each column is a field: plain names go to
    /// the header, "DocumentLines[n].Field" to line n. ImportId names the document (the row number
    /// when it is empty); result columns (DocEntry, DocNum, __...) are not sent.
    /// </summary>
    private static DocumentImportPayloadRow CreatePayloadRow(int rowNumber, Dictionary<string, object?> values, string dataMode)
    {
        var importId = (Convert.ToString(values.GetValueOrDefault("ImportId"), CultureInfo.InvariantCulture) ?? "").Trim();
        var row = new DocumentImportPayloadRow
        {
            RowNumber = rowNumber,
            ImportId = importId.Length > 0 ? importId : rowNumber.ToString(CultureInfo.InvariantCulture),
        };
        if (string.Equals(dataMode, "JSON", StringComparison.OrdinalIgnoreCase))
        {
            ReadPayload(row, (Convert.ToString(values.GetValueOrDefault("Payload"), CultureInfo.InvariantCulture) ?? "").Trim());
            row.Error = ErrorText(row.Issues);
            return row;
        }

        var payload = new JsonObject();
        var lines = new SortedDictionary<int, JsonObject>();
        foreach (var (column, value) in values)
        {
            if (value is null || column.Equals("ImportId", StringComparison.OrdinalIgnoreCase) || DocumentWorkbook.IsSystemField(column)) continue;
            var node = ExcelNode(value);
            var match = LinePathPattern.Match(column);
            if (match.Success)
            {
                var index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (!lines.TryGetValue(index, out var line)) lines[index] = line = new JsonObject();
                line[match.Groups[2].Value] = node;
            }
            else
            {
                payload[column] = node;
            }
        }
        if (lines.Count > 0) payload["DocumentLines"] = new JsonArray(lines.Values.Select(l => (JsonNode)l).ToArray());
        row.Payload = payload.ToJsonString();
        return row;
    }

    /// <summary>Cột Payload (chế độ JSON): một đối tượng JSON, giữ nguyên văn bản; khác đi thì ghi lỗi cho dòng.</summary>
    private static void ReadPayload(DocumentImportPayloadRow row, string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text.Length > 0 ? text : "{}");
            if (document.RootElement.ValueKind == JsonValueKind.Object) row.Payload = document.RootElement.GetRawText();
            else Check(row, "Payload", null, "Cột Payload không phải một đối tượng JSON.");
        }
        catch (JsonException exception)
        {
            Check(row, "Payload", null, "Cột Payload không phải JSON hợp lệ: " + exception.Message);
        }
    }
}
