using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Every member is static; what a call needs arrives in the Book or Info passed in, and the only
/// state kept is the constants and option arrays below.
/// </summary>
public static class LotWorkbook
{
    /// <summary>
    /// Written into the first cell of the marker sheet; Read turns away any file whose first marker
    /// cell holds another value, giving a separate message for one other known marker value and a
    /// general one for anything else.
    /// </summary>
    public const string Marker = "SAPADDONS_LOTS_TEMPLATE_V1";
    /// <summary>
    /// Sheet names are looked up by exact ordinal match in Read, so a user who renames the lines,
    /// lot, serial or bin sheet gets a missing-sheet message instead of an import.
    /// </summary>
    public const string LineSheet = "Dòng hàng";
    public const string LotSheet = "Lô";
    public const string SerialSheet = "Serials";
    public const string BinSheet = "Vị trí";
    public const string StockSheet = "Tồn kho tham khảo";
    public const string GuideSheet = "Hướng dẫn";
    /// <summary>
    /// Table names appear inside the structured references FilledFormula builds, so renaming
    /// LotTable, SerialTable or BinTable changes every Filled formula on the lines sheet too.
    /// </summary>
    public const string LotTable = "Lo";
    public const string SerialTable = "Serials";
    public const string BinTable = "ViTri";
    /// <summary>
    /// The expiry formula added to the lot table spells out this table name and two of its captions
    /// as literal text, so this value and those captions must stay equal to what WriteStock writes.
    /// </summary>
    public const string StockTable = "TonKho";

    /// <summary>
    /// Prefix of line-level fields; ExtraColumn.IsLine and the line-sheet field names depend on it.
    /// </summary>
    private const string P = "DocumentLines[0].";

    /// <summary>
    /// Key fields of the lines sheet when the file comes from source documents; detail rows must
    /// repeat the values shown in the first two of these columns.
    /// </summary>
    public const string DocKeyField = P + "LotDoc";
    public const string LineKeyField = P + "LotLine";
    public const string PartnerField = P + "LotPartner";
    /// <summary>
    /// Fields starting with Calc. are computed in Excel: KeepsOriginal never gives them an Orig.
    /// copy, and CellReader.Sheet with skipCalc drops them when reading, so nothing typed into them
    /// reaches the import.
    /// </summary>
    public const string ManageField = "Calc.Manage";
    public const string BinsField = "Calc.Bins";
    public const string NeedField = "Calc.Need";
    public const string FilledField = "Calc.Filled";
    public const string FactorField = "Calc.Factor";
    public const string KeyField = "Calc.Key";
    public const string DescField = "Calc.Desc";
    /// <summary>
    /// Key fields of the lot, serial and bin sheets; Row.Key joins their trimmed text to find the
    /// owning line.
    /// </summary>
    public const string RowDoc = "Lot.Doc";
    public const string RowLine = "Lot.Line";
    public const string BatchField = "BatchNumber";
    public const string SerialField = "SerialNumber";
    public const string QuantityField = "Quantity";
    public const string BinField = "BinCode";
    public const string OwnerField = "Calc.Owner";
    /// <summary>
    /// Hidden calculated column on each detail table, captioned KeyCaption, whose text the lines
    /// sheet counts with SUMIFS / COUNTIFS and which the Owner formula looks up.
    /// </summary>
    public const string RowKeyField = "Calc.RowKey";
    public const string ExpiryCalcField = "Calc.Expiry";
    public const string RowItem = "Lot.Item";
    public const string RowWhs = "Lot.Whs";
    public const string RowDistinct = "Lot.Distinct";
    public const string InheritedField = "Calc.Inherited";
    public const string LineTable = "DongHang";
    public const string NoteField = "Calc.Note";
    /// <summary>
    /// Button text quoted in batch notes, the example and the guide, so the wording stays the same
    /// wherever the user is told to press it.
    /// </summary>
    public const string FillButton = "Điền gợi ý vào chỗ còn thiếu";
    /// <summary>
    /// The lines sheet compares the Manage cell with ManageBatch and ManageSerial to choose what
    /// Filled counts; ManageNone is the fallback when an item is not on the lists sheet.
    /// </summary>
    public const string ManageBatch = "Lô";
    public const string ManageSerial = "Serial";
    public const string ManageNone = "Không";
    /// <summary>
    /// Written into the bin flag column of __Lists and compared in the Bins and Filled formulas, so
    /// the lists sheet and the formulas must use these same two strings.
    /// </summary>
    public const string Yes = "Yes";
    public const string No = "No";
    /// <summary>
    /// Shown by the Owner formula when a detail row's key matches no line; WriteTable turns cells
    /// beginning with its leading ⚠ symbol bold red.
    /// </summary>
    public const string NoLine = "⚠ Không có dòng hàng này";

    private const string LineCaption = "Dòng số";
    private const string KeyCaption = "Khóa";
    private const string QuantityCaption = "SL";
    private const string SerialCaption = "Số serial";
    private const string BatchCaption = "Số lô";
    private const string BinCaption = "Vị trí";
    private const string ItemCaption = "Mã hàng";
    private const string WarehouseCaption = "Kho";
    private const string DistinctCaption = "Phân biệt dòng";
    /// <summary>
    /// Suggestion and problem fills; WriteTable applies them per cell, and the problem colour is
    /// also the NOTE group header and the red conditional formats.
    /// </summary>
    private const string SuggestedFill = "#FEF08A";
    private const string ProblemFill = "#FECACA";

    /// <summary>
    /// Hidden lookup sheet: column A warehouse names and codes, B their bin flag, C bin codes, D
    /// source document numbers, E the warehouse code for the label in A, F to H managed items with
    /// manage method and unit factor. WriteLineTable's formulas use the same name as a literal.
    /// </summary>
    private const string ListsSheet = "__Lists";
    /// <summary>
    /// Row layout of every written table: row 1 field names (hidden), row 2 bands, HeaderRow
    /// captions, FirstRow onward data; CellReader.Sheet reads rows 1, 3 and 4 onward by literal
    /// number, so both must move together.
    /// </summary>
    private const int HeaderRow = 3;
    private const int FirstRow = 4;
    /// <summary>
    /// Conditional formats and validation rules reach this row so that rows the user adds below the
    /// written data are still covered.
    /// </summary>
    private const int MaxRows = 1048576;

    /// <summary>Optional lot / serial column: field, caption and whether it holds a date.</summary>
    public sealed record Optional(string Field, string Label, bool Date);

    /// <summary>
    /// Lot columns offered on receipts; OptionalColumns keeps the chosen ones in this array's
    /// order, not the order chosen, and writes Field into hidden row 1, so Read returns their
    /// values under these names.
    /// </summary>
    public static readonly Optional[] LotOptions =
    [
        new("ExpiryDate", "Hạn dùng", true),
        new("ManufacturingDate", "Ngày sản xuất", true),
        new("AddmisionDate", "Ngày nhập kho", true),
        new("ManufacturerSerialNumber", "Số lô nhà sản xuất", false),
        new("Location", "Vị trí lưu (Location)", false),
        new("Notes", "Ghi chú", false),
    ];

    /// <summary>
    /// Serial counterpart of LotOptions, used the same way; its manufacture date field name differs
    /// from the lot one.
    /// </summary>
    public static readonly Optional[] SerialOptions =
    [
        new("ManufacturerSerialNumber", "Serial nhà sản xuất", false),
        new("ExpiryDate", "Hạn dùng", true),
        new("ManufactureDate", "Ngày sản xuất", true),
        new("ReceptionDate", "Ngày nhận", true),
        new("WarrantyStart", "Bảo hành từ", true),
        new("WarrantyEnd", "Bảo hành đến", true),
        new("Location", "Vị trí lưu (Location)", false),
        new("Notes", "Ghi chú", false),
    ];

    public static readonly string[] DefaultLotColumns = ["ExpiryDate"];

    public static readonly string[] FixedFields =
        [.. DocumentCopyWorkbook.LinkFields, "DocNum", DocKeyField, LineKeyField, PartnerField, "CardCode", "CardName",
            "DocDate", "DocumentLines[0].ItemCode", "DocumentLines[0].ItemDescription",
            "DocumentLines[0].RemainingOpenQuantity", "DocumentLines[0].WarehouseCode", "DocumentLines[0].Quantity"];

    /// <summary>
    /// Note on the document and line key columns of the detail sheets when the file has source
    /// documents.
    /// </summary>
    private const string CopyKeyNote =
        "Khóa dòng hàng: ghi giống hệt Số chứng từ và Dòng số ở sheet Dòng hàng. "
        + "Chép xuống bằng Ctrl+D hoặc Copy / Paste; không kéo chép ô có số ở cuối (Excel tự tăng số).";

    public static readonly string[] LockedFields =
        [.. DocumentCopyWorkbook.LinkFields, DocKeyField, LineKeyField, PartnerField,
            "DocumentLines[0].ItemCode", "DocumentLines[0].ItemDescription",
            "DocumentLines[0].RemainingOpenQuantity"];

    /// <summary>Per column group: band colour, header colour, cell colour.</summary>
    private static readonly Dictionary<string, (string Band, string Header, string Cell)> TableStyles = new()
    {
        ["KEY"] = ("#B45309", "#FDE68A", "#FFFBEB"),
        ["DATA"] = ("#15803D", "#BBF7D0", "#FFFFFF"),
        ["CALC"] = ("#6B21A8", "#E9D5FF", "#FAF5FF"),
        ["NOTE"] = ("#B91C1C", ProblemFill, "#FFFFFF"),
        ["HEAD"] = ("#1D4ED8", "#BFDBFE", "#FFFFFF"),
        ["LINE"] = ("#15803D", "#BBF7D0", "#FFFFFF"),
        ["SYS"] = ("#374151", "#E5E7EB", "#F9FAFB"),
    };

    /// <summary>
    /// Key note for files with no source document, naming the four key parts instead of two.
    /// </summary>
    private const string NoSourceKeyNote =
        "Khóa dòng hàng: ghi giống hệt Số thứ tự chứng từ, Mã hàng và Kho của dòng hàng ở sheet Dòng hàng. "
        + "Chép xuống bằng Ctrl+D hoặc Copy / Paste; không kéo chép ô có số ở cuối (Excel tự tăng số).";

    /// <summary>
    /// Prefixes the company key with "LOTS|", so a key for this file kind never equals the bare
    /// company key.
    /// </summary>
    public static string FileKey(UdfSapTargetRow target) => "LOTS|" + DocumentCopyWorkbook.CompanyKey(target);

    /// <summary>Upper-cased, pipe-joined key that identifies a line in files with no source document:
    /// document number, item, warehouse, distinction.</summary>
    public static string NoSourceKey(string document, string item, string warehouse, string distinction) =>
        $"{document.Trim()}|{item.Trim()}|{warehouse.Trim()}|{distinction.Trim()}".ToUpperInvariant();

    /// <summary>Fields whose original value is kept in a hidden Orig. column of the lines sheet.</summary>
    public static bool KeepsOriginal(string field, DocumentCopyWorkbook.MarkerInfo info) =>
        !DocumentCopyWorkbook.LinkFields.Contains(field)
        && !info.NewDocument.Contains(field)
        && field != P + "Quantity"
        && !field.StartsWith("Calc.", StringComparison.Ordinal)
        && !field.StartsWith("Key.", StringComparison.Ordinal)
        && !field.StartsWith("Orig.", StringComparison.Ordinal);

    /// <summary>
    /// Caption of the source document number column: "Số " followed by the lower-cased document
    /// name. Owner and RowKey build their [@...] references through the same call, so the caption
    /// and the formulas agree.
    /// </summary>
    public static string DocCaption(string sourceType) => "Số " + DocumentCopyWorkbook.Lower(sourceType);

    public static string Partner(string sourceType)
    {
        var partner = DocumentCopyFlows.Partner(sourceType);
        // Capitalises the first letter with Vietnamese casing rules; the partner name must be
        // non-empty, since partner[0] throws on an empty string.
        return char.ToUpper(partner[0], CultureInfo.GetCultureInfo("vi-VN")) + partner[1..];
    }

