/*
 * Builds the Excel workbook used to create incoming or outgoing payments that settle open
 * documents the user selected, and serves it for download. DownloadAsync reads open items from SAP
 * and keeps only the ticked ones. It sorts them so that each partner-and-currency group is
 * contiguous, gives each group a payment number, and prefills the date and exchange rate on the
 * group's first row. WriteBook gets its column order from Columns and writes the data sheet
 * through DocumentWorkbook. It then adds a per-row SUMIFS total, blocks typing into that total,
 * and appends the guide sheet, an optional summary and the marker. The ObjType tables map document
 * codes to kinds, entity names and payment line types, and GroupOf with CurrencyOf decides which
 * rows belong to one payment.
 */
using System.Globalization;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Import phieu thu / phieu chi can tru chung tu con no: tai file Excel cac chung tu con no da chon,
/// cac dong cung so phieu thanh mot phieu, sua So tien can tru roi nap lai de tao phieu.
/// </summary>
public sealed partial class PaymentReferenceService
{
    /// <summary>Ten hien thi cua tung loai chung tu con no.</summary>
    public static readonly IReadOnlyDictionary<string, string> KindLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Invoice"] = "Hóa đơn",
            ["CreditNote"] = "Giảm trừ",
            ["DownPayment"] = "Hóa đơn trả trước",
            ["Journal"] = "Bút toán"
        };

    /// <summary>
    /// Cot tham chieu (DocumentLines[0].Ref.*) mo ta chung tu can tru: duong dan, nhan va do rong cot.
    /// </summary>
    private static readonly (string Path, string Label, double Width)[] RefColumns =
    {
        ("DocumentLines[0].Ref.Kind", "Loại chứng từ", 16),
        ("DocumentLines[0].Ref.DocNum", "Số chứng từ", 16),
        ("DocumentLines[0].Ref.DocDate", "Ngày chứng từ", 13),
        ("DocumentLines[0].Ref.DueDate", "Hạn thanh toán", 13),
        ("DocumentLines[0].Ref.Partner", "Đối tác", 30),
        ("DocumentLines[0].Ref.Reference", "Tham chiếu", 16),
        ("DocumentLines[0].Ref.Currency", "Loại tiền", 10),
        ("DocumentLines[0].Ref.Total", "Tổng tiền", 15),
        ("DocumentLines[0].Ref.Balance", "Còn nợ lúc tải", 16)
    };

    /// <summary>
    /// Column order matters: WriteBook finds sheet columns by their position in this list. Groups
    /// run LINK, SOURCE, LINE, HEADER, the optional rate, CALC, KEY, and SYSTEM only when building
    /// a result file.
    /// </summary>
    private static List<DocumentWorkbook.SheetColumn> Columns(XLWorkbook book, SavedDocumentTemplate template, string documentType, bool result, bool foreign)
    {
        var columns = new List<DocumentWorkbook.SheetColumn>
        {
            new("ImportId", "Số phiếu", "LINK", "Edm.String",
                "Các dòng cùng số thành một phiếu (một phiếu một đối tác). Điền sẵn mỗi đối tác một số; đổi số để tách hoặc gộp phiếu. Số này dùng để đối chiếu kết quả, không gửi vào SAP.")
        };
        // Every reference column is locked. Total and Balance are typed Edm.Double and get
        // explanatory notes, while the other reference columns are plain strings.
        columns.AddRange(RefColumns.Select(c => new DocumentWorkbook.SheetColumn(c.Path, c.Label, Group: "SOURCE", DataType: c.Path.EndsWith("Total", StringComparison.Ordinal) || c.Path.EndsWith("Balance", StringComparison.Ordinal) ? "Edm.Double" : "Edm.String",
            Note: c.Path.EndsWith("Balance", StringComparison.Ordinal) ? "Số còn nợ lúc tải file, theo loại tiền của chứng từ. Khi nạp file, ứng dụng đọc lại số còn nợ mới nhất từ SAP."
                : c.Path.EndsWith("Total", StringComparison.Ordinal) ? "Theo loại tiền của chứng từ (cột Loại tiền)." : null, Locked: true)));
        columns.Add(new DocumentWorkbook.SheetColumn(AmountField, "Số tiền cấn trừ", "LINE", "Edm.Double",
            "Điền sẵn bằng số còn nợ, theo loại tiền của chứng từ. Trả một phần thì sửa số; không cấn trừ dòng này thì để trống hoặc 0. Giảm trừ và số dư ngược chiều mang số âm, như cửa sổ phiếu của SAP.", null, true));
        // Template columns follow the template's own order, and each gets a note and a dropdown
        // source built from the workbook and template.
        foreach (var column in template.Columns)
        {
            columns.Add(new DocumentWorkbook.SheetColumn(column.Path, column.Label, "HEADER", column.DataType,
                DocumentWorkbook.ColumnNote(template, column.Path, column.DataType), DocumentWorkbook.TemplateList(book, column.Path, column.DataType, template)));
        }

        // The rate column exists only when some row is foreign, so WriteBook must check the same
        // flag before looking it up.
        if (foreign)
        {
            columns.Add(new DocumentWorkbook.SheetColumn(RateField, DocumentTemplateService.PaymentLabel(RateField, documentType), "HEADER", "Edm.Double",
                "Tỷ giá của phiếu ngoại tệ, điền ở dòng đầu của phiếu. Điền sẵn tỷ giá SAP của ngày hạch toán lúc tải file; đổi Posting Date thì sửa tỷ giá theo ngày mới, hoặc xóa trống để SAP dùng tỷ giá của ngày hạch toán. Phiếu tiền hạch toán bỏ qua cột này."));
        }

        // The CALC column gets no values from the rows; WriteBook fills its cells with formulas.
        columns.Add(new DocumentWorkbook.SheetColumn(PaymentTotalField, "Tổng tiền phiếu", Group: "CALC", DataType: "Edm.Double",
            "Excel tự tính: tổng Số tiền cấn trừ của các dòng cùng số phiếu. Đây là số tiền của phiếu; phải lớn hơn 0."));
        // Adds one KEY column per KeyFields entry, named KeyPrefix plus the field, followed by the
        // signature column.
        columns.AddRange(KeyFields.Select(f => new DocumentWorkbook.SheetColumn(KeyPrefix + f, f, Group: "KEY")));
        columns.Add(new DocumentWorkbook.SheetColumn(SignatureField, "Chữ ký", Group: "KEY"));
        if (result)
        {
            columns.AddRange(DocumentWorkbook.SystemColumns.Select(s => new DocumentWorkbook.SheetColumn(s.Field, s.Caption, Group: "SYSTEM")));
        }
        return columns;
    }

    /// <summary>
    /// Only the HEADER title depends on direction: it says receipt for incoming types and payment
    /// otherwise.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BandTitles(string documentType) => new Dictionary<string, string>
    {
        ["LINK"] = "SỐ PHIẾU",
        ["SOURCE"] = "CHỨNG TỪ CẤN TRỪ · lấy từ SAP, không sửa",
        ["LINE"] = "SỐ TIỀN",
        ["HEADER"] = "THÔNG TIN " + (Incoming(documentType) ? "PHIẾU THU" : "PHIẾU CHI") + " · điền ở dòng đầu của mỗi phiếu",
        ["CALC"] = "KIỂM TRA"
    };

    /// <summary>
    /// Produces the xlsx bytes. Rows must arrive already sorted so that rows sharing an ImportId
    /// are adjacent, because banding and the first-row-of-payment prefills rely on that.
    /// </summary>
    private static byte[] WriteBook(SavedDocumentTemplate template, string documentType, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, Marker marker, IReadOnlyList<string>? statuses = null, Action<XLWorkbook>? summary = null)
    {
        // Ngay trong JSON la chuoi ISO ("2026-07-11"); chi ep o day cho dung kieu Ngay thang
        // cua cac cot ngay trong mau.
        var dateFields = template.Columns.Where(c => c.DataType.StartsWith("Edm.Date", StringComparison.Ordinal)).Select(c => c.Path).ToHashSet(StringComparer.Ordinal);
        using var book = new XLWorkbook();
        // Only template date columns are converted. A string that fails to parse stays as text,
        // and values in non-date columns are left unchanged.
        rows = rows.Select(WithDates).ToList();
        // A single row with a non-blank currency is enough to add the rate column for the whole
        // sheet.
        bool foreign = rows.Any(r => DocumentWorkbook.Display(r.GetValueOrDefault("DocumentLines[0].Key.Currency")).Trim().Length > 0);
        var columns = Columns(book, template, documentType, marker.IsResult, foreign);
        // The band flag flips each time ImportId changes from the previous row. For example,
        // PT-0001, PT-0001, PT-0002 gives false, false, true, so each adjacent run of one payment
        // shares a shade.
        var groups = new List<bool>();
        string? last = null;
        bool group = true;
        foreach (var row in rows)
        {
            var key = DocumentWorkbook.Display(row.GetValueOrDefault("ImportId"));
            if (key != last)
            {
                group = !group;
                last = key;
            }
            groups.Add(group);
        }
        // The data is written to the "Dữ liệu" sheet with banding, autofilter, group titles and
        // the per-row group flags.
        var sheet = DocumentWorkbook.WriteSheet(book, "Dữ liệu", columns, banded: true, rows,
            statuses, autoFilter: true, BandTitles(documentType), groups, AmountField);
        // Reference column widths come from the third value of each RefColumns entry.
        foreach (var ref0 in RefColumns)
        {
            var refCol = ref0.Path;
            var refWidth = ref0.Width;
            sheet.Column(ColumnIndex(refCol)).Width = refWidth;
        }
        // Money columns show thousands separators and up to six decimals, so 1234.5 displays as
        // 1,234.5.
        foreach (var money in new[] { "DocumentLines[0].Ref.Total", "DocumentLines[0].Ref.Balance", AmountField, PaymentTotalField })
        {
            sheet.Column(ColumnIndex(money)).Style.NumberFormat.Format = "#,##0.######";
        }
        if (foreign)
        {
            sheet.Column(ColumnIndex(RateField)).Style.NumberFormat.Format = "#,##0.######";
            sheet.Column(ColumnIndex(RateField)).Width = 14;
        }
        sheet.Column(ColumnIndex(AmountField)).Width = 16;
        sheet.Column(ColumnIndex(PaymentTotalField)).Width = 16;
        var importColumn = ColumnLetter("ImportId");
        var amountColumn = ColumnLetter(AmountField);
        int totalColumn = ColumnIndex(PaymentTotalField);
        // Formulas start at row 4, the first data row assumed here, and extend 200 rows past the
        // data so rows added below still get a total. ImportId is the first column (A) and the
        // amount is the eleventh (K), so row 5 reads IF(TRIM(A5&"")="","",SUMIFS(K:K,A:A,A5)). A
        // blank payment number shows as empty text rather than 0.
        for (int row = 4; row < 4 + rows.Count + 200; row++)
        {
            sheet.Cell(row, totalColumn).FormulaA1 = "IF(TRIM(" + importColumn + row + "&\"\")=\"\",\"\",SUMIFS(" + amountColumn + ":" + amountColumn + "," + importColumn + ":" + importColumn + "," + importColumn + row + "))";
        }
        // The validation covers the total column from row 4 down to Excel's last row. Its custom
        // rule =FALSE rejects every typed value with a Stop error, so the formulas cannot be
        // overwritten by typing.
        var totalGuard = sheet.Range(4, totalColumn, 1048576, totalColumn).CreateDataValidation();
        totalGuard.Custom("=FALSE");
        totalGuard.ErrorStyle = XLErrorStyle.Stop;
        totalGuard.ShowInputMessage = false;
        totalGuard.ShowErrorMessage = true;
        totalGuard.ErrorTitle = "Cột Excel tự tính";
        totalGuard.ErrorMessage = "Cột này Excel tự tính từ Số tiền cấn trừ; sửa ở cột đó.";
        // The guide, the optional summary callback and the marker sheet are added before Arrange
        // runs on the finished workbook.
        WriteGuide(book, documentType, marker);
        summary?.Invoke(book);
        WriteMarker(book, marker);
        DocumentWorkbook.Arrange(book, sheet);
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();

        // Rebuilds each row with ordinal key comparison and converts only string values whose key
        // is a template date field.
        IReadOnlyDictionary<string, object?> WithDates(IReadOnlyDictionary<string, object?> row) =>
            row.ToDictionary(p => p.Key, p => dateFields.Contains(p.Key) && p.Value is string text
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? (object?)date : p.Value, StringComparer.Ordinal);

        // Returns a 1-based column number. A path missing from the list yields 0, because
        // FindIndex returns -1.
        int ColumnIndex(string path) => columns.FindIndex(c => c.Field == path) + 1;

        string ColumnLetter(string path) => XLHelper.GetColumnLetterFromNumber(ColumnIndex(path));
    }

    /// <summary>
    /// Writes the guide as numbered lines in column A of a new sheet, which is 120 wide with
    /// wrapping. The text switches between receipt and payment wording and names the marker's
    /// company and environment.
    /// </summary>
    private static void WriteGuide(XLWorkbook book, string documentType, Marker marker)
    {
        var kind = Incoming(documentType) ? "phiếu thu" : "phiếu chi";
        var partner = PartnerWord(documentType);
        var widget = book.Worksheets.Add("Hướng dẫn");
        var guide = new List<string>
        {
            $"File này dùng để tạo {kind} cấn trừ chứng từ còn nợ của công ty {marker.Company} (môi trường {marker.Environment}), ở màn \"Import phiếu thu / chi theo hóa đơn\".",
            $"Mỗi dòng là một chứng từ còn nợ: một kỳ thanh toán của hóa đơn, giảm trừ, hóa đơn trả trước, hoặc một dòng {partner} của bút toán. Nhóm CHỨNG TỪ CẤN TRỪ (🔒) lấy từ SAP, không sửa.",
            $"Số phiếu: các dòng cùng số thành một {kind}; một phiếu chỉ một {partner}. Điền sẵn mỗi {partner} một số; đổi số để tách thành nhiều phiếu.",
            "Số tiền cấn trừ: điền sẵn bằng số còn nợ. Trả một phần thì sửa số; không cấn trừ dòng nào thì để trống hoặc 0 (hoặc xóa dòng). Giảm trừ và số dư ngược chiều mang số âm và được trừ vào tiền phiếu.",
            "Tổng tiền phiếu (Excel tự tính) là số tiền của phiếu, phải lớn hơn 0. Tiền phiếu bằng đúng tổng số tiền cấn trừ: không ghi phần dư; muốn thu / chi trước thì dùng màn \"Import phiếu thu / phiếu chi\".",
            $"THÔNG TIN PHIẾU: điền ở dòng đầu của mỗi phiếu. Hình thức: điền Cash - G/L Account (tiền mặt), Bank Transfer - G/L Account (chuyển khoản) hoặc cả hai. Tiền phiếu = tổng Số tiền cấn trừ: phiếu một hình thức thì để trống Cash - Total và Bank Transfer - Total; phiếu vừa tiền mặt vừa chuyển khoản thì ghi phần tiền của một hình thức, phần còn lại ứng dụng tính (ghi cả hai thì phải cộng đúng bằng tiền phiếu). Các cột này theo template của màn \"Import phiếu thu / phiếu chi\"; muốn thêm cột (UDF…) thì sửa template ở màn đó rồi tải file mới.",
            "Cột có danh sách (bấm vào ô sẽ thấy mũi tên): mỗi mục ghi \"mã – tên\". Chọn trong danh sách, hoặc chỉ gõ mã (mã tài khoản, mã kho, số chi nhánh…); ứng dụng tự nhận. Excel Microsoft 365 lọc danh sách khi bạn gõ vài chữ của mã hoặc tên; bản Excel cũ hơn không lọc được, hãy tra mã ở sheet ReferenceValues (bấm nút lọc ở hàng đầu rồi gõ chữ cần tìm). Danh sách mở ra rộng bằng cột: kéo rộng cột nếu muốn đọc đủ tên. Ô tô màu cam: giá trị không có trong danh sách, kiểm tra lại.",
            "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.",
            "Khi nạp file, ứng dụng đọc lại số còn nợ mới nhất trong SAP; chứng từ đã được trả bớt hoặc trả hết từ lúc tải file sẽ được báo rõ. Ngay trước khi tạo từng phiếu, ứng dụng đọc lại lần nữa.",
            "Cột ẩn (Key…) là liên kết với SAP, có chữ ký của ứng dụng: không sửa. Không chèn dòng chứng từ mới bằng tay; cần thêm chứng từ thì tải file mới ở bước 2.",
            "Chứng từ ngoại tệ (cột Loại tiền khác tiền hạch toán): Tổng tiền, Còn nợ, Số tiền cấn trừ theo loại tiền của chứng từ; phiếu trả bằng chính loại tiền đó, một phiếu một loại tiền. Cột Exchange Rate điền sẵn tỷ giá SAP của ngày hạch toán; SAP tự hạch toán chênh lệch tỷ giá."
        };
        // Result files get two more lines explaining that rows already created, and the
        // undetermined and pending ones, are skipped on reload.
        if (marker.IsResult)
        {
            guide.Add("Đây là file kết quả: phiếu có DocEntry ở nhóm KẾT QUẢ IMPORT đã được tạo và sẽ được bỏ qua khi nạp lại; \"Chưa xác định\" và \"Chờ duyệt\" cũng được bỏ qua.");
            guide.Add("Tạo nhầm: mở phiếu trong SAP và dùng Cancel. Ứng dụng không tự hủy phiếu.");
        }
        for (int i = 0; i < guide.Count; i++)
        {
            widget.Cell(i + 1, 1).Value = $"{i + 1}. {guide[i]}";
        }
        widget.Column(1).Width = 120;
        widget.Column(1).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// Returns the workbook bytes and a file name made of the document type, "_TheoHoaDon_" and the
    /// local time, for example Type_TheoHoaDon_20240101_0930.xlsx.
    /// </summary>
    public async Task<(byte[] Content, string FileName)> DownloadAsync(PaymentReferenceFilter filter, CancellationToken cancellationToken)
    {
        var query = ParseFilter(filter);
        var target = filter.Target;
        // A null key list is treated as empty, and an empty selection is rejected before any SAP
        // read.
        var wanted = (filter.Keys ?? new List<string>()).ToHashSet(StringComparer.Ordinal);
        if (wanted.Count == 0)
        {
            throw new ArgumentException("Chưa chọn chứng từ nào để xuất. Tick các chứng từ cần cấn trừ trong danh sách rồi tải lại.");
        }
        // Reads the open items for the filter's date range and keeps only the item list from the
        // result.
        var (items, _, _) = await ReadItemsAsync(target, filter.DocumentType, query.From, query.To, cancellationToken);
        // Applies the filter, then keeps only the ticked keys. The sort puts each
        // partner-and-currency group together: CardCode is compared case-insensitively, which
        // matches the upper-casing in GroupOf, and rows within a group follow due date, document
        // number and line.
        var selected = Filtered(items, query, filter.BranchId).Where(i => wanted.Contains(i.Key)).OrderBy(i => i.CardCode, StringComparer.OrdinalIgnoreCase)
            .ThenBy(CurrencyOf, StringComparer.Ordinal).ThenBy(i => i.DueDate, StringComparer.Ordinal).ThenBy(i => i.DocNum).ThenBy(i => i.Line).ToList();
        // An empty result means none of the ticked keys survived the read and filter.
        if (selected.Count == 0)
        {
            throw new PaymentReferenceNotFoundException("Các chứng từ đã chọn không còn nợ trong SAP. Bấm Tìm lại để xem danh sách mới.");
        }
        // The header template is requested with refresh set to true.
        var template = await HeaderTemplateAsync(target, filter.DocumentType, refresh: true, cancellationToken);
        var marker = new Marker(filter.DocumentType, DocumentCopyWorkbook.CompanyKey(target), false, target.Environment, target.HOST, target.Name, false, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        var prefix = Incoming(filter.DocumentType) ? "PT" : "PC";
        // Numbers follow the order in which groups first appear, zero-padded to four digits. For
        // example, C001 local, C001 USD and C002 local become PT-0001, PT-0002 and PT-0003.
        var numbers = selected.Select(GroupOf).Distinct(StringComparer.Ordinal).Select((key, index) => (key, index)).ToDictionary(x => x.key, x => prefix + "-" + (x.index + 1).ToString("0000"), StringComparer.Ordinal);
        // Rates are requested once per distinct foreign currency, all at today's date.
        var rates = (await RatesAsync(target, selected.Where(i => i.Foreign).Select(i => (CurrencyOf(i), DateTime.Today)).Distinct().ToList(), cancellationToken)).Rates;
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        string? lastGroup = null;
        foreach (var item in selected)
        {
            var row = RowOf(item, numbers[GroupOf(item)], marker);
            // Only the first row of each group gets today's DocDate, and only when the template
            // has a DocDate column. It also gets a rate, but only for a foreign item whose
            // currency has an entry in the returned rates, so a missing rate leaves the cell
            // empty.
            if (GroupOf(item) != lastGroup)
            {
                if (template.Columns.Any(c => c.Path == "DocDate"))
                {
                    row["DocDate"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                if (item.Foreign && rates.TryGetValue((CurrencyOf(item), DateTime.Today), out var rate))
                {
                    row[RateField] = rate;
                }
            }
            lastGroup = GroupOf(item);
            rows.Add(row);
        }
        return (WriteBook(template, filter.DocumentType, rows, marker), $"{filter.DocumentType}_TheoHoaDon_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
    }

    /// <summary>Loai chung tu con no theo ObjType: ten loai va kieu chung tu tren phieu.</summary>
    private static readonly Dictionary<int, (string Kind, string HeaderType)> CustomerTypes = new()
    {
        [13] = ("Invoice", "it_Invoice"),
        [14] = ("CreditNote", "it_CredItnote"),
        [203] = ("DownPayment", "it_DownPayment"),
        [30] = ("Journal", "it_JournalEntry")
    };

    /// <summary>
    /// Maps purchase-side ObjType codes to the same kinds used for customers; code 30 (Journal) is
    /// shared by both sides.
    /// </summary>
    private static readonly Dictionary<int, (string Kind, string HeaderType)> SupplierTypes = new()
    {
        [18] = ("Invoice", "it_PurchaseInvoice"),
        [19] = ("CreditNote", "it_PurchaseCreditNote"),
        [204] = ("DownPayment", "it_PurchaseDownPayment"),
        [30] = ("Journal", "it_JournalEntry")
    };

    /// <summary>
    /// Maps ObjType to an entity name; code 30 has no entry here.
    /// </summary>
    private static readonly Dictionary<int, string> Entities = new()
    {
        [13] = "Invoices", [14] = "CreditNotes", [203] = "DownPayments",
        [18] = "PurchaseInvoices", [19] = "PurchaseCreditNotes", [204] = "PurchaseDownPayments"
    };

    private static readonly TimeSpan CheckLifetime = TimeSpan.FromHours(12);
    /// <summary>
    /// These eight names become the KEY columns, in this order, after KeyPrefix is added.
    /// </summary>
    private static readonly string[] KeyFields = { "ObjType", "DocEntry", "Line", "CardCode", "Balance", "Date", "Branch", "Currency" };
    private static readonly HashSet<string> NotHeaderFields = new(StringComparer.Ordinal)
    {
        "CardCode", "CardName", "Address", "ControlAccount", "DocCurrency", "DocRate"
    };

    /// <summary>
    /// Lookups are case-insensitive. Each value describes where the payment takes that field's
    /// value from, rather than from the sheet.
    /// </summary>
    private static readonly Dictionary<string, string> DerivedFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CardCode"] = "đối tác của phiếu theo chứng từ cấn trừ",
        ["CardName"] = "đối tác của phiếu theo chứng từ cấn trừ",
        ["Address"] = "đối tác của phiếu theo chứng từ cấn trừ",
        ["ControlAccount"] = "tài khoản công nợ theo chứng từ cấn trừ",
        ["DocCurrency"] = "loại tiền của phiếu theo loại tiền của chứng từ cấn trừ, một phiếu một loại tiền",
        ["PaymentInvoices"] = "chứng từ cấn trừ lấy từ các dòng của phiếu",
        ["DocType"] = "phiếu cấn trừ chứng từ của khách hàng / nhà cung cấp"
    };

    /// <summary>
    /// Maps preset payment fields to their data types: the two dates as Edm.DateTime, the two sums
    /// as Edm.Double, and the rest as Edm.String.
    /// </summary>
    private static readonly Dictionary<string, string> PresetTypes = new(StringComparer.Ordinal)
    {
        ["DocDate"] = "Edm.DateTime",
        ["TransferDate"] = "Edm.DateTime",
        ["CounterReference"] = "Edm.String",
        ["Remarks"] = "Edm.String",
        ["CashAccount"] = "Edm.String",
        ["TransferAccount"] = "Edm.String",
        ["TransferReference"] = "Edm.String",
        ["CashSum"] = "Edm.Double",
        ["TransferSum"] = "Edm.Double"
    };

    /// <summary>
    /// Local-currency items return an empty string, so all of a partner's local items fall into one
    /// group. Foreign codes are upper-cased.
    /// </summary>
    internal static string CurrencyOf(PaymentOpenItem item)
    {
        return item.Foreign ? item.Currency.ToUpperInvariant() : "";
    }

    /// <summary>
    /// The key joins the upper-cased partner code and the currency with a newline, for example
    /// "C001\nUSD" or "C001\n". As a result, "c001" and "C001" share one payment.
    /// </summary>
    internal static string GroupOf(PaymentOpenItem item)
    {
        return item.CardCode.ToUpperInvariant() + "\n" + CurrencyOf(item);
    }
}
