using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.DataProtection;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

// File excel tạo/nhập chứng từ theo chứng từ gốc (màn "posting-by-source"). Mỗi dòng = một dòng CÒN MỞ của
// chứng từ gốc, các dòng cùng số chứng từ gốc gom thành một lần tạo, và số lượng còn mở được đọc lại từ SAP lúc
// nạp file.
public static class DocumentCopyWorkbook
{
    public const string Marker = "SAPADDONS_COPYTO_TEMPLATE_V2";
    public const string Layout = "COPY";

    // Khóa liên kết với chứng từ gốc (loại chứng từ, DocEntry, dòng): được ký để phát hiện chỉnh sửa.
    public const string ObjTypeField = "ObjType";
    public const string DocEntryField = "DocEntry";
    public const string LineNumField = "DocumentLines[0].LineNum";

    public static readonly string[] LinkFields = [ObjTypeField, DocEntryField, LineNumField];

    private static readonly CultureInfo Vietnamese = CultureInfo.GetCultureInfo("vi-VN");

    public const string DocNumField = "DocNum";
    public const string OpenQuantityField = "DocumentLines[0].RemainingOpenQuantity";
    public const string QuantityField = "DocumentLines[0].Quantity";
    public const string SignatureField = "Key.Signature";

    // DocNum = số chứng từ GỐC (ví dụ số báo giá), không phải số chứng từ MỚI: các dòng cùng số gốc tính là MỘT
    // lần tạo.
    public const string OriginalPrefix = "Orig.";

    public static string GroupOf(string field)
    {
        // LINK is checked first, so DocEntry is classified as LINK before the system-field test.
        // The test on line 47 only keeps DocNum out of SYSTEM.
        if (LinkFields.Contains(field)) return "LINK";
        if (field.StartsWith("Calc.", StringComparison.Ordinal)) return "CALC";
        // Orig.* columns belong to KEY, together with Key.Signature.
        if (field.StartsWith("Key.", StringComparison.Ordinal) || field.StartsWith(OriginalPrefix, StringComparison.Ordinal))
            return "KEY";
        if (DocumentWorkbook.IsSystemField(field) && field != DocNumField && field != DocEntryField)
            return "SYSTEM";
        if (field.StartsWith("DocumentLines[0].", StringComparison.Ordinal)) return "LINE";
        return "HEADER";
    }

    // Tên loại chứng từ, bỏ phần trong ngoặc của nhãn.
    public static string Name(string type) => MarketingDocumentTypes.Label(type).Split(" (")[0];