    /// <summary>Columns of the lines sheet when the file is built from open source document lines.</summary>
    private static List<DocumentWorkbook.SheetColumn> LineColumns(
        Book book, IXLRange? warehouses, List<DocumentWorkbook.SheetColumn> extras, bool result)
    {
        var info = book.Info;
        var copy = info.Copy;
        var source = copy.SourceType;
        // Uses the user's template label for a field when Book.Labels has one, else the built-in
        // caption.
        string Label(string field, string fallback) => book.Labels.GetValueOrDefault(field, fallback);

        // List order is sheet order: hidden key columns, the line key, partner and date, header
        // extras, source columns, the editable warehouse and quantity, line extras, then the
        // calculated block. Write finds each column by field through FindIndex, and the freeze
        // pane follows the line number column wherever it sits.
        var columns = new List<DocumentWorkbook.SheetColumn>
        {
            new("ObjType", "ObjType", "KEY", "Edm.Int32", null, null, false, false, false),
            new("DocEntry", "DocEntry", "KEY", "Edm.Int32", null, null, false, false, false),
            new(P + "LineNum", "LineNum", "KEY", "Edm.Int32", null, null, false, false, false),
            new(DocKeyField, DocCaption(source), "LOTKEY", "Edm.String",
                "Số " + DocumentCopyWorkbook.Lower(source) + " trong SAP. Ở sheet Lô, Serials, Vị trí ghi đúng số này cho từng dòng.", null, false, true, false),
            new(LineKeyField, LineCaption, "LOTKEY", "Edm.Int32",
                "Số dòng (#) trên chứng từ gốc trong SAP. Ở sheet Lô, Serials, Vị trí ghi đúng số này cho từng dòng.", null, false, true, false),
            new(PartnerField, Partner(source), "SOURCE", "Edm.String", null, null, false, true, false),
            new("DocDate", Label("DocDate", "Ngày chứng từ"), "HEADER", "Edm.DateTime",
                "Ngày của " + DocumentCopyWorkbook.Lower(copy.TargetType) + " mới; điền ở dòng đầu mỗi chứng từ gốc. "
                + "Gõ dạng năm-tháng-ngày, ví dụ 2026-10-13, hoặc nhập ngày như bình thường trên Excel. "
                + "Nhập xong ô phải hiện 2026-10-13; nếu hiện 13/10/2026 thì gõ lại.", null, false, false, false),
        };
        // Header extras sit right after the date and line extras right after the quantity, each
        // keeping their order from Book.Columns.
        columns.AddRange(extras.Where(e => e.Group == "HEADER"));
        columns.AddRange(
        [
            new(P + "ItemCode", Label(P + "ItemCode", ItemCaption), "SOURCE", "Edm.String", null, null, false, true, false),
            new(P + "ItemDescription", Label(P + "ItemDescription", "Tên hàng"), "SOURCE", "Edm.String", null, null, false, true, false),
            new(P + "RemainingOpenQuantity", Label(P + "RemainingOpenQuantity", "SL còn lại"), "SOURCE", "Edm.Double", null, null, false, true, false),
            new(P + "WarehouseCode", Label(P + "WarehouseCode", WarehouseCaption), "LINE", "Edm.String",
                "Đổi kho thì lô / serial / vị trí phải đúng kho mới; cột \"Kho có vị trí\" cho biết kho có quản lý vị trí không.",
                warehouses, false, copy.Locked.Contains(P + "WarehouseCode"), false),
            new(P + "Quantity", Label(P + "Quantity", "SL lần này"), "LINE", "Edm.Double",
                "Điền sẵn bằng SL còn lại. Lấy ít hơn thì sửa số; không lấy dòng này thì nhập 0 hoặc xóa dòng. Lô / serial / vị trí phải đủ đúng số này.",
                null, true, false, false),
        ]);
        columns.AddRange(extras.Where(e => e.Group == "LINE"));

        // Only the other branch adds the Bins, Need, Filled, Factor, Key and Desc columns, so
        // Write writes their per-row formulas only when the flow is not inherited.
        if (info.Inherited)
        {
            // Invoice from a delivery: SAP takes the lots from the delivery itself, so the column only shows where they come from.
            columns.AddRange(
            [
                new(ManageField, "Quản lý theo", "CALC", "", "Cách quản lý của mặt hàng; chỉ để xem.", null, false, true, false),
                new(InheritedField, "Lô / serial (theo phiếu giao hàng)", "CALC", "",
                    "Hóa đơn lập từ phiếu giao hàng không chọn lô / serial: SAP lấy đúng lô / serial đã giao. "
                    + "Cột này chỉ để xem.", null, false, true, false),
            ]);
        }
        else
        {
            // Factor, Key and Desc use the KEY group and so get no Orig. copy below; Write fills
            // Bins, Need, Filled, Key and Desc with per-row formulas after the sheet is written.
            columns.AddRange(
            [
                new(ManageField, "Quản lý theo", "CALC", "",
                    "Lô: điền ở sheet Lô. Serial: điền ở sheet Serials. Không: không cần lô / serial "
                    + "(kho có vị trí thì điền ở sheet Vị trí).", null, false, true, false),
                new(BinsField, "Kho có vị trí", "CALC", "", "Yes: kho quản lý vị trí; mỗi lô / serial cần vị trí, dòng không theo lô / serial điền ở sheet Vị trí.", null, false, true, false),
                new(NeedField, "Cần điền (đơn vị kho)", "CALC", "",
                    "SL lần này đổi sang đơn vị tính trong kho: tổng lô / số serial / tổng vị trí phải bằng số này.", null, false, true, false),
                new(FilledField, "Đã điền lô / serial / vị trí", "CALC", "",
                    "Excel tự tính từ sheet Lô / Serials / Vị trí: đỏ khi chưa khớp số cần điền, xanh khi khớp. "
                    + "Ứng dụng kiểm tra lại khi nạp file.", null, false, true, false),
                new(FactorField, "Hệ số đơn vị", "KEY", "", null, null, false, false, false),
                new(KeyField, KeyCaption, "KEY", "", null, null, false, false, false),
                new(DescField, "Mô tả", "KEY", "", null, null, false, false, false),
            ]);
        }

        // ToList takes a snapshot because the loop appends to the same list. Each non-KEY column
        // that KeepsOriginal accepts gets a hidden Orig. column with the same data type; the
        // warehouse column, for example, yields Orig.DocumentLines[0].WarehouseCode unless that
        // field is listed in NewDocument.
        foreach (var c in columns.Where(c => c.Group != "KEY" && KeepsOriginal(c.Field, copy)).ToList())
        {
            columns.Add(new DocumentWorkbook.SheetColumn("Orig." + c.Field, "Giá trị gốc " + c.Label, "KEY", c.DataType, null, null, false, false, false));
        }

        // The signature column follows the Orig. columns and comes before any system columns.
        columns.Add(new DocumentWorkbook.SheetColumn("Key.Signature", "Chữ ký", "KEY", "", null, null, false, false, false));
        if (result)
        {
            // System columns appear only on result files; Write passes whether Book.Statuses is
            // set.
            columns.AddRange(DocumentWorkbook.SystemColumns.Select(s => new DocumentWorkbook.SheetColumn(s.Item1, s.Item2, "SYSTEM", "", null, null, false, false, false)));
        }

        return columns;
    }

    /// <summary>
    /// Band text per column group on the lines sheet; the header band names the target document
    /// upper-cased with Vietnamese casing, and the calculated band text depends on whether the lots
    /// are inherited.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LineBands(Info info) => new Dictionary<string, string>
    {
        ["LOTKEY"] = "KHÓA DÒNG HÀNG",
        ["SOURCE"] = "CHỨNG TỪ GỐC · chỉ xem",
        ["HEADER"] = DocumentCopyWorkbook.Name(info.Copy.TargetType).ToUpper(CultureInfo.GetCultureInfo("vi-VN"))
            + " MỚI · sửa ở dòng đầu mỗi chứng từ gốc; cột 🔒 lấy từ " + DocumentCopyWorkbook.Lower(info.Copy.SourceType) + ", không sửa được",
        ["LINE"] = "DÒNG HÀNG · sửa SL lần này, kho và các cột không có 🔒",
        ["CALC"] = info.Inherited ? "LÔ / SERIAL · theo phiếu giao hàng, chỉ xem" : "LÔ / SERIAL / VỊ TRÍ · Excel tự tính",
    };

    /// <summary>
    /// Written-only column: WriteTable fills it from Row.Note and never from Values, and its Calc.
    /// prefix makes Read skip it, so edits in it have no effect on import.
    /// </summary>
    private static TableField NoteColumn() => new(NoteField, "Ứng dụng báo", "NOTE", 60,
        Note: "Ứng dụng ghi khi điền gợi ý: dòng đỏ có lỗi cần sửa (sửa theo nội dung ở đây), "
            + "các dòng khác là lưu ý. Ứng dụng bỏ qua cột này khi nạp file; không cần xóa.",
        Text: true, Written: true);

    /// <summary>Key columns of the lot / serial / bin sheets: document and line number, or, with no source document,
    /// document number, item, warehouse and distinction.</summary>
    private static List<TableField> KeyColumns(Info info, IXLRange? docs, IXLRange? warehouses)
    {
        // With source documents the key is the document number, picked from the source number list
        // on __Lists, plus the line number.
        if (!info.NoSource)
        {
            return
            [
                new(RowDoc, DocCaption(info.Copy.SourceType), "KEY", 16, Note: CopyKeyNote, List: docs, Text: true),
                new(RowLine, LineCaption, "KEY", 9, Note: CopyKeyNote),
            ];
        }

        // Without a source the key has four parts; the caption Số thứ tự chứng từ is repeated as a
        // literal in Owner, RowKey and WriteLineTable, so every copy must stay identical.
        return
        [
            new(RowDoc, "Số thứ tự chứng từ", "KEY", 14, Note: NoSourceKeyNote, Text: true),
            new(RowItem, ItemCaption, "KEY", 14, Note: NoSourceKeyNote, Text: true),
            new(RowWhs, WarehouseCaption, "KEY", 22, Note: NoSourceKeyNote, List: warehouses, Text: true),
            new(RowDistinct, DistinctCaption, "KEY", 10,
                Note: "Để trống. Chỉ điền khi dòng hàng có Phân biệt dòng (một chứng từ có hai dòng cùng mặt hàng, cùng kho): ghi giống hệt.", Text: true),
        ];
    }

    /// <summary>Shows the line a row belongs to, looked up by key on the lines sheet.</summary>
    private static TableField Owner(Info info, string descColumn, string keyColumn)
    {
        // The row counts as empty only when the two key cells joined here are both blank;
        // otherwise the lookup runs.
        var key = info.NoSource ? "[@Số thứ tự chứng từ]&[@Mã hàng]" : $"[@{DocCaption(info.Copy.SourceType)}]&[@{LineCaption}]";
        // Looks this row's hidden key up in the key column of the lines sheet and returns the Desc
        // cell of the same row, or NoLine when MATCH fails. Example: key "1001|2" found at row 9
        // of the lines sheet shows the Desc text of row 9. The two column letters come from Write,
        // which takes them from the lines sheet it built.
        return new(OwnerField, "Thuộc dòng hàng", "CALC", 36,
            Calc: $"IF({key}=\"\",\"\",IFERROR(INDEX('{LineSheet}'!${descColumn}:${descColumn},MATCH([@{KeyCaption}],'{LineSheet}'!${keyColumn}:${keyColumn},0)),\"{NoLine}\"))",
            Note: info.NoSource
                ? "Excel tự hiện dòng hàng theo khóa. ⚠ nghĩa là khóa không khớp dòng nào ở sheet Dòng hàng: sửa Số thứ tự chứng từ / Mã hàng / Kho / Phân biệt dòng cho đúng."
                : "Excel tự hiện dòng hàng theo khóa. ⚠ nghĩa là khóa không khớp dòng nào ở sheet Dòng hàng: sửa Số chứng từ / Dòng số cho đúng.");
    }

    /// <summary>
    /// Hidden key column captioned KeyCaption; with a source it is document &amp; "|" &amp; line,
    /// so 1001 and 2 give "1001|2", the same text the lines sheet key formula builds. Without a
    /// source it uses NoSourceKeyFormula.
    /// </summary>
    private static TableField RowKey(Info info) => new(RowKeyField, KeyCaption, "CALC", 8,
        Calc: info.NoSource
            ? NoSourceKeyFormula("Số thứ tự chứng từ", ItemCaption, WarehouseCaption, DistinctCaption)
            : $"[@{DocCaption(info.Copy.SourceType)}]&\"|\"&[@{LineCaption}]",
        Hidden: true);

    /// <summary>Key formula for files with no source document: document, item, warehouse (name or code, resolved to the code
    /// through the lists sheet) and distinction.</summary>
    private static string NoSourceKeyFormula(string document, string item, string warehouse, string distinction) =>
        $"TRIM([@{document}])&\"|\"&TRIM([@{item}])&\"|\"&TRIM(" +
        $"IFERROR(VLOOKUP(TRIM([@{warehouse}]),'{ListsSheet}'!$A:$E,5,FALSE),[@{warehouse}]))&\"|\"&TRIM([@{distinction}])";

    /// <summary>What has been filled for a line: the lot quantities, the serial count, or the bin quantities when the
    /// warehouse has bins; – otherwise.</summary>
    private static string FilledFormula(string manage, string bins, string key)
    {
        // Builds a whole-column structured reference such as Lo[[SL]], escaping the caption so
        // quotes, # and brackets inside it do not end the reference.
        string Ref(string table, string caption) => table + "[[" + Escape(caption) + "]]";

        // Chooses by manage method: batch items sum lot quantities with this key, serial items
        // count serial rows with this key and a non-empty serial, other items in bin warehouses
        // sum bin quantities, anything else shows "–". Example: a batch line with key "1001|2" and
        // two lot rows of 80 and 40 shows 120.
        return $"IF({manage}=\"{ManageBatch}\"," +
            $"SUMIFS({Ref(LotTable, QuantityCaption)},{Ref(LotTable, KeyCaption)},{key})," +
            $"IF({manage}=\"{ManageSerial}\"," +
            $"COUNTIFS({Ref(SerialTable, KeyCaption)},{key},{Ref(SerialTable, SerialCaption)},\"<>\")," +
            $"IF({bins}=\"{Yes}\",SUMIFS({Ref(BinTable, QuantityCaption)},{Ref(BinTable, KeyCaption)},{key}),\"–\")))";
    }

    /// <summary>Filled turns red when it does not match what the line needs, green once it matches exactly;
    /// blank and – stay uncoloured.</summary>
    private static void FilledColors(IXLWorksheet sheet, string filled, string need, int first, int last)
    {
        // The rule formulas refer to the first row with relative references, so Excel shifts them
        // for every row of the range.
        var range = sheet.Range($"{filled}{first}:{filled}{last}");
        // Red when Filled is neither "–" nor blank and differs from Need: with Need 120 and Filled
        // 80 the cell turns red, and at 120 the green rule below applies instead.
        range.AddConditionalFormat().WhenIsTrue($"AND({filled}{first}<>\"–\",{filled}{first}<>\"\",{filled}{first}<>{need}{first})")
            .Fill.SetBackgroundColor(XLColor.FromHtml(ProblemFill));
        range.AddConditionalFormat().WhenIsTrue($"AND({filled}{first}<>\"–\",{filled}{first}<>\"\",{filled}{first}={need}{first})")
            .Fill.SetBackgroundColor(XLColor.FromHtml("#BBF7D0"));
    }

