/*
 * Declares the immutable records that PaymentReferenceService passes between its steps; all are
 * private to the class except OpenRead, which the rest of the assembly can use.
 */
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class PaymentReferenceService
{
    /// <summary>
    /// Ties one document line, keyed by object type, entry and line number, to an amount, the
    /// balance recorded at download and the Excel row it came from.
    /// </summary>
    private sealed record UsedLine(
        string Key,
        int ObjType,
        int DocEntry,
        int Line,
        string CardCode,
        string Branch,
        string Date,
        double BalanceAtDownload,
        double Amount,
        int ExcelRow,
        string Number,
        string Currency,
        string Shown);

    /// <summary>
    /// Bundles one import row with its JSON payload, issues, currency, date and payment.
    /// </summary>
    private sealed record Pending(
        DocumentImportPayloadRow Row,
        JsonObject Payload,
        List<DocumentIssue> Issues,
        string Currency,
        DateTime Date,
        PaymentReferencePayment Payment);

    internal sealed record OpenRead(List<PaymentOpenItem> Items, string Note, string LocalCurrency);

    /// <summary>
    /// Record equality compares the HashSet members by reference, so two queries with equal set
    /// contents are still unequal.
    /// </summary>
    private sealed record Query(
        DateTime From,
        DateTime To,
        HashSet<string> Kinds,
        string Partner,
        HashSet<int> Numbers);

    private sealed partial record StoredCheck(
        string Id,
        string CompanyKey,
        string DocumentType,
        PaymentReferenceCheckResponse Response,
        List<DocumentGridSheet> SourceSheets,
        Marker Marker,
        SavedDocumentTemplate Template,
        Dictionary<string, PaymentOpenItem> Items,
        DateTimeOffset CreatedAt);
}