    // Văn bản một dòng: xuống dòng, tab và khoảng trắng liền nhau gộp thành một dấu cách.
    public static string SingleLine(string text) =>
        string.Join(" ", (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public static string Lower(string type)
    {
        var name = Name(type);
        // This guard returns an empty label unchanged. Without it, name[0] would throw.
        return name.Length == 0 ? name : char.ToLower(name[0], Vietnamese) + name[1..];
    }

    public static IReadOnlyDictionary<string, string> BandTitles(string sourceType, string targetType) => new Dictionary<string, string>
    {
        ["LINK"] = "LIÊN KẾT · không sửa",
        ["HEADER"] = $"THÔNG TIN {Name(targetType).ToUpper(Vietnamese)} MỚI · lấy từ {Lower(sourceType)}; sửa ở dòng đầu mỗi chứng từ gốc, cột 🔒 không sửa được",
        ["LINE"] = $"DÒNG HÀNG · sửa SL lần này; không lấy thì nhập 0 hoặc xóa dòng",
    };

    // Ghi chú ô tiêu đề riêng cho màn "chứng từ gốc". null = không thêm ghi chú.
    public static string? Note(string field, string sourceType, string targetType) => field switch
    {
        ObjTypeField => $"Loại chứng từ nguồn trong SAP ({Name(sourceType)}). Ứng dụng dùng để liên kết; không sửa.",
        DocEntryField => "Khóa của chứng từ nguồn trong SAP. Ứng dụng dùng để liên kết; không sửa.",
        LineNumField => "Khóa của dòng trên chứng từ nguồn. Ứng dụng dùng để liên kết; không sửa.",
        DocNumField => $"Mỗi {Lower(sourceType)} tạo đúng một {Lower(targetType)} mới. Các dòng cùng số được gom lại, không cần nằm liền nhau.",
        OpenQuantityField => $"Số lượng còn mở tại lúc tải file. Khi nạp file, ứng dụng đọc lại số mới nhất từ SAP.",
        QuantityField => $"Điền sẵn bằng SL còn lại. Lấy ít hơn thì sửa số; không lấy dòng này thì nhập 0 hoặc xóa dòng.",
        _ => null,
    };

    // Sheet dữ liệu: đánh dấu xen kẽ theo chứng từ gốc, độ rộng riêng cho vài cột, định dạng số và kiểm tra
    // SL lần này.
    public static ClosedXML.Excel.IXLWorksheet WriteData(ClosedXML.Excel.XLWorkbook book,
        IReadOnlyList<DocumentWorkbook.SheetColumn> columns,
        IReadOnlyList<IReadOnlyDictionary<string, object>> rows, string sourceType, string targetType,
        IReadOnlyList<string>? statuses = null)
    {
        var sources = new List<bool>();
        string? current = null;
        var odd = true;
        foreach (var row in rows)
        {
            var key = DocumentWorkbook.Display(row.GetValueOrDefault(DocEntryField));
            // The band flips only when DocEntry differs from the previous row. Rows of one source
            // document that are not adjacent therefore get separate bands. The flag starts true
            // and flips on the first row, so the first document is marked false.
            if (key != current) { odd = !odd; current = key; }
            sources.Add(odd);
        }

        var sheet = DocumentWorkbook.WriteSheet(book, "Dữ liệu", columns, true, rows, statuses, true,
            BandTitles(sourceType, targetType), sources, QuantityField, 1);

        var custom = new Dictionary<string, double>
        {
            [DocNumField] = 20,
            ["CardName"] = 30,
            ["DocumentLines[0].ItemDescription"] = 28,
            ["Comments"] = 32,
        };
        for (var i = 1; i <= columns.Count; i++)
        {
            if (custom.TryGetValue(columns[i - 1].Field, out var width)) sheet.Column(i).Width = width;
            // SL còn mở, SL lần này và cột phần trăm để "General"; các cột số khác dùng "#,##0.00".
            var field = columns[i - 1].Field;
            // The quantity and percent columns stay General, so whole quantities and percentages
            // are not forced to two decimals.
            if (field == OpenQuantityField || field == QuantityField
                || field.Contains("Percent", StringComparison.OrdinalIgnoreCase))
                sheet.Column(i).Style.NumberFormat.Format = "General";
            else if (columns[i - 1].DataType is "Edm.Double" or "Edm.Decimal")
                sheet.Column(i).Style.NumberFormat.Format = "#,##0.00";
        }

        // SL lần này ≤ SL còn lại, kiểm tra ngay trên file (không chờ nạp file để SAP từ chối).
        var quantityIndex = columns.ToList().FindIndex(c => c.Field == QuantityField) + 1;
        // FindIndex returns -1 when a column is absent, so after +1 an index of 0 means "not
        // present". The validation is added only when both columns exist.
        var remainingIndex = columns.ToList().FindIndex(c => c.Field == OpenQuantityField) + 1;
        if (quantityIndex > 0 && remainingIndex > 0)
        {
            var column = XLHelper.GetColumnLetterFromNumber(remainingIndex);
            var quantity = sheet.Range(4, quantityIndex, XLHelper.MaxRowNumber, quantityIndex).CreateDataValidation();
            // The upper bound is a relative reference to row 4 of the remaining-quantity column,
            // applied to a range that starts at row 4. Excel shifts it per row, so each row is
            // checked against its own remaining quantity. For example, row 10 is compared with the
            // remaining-quantity cell in row 10.
            quantity.Decimal.Between("0", $"={column}4");
            // Warning style still lets the user keep a value above the limit. The real check
            // happens against SAP when the file is loaded.
            quantity.ErrorStyle = XLErrorStyle.Warning;
            quantity.ErrorTitle = "SL lần này lớn hơn SL còn lại";
            quantity.ErrorMessage = "Số lượng phải từ 0 đến SL còn lại của dòng. Ứng dụng kiểm tra lại với SAP khi bạn nạp file.";
            quantity.ShowErrorMessage = true;
            quantity.ShowInputMessage = false;
        }

        return sheet;
    }

    // Sheet hướng dẫn cho file nạp và file kết quả.
    public static void WriteGuide(XLWorkbook book, string sourceType, string targetType, string company,
        string environment, bool isResult, bool isDraft)
    {
        var source = Lower(sourceType);
        var target = Lower(targetType);
        var guide = book.Worksheets.Add("Hướng dẫn");
        var lines = new List<string>
        {
            $"File này dùng để tạo {target} từ {source} còn mở của công ty {company} (môi trường {environment}), ở màn \"Import theo chứng từ gốc\".",
            $"Mỗi dòng là một dòng còn mở của {source}. Mỗi {source} tạo đúng một {target} mới; các dòng cùng số chứng từ được gom lại, không cần nằm liền nhau.",
            "Sửa trực tiếp trên dòng: giá trị điền sẵn lấy từ chứng từ gốc. Ô nào bạn sửa thì giá trị đó được dùng; ô không sửa thì SAP lấy theo chứng từ gốc.",
            "Cột có 🔒 (nền xám) lấy từ chứng từ nguồn, không thể thay đổi khi tạo chứng từ dựa trên chứng từ này. Excel chặn gõ đè; nếu bị dán đè, xóa hoặc bỏ bảo vệ sheet để sửa, ứng dụng báo lỗi khi nạp file.",
            $"Nhóm LIÊN KẾT (ObjType, DocEntry, LineNum): ứng dụng dùng để liên kết với chứng từ nguồn trong SAP. Không sửa; các cột này được ký để phát hiện chỉnh sửa.",
            $"Ngày chứng từ và ghi chú là của chứng từ mới: điền sẵn ngày tải file và \"Dựa trên …\", gửi đúng như trong file.",
            $"SL lần này điền sẵn bằng SL còn lại. Không lấy dòng nào thì nhập 0 hoặc xóa dòng. Không chèn dòng mới: dòng mới không có chứng từ nguồn.",
            "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.",
            $"Sửa xong, nạp file ở bước 3. Ứng dụng đọc lại số lượng còn mở mới nhất; nếu đã có chứng từ khác dùng bớt, dòng đó sẽ được báo rõ.",
            DocumentCopyFlows.IsLotFlow(sourceType, targetType)
                ? "Mặt hàng quản lý theo lô / serial chưa tạo được ở màn này: nhập SL lần này = 0 cho các dòng đó và tạo chúng ở màn \"Import MKT Doc theo lô / serial\"."
                : "Mặt hàng quản lý theo lô / serial ở luồng có xuất nhập kho chưa tạo được ở màn này: nhập SL lần này = 0 cho các dòng đó.",
        };
        if (isResult)
        {
            lines.Add("Đây là file kết quả: chứng từ gốc có DocEntry ở nhóm KẾT QUẢ IMPORT đã được tạo và sẽ được bỏ qua khi nạp lại; \"Chưa xác định\" cũng được bỏ qua kèm cảnh báo.");
            lines.Add("Muốn hủy chứng từ đã tạo: mở chứng từ trong SAP và dùng Cancel. Ứng dụng không tự hủy chứng từ.");
            if (isDraft)
                lines.Add("Lần này tạo chứng từ nháp (Draft): DocNum / DocEntry ở nhóm KẾT QUẢ IMPORT là số của chứng từ nháp. Nháp chưa trừ số lượng còn mở của chứng từ gốc.");
        }
        for (var i = 0; i < lines.Count; i++)
            guide.Cell(i + 1, 1).Value = $"{i + 1}. {lines[i]}";
        guide.Column(1).Width = 120;
        guide.Column(1).Style.Alignment.WrapText = true;
    }

    // Sheet ẩn "__Template": dấu mẫu, loại nguồn/đích, khóa, vai trò file, môi trường/host/công ty, nháp,
    // thời điểm tải, danh sách cột khóa và cột của chứng từ mới.
    public static void WriteMarker(XLWorkbook book, MarkerInfo info)
    {
        var sheet = book.Worksheets.Add("__Template");
        // The order here defines the cell positions that ReadMarker reads back (column 2 = source
        // type … column 12 = new-document columns). Both must change together.
        string[] values = [Marker, info.SourceType, info.TargetType, info.Key,
            info.File.IsResult ? "RESULT" : "TEMPLATE",
            info.File.Environment, info.File.Host, info.File.Company, info.File.IsDraft ? "DRAFT" : "",
            info.DownloadedAt, string.Join("|", info.Locked), string.Join("|", info.NewDocument)];
        for (var i = 0; i < values.Length; i++) sheet.Cell(1, i + 1).Value = values[i];
        // VeryHidden sheets cannot be unhidden from the Excel UI, only through code or VBA.
        sheet.Visibility = XLWorksheetVisibility.VeryHidden;
    }

    public static MarkerInfo? ReadMarker(XLWorkbook book)
    {
        var sheet = book.Worksheets.FirstOrDefault(s => s.Name == "__Template");
        // A missing sheet yields null, which never equals Marker, so files without the hidden
        // sheet return null.
        if (sheet?.Cell(1, 1).GetString() != Marker) return null;
        string Value(int column) => sheet.Cell(1, column).GetString();
        // Empty entries are dropped, so an empty list written as "" reads back as an empty list
        // rather than a list containing one empty string.
        List<string> Values(int column) => Value(column).Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
        return new MarkerInfo(Value(2), Value(3), Value(4), new DocumentFileInfo
        {
            Layout = DocumentCopyWorkbook.Layout,
            DocumentType = Value(3),
            IsResult = Value(5) == "RESULT",
            Environment = Value(6),
            Host = Value(7),
            Company = Value(8),
            IsDraft = Value(9) == "DRAFT",
        }, Value(10), Values(11), Values(12));
    }

    // Nhận diện file mẫu phiên bản cũ (V1).
    public static bool IsOldMarker(XLWorkbook book) => book.Worksheets.FirstOrDefault(s => s.Name == "__Template")
        ?.Cell(1, 1).GetString() == "SAPADDONS_COPYTO_TEMPLATE_V1";

    // Khóa công ty dùng chung cho file nạp, file kết quả và file kết quả của chính nó: môi trường + host + tên
    // công ty.
    public static string CompanyKey(UdfSapTargetRow target) => JsonSerializer.Serialize(
        new[] { target.Environment, target.HOST, target.Name }.Select(x => (x ?? "").ToUpperInvariant()));

    // Chuỗi chuẩn hóa để ký: khóa đang đọc, loại nguồn/đích, danh sách cột, các cột liên kết và mọi cột Orig.*.
    public static string Canonical(MarkerInfo info, IReadOnlyDictionary<string, object> row)
    {
        var text = new StringBuilder();
        // The key, source>target types and both column lists are part of the signed text. A
        // signature copied from a file for another company, another document pair or another
        // column set will not verify.
        text.Append(info.Key).Append('\n').Append(info.SourceType).Append('>').Append(info.TargetType)
            .Append('\n').Append(string.Join("|", info.Locked)).Append('\n').Append(string.Join("|", info.NewDocument)).Append('\n');
        // Link fields are always written, even when missing, so a cleared link cell changes the
        // text and breaks the signature.
        foreach (var field in LinkFields) text.Append(field).Append('=').Append(DocumentWorkbook.Display(row.GetValueOrDefault(field)).Trim()).Append('\n');
        // Orig.* fields are sorted ordinally so the signed text does not depend on the order of
        // the sheet columns. An empty Orig.* cell is absent from the row and so drops out of the
        // text entirely.
        foreach (var (field, value) in row.Where(p => p.Key.StartsWith(OriginalPrefix, StringComparison.Ordinal)).OrderBy(p => p.Key, StringComparer.Ordinal))
            text.Append(field).Append('=').Append(DocumentWorkbook.Display(value).Trim()).Append('\n');
        return text.ToString();
    }

    private static string Hash(string canonical)
        => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));

