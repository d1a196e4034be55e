/*
 * Static catalogs that decide which SAP fields a document template may offer and how each one is
 * shown. They cover three families: sales, purchase and inventory documents; payments by partner
 * or by G/L account; and journal entries. Each family has a set of allowed fields, a map from
 * property to table column, an SAP window label, a Vietnamese section heading and an explanation,
 * plus preset columns for a new template. DefaultRules turns the document lists and the
 * partner-payment fields into FieldRule entries. Exclusion and preset lists key line fields with
 * the DocumentLines[0]. prefix, while the per-family line maps and sets use the bare property
 * name, and every key comparison is case-sensitive.
 */
namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Danh mục field của template chứng từ: bảng SAP của từng loại chứng từ, field được chọn, nhãn,
/// nhóm, cột trong bảng (System Information), ý nghĩa và các cột chọn sẵn.
/// </summary>
public sealed partial class DocumentTemplateService
{
    /// <summary>
    /// Prefix for line fields in the exclusion and preset lists, giving keys such as
    /// DocumentLines[0].ItemCode. It has the same DocumentLines[n].Field shape that
    /// CreatePayloadRow splits into a line index and a field name.
    /// </summary>
    private const string Line = "DocumentLines[0].";

    /// <summary>Bảng header của từng loại chứng từ; các khóa là mọi loại chứng từ template hỗ trợ.</summary>
    private static readonly IReadOnlyDictionary<string, string> Tables = SapApprovalService.HeaderTables;

    /// <summary>
    /// Bảng dòng: dòng tài khoản của phiếu theo tài khoản nằm ở bảng số 4 (RCT4, VPM4); các loại
    /// khác ở bảng số 1 (INV1, JDT1...).
    /// </summary>
    private static string LineTable(string documentType)
    {
        // The type must be one of the keys of Tables; a type missing from it has no header table
        // to derive from.
        var header = Tables[documentType];
        // Drops the first letter of the header table and appends the line table number. A header
        // named ORCT with an account-based payment gives RCT4, and a header named OINV with any
        // other type gives INV1.
        return header[1..] + (MarketingDocumentTypes.IsAccountPayment(documentType) ? "4" : "1");
    }

    /// <summary>Field không bao giờ đưa vào template: khóa, số do SAP cấp và liên kết chứng từ gốc.</summary>
    private static readonly HashSet<string> ExcludedTemplateFields = new(StringComparer.Ordinal)
    {
        "DocEntry", "DocNum", "DocObjectCode", "DocumentStatus", "Cancelled", "CancelStatus", "CreationDate", "UpdateDate",
        "DocTime", "UpdateTime", "AuthorizationStatus", "JdtNum", "Number", "TransNum", "StornoToTransaction",
        Line + "LineNum", Line + "DocEntry", Line + "VisualOrder", Line + "LineStatus", Line + "BaseType",
        Line + "BaseEntry", Line + "BaseLine", Line + "TargetType", Line + "TargetAbsEntry", Line + "TargetEntry",
        Line + "Line_ID",
    };

    /// <summary>Field không dùng cho phiếu nhập kho / xuất kho (không có đối tác, không có thuế).</summary>
    private static readonly HashSet<string> NotForInventory = new(StringComparer.Ordinal)
    {
        "CardCode", "CardName", "NumAtCard", "DocDueDate", "PaymentGroupCode", "SalesPersonCode", "ContactPersonCode",
        "ShipToCode", "PayToCode", "Address", "Address2", "ControlAccount", "DiscountPercent", "DownPaymentPercentage",
        "DownPaymentType", "FederalTaxID", "Indicator", "TransportationCode", "PaymentMethod",
        Line + "VatGroup", Line + "TaxCode", Line + "PriceAfterVAT", Line + "DiscountPercent", Line + "SalesPersonCode",
        Line + "ShipToCode",
    };

    /// <summary>Field header của phiếu thu / chi theo đối tác.</summary>
    private static readonly HashSet<string> PaymentFields = new(StringComparer.Ordinal)
    {
        "CardCode", "CardName", "DocDate", "DueDate", "TaxDate", "DocCurrency", "DocRate", "CashAccount", "CashSum",
        "TransferAccount", "TransferSum", "TransferDate", "TransferReference", "CounterReference", "Remarks",
        "JournalRemarks", "Reference2", "BPLID", "ControlAccount", "ProjectCode", "BankChargeAmount", "PayToCode",
        "PayToBankCode", "PayToBankAccountNo", "PayToBankCountry", "PayToBankBranch",
    };

    /// <summary>Ngân hàng nhận tiền của phiếu chi (Pay to Bank); phiếu thu không dùng.</summary>
    public static readonly string[] PayToBankFields = ["PayToBankCode", "PayToBankAccountNo", "PayToBankCountry", "PayToBankBranch"];

    /// <summary>Field header của phiếu theo tài khoản: không có mã đối tác, tiền phiếu ứng dụng tính từ các dòng.</summary>
    private static readonly HashSet<string> AccountPaymentHeaderFields = new(StringComparer.Ordinal)
    {
        "CardName", "DocDate", "DueDate", "TaxDate", "DocCurrency", "DocRate", "CashAccount", "CashSum", "TransferAccount",
        "TransferSum", "TransferDate", "TransferReference", "CounterReference", "Remarks", "JournalRemarks", "Reference2",
        "BPLID", "ProjectCode",
    };

    /// <summary>Cost center của dòng tài khoản (chiều 1–5).</summary>
    public static readonly string[] ProfitCenterFields = ["ProfitCenter", "ProfitCenter2", "ProfitCenter3", "ProfitCenter4", "ProfitCenter5"];

    /// <summary>Cost center của dòng bút toán (chiều 1–5).</summary>
    public static readonly string[] CostingFields = ["CostingCode", "CostingCode2", "CostingCode3", "CostingCode4", "CostingCode5"];

    /// <summary>Field của dòng tài khoản (PaymentAccounts).</summary>
    private static readonly HashSet<string> AccountPaymentLineFields = new(
        ["AccountCode", "SumPaid", "Decription", "VatGroup", "ProjectCode", .. ProfitCenterFields], StringComparer.Ordinal);

