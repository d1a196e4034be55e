/*
 * Turns an SAP field code named in an error message into the column caption the user sees in the
 * import file. The lookup trims the code and ignores case. It expects only the field part: for
 * "[OINV.CardCode]" the caller must pass "CardCode", because a whole "OINV.CardCode" has no key. A
 * code with no entry comes back unchanged, so a translated message still names something for
 * unlisted fields.
 */
namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Tên cột cho người dùng của các field SAP mà thông báo lỗi nêu ra (dạng [OINV.CardCode]), để
/// SapErrorTranslator chỉ đúng cột trong file thay vì mã kỹ thuật.
/// </summary>
public static class DocumentImportTranslator
{
    /// <summary>
    /// Keys are table column codes as spelled in the tables, such as Dscription, PriceBefDi and
    /// TrsfrAcct, not object property names like ItemDescription. Several codes share one caption:
    /// AcctCode and Account give the same text, and so do unitMsr, UomCode and UomEntry. Because
    /// the comparer ignores case, "UNITMSR" finds the same entry as "unitMsr".
    /// </summary>
    private static readonly Dictionary<string, string> Captions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CardCode"] = "Mã khách hàng / nhà cung cấp",
        ["CardName"] = "Tên khách hàng / nhà cung cấp",
        ["DocDate"] = "Ngày hạch toán",
        ["DocDueDate"] = "Ngày đến hạn",
        ["TaxDate"] = "Ngày chứng từ",
        ["NumAtCard"] = "Số tham chiếu của đối tác",
        ["DocCur"] = "Loại tiền",
        ["DocRate"] = "Tỷ giá",
        ["Comments"] = "Ghi chú",
        ["SlpCode"] = "Nhân viên bán hàng",
        ["OwnerCode"] = "Người phụ trách",
        ["GroupNum"] = "Điều khoản thanh toán",
        ["CntctCode"] = "Người liên hệ",
        ["BPLId"] = "Chi nhánh",
        ["ItemCode"] = "Mã hàng",
        ["Dscription"] = "Tên hàng",
        ["Quantity"] = "Số lượng",
        ["Price"] = "Đơn giá",
        ["PriceBefDi"] = "Đơn giá trước chiết khấu",
        ["PriceAfVAT"] = "Giá sau thuế",
        ["DiscPrcnt"] = "% chiết khấu",
        ["LineTotal"] = "Thành tiền",
        ["WhsCode"] = "Mã kho",
        ["VatGroup"] = "Nhóm thuế",
        ["TaxCode"] = "Mã thuế",
        ["AcctCode"] = "Tài khoản",
        ["Account"] = "Tài khoản",
        ["ShortName"] = "Tài khoản / mã đối tác",
        ["Project"] = "Dự án",
        ["OcrCode"] = "Cost center chiều 1",
        ["OcrCode2"] = "Cost center chiều 2",
        ["OcrCode3"] = "Cost center chiều 3",
        ["OcrCode4"] = "Cost center chiều 4",
        ["OcrCode5"] = "Cost center chiều 5",
        ["unitMsr"] = "Đơn vị tính",
        ["UomCode"] = "Đơn vị tính",
        ["UomEntry"] = "Đơn vị tính",
        ["Currency"] = "Loại tiền của dòng",
        ["FreeTxt"] = "Ghi chú dòng",
        ["CashAcct"] = "Tài khoản tiền mặt",
        ["CashSum"] = "Số tiền mặt",
        ["TrsfrAcct"] = "Tài khoản chuyển khoản",
        ["TrsfrSum"] = "Số tiền chuyển khoản",
        ["TrsfrRef"] = "Số tham chiếu chuyển khoản",
        ["TrsfrDate"] = "Ngày chuyển khoản",
        ["CounterRef"] = "Số tham chiếu",
        ["Debit"] = "Nợ",
        ["Credit"] = "Có",
        ["FCDebit"] = "Nợ ngoại tệ",
        ["FCCredit"] = "Có ngoại tệ",
        ["FCCurrency"] = "Loại ngoại tệ",
        ["LineMemo"] = "Diễn giải dòng",
        ["Memo"] = "Diễn giải",
        ["RefDate"] = "Ngày hạch toán",
        ["DueDate"] = "Ngày đến hạn",
        ["Ref1"] = "Tham chiếu 1",
        ["Ref2"] = "Tham chiếu 2",
        ["CFWId"] = "Mục dòng tiền",
        ["BatchNum"] = "Số lô",
        ["DistNumber"] = "Số lô / serial",
        ["IntrSerial"] = "Số serial",
        ["BinAbs"] = "Vị trí kho",
    };

    /// <summary>Tên cột của field SAP; field chưa biết trả lại chính mã đó.</summary>
    public static string Caption(string field) => Captions.GetValueOrDefault(field.Trim(), field);
}
