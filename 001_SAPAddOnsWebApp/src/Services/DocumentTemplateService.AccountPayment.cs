/*
 * Builds the payment-on-account pieces of the bulk-import Excel template: sample rows for the
 * example sheet and numbered instruction sheets. AccountPaymentSampleRows reads the template's
 * column list and the dropdown ranges, then returns one dictionary per Excel row, keyed by column
 * field and filled from dropdown values and defaults. The incoming or outgoing document type
 * switches the import-id prefix, texts and tax wording throughout. WriteAccountPaymentGuide and
 * WritePaymentGuide each add an instruction sheet under the same name: the first for account-line
 * payments grouped by import id, the second for one-row-per-payment business partner payments.
 */
using ClosedXML.Excel;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Excel mẫu nhập hàng loạt chứng từ: dòng ví dụ và sheet hướng dẫn.
/// </summary>
public sealed partial class DocumentTemplateService
{
    /// <summary>Ô nhập mã tài khoản trong payment on account.</summary>
    public const string AccountPaymentCodeField = "DocumentLines[0].AccountCode";

    /// <summary>
    /// Dòng ví dụ payment on account, điền từ dropdown hợp lệ:
    ///   PT-/PC-0001: hai dòng có cùng số thứ tự -> một phiếu theo tài khoản, tiền mặt.
    ///   PT-/PC-0002: một dòng, chuyển khoản.
    ///   PT-/PC-0003: chỉ khi có cột CashSum hoặc TransferSum; phiếu vừa tiền mặt vừa chuyển khoản.
    /// </summary>
    private static List<IReadOnlyDictionary<string, object?>> AccountPaymentSampleRows(
        List<DocumentWorkbook.SheetColumn> columns,
        Dictionary<string, (IXLRange List, string? Default)> lists,
        string documentType)
    {
        // Decides every direction-dependent choice below: prefix, descriptions, remarks, name and
        // the guide's tax wording.
        var incoming = MarketingDocumentTypes.IsIncoming(documentType);
        var prefix = incoming ? "PT" : "PC";
        // Sample account codes are the used cells of the account dropdown range; with no such
        // dropdown the list stays empty and no account is written.
        var accounts = lists.TryGetValue(AccountPaymentCodeField, out var accRes)
            ? [.. accRes.List.CellsUsed().Select(c => c.GetString())]
            : new List<string>();

        // Cycles through the dropdown by row order, e.g. with two accounts order 2 takes index 0
        // and order 3 takes index 1; returns null when the list is empty.
        string? AccountAt(int order) => accounts.Count == 0 ? null : accounts[order % accounts.Count];

        // Dòng theo số thứ tự: tài khoản, tiền, diễn giải, có tax group hay không.
        var occurrences = new List<(string ImportId, bool Head, bool HasCash, int Order, double Sum, string Description, bool HasTax)>
        {
            (prefix + "-0001", true, true, 0, 1_000_000, incoming ? "Thu tiền thanh lý công cụ" : "Văn phòng phẩm", true),
            (prefix + "-0001", false, true, 1, 200_000, incoming ? "Thu tiền phạt hợp đồng" : "Phí gửi xe", false),
            (prefix + "-0002", true, false, 2, 5_000_000, incoming ? "Thu lãi tiền gửi" : "Tiền điện tháng này", false)
        };
        // The split-payment sample is only added when the template has one of the two amount
        // columns, because the split amount needs a cell to go in; CashSum wins if both exist.
        var signedCol = new[] { "CashSum", "TransferSum" }.FirstOrDefault(columns.Select(c => c.Field).ToHashSet().Contains);
        if (signedCol != null)
        {
            // Order 3 is both cash and transfer, which the TransferAccount and TransferReference
            // cases below key on.
            occurrences.Add((prefix + "-0003", true, true, 3, 3_000_000, incoming ? "Thu tiền bán phế liệu" : "Sửa chữa văn phòng", false));
        }

        var rows = new List<IReadOnlyDictionary<string, object?>>();
        foreach (var occ in occurrences)
        {
            // Every row, including continuation rows, carries the import id so rows with the same
            // id group into one document.
            var row = new Dictionary<string, object?>(StringComparer.Ordinal) { ["ImportId"] = occ.ImportId };
            foreach (var c in columns.Where(c => c.Group is "HEADER" or "LINE"))
            {
                // Skipping header columns leaves the second PT/PC-0001 row with only line values,
                // as the guide asks.
                if (c.Group == "HEADER" && !occ.Head)
                {
                    continue; // header chỉ có ở dòng đầu của phiếu
                }
                // Line columns get an "L." prefix so header and line fields with the same name
                // pick different cases in the switch.
                var key = (c.Group == "LINE" ? "L." : "") + FieldOf(c.Field);
                // Each case returns null when the field should stay blank, e.g. TransferDate is
                // only set on the non-cash PT/PC-0002 row.
                object? value = key switch
                {
                    "DocDate" or "TaxDate" => DateTime.Today.ToString("yyyy-MM-dd"),
                    "TransferDate" => occ.HasCash ? null : DateTime.Today.ToString("yyyy-MM-dd"),
                    "CounterReference" => occ.ImportId,
                    "Remarks" => incoming ? (occ.HasCash ? "Thu tiền mặt khác" : "Ngân hàng trả lãi tiền gửi")
                        : (occ.HasCash ? "Chi tiền mặt chi phí văn phòng" : "Chuyển khoản tiền điện"),
                    "CardName" => incoming ? "Người nộp mẫu" : "Người nhận mẫu",
                    "CashAccount" => occ.HasCash ? lists.GetValueOrDefault(c.Field).Default ?? "1111" : null,
                    "TransferAccount" => occ.HasCash && occ.Order != 3 ? null : lists.GetValueOrDefault(c.Field).Default ?? "1121",
                    "TransferReference" => !occ.HasCash || occ.Order == 3 ? "UNC-0001" : null,
                    "CashSum" or "TransferSum" when occ.Order == 3 && key == signedCol => key == "CashSum" ? 1_000_000 : 2_000_000,
                    "L.AccountCode" => AccountAt(occ.Order) is { Length: > 0 } ac ? ac : null,
                    "L.SumPaid" => occ.Sum,
                    "L.Decription" => occ.Description,
                    "L.VatGroup" => occ.HasTax ? lists.GetValueOrDefault(c.Field).Default : null,
                    _ => null
                };
                // Null values are left out of the dictionary instead of being stored, so the cell
                // stays empty and nothing is sent for it.
                if (value != null)
                {
                    row[c.Field] = value;
                }
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Writes the account-based guide, where several Excel rows with one import id make one payment
    /// and amounts come from line totals plus tax.
    /// </summary>
    private static void WriteAccountPaymentGuide(XLWorkbook book, string documentType)
    {
        // The noun is spliced into the first instruction so the text reads as receipt or payment
        // to match the document type.
        var noun = MarketingDocumentTypes.IsIncoming(documentType) ? "phiếu thu" : "phiếu chi";
        // Both guide writers use this sheet name, so a workbook can hold only one of the two
        // guides.
        var ws = book.Worksheets.Add("Hướng dẫn");
        string[] lines =
        [
            $"Điền dữ liệu ở sheet \"Dữ liệu\", bắt đầu từ dòng 4. Đây là {noun} theo tài khoản (không qua khách hàng / nhà cung cấp): mỗi dòng Excel là một dòng tài khoản; các dòng có cùng \"Số thứ tự chứng từ\" thành một {noun}.",
            "Nhóm THÔNG TIN PHIẾU: chỉ cần điền ở dòng đầu của mỗi phiếu. Các dòng sau để trống hoặc điền giống hệt.",
            "Hình thức: điền Cash - G/L Account (tiền mặt), Bank Transfer - G/L Account (chuyển khoản) hoặc cả hai. Không cần cột tổng tiền: tiền phiếu = tổng Net Amount cộng thuế của các dòng, ứng dụng tính và hiện ở bước kiểm tra.",
            "Phiếu vừa tiền mặt vừa chuyển khoản: điền cả hai tài khoản và ghi phần tiền của một hình thức ở cột Cash - Total hoặc Bank Transfer - Total (thêm cột vào template nếu chưa có); phần còn lại ứng dụng tính cho hình thức kia. Ghi cả hai số tiền cũng được, nhưng phải cộng đúng bằng tiền phiếu. Phiếu một hình thức thì để trống hai cột này.",
            "G/L Account: chọn tài khoản chi tiết trong danh sách (không có tài khoản công nợ: thu / chi của khách hàng, nhà cung cấp dùng phiếu theo đối tác). Net Amount: số tiền trước thuế của dòng.",
            "Tax Group: nhóm thuế của dòng (danh sách chỉ có nhóm thuế " + (MarketingDocumentTypes.IsIncoming(documentType) ? "đầu ra" : "đầu vào") + "); để trống nếu dòng không có thuế. SAP tính tiền thuế theo thuế suất của ngày hạch toán.",
            "Name: tên người nộp / người nhận tiền (chữ tự do), không phải mã đối tác.",
            "Tên cột là tên SAP hiển thị trên cửa sổ Incoming Payments / Outgoing Payments (bảng Account khi chọn kiểu Account); cột cost center mang tên chiều của công ty. Sheet FieldGuide ghi ý nghĩa từng cột.",
            "Cột có danh sách (bấm vào ô sẽ thấy mũi tên): mỗi mục ghi \"mã – tên\". Chọn trong danh sách, hoặc chỉ gõ mã (mã tài khoản, mã kho, số chi nhánh…); ứng dụng tự nhận. Excel Microsoft 365 lọc danh sách khi bạn gõ vài chữ của mã hoặc tên; bản Excel cũ hơn không lọc được, hãy tra mã ở sheet ReferenceValues (bấm nút lọc ở hàng đầu rồi gõ chữ cần tìm). Danh sách mở ra rộng bằng cột: kéo rộng cột nếu muốn đọc đủ tên. Ô tô màu cam: giá trị không có trong danh sách, kiểm tra lại.",
            "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.",
            "Ba hàng đầu đã khóa. Bạn vẫn chèn, xóa, sắp xếp, lọc các dòng dữ liệu bình thường. Xem sheet \"Ví dụ\" để biết cách điền; để trống ô nào thì ứng dụng không gửi giá trị đó.",
            "Sau khi tạo, tải file kết quả: file đó dùng lại được. Phiếu có DocEntry được bỏ qua; phiếu \"Chưa xác định\" được bỏ qua kèm cảnh báo.",
            "SAP vẫn kiểm tra kỳ kế toán, tỷ giá, tài khoản, thuế, chi nhánh, phân bổ dòng tiền, quyền và quy tắc riêng của công ty."
        ];
        // Each instruction goes into column A, row i + 1, with a "1.", "2."… prefix matching the
        // array order.
        for (var i = 0; i < lines.Length; i++)
        {
            ws.Cell(i + 1, 1).Value = $"{i + 1}. {lines[i]}";
        }
        // A wide column with wrapping keeps the long instructions readable in one cell each.
        ws.Column(1).Width = 120;
        ws.Column(1).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// Writes the business partner guide, where each Excel row is one payment with its own cash and
    /// transfer amounts, unlike the grouped account-line guide.
    /// </summary>
    private static void WritePaymentGuide(XLWorkbook book, string documentType)
    {
        // Same direction switch as the account guide; here it only changes the noun in the first
        // instruction.
        var noun = MarketingDocumentTypes.IsIncoming(documentType) ? "phiếu thu" : "phiếu chi";
        var ws = book.Worksheets.Add("Hướng dẫn");
        string[] lines =
        [
            $"Điền dữ liệu ở sheet \"Dữ liệu\", bắt đầu từ dòng 4. Mỗi dòng Excel là một {noun} theo đối tác (Payment on Account): tiền ghi vào công nợ của đối tác, không cấn trừ hóa đơn. Cấn trừ với hóa đơn làm sau trong SAP.",
            "Cột \"Số thứ tự chứng từ\" (màu xám): mỗi phiếu một số riêng, không trùng, ví dụ PT-0001. Số này dùng để đối chiếu kết quả, không gửi vào SAP.",
            "Tên cột là tên SAP hiển thị trên cửa sổ Incoming Payments / Outgoing Payments; cột của Payment Means ghi thêm tên tab (Cash, Bank Transfer). Sheet FieldGuide ghi ý nghĩa từng cột.",
            "Trên SAP của bạn tên ô khác tên cột ở đây? Bật View → System Information trong SAP, rê chuột vào ô đó để xem tên bảng và field (ví dụ ORCT · CashAcct), rồi tìm tên đó ở cột \"System Information\" của sheet FieldGuide.",
            "Code: mã khách hàng hoặc nhà cung cấp trong SAP. Ứng dụng tự biết là khách hàng hay nhà cung cấp; sau khi tải file lên, màn hình hiện tên đối tác để bạn kiểm tra.",
            "Hình thức: tiền mặt (điền Cash - G/L Account + Cash - Total), chuyển khoản (điền Bank Transfer - G/L Account + Bank Transfer - Total, có thể thêm Bank Transfer - Transfer Date và Bank Transfer - Reference), hoặc cả hai trong một phiếu (điền cả hai cặp; tiền phiếu = tổng hai số tiền).",
            "Cột có danh sách (bấm vào ô sẽ thấy mũi tên): mỗi mục ghi \"mã – tên\". Chọn trong danh sách, hoặc chỉ gõ mã (mã tài khoản, mã kho, số chi nhánh…); ứng dụng tự nhận. Excel Microsoft 365 lọc danh sách khi bạn gõ vài chữ của mã hoặc tên; bản Excel cũ hơn không lọc được, hãy tra mã ở sheet ReferenceValues (bấm nút lọc ở hàng đầu rồi gõ chữ cần tìm). Danh sách mở ra rộng bằng cột: kéo rộng cột nếu muốn đọc đủ tên. Ô tô màu cam: giá trị không có trong danh sách, kiểm tra lại.",
            "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.",
            "Ba hàng đầu đã khóa. Bạn vẫn chèn, xóa, sắp xếp, lọc các dòng dữ liệu bình thường.",
            "Xem sheet \"Ví dụ\" để biết cách điền. Để trống ô nào thì ứng dụng không gửi giá trị đó.",
            "Sau khi tạo, tải file kết quả: file đó dùng lại được. Phiếu có DocEntry được bỏ qua; phiếu \"Chưa xác định\" được bỏ qua kèm cảnh báo; xóa DocEntry nghĩa là muốn tạo lại phiếu đó.",
            "SAP vẫn kiểm tra kỳ kế toán, tỷ giá, tài khoản, chi nhánh, phân bổ dòng tiền, quyền và quy tắc riêng của công ty."
        ];
        // Same numbering and layout as the account guide, so both sheets look alike.
        for (var i = 0; i < lines.Length; i++)
        {
            ws.Cell(i + 1, 1).Value = $"{i + 1}. {lines[i]}";
        }
        // Same width and wrapping as the account guide so long lines stay readable.
        ws.Column(1).Width = 120;
        ws.Column(1).Style.Alignment.WrapText = true;
    }
}
