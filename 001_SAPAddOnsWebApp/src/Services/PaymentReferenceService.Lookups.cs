using System.Globalization;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.DataProtection;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Chứng từ tham chiếu — chứng từ còn nợ có kèm số tiền còn lại. Người dùng tải một trang tính chứa
/// toàn bộ chứng từ còn nợ đủ điều kiện, thêm các trường riêng, điền số tiền cấn trừ rồi tải lên để tạo
/// phiếu thu/chi. Mỗi dòng cấn trừ <b>một</b> chứng từ gốc.
/// </summary>
public sealed partial class PaymentReferenceService
{
    /// <summary>
    /// Tìm chứng từ còn nợ theo một bộ lọc. Dùng chung cho thao tác tải trang tính và chế độ duyệt
    /// trước: chạy đúng truy vấn của máy đích và lọc trên bộ nhớ, để danh sách xem trước trùng khớp
    /// từng chứng từ với phần tải về.
    /// </summary>
    public async Task<PaymentOpenResponse> FindAsync(PaymentReferenceFilter filter, CancellationToken cancellationToken)
    {
        var query = ParseFilter(filter);

        var (all, warning, localCurrency) = await ReadItemsAsync(filter.Target, filter.DocumentType, query.From, query.To, cancellationToken);

        var response = new PaymentOpenResponse { Limit = ItemLimit, Warning = warning, LocalCurrency = localCurrency };

        // Partner and branch options are built from all items before the partner, number and
        // branch filters, so the pickers keep offering choices outside the current selection.
        response.Partners = all.Where(static item => item.CardCode.Length > 0)
            .GroupBy(item => item.CardCode, StringComparer.OrdinalIgnoreCase)
            .Select(group => new DocumentCopyOption { Code = group.Key, Name = NamedText(DocumentCopyWorkbook.SingleLine(group.First().CardName)) })
            .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        var branches = all.Where(static item => item.Branch.HasValue).Select(static item => item.Branch!.Value).Distinct().Order().ToList();
        // Branch names are only read when some item has a branch; a missing name falls back to
        // "Chi nhánh" plus the id.
        var names = branches.Count == 0 ? [] : await BranchNamesAsync(filter.Target, cancellationToken);
        response.Branches = branches.Select(branch => new DocumentCopyOption {
            Code = branch.ToString(CultureInfo.InvariantCulture),
            Name = names.GetValueOrDefault(branch, $"Chi nhánh {branch}") }).ToList();

        // Filtering happens in memory on the same read used for the download, so the preview
        // matches the file row for row.
        var items = Filtered(all, query, filter.BranchId).ToList();

        var partnerWord = PartnerWord(filter.DocumentType);
        // Vượt giới hạn thì không trả danh sách. Cắt bớt số chứng từ sẽ chỉ giữ lại một phần chứng từ
        // còn nợ của bộ lọc.
        if (items.Count > ItemLimit)
        {
            response.TooMany = true;
            response.Message = $"Có {items.Count} chứng từ còn nợ theo bộ lọc này, vượt giới hạn {ItemLimit} của một file. Thu hẹp bộ lọc: chọn {partnerWord}, rút ngắn khoảng ngày hoặc chọn loại chứng từ.";
            return response;
        }

        response.Items = items;
        // Success means at least one item; an empty result still returns a message with the date
        // range to widen.
        response.Success = items.Count > 0;
        var foreignCount = items.Count(static item => item.Foreign);
        response.Message = response.Success
            ? $"Tìm thấy {items.Count} chứng từ còn nợ của {items.Select(static item => item.CardCode).Distinct(StringComparer.OrdinalIgnoreCase).Count()} {partnerWord}.{(foreignCount > 0 ? $" {foreignCount} chứng từ ngoại tệ: số còn nợ và số tiền cấn trừ theo loại tiền của chứng từ, phiếu trả bằng loại tiền đó." : "")}"
            : $"Không có chứng từ còn nợ nào từ {query.From:dd/MM/yyyy} đến {query.To:dd/MM/yyyy} theo bộ lọc này. Thử nới khoảng ngày hoặc bỏ lọc {partnerWord} / số chứng từ / chi nhánh.";
        return response;
    }

