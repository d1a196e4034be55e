/*
 * Describes SAP business partners for a workbook import and export layer. One shared instance
 * answers the base MasterDefinition overrides with table, key, lookup and naming metadata. It also
 * supplies the partner types, the OCRD field list, a hidden-field list and four list sheets that
 * join the partner sheet by a running number. The static lists are built once, in textual order,
 * and each override hands them out when called. Row hooks work on JSON: VirtualValue derives a
 * list row's default flag from the owning partner's default columns, StartNew writes the chosen
 * type into a new payload, and ObjectProblem returns a message when a stored code belongs to
 * another type. The remaining members build Vietnamese file names, guide text and example rows for
 * generated workbooks.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Đối tác (OCRD) và bốn danh sách đi cùng: địa chỉ (CRD1), người liên hệ (OCPR), ngân hàng (OCRB),
/// chi nhánh (CRD8). Đối tác là hồ sơ phức hợp — file Excel chia thành năm sheet, trong đó bốn sheet
/// danh sách nối vào sheet đối tác qua cột "Số thứ tự đối tác".
/// </summary>
public sealed class BusinessPartnerDefinition : MasterDefinition
{
    /// <summary>
    /// The one shared instance; the private constructor stops any other from being made. It is
    /// created before the static lists further down, because static initialisers run in textual
    /// order. This is harmless only because every override reads those lists when it is called, and
    /// this class's constructor body is empty.
    /// </summary>
    public static readonly BusinessPartnerDefinition Instance = new BusinessPartnerDefinition();

    // Các phần của sheet đối tác, theo tên trên cửa sổ của SAP.
    private const string Head = "Đầu cửa sổ";
    /// <summary>
    /// Section names passed as the fourth argument of each OCRD field in Fields and Hidden. They
    /// group the partner sheet's columns the way SAP's partner window groups them. The list sheets
    /// pass their own literal section names instead.
    /// </summary>
    private const string General = "Tab General";
    private const string PaymentTerms = "Tab Payment Terms";
    private const string Accounting = "Tab Accounting";
    private const string Remarks = "Tab Remarks";

    /// <summary>
    /// Private, so Instance stays the only object. Its empty body keeps the creation of Instance
    /// independent of the static lists, which are still unset at that moment.
    /// </summary>
    private BusinessPartnerDefinition()
    {
    }

    /// <summary>
    /// Entity and Route name this master data; Table and the key and name pairs point at OCRD. Each
    /// Property/Column pair below matches the first two arguments of the corresponding field, as
    /// CardCode/CardCode and CardName/CardName do.
    /// </summary>
    public override string Entity => "BusinessPartners";
    public override string Route => "business-partners";
    public override string ObjectCode => "2";
    public override string Table => "OCRD";
    public override string KeyProperty => "CardCode";
    public override string NameProperty => "CardName";
    public override string KeyColumn => "CardCode";
    public override string NameColumn => "CardName";
    /// <summary>
    /// Header of the numbering column that ties the four list sheets to the partner sheet.
    /// GuideLines and ExampleTitle quote this text, so renaming it also changes the instructions
    /// written into generated files.
    /// </summary>
    public override string ImportIdLabel => "Số thứ tự đối tác";
    public override string Noun => "đối tác";
    public override string FilePrefix => "DoiTac";
    /// <summary>
    /// Alternative header texts for the partner code column, given in both English and Vietnamese.
    /// </summary>
    public override string[] CodeTitles => new[] { "Code", "CardCode", "BP Code", "Mã", "Mã đối tác" };

    /// <summary>
    /// These are property names, not table columns: FederalTaxID here is the field whose column is
    /// LicTradNum. Each of the twelve named fields is marked ManualDefault: true in Fields.
    /// ActiveField comes from the base class.
    /// </summary>
    public override string[] PresetOrder => new[]
    {
        "CardName", "CardForeignName", "GroupCode", "Currency", "FederalTaxID", "Phone1", "Cellular",
        "EmailAddress", "PayTermsGrpCode", "PriceListNum", "SalesPersonCode", "DebitorAccount", ActiveField,
    };

    /// <summary>
    /// Lists four of the five tables this definition touches. CRD8, the branch sheet's table, is
    /// not among them.
    /// </summary>
    public override string[] UserTables => new[] { "OCRD", "CRD1", "OCPR", "OCRB" };
    public override string PropertiesQuery => "MdProperties";
    /// <summary>
    /// The group lookup and its property and column pair match the GroupCode field, whose Ref is
    /// also Groups.
    /// </summary>
    public override string GroupLookup => "Groups";
    public override string GroupProperty => "GroupCode";
    public override string GroupColumn => "GroupCode";
    /// <summary>
    /// CardType is both the property and the column that hold the partner type. StartNew writes it
    /// into new payloads and ObjectProblem reads it from stored partners.
    /// </summary>
    public override string TypeColumn => "CardType";
    public override string TypeProperty => "CardType";
    /// <summary>
    /// Look-alike matching goes by tax ID: the property FederalTaxID and its OCRD column
    /// LicTradNum, the same pair the FederalTaxID field declares.
    /// </summary>
    public override string LookAlikeProperty => "FederalTaxID";
    public override string LookAlikeColumn => "LicTradNum";

    /// <summary>
    /// Besides visible fields, this names Valid, Frozen and CreateDate, which exist only in Hidden.
    /// It also names CardType, the value ObjectProblem inspects on an existing partner.
    /// </summary>
    public override string[] KeyReadProperties =>
        new[] { "CardCode", "CardName", "CardType", "FederalTaxID", "GroupCode", "Valid", "Frozen", "CreateDate" };

    /// <summary>
    /// Both names are Ref values of list-sheet fields, States on the Addresses State field and
    /// Banks on the Bank Accounts BankCode field. No OCRD field uses either.
    /// </summary>
    public override string[] ContextLookups => new[] { "States", "Banks" };

    /// <summary>
    /// Each override returns the same static object on every call, so all callers share these lists
    /// and sheets.
    /// </summary>
    public override IReadOnlyList<MasterType> Types => PartnerTypes;
    public override IReadOnlyList<MasterField> MainFields => Fields;
    public override IReadOnlyList<MasterField> HiddenFields => Hidden;
    public override MasterSheet Main => MainSheet;
    public override IReadOnlyList<MasterSheet> ListSheets => Lists;
    /// <summary>
    /// Keys is declared with elements named Key and Order, but tuple element names play no part in
    /// conversion. Callers therefore see the same pairs as Property and Column: Property holds the
    /// internal key such as RowNum, and Column holds the order column such as LineNum.
    /// </summary>
    public override IReadOnlyDictionary<string, (string Property, string Column)> InternalKeys => Keys;

    // ===== Loại đối tác: BP_TypesEnum (cCustomer/cSupplier/cLid).

    private static readonly IReadOnlyList<MasterType> PartnerTypes = new[]
    {
        new MasterType("C", "cCustomer", "Khách hàng", "Customer", "khách hàng", "C", "C"),
        new MasterType("S", "cSupplier", "Nhà cung cấp", "Vendor", "nhà cung cấp", "S", "S"),
        new MasterType("L", "cLid", "Lead", "Lead", "lead", "C", "L"),
    };

    // ===== Trường của OCRD ========================================================================

    private static readonly IReadOnlyList<MasterField> Fields = new[]
    {
        new MasterField("CardCode", "CardCode", "Code", Head, MasterKind.Text,
            "Mã đối tác. Thêm mới theo series của SAP thì không có cột này: SAP cấp mã khi ghi.", ManualDefault: true),
        new MasterField("CardName", "CardName", "Name", Head, MasterKind.Text,
            "Tên đối tác. Bắt buộc khi thêm mới.", Required: true, ManualDefault: true),
        new MasterField("CardForeignName", "CardFName", "Foreign Name", Head, MasterKind.Text,
            "Tên nước ngoài (tên tiếng Anh) của đối tác.", ManualOnly: true, ManualDefault: true),
        new MasterField("GroupCode", "GroupCode", "Group", Head, MasterKind.IntegerLookup,
            "Nhóm đối tác. Danh sách chỉ có nhóm của loại đối tác đã chọn (lead dùng nhóm khách hàng).",
            Ref: "Groups", ManualDefault: true),
        new MasterField("Currency", "Currency", "Currency", Head, MasterKind.Lookup,
            "Loại tiền của đối tác; \"##\" là mọi loại tiền.", Ref: "Currencies", ManualDefault: true),
        new MasterField("FederalTaxID", "LicTradNum", "Federal Tax ID", Head, MasterKind.Text,
            "Mã số thuế.", ManualOnly: true, ManualDefault: true),

        new MasterField("Phone1", "Phone1", "Tel 1", General, MasterKind.Text, "Điện thoại 1.", ManualOnly: true, ManualDefault: true),
        new MasterField("Phone2", "Phone2", "Tel 2", General, MasterKind.Text, "Điện thoại 2.", ManualOnly: true, ManualDefault: false),
        new MasterField("Cellular", "Cellular", "Mobile Phone", General, MasterKind.Text, "Điện thoại di động.", ManualOnly: true, ManualDefault: true),
        new MasterField("Fax", "Fax", "Fax", General, MasterKind.Text, "Số fax.", ManualOnly: true, ManualDefault: false),
        new MasterField("EmailAddress", "E_Mail", "E-Mail", General, MasterKind.Text, "Địa chỉ email.", ManualOnly: true, ManualDefault: true),
        new MasterField("Website", "IntrntSite", "Web Site", General, MasterKind.Text, "Trang web.", ManualOnly: true, ManualDefault: false),
        new MasterField("ShippingType", "ShipType", "Shipping Type", General, MasterKind.IntegerLookup,
            "Hình thức vận chuyển mặc định.", Ref: "ShippingTypes", ManualDefault: false),
        new MasterField("Indicator", "Indicator", "Factoring Indicator", General, MasterKind.Lookup,
            "Mã factoring của đối tác (danh mục Factoring Indicators).", Ref: "FactoringIndicators",
            ManualOnly: true, ManualDefault: false),
        new MasterField("ProjectCode", "ProjectCod", "BP Project", General, MasterKind.Lookup,
            "Dự án mặc định của đối tác.", Ref: "Projects", ManualOnly: true, ManualDefault: false),
        new MasterField("Industry", "IndustryC", "Industry", General, MasterKind.IntegerLookup,
            "Ngành nghề.", Ref: "Industries", ManualDefault: false),
        new MasterField("CompanyPrivate", "CmpPrivate", "Business Partner Type", General, MasterKind.Enum,
            "Công ty, cá nhân, cơ quan nhà nước hay nhân viên.", ManualDefault: false,
            Options: new[]
            {
                new MasterOption("cCompany", "C", "Company"),
                new MasterOption("cPrivate", "I", "Private"),
                new MasterOption("cGovernment", "G", "Government"),
                new MasterOption("cEmployee", "E", "Employee"),
            }),
        new MasterField("AliasName", "AliasName", "Alias Name", General, MasterKind.Text, "Tên gọi khác.",
            ManualOnly: true, ManualDefault: false),
        new MasterField("AdditionalID", "AddID", "ID No. 2", General, MasterKind.Text,
            "Mã định danh thứ hai.", ManualOnly: true, ManualDefault: false),
        new MasterField("UnifiedFederalTaxID", "VatIdUnCmp", "Unified Federal Tax ID", General, MasterKind.Text,
            "Mã số thuế hợp nhất.", ManualOnly: true, ManualDefault: false),
        new MasterField("Notes", "Notes", "General - Remarks", General, MasterKind.Text,
            "Ghi chú ở tab General (ô Remarks).", ManualOnly: true, ManualDefault: false),
        new MasterField("SalesPersonCode", "SlpCode", "Sales Employee", General, MasterKind.IntegerLookup,
            "Nhân viên bán hàng phụ trách (cửa sổ nhà cung cấp gọi là Buyer).", Ref: "SalesPersons",
            LabelVariant: "Buyer", ManualDefault: true),
        new MasterField("ChannelBP", "ChannlBP", "BP Channel Code", General, MasterKind.Text,
            "Mã đối tác kênh phân phối.", ManualOnly: true, ManualDefault: false),
        new MasterField("DefaultTechnician", "DfTcnician", "Technician", General, MasterKind.IntegerLookup,
            "Kỹ thuật viên mặc định.", Ref: "Employees", ManualDefault: false),
        new MasterField("Territory", "Territory", "Territory", General, MasterKind.IntegerLookup,
            "Vùng / khu vực.", Ref: "Territories", ManualDefault: false),
        new MasterField("LanguageCode", "LangCode", "Language", General, MasterKind.IntegerLookup,
            "Ngôn ngữ in chứng từ cho đối tác.", Ref: "Languages", ManualDefault: false),
        new MasterField("Active", "", "Active", General, MasterKind.YesNo,
            "Đối tác đang dùng (Yes) hay ngừng dùng (No, SAP gọi là Inactive).",
            Options: YesNo, ManualDefault: true),
        new MasterField("ValidFrom", "validFrom", "Active - From", General, MasterKind.Date,
            "Ngày bắt đầu dùng (SAP: Advanced → Active From).", ManualOnly: true, ManualDefault: false),
        new MasterField("ValidTo", "validTo", "Active - To", General, MasterKind.Date,
            "Ngày hết dùng (SAP: Advanced → Active To).", ManualOnly: true, ManualDefault: false),
        new MasterField("ValidRemarks", "ValidComm", "Active - Remarks", General, MasterKind.Text,
            "Ghi chú khoảng thời gian dùng.", ManualOnly: true, ManualDefault: false),
        new MasterField("FrozenFrom", "frozenFrom", "Inactive - From", General, MasterKind.Date,
            "Ngày bắt đầu ngừng dùng (SAP: Advanced → Inactive From).", ManualOnly: true, ManualDefault: false),
        new MasterField("FrozenTo", "frozenTo", "Inactive - To", General, MasterKind.Date,
            "Ngày kết thúc ngừng dùng (SAP: Advanced → Inactive To).", ManualOnly: true, ManualDefault: false),
        new MasterField("FrozenRemarks", "FrozenComm", "Inactive - Remarks", General, MasterKind.Text,
            "Ghi chú khoảng thời gian ngừng dùng.", ManualOnly: true, ManualDefault: false),
        new MasterField("LinkedBusinessPartner", "ConnBP", "Connected Vendor", General, MasterKind.Text,
            "Mã đối tác liên kết: khách hàng nối với nhà cung cấp và ngược lại. Đối tác phải có trong "
                + "SAP.",
            Ref: "Partner:other", ManualOnly: true, ManualDefault: false, LabelVariant: "Connected Customer"),
        new MasterField("GlobalLocationNumber", "GlblLocNum", "GLN", General, MasterKind.Text,
            "Mã định vị toàn cầu (GLN).", ManualOnly: true, ManualDefault: false),

        new MasterField("PayTermsGrpCode", "GroupNum", "Payment Terms", PaymentTerms, MasterKind.IntegerLookup,
            "Điều khoản thanh toán.", Ref: "PaymentTerms", ManualDefault: true),
        new MasterField("IntrestRatePercent", "IntrstRate", "Interest on Arrears %", PaymentTerms, MasterKind.Number,
            "Lãi phạt trả chậm (%).", ManualDefault: false),
        new MasterField("PriceListNum", "ListNum", "Price List", PaymentTerms, MasterKind.IntegerLookup,
            "Bảng giá dùng cho đối tác.", Ref: "PriceLists", ManualDefault: true),
        new MasterField("DiscountPercent", "Discount", "Total Discount %", PaymentTerms, MasterKind.Number,
            "Chiết khấu tổng (%).", ManualDefault: false),
        new MasterField("CreditLimit", "CreditLine", "Credit Limit", PaymentTerms, MasterKind.Number,
            "Hạn mức tín dụng.", ManualDefault: false),
        new MasterField("MaxCommitment", "DebtLine", "Commitment Limit", PaymentTerms, MasterKind.Number,
            "Hạn mức cam kết.", ManualDefault: false),
        new MasterField("DunningTerm", "DunTerm", "Dunning Term", PaymentTerms, MasterKind.Text,
            "Mã điều khoản nhắc nợ.", ManualOnly: true, ManualDefault: false),
        new MasterField("Priority", "Priority", "Priority", PaymentTerms, MasterKind.Integer,
            "Mức ưu tiên của đối tác.", ManualDefault: false),

        new MasterField("FatherCard", "FatherCard", "Consolidating BP", Accounting, MasterKind.Text,
            "Mã đối tác hợp nhất (công ty mẹ) dùng để gộp công nợ / giao hàng; cùng loại đối tác, có "
                + "trong SAP hoặc trong file.", Ref: "Partner:same", ManualOnly: true, ManualDefault: false),
        new MasterField("FatherType", "FatherType", "Payment / Delivery Consolidation", Accounting, MasterKind.Enum,
            "Gộp theo thanh toán hay theo giao hàng với đối tác hợp nhất.",
            ManualDefault: false,
            Options: new[]
            {
                new MasterOption("cPayments_sum", "P", "Payment Consolidation"),
                new MasterOption("cDelivery_sum", "D", "Delivery Consolidation"),
            }),
        new MasterField("DebitorAccount", "DebPayAcct", "Accounts Receivable", Accounting, MasterKind.Lookup,
            "Tài khoản công nợ của đối tác (cửa sổ nhà cung cấp gọi là Accounts Payable). Chỉ tài "
                + "khoản có cờ Control Account.", Ref: "ControlAccounts",
            LabelVariant: "Accounts Payable", ManualDefault: true),
        new MasterField("DownPaymentClearAct", "DpmClear", "Down Payment Clearing Account", Accounting, MasterKind.Lookup,
            "Tài khoản cấn trừ tiền trả trước.", Ref: "Accounts", ManualOnly: true, ManualDefault: false),
        new MasterField("DownPaymentInterimAccount", "DpmIntAct", "Down Payment Interim Account", Accounting, MasterKind.Lookup,
            "Tài khoản trung gian tiền trả trước.", Ref: "Accounts", ManualOnly: true, ManualDefault: false),
        new MasterField("PlanningGroup", "PlngGroup", "Planning Group", Accounting, MasterKind.Text,
            "Nhóm kế hoạch dòng tiền.", ManualOnly: true, ManualDefault: false),
        new MasterField("Affiliate", "Affiliate", "Affiliate", Accounting, MasterKind.YesNo,
            "Đối tác là công ty liên kết.", Options: YesNo, ManualDefault: false),
        new MasterField("VatLiable", "VatStatus", "Tax Status", Accounting, MasterKind.Enum,
            "Tình trạng chịu thuế.", ManualDefault: false,
            Options: new[]
            {
                new MasterOption("vLiable", "Y", "Liable"),
                new MasterOption("vExempted", "N", "Exempted"),
                new MasterOption("vEC", "E", "EU"),
            }),
        new MasterField("VatGroup", "ECVatGroup", "Tax Group", Accounting, MasterKind.Lookup,
            "Nhóm thuế mặc định của đối tác.", Ref: "VatGroups", ManualOnly: true, ManualDefault: false),

        new MasterField("FreeText", "Free_Text", "Remarks", Remarks, MasterKind.Text,
            "Ghi chú ở tab Remarks.", ManualOnly: true, ManualDefault: false),
    };

    // Cột phụ — không hiện trên file.
    private static readonly IReadOnlyList<MasterField> Hidden = new[]
    {
        new MasterField("CardType", "CardType", "Type", Head, MasterKind.Enum, "", ManualOnly: true, ManualDefault: false,
            Options: PartnerTypes.Select(t => new MasterOption(t.Value, t.Code, t.Sap)).ToList()),
        new MasterField("Series", "Series", "Series", Head, MasterKind.Integer, "", ManualOnly: true, ManualDefault: false),
        new MasterField("Valid", "validFor", "Active", General, MasterKind.YesNo, "", ManualOnly: true, ManualDefault: false,
            Options: YesNo),
        new MasterField("Frozen", "frozenFor", "Inactive", General, MasterKind.YesNo, "", ManualOnly: true, ManualDefault: false,
            Options: YesNo),
        new MasterField("BilltoDefault", "BillToDef", "Bill To Default", Head, MasterKind.Text, "", ManualOnly: true, ManualDefault: false),
        new MasterField("ShipToDefault", "ShipToDef", "Ship To Default", Head, MasterKind.Text, "", ManualOnly: true, ManualDefault: false),
        new MasterField("ContactPerson", "CntctPrsn", "Contact Person", General, MasterKind.Text, "", ManualOnly: true, ManualDefault: false),
        new MasterField("DefaultBankCode", "BankCode", "Bank Code", PaymentTerms, MasterKind.Text, "", ManualOnly: true, ManualDefault: false),
        new MasterField("DefaultAccount", "DflAccount", "Account", PaymentTerms, MasterKind.Text, "", ManualOnly: true, ManualDefault: false),
        new MasterField("DefaultBranch", "DflBranch", "Branch", PaymentTerms, MasterKind.Text, "", ManualOnly: true, ManualDefault: false),
        new MasterField("BankCountry", "BankCountr", "Bank Country/Region", PaymentTerms, MasterKind.Text, "", ManualOnly: true, ManualDefault: false),
        new MasterField("CreateDate", "CreateDate", "Creation Date", Head, MasterKind.Date, "", ManualOnly: true, ManualDefault: false),
    };

    /// <summary>
    /// Shared by AddressType on Addresses and ConnectedAddressType on Contacts. It must stay above
    /// both sheets, because static initialisers run top-down and a later declaration would hand
    /// them null. VirtualValue and RowTitle compare against the first part, bo_ShipTo, so JSON rows
    /// carry that form; B/S and Bill To/Ship To are the other two parts of each option.
    /// </summary>
    private static readonly MasterOption[] AddressTypes =
    {
        new MasterOption("bo_BillTo", "B", "Bill To"),
        new MasterOption("bo_ShipTo", "S", "Ship To"),
    };

    /// <summary>
    /// Partner sheet built from Fields. Its second argument is empty, which is the value the ""
    /// cases in ExampleTitle, ExampleRowsOf and ExampleValue match on sheet.Collection. It has no
    /// key properties, and it has null where the list sheets give their internal key column.
    /// </summary>
    private static readonly MasterSheet MainSheet = new MasterSheet("Business Partners", "", "OCRD",
        Array.Empty<string>(), null, "CardCode", Fields, "đối tác", true);

    // ===== Danh sách trong hồ sơ ==================================================================

    public static readonly MasterSheet Addresses = new MasterSheet(
        "Addresses", "BPAddresses", "CRD1", new[] { "AddressType", "AddressName" }, "RowNum", "CardCode",
        new[]
        {
            new MasterField("AddressType", "AdresType", "Bill To / Ship To", "Địa chỉ", MasterKind.Enum,
                "Địa chỉ xuất hóa đơn (Bill To) hay giao hàng (Ship To).", Options: AddressTypes,
                Required: true, ManualDefault: true),
            new MasterField("AddressName", "Address", "Address ID", "Địa chỉ", MasterKind.Text,
                "Tên của địa chỉ, không trùng trong cùng loại của một đối tác. Dùng để nhận ra địa chỉ "
                + "khi sửa.", Required: true, ManualDefault: true),
            new MasterField("AddressName2", "Address2", "Address Name 2", "Địa chỉ", MasterKind.Text,
                "Dòng tên địa chỉ thứ hai.", ManualOnly: true, ManualDefault: false),
            new MasterField("AddressName3", "Address3", "Address Name 3", "Địa chỉ", MasterKind.Text,
                "Dòng tên địa chỉ thứ ba.", ManualOnly: true, ManualDefault: false),
            new MasterField("Street", "Street", "Street / PO Box", "Địa chỉ", MasterKind.Text, "Số nhà, đường.",
                ManualOnly: true, ManualDefault: true),
            new MasterField("StreetNo", "StreetNo", "Street No.", "Địa chỉ", MasterKind.Text,
                "Số nhà.", ManualOnly: true, ManualDefault: false),
            new MasterField("Block", "Block", "Block", "Địa chỉ", MasterKind.Text,
                "Phường / xã.", ManualOnly: true, ManualDefault: false),
            new MasterField("BuildingFloorRoom", "Building", "Building/Floor/Room", "Địa chỉ", MasterKind.Text,
                "Tòa nhà, tầng, phòng.", ManualOnly: true, ManualDefault: false),
            new MasterField("City", "City", "City", "Địa chỉ", MasterKind.Text, "Tỉnh / thành phố.",
                ManualOnly: true, ManualDefault: true),
            new MasterField("ZipCode", "ZipCode", "Zip Code", "Địa chỉ", MasterKind.Text,
                "Mã bưu chính.", ManualOnly: true, ManualDefault: false),
            new MasterField("County", "County", "County", "Địa chỉ", MasterKind.Text, "Quận / huyện.",
                ManualOnly: true, ManualDefault: true),
            new MasterField("State", "State", "State", "Địa chỉ", MasterKind.Lookup,
                "Bang / tỉnh theo danh mục của SAP (thuộc Country/Region).", Ref: "States",
                ManualOnly: true, ManualDefault: false),
            new MasterField("Country", "Country", "Country/Region", "Địa chỉ", MasterKind.Lookup,
                "Quốc gia.", Ref: "Countries", ManualOnly: true, ManualDefault: true),
            new MasterField("TypeOfAddress", "AddrType", "Address Type", "Địa chỉ", MasterKind.Text,
                "Kiểu địa chỉ (ô Address Type của SAP, ví dụ Street).", ManualOnly: true,
                ManualDefault: false),
            new MasterField("TaxCode", "TaxCode", "Tax Code", "Địa chỉ", MasterKind.Text,
                "Mã thuế của địa chỉ (Sales Tax).", ManualOnly: true, ManualDefault: false),
            new MasterField("GlobalLocationNumber", "GlblLocNum", "GLN", "Địa chỉ", MasterKind.Text,
                "Mã định vị toàn cầu của địa chỉ.", ManualOnly: true, ManualDefault: false),
            new MasterField(DefaultField, "", "Set as Default", "Địa chỉ", MasterKind.YesNo,
                "Yes: địa chỉ mặc định của loại này (Bill To / Ship To) cho đối tác.",
                Options: YesNo, ManualDefault: true),
        }, "địa chỉ", true);

    /// <summary>
    /// Keyed by Name alone, the fourth argument, which GuideLines gives as the rule for matching
    /// contacts when editing. A partner's contact names therefore must differ. The internal key
    /// InternalCode and the order column CntctCode appear again in Keys and OrderColumns.
    /// </summary>
    public static readonly MasterSheet Contacts = new MasterSheet(
        "Contact Persons", "ContactEmployees", "OCPR", new[] { "Name" }, "InternalCode", "CardCode",
        new[]
        {
            new MasterField("Name", "Name", "Contact ID", "Người liên hệ", MasterKind.Text,
                "Tên người liên hệ, không trùng trong một đối tác. Dùng để nhận ra người liên hệ khi sửa.",
                Required: true, ManualDefault: true),
            new MasterField("FirstName", "FirstName", "First Name", "Người liên hệ", MasterKind.Text,
                "Tên.", ManualOnly: true, ManualDefault: false),
            new MasterField("MiddleName", "MiddleName", "Middle Name", "Người liên hệ", MasterKind.Text,
                "Tên đệm.", ManualOnly: true, ManualDefault: false),
            new MasterField("LastName", "LastName", "Last Name", "Người liên hệ", MasterKind.Text,
                "Họ.", ManualOnly: true, ManualDefault: false),
            new MasterField("Title", "Title", "Title", "Người liên hệ", MasterKind.Text,
                "Danh xưng (Ông, Bà…).", ManualOnly: true, ManualDefault: false),
            new MasterField("Position", "Position", "Position", "Người liên hệ", MasterKind.Text,
                "Chức vụ.", ManualOnly: true, ManualDefault: true),
            new MasterField("Address", "Address", "Address", "Người liên hệ", MasterKind.Text,
                "Địa chỉ của người liên hệ.", ManualOnly: true, ManualDefault: false),
            new MasterField("Phone1", "Tel1", "Telephone 1", "Người liên hệ", MasterKind.Text,
                "Điện thoại 1.", ManualOnly: true, ManualDefault: false),
            new MasterField("Phone2", "Tel2", "Telephone 2", "Người liên hệ", MasterKind.Text,
                "Điện thoại 2.", ManualOnly: true, ManualDefault: false),
            new MasterField("MobilePhone", "Cellolar", "Mobile Phone", "Người liên hệ", MasterKind.Text,
                "Điện thoại di động.", ManualOnly: true, ManualDefault: true),
            new MasterField("Fax", "Fax", "Fax", "Người liên hệ", MasterKind.Text, "Số fax.",
                ManualOnly: true, ManualDefault: false),
            new MasterField("E_Mail", "E_MailL", "E-Mail", "Người liên hệ", MasterKind.Text, "Email.",
                ManualOnly: true, ManualDefault: true),
            new MasterField("EmailGroupCode", "EmlGrpCode", "E-Mail Group", "Người liên hệ", MasterKind.Lookup,
                "Nhóm email của người liên hệ.", Ref: "EmailGroups", ManualOnly: true, ManualDefault: false),
            new MasterField("Pager", "Pager", "Pager", "Người liên hệ", MasterKind.Text, "Số máy nhắn tin.",
                ManualOnly: true, ManualDefault: false),
            new MasterField("Remarks1", "Notes1", "Remarks 1", "Người liên hệ", MasterKind.Text, "Ghi chú 1.",
                ManualOnly: true, ManualDefault: false),
            new MasterField("Remarks2", "Notes2", "Remarks 2", "Người liên hệ", MasterKind.Text, "Ghi chú 2.",
                ManualOnly: true, ManualDefault: false),
            new MasterField("DateOfBirth", "BirthDate", "Date of Birth", "Người liên hệ", MasterKind.Date,
                "Ngày sinh.", ManualOnly: true, ManualDefault: false),
            new MasterField("Gender", "Gender", "Gender", "Người liên hệ", MasterKind.Enum, "Giới tính.",
                ManualDefault: false,
                Options: new[]
                {
                    new MasterOption("gt_Male", "M", "Male"),
                    new MasterOption("gt_Female", "F", "Female"),
                    new MasterOption("gt_Undefined", "E", "Not Specified"),
                }),
            new MasterField("Profession", "Profession", "Profession", "Người liên hệ", MasterKind.Text,
                "Nghề nghiệp.", ManualOnly: true, ManualDefault: false),
            new MasterField("CityOfBirth", "BirthCity", "City of Birth", "Người liên hệ", MasterKind.Text,
                "Nơi sinh.", ManualOnly: true, ManualDefault: false),
            new MasterField("ConnectedAddressName", "CnnectAddr", "Connected Address", "Người liên hệ", MasterKind.Text,
                "Address ID của địa chỉ (của cùng đối tác) gắn với người liên hệ.",
                ManualOnly: true, ManualDefault: false),
            new MasterField("ConnectedAddressType", "CnAddrType", "Connected Address - Bill To / Ship To",
                "Người liên hệ", MasterKind.Enum,
                "Địa chỉ gắn với người liên hệ là Bill To hay Ship To.", Options: AddressTypes,
                ManualDefault: false),
            new MasterField("Active", "Active", "Active", "Người liên hệ", MasterKind.YesNo,
                "Người liên hệ còn dùng.", Options: YesNo, ManualDefault: false),
            new MasterField(DefaultField, "", "Set as Default", "Người liên hệ", MasterKind.YesNo,
                "Yes: người liên hệ mặc định của đối tác.", Options: YesNo, ManualDefault: true),
        }, "người liên hệ", true);

    /// <summary>
    /// Keyed by BankCode plus AccountNo. LeadProperties puts Country in front of these two for this
    /// sheet only, giving Country, BankCode, AccountNo. VirtualValue also checks the partner's
    /// DefaultBankCode for rows of this sheet.
    /// </summary>
    public static readonly MasterSheet BankAccounts = new MasterSheet(
        "Bank Accounts", "BPBankAccounts", "OCRB", new[] { "BankCode", "AccountNo" }, "InternalKey", "CardCode",
        new[]
        {
            new MasterField("Country", "Country", "Bank Country/Region", "Ngân hàng", MasterKind.Lookup,
                "Quốc gia của ngân hàng.", Ref: "Countries", ManualDefault: true),
            new MasterField("BankCode", "BankCode", "Bank Code", "Ngân hàng", MasterKind.Lookup,
                "Ngân hàng theo danh mục Banks của SAP.", Ref: "Banks", Required: true, ManualDefault: true),
            new MasterField("AccountNo", "Account", "Account No.", "Ngân hàng", MasterKind.Text,
                "Số tài khoản. Cùng Bank Code dùng để nhận ra tài khoản khi sửa.", Required: true, ManualDefault: true),
            new MasterField("AccountName", "AcctName", "Bank Account Name", "Ngân hàng", MasterKind.Text,
                "Tên chủ tài khoản.", ManualOnly: true, ManualDefault: true),
            new MasterField("Branch", "Branch", "Branch", "Ngân hàng", MasterKind.Text, "Chi nhánh ngân hàng.",
                ManualOnly: true, ManualDefault: true),
            new MasterField("IBAN", "IBAN", "IBAN", "Ngân hàng", MasterKind.Text, "Số IBAN.",
                ManualOnly: true, ManualDefault: false),
            new MasterField("BICSwiftCode", "SwiftNum", "BIC/SWIFT Code", "Ngân hàng", MasterKind.Text,
                "Mã SWIFT.", ManualOnly: true, ManualDefault: false),
            new MasterField("ControlKey", "ControlKey", "Ctrl Int. ID", "Ngân hàng", MasterKind.Text,
                "Mã kiểm tra nội bộ.", ManualOnly: true, ManualDefault: false),
            new MasterField("Street", "Street", "Street", "Ngân hàng", MasterKind.Text,
                "Địa chỉ ngân hàng: đường.", ManualOnly: true, ManualDefault: false),
            new MasterField("City", "City", "City", "Ngân hàng", MasterKind.Text,
                "Địa chỉ ngân hàng: thành phố.", ManualOnly: true, ManualDefault: false),
            new MasterField("ZipCode", "ZipCode", "Zip Code", "Ngân hàng", MasterKind.Text,
                "Địa chỉ ngân hàng: mã bưu chính.", ManualOnly: true, ManualDefault: false),
            new MasterField(DefaultField, "", "Set as Default", "Ngân hàng", MasterKind.YesNo,
                "Yes: tài khoản ngân hàng mặc định của đối tác.", Options: YesNo, ManualDefault: true),
        }, "tài khoản ngân hàng", true);

    /// <summary>
    /// Branch rows are keyed by BPLID alone and have a null internal key, so Keys has no entry for
    /// BPBranchAssignment. OrderColumns reaches this sheet through its default arm, which orders by
    /// BPLId.
    /// </summary>
    public static readonly MasterSheet Branches = new MasterSheet(
        "Branch Assignment", "BPBranchAssignment", "CRD8", new[] { "BPLID" }, null, "CardCode",
        new[]
        {
            new MasterField("BPLID", "BPLId", "Branch", "Chi nhánh", MasterKind.IntegerLookup,
                "Chi nhánh được dùng đối tác này.", Ref: "Branches", Required: true, ManualDefault: true),
            new MasterField("DisabledForBP", "DisabledBP", "Inactive", "Chi nhánh", MasterKind.YesNo,
                "Yes: tạm ngừng dùng đối tác ở chi nhánh này.", Options: YesNo, ManualDefault: false),
        }, "chi nhánh", true);

    /// <summary>
    /// The four list sheets, in the order ListSheets reports them. All four are initialised above
    /// this line, so none is null here.
    /// </summary>
    private static readonly IReadOnlyList<MasterSheet> Lists = new[] { Addresses, Contacts, BankAccounts, Branches };

    // Cột khóa gốc + cột thứ tự API của từng collection.
    private static readonly IReadOnlyDictionary<string, (string Key, string Order)> Keys =
        new Dictionary<string, (string Key, string Order)>(StringComparer.Ordinal)
        {
            // Each entry pairs a collection's internal key, as given to its MasterSheet, with the
            // column OrderColumns sorts by. Addresses key on RowNum but order by LineNum. The
            // Ordinal comparer means collection names must match in case exactly.
            ["BPAddresses"] = ("RowNum", "LineNum"),
            ["ContactEmployees"] = ("InternalCode", "CntctCode"),
            ["BPBankAccounts"] = ("InternalKey", "AbsEntry"),
        };

    // ===== Hành vi riêng của loại đối tác ==========================================================

    public override string[] LeadProperties(MasterSheet sheet) =>
        sheet == BankAccounts
            ? new[] { "Country" }.Concat(sheet.KeyProperties).ToArray()
            : sheet.KeyProperties;

    /// <summary>
    /// Sort columns per collection. Addresses sort by AdresType and then LineNum, so Bill To and
    /// Ship To rows stay grouped; contacts sort by CntctCode and bank accounts by AbsEntry. Every
    /// other collection, the branch sheet included, falls to BPLId.
    /// </summary>
    public override IEnumerable<string> OrderColumns(MasterSheet sheet) => sheet.Collection switch
    {
        "BPAddresses" => new[] { "AdresType", "LineNum" },
        "ContactEmployees" => new[] { "CntctCode" },
        "BPBankAccounts" => new[] { "AbsEntry" },
        _ => new[] { "BPLId" },
    };

    // Dòng nào trùng giá trị mặc định trên đầu cửa sổ là dòng mặc định (tYES), mọi dòng khác tNO.
    public override string? VirtualValue(JsonElement source, MasterSheet sheet, MasterField field, JsonElement owner)
    {
        // Only the inherited DefaultField column (Set as Default) is derived here; every other
        // field gets null.
        if (field.Property != DefaultField) return null;
        // Picks the partner column that holds the default and this row's value that must equal it.
        // Example: a row with AddressType bo_ShipTo and AddressName Kho uses slot ShipToDefault
        // and target Kho. Any other address type, an empty one included, uses BilltoDefault.
        // Contacts compare Name with ContactPerson, and bank rows compare AccountNo with
        // DefaultAccount.
        var (slot, target) = sheet.Collection switch
        {
            "BPAddresses" => (Filled(source, "AddressType") == "bo_ShipTo" ? "ShipToDefault" : "BilltoDefault",
                Filled(source, "AddressName")),
            "ContactEmployees" => ("ContactPerson", Filled(source, "Name")),
            "BPBankAccounts" => ("DefaultAccount", Filled(source, "AccountNo")),
            _ => ("", null),
        };
        // Branch rows and any other collection have no default column on the partner, so no value
        // is derived for them.
        if (slot is "") return null;
        // Reads the partner's stored default, for example ContactPerson. Blank or whitespace-only
        // text comes back as null, which leads to tNO below.
        var value = Filled(owner, slot);
        // A bank account is identified by BankCode plus AccountNo, so the partner's default bank
        // code is checked as well. Example: with DefaultBankCode X and DefaultAccount 123, a row
        // with BankCode Y and AccountNo 123 gives tNO. If DefaultBankCode is blank, the account
        // number alone decides.
        if (sheet.Collection == "BPBankAccounts")
        {
            var code = Filled(owner, "DefaultBankCode");
            // A differing default bank code returns tNO at once, before account numbers are
            // compared.
            if (code != null && code != Filled(source, "BankCode")) return "tNO";
        }
        // Returns tYES only when both sides are non-blank and equal under ordinal, case-sensitive
        // comparison of the untrimmed text. Two blank values give tNO, not tYES.
        return value != null && target != null && value == target ? "tYES" : "tNO";
    }

    /// <summary>
    /// Writes the chosen type's value, such as cSupplier, into a new partner payload. The type thus
    /// comes from the screen choice, as GuideLines tells users, not from a file column.
    /// </summary>
    public override void StartNew(JsonObject payload, MasterType type) =>
        payload["CardType"] = type.Value;

    /// <summary>
    /// Returns null when the stored partner has no type or the same type as the one being worked
    /// on; otherwise it returns a Vietnamese message naming both types. Example: stored CardType
    /// cSupplier while editing customers yields that the code is a nhà cung cấp while you are
    /// editing khách hàng, plus a hint to move the partner to the supplier file.
    /// </summary>
    public override string? ObjectProblem(JsonElement existing, MasterType type, string mode, string code)
    {
        var current = Text(existing, "CardType");
        if (current.Length == 0 || current == type.Value) return null;
        // TypeOfValue maps the stored value back to a type. When nothing matches, the message
        // falls back to the raw stored value and to a generic phrase for the file.
        var other = TypeOfValue(current);
        // Any mode other than add or edit gets a neutral verb.
        var action = mode switch { "add" => "thêm", "edit" => "sửa", _ => "làm với" };
        return $"mã \"{code}\" là {other?.Noun ?? current}; bạn đang {action} {type.Noun}. "
            + $"Tách đối tác này sang file {other?.Noun ?? "của loại đó"}.";
    }

    /// <summary>
    /// Returns the property's text when it has at least one non-whitespace character, otherwise
    /// null; null text also fails the pattern. The returned string is not trimmed, so " Kho" and
    /// "Kho" stay different in later comparisons.
    /// </summary>
    internal static string? Filled(JsonElement element, string property) =>
        Text(element, property) is { Length: > 0 } value && value.Trim().Length > 0 ? value : null;

    /// <summary>
    /// Builds a short label for one list row from the value callback. Examples: Ship To "Kho" for a
    /// bo_ShipTo address, where any other type reads as Bill To, and tài khoản X · 123 for a bank
    /// account. Branch rows show the text listText returns for the Branches lookup and the row's
    /// BPLID.
    /// </summary>
    public override string RowTitle(MasterSheet sheet, Func<string, string> value, Func<string, string, string> listText) =>
        sheet.Collection switch
        {
            "BPAddresses" => (value("AddressType") == "bo_ShipTo" ? "Ship To" : "Bill To")
                + " \"" + value("AddressName") + "\"",
            "ContactEmployees" => "người liên hệ \"" + value("Name") + "\"",
            "BPBankAccounts" => "tài khoản " + value("BankCode") + " · " + value("AccountNo"),
            _ => "chi nhánh " + listText("Branches", value("BPLID")),
        };

    /// <summary>
    /// Extra properties shown next to RowTitle for each kind of row; branch rows, and any other
    /// collection, have none.
    /// </summary>
    public override string[] RowDetailProperties(MasterSheet sheet) =>
        sheet.Collection switch
        {
            "BPAddresses" => new[] { "Street", "Block", "County", "City" },
            "ContactEmployees" => new[] { "Position", "MobilePhone", "E_Mail" },
            "BPBankAccounts" => new[] { "AccountName", "Branch" },
            _ => Array.Empty<string>(),
        };

    /// <summary>
    /// File names depend on kind, and type.Sap fills the partner-type part. EXPORT carries company
    /// and stamp, TEMPLATE carries company only, and CHECK and UNDO carry the stamp only. Any other
    /// kind, unknown ones included, gets the KetQua name. The DoiTac prefix is written out here
    /// rather than read from FilePrefix.
    /// </summary>
    public override string FileName(MasterType type, string kind, string company, string stamp) =>
        kind switch
        {
            "EXPORT" => $"DoiTac_{type.Sap}_{company}_{stamp}.xlsx",
            "TEMPLATE" => $"DoiTac_{type.Sap}_Mau_{company}.xlsx",
            "CHECK" => $"DoiTac_{type.Sap}_KiemTra_{stamp}.xlsx",
            "UNDO" => $"DoiTac_{type.Sap}_HoanTac_{stamp}.xlsx",
            _ => $"DoiTac_{type.Sap}_KetQua_{stamp}.xlsx",
        };

    /// <summary>
    /// Guide text, one string per line in order, with blank strings acting as spacers. The series
    /// line appears only when adding without manual codes; otherwise the Code-column line takes its
    /// place. The example-sheet line appears only for templates, with an empty string in its place
    /// otherwise. Main.Name and ImportIdLabel are read at call time, so the text follows those
    /// values.
    /// </summary>
    public override IEnumerable<string> GuideLines(MasterType type, string mode, bool manual, bool template) =>
        new[]
        {
            "Cách điền",
            $"• Sheet {Main.Name}: mỗi dòng là một {type.Noun}. Cột \"{ImportIdLabel}\" đánh số 1, 2, 3… không trùng.",
            "• Các sheet khác (địa chỉ, người liên hệ, ngân hàng, chi nhánh): mỗi dòng là một dòng của danh sách; điền đúng số thứ tự của đối tác mà dòng thuộc về.",
            $"• Loại đối tác và cách cấp mã chọn trên màn hình (bước 1), không cần cột trong file. File này làm cho {type.Noun}; nạp ở loại khác ứng dụng sẽ báo.",
            mode == "add" && !manual
                ? $"• Thêm mới theo series của SAP: không có cột Code, SAP cấp mã khi ghi; file kết quả có mã đã cấp. File có cột Code (ví dụ file tải ở lần khác) vẫn dùng được: cột Code được bỏ qua, kể cả ô có mã."
                : "• Cột Code: mã đối tác trong SAP.",
            template ? $"• Sheet Ví dụ: hai {type.Noun} ví dụ cho từng sheet (chỉ để xem, ứng dụng không đọc sheet này)." : "",
            "",
            "Khi sửa đối tác đã có",
            "• Chỉ các cột có trong file được sửa; cột không có trong file giữ nguyên trong SAP.",
            "• Ô để trống: giữ nguyên giá trị trong SAP.",
            "• Muốn xóa một giá trị trong SAP: ghi #XOA vào ô (một số cột như Name, Group, Currency không xóa được).",
            "• Địa chỉ, người liên hệ, tài khoản ngân hàng, chi nhánh: dòng trùng (cùng Bill To / Ship To + Address ID; cùng Contact ID; cùng Bank Code + Account No.; cùng Branch) thì sửa, dòng mới thì thêm. Dòng có trong SAP mà không có trong file được giữ nguyên, không bị xóa.",
            "• Bước kiểm tra cho xem từng thay đổi trước → sau; đối tác không đổi gì thì không ghi.",
        };

    /// <summary>
    /// Headline over each example sheet. The partner sheet (empty collection) and the address sheet
    /// get their own text, which matches the rows ExampleRowsOf makes. Every other list uses the
    /// sheet's RowWord.
    /// </summary>
    public override string ExampleTitle(MasterSheet sheet, MasterType type) =>
        sheet.Collection switch
        {
            "" => $"Sheet {sheet.Name}: mỗi dòng một {type.Noun}; {ImportIdLabel} đánh 1, 2, 3… để các sheet khác nối vào.",
            "BPAddresses" => $"Sheet {sheet.Name}: mỗi dòng một địa chỉ. {type.Noun} 1 có Bill To \"Trụ sở\" và Ship To \"Kho Long An\"; {type.Noun} 2 có một Bill To.",
            _ => $"Sheet {sheet.Name}: mỗi dòng một {sheet.RowWord}, ghi {ImportIdLabel} của {type.Noun} mà dòng thuộc về.",
        };

    /// <summary>
    /// Example rows as (partner number, kind). The partner sheet gets two partners. The address
    /// sheet gets a Bill To and a Ship To for partner 1 and a Bill To for partner 2. Each remaining
    /// list gets one row for partner 1. Numbers stay at 1 or 2, the range ExampleValue's code array
    /// can index.
    /// </summary>
    public override (int Number, string? Kind)[] ExampleRowsOf(MasterSheet sheet) =>
        sheet.Collection switch
        {
            "" => new[] { (1, (string?)null), (2, (string?)null) },
            "BPAddresses" => new[] { (1, (string?)"B"), (1, (string?)"S"), (2, (string?)"B") },
            _ => new[] { (1, (string?)null) },
        };

    public override object? ExampleValue(MasterSheet sheet, string property, int number, string kind, MasterType type)
    {
        // Partner 1 and partner 2 get different sample values; newOne is simply number == 1.
        var newOne = number == 1;
        // Sample codes are picked by type code: S gives the NCC codes, L gives the LEAD codes, and
        // anything else gives the KH codes. Indexing with number - 1 means number must be 1 or 2.
        var codes = type.Code switch { "S" => new[] { "NCC0001", "NCC0002" }, "L" => new[] { "LEAD0001", "LEAD0002" }, _ => new[] { "KH0001", "KH0002" } };
        // Picks a value by sheet and property, and properties not listed get null. On addresses,
        // partner 2's values ignore kind, and AddressType is written as code-plus-label text such
        // as S – Ship To. Lists other than the three named ones fill only the default column.
        return sheet.Collection switch
        {
            "" => property switch
            {
                "CardCode" => codes[number - 1],
                "CardName" => newOne ? "Công ty TNHH An Khang (ví dụ)" : "Công ty TNHH Bao Bì Xanh (ví dụ)",
                "CardForeignName" => newOne ? "An Khang Co., Ltd" : "Bao Bi Xanh Co., Ltd",
                "FederalTaxID" => newOne ? "0315556667" : "0317778889",
                "Phone1" => newOne ? "028 3933 1122" : "0251 381 4455",
                "Cellular" => newOne ? "0909 111 222" : "0912 333 444",
                "EmailAddress" => newOne ? "info@ankhang.example" : "info@baobixanh.example",
                ActiveField => "Yes",
                DefaultField => "Yes",
                _ => null,
            },
            "BPAddresses" => property switch
            {
                "AddressType" => kind == "S" ? "S – Ship To" : "B – Bill To",
                "AddressName" => newOne ? (kind == "S" ? "Kho Long An" : "Trụ sở") : "Văn phòng",
                "Street" => newOne ? (kind == "S" ? "KCN Tân Đức" : "12 Hoàng Diệu") : "88 Lê Lợi",
                "City" => newOne ? (kind == "S" ? "Long An" : "Hồ Chí Minh") : "Đồng Nai",
                "County" => newOne ? (kind == "S" ? "Đức Hòa" : "Quận 4") : "Biên Hòa",
                DefaultField => "Yes",
                _ => null,
            },
            "ContactEmployees" => property switch
            {
                "Name" => "Phạm Quốc Huy",
                "FirstName" => "Huy",
                "MiddleName" => "Quốc",
                "LastName" => "Phạm",
                "Position" => "Trưởng phòng kinh doanh",
                "MobilePhone" => "0912 345 678",
                "E_Mail" => "huy.pham@ankhang.example",
                DefaultField => "Yes",
                _ => null,
            },
            "BPBankAccounts" => property switch
            {
                "AccountNo" => "0123456789",
                "AccountName" => "CONG TY TNHH AN KHANG",
                "Branch" => "Chi nhánh Sài Gòn",
                DefaultField => "Yes",
                _ => null,
            },
            _ => property == DefaultField ? "Yes" : null,
        };
    }
}