    public static string Sign(IDataProtector protector, string canonical) => protector.Protect(Hash(canonical));

    public static bool Verify(IDataProtector protector, string canonical, string signature)
    {
        // An empty signature cell always fails, so a row cannot pass just by having its signature
        // cleared.
        if (signature.Length == 0) return false;
        // Unprotect throws CryptographicException for a tampered signature or one made under a
        // different protector purpose or key ring. That case is treated as a failed check. The
        // fixed-time comparison keeps the timing the same however many leading bytes match.
        try { return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(protector.Unprotect(signature)), Encoding.UTF8.GetBytes(Hash(canonical))); }
        catch (CryptographicException) { return false; }
    }

    // Đọc sheet "Dữ liệu": hàng 1 là tên field, hàng 3 là nhãn cột, dữ liệu từ hàng 4; bỏ qua dòng trống.
    public static ReadResult ReadData(IXLWorksheet sheet)
    {
        // Only columns with a field name in row 1 are read. A column without one is ignored even
        // if it holds data.
        var lastColumn = sheet.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
        var headers = new List<(int Column, string Field)>();
        var columns = new DocumentGridSheet { Name = "Dữ liệu" };
        var rows = new List<(int Row, Dictionary<string, object> Values)>();
        for (var c = 1; c <= lastColumn; c++)
        {
            var field = sheet.Cell(1, c).GetString().Trim();
            if (field.Length == 0) continue;
            headers.Add((c, field));
            var label = sheet.Cell(3, c).GetString().Trim();
            // The label may carry a lock prefix added when the file was written. Trimming the
            // prefix string leaves just the symbol, so the match works whether or not a space
            // follows it.
            if (label.StartsWith("🔒 ".Trim(), StringComparison.Ordinal))
                label = label["🔒 ".Trim().Length..].Trim();
            columns.Columns.Add(new DocumentGridColumn { Field = field, Label = label.Length > 0 ? label : field, Group = GroupOf(field) });
        }
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
        for (var r = 4; r <= lastRow; r++)
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var (c, field) in headers)
            {
                var cell = sheet.Cell(r, c);
                if (cell.IsEmpty()) continue;
                var value = DocumentWorkbook.CellValue(cell);
                // Cells whose displayed value is blank or whitespace are left out. A row whose
                // cells are all blank is skipped, matching the rule that deleting a line means not
                // taking it.
                if (DocumentWorkbook.Display(value).Trim().Length > 0) values[field] = value;
            }
            if (values.Count == 0) continue;
            // The sheet row number is kept with the values so errors can point at the row the user
            // sees.
            rows.Add((r, values));
            columns.Rows.Add(values);
        }
        return new ReadResult(columns, rows);
    }

    public sealed record MarkerInfo(string SourceType, string TargetType, string Key, DocumentFileInfo File, string DownloadedAt,
        IReadOnlyList<string> Locked, IReadOnlyList<string> NewDocument);

    public sealed record ReadResult(DocumentGridSheet Sheet, List<(int Row, Dictionary<string, object> Values)> Rows);
}