    /// <summary>
    /// Journal header fields a template may offer, by object property name. Every field here also
    /// has an entry in JournalHeaderColumns, JournalHeaderLabels, JournalHeaderSections and
    /// JournalHeaderMeanings. A new field needs all four entries to stay on par with the others.
    /// </summary>
    private static readonly HashSet<string> JournalHeaderFields = new(StringComparer.Ordinal)
    {
        "ReferenceDate", "DueDate", "TaxDate", "Memo", "Reference", "Reference2", "Reference3", "ProjectCode",
        "TransactionCode", "Indicator", "AutoVAT",
    };

    /// <summary>
    /// Journal line fields by bare property name, with the five CostingFields spread in at the end.
    /// CostingFields is declared above, and static initializers in one file run top to bottom. If
    /// it were moved below this set, the spread would meet a null array and the type would fail to
    /// initialize. The same applies to ProfitCenterFields and AccountPaymentLineFields. Each field
    /// here has a column, a label and a heading in the journal line maps.
    /// </summary>
    private static readonly HashSet<string> JournalLineFields = new(
    [
        "ShortName", "ControlAccount", "Debit", "Credit", "FCDebit", "FCCredit", "FCCurrency", "LineMemo", "DueDate",
        "ReferenceDate1", "Reference1", "Reference2", "AdditionalReference", "ProjectCode", "TaxGroup", "BaseSum", "BPLID",
        .. CostingFields,
    ], StringComparer.Ordinal);

    /// <summary>Field SAP → cột bảng header của chứng từ bán / mua / kho (cùng bảng đọc chứng từ).</summary>
    private static readonly IReadOnlyDictionary<string, string> HeaderColumns = Columns(SapDocumentSql.Header,
        ("DocType", "DocType"), ("Indicator", "Indicator"), ("FederalTaxID", "LicTradNum"), ("PaymentMethod", "PeyMethod"),
        ("PriceMode", "PriceMode"), ("TrackingNumber", "TrackNo"), ("RequriedDate", "ReqDate"), ("CancelDate", "CancelDate"),
        ("DocTotalFc", "DocTotalFC"), ("VatSum", "VatSum"), ("Rounding", "Rounding"), ("RoundingDiffAmount", "RoundDif"));

    /// <summary>Field SAP → cột bảng dòng của chứng từ bán / mua / kho.</summary>
    private static readonly IReadOnlyDictionary<string, string> LineColumns = Columns(SapDocumentSql.Lines,
        ("ItemDetails", "Text"), ("SupplierCatNum", "SubCatNum"), ("BarCode", "CodeBars"), ("LocationCode", "LocCode"),
        ("ShipToCode", "ShipToCode"), ("CountryOrg", "CountryOrg"), ("TaxTotal", "VatSum"), ("GrossTotal", "GTotal"),
        ("TaxPercentagePerRow", "VatPrcnt"), ("SerialNum", "SerialNum"));

