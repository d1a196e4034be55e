/*
 * Holds the records and rule classes that the document copy check passes between its steps. A
 * stored check keeps a response, a workbook marker and lot data for one company and one source and
 * target type. A checked document holds its lines, JSON payload and issue list. Copy rules
 * describe the locked fields for each flow.
 */
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    private sealed partial record SourceRow;

    private sealed record StoredCheck(
        string Id,
        string CompanyKey,
        string SourceType,
        string TargetType,
        DocumentCopyCheckResponse Response,
        DocumentCopyWorkbook.MarkerInfo Marker,
        DateTimeOffset CreatedAt)
    {
        /// <summary>
        /// Lots is not a positional parameter, so it can only be set in an object initializer or a
        /// with-expression.
        /// </summary>
        public LotCheckData Lots { get; init; }
    }

    internal sealed record CheckedLine(
        int ExcelRow,
        int LineNo,
        int BaseLine,
        string ItemCode,
        string Warehouse,
        double Quantity,
        double UnitsPerQuantity,
        JsonObject Payload,
        DocumentCopyLine View);

    internal sealed record CheckedDocument(
        int Entry,
        string Label,
        DocumentImportPayloadRow Row,
        DocumentCopyDocument Display,
        JsonObject Payload,
        List<CheckedLine> Lines,
        List<DocumentIssue> Issues)
    {
        /// <summary>
        /// The row's payload string is rewritten only when the JSON object has at least one
        /// property, so an empty payload keeps the row's existing value; Finish then runs with the
        /// issue list in either case.
        /// </summary>
        public void Refresh()
        {
            if (Payload.Count > 0)
            {
                Row.Payload = Payload.ToJsonString(PayloadOptions);
            }

            Finish(Row, Issues);
        }
    }

    internal sealed record CheckedLines(
        List<CheckedDocument> Documents,
        List<string> Warnings);

    private sealed class CopyRules
    {
        public List<string> Locked { get; set; } = new();
        public Dictionary<string, string> NewDocument { get; set; } = new();
        public Dictionary<string, FlowRule> Flows { get; set; } = new();
        /// <summary>The field that carries the link to the base document; it is locked in every flow.</summary>
        public BaseDocumentRule BaseDocument { get; set; } = new();
    }

    private sealed class BaseDocumentRule
    {
        public string Path { get; set; } = "";
    }

    private sealed class FlowRule
    {
        /// <summary>
        /// When not set, this stays false.
        /// </summary>
        public bool AllowOverQuantity { get; set; }
        public List<string> Locked { get; set; } = new();
    }
}