    /// <summary>Lines sheet for files with no source document: an Excel table the user fills in.</summary>
    private static (IXLWorksheet Sheet, string Desc, string Key) WriteLineTable(
        XLWorkbook workbook, Book book, List<Table> tables, IXLRange? warehouses)
    {
        var targetType = book.Info.Copy.TargetType;
        // Calculated captions are reserved first so no user label can take them; the calc columns
        // below index this array (0 manage, 1 bins, 2 need, 3 filled, 5 description), so its order
        // matters.
        string[] calcCaptions = ["Quản lý theo", "Kho có vị trí", "Cần điền (đơn vị kho)", "Đã điền lô / serial / vị trí", KeyCaption, "Mô tả"];
        // Captions compare ignoring case, so "Kho" and "kho" count as one name.
        var used = new HashSet<string>(calcCaptions, StringComparer.OrdinalIgnoreCase);

        // Table captions must be unique and may not hold brackets.
        string Caption(string field, string fallback)
        {
            // Brackets become parentheses because captions are embedded in [@...] references; a
            // blank label falls back to the default.
            var label = book.Labels.GetValueOrDefault(field, fallback).Replace('[', '(').Replace(']', ')').Trim();
            if (label.Length == 0)
            {
                label = fallback;
            }

            var caption = label;
            var n = 2;
            // A clash gets a numeric suffix: two columns labelled Ghi chú become Ghi chú and Ghi
            // chú (2). Each call also reserves its result, so each field must be captioned once
            // and the returned text reused, as the locals below do.
            while (!used.Add(caption))
            {
                caption = $"{label} ({n})";
                n++;
            }

            return caption;
        }

        // Date types get width 12 and yyyy-mm-dd, others 16; a non-empty value list becomes a pick
        // list on the workbook, and string or untyped fields get a text format.
        TableField Extra(ExtraColumn column, string group) => new(column.Field, Caption(column.Field, column.Label), group,
            IsDateType(column.DataType) ? 12 : 16,
            Format: IsDateType(column.DataType) ? "yyyy-mm-dd" : null,
            Note: column.Note,
            List: column.List is { Count: > 0 } ? DocumentWorkbook.AddList(workbook, column.Field, column.List) : null,
            Text: column.DataType is "" or "Edm.String");

        // The import id caption is claimed first so it keeps its default; it is the first key part
        // and groups lines into one document.
        var seller = Caption("ImportId", "Số thứ tự chứng từ");
        var columns = new List<TableField>
        {
            new("ImportId", seller, "KEY", 14,
                Note: "Các dòng cùng số là một chứng từ; có thể dùng số của hệ thống khác, ví dụ HD-0001. Ở sheet Lô, Serials, Vị trí ghi đúng số này.", Text: true),
        };
        // Header extras follow the import id, then item, warehouse, distinction, quantity and line
        // extras; Caption runs in this order, so earlier columns win any name clash.
        columns.AddRange(book.Columns.Where(c => !c.IsLine).Select(c => Extra(c, "HEAD")));
        var itemCode = Caption(P + "ItemCode", ItemCaption);
        var warehouseCode = Caption(P + "WarehouseCode", WarehouseCaption);
        var distinction = Caption(RowDistinct, DistinctCaption);
        columns.Add(new TableField(P + "ItemCode", itemCode, "KEY", 14,
            Note: "Mã hàng trong SAP. Ở sheet Lô, Serials, Vị trí ghi đúng mã này.", Text: true));
        columns.Add(new TableField(P + "WarehouseCode", warehouseCode, "KEY", 24,
            Note: "Chọn kho (bắt buộc). Cột \"Kho có vị trí\" cho biết kho có quản lý vị trí không. Ở sheet Lô, Serials, Vị trí ghi đúng kho này (tên hoặc mã đều được).",
            List: warehouses, Text: true));
        columns.Add(new TableField(RowDistinct, distinction, "KEY", 10,
            Note: "Để trống. Chỉ điền khi một chứng từ có hai dòng cùng mặt hàng, cùng kho (ví dụ 1, 2 hoặc KM), và ghi giống ở sheet Lô, Serials, Vị trí.", Text: true));
        var quantity = Caption(P + "Quantity", QuantityCaption);
        columns.Add(new TableField(P + "Quantity", quantity, "LINE", 10, Bold: true,
            Note: "Số lượng theo đơn vị tính trên chứng từ. Lô / serial / vị trí ghi theo đơn vị tính trong kho: xem cột \"Cần điền (đơn vị kho)\"."));
        columns.AddRange(book.Columns.Where(c => c.IsLine).Select(c => Extra(c, "LINE")));

        // Formulas are written with [@Caption]; FileForm later rewrites them to Table[[#This
        // Row],[Caption]] for the cells and for the calculated column definition.
        string At(string caption) => $"[@{caption}]";
        // Same text as ListsSheet.
        var lists = "__Lists";

        // Manage looks the trimmed item up in __Lists F:G, defaulting to ManageNone. Bins looks
        // the warehouse up in A:B, which hold both names and codes, defaulting to No. Need
        // multiplies the quantity by the factor in column H (1 when the item is absent) and rounds
        // to 6 places: SL 5 with factor 12 gives 60. Key and Desc are hidden helpers; Desc joins
        // document, item, warehouse and, only when filled, the distinction.
        columns.AddRange(
        [
            new(ManageField, calcCaptions[0], "CALC", 12,
                Calc: $"IF({At(itemCode)}=\"\",\"\",IFERROR(VLOOKUP(TRIM({At(itemCode)}),'{lists}'!$F:$G,2,FALSE),\"{ManageNone}\"))",
                Note: "Lô: điền ở sheet Lô. Serial: điền ở sheet Serials. Không: không cần lô / serial "
                      + "(kho có vị trí thì điền ở sheet Vị trí)."),
            new(BinsField, calcCaptions[1], "CALC", 11,
                Calc: $"IF({At(warehouseCode)}=\"\",\"\",IFERROR(VLOOKUP(TRIM({At(warehouseCode)}),'{lists}'!$A:$B,2,FALSE),\"{No}\"))",
                Note: "Yes: kho quản lý vị trí; mỗi lô / serial cần vị trí, dòng không theo lô / serial điền ở sheet Vị trí."),
            new(NeedField, calcCaptions[2], "CALC", 12,
                Calc: $"IF({At(quantity)}=\"\",\"\",ROUND({At(quantity)}*IFERROR(VLOOKUP(TRIM({At(itemCode)}),'{lists}'!$F:$H,3,FALSE),1),6))",
                Note: "SL đổi sang đơn vị tính trong kho (theo đơn vị bán / mua mặc định của mặt hàng): tổng lô / số serial / tổng vị trí phải bằng số này. "
                      + "Dòng chọn đơn vị khác: ứng dụng tính lại theo đơn vị của dòng khi nạp file."),
            new(FilledField, calcCaptions[3], "CALC", 16,
                Calc: FilledFormula(At(calcCaptions[0]), At(calcCaptions[1]), At(KeyCaption)),
                Note: "Excel tự tính từ sheet Lô / Serials / Vị trí: đỏ khi chưa khớp số cần điền, xanh khi khớp. "
                      + "Ứng dụng kiểm tra lại khi nạp file."),
            new(KeyField, KeyCaption, "CALC", 8,
                Calc: NoSourceKeyFormula(seller, itemCode, warehouseCode, distinction), Hidden: true),
            new(DescField, calcCaptions[5], "CALC", 8,
                Calc: $"{At(seller)}&\" · \"&{At(itemCode)}&\" · \"&{At(warehouseCode)}&IF({At(distinction)}=\"\",\"\",\" · \"&{At(distinction)})", Hidden: true),
        ]);

        // Result files carry the system columns, with wider message and detail columns.
        if (book.Statuses is not null)
        {
            columns.AddRange(DocumentWorkbook.SystemColumns.Select(s => new TableField(s.Item1, s.Item2, "SYS",
                s.Item1 is "__Message" or "__Detail" ? 40 : 12, Text: true)));
        }

        // Each line dictionary is copied into a new ordinal dictionary; the Row flags stay false,
        // so lines get no suggestion or problem fill.
        var rows = book.Lines.Select(l => new Row { Values = new Dictionary<string, object?>(l, StringComparer.Ordinal) }).ToList();
        var lineTable = new Table(LineSheet, LineTable, columns, new Dictionary<string, string>
        {
            ["KEY"] = "KHÓA DÒNG HÀNG",
            ["HEAD"] = DocumentCopyWorkbook.Name(targetType).ToUpper(CultureInfo.GetCultureInfo("vi-VN")) + " MỚI · điền ở dòng đầu mỗi chứng từ",
            ["LINE"] = "DÒNG HÀNG",
            ["CALC"] = "LÔ / SERIAL / VỊ TRÍ · Excel tự tính",
            ["SYS"] = "KẾT QUẢ IMPORT · ứng dụng tự ghi",
        }, rows);
        // WriteTable must run before the sheet is fetched below, and the table is registered so
        // Write later attaches calculated column formulas to it.
        WriteTable(workbook, lineTable);
        tables.Add(lineTable);

        // FindIndex returns -1 for an absent field, giving column number 0, so it is called only
        // for fields added above.
        string Letter(string field) => XLHelper.GetColumnLetterFromNumber(columns.FindIndex(c => c.Field == field) + 1);

        var sheet = workbook.Worksheet(LineSheet);
        // The colours run to MaxRows because the lines table can grow.
        FilledColors(sheet, Letter(FilledField), Letter(NeedField), FirstRow, MaxRows);
        var keyColumn = Letter(KeyField);
        // The rule below flags a row whose key is not blank and occurs more than once in the key
        // column: two HD-01 lines for A0001 in warehouse 01 with an empty distinction both turn
        // red until one gets KM.
        var distinctColumn = Letter(RowDistinct);
        // Two lines with the same key: the distinction cell turns red.
        sheet.Range($"{distinctColumn}{FirstRow}:{distinctColumn}{MaxRows}").AddConditionalFormat()
            .WhenIsTrue($"AND(${keyColumn}{FirstRow}<>\"\",COUNTIF(${keyColumn}:${keyColumn},${keyColumn}{FirstRow})>1)")
            .Fill.SetBackgroundColor(XLColor.FromHtml(ProblemFill));
        sheet.SetTabColor(XLColor.FromHtml("#1D4ED8"));
        // The description and key letters are returned so the Owner formulas on the detail sheets
        // point at this table's hidden columns.
        return (sheet, Letter(DescField), keyColumn);
    }

    /// <summary>
    /// Receipts and issues differ only in the last clause of the bin note.
    /// </summary>
    private static string BinNote(bool receipt) =>
        "Mã vị trí trong kho, ví dụ 02-B-03-02. Chỉ điền khi kho có quản lý vị trí; ứng dụng kiểm tra vị trí thuộc đúng kho, đang dùng được và "
        + (receipt ? "được phép nhận hàng." : "đủ tồn để xuất.");

    /// <summary>
    /// Only options whose Field is in the chosen list appear; date options get a date format and
    /// the typing note for dates, the others a text format.
    /// </summary>
    private static IEnumerable<TableField> OptionalColumns(IEnumerable<string> chosen, Optional[] options) =>
        options.Where(o => chosen.Contains(o.Field)).Select(o => new TableField(o.Field, o.Label, "DATA", o.Date ? 12 : 16,
            Format: o.Date ? "yyyy-mm-dd" : null,
            Note: o.Date
                ? "Cột bạn chọn trong \"Cột lô / serial\". Gõ dạng năm-tháng-ngày, ví dụ 2026-10-13, hoặc nhập ngày như bình thường trên Excel. "
                  + "Nhập xong ô phải hiện 2026-10-13; nếu hiện 13/10/2026 thì gõ lại."
                : "Cột bạn chọn trong \"Cột lô / serial\"; để trống nếu không có.", Text: !o.Date));