    /// <summary>
    /// Bộ lọc thuần trên bộ nhớ: loại chứng từ, đối tác, số chứng từ và chi nhánh, rồi sắp theo đối tác,
    /// hạn thanh toán, số chứng từ và dòng.
    /// </summary>
    private static IEnumerable<PaymentOpenItem> Filtered(IEnumerable<PaymentOpenItem> items, Query query, int? branch) =>
        items.Where(i => query.Kinds.Contains(i.Kind))
            .Where(i => query.Partner.Length == 0 || i.CardCode.Equals(query.Partner, StringComparison.OrdinalIgnoreCase))
            .Where(i => query.Numbers.Count == 0 || query.Numbers.Contains(i.DocNum))
            .Where(i => branch is { } b ? i.Branch == b : true)
            .OrderBy(i => i.CardCode, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.DueDate, StringComparer.Ordinal).ThenBy(i => i.DocNum).ThenBy(i => i.Line);

    /// <summary>
    /// Tỷ giá tại một ngày cho từng cặp loại tiền và ngày, đọc một lần qua <c>ExchangeRates</c>; không đọc
    /// được thì hỏi từng cặp qua <c>SBOBobService_GetCurrencyRate</c>, tối đa <see cref="KeptChecks"/> cặp.
    /// </summary>
    internal async Task<(Dictionary<(string Currency, DateTime Date), double> Rates, bool Checked)> RatesAsync(UdfSapTargetRow target, IReadOnlyCollection<(string Currency, DateTime Date)> wanted, CancellationToken cancellationToken)
    {
        var rates = new Dictionary<(string, DateTime), double>();
        // With nothing to look up, an empty result counts as checked and no session is opened.
        if (wanted.Count == 0) return (rates, true);
        try
        {
            await using var reads = _reads.Open(target);
            // One read covers the whole date span from the earliest to the latest wanted date, so
            // it may return rates for dates no item needs.
            var result = await reads.ReadAsync("ExchangeRates", SapReadArgs.List("currencies", wanted.Select(w => w.Currency).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                .With("from", wanted.Min(w => w.Date)).With("to", wanted.Max(w => w.Date)), cancellationToken);
            foreach (var row in result.Rows)
                if (DateTime.TryParseExact(Day(row.GetValueOrDefault("RateDate")), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                {
                    var rate = Amount(row.GetValueOrDefault("Rate"));
                    // Currency is upper-cased in the key so lookups match regardless of the case
                    // the read returns.
                    if (rate > 0) rates[(Text(row.GetValueOrDefault("Currency")).ToUpperInvariant(), d.Date)] = rate;
                }
            return (rates, true);
        }
        catch (SapReadException) { }
        try
        {
            using var session = await _sap.CreateCompanySessionAsync(target, "", "", "", cancellationToken);
            // The per-pair fallback is capped at KeptChecks distinct pairs; pairs beyond that get
            // no rate, yet Checked is still true.
            foreach (var (currency, date) in wanted.Distinct().Take(KeptChecks))
            {
                var response = await session.SendRequestAsync("SBOBobService_GetCurrencyRate", HttpMethod.Post,
                    JsonSerializer.Serialize(new { Currency = currency, Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }), cancellationToken);
                // The service may return the rate as a quoted JSON string, so quotes are trimmed
                // before parsing; zero or negative rates are dropped.
                if (response.Success && double.TryParse(response.ResponseBody.Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) && rate > 0)
                    rates[(currency.ToUpperInvariant(), date.Date)] = rate;
            }
            return (rates, true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return (rates, false); }
    }

    /// <summary>
    /// Tên chi nhánh theo mã chi nhánh (<c>BPLID</c> → <c>BPLName</c>); mã trùng thì lấy tên đầu tiên.
    /// </summary>
    private async Task<Dictionary<int, string>> BranchNamesAsync(UdfSapTargetRow target, CancellationToken cancellationToken)
    {
        try
        {
            await using var reads = _reads.Open(target);
            var result = await reads.ReadAsync("Branches", new SapReadArgs(), cancellationToken);

            return result.Rows.Select(r => (Id: Whole(r.GetValueOrDefault("BPLID")), Name: Text(r.GetValueOrDefault("BPLName"))))
                .Where(b => b.Id > 0).GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First().Name);
        }
        catch (SapReadException) { return new Dictionary<int, string>(); }
    }

    /// <summary>Giữ một bản kiểm; trùng Id thì thay bản cũ, bản hết hạn hoặc ngoài 20 bản mới nhất sẽ được lược đi.</summary>
    private void Keep(StoredCheck check)
    {
        // Entries older than CheckLifetime and every entry beyond the KeptChecks newest are
        // collected into a list first, because removing while enumerating the dictionary values is
        // avoided; the new check is added after pruning, so up to KeptChecks + 1 can remain.
        foreach (var stale in _checks.Values.Where(c => DateTimeOffset.UtcNow - c.CreatedAt > CheckLifetime).Concat(
            _checks.Values.OrderByDescending(c => c.CreatedAt).Skip(KeptChecks)).ToList())
            _checks.TryRemove(stale.Id, out _);
        _checks[check.Id] = check;
    }

    /// <summary>Ghi dấu nhận dạng vào một trang ẩn; dùng chung cho mẫu phiếu và kết quả tải lên.</summary>
    private static void WriteMarker(XLWorkbook book, Marker marker)
    {
        var cached = book.Worksheets.Add("__Template");
        string[] fields =
        [
            MarkerText, marker.DocumentType, marker.CompanyKey, marker.IsResult ? "RESULT" : "TEMPLATE",
            marker.Environment, marker.Host, marker.Company, marker.IsDraft ? "DRAFT" : "", marker.DownloadedAt
        ];
        for (var column = 0; column < fields.Length; column++) cached.Cell(1, column + 1).Value = fields[column];
        // VeryHidden keeps the marker sheet out of Excel's unhide menu, so users do not edit the
        // marker by accident.
        cached.Visibility = XLWorksheetVisibility.VeryHidden;
    }

    /// <summary>Đọc dấu nhận dạng của trang tính; không có trang ẩn hoặc sai dấu thì trả về null.</summary>
    private static Marker? ReadMarker(XLWorkbook book)
    {
        var sheet = book.Worksheets.FirstOrDefault(s => s.Name == "__Template");
        // A workbook without the sheet or with a different first cell is treated as not produced
        // here, and the caller gets null.
        if (sheet is null || sheet.Cell(1, 1).GetString() != MarkerText) return null;
        return new Marker(Cell(2), Cell(3), Cell(4) == "RESULT", Cell(5), Cell(6), Cell(7), Cell(8) == "DRAFT", Cell(9));

        string Cell(int column) => sheet.Cell(1, column).GetString();
    }

    /// <summary>Mẫu tiêu đề: ưu tiên mẫu đã lưu, không có thì dựng từ trường mẫu.</summary>
    private async Task<SavedDocumentTemplate> HeaderTemplateAsync(UdfSapTargetRow target, string documentType, bool refresh, CancellationToken cancellationToken)
    {
        var saved = _templates.GetSaved(new DocumentTemplateRequest { DocumentType = documentType, Target = target });
        var template = new SavedDocumentTemplate { References = saved?.References ?? [] };
        if (saved?.Columns is { Count: > 0 })
            template.Columns = saved.Columns.Where(c => !c.Path.StartsWith(L, StringComparison.Ordinal) && !NotHeaderFields.Contains(c.Path)).ToList();
        else
            template.Columns = DocumentTemplateService.PaymentPresetFields.Where(f => !NotHeaderFields.Contains(f))
                .Select(f => new DocumentTemplateColumn { Path = f, Label = DocumentTemplateService.PaymentLabel(f, documentType), DataType = PresetTypes.GetValueOrDefault(f, "Edm.String") }).ToList();
        // References are re-read only on refresh; otherwise the saved ones, or an empty list, are
        // kept.
        if (refresh) template.References = await _templates.ReadReferencesAsync(target, documentType, template, cancellationToken);
        return template;
    }

    /// <summary>Nhãn của loại chứng từ; không có nhãn thì giữ nguyên tên loại.</summary>
    private static string KindText(string kind) => KindLabels.GetValueOrDefault(kind, kind);

    /// <summary>Số chứng từ kèm tên series và dòng hoặc kỳ, để nhiều dòng của một chứng từ vẫn phân biệt được.</summary>
    private static string NumberText(PaymentOpenItem item) =>
        $"{item.DocNum}{(item.SeriesName.Length > 0 ? " · " + item.SeriesName : "")}" +
        $"{(item.ObjType == 30 ? $" · dòng {item.Line + 1}" : item.Line > 1 ? $" · kỳ {item.Line}" : "")}";

    private Dictionary<string, object?> RowOf(PaymentOpenItem item, string importId, Marker marker)
    {
        var row = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["ImportId"] = importId,
            [L + "Ref.Kind"] = KindText(item.Kind),
            [L + "Ref.DocNum"] = NumberText(item),
            [L + "Ref.DocDate"] = item.DocDate,
            [L + "Ref.DueDate"] = item.DueDate
        };
        row[L + "Ref.Partner"] = DocumentValueMapper.ReferenceText(new DocumentReferenceValue { Id = item.CardCode, Name = item.CardName });
        row[L + "Ref.Reference"] = item.Reference.Length > 0 ? item.Reference : null;
        row[L + "Ref.Currency"] = item.Currency.Length > 0 ? item.Currency : null;
        row[L + "Ref.Total"] = DueTotal(item);
        row[L + "Ref.Balance"] = Due(item);
        // The settle amount defaults to the full remaining balance; the user lowers it to settle
        // part of a document.
        row[AmountField] = Due(item);

        row[KeyPrefix + "ObjType"] = item.ObjType;
        row[KeyPrefix + "DocEntry"] = item.DocEntry;
        row[KeyPrefix + "Line"] = item.Line;
        row[KeyPrefix + "CardCode"] = item.CardCode;
        // The balance at download time is kept in a signed key column so the upload can tell
        // whether the open amount has changed since.
        row[KeyPrefix + "Balance"] = Due(item);
        row[KeyPrefix + "Date"] = item.DocDate;
        // A missing branch becomes an empty string rather than null, so the signed text is stable
        // across download and upload.
        row[KeyPrefix + "Branch"] = item.Branch?.ToString(CultureInfo.InvariantCulture) ?? "";
        // Currency is written only for foreign-currency items; Canonical skips an empty Currency,
        // so local-currency rows sign the same whether the column is blank or missing.
        row[KeyPrefix + "Currency"] = item.Foreign ? item.Currency : "";
        // The signature covers only the key columns (ObjType, DocEntry, Line, CardCode, Balance,
        // Date, Branch, Currency) plus company key and document type, so a user may edit the
        // amount and free columns but not which document a row settles or its balance at download.
        row[SignatureField] = DocumentCopyWorkbook.Sign(_signer, Canonical(marker, row));
        return row;
    }

    /// <summary>
    /// Chuỗi ký: khoá công ty, loại chứng từ, rồi từng cột khoá theo thứ tự <see cref="KeyFields"/>, giá trị
    /// qua <see cref="DocumentWorkbook.Display"/>; cột Currency rỗng thì bỏ qua.
    /// </summary>
    private static string Canonical(Marker marker, IReadOnlyDictionary<string, object?> row)
    {
        // Company key and document type start the signed text, so a row signed for one company or
        // document type fails verification under another.
        var value = new StringBuilder().Append(marker.CompanyKey).Append('\n').Append(marker.DocumentType).Append('\n');
        foreach (var field in KeyFields)
        {
            var text = DocumentWorkbook.Display(row.GetValueOrDefault(KeyPrefix + field)).Trim();
            // An empty Currency is left out entirely, not written as "Currency=", so
            // local-currency rows keep the same canonical string.
            if (field is "Currency" && text.Length is 0) continue;
            value.Append(field).Append('=').Append(text).Append('\n');
        }
        return value.ToString();
    }
}
