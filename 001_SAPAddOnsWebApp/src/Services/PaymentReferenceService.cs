/*
 * Lists a business partner's open documents from SAP and runs payment imports built against them,
 * checking before each payment is sent that the amounts still fit. ReadItemsAsync turns read-model
 * rows into PaymentOpenItem records, falling back to the Service Layer when the read connection
 * fails. Start only proceeds when a stored check under the request's id is already in _checks and
 * belongs to the selected company. It hands the job to the import service with two hooks:
 * VerifyAsync re-reads the live balances before each row is sent, and ResultBook writes the
 * outcome workbook.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.AspNetCore.DataProtection;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class PaymentReferenceService
{
    /// <summary>
    /// Resolves to "DocumentLines[0].SumApplied", because L supplies the column prefix.
    /// </summary>
    public const string AmountField = L + "SumApplied";

    /// <summary>
    /// Stored checks keyed by check id, shared across requests; Start reads from it, so a check
    /// that is not present makes Start reject the request.
    /// </summary>
    private readonly ConcurrentDictionary<string, StoredCheck> _checks = new();
    private readonly DbConfigurationService _configurations;
    private readonly UdfSapService _sap;
    private readonly SapReadService _reads;
    private readonly DocumentImportService _imports;
    private readonly DocumentTemplateService _templates;
    private readonly IDataProtector _signer;

    public PaymentReferenceService(
        DbConfigurationService configurations,
        UdfSapService sap,
        SapReadService reads,
        DocumentImportService imports,
        DocumentTemplateService templates,
        IDataProtectionProvider protection)
    {
        _configurations = configurations;
        _sap = sap;
        _reads = reads;
        _imports = imports;
        _templates = templates;
        // Data protected by this protector can only be unprotected by a protector created with the
        // same purpose string, so changing the string invalidates every link already issued.
        _signer = protection.CreateProtector("SAPAddOns.PaymentReference.Link.v1");
    }
    /// <summary>
    /// Absolute margin for treating amounts as zero or equal, which absorbs floating-point noise in
    /// balances.
    /// </summary>
    private const double Tolerance = 1e-06;
    public const int ItemLimit = 3000;
    public static bool IsAllowed(string documentType) => MarketingDocumentTypes.IsPartnerPayment(documentType);
    private static bool Incoming(string documentType) => documentType == "IncomingPayments";
    /// <summary>
    /// Picks the customer map for incoming payments and the supplier map otherwise; each map goes
    /// from object type to the item kind and the header type name.
    /// </summary>
    private static Dictionary<int, (string Kind, string HeaderType)> Types(string documentType) =>
        Incoming(documentType) ? CustomerTypes : SupplierTypes;
    /// <summary>
    /// Identifies an open item by object type, entry and line, e.g. (18, 42, 1) gives "18-42-1";
    /// VerifyAsync rebuilds the same key from a payload to match live items.
    /// </summary>
    public static string KeyOf(int objType, int docEntry, int line) => $"{objType}-{docEntry}-{line}";
    private static string PartnerWord(string documentType) => Incoming(documentType) ? "khách hàng" : "nhà cung cấp";

    private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";

    private static double Amount(object? value) =>
        value is null or DBNull ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Anything that is not plain integer text gives 0, e.g. "12.0" gives 0, and callers treat 0 as
    /// absent.
    /// </summary>
    private static int Whole(object? value) => int.TryParse(Text(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;

    /// <summary>
    /// Dates are formatted as year-month-day; other values are cut to their first 10 characters, so
    /// an ISO timestamp text keeps only its date part.
    /// </summary>
    private static string Day(object? value) => value is DateTime date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : (Text(value) is { Length: >= 10 } text ? text[..10] : Text(value));

    /// <summary>
    /// Foreign-currency items are compared and paid in their document currency, others in local
    /// currency.
    /// </summary>
    internal static double Due(PaymentOpenItem item) => item.Foreign ? item.BalanceFC : item.Balance;

    private static double DueTotal(PaymentOpenItem item) => item.Foreign ? item.TotalFC : item.Total;

    internal async Task<OpenRead> ReadItemsAsync(UdfSapTargetRow target, string documentType, DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        // Rows carry a Side column, and only rows whose side is "C" (incoming) or "S" (otherwise)
        // are kept.
        var side = Incoming(documentType) ? "C" : "S";
        var types = Types(documentType);
        try
        {
            await using var reads = _reads.Open(target);
            var result = await reads.ReadAsync("OpenItems", new SapReadArgs()
                .With("from", from).With("to", to), cancellationToken);
            var rows = result.Rows;
            string local = "";
            // A failure reading the company settings is swallowed; local currency then stays empty
            // and items keep the currency from their own row.
            try
            {
                result = await reads.ReadAsync("CompanySettings", new SapReadArgs(), cancellationToken);
                local = Text(result.Rows.FirstOrDefault()?.GetValueOrDefault("LocalCurrency"));
            }
            catch (SapReadException)
            {
            }
            var items = new List<PaymentOpenItem>();
            foreach (var row in rows.Where(r => Text(r.GetValueOrDefault("Side")) == side))
            {
                var objType = Whole(row.GetValueOrDefault("ObjType"));
                if (!types.TryGetValue(objType, out var table)) continue;
                // Amounts of object type 30 on the supplier side are negated, e.g. a Total of 500
                // becomes -500, while every other type keeps its sign.
                var sign = objType == 30 && side == "S" ? -1 : 1;
                // An item counts as foreign when its foreign total differs from zero; otherwise
                // its foreign fields are set to 0.
                var foreign = Math.Abs(Amount(row.GetValueOrDefault("TotalFC"))) > Tolerance;
                var item = new PaymentOpenItem
                {
                    ObjType = objType,
                    Kind = table.Item1,
                    DocEntry = Whole(row.GetValueOrDefault("DocEntry")),
                    DocNum = Whole(row.GetValueOrDefault("DocNum")),
                    Line = Whole(row.GetValueOrDefault("Line")),
                    SeriesName = Text(row.GetValueOrDefault("SeriesName")),
                    DocDate = Day(row.GetValueOrDefault("DocDate")),
                    DueDate = Day(row.GetValueOrDefault("DueDate")),
                    CardCode = Text(row.GetValueOrDefault("CardCode")),
                    CardName = Text(row.GetValueOrDefault("CardName")),
                    Reference = Text(row.GetValueOrDefault("Reference")),
                    Currency = Text(row.GetValueOrDefault("Currency")),
                    Branch = Whole(row.GetValueOrDefault("Branch")) is var branch && branch > 0 ? branch : null,
                    Total = sign * Amount(row.GetValueOrDefault("Total")),
                    Balance = sign * Amount(row.GetValueOrDefault("Balance")),
                    Foreign = foreign,
                    TotalFC = foreign ? sign * Amount(row.GetValueOrDefault("TotalFC")) : 0,
                    BalanceFC = foreign ? sign * Amount(row.GetValueOrDefault("BalanceFC")) : 0,
                };
                // Items whose outstanding amount is effectively zero are already settled and are
                // dropped.
                if (Math.Abs(Due(item)) < Tolerance) continue;
                if (!foreign && local.Length > 0) item.Currency = local;
                items.Add(item);
            }
            // Keys are assigned after the loop, once every kept item has its final type, entry and
            // line.
            items.ForEach(i => i.Key = KeyOf(i.ObjType, i.DocEntry, i.Line));
            return new OpenRead(items, "", local);
        }
        catch (SapReadException)
        {
            // Reached when the read connection or the open-items read fails; the message explains
            // that only single-installment documents are available and how many multi-installment
            // ones were skipped, and local currency is taken from the first non-foreign item.
            var (items, skipped) = await ServiceLayerItemsAsync(target, documentType, from, to, cancellationToken);
            return new OpenRead(items,
                "Công ty chưa có kết nối DB chỉ đọc hoặc DI API: chỉ lấy được hóa đơn, giảm trừ, hóa đơn trả trước có một kỳ thanh toán (qua Service Layer). Bút toán công nợ và hóa đơn nhiều kỳ thanh toán cần kết nối DB chỉ đọc hoặc DI API." +
                (skipped > 0 ? $" Đã bỏ {skipped} chứng từ nhiều kỳ thanh toán." : ""),
                items.FirstOrDefault(i => !i.Foreign && i.Currency.Length > 0)?.Currency ?? "");
        }
    }

    /// <summary>
    /// Validates the user's filter and throws ArgumentException with a user-facing message on the
    /// first problem it finds.
    /// </summary>
    private static Query ParseFilter(PaymentReferenceFilter filter)
    {
        static DateTime Date(string? text, DateTime fallback, string label)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date) ? date : throw new ArgumentException($"{label} không hợp lệ ('{text}').");
        }
        if (filter.Target is null) throw new ArgumentException("Chọn công ty trước.");
        if (!IsAllowed(filter.DocumentType)) throw new ArgumentException("Loại phiếu không hợp lệ.");
        // An empty To date means today and an empty From date means one year before To.
        var to = Date(filter.ToDate, DateTime.Today, "Đến ngày");
        var from = Date(filter.FromDate, to.AddYears(-1), "Từ ngày");
        if (from > to) throw new ArgumentException("Từ ngày phải trước hoặc bằng Đến ngày.");
        var docNumbers = new HashSet<int>();
        // Document numbers may be separated by whitespace, commas or semicolons; NumberStyles.None
        // rejects signs, zero is refused, and duplicates collapse, so "12, 15;12" gives {12, 15}.
        foreach (var piece in Regex.Split(filter.DocNumbers ?? "", @"[\s,;]+").Where(p => p.Length > 0))
        {
            if (!int.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number <= 0)
                throw new ArgumentException($"Số chứng từ '{piece}' không hợp lệ: chỉ nhập số, cách nhau bằng dấu phẩy hoặc xuống dòng.");
            docNumbers.Add(number);
        }
        // Unknown kinds are discarded, and if none remain every kind is searched.
        var kinds = (filter.Kinds ?? [])
            .Where(KindLabels.ContainsKey)
            .ToHashSet(StringComparer.Ordinal);
        if (kinds.Count == 0) kinds = [.. KindLabels.Keys];
        return new Query(from, to, kinds, DocumentValueMapper.CodeOf(filter.Partner ?? "", null), docNumbers);
    }

        public DocumentImportJobResponse Start(PaymentReferenceStartRequest request)
    {
        // Problems are returned as a REJECTED response rather than thrown.
        DocumentImportJobResponse Rejected(string message) => new() { Status = "REJECTED", Message = message };
        if (request.Target is null) return Rejected("Chọn công ty trước khi tạo.");
        if (!_checks.TryGetValue(request.CheckId ?? "", out var check))
            return Rejected("Lần kiểm tra file đã hết hạn (hoặc ứng dụng đã khởi động lại). Bấm \"Kiểm tra lại\" ở bước 3 rồi tạo.");
        if (check.CompanyKey != DocumentCopyWorkbook.CompanyKey(request.Target))
            return Rejected("Công ty đang chọn khác công ty của lần kiểm tra. Kiểm tra lại file ở bước 3.");
        var target = request.Target;
        // target is captured by the BeforeSend lambda so each row is verified against the company
        // chosen at start.
        var execute = new DocumentImportExecuteRequest
        {
            DocumentType = check.DocumentType, Target = target, Rows = check.Response.Rows,
            SourceSheets = check.SourceSheets, File = check.Response.File, FileName = request.FileName,
            AsDraft = request.AsDraft, Layout = Layout,
            BeforeSend = (row, cancellationToken) => VerifyAsync(target, check, row, cancellationToken),
            ResultWorkbook = (results, failedOnly, summary) => ResultBook(check, results, failedOnly, summary, request.AsDraft),
        };
        return _imports.StartJob(execute);
    }

    private const int KeptChecks = 20;
    public const string MarkerText = "SAPADDONS_PAYMENT_REFERENCE_V1";
    public const string Layout = "PAYREF";

    /// <summary>
    /// Returns null to let a row be sent, or a message that stops it; a payload without a
    /// PaymentInvoices array is not checked.
    /// </summary>
    private async Task<string?> VerifyAsync(UdfSapTargetRow target, StoredCheck check,
        DocumentImportPayloadRow row, CancellationToken cancellationToken)
    {
        using var json = JsonDocument.Parse(row.Payload);
        if (!json.RootElement.TryGetProperty("PaymentInvoices", out var lines) || lines.ValueKind != JsonValueKind.Array) return null;
        // Inverts the type map so a payload's InvoiceType name leads back to its object type; an
        // unknown name gives 0.
        var types = Types(check.DocumentType).ToDictionary(t => t.Value.Item2, t => t.Key, StringComparer.Ordinal);
        var wanted = lines.EnumerateArray().Select(l =>
        {
            var objType = types.GetValueOrDefault(l.GetProperty("InvoiceType").GetString() ?? "");
            var line = l.TryGetProperty(objType == 30 ? "DocLine" : "InstallmentId", out var number) ? number.GetInt32() : 0;
            // The foreign applied amount is preferred when present, matching Due, which uses
            // foreign balances for foreign items.
            double applied = l.TryGetProperty("AppliedFC", out var fc) ? fc.GetDouble() : l.GetProperty("SumApplied").GetDouble();
            return (Key: KeyOf(objType, l.GetProperty("DocEntry").GetInt32(), line), Applied: applied);
        }).ToList();
        // The live re-read spans the earliest to latest document date among the stored items; an
        // item missing from the check contributes today.
        var from = wanted.Select(w => check.Items.TryGetValue(w.Key, out var item) && DateTime.TryParseExact(item.DocDate, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : DateTime.Today).ToList();
        var (current, _, _) = await ReadItemsAsync(target, check.DocumentType, from.Min(), from.Max(), cancellationToken);
        var now = current.ToDictionary(i => i.Key, StringComparer.Ordinal);
        // A line is stale when its item is no longer open or its applied amount exceeds the live
        // due by more than Tolerance, e.g. applying 1,000 against a live due of 800 blocks the
        // row.
        var changed = wanted
            .Where(w => !now.TryGetValue(w.Key, out var item) || Math.Abs(w.Applied) > Math.Abs(Due(item)) + Tolerance)
            .Select(w => check.Items.TryGetValue(w.Key, out var item) ? $"{KindText(item.Kind)} {NumberText(item)}" + (now.TryGetValue(w.Key, out var live) ? " nay còn " + Money(Due(live), live.Foreign ? live.Currency : "") : " đã được trả hết") : w.Key)
            .ToList();
        // At most five stale lines are named, followed by an ellipsis when there are more.
        return changed.Count == 0 ? null :
            $"Chưa tạo phiếu này: từ lúc kiểm tra, SAP đã thay đổi số còn nợ ({string.Join("; ", changed.Take(5))}{(changed.Count > 5 ? "…" : "")}). Tải file kết quả, sửa số tiền rồi nạp lại.";
    }


    private static (byte[] Bytes, string FileName) ResultBook(StoredCheck check,
        Dictionary<string, DocumentImportResultRow> results, bool failedOnly, Action<XLWorkbook>? summary, bool asDraft)
    {
        // Rows with no result are left out; with failedOnly, only FAILED and NOT_SENT rows are
        // kept.
        bool Include(string id) => results.TryGetValue(id, out var result) && (!failedOnly || result.Status is "FAILED" or "NOT_SENT");
        var marked = new List<IReadOnlyDictionary<string, object?>>();
        var statuses = new List<string>();
        // Only the first source sheet is read, and its rows are matched to results through their
        // ImportId column.
        foreach (var row in check.SourceSheets.FirstOrDefault()?.Rows ?? [])
        {
            var id = DocumentWorkbook.Display(row.GetValueOrDefault("ImportId")).Trim();
            if (!Include(id)) continue;
            var result = results[id];
            // Rows skipped as already created report the draft flag stored with the check, while
            // the rest use this run's flag.
            var status = DocumentWorkbook.StatusText(result.Status, result.Status == "SKIPPED_CREATED" ? check.Marker.IsDraft : asDraft);
            // Copies the source row and appends the __ result columns next to the original values.
            var values = new Dictionary<string, object?>(row, StringComparer.Ordinal)
            {
                ["__Status"] = status, ["__Message"] = result.Error, ["__DocNum"] = result.DocNum,
                ["__DocEntry"] = result.DocEntry, ["__DraftEntry"] = result.DraftEntry, ["__Detail"] = result.Detail,
            };
            marked.Add(values);
            statuses.Add(status);
        }
        var book = check.Marker with { IsResult = true, IsDraft = asDraft };
        var bytes = WriteBook(check.Template, check.DocumentType, marked, book, statuses, summary);
        // The file name carries the document type, whether it is the failed-only or full result,
        // and the local time to the minute.
        return (bytes, $"{check.DocumentType}_TheoHoaDon_{(failedOnly ? "PhieuLoi" : "KetQua")}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
    }

    private const string L = "DocumentLines[0].";

    /// <summary>
    /// Uses Vietnamese grouping with up to six decimals, so 1234567.5 prints as "1.234.567,5".
    /// </summary>
    private static string Format(double amount) => amount.ToString("#,##0.######", CultureInfo.GetCultureInfo("vi-VN"));

    private static string Money(double amount, string currency) => currency.Length > 0 ? Format(amount) + " " + currency : Format(amount);

    /// <summary>
    /// Returns null when the node is absent and NaN when it is present but not numeric, so callers
    /// can tell a missing rate from a bad one.
    /// </summary>
    private static double? RateOf(System.Text.Json.Nodes.JsonNode? node) => node is null ? null
        : node.GetValueKind() == System.Text.Json.JsonValueKind.Number ? node.GetValue<double>()
        : double.TryParse(node.ToString().Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rate) ? rate : double.NaN;

    /// <summary>
    /// Same convention as RateOf: null for no value and NaN for text that does not parse with the
    /// invariant culture.
    /// </summary>
    private static double? NumberOf(object? value) => value switch
    {
        null => null, double number => number, long number => number, int number => number,
        decimal number => (double)number,
        _ => double.TryParse(DocumentWorkbook.Display(value).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : double.NaN,
    };

    /// <summary>
    /// Column prefixes under the first document line, e.g. "DocumentLines[0].Ref.".
    /// </summary>
    private const string RefPrefix = L + "Ref.";

    private const string KeyPrefix = L + "Key.";

    private const string RateField = "DocRate";

    private const string PaymentTotalField = "__PaymentTotal";

    /// <summary>
    /// Name of the signature column under the Key prefix, "DocumentLines[0].Key.Signature".
    /// </summary>
    private const string SignatureField = L + "Key.Signature";
}