    /// <summary>
    /// Property to header-table column for both payment kinds; every key of PaymentFields has an
    /// entry. Most names carry over, but some change: DueDate becomes DocDueDate, Remarks becomes
    /// Comments, ControlAccount becomes BpAct and BankChargeAmount becomes BcgSum. It also maps
    /// keys that are not template fields, such as DocEntry, DocNum, Series and IsPayToBank.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PaymentColumns = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["DocEntry"] = "DocEntry", ["DocNum"] = "DocNum", ["DocType"] = "DocType", ["Series"] = "Series",
        ["CardCode"] = "CardCode", ["CardName"] = "CardName", ["Address"] = "Address", ["DocDate"] = "DocDate",
        ["DueDate"] = "DocDueDate", ["TaxDate"] = "TaxDate", ["DocCurrency"] = "DocCurr", ["DocRate"] = "DocRate",
        ["CashAccount"] = "CashAcct", ["CashSum"] = "CashSum", ["TransferAccount"] = "TrsfrAcct", ["TransferSum"] = "TrsfrSum",
        ["TransferDate"] = "TrsfrDate", ["TransferReference"] = "TrsfrRef", ["CounterReference"] = "CounterRef",
        ["Remarks"] = "Comments", ["JournalRemarks"] = "JrnlMemo", ["Reference1"] = "Ref1", ["Reference2"] = "Ref2",
        ["ContactPersonCode"] = "CntctCode", ["ProjectCode"] = "PrjCode", ["BPLID"] = "BPLId", ["ControlAccount"] = "BpAct",
        ["BankChargeAmount"] = "BcgSum", ["PayToCode"] = "PayToCode", ["PayToBankCode"] = "PBnkCode",
        ["PayToBankAccountNo"] = "PBnkAccnt", ["PayToBankCountry"] = "PBnkCnt", ["PayToBankBranch"] = "PBnkBranch",
        ["IsPayToBank"] = "IsPaytoBnk",
    };

    /// <summary>
    /// Property to column of the account-line table, the table numbered 4 by LineTable. It covers
    /// every AccountPaymentLineFields key. SumPaid becomes SumApplied, Decription becomes Descrip,
    /// and ProfitCenter through ProfitCenter5 become OcrCode through OcrCode5. AccountName,
    /// SumPaidFC, VatAmount, GrossAmount and LocationCode have columns but are not template fields.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AccountPaymentLineColumns = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["AccountCode"] = "AcctCode", ["AccountName"] = "AcctName", ["SumPaid"] = "SumApplied", ["SumPaidFC"] = "AppliedFC",
        ["Decription"] = "Descrip", ["VatGroup"] = "VatGroup", ["VatAmount"] = "VatAmnt", ["GrossAmount"] = "GrossAmnt",
        ["ProjectCode"] = "Project", ["ProfitCenter"] = "OcrCode", ["ProfitCenter2"] = "OcrCode2", ["ProfitCenter3"] = "OcrCode3",
        ["ProfitCenter4"] = "OcrCode4", ["ProfitCenter5"] = "OcrCode5", ["LocationCode"] = "LocCode",
    };

    /// <summary>
    /// JdtNum maps to TransId and Reference maps to Ref1. JdtNum, Number, Series, StornoDate and
    /// UseAutoStorno have columns but are not in JournalHeaderFields, and JdtNum and Number are
    /// also in ExcludedTemplateFields.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> JournalHeaderColumns = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["JdtNum"] = "TransId", ["Number"] = "Number", ["Series"] = "Series", ["ReferenceDate"] = "RefDate",
        ["DueDate"] = "DueDate", ["TaxDate"] = "TaxDate", ["Memo"] = "Memo", ["Reference"] = "Ref1", ["Reference2"] = "Ref2",
        ["Reference3"] = "Ref3", ["ProjectCode"] = "Project", ["TransactionCode"] = "TransCode", ["Indicator"] = "Indicator",
        ["AutoVAT"] = "AutoVAT", ["StornoDate"] = "StornoDt", ["UseAutoStorno"] = "AutoStorno",
    };

    /// <summary>
    /// ControlAccount and AccountCode both map to the Account column. CostingCode maps to
    /// ProfitCode, while CostingCode2 to CostingCode5 map to OcrCode2 to OcrCode5. AccountCode and
    /// VatLine have columns but are not in JournalLineFields.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> JournalLineColumns = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ShortName"] = "ShortName", ["ControlAccount"] = "Account", ["AccountCode"] = "Account", ["Debit"] = "Debit",
        ["Credit"] = "Credit", ["FCDebit"] = "FCDebit", ["FCCredit"] = "FCCredit", ["FCCurrency"] = "FCCurrency",
        ["LineMemo"] = "LineMemo", ["DueDate"] = "DueDate", ["ReferenceDate1"] = "RefDate", ["Reference1"] = "Ref1",
        ["Reference2"] = "Ref2", ["AdditionalReference"] = "Ref3Line", ["ProjectCode"] = "Project", ["TaxGroup"] = "VatGroup",
        ["BaseSum"] = "BaseSum", ["VatLine"] = "VatLine", ["BPLID"] = "BPLId", ["CostingCode"] = "ProfitCode",
        ["CostingCode2"] = "OcrCode2", ["CostingCode3"] = "OcrCode3", ["CostingCode4"] = "OcrCode4", ["CostingCode5"] = "OcrCode5",
    };

    /// <summary>
    /// Builds the property-to-column map for document headers or lines. It loads the SapDocumentSql
    /// field list first and then the extra pairs given by the caller.
    /// </summary>
    private static Dictionary<string, string> Columns(IEnumerable<SapDocumentSql.Field> fields, params (string Field, string Column)[] more)
    {
        var columns = new Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first column seen for a property, so if the field list names a property
        // twice, its earlier column stays.
        foreach (var field in fields) columns.TryAdd(field.Property, field.Column);
        // Extra pairs never override the field list. If the list already maps a property, for
        // example VatSum, the pair here is ignored and the list's column stays.
        foreach (var (field, column) in more) columns.TryAdd(field, column);
        // The map is created as a mutable Dictionary, but HeaderColumns and LineColumns hold it
        // through IReadOnlyDictionary.
        return columns;
    }

    /// <summary>Tên cột theo cửa sổ Incoming / Outgoing Payments; cột của Payment Means ghi thêm tên tab.</summary>
    private static readonly IReadOnlyDictionary<string, string> PaymentLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["CardCode"] = "Code",
        ["CardName"] = "Name",
        ["DocDate"] = "Posting Date",
        ["DueDate"] = "Due Date",
        ["TaxDate"] = "Document Date",
        ["DocCurrency"] = "Currency",
        ["DocRate"] = "Exchange Rate",
        ["CashAccount"] = "Cash - G/L Account",
        ["CashSum"] = "Cash - Total",
        ["TransferAccount"] = "Bank Transfer - G/L Account",
        ["TransferSum"] = "Bank Transfer - Total",
        ["TransferDate"] = "Bank Transfer - Transfer Date",
        ["TransferReference"] = "Bank Transfer - Reference",
        ["BankChargeAmount"] = "Bank Transfer - Bank Charge",
        ["CounterReference"] = "Reference",
        ["Remarks"] = "Remarks",
        ["JournalRemarks"] = "Journal Remarks",
        ["Reference2"] = "Ref. 2",
        ["BPLID"] = "Branch",
        ["ControlAccount"] = "Control Account",
        ["ProjectCode"] = "Project",
        ["PayToCode"] = "Bill To",
        ["PayToBankCode"] = "Pay to Bank - Bank Code",
        ["PayToBankAccountNo"] = "Pay to Bank - Account No.",
        ["PayToBankCountry"] = "Pay to Bank - Country",
        ["PayToBankBranch"] = "Pay to Bank - Branch",
        ["CashFlowLineItemID"] = "Cash Flow - Primary Form Item",
    };

    /// <summary>Tên cột của dòng tài khoản (bảng Account khi chọn kiểu Account).</summary>
    private static readonly IReadOnlyDictionary<string, string> AccountLineLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["AccountCode"] = "G/L Account",
        ["SumPaid"] = "Net Amount",
        ["Decription"] = "Description",
        ["VatGroup"] = "Tax Group",
        ["ProjectCode"] = "Project",
        ["ProfitCenter"] = "Distr. Rule 1",
        ["ProfitCenter2"] = "Distr. Rule 2",
        ["ProfitCenter3"] = "Distr. Rule 3",
        ["ProfitCenter4"] = "Distr. Rule 4",
        ["ProfitCenter5"] = "Distr. Rule 5",
    };

    /// <summary>Tên ô phần đầu cửa sổ Journal Entry.</summary>
    private static readonly IReadOnlyDictionary<string, string> JournalHeaderLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ReferenceDate"] = "Posting Date",
        ["DueDate"] = "Due Date",
        ["TaxDate"] = "Document Date",
        ["Memo"] = "Remarks",
        ["Reference"] = "Ref. 1",
        ["Reference2"] = "Ref. 2",
        ["Reference3"] = "Ref. 3",
        ["ProjectCode"] = "Project",
        ["TransactionCode"] = "Trans. Code",
        ["Indicator"] = "Indicator",
        ["AutoVAT"] = "Automatic Tax",
    };

    /// <summary>Tên cột của dòng Journal Entry; cột trùng tên với phần đầu có chữ "Row - ".</summary>
    private static readonly IReadOnlyDictionary<string, string> JournalLineLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ShortName"] = "G/L Acct/BP Code",
        ["ControlAccount"] = "Control Acct",
        ["Debit"] = "Debit",
        ["Credit"] = "Credit",
        ["FCDebit"] = "Debit (FC)",
        ["FCCredit"] = "Credit (FC)",
        ["FCCurrency"] = "Currency",
        ["LineMemo"] = "Row - Remarks",
        ["DueDate"] = "Row - Due Date",
        ["ReferenceDate1"] = "Row - Posting Date",
        ["Reference1"] = "Row - Ref. 1",
        ["Reference2"] = "Row - Ref. 2",
        ["AdditionalReference"] = "Row - Ref. 3",
        ["ProjectCode"] = "Row - Project",
        ["TaxGroup"] = "Tax Group",
        ["BaseSum"] = "Base Amount",
        ["BPLID"] = "Branch",
        ["CostingCode"] = "Distr. Rule 1",
        ["CostingCode2"] = "Distr. Rule 2",
        ["CostingCode3"] = "Distr. Rule 3",
        ["CostingCode4"] = "Distr. Rule 4",
        ["CostingCode5"] = "Distr. Rule 5",
        ["CashFlowLineItemID"] = "Primary Form Item",
    };

    /// <summary>
    /// Headings that several section maps share, kept as constants so every map spells them the
    /// same way. Other headings, such as "Nhân sự" and "Thanh toán", are written as literals in
    /// each map that uses them.
    /// </summary>
    private const string PartnerSection = "Đối tác";
    private const string DateSection = "Ngày";
    private const string MoneySection = "Tiền tệ và số tiền";
    private const string NoteSection = "Ghi chú / tham chiếu";
    private const string PostingSection = "Hạch toán";
    private const string TaxSection = "Thuế";
    /// <summary>
    /// In the line maps (document, account and journal lines), project goes under this heading with
    /// the cost centers. In the header, payment and journal header maps, project goes under
    /// PostingSection instead.
    /// </summary>
    private const string CostSection = "Cost center / dự án";

    /// <summary>
    /// Heading for each header field of sales, purchase and inventory documents. Every writable
    /// header field in the first Add of DefaultRules has an entry. The read-only ones (DocTotal,
    /// VatSum and the rest) have none. ControlAccount goes under PostingSection here, but under
    /// PartnerSection in PaymentSections.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> HeaderSections = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["CardCode"] = PartnerSection, ["CardName"] = PartnerSection, ["NumAtCard"] = PartnerSection,
        ["ContactPersonCode"] = PartnerSection, ["FederalTaxID"] = PartnerSection,
        ["DocDate"] = DateSection, ["DocDueDate"] = DateSection, ["TaxDate"] = DateSection, ["RequriedDate"] = DateSection,
        ["CancelDate"] = DateSection,
        ["DocCurrency"] = MoneySection, ["DocRate"] = MoneySection, ["DiscountPercent"] = MoneySection, ["PriceMode"] = MoneySection,
        ["DownPaymentPercentage"] = MoneySection, ["DownPaymentType"] = MoneySection, ["Rounding"] = MoneySection,
        ["RoundingDiffAmount"] = MoneySection,
        ["PaymentGroupCode"] = "Thanh toán", ["PaymentMethod"] = "Thanh toán",
        ["SalesPersonCode"] = "Nhân sự", ["DocumentsOwner"] = "Nhân sự",
        ["Comments"] = NoteSection, ["JournalMemo"] = NoteSection, ["OpeningRemarks"] = NoteSection,
        ["ClosingRemarks"] = NoteSection, ["Reference2"] = NoteSection,
        ["BPL_IDAssignedToInvoice"] = PostingSection, ["Project"] = PostingSection, ["ControlAccount"] = PostingSection,
        ["Indicator"] = PostingSection, ["DocType"] = PostingSection, ["Series"] = PostingSection,
        ["ShipToCode"] = "Địa chỉ / vận chuyển", ["PayToCode"] = "Địa chỉ / vận chuyển", ["Address"] = "Địa chỉ / vận chuyển",
        ["Address2"] = "Địa chỉ / vận chuyển", ["TransportationCode"] = "Địa chỉ / vận chuyển",
        ["TrackingNumber"] = "Địa chỉ / vận chuyển",
    };

    /// <summary>
    /// Line headings keyed by bare property name. The same property can sit under different
    /// headings by scope: DiscountPercent is under MoneySection in HeaderSections but under "Giá"
    /// here, and ShipToCode moves from the address heading to "Kho". Read-only GrossTotal and
    /// TaxPercentagePerRow also have headings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LineSections = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ItemCode"] = "Mặt hàng", ["ItemDescription"] = "Mặt hàng", ["ItemDetails"] = "Mặt hàng",
        ["SupplierCatNum"] = "Mặt hàng", ["BarCode"] = "Mặt hàng",
        ["Quantity"] = "Số lượng", ["UoMEntry"] = "Số lượng", ["UoMCode"] = "Số lượng", ["MeasureUnit"] = "Số lượng",
        ["UnitsOfMeasurment"] = "Số lượng", ["UseBaseUnits"] = "Số lượng",
        ["UnitPrice"] = "Giá", ["Price"] = "Giá", ["PriceAfterVAT"] = "Giá", ["DiscountPercent"] = "Giá",
        ["LineTotal"] = "Giá", ["GrossTotal"] = "Giá", ["Currency"] = "Giá", ["Rate"] = "Giá",
        ["WarehouseCode"] = "Kho", ["LocationCode"] = "Kho", ["ShipDate"] = "Kho", ["ShipToCode"] = "Kho",
        ["VatGroup"] = TaxSection, ["TaxCode"] = TaxSection, ["TaxPercentagePerRow"] = TaxSection,
        ["AccountCode"] = PostingSection, ["ProjectCode"] = CostSection, ["CostingCode"] = CostSection,
        ["CostingCode2"] = CostSection, ["CostingCode3"] = CostSection, ["CostingCode4"] = CostSection,
        ["CostingCode5"] = CostSection, ["SalesPersonCode"] = "Nhân sự", ["FreeText"] = NoteSection,
    };

    /// <summary>
    /// Headings for both payment kinds. They cover every PaymentFields key, plus
    /// CashFlowLineItemID, which is not in PaymentFields. The cash and bank transfer means get
    /// separate headings, so their account, sum, date and reference fields group together.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PaymentSections = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["CardCode"] = PartnerSection, ["CardName"] = PartnerSection, ["ControlAccount"] = PartnerSection,
        ["DocDate"] = DateSection, ["DueDate"] = DateSection, ["TaxDate"] = DateSection,
        ["DocCurrency"] = MoneySection, ["DocRate"] = MoneySection,
        ["CashAccount"] = "Tiền mặt (Cash)", ["CashSum"] = "Tiền mặt (Cash)",
        ["TransferAccount"] = "Chuyển khoản (Bank Transfer)", ["TransferSum"] = "Chuyển khoản (Bank Transfer)",
        ["TransferDate"] = "Chuyển khoản (Bank Transfer)", ["TransferReference"] = "Chuyển khoản (Bank Transfer)",
        ["BankChargeAmount"] = "Chuyển khoản (Bank Transfer)",
        ["CounterReference"] = NoteSection, ["Remarks"] = NoteSection, ["JournalRemarks"] = NoteSection,
        ["Reference2"] = NoteSection,
        ["BPLID"] = PostingSection, ["ProjectCode"] = PostingSection,
        ["PayToCode"] = "Nhận tiền (Pay To)", ["PayToBankCode"] = "Nhận tiền (Pay To)",
        ["PayToBankAccountNo"] = "Nhận tiền (Pay To)", ["PayToBankCountry"] = "Nhận tiền (Pay To)",
        ["PayToBankBranch"] = "Nhận tiền (Pay To)",
        ["CashFlowLineItemID"] = "Dòng tiền",
    };

    /// <summary>
    /// Covers each of the ten AccountPaymentLineFields keys. The account, amount and description
    /// fields share one heading, and tax and cost center fields use the shared constants.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AccountLineSections = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["AccountCode"] = "Dòng tài khoản", ["SumPaid"] = "Dòng tài khoản", ["Decription"] = "Dòng tài khoản",
        ["VatGroup"] = TaxSection, ["ProjectCode"] = CostSection, ["ProfitCenter"] = CostSection,
        ["ProfitCenter2"] = CostSection, ["ProfitCenter3"] = CostSection, ["ProfitCenter4"] = CostSection,
        ["ProfitCenter5"] = CostSection,
    };

    /// <summary>
    /// Journal header headings; AutoVAT sits under TaxSection, and the project, transaction code
    /// and indicator fields sit under PostingSection.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> JournalHeaderSections = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ReferenceDate"] = DateSection, ["DueDate"] = DateSection, ["TaxDate"] = DateSection,
        ["Memo"] = NoteSection, ["Reference"] = NoteSection, ["Reference2"] = NoteSection, ["Reference3"] = NoteSection,
        ["ProjectCode"] = PostingSection, ["TransactionCode"] = PostingSection, ["Indicator"] = PostingSection,
        ["AutoVAT"] = TaxSection,
    };

    /// <summary>
    /// CashFlowLineItemID has a heading here, as well as a label and a meaning, but it is not in
    /// JournalLineFields. Debit, credit and the foreign currency fields share the heading "Số
    /// tiền".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> JournalLineSections = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ShortName"] = "Tài khoản / đối tác", ["ControlAccount"] = "Tài khoản / đối tác",
        ["Debit"] = "Số tiền", ["Credit"] = "Số tiền", ["FCDebit"] = "Số tiền", ["FCCredit"] = "Số tiền",
        ["FCCurrency"] = "Số tiền",
        ["LineMemo"] = NoteSection, ["Reference1"] = NoteSection, ["Reference2"] = NoteSection,
        ["AdditionalReference"] = NoteSection, ["DueDate"] = DateSection, ["ReferenceDate1"] = DateSection,
        ["ProjectCode"] = CostSection, ["CostingCode"] = CostSection, ["CostingCode2"] = CostSection,
        ["CostingCode3"] = CostSection, ["CostingCode4"] = CostSection, ["CostingCode5"] = CostSection,
        ["TaxGroup"] = TaxSection, ["BaseSum"] = TaxSection, ["BPLID"] = PostingSection,
        ["CashFlowLineItemID"] = "Dòng tiền",
    };

    /// <summary>
    /// Explanations for header fields of sales, purchase and inventory documents. Only some
    /// writable header rules have one; Series, Address and Indicator, for example, have no entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> HeaderMeanings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["CardCode"] = "Mã khách hàng (chứng từ bán) hoặc nhà cung cấp (chứng từ mua) trong SAP.",
        ["CardName"] = "Tên đối tác in trên chứng từ; để trống thì SAP lấy tên trong danh mục đối tác.",
        ["NumAtCard"] = "Số tham chiếu của đối tác, ví dụ số hóa đơn / số đơn hàng của nhà cung cấp.",
        ["DocDate"] = "Ngày hạch toán (Posting Date) của chứng từ.",
        ["DocDueDate"] = "Ngày giao hàng (đơn hàng) hoặc ngày đến hạn thanh toán (hóa đơn).",
        ["TaxDate"] = "Ngày chứng từ (Document Date), thường là ngày trên hóa đơn.",
        ["DocCurrency"] = "Loại tiền của chứng từ; để trống thì SAP lấy tiền của đối tác.",
        ["DocRate"] = "Tỷ giá của chứng từ ngoại tệ; để trống thì SAP lấy tỷ giá ngày hạch toán.",
        ["Comments"] = "Ghi chú của chứng từ (Remarks).",
        ["JournalMemo"] = "Diễn giải của bút toán SAP tự tạo từ chứng từ.",
        ["PaymentGroupCode"] = "Điều khoản thanh toán (Payment Terms).",
        ["SalesPersonCode"] = "Nhân viên bán hàng / mua hàng.",
        ["DocumentsOwner"] = "Người phụ trách chứng từ (Owner).",
        ["ContactPersonCode"] = "Người liên hệ của đối tác.",
        ["BPL_IDAssignedToInvoice"] = "Chi nhánh của chứng từ (công ty dùng nhiều chi nhánh).",
        ["Project"] = "Mã dự án của chứng từ.",
        ["DiscountPercent"] = "Phần trăm chiết khấu trên tổng chứng từ.",
        ["DocType"] = "Kiểu chứng từ: hàng hóa (có mã hàng) hoặc dịch vụ (ghi theo tài khoản).",
        ["ShipToCode"] = "Mã địa chỉ giao hàng của đối tác.",
        ["PayToCode"] = "Mã địa chỉ thanh toán của đối tác.",
        ["ControlAccount"] = "Tài khoản công nợ dùng cho chứng từ này thay cho tài khoản mặc định của đối tác.",
        ["OpeningRemarks"] = "Lời mở đầu in trên chứng từ.",
        ["ClosingRemarks"] = "Lời kết in trên chứng từ.",
        ["Reference2"] = "Tham chiếu bổ sung (Ref. 2).",
        ["DownPaymentPercentage"] = "Phần trăm trả trước trên tổng chứng từ.",
        ["DownPaymentType"] = "Loại trả trước: yêu cầu trả trước hoặc hóa đơn trả trước.",
        ["TransportationCode"] = "Phương thức vận chuyển.",
    };

    /// <summary>
    /// Line explanations keyed by bare property name. As with headers, not every line rule has one;
    /// ItemDetails and BarCode, for example, have none. The AccountCode text names service
    /// documents and stock receipts and issues as its use.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LineMeanings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ItemCode"] = "Mã hàng trong danh mục mặt hàng.",
        ["ItemDescription"] = "Tên hàng trên dòng; để trống thì SAP lấy tên trong danh mục.",
        ["Quantity"] = "Số lượng của dòng.",
        ["UnitPrice"] = "Đơn giá trước chiết khấu, chưa thuế.",
        ["Price"] = "Đơn giá sau chiết khấu, chưa thuế.",
        ["PriceAfterVAT"] = "Đơn giá đã gồm thuế; SAP tính ngược ra đơn giá trước thuế.",
        ["DiscountPercent"] = "Phần trăm chiết khấu của dòng.",
        ["LineTotal"] = "Thành tiền của dòng (chưa thuế).",
        ["WarehouseCode"] = "Mã kho nhập / xuất của dòng.",
        ["VatGroup"] = "Nhóm thuế GTGT của dòng.",
        ["TaxCode"] = "Mã thuế của dòng.",
        ["AccountCode"] = "Tài khoản hạch toán của dòng (chứng từ dịch vụ, phiếu nhập / xuất kho).",
        ["ProjectCode"] = "Mã dự án của dòng.",
        ["CostingCode"] = "Cost center chiều 1 của dòng.",
        ["CostingCode2"] = "Cost center chiều 2 của dòng.",
        ["CostingCode3"] = "Cost center chiều 3 của dòng.",
        ["CostingCode4"] = "Cost center chiều 4 của dòng.",
        ["CostingCode5"] = "Cost center chiều 5 của dòng.",
        ["UoMEntry"] = "Đơn vị tính của dòng (theo nhóm đơn vị của mặt hàng).",
        ["UoMCode"] = "Mã đơn vị tính của dòng.",
        ["Currency"] = "Loại tiền của đơn giá trên dòng.",
        ["Rate"] = "Tỷ giá của dòng ngoại tệ.",
        ["FreeText"] = "Ghi chú của dòng.",
        ["ShipDate"] = "Ngày giao hàng của dòng.",
        ["SalesPersonCode"] = "Nhân viên bán hàng / mua hàng của dòng.",
    };

    /// <summary>
    /// Explanations shared by partner-based and account-based payments. The PayToBank texts speak
    /// of the vendor's bank, in line with PayToBankFields being for outgoing payments only.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PaymentMeanings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["CardCode"] = "Mã khách hàng hoặc nhà cung cấp nộp / nhận tiền; tiền ghi vào công nợ của đối tác (Payment on Account).",
        ["CardName"] = "Tên người nộp / người nhận in trên phiếu.",
        ["DocDate"] = "Ngày hạch toán của phiếu.",
        ["DueDate"] = "Ngày đến hạn của phiếu.",
        ["TaxDate"] = "Ngày chứng từ của phiếu.",
        ["DocCurrency"] = "Loại tiền của phiếu; để trống thì lấy tiền hạch toán hoặc tiền của tài khoản tiền.",
        ["DocRate"] = "Tỷ giá của phiếu ngoại tệ; để trống thì SAP lấy tỷ giá ngày hạch toán.",
        ["CashAccount"] = "Tài khoản tiền mặt nhận / chi tiền.",
        ["CashSum"] = "Số tiền mặt của phiếu.",
        ["TransferAccount"] = "Tài khoản ngân hàng nhận / chi tiền chuyển khoản.",
        ["TransferSum"] = "Số tiền chuyển khoản của phiếu.",
        ["TransferDate"] = "Ngày chuyển khoản.",
        ["TransferReference"] = "Số tham chiếu của giao dịch chuyển khoản (số ủy nhiệm chi...).",
        ["BankChargeAmount"] = "Phí ngân hàng của giao dịch chuyển khoản.",
        ["CounterReference"] = "Số tham chiếu của phiếu, ví dụ số phiếu thu / chi của bạn.",
        ["Remarks"] = "Ghi chú của phiếu.",
        ["JournalRemarks"] = "Diễn giải của bút toán SAP tạo từ phiếu.",
        ["BPLID"] = "Chi nhánh của phiếu (công ty dùng nhiều chi nhánh).",
        ["ControlAccount"] = "Tài khoản công nợ dùng cho phiếu này thay cho tài khoản mặc định của đối tác.",
        ["ProjectCode"] = "Mã dự án của phiếu.",
        ["PayToCode"] = "Mã địa chỉ của đối tác trên phiếu.",
        ["PayToBankCode"] = "Ngân hàng nhận tiền của nhà cung cấp.",
        ["PayToBankAccountNo"] = "Số tài khoản nhận tiền của nhà cung cấp.",
        ["PayToBankCountry"] = "Quốc gia của ngân hàng nhận tiền.",
        ["PayToBankBranch"] = "Chi nhánh ngân hàng nhận tiền.",
        ["CashFlowLineItemID"] = "Mục dòng tiền (Primary Form Item) của phiếu, dùng cho báo cáo lưu chuyển tiền tệ.",
    };

    /// <summary>
    /// Explanations for each of the ten account-line fields. The SumPaid text states that the
    /// payment total is the sum of the lines plus tax. This is why the account-based preset below
    /// picks no CashSum or TransferSum.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AccountPaymentLineMeanings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["AccountCode"] = "Tài khoản đối ứng của dòng (tài khoản chi tiết, không phải tài khoản công nợ).",
        ["SumPaid"] = "Số tiền trước thuế của dòng; tiền phiếu = tổng các dòng cộng thuế.",
        ["Decription"] = "Diễn giải của dòng.",
        ["VatGroup"] = "Nhóm thuế của dòng; để trống nếu dòng không có thuế.",
        ["ProjectCode"] = "Mã dự án của dòng.",
        ["ProfitCenter"] = "Cost center chiều 1 của dòng.",
        ["ProfitCenter2"] = "Cost center chiều 2 của dòng.",
        ["ProfitCenter3"] = "Cost center chiều 3 của dòng.",
        ["ProfitCenter4"] = "Cost center chiều 4 của dòng.",
        ["ProfitCenter5"] = "Cost center chiều 5 của dòng.",
    };

    /// <summary>
    /// Journal header texts. The AutoVAT text ties to the StandardFieldHelp entry for the same
    /// field: with Yes the user writes no tax lines, and debit equals credit including tax.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> JournalHeaderMeanings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ReferenceDate"] = "Ngày hạch toán của bút toán.",
        ["DueDate"] = "Ngày đến hạn của bút toán.",
        ["TaxDate"] = "Ngày chứng từ của bút toán.",
        ["Memo"] = "Diễn giải của bút toán.",
        ["Reference"] = "Tham chiếu 1 của bút toán.",
        ["Reference2"] = "Tham chiếu 2 của bút toán.",
        ["Reference3"] = "Tham chiếu 3 của bút toán.",
        ["ProjectCode"] = "Mã dự án của bút toán.",
        ["TransactionCode"] = "Mã loại giao dịch (Transaction Code).",
        ["Indicator"] = "Chỉ báo (Indicator) của bút toán.",
        ["AutoVAT"] = "Yes: SAP tự thêm dòng thuế cho các dòng có Tax Group. No hoặc để trống: tự ghi dòng thuế.",
    };

    /// <summary>
    /// Journal line texts. BaseSum describes tax lines, which the user writes by hand when AutoVAT
    /// is No or left empty.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> JournalLineMeanings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ShortName"] = "Tài khoản chi tiết, hoặc mã khách hàng / nhà cung cấp cho dòng công nợ.",
        ["ControlAccount"] = "Tài khoản công nợ của dòng đối tác khi khác tài khoản mặc định của đối tác.",
        ["Debit"] = "Số tiền ghi Nợ (tiền hạch toán).",
        ["Credit"] = "Số tiền ghi Có (tiền hạch toán).",
        ["FCDebit"] = "Số tiền ghi Nợ bằng ngoại tệ.",
        ["FCCredit"] = "Số tiền ghi Có bằng ngoại tệ.",
        ["FCCurrency"] = "Loại ngoại tệ của dòng.",
        ["LineMemo"] = "Diễn giải của dòng.",
        ["DueDate"] = "Ngày đến hạn của dòng.",
        ["Reference1"] = "Tham chiếu 1 của dòng.",
        ["Reference2"] = "Tham chiếu 2 của dòng.",
        ["AdditionalReference"] = "Tham chiếu 3 của dòng.",
        ["ProjectCode"] = "Mã dự án của dòng.",
        ["TaxGroup"] = "Nhóm thuế của dòng.",
        ["BaseSum"] = "Số tiền gốc tính thuế của dòng thuế.",
        ["BPLID"] = "Chi nhánh của dòng.",
        ["CostingCode"] = "Cost center chiều 1 của dòng.",
        ["CostingCode2"] = "Cost center chiều 2 của dòng.",
        ["CostingCode3"] = "Cost center chiều 3 của dòng.",
        ["CostingCode4"] = "Cost center chiều 4 của dòng.",
        ["CostingCode5"] = "Cost center chiều 5 của dòng.",
        ["CashFlowLineItemID"] = "Mục dòng tiền (Primary Form Item) của dòng liên quan dòng tiền (tiền mặt, ngân hàng).",
    };

    /// <summary>Giá trị cố định của các field kiểu danh sách, ghi vào sheet FieldGuide.</summary>
    private static readonly IReadOnlyDictionary<string, FieldHelp> StandardFieldHelp = new Dictionary<string, FieldHelp>(StringComparer.Ordinal)
    {
        ["DocType"] = new("Kiểu chứng từ: theo mặt hàng hoặc theo dịch vụ.", "Chứng từ dịch vụ không có mã hàng; mỗi dòng ghi tài khoản và số tiền.", Sdk,
            ("dDocument_Items", "Hàng hóa (Item)"), ("dDocument_Service", "Dịch vụ (Service)")),
        ["DownPaymentType"] = new("Loại chứng từ trả trước.", "", Sdk,
            ("dptRequest", "Yêu cầu trả trước (chưa hạch toán)"), ("dptInvoice", "Hóa đơn trả trước (hạch toán)")),
        ["UseBaseUnits"] = new("Dòng tính theo đơn vị gốc của mặt hàng hay đơn vị mua / bán.", "", Sdk,
            ("tYES", "Dùng đơn vị gốc"), ("tNO", "Dùng đơn vị mua / bán")),
        ["AutoVAT"] = new("SAP tự thêm dòng thuế cho bút toán.", "Yes: không ghi dòng thuế tự tay; Nợ = Có tính cả tiền thuế.", Sdk,
            ("tYES", "SAP tự thêm dòng thuế"), ("tNO", "Tự ghi dòng thuế")),
        ["Rounding"] = new("Làm tròn tổng chứng từ.", "", Sdk, ("tYES", "Có làm tròn"), ("tNO", "Không làm tròn")),
    };

    /// <summary>Cột chọn sẵn khi lần đầu tạo template chứng từ bán / mua.</summary>
    private static readonly string[] PresetFields =
    [
        "CardCode", "DocDate", "DocDueDate", "NumAtCard", "Comments",
        Line + "ItemCode", Line + "Quantity", Line + "UnitPrice", Line + "WarehouseCode", Line + "VatGroup",
    ];

    /// <summary>
    /// Preset for stock receipts and issues: the date, the remark and item, quantity and warehouse
    /// per line. None of these five keys is in NotForInventory, so the preset offers no partner,
    /// due date or tax column.
    /// </summary>
    private static readonly string[] InventoryPresetFields =
    [
        "DocDate", "Comments", Line + "ItemCode", Line + "Quantity", Line + "WarehouseCode",
    ];

    /// <summary>Cột chọn sẵn của phiếu theo đối tác (header, mỗi dòng một phiếu).</summary>
    public static readonly string[] PaymentPresetFields =
    [
        "CardCode", "DocDate", "CashAccount", "CashSum", "TransferAccount", "TransferSum", "TransferDate",
        "TransferReference", "CounterReference", "Remarks",
    ];

    /// <summary>
    /// Preset for account-based payments. The header has date, payee name, cash and transfer
    /// accounts, transfer date and reference, and remarks. After them come the
    /// AccountPaymentCodeField column and each line's amount, description and tax group under the
    /// DocumentLines[0]. prefix. Unlike PaymentPresetFields it has no CardCode and no header sums.
    /// </summary>
    private static readonly string[] AccountPaymentPresetFields =
    [
        "DocDate", "CardName", "CashAccount", "TransferAccount", "TransferDate", "TransferReference", "Remarks",
        AccountPaymentCodeField, Line + "SumPaid", Line + "Decription", Line + "VatGroup",
    ];

    /// <summary>
    /// Journal preset: posting date, memo and reference on the header, then the JournalCodeField
    /// column and the debit, credit and memo of each line.
    /// </summary>
    private static readonly string[] JournalPresetFields =
    [
        "ReferenceDate", "Memo", "Reference", JournalCodeField, Line + "Debit", Line + "Credit", Line + "LineMemo",
    ];

    /// <summary>
    /// Quyền tạo mới của field chứng từ bán / mua / kho và phiếu theo đối tác, với tên gợi ý theo
    /// SAP B1. Field không có ở đây (trừ UDF) chưa được chọn trong template.
    /// </summary>
    private static List<FieldRule> DefaultRules()
    {
        // Rules are collected in the order of the Add calls below. The payment step reads this
        // list to skip duplicates, so the document header rules must be added before it.
        var rules = new List<FieldRule>();
        // Local helper that makes one FieldRule per pair, all with the same Scope and Writable
        // flag. Label is the name shown in the SAP B1 window.
        void Add(string scope, bool writable, params (string Property, string Label)[] fields) =>
            rules.AddRange(fields.Select(f => new FieldRule { Scope = scope, Property = f.Property, Writable = writable, Label = f.Label }));

        // Writable header fields of sales, purchase and inventory documents. Because they come
        // first, their labels win for properties that payments share. CardCode keeps
        // "Customer/Vendor Code" rather than PaymentLabels' "Code", and DocDate keeps "Posting
        // Date".
        Add("Header", true,
            ("DocType", "Type"), ("DocDate", "Posting Date"), ("DocDueDate", "Due Date"), ("TaxDate", "Document Date"),
            ("CardCode", "Customer/Vendor Code"), ("CardName", "Customer/Vendor Name"), ("NumAtCard", "Customer/Vendor Ref. No."),
            ("DocCurrency", "Currency"), ("DocRate", "Exchange Rate"), ("Comments", "Remarks"), ("JournalMemo", "Journal Remark"),
            ("PaymentGroupCode", "Payment Terms"), ("SalesPersonCode", "Sales/Buyer Employee"), ("DocumentsOwner", "Owner"),
            ("ContactPersonCode", "Contact Person"), ("TransportationCode", "Shipping Type"), ("Series", "Series"),
            ("ShipToCode", "Ship To"), ("PayToCode", "Bill To"), ("Address", "Bill To Address"), ("Address2", "Ship To Address"),
            ("Indicator", "Indicator"), ("FederalTaxID", "Federal Tax ID"), ("DiscountPercent", "Discount %"),
            ("Project", "Project"), ("ControlAccount", "Control Account"), ("BPL_IDAssignedToInvoice", "Branch"),
            ("OpeningRemarks", "Opening Remarks"), ("ClosingRemarks", "Closing Remarks"), ("Reference2", "Ref. 2"),
            ("DownPaymentPercentage", "DP %"), ("DownPaymentType", "Down Payment Type"), ("PriceMode", "Price Mode"),
            ("PaymentMethod", "Payment Method"), ("TrackingNumber", "Tracking No."), ("RequriedDate", "Required Date"),
            ("CancelDate", "Cancellation Date"), ("Rounding", "Rounding"), ("RoundingDiffAmount", "Rounding Amount"));
        // Adds each payment header field not already listed, labelled from PaymentLabels, or with
        // the property name itself if it has no label. ToArray runs before AddRange, so the check
        // only sees rules that existed before this call. As a result, DueDate, CashAccount,
        // CashSum and BPLID are added, while CardCode, DocDate and Reference2 are skipped. Every
        // PaymentFields key has a label, so the fallback is not reached with the current lists.
        Add("Header", true, PaymentFields.Where(p => rules.All(r => r.Property != p))
            .Select(p => (p, PaymentLabels.GetValueOrDefault(p, p))).ToArray());
        // Header fields recorded with Writable false: document and foreign currency totals, tax,
        // paid-to-date and manual numbering.
        Add("Header", false,
            ("DocTotal", "Total"), ("DocTotalFc", "Total (FC)"), ("VatSum", "Tax"), ("PaidToDate", "Paid to Date"),
            ("HandWritten", "Manual Numbering"));
        // Writable line fields with scope Lines, by bare property name. VatGroup and TaxCode share
        // the label "Tax Code", and UoMEntry and UoMCode share "UoM Code".
        Add("Lines", true,
            ("ItemCode", "Item No."), ("ItemDescription", "Item Description"), ("ItemDetails", "Item Details"),
            ("Quantity", "Quantity"), ("UnitPrice", "Unit Price"), ("Price", "Price after Discount"),
            ("PriceAfterVAT", "Gross Price"), ("DiscountPercent", "Discount %"), ("LineTotal", "Total (LC)"),
            ("Currency", "Currency"), ("Rate", "Rate"), ("WarehouseCode", "Whse"), ("AccountCode", "G/L Account"),
            ("VatGroup", "Tax Code"), ("TaxCode", "Tax Code"), ("ProjectCode", "Project"), ("CostingCode", "Distr. Rule 1"),
            ("CostingCode2", "Distr. Rule 2"), ("CostingCode3", "Distr. Rule 3"), ("CostingCode4", "Distr. Rule 4"),
            ("CostingCode5", "Distr. Rule 5"), ("UoMEntry", "UoM Code"), ("UoMCode", "UoM Code"), ("MeasureUnit", "UoM Name"),
            ("UnitsOfMeasurment", "Items per Unit"), ("UseBaseUnits", "Inventory UoM"), ("FreeText", "Free Text"),
            ("SalesPersonCode", "Sales Employee"), ("ShipDate", "Del. Date"), ("SupplierCatNum", "BP Catalog No."),
            ("BarCode", "Bar Code"), ("LocationCode", "Location"), ("ShipToCode", "Ship To"), ("CountryOrg", "Country of Origin"));
        // Line fields recorded with Writable false: open quantity and amount, tax amount and
        // percentage, and gross total.
        Add("Lines", false,
            ("RemainingOpenQuantity", "Open Qty"), ("TaxTotal", "Tax Amount"), ("GrossTotal", "Gross Total"),
            ("TaxPercentagePerRow", "Tax %"), ("OpenAmount", "Open Amount"));
        // No rule here names a journal field such as ReferenceDate or Memo, or an account-line
        // field such as SumPaid. Those fields appear only in their own sets and maps above.
        return rules;
    }
}