    /// <summary>
    /// Builds the whole workbook and returns the .xlsx bytes. The lists sheet comes first because
    /// later columns take pick-list ranges from it; the lines sheet follows and supplies the key
    /// and description letters the detail tables need; the caller's hook, example, guide and marker
    /// come after the data sheets. The workbook is saved to memory and reopened with the Open XML
    /// SDK to set calculated column formulas before the bytes are taken.
    /// </summary>
    public static byte[] Write(Book book, Action<XLWorkbook>? extra = null)
    {
        var info = book.Info;
        var copy = info.Copy;
        var receipt = info.Receipt;
        // Every table written through WriteTable is collected here so its calculated formulas can
        // be set after saving.
        var tables = new List<Table>();

        using var workbook = new XLWorkbook();

        // --- Hidden lookups: warehouses (name and code) with their bin flag, bin codes, source document numbers ---
        var lists = workbook.Worksheets.Add(ListsSheet);
        // Each warehouse appears once under its display text and, when the code differs, again
        // under its code, so lookups in column A find either. Example: Text "Kho 01" with Code
        // "01" gives rows "Kho 01" and "01", both with the same bin flag.
        var warehouseRows = book.Warehouses.Select(w => (Label: w.Text, w.Bins))
            .Concat(book.Warehouses.Where(w => w.Text != w.Code).Select(w => (Label: w.Code, w.Bins))).ToList();
        string[] listHeaders = [WarehouseCaption, "Có vị trí", "Vị trí", "Chứng từ gốc"];
        for (var c = 0; c < listHeaders.Length; c++)
        {
            lists.Cell(1, c + 1).Value = listHeaders[c];
        }

        // Data starts at row 2, under the header row.
        for (var r = 0; r < warehouseRows.Count; r++)
        {
            lists.Cell(r + 2, 1).Value = warehouseRows[r].Label;
            lists.Cell(r + 2, 2).Value = warehouseRows[r].Bins ? Yes : No;
        }

        for (var r = 0; r < book.BinCodes.Count; r++)
        {
            lists.Cell(r + 2, 3).Value = book.BinCodes[r];
        }

        // Distinct non-empty source document numbers in first-seen order; when the lines lack that
        // field the list is empty and the document key column gets no pick list.
        var docs = book.Lines.Select(l => DocumentWorkbook.Display(l.GetValueOrDefault(DocKeyField)).Trim())
            .Where(k => k.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        for (var r = 0; r < docs.Count; r++)
        {
            lists.Cell(r + 2, 4).Value = docs[r];
        }

        lists.Column(3).Style.NumberFormat.Format = "@";
        lists.Column(4).Style.NumberFormat.Format = "@";
        // Hidden rather than very hidden; the lookup formulas and pick lists on the visible sheets
        // read from it.
        lists.Visibility = XLWorksheetVisibility.Hidden;

        // The warehouse pick list covers only the first Warehouses.Count rows, the display-text
        // entries; the code entries below them serve lookups only. An empty list gives null and so
        // no validation list.
        var warehouses = book.Warehouses.Count > 0 ? lists.Range(2, 1, book.Warehouses.Count + 1, 1) : null;
        var binCodes = book.BinCodes.Count > 0 ? lists.Range(2, 3, book.BinCodes.Count + 1, 3) : null;
        var sourceDocs = docs.Count > 0 ? lists.Range(2, 4, docs.Count + 1, 4) : null;

        // Warehouse codes beside their names and codes, then the lot / serial items with their manage method and unit factor.
        string[] itemHeaders = ["Mã kho", "Mặt hàng lô / serial", "Quản lý theo", "Hệ số đơn vị"];
        for (var c = 0; c < itemHeaders.Length; c++)
        {
            lists.Cell(1, c + 5).Value = itemHeaders[c];
        }

        lists.Column(5).Style.NumberFormat.Format = "@"; // text, so exact-match lookup works
        lists.Column(6).Style.NumberFormat.Format = "@";
        // Codes follow the same order as warehouseRows, so column E holds the code for the label
        // in column A on every row; NoSourceKeyFormula uses this to turn a name or a code into the
        // code, so "Kho 01" and "01" both map to "01".
        var codes = book.Warehouses.Select(w => w.Code)
            .Concat(book.Warehouses.Where(w => w.Text != w.Code).Select(w => w.Code)).ToList();
        for (var r = 0; r < codes.Count; r++)
        {
            lists.Cell(r + 2, 5).Value = codes[r];
        }

        // Item, manage method and unit factor feed the Manage and Need formulas; items not listed
        // count as not managed with factor 1.
        for (var r = 0; r < book.ManagedItems.Count; r++)
        {
            lists.Cell(r + 2, 6).Value = book.ManagedItems[r].Item;
            lists.Cell(r + 2, 7).Value = book.ManagedItems[r].Manage;
            lists.Cell(r + 2, 8).Value = book.ManagedItems[r].Factor;
        }

        // These stay empty in inherited flows; no detail tables are written then, so no Owner
        // formula uses them.
        var lineDesc = "";
        var keyColumn = "";
        IXLWorksheet sheet;
        if (info.NoSource)
        {
            (sheet, lineDesc, keyColumn) = WriteLineTable(workbook, book, tables, warehouses);
        }
        else
        {
            // Book columns become extra header or line columns; only unlocked columns with values
            // get a pick list.
            var extras = book.Columns
                .Select(c => new DocumentWorkbook.SheetColumn(c.Field, c.Label, c.IsLine ? "LINE" : "HEADER", c.DataType, c.Note,
                    !c.Locked && c.List is { Count: > 0 } ? DocumentWorkbook.AddList(workbook, c.Field, c.List) : null,
                    false, c.Locked, false))
                .ToList();
            var lineColumns = LineColumns(book, warehouses, extras, book.Statuses is not null);
            string Letter(string field) => XLHelper.GetColumnLetterFromNumber(lineColumns.FindIndex(c => c.Field == field) + 1);

            // Lines of one source document share a shade, alternating from document to document.
            List<bool> shade = [];
            // shadeKey starts null and tinted true, so the first document flips to false and each
            // change of DocEntry flips again: DocEntry 10, 10, 11, 10 gives false, false, true,
            // false, so lines must arrive grouped by document to share a shade.
            string? shadeKey = null;
            var tinted = true;
            foreach (var line in book.Lines)
            {
                var number = DocumentWorkbook.Display(line.GetValueOrDefault("DocEntry"));
                if (number != shadeKey) { tinted = !tinted; shadeKey = number; }
                shade.Add(tinted);
            }

            sheet = DocumentWorkbook.WriteSheet(workbook, LineSheet, lineColumns, true, book.Lines, book.Statuses, true,
                LineBands(info), shade, P + "Quantity", 1);
            // Bins, Need, Filled, Key and Desc get formulas only on the rows written now; rows
            // inserted later have none, and the guide tells the user not to insert rows on this
            // sheet.
            if (!info.Inherited)
            {
                string docColumn = Letter(DocKeyField), lineColumn = Letter(LineKeyField), itemColumn = Letter(P + "ItemCode"),
                    descriptionColumn = Letter(P + "ItemDescription"), warehouseColumn = Letter(P + "WarehouseCode"),
                    quantityColumn = Letter(P + "Quantity"), manageColumn = Letter(ManageField), binsColumn = Letter(BinsField),
                    needColumn = Letter(NeedField), filledColumn = Letter(FilledField), factorColumn = Letter(FactorField);
                keyColumn = Letter(KeyField);
                lineDesc = Letter(DescField);

                // Need multiplies by the factor cell, a blank factor counting as 1: quantity 3
                // with factor 12 gives 36. The warehouse lookup here uses the cell as it is,
                // without TRIM. Key is document & "|" & line, the same text RowKey builds on the
                // detail sheets.
                for (var line = 0; line < book.Lines.Count; line++)
                {
                    var row = FirstRow + line;
                    sheet.Cell(row, lineColumns.FindIndex(c => c.Field == BinsField) + 1).FormulaA1 =
                        $"IF({warehouseColumn}{row}=\"\",\"\",IFERROR(VLOOKUP({warehouseColumn}{row},'{ListsSheet}'!$A:$B,2,FALSE),\"{No}\"))";
                    sheet.Cell(row, lineColumns.FindIndex(c => c.Field == NeedField) + 1).FormulaA1 =
                        $"IF({quantityColumn}{row}=\"\",\"\",ROUND({quantityColumn}{row}*IF({factorColumn}{row}=\"\",1,{factorColumn}{row}),6))";
                    sheet.Cell(row, lineColumns.FindIndex(c => c.Field == FilledField) + 1).FormulaA1 =
                        FilledFormula($"{manageColumn}{row}", $"{binsColumn}{row}", $"{keyColumn}{row}");
                    sheet.Cell(row, lineColumns.FindIndex(c => c.Field == KeyField) + 1).FormulaA1 =
                        $"{docColumn}{row}&\"|\"&{lineColumn}{row}";
                    sheet.Cell(row, lineColumns.FindIndex(c => c.Field == DescField) + 1).FormulaA1 =
                        $"{docColumn}{row}&\" #\"&{lineColumn}{row}&\" · \"&{itemColumn}{row}&\" \"&{descriptionColumn}{row}&\" · \"&{warehouseColumn}{row}";
                }

                if (!info.HasFactors)
                {
                    sheet.Column(lineColumns.FindIndex(c => c.Field == NeedField) + 1).Hide(); // would just repeat the quantity
                }

                // The colours cover only the written rows, at least one even when there are no
                // lines.
                FilledColors(sheet, filledColumn, needColumn, FirstRow, FirstRow + Math.Max(book.Lines.Count, 1) - 1);
                foreach (var field in new[] { BinsField, NeedField, FilledField })
                {
                    sheet.Column(lineColumns.FindIndex(c => c.Field == field) + 1).Width = field == FilledField ? 16 : 13;
                }
            }
            else
            {
                sheet.Column(lineColumns.FindIndex(c => c.Field == InheritedField) + 1).Width = 48;
            }

            sheet.Column(lineColumns.FindIndex(c => c.Field == ManageField) + 1).Width = 13;
            sheet.Column(lineColumns.FindIndex(c => c.Field == PartnerField) + 1).Width = 30;
            sheet.Column(lineColumns.FindIndex(c => c.Field == P + "ItemDescription") + 1).Width = 28;
            sheet.Column(lineColumns.FindIndex(c => c.Field == P + "WarehouseCode") + 1).Width = 24;
            // Freezes the band and header rows and every column up to the line number.
            sheet.SheetView.Freeze(3, lineColumns.FindIndex(c => c.Field == LineKeyField) + 1);
            sheet.SetTabColor(XLColor.FromHtml("#1D4ED8"));
        }

        // Inherited flows get no lot, serial or bin sheets, and Read then needs only the lines
        // sheet.
        if (!info.Inherited)
        {
            // Lot columns: key columns, batch, quantity, bin, then receipt-only optional columns
            // or, for issues with stock data, a read-only expiry; then owner, a note column when
            // any lot row has a note, and the hidden key last.
            var lotColumns = KeyColumns(info, sourceDocs, warehouses);
            // The batch note has one wording for returns, one for other receipts and one for
            // issues.
            lotColumns.Add(new(BatchField, BatchCaption, "DATA", 16,
                Note: info.Returned ? "Số lô in trên hàng khách trả. Lô đã có trong SAP là bình thường; lô chưa từng có thì ứng dụng cảnh báo. Nhiều lô cho một dòng: chép dòng, đổi số lô và SL."
                     : receipt ? "Số lô in trên hàng. Lô đã có cho mặt hàng này thì hàng được cộng vào lô có sẵn (ứng dụng cảnh báo). Nhiều lô cho một dòng: chép dòng, đổi số lô và SL."
                     : "Số lô xuất. Lô tô vàng là gợi ý; ứng dụng nhập đúng số lô trong ô này. Đổi lô: chép từ sheet Tồn kho tham khảo. "
                       + "Muốn dùng một lô cụ thể mà chưa biết SL: chỉ ghi số lô, để trống SL và vị trí, nạp file rồi bấm \"" + FillButton + "\" ở bước 3.",
                Text: true));
            lotColumns.Add(new(QuantityField, QuantityCaption, "DATA", 9, Bold: true, Note: "Số lượng theo đơn vị tính trong kho."));
            lotColumns.Add(new(BinField, BinCaption, "DATA", 15, Note: BinNote(receipt), List: binCodes, Text: true));

            if (receipt)
            {
                lotColumns.AddRange(OptionalColumns(info.LotColumns, LotOptions));
            }
            else if (book.Stock.Count > 0)
            {
                // Looks the batch up in the stock table and shows its expiry; a blank expiry stays
                // blank instead of showing INDEX's zero, and a batch not in stock gives blank
                // through IFERROR. It is added only when Stock has rows, the only case in which
                // the stock table exists.
                lotColumns.Add(new(ExpiryCalcField, "Hạn dùng", "CALC", 11,
                    Calc: "IFERROR(IF(INDEX(TonKho[[Hạn dùng]],MATCH([@Số lô],TonKho[[Lô / Serial]],0))=\"\",\"\","
                          + "INDEX(TonKho[[Hạn dùng]],MATCH([@Số lô],TonKho[[Lô / Serial]],0))),\"\")",
                    Format: "yyyy-mm-dd",
                    Note: "Excel tự lấy từ sheet Tồn kho tham khảo, chỉ xem."));
            }

            lotColumns.Add(Owner(info, lineDesc, keyColumn));
            // The note column appears only when some row carries a note.
            if (book.Lots.Any(r => r.Note is not null))
            {
                lotColumns.Add(NoteColumn());
            }

            lotColumns.Add(RowKey(info));

            // Serial columns follow the lot pattern: keys, serial number, receipt-only optional
            // columns, bin, owner, optional note and hidden key.
            var serialColumns = KeyColumns(info, sourceDocs, warehouses);
            // The serial note picks one wording by flow, checked in this order: returns,
            // re-entered numbers, receipts without source, other receipts, then issues.
            serialColumns.Add(new(SerialField, SerialCaption, "DATA", 20,
                Note: info.Returned ? "Mỗi serial một dòng: serial in trên hàng khách trả (phải là serial đã bán, hiện không còn trong kho). Dán cả cột (Paste Values để giữ số 0 ở đầu). Serial trùng tự tô đỏ."
                    : info.Reenters ? "Mỗi serial một dòng: serial mới, hoặc serial đã xuất trước đây nay nhập lại (không được đang ở kho nào). Dán cả cột (Paste Values để giữ số 0 ở đầu), nhớ ghi khóa dòng hàng cho từng dòng (Ctrl+D). Serial trùng tự tô đỏ."
                    : receipt && info.NoSource ? "Mỗi serial một dòng: serial mới in trên hàng. Dán cả cột (Paste Values để giữ số 0 ở đầu), nhớ ghi khóa dòng hàng cho từng dòng (Ctrl+D). Serial trùng tự tô đỏ."
                    : receipt ? "Mỗi serial một dòng. File đã có sẵn đủ dòng theo số lượng (có sẵn khóa): dán cả cột serial từ file nhà cung cấp hoặc máy quét (Paste Values để giữ số 0 ở đầu). Dòng để trống số serial được bỏ qua. Serial trùng tự tô đỏ."
                    : "Mỗi serial một dòng; dán cả cột từ máy quét (Paste Values để giữ số 0 ở đầu). Nhớ ghi khóa dòng hàng cho từng dòng (Ctrl+D). Serial trùng tự tô đỏ.",
                Text: true));
            if (receipt)
            {
                serialColumns.AddRange(OptionalColumns(info.SerialColumns, SerialOptions));
            }

            serialColumns.Add(new(BinField, BinCaption, "DATA", 15, Note: BinNote(receipt), List: binCodes, Text: true));
            serialColumns.Add(Owner(info, lineDesc, keyColumn));
            if (book.Serials.Any(r => r.Note is not null))
            {
                serialColumns.Add(NoteColumn());
            }

            serialColumns.Add(RowKey(info));

            // Bin sheet: keys, bin and quantity, for lines not managed by lot or serial in bin
            // warehouses.
            var binColumns = KeyColumns(info, sourceDocs, warehouses);
            binColumns.Add(new(BinField, BinCaption, "DATA", 15, Note: BinNote(receipt), List: binCodes, Text: true));
            binColumns.Add(new(QuantityField, QuantityCaption, "DATA", 9, Bold: true, Note: "Số lượng theo đơn vị tính trong kho."));
            binColumns.Add(Owner(info, lineDesc, keyColumn));
            if (book.Bins.Any(r => r.Note is not null))
            {
                binColumns.Add(NoteColumn());
            }

            binColumns.Add(RowKey(info));

            // Band texts per group, with the DATA band depending on receipt versus issue; rows
            // come straight from the Book with their suggestion, problem and note flags.
            List<Table> written =
            [
                new(LotSheet, LotTable, lotColumns, new Dictionary<string, string>
                {
                    ["KEY"] = "KHÓA DÒNG HÀNG · ghi giống sheet Dòng hàng", ["DATA"] = receipt ? "LÔ NHẬN" : "LÔ XUẤT",
                    ["CALC"] = "Excel tự tính", ["NOTE"] = "ỨNG DỤNG BÁO · đỏ là cần sửa",
                }, book.Lots),
                new(SerialSheet, SerialTable, serialColumns, new Dictionary<string, string>
                {
                    ["KEY"] = "KHÓA DÒNG HÀNG · ghi giống sheet Dòng hàng",
                    ["DATA"] = receipt ? "SERIAL NHẬN · dán cả cột serial" : "SERIAL XUẤT",
                    ["CALC"] = "Excel tự tính", ["NOTE"] = "ỨNG DỤNG BÁO · đỏ là cần sửa",
                }, book.Serials),
                new(BinSheet, BinTable, binColumns, new Dictionary<string, string>
                {
                    ["KEY"] = "KHÓA DÒNG HÀNG · ghi giống sheet Dòng hàng",
                    ["DATA"] = "VỊ TRÍ · dòng hàng không theo lô / serial ở kho có vị trí",
                    ["CALC"] = "Excel tự tính", ["NOTE"] = "ỨNG DỤNG BÁO · đỏ là cần sửa",
                }, book.Bins),
            ];
            foreach (var t in written)
            {
                WriteTable(workbook, t);
                tables.Add(t);
            }
        }

        // WriteStock itself adds nothing when there is no stock.
        WriteStock(workbook, book.Stock);

        // The caller's hook sees every data sheet but runs before the example, guide and marker
        // sheets are added and before tab order is set.
        extra?.Invoke(workbook);
        // The example sheet goes only into fresh no-source templates, never into result files.
        if (info.NoSource && !copy.File.IsResult)
        {
            WriteExample(workbook, info);
        }

        // The guide mentions the note column only when some detail row has a note.
        WriteGuide(workbook, info, book.Lots.Concat(book.Serials).Concat(book.Bins).Any(r => r.Note is not null));
        WriteMarker(workbook, info);

        // All tabs are deselected first so only the sheet to fill ends up selected.
        foreach (var sh in workbook.Worksheets)
        {
            sh.SetTabSelected(false);
        }

        // The sheet to fill in leads the tab bar and opens selected, the lists sheet sits last.
        sheet.Position = 1;
        sheet.SetTabActive();
        sheet.SetTabSelected();
        // The lists sheet moves to the last position after every sheet, including those from the
        // hook, exists.
        lists.Position = workbook.Worksheets.Count;

        // Saved to memory and rewound so the Open XML SDK can open the same stream for editing.
        using var mem = new MemoryStream();
        workbook.SaveAs(mem);
        mem.Position = 0;

        using var doc = SpreadsheetDocument.Open(mem, true);
        // Calculated columns get their table formula, so rows the user adds pick the formulas up.
        foreach (var tablePart in doc.WorkbookPart!.WorksheetParts.SelectMany(w => w.TableDefinitionParts))
        {
            // Only tables written through WriteTable are touched; others, such as the stock table,
            // are skipped. Table column names equal the header captions, so fields are matched by
            // caption.
            var ours = tables.FirstOrDefault(t => t.Name == tablePart.Table!.Name?.Value);
            if (ours is null)
            {
                continue;
            }

            foreach (var col in tablePart.Table!.TableColumns!.Elements<TableColumn>())
            {
                var field = ours.Columns.FirstOrDefault(c => c.Caption == col.Name?.Value);
                if (field?.Calc is not null)
                {
                    col.CalculatedColumnFormula = new CalculatedColumnFormula(FileForm(field.Calc, ours.Name));
                }
            }

            // Each changed table part is saved.
            tablePart.Table.Save();
        }

        // Disposing writes the package changes into mem, so it must happen before ToArray; taking
        // the bytes earlier would leave out the calculated formulas.
        doc.Dispose();
        return mem.ToArray();
    }

    /// <summary>Rewrites <c>[@Caption]</c> references to the file form <c>Table[[#This Row],[Caption]]</c>.</summary>
    private static string FileForm(string formula, string table) => Regex.Replace(
        formula, @"\[@([^\]]+)\]", m => $"{table}[[#This Row],[{Escape(m.Groups[1].Value)}]]");

    /// <summary>Caption escape for <c>Table[[Escaped]]</c> references inside table formulas.</summary>
    private static string Escape(string name) =>
        name.Replace("'", "''").Replace("#", "'#").Replace("[", "'[").Replace("]", "']");

    /// <summary>
    /// Adds a sheet holding one Excel table: field names in row 1, merged group bands in row 2,
    /// captions in HeaderRow, values and formulas from FirstRow, then fills, borders, validation,
    /// header notes and conditional formats. Calc columns get formulas on every written row, and
    /// Write later also sets them as the table's calculated column formulas.
    /// </summary>
    private static void WriteTable(XLWorkbook workbook, Table table)
    {
        var sheet = workbook.Worksheets.Add(table.Sheet);
        var columns = table.Columns;
        string Letter(string field) => XLHelper.GetColumnLetterFromNumber(columns.FindIndex(c => c.Field == field) + 1);
        // rows is at least 1, so an empty table still gets one body row with formulas and styling.
        int last = columns.Count, rows = Math.Max(table.Rows.Count, 1);

        for (int c = 1; c <= last; c++)
        {
            var col = columns[c - 1];
            // Every column group must be a TableStyles key, or the indexer throws.
            var style = TableStyles[col.Group];
            // The machine field name in row 1 (hidden), the caption in the header row.
            sheet.Cell(1, c).Value = col.Field;
            var header = sheet.Cell(HeaderRow, c);
            header.Value = col.Caption;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml(style.Header);
            header.Style.Font.Bold = true;
            header.Style.Font.FontColor = XLColor.Black;
            header.Style.Alignment.WrapText = true;
            header.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            // Columns with a pick list take their width from the list helper, given the column's
            // own width.
            sheet.Column(c).Width = col.List is { } list0 ? DocumentWorkbook.ListWidth(list0, col.Width) : col.Width;
            // Number format: the column's own format, else text (@) for text columns, else
            // General.
            sheet.Column(c).Style.NumberFormat.Format = col.Format ?? (col.Text ? "@" : "General");
            if (col.Hidden)
            {
                sheet.Column(c).Hide();
            }
        }

        // Only editable columns take values from Values; Written columns take Row.Note into the
        // note column, calculated columns are left to their formulas, and null values leave the
        // cell blank.
        for (int r = 0; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            for (int c = 1; c <= last; c++)
            {
                var col = columns[c - 1];
                if (col.Written)
                {
                    if (col.Field == NoteField && row.Note is { Length: > 0 } note)
                    {
                        sheet.Cell(FirstRow + r, c).Value = note;
                    }

                    continue;
                }

                if (!col.Edit)
                {
                    continue;
                }

                var v = row.Values.GetValueOrDefault(col.Field);
                if (v is null)
                {
                    continue;
                }

                var cell = sheet.Cell(FirstRow + r, c);
                switch (v)
                {
                    // Numbers become doubles unless the column is text, in which case they fall to
                    // the default branch and are written as display text.
                    case long or int or double or decimal when !col.Text:
                        cell.Value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        break;
                    case string s when col.Format == "yyyy-mm-dd" && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d): // marker dates are invariant and timeless
                        cell.Value = d;
                        break;
                    default:
                        // Anything else is written as its display text; an empty text leaves the
                        // cell untouched.
                        var text = DocumentWorkbook.Display(v);
                        if (!string.IsNullOrEmpty(text))
                        {
                            cell.Value = text;
                        }

                        break;
                }
            }
        }

        // Each calculated formula goes into every body row in file form: [@Khóa] in table Lo
        // becomes Lo[[#This Row],[Khóa]].
        for (int c = 1; c <= last; c++)
        {
            var formula = columns[c - 1].Calc;
            if (formula is null)
            {
                continue;
            }

            for (int r = 0; r < rows; r++)
            {
                sheet.Cell(FirstRow + r, c).FormulaA1 = FileForm(formula, table.Name);
            }
        }

        // Title row spanning each group's columns.
        var start = 1;
        // The loop runs one past the last column so the final group closes. Example: groups KEY,
        // KEY, DATA, CALC merge columns 1-2, 3 and 4 of row 2; a group with no band text gets an
        // empty band.
        for (int c = 2; c <= last + 1; c++)
        {
            if (c > last || columns[c - 1].Group != columns[start - 1].Group)
            {
                var band = sheet.Range(2, start, 2, c - 1);
                band.Merge();
                band.FirstCell().Value = table.Bands.GetValueOrDefault(columns[start - 1].Group, "");
                band.Style.Fill.BackgroundColor = XLColor.FromHtml(TableStyles[columns[start - 1].Group].Band);
                band.Style.Font.FontColor = XLColor.White;
                band.Style.Font.Bold = true;
                band.Style.Alignment.WrapText = true;
                band.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                band.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                start = c;
            }
        }

        // Structured table so the [@Caption] formulas resolve.
        var range = sheet.Range(HeaderRow, 1, HeaderRow + rows, last).CreateTable(table.Name);
        // No theme, so the fills set below stay as set.
        range.Theme = XLTableTheme.None;
        range.ShowRowStripes = false;
        range.ShowAutoFilter = true;

        for (int c = 1; c <= last; c++)
        {
            var col = columns[c - 1];
            var style = TableStyles[col.Group];
            var body = sheet.Range(FirstRow, c, FirstRow + rows - 1, c);
            // Editable KEY cells get a light fill, other editable cells white, read-only cells
            // their group's cell colour.
            body.Style.Fill.BackgroundColor = XLColor.FromHtml(col.Edit ? col.Group == "KEY" ? "#FFFBEB" : "#FFFFFF" : style.Cell);

            // Per-row fills: in editable columns the suggestion fill wins over the problem fill;
            // the note column is never editable, so it only takes the problem fill.
            if (col.Edit || col.Written)
            {
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    var row = table.Rows[r];
                    if (col.Edit && (row.Suggested || row.SuggestedFields.Contains(col.Field)))
                    {
                        sheet.Cell(FirstRow + r, c).Style.Fill.BackgroundColor = XLColor.FromHtml(SuggestedFill);
                    }
                    else if (row.Problem)
                    {
                        sheet.Cell(FirstRow + r, c).Style.Fill.BackgroundColor = XLColor.FromHtml(ProblemFill);
                    }
                }
            }

            if (col.Written)
            {
                body.Style.Alignment.WrapText = true;
                body.Style.Font.FontColor = XLColor.FromHtml("#7F1D1D");
            }

            var border = body.Style.Border;
            border.LeftBorder = border.RightBorder = border.BottomBorder = border.TopBorder = XLBorderStyleValues.Thin;
            border.LeftBorderColor = border.RightBorderColor = border.BottomBorderColor = border.TopBorderColor = XLColor.FromHtml("#D4D4D4");
            // A thick right border marks the edge between two groups.
            if (c < last && columns[c].Group != col.Group)
            {
                // A heavier line between groups.
                border.RightBorder = XLBorderStyleValues.Thick;
                border.RightBorderColor = XLColor.FromHtml("#111827");
            }

            if (!col.Edit && !col.Written)
            {
                body.Style.Font.FontColor = XLColor.FromHtml("#374151");
            }

            if (col.Bold)
            {
                body.Style.Font.Bold = true;
            }

            var all = sheet.Range(FirstRow, c, MaxRows, c);
            // Calculated columns reject typing; editable columns get their pick list.
            if (!col.Edit && !col.Written)
            {
                // The custom rule always evaluates to FALSE, so any value typed into a calculated
                // column is rejected with a stop error.
                var rule = all.CreateDataValidation();
                rule.Custom("=FALSE");
                rule.ErrorStyle = XLErrorStyle.Stop;
                rule.ShowInputMessage = false;
                rule.ShowErrorMessage = true;
                rule.ErrorTitle = "Cột không sửa được";
                rule.ErrorMessage = "Cột này Excel tự tính.";
            }
            else if (col.List is { } list)
            {
                // Editable or written columns with a list range get a pick-list rule down to
                // MaxRows.
                DocumentWorkbook.AddListRule(all, list, true);
            }

            // The header note box sits beside the header; its height grows 16 points per started
            // block of 58 characters plus 12, capped at 110: a 120-character note gives
            // ceil(120/58) = 3, so 3 × 16 + 12 = 60.
            if (col.Note is { } note)
            {
                var comment = sheet.Cell(HeaderRow, c).CreateComment();
                comment.Author = "Quametec";
                comment.AddText(note);
                comment.Position.Column = c + 1;
                comment.Position.Row = 2;
                comment.Position.RowOffset = 2;
                comment.Style.Size.Width = 62;
                comment.Style.Size.Height = Math.Min(Math.Ceiling(note.Length / 58d) * 16 + 12, 110);
            }
        }

        // Owner cells whose text starts with ⚠, the NoLine text, turn bold red.
        if (columns.Any(c => c.Field == OwnerField))
        {
            var owner = Letter(OwnerField);
            sheet.Range($"{owner}{FirstRow}:{owner}{MaxRows}").AddConditionalFormat().WhenStartsWith("⚠")
                .Font.SetFontColor(XLColor.FromHtml("#B91C1C")).Font.SetBold();
        }

        // Only the serial table flags repeated serial numbers, anywhere in its column.
        if (table.Name == SerialTable)
        {
            var serial = Letter(SerialField);
            sheet.Range($"{serial}{FirstRow}:{serial}{MaxRows}").AddConditionalFormat().WhenIsDuplicate()
                .Fill.SetBackgroundColor(XLColor.FromHtml(ProblemFill));
        }

        // Row 1 holds the field names Read matches on; it is hidden, not removed.
        sheet.Row(1).Hide();
        sheet.Row(2).Height = 34;
        sheet.Row(HeaderRow).Height = 34;
        // Keeps the bands and headers in view while scrolling.
        sheet.SheetView.Freeze(HeaderRow, 0);
        sheet.SetTabColor(XLColor.FromHtml("#15803D"));
        sheet.Cell(FirstRow, 1).SetActive(true);
    }

    /// <summary>
    /// Writes one row per stock entry into a striped table named StockTable; with no stock nothing
    /// is added, and the lot table then has no expiry column pointing at it.
    /// </summary>
    private static void WriteStock(XLWorkbook workbook, List<StockRow> stock)
    {
        if (stock.Count == 0)
        {
            return;
        }

        var sheet = workbook.Worksheets.Add(StockSheet);
        // The captions Lô / Serial and Hạn dùng are referenced by name from the lot expiry
        // formula.
        string[] headers = [ItemCaption, "Tên hàng", WarehouseCaption, "Lô / Serial", "Vị trí", "Tồn", "Đã giữ", "Hạn dùng", "Ngày nhập", "Trạng thái"];
        for (var c = 0; c < headers.Length; c++)
        {
            sheet.Cell(1, c + 1).Value = headers[c];
        }

        for (var r = 0; r < stock.Count; r++)
        {
            var s = stock[r];
            // The value order matches the headers; indexes 7 and 8 are expiry and admission, the
            // columns formatted as dates below.
            object?[] values = [s.ItemCode, s.ItemName, s.Warehouse, s.Number, s.Bin, s.OnHand, s.Committed, s.Expiry, s.Admission, s.Status];
            for (var c = 0; c < values.Length; c++)
            {
                var cell = sheet.Cell(r + 2, c + 1);
                // Expiry and admission are written as dates.
                if (values[c] is string { Length: > 0 } text && (c is 7 or 8)
                    && DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    cell.Value = date;
                }
                else
                {
                    // Empty strings are passed as null so the cell stays blank.
                    DocumentWorkbook.WriteValue(cell, values[c] is "" ? null : values[c]);
                }
            }
        }

        // The table spans the header row plus every stock row.
        var table = sheet.Range(1, 1, stock.Count + 1, headers.Length).CreateTable(StockTable);
        table.Theme = XLTableTheme.TableStyleLight9;
        table.ShowRowStripes = true;
        sheet.Column(8).Style.NumberFormat.Format = "yyyy-mm-dd";
        sheet.Column(9).Style.NumberFormat.Format = "yyyy-mm-dd";
        // Widths fit content first, then the name and status columns get fixed widths.
        sheet.Columns(1, headers.Length).AdjustToContents();
        sheet.Column(2).Width = 28;
        sheet.Column(10).Width = 30;
        sheet.SheetView.Freeze(1, 0);
        sheet.SetTabColor(XLColor.FromHtml("#6B21A8"));
    }

    /// <summary>
    /// Adds an example sheet with a filled lines table and matching lot and serial rows; Read never
    /// looks at it.
    /// </summary>
    private static void WriteExample(XLWorkbook workbook, Info info)
    {
        var s = workbook.Worksheets.Add("Ví dụ");
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Inventory targets have no partner, so their example drops the partner column.
        var hasPartner = !MarketingDocumentTypes.IsInventory(info.Copy.TargetType);
        var partner = hasPartner ? Partner(info.Copy.TargetType) : "";
        // Document number prefix for the example: HD with a partner, otherwise PN for receipts and
        // PX for issues.
        var note = hasPartner ? "HD" : info.Receipt ? "PN" : "PX";
        var row = 1;

        // Without a partner the partner column (the second) is left out of the lines example.
        string[] Keep(string[] values) => hasPartner ? values : values.Where((_, i) => i != 1).ToArray();

        // Writes one text into column A of the shared row counter and moves to the next row.
        void Block(string text, bool bold = false)
        {
            s.Cell(row, 1).Value = text;
            s.Cell(row, 1).Style.Font.Bold = bold;
            row++;
        }

        // Each block is a bold title, a grey header row, the data rows and one blank row,
        // advancing the shared row counter throughout.
        void Table(string title, string[] head, string[][] rows)
        {
            Block(title, true);
            for (int c = 0; c < head.Length; c++)
            {
                var cell = s.Cell(row, c + 1);
                cell.Value = head[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E5E7EB");
            }

            row++;
            foreach (var r in rows)
            {
                for (int c = 0; c < r.Length; c++)
                {
                    s.Cell(row, c + 1).Value = r[c];
                }

                row++;
            }

            row++;
        }

        Block("Ví dụ cách điền (chỉ để xem; ứng dụng không đọc sheet này). Dữ liệu thật điền ở các sheet "
            + "Dòng hàng, Lô, Serials, Vị trí: gõ ngay dưới dòng cuối của bảng, Excel tự kéo định dạng và công thức.");
        row++;
        // The example's numbers add up: the first -01 line needs 120 and its lots give 80 + 40,
        // the KM line needs 10 and gets one lot of 10, and -02 needs 3 serials and lists three.
        Table("Dòng hàng: 2 chứng từ. " + note + "-01 có hai dòng cùng mặt hàng, cùng kho (ví dụ một dòng khuyến mãi) nên điền Phân biệt dòng.",
            Keep(["Số thứ tự chứng từ", "Mã " + partner.ToLower(CultureInfo.GetCultureInfo("vi-VN")), "Ngày chứng từ", ItemCaption, WarehouseCaption,
                DistinctCaption, QuantityCaption, "Quản lý theo (tự tính)"]),
            [
                Keep([note + "-01", "C0001", today, "A0001", "01", "", "120", "Lô"]),
                Keep([note + "-01", "", "", "A0001", "01", "KM", "10", "Lô"]),
                Keep([note + "-02", "C0002", today, "M0001", "02", "", "3", ManageSerial]),
            ]);
        Table("Lô: mỗi dòng một lô, ghi khóa giống dòng hàng (Số thứ tự chứng từ + Mã hàng + Kho + Phân biệt dòng).",
            ["Số thứ tự chứng từ", ItemCaption, WarehouseCaption, DistinctCaption, BatchCaption, QuantityCaption, "Vị trí"],
            [
                [note + "-01", "A0001", "01", "", "LA-2409-01", "80", ""],
                [note + "-01", "A0001", "01", "", "LA-2410-03", "40", ""],
                [note + "-01", "A0001", "01", "KM", "LA-2410-03", "10", ""],
            ]);
        Table("Serials: mỗi dòng một serial; kho có vị trí thì ghi cả vị trí.",
            ["Số thứ tự chứng từ", ItemCaption, WarehouseCaption, DistinctCaption, SerialCaption, "Vị trí"],
            [
                [note + "-02", "M0001", "02", "", "SN-0001", "02-A-01-01"],
                [note + "-02", "M0001", "02", "", "SN-0002", "02-A-01-01"],
                [note + "-02", "M0001", "02", "", "SN-0003", "02-A-01-01"],
            ]);
        // Closing tip chosen by receipt versus issue.
        Block(info.Receipt
            ? "Nhận hàng: số lô / serial là số in trên hàng; tổng SL lô (hoặc số serial) của một dòng hàng phải bằng SL của dòng (theo đơn vị kho)."
            : "Xuất kho: có thể để trống sheet Lô / Serials (hoặc chỉ ghi số lô), nạp file rồi bấm \"" + FillButton + "\" ở bước 3 để ứng dụng gợi ý.");
        // Columns 1 to 8 are set to 18, then column 1 is widened to 22.
        s.Columns(1, 8).Width = 18;
        s.Column(1).Width = 22;
        s.SetTabColor(XLColor.FromHtml("#6B7280"));
    }

    /// <summary>Numbered instructions sheet, worded for the flow the file was built for.</summary>
    private static void WriteGuide(XLWorkbook workbook, Info info, bool notes)
    {
        var copy = info.Copy;
        var source = DocumentCopyWorkbook.Lower(copy.SourceType);
        var target = DocumentCopyWorkbook.Lower(copy.TargetType);

        var s = workbook.Worksheets.Add(GuideSheet);
        var lines = new List<string>();
        // Inherited flows get three short lines and no lot, serial or bin instructions, since
        // those sheets are not written.
        if (info.Inherited)
        {
            lines.AddRange(
            [
                $"File này dùng để tạo {target} từ {source} của công ty {copy.File.Company} (môi trường {copy.File.Environment}), "
                + "ở màn \"Import MKT Doc theo lô / serial\". Excel có gì, ứng dụng nhập vào SAP đúng như vậy.",
                $"Sheet {LineSheet}: mỗi dòng là một dòng còn mở của {source}; mỗi {source} tạo đúng một {target} mới. "
                + "Sửa SL lần này và các cột không có 🔒; không lấy dòng nào thì nhập 0 hoặc xóa dòng. Không chèn dòng mới ở sheet này.",
                $"Không cần điền lô / serial / vị trí: {target} lập từ {source} không xuất kho, SAP lấy đúng lô / serial đã giao. "
                + "Cột \"Lô / serial (theo phiếu giao hàng)\" chỉ để xem.",
            ]);
        }
        else
        {
            // With a source the key is document number plus line number; without one it is
            // document, item, warehouse and distinction.
            if (!info.NoSource)
            {
                lines.AddRange(
                [
                    $"File này dùng để tạo {target} từ {source} còn mở của công ty {copy.File.Company} (môi trường {copy.File.Environment}), "
                    + "ở màn \"Import MKT Doc theo lô / serial\". Excel có gì, ứng dụng nhập vào SAP đúng như vậy.",
                    $"Sheet {LineSheet}: mỗi dòng là một dòng còn mở của {source}; mỗi {source} tạo đúng một {target} mới. "
                    + "Sửa SL lần này, kho và các cột không có 🔒 (cột thông tin chứng từ sửa ở dòng đầu mỗi chứng từ gốc); không lấy dòng nào thì nhập 0 hoặc xóa dòng. "
                    + "Không chèn dòng mới ở sheet này. Các cột lấy theo template xuất (dùng chung với màn Import theo chứng từ gốc).",
                    $"Khóa dòng hàng = {DocCaption(copy.SourceType)} + {LineCaption}. Ở sheet {LotSheet}, {SerialSheet}, {BinSheet}, mỗi dòng ghi khóa của dòng hàng nó thuộc về. "
                    + "Ứng dụng không bao giờ ghép theo vị trí dòng trong file.",
                ]);
            }
            else
            {
                lines.AddRange(
                [
                    $"File này dùng để tạo {target} không có chứng từ gốc của công ty {copy.File.Company} (môi trường {copy.File.Environment}), "
                    + "ở màn \"Import MKT Doc theo lô / serial\". Excel có gì, ứng dụng nhập vào SAP đúng như vậy.",
                    "Sheet Dòng hàng là bảng Excel: mỗi dòng là một dòng hàng; các dòng cùng Số thứ tự chứng từ là một chứng từ. "
                    + "Thông tin chứng từ (màu xanh dương) điền ở dòng đầu mỗi chứng từ. Thêm dòng bằng cách gõ ngay dưới dòng cuối của bảng. "
                    + "Các cột lấy theo template của màn Import chứng từ (dùng chung).",
                    "Khóa dòng hàng = Số thứ tự chứng từ + Mã hàng + Kho (+ Phân biệt dòng khi một chứng từ có hai dòng cùng mặt hàng, cùng kho; ô đó tự tô đỏ khi bị trùng). "
                    + "Ở sheet Lô, Serials, Vị trí, mỗi dòng ghi đúng khóa này. Ứng dụng không bao giờ ghép theo vị trí dòng trong file.",
                ]);
            }

            // Shared instructions for the detail tables, then one flow paragraph chosen in the
            // order returns, re-entry, receipt without source, receipt, issue without source,
            // issue with method NONE, and issue with suggestions.
            lines.AddRange(
            [
                "Sheet Lô, Serials, Vị trí là bảng Excel: thêm dòng bằng cách gõ ngay dưới dòng cuối của bảng (hoặc chèn dòng giữa bảng); "
                + "Excel tự kéo định dạng, danh sách chọn và các cột tự tính. Không cần tải lại file.",
                "Cột \"Thuộc dòng hàng\" tự hiện dòng hàng theo khóa; hiện ⚠ khi khóa không khớp. "
                + "Cột \"Đã điền lô / serial / vị trí\" ở sheet Dòng hàng đỏ khi chưa đủ, xanh khi khớp số cần điền.",
                "Dòng hàng quản lý theo lô: điền ở sheet Lô (một dòng một lô). Theo serial: sheet Serials (một dòng một serial). "
                + "Không theo lô / serial ở kho có vị trí: sheet Vị trí. "
                + "Kho có vị trí thì mỗi dòng lô / serial ghi cả vị trí.",
                "Dán nhiều serial: dán cả cột vào Số serial (Paste Values), rồi chép khóa xuống bằng Ctrl+D hoặc Copy / Paste. "
                + "Không kéo chép ô có số ở cuối (Excel tự tăng số); nếu lỡ, ứng dụng phát hiện vì số serial của dòng hàng không khớp số cần điền.",
                info.Returned ? "Hàng khách trả lại: ghi đúng số lô / serial in trên hàng. "
                    + "Serial phải là serial đã bán (đã có trong SAP và hiện không còn trong kho); lô đã có trong SAP là bình thường, lô chưa từng có thì ứng dụng cảnh báo. "
                    + "Vị trí nhận hàng do bạn điền, hoặc bấm nút điền gợi ý ở bước 3 để điền vị trí nhận mặc định."
                    : info.Reenters ? "Nhập kho: điền số lô in trên hàng (và hạn dùng nếu có cột); lô đã có thì hàng được cộng vào lô có sẵn (ứng dụng cảnh báo). "
                    + "Serial: serial mới, hoặc serial đã xuất trước đây nay nhập lại; serial đang ở một kho nào đó thì ứng dụng báo lỗi. "
                    + "Vị trí nhận hàng: điền trong file, hoặc bấm nút điền gợi ý ở bước 3 để điền vị trí nhận mặc định của kho."
                    : info.Receipt && info.NoSource ? "Nhận hàng: điền số lô / serial mới in trên hàng (và hạn dùng nếu có cột), mỗi serial một dòng. "
                    + "Vị trí nhận hàng: điền trong file, hoặc bấm nút điền gợi ý ở bước 3 để điền vị trí nhận mặc định của kho."
                    : info.Receipt ? "Nhận hàng: điền số lô in trên hàng (và hạn dùng nếu có cột); serial đã có sẵn đủ dòng theo số lượng để dán. "
                    + "Vị trí tô vàng là gợi ý: vị trí nhận hàng mặc định của kho, đã kiểm tra còn dùng được và được phép nhận hàng; sửa nếu nhận vào vị trí khác."
                    : info.NoSource ? $"Xuất kho: điền lô / serial / vị trí sẽ xuất, hoặc để trống rồi nạp file ở bước 3 và bấm \"{FillButton}\": ứng dụng điền gợi ý (FEFO / FIFO, tô vàng) và thêm sheet Tồn kho tham khảo."
                    : info.Method == "NONE" ? "Xuất kho: điền lô / serial / vị trí sẽ xuất. Xem sheet Tồn kho tham khảo để biết lô / serial còn trong kho. Nạp file còn thiếu thì ở bước 3 có nút \"" + FillButton + "\"."
                    : $"Xuất kho: lô / serial / vị trí tô vàng là gợi ý của ứng dụng ({MethodLabel(info.Method)}; chỉ lấy lô dùng được, không hết hạn, không đang giữ cho chứng từ khác, "
                    + $"vị trí đủ tồn). Dòng hàng mà kho không đủ hàng thì phần thiếu để trống (cột \"Đã điền\" đỏ). Sửa tùy ý; tra lô khác ở sheet {StockSheet}.",
            ]);

            // Issues also get the tip for naming a batch without a quantity.
            if (!info.Receipt)
            {
                lines.Add("Muốn dùng một lô cụ thể mà chưa biết SL: ở sheet Lô chỉ ghi khóa dòng hàng và số lô, để trống SL và vị trí. "
                          + $"Nạp file, bấm \"{FillButton}\" ở bước 3: ứng dụng điền SL (và vị trí) theo đúng lô đó, tô vàng; lô không đủ thì phần còn thiếu được gợi ý lô khác.");
            }

            if (notes)
            {
                lines.Add("Cột \"Ứng dụng báo\" ở sheet Lô, Serials, Vị trí: dòng tô đỏ có lỗi cần sửa, sửa theo nội dung ghi ở cột này; các dòng khác là lưu ý. "
                          + "Cột này ghi theo lần kiểm tra trước, ứng dụng bỏ qua khi nạp file.");
            }
        }

        // These lines appear for every flow.
        lines.Add("Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.");
        lines.Add("Sửa xong, nạp file ở bước 3. Ứng dụng đọc lại dữ liệu mới nhất của SAP; dòng nào sai được báo đúng sheet và dòng Excel kèm cách sửa. "
                  + "Ứng dụng không tự điền hay tự chọn lô / serial / vị trí khi nạp file hoặc khi tạo chứng từ.");
        // Result files add how already-created documents are treated on reload and how to cancel
        // one.
        if (copy.File.IsResult)
        {
            lines.Add(info.NoSource
                ? "Đây là file kết quả: chứng từ có DocEntry ở nhóm KẾT QUẢ IMPORT đã được tạo và sẽ được bỏ qua khi nạp lại; \"Chưa xác định\" cũng được bỏ qua kèm cảnh báo. "
                  + "Muốn tạo lại một chứng từ: xóa DocEntry ở các dòng của nó."
                : "Đây là file kết quả: chứng từ gốc có DocEntry ở nhóm KẾT QUẢ IMPORT đã được tạo và sẽ được bỏ qua khi nạp lại; \"Chưa xác định\" cũng được bỏ qua kèm cảnh báo.");
            lines.Add("Muốn hủy chứng từ đã tạo: mở chứng từ trong SAP và dùng Cancel. Ứng dụng không tự hủy chứng từ.");
        }

        // Lines are numbered from 1 in column A.
        for (int i = 0; i < lines.Count; i++)
        {
            s.Cell(i + 1, 1).Value = $"{i + 1}. {lines[i]}";
        }

        s.Column(1).Width = 140;
        s.Column(1).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// FIFO and NONE have their own labels; any other value, including an empty one, is described
    /// as FEFO.
    /// </summary>
    public static string MethodLabel(string method) => method switch
    {
        "FIFO" => "nhập trước xuất trước (FIFO)",
        "NONE" => "để trống, tự điền",
        _ => "hạn dùng gần nhất trước (FEFO)",
    };

    /// <summary>Very hidden sheet whose first row identifies the file and the choices it was built with.</summary>
    private static void WriteMarker(XLWorkbook workbook, Info info)
    {
        // Read finds this sheet by the literal name __Template.
        var s = workbook.Worksheets.Add("__Template");
        var copy = info.Copy;
        // Column order is the contract with Read: 1 marker, 2 source, 3 target, 4 key, 5 RESULT or
        // TEMPLATE, 6 environment, 7 host, 8 company, 9 DRAFT or blank, 10 download time, 11
        // locked and 12 new-document fields joined by "|", 13 method, 14 lot and 15 serial
        // columns, 16 fixed BASE text, 17 "1" when factors exist. Moving a field means changing
        // the numbers passed to Field in Read too.
        string?[] fields =
        [
            Marker, copy.SourceType, copy.TargetType, copy.Key, copy.File.IsResult ? "RESULT" : "TEMPLATE", copy.File.Environment, copy.File.Host, copy.File.Company,
            copy.File.IsDraft ? "DRAFT" : "", copy.DownloadedAt, string.Join("|", copy.Locked),
            string.Join("|", copy.NewDocument), info.Method,
            string.Join("|", info.LotColumns), string.Join("|", info.SerialColumns), "BASE", info.HasFactors ? "1" : "",
        ];
        for (int i = 0; i < fields.Length; i++)
        {
            s.Cell(1, i + 1).Value = fields[i];
        }

        // Very hidden, so it does not appear in Excel's list of sheets to unhide.
        s.Visibility = XLWorksheetVisibility.VeryHidden;
    }

    /// <summary>
    /// Opens an uploaded workbook read-only and returns either a Book with Info, lines and lot,
    /// serial and bin rows, or a null Book with one message for the user. Checks run in order:
    /// readable package, sheets, marker sheet, marker value, required sheets, required line fields,
    /// then the key fields of each detail sheet; the first failure ends the read.
    /// </summary>
    public static ReadOutcome Read(Stream input)
    {
        SpreadsheetDocument document;
        try
        {
            document = SpreadsheetDocument.Open(input, false);
        }
        catch (Exception exception) when (exception is OpenXmlPackageException or InvalidDataException or IOException or FileFormatException)
        {
            // Only the filtered package and IO errors become this message; any other exception
            // propagates.
            return new(null, "Không đọc được file: không phải file Excel (.xlsx) hoặc file bị hỏng. Lưu lại bằng Excel rồi nạp lại.");
        }

        // The using covers every return path below.
        using (document)
        {
            var workbookPart = document.WorkbookPart;
            if (workbookPart?.Workbook.Sheets is null)
            {
                return new(null, "File Excel không có sheet nào.");
            }

            // One reader per file loads the shared strings and date styles once for all sheets.
            var reader = new CellReader(workbookPart);
            // Maps sheet name to worksheet part by exact ordinal name; sheets lacking a name or id
            // are left out.
            var sheets = workbookPart.Workbook.Sheets.Elements<Sheet>()
                .Where(s => s.Name?.Value is not null && s.Id?.Value is not null)
                .ToDictionary(s => s.Name!.Value!, s => (WorksheetPart)workbookPart.GetPartById(s.Id!.Value!), StringComparer.Ordinal);
            if (!sheets.TryGetValue("__Template", out var markerSheet))
            {
                return new(null, "File này không phải file tải từ màn Import MKT Doc theo lô / serial. Ứng dụng không nhận file tự tạo: tải file ở bước 2, điền rồi nạp lại.");
            }

            // Only row 1 of the marker sheet is read; with no row there, Values is null and Field
            // passes null on through ?.
            var marker = reader.Rows(markerSheet, 1, 1).FirstOrDefault().Values;
            string Field(int column) => DocumentWorkbook.Display(marker?.GetValueOrDefault(column)).Trim();
            // Splits a pipe-joined marker cell, dropping empty parts: "ExpiryDate|Notes" gives two
            // fields, an empty cell none.
            List<string> Strings(int column) => Field(column).Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();

            // A second known marker value gets its own message, so the user is pointed to the
            // screen that file belongs to.
            if (Field(1) != Marker)
            {
                return new(null, Field(1) == "SAPADDONS_COPYTO_TEMPLATE_V2"
                    ? "Đây là file của màn Import theo chứng từ gốc. Ở màn này, tải file ở bước 2 rồi nạp lại file đó."
                    : "Đây là file của màn Import chứng từ. Ở màn này, tải file ở bước 2 rồi nạp lại file đó.");
            }

            // Rebuilds the copy choices from the marker columns WriteMarker wrote, using the
            // target type as document type.
            var copy = new DocumentCopyWorkbook.MarkerInfo(Field(2), Field(3), Field(4),
                new DocumentFileInfo
                {
                    Layout = "COPY", DocumentType = Field(3), IsResult = Field(5) == "RESULT",
                    Environment = Field(6), Host = Field(7), Company = Field(8), IsDraft = Field(9) == "DRAFT",
                },
                Field(10), Strings(11), Strings(12));
            // Info takes the method and the lot and serial column lists from columns 13 to 15 and
            // the factor flag from column 17.
            var info = new Info(copy, Field(13), Strings(14), Strings(15), Field(17) == "1");

            // Inherited files need only the lines sheet; the others must also keep all three
            // detail sheets.
            string[] required = info.Inherited ? [LineSheet] : [LineSheet, LotSheet, SerialSheet, BinSheet];
            foreach (var name in required)
            {
                if (!sheets.ContainsKey(name))
                {
                    return new(null, "File thiếu sheet \"" + name + "\" (có thể đã bị xóa hoặc đổi tên). Đổi lại tên sheet, hoặc tải file mới ở bước 2.");
                }
            }

            // Calc. columns are dropped from the lines sheet only when there is no source
            // document; with a source they are read along.
            var lineData = reader.Sheet(sheets[LineSheet], info.NoSource);
            // Required line fields differ by mode: import id, item, warehouse and quantity without
            // a source; link fields, document and line key and quantity with one.
            string[] needed = info.NoSource
                ? ["ImportId", P + "ItemCode", P + "WarehouseCode", P + "Quantity"]
                : [.. DocumentCopyWorkbook.LinkFields, DocKeyField, LineKeyField, P + "Quantity"];
            var missing = lineData.Missing(needed);
            if (missing is not null)
            {
                return new(null, $"Hàng tên cột (hàng 1, đang ẩn) của sheet \"{LineSheet}\" đã bị sửa hoặc xóa (thiếu {missing}). Tải lại file ở bước 2 rồi chép số liệu sang.");
            }

            // The grid mirrors the lines sheet columns in order, with captions from row 3 (lock
            // icon stripped) or the field name when a caption is absent.
            var grid = new DocumentGridSheet { Name = LineSheet };
            foreach (var (_, field) in lineData.Fields)
            {
                grid.Columns.Add(new DocumentGridColumn
                {
                    Field = field, Label = lineData.Captions.GetValueOrDefault(field, field), Group = DocumentCopyWorkbook.GroupOf(field),
                });
            }

            foreach (var (_, values) in lineData.Rows)
            {
                grid.Rows.Add(values);
            }

            // The result keeps each row's Excel row number beside its values.
            var lineResult = new DocumentCopyWorkbook.ReadResult(grid, lineData.Rows.Select(r => (r.Row, r.Values)).ToList());

            // Reads one detail sheet, skipping Calc. columns such as owner, note and hidden key;
            // returns null with problem set when a key or the main field is absent from row 1.
            // Inherited files return empty lists without touching the sheets.
            List<Row>? ReadRows(string sheet, string main, out string problem)
            {
                problem = "";
                if (info.Inherited)
                {
                    return [];
                }

                var data = reader.Sheet(sheets[sheet], true);
                string[] keys = info.NoSource ? [RowDoc, RowItem, RowWhs, RowDistinct, main] : [RowDoc, RowLine, main];
                var missingKeys = data.Missing(keys);
                problem = missingKeys is not null
                    ? $"Hàng tên cột (hàng 1, đang ẩn) của sheet \"{sheet}\" đã bị sửa hoặc xóa (thiếu {missingKeys}). Tải lại file ở bước 2 rồi chép số liệu sang."
                    : "";
                if (problem.Length > 0)
                {
                    return null;
                }

                // Each Row keeps its Excel row number and the NoSource flag, which decides how
                // Row.Key is built.
                return data.Rows.Select(r => new Row { ExcelRow = r.Row, Values = r.Values, NoSource = info.NoSource }).ToList();
            }

            // Lot, serial and bin sheets are read in this order and the first problem found is
            // returned.
            var lots = ReadRows(LotSheet, BatchField, out var lotProblem);
            if (lots is null)
            {
                return new(null, lotProblem);
            }

            var serials = ReadRows(SerialSheet, SerialField, out var serialProblem);
            if (serials is null)
            {
                return new(null, serialProblem);
            }

            var bins = ReadRows(BinSheet, BinField, out var binProblem);
            if (bins is null)
            {
                return new(null, binProblem);
            }

            // Only Info, the rows and LineData are set; stock, warehouses, lists and labels keep
            // their empty defaults and Statuses stays null.
            return new(new Book
            {
                Info = info,
                Lines = lineData.Rows.Select(r => r.Values).ToList(),
                Lots = lots,
                Serials = serials,
                Bins = bins,
                LineData = lineResult,
            }, "");
        }
    }

    /// <summary>
    /// Prefix match, so Edm.Date and Edm.DateTime both count as dates.
    /// </summary>
    internal static bool IsDateType(string dataType) => dataType.StartsWith("Edm.Date", StringComparison.Ordinal);

    /// <summary>
    /// Choices stored in the marker: copy info, fill method, chosen optional columns and whether
    /// unit factors exist. The flags below are recomputed on each access from the source and target
    /// types.
    /// </summary>
    public sealed record Info(
        DocumentCopyWorkbook.MarkerInfo Copy, string Method, IReadOnlyList<string> LotColumns, IReadOnlyList<string> SerialColumns, bool HasFactors)
    {
        public bool Receipt => DocumentCopyFlows.Receives(Copy.SourceType, Copy.TargetType);

        /// <summary>
        /// An empty source type means the file has no source document.
        /// </summary>
        public bool NoSource => Copy.SourceType.Length == 0;

        public bool Returned => DocumentCopyFlows.ReceivesSold(Copy.SourceType, Copy.TargetType);

        public bool Reenters => DocumentCopyFlows.ReentersNumbers(Copy.SourceType, Copy.TargetType);

        public bool Inherited => DocumentCopyFlows.InheritsLots(Copy.SourceType, Copy.TargetType);
    }

    /// <summary>
    /// One row of the lot, serial or bin sheet, read from a file or prepared for writing; its flags
    /// drive the fills and note WriteTable applies.
    /// </summary>
    public sealed class Row
    {
        /// <summary>
        /// Excel row number set by Read; rows built for writing leave it 0.
        /// </summary>
        public int ExcelRow { get; set; }

        /// <summary>
        /// When true, every editable cell of the row gets the suggestion fill; SuggestedFields
        /// marks single cells.
        /// </summary>
        public bool Suggested { get; set; }

        public string? Note { get; set; }

        /// <summary>
        /// Problem fill for the row's editable and note cells, except editable cells that take a
        /// suggestion fill.
        /// </summary>
        public bool Problem { get; set; }

        public string Text(string field) => DocumentWorkbook.Display(Values.GetValueOrDefault(field)).Trim();

        public bool NoSource { get; init; }

        /// <summary>
        /// When set, replaces the typed warehouse in Key, so a row can key on a resolved warehouse
        /// code instead of the text the user entered.
        /// </summary>
        public string? Warehouse { get; set; }

        /// <summary>
        /// With a source the key is "document|line", e.g. "1001|2"; without, NoSourceKey
        /// upper-cases the trimmed parts, so document " hd-01 ", item "a0001", warehouse "01" and
        /// no distinction give "HD-01|A0001|01|".
        /// </summary>
        public string Key => NoSource
            ? NoSourceKey(Text(RowDoc), Text(RowItem), Warehouse ?? Text(RowWhs), Text(RowDistinct))
            : Text(RowDoc) + "|" + Text(RowLine);

        /// <summary>
        /// Values by field name, case-sensitive, as named in row 1.
        /// </summary>
        public Dictionary<string, object?> Values { get; init; } = new(StringComparer.Ordinal);

        public HashSet<string> SuggestedFields { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A lot- or serial-managed item with its manage method and unit factor, written to columns F
    /// to H of __Lists.
    /// </summary>
    public sealed record ManagedItem(string Item, string Manage, double Factor);

    /// <summary>
    /// Expiry and Admission text in yyyy-MM-dd form is written as dates by WriteStock; other text
    /// goes in as it is.
    /// </summary>
    public sealed record StockRow(
        string ItemCode, string ItemName, string Warehouse, string Number, string Bin,
        double OnHand, double Committed, string Expiry, string Admission, string Status);

    /// <summary>
    /// Warehouse code, display text and whether the warehouse manages bins.
    /// </summary>
    public sealed record WarehouseOption(string Code, string Text, bool Bins);

    /// <summary>
    /// Carries data both ways: Write reads every member, Read fills only Info, Lines, Lots,
    /// Serials, Bins and LineData.
    /// </summary>
    public sealed class Book
    {
        public required Info Info { get; init; }

        /// <summary>
        /// Non-null marks a result file, whose lines sheet gets system columns.
        /// </summary>
        public List<string>? Statuses { get; init; }

        public DocumentCopyWorkbook.ReadResult? LineData { get; init; }

        public List<Dictionary<string, object?>> Lines { get; init; } = [];

        public List<Row> Lots { get; init; } = [];

        public List<Row> Serials { get; init; } = [];

        public List<Row> Bins { get; init; } = [];

        public List<StockRow> Stock { get; init; } = [];

        public List<WarehouseOption> Warehouses { get; init; } = [];

        public List<string> BinCodes { get; set; } = [];

        public List<ExtraColumn> Columns { get; init; } = [];

        /// <summary>
        /// Field-to-label map from the user's template; LineColumns and WriteLineTable fall back to
        /// built-in captions when a field is absent.
        /// </summary>
        public Dictionary<string, string> Labels { get; init; } = new(StringComparer.Ordinal);

        public List<ManagedItem> ManagedItems { get; init; } = [];
    }

    public sealed record ExtraColumn(
        string Field, string Label, string DataType, bool Locked, string? Note = null, IReadOnlyList<string>? List = null)
    {
        /// <summary>
        /// Fields with the line prefix go to the line group, the others to the header group.
        /// </summary>
        public bool IsLine => Field.StartsWith(P, StringComparison.Ordinal);
    }

    private sealed record TableField(
        string Field, string Caption, string Group, double Width, string? Calc = null, bool Hidden = false, string? Format = null,
        bool Bold = false, string? Note = null, IXLRange? List = null, bool Text = false, bool Written = false)
    {
        /// <summary>
        /// Editable means no formula and not written by the app; only these columns take values
        /// from rows and suggestion fills, and they escape the reject-all rule.
        /// </summary>
        public bool Edit => Calc is null && !Written;
    }

    private sealed record Table(
        string Sheet, string Name, List<TableField> Columns, Dictionary<string, string> Bands, List<Row> Rows);

    /// <summary>
    /// Either Book is set and Problem empty, or Book is null and Problem holds the message.
    /// </summary>
    public sealed record ReadOutcome(Book? Book, string Problem);

    private sealed class SheetData
    {
        /// <summary>
        /// Returns the required fields absent from row 1 as a comma-separated list, or null when
        /// all are present.
        /// </summary>
        public string? Missing(IEnumerable<string> fields)
        {
            var missing = fields.Where(f => Fields.All(x => x.Field != f)).ToList();
            if (missing.Count <= 0)
            {
                return null;
            }

            return string.Join(", ", missing);
        }

        /// <summary>
        /// Column number and field name from row 1, in column order.
        /// </summary>
        public List<(int Column, string Field)> Fields { get; } = [];

        /// <summary>
        /// Captions from row 3, by field name.
        /// </summary>
        public Dictionary<string, string> Captions { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Data rows with their Excel row number, values keyed by field.
        /// </summary>
        public List<(int Row, Dictionary<string, object?> Values)> Rows { get; } = [];
    }

    /// <summary>
    /// Reads cells with the Open XML SDK and turns them into strings, booleans, longs, doubles or
    /// yyyy-MM-dd date strings.
    /// </summary>
    private sealed class CellReader
    {
        /// <summary>
        /// Shared string texts by index.
        /// </summary>
        private readonly List<string> _strings;
        /// <summary>
        /// For each cell-format index, whether it shows a date.
        /// </summary>
        private readonly List<bool> _dateStyles;

        public CellReader(WorkbookPart workbook)
        {
            _strings = workbook.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(Text).ToList() ?? [];
            var styles = workbook.WorkbookStylesPart?.Stylesheet;
            // Custom number formats by id, so IsDate can inspect their codes.
            var custom = styles?.NumberingFormats?.Elements<NumberingFormat>()
                .Where(f => f.NumberFormatId is not null)
                .ToDictionary(f => f.NumberFormatId!.Value, f => f.FormatCode?.Value ?? "") ?? new Dictionary<uint, string>();
            _dateStyles = styles?.CellFormats?.Elements<CellFormat>()
                .Select(f => IsDate(f.NumberFormatId?.Value ?? 0u, custom)).ToList() ?? [];
        }

        /// <summary>
        /// Plain shared strings return their text; rich-text ones join the text of all their runs.
        /// </summary>
        private static string Text(SharedStringItem item)
        {
            var text = item.Text;
            if (text is null)
            {
                return string.Concat(item.Elements<Run>().Select(r => r.Text?.Text ?? ""));
            }

            return text.Text;
        }

        /// <summary>Built-in date formats, or a custom format with day / year, or month without time parts.</summary>
        private static bool IsDate(uint id, Dictionary<uint, string> custom)
        {
            // Built-in format ids in these ranges count as dates without looking at any custom
            // code.
            if (id is >= 14 and <= 22 or >= 27 and <= 36 or >= 45 and <= 47 or >= 50 and <= 58)
            {
                return true;
            }

            if (!custom.TryGetValue(id, out var format))
            {
                return false;
            }

            // Quoted literals, bracketed sections and escaped characters are removed before
            // testing: "yyyy-mm-dd" has y and is a date, "hh:mm" has m but also h and is not, and
            // 0.00" m" loses its quoted m and is not.
            var code = Regex.Replace(format, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "");
            return Regex.IsMatch(code, "[dyDY]") || Regex.IsMatch(code, "[mM]") && !Regex.IsMatch(code, "[hHsS]");
        }

        /// <summary>
        /// Column letters read as base 26: "AB12" gives 1 × 26 + 2 = 28; reading stops at the first
        /// non-letter and a null reference gives 0.
        /// </summary>
        private static int ColumnOf(string? reference)
        {
            var column = 0;
            foreach (var ch in reference ?? "")
            {
                if (!char.IsLetter(ch))
                {
                    break;
                }

                column = column * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
            }

            return column;
        }

        public object? Value(Cell cell)
        {
            var type = cell.DataType?.Value;
            var raw = cell.CellValue?.Text;
            if (type == CellValues.SharedString)
            {
                // An index that is not a number or is out of range yields an empty string.
                if (!int.TryParse(raw, out var index) || index < 0 || index >= _strings.Count)
                {
                    return "";
                }

                return _strings[index].Trim();
            }

            if (type == CellValues.InlineString)
            {
                return cell.InlineString?.InnerText.Trim() ?? "";
            }

            // Formula string results and error values come back as trimmed text.
            if (type == CellValues.String || type == CellValues.Error)
            {
                return raw?.Trim();
            }

            if (type == CellValues.Boolean)
            {
                return raw == "1";
            }

            // A cell with no value is null.
            if (raw is null)
            {
                return null;
            }

            // Text that does not parse as an invariant number comes back trimmed.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return raw.Trim();
            }

            var style = (int)(cell.StyleIndex?.Value ?? 0u);
            // Numbers in date-styled cells within the range checked here become yyyy-MM-dd
            // strings, the same form WriteTable parses for date columns.
            if (style < _dateStyles.Count && _dateStyles[style] && number > 0 && number < 2958466)
            {
                return DateTime.FromOADate(number).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // Whole numbers under 9e15 become long, so 12.0 gives 12 while 12.5 stays a double.
            return number % 1 == 0 && Math.Abs(number) < 9e15 ? (object)Convert.ToInt64(number) : number;
        }

        /// <summary>Non-empty cell values by column number, row by row from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public IEnumerable<(int Row, Dictionary<int, object?> Values)> Rows(WorksheetPart part, int from, int to = int.MaxValue)
        {
            using var reader = OpenXmlReader.Create(part);
            var current = 0;
            while (reader.Read())
            {
                if (reader.ElementType != typeof(DocumentFormat.OpenXml.Spreadsheet.Row) || !reader.IsStartElement)
                {
                    continue;
                }

                var row = (DocumentFormat.OpenXml.Spreadsheet.Row)reader.LoadCurrentElement()!;
                // A row without an index is taken as the one after the previous row.
                var index = (int)(row.RowIndex?.Value ?? (uint)(current + 1));
                current = index;
                if (index < from)
                {
                    continue;
                }

                // Rows arrive in order, so reading stops at the first row past to.
                if (index > to)
                {
                    yield break;
                }

                var values = new Dictionary<int, object?>();
                var column = 0;
                foreach (var cell in row.Elements<Cell>())
                {
                    var reference = cell.CellReference?.Value;
                    // A cell without a reference goes in the column after the previous cell.
                    column = reference is null ? column + 1 : ColumnOf(reference);
                    var value = Value(cell);
                    // Blank values are left out, so an absent column key means an empty cell; a
                    // row with no values is still yielded.
                    if (DocumentWorkbook.Display(value).Trim().Length > 0)
                    {
                        values[column] = value;
                    }
                }

                yield return (index, values);
            }
        }

        /// <summary>Field names from row 1, captions from row 3, data from row 4 on.</summary>
        public SheetData Sheet(WorksheetPart part, bool skipCalc = false)
        {
            var data = new SheetData();
            foreach (var (index, cells) in Rows(part, 1))
            {
                // Row 1: non-empty field names in column order, dropping Calc. ones when skipCalc
                // is set.
                if (index == 1)
                {
                    foreach (var (column, value) in cells.OrderBy(v => v.Key))
                    {
                        var field = DocumentWorkbook.Display(value).Trim();
                        if (field.Length != 0 && (!skipCalc || !field.StartsWith("Calc.", StringComparison.Ordinal)))
                        {
                            data.Fields.Add((column, field));
                        }
                    }

                    continue;
                }

                // Row 3: captions for known fields, with a leading lock icon removed.
                if (index == 3)
                {
                    foreach (var (column, field) in data.Fields)
                    {
                        if (cells.TryGetValue(column, out var value))
                        {
                            var caption = DocumentWorkbook.Display(value).Trim();
                            if (caption.StartsWith("🔒", StringComparison.Ordinal))
                            {
                                caption = caption["🔒".Length..].Trim();
                            }

                            data.Captions[field] = caption;
                        }
                    }

                    continue;
                }

                // Row 2 is ignored; from row 4 each value is kept under its field name.
                if (index >= 4)
                {
                    var values = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (var (column, field) in data.Fields)
                    {
                        if (cells.TryGetValue(column, out var value))
                        {
                            values[field] = value;
                        }
                    }

                    // Rows holding nothing but Calc. values, or nothing at all, are dropped, since
                    // All is true on an empty set.
                    if (!values.Keys.All(k => k.StartsWith("Calc.", StringComparison.Ordinal)))
                    {
                        data.Rows.Add((index, values));
                    }
                }
            }

            return data;
        }
    }
}
