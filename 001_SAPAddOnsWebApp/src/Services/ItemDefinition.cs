/*
 * Describes the item master (table OITM) for Excel import and export, including its column list,
 * its hidden fields and a second sheet of price rows from ITM1. It also builds the columns for
 * each price list. The shared base class is expected to read these lists and overrides; each is
 * served from static data created once with the single Instance. Per-price-list columns are built
 * at run time by PriceField and PriceCurrencyField, and PriceListOf turns a column name back into
 * the list number. VirtualValue and SetVirtual map the single "Manage Item by" column to SAP's two
 * flags, ManageBatchNumbers and ManageSerialNumbers, in both directions.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Mặt hàng: OITM, import hàng loạt từ Excel.
/// Giá bán nằm trong bảng ITM1 (một dòng trên mỗi bảng giá).
/// </summary>
public sealed partial class ItemDefinition : MasterDefinition
{
    /// <summary>
    /// The one shared instance; the private constructor below blocks any other, so all readers see
    /// the same static field lists.
    /// </summary>
    public static readonly ItemDefinition Instance = new();

    /// <summary>
    /// This property has an empty column name in Fields, so it is never read directly. VirtualValue
    /// derives it from the batch and serial flags, and SetVirtual writes it back into those flags.
    /// </summary>
    public const string ManageByField = "ManageItemBy";

    /// <summary>
    /// Cột giá của từng bảng giá: "ItemPrice:1", "ItemPrice:2", … Một bảng giá mỗi cột.
    /// </summary>
    public const string PricePrefix = "ItemPrice:";

    /// <summary>
    /// Cột tiền tệ riêng của một bảng giá ("ItemPriceCurrency:2"); để trống thì lấy
    /// tiền tệ chính của chính bảng giá đó (PriceList.Currency), không đoán mốc khác.
    /// </summary>
    public const string PriceCurrencyPrefix = "ItemPriceCurrency:";

    /// <summary>
    /// Used in two places that must agree: as the collection name of the Prices sheet and as the
    /// collection in every MasterRowRef built by PriceField and PriceCurrencyField.
    /// </summary>
    public const string PricesCollection = "ItemPrices";

    /// <summary>
    /// Nhóm cột giá trên hàng tiêu đề.
    /// </summary>
    public const string PriceSection = "Bảng giá (Price Lists)";

    /// <summary>Phần đầu cửa sổ Inventory Item (SAP gọi là Item Master Data).</summary>
    private const string Head = "Đầu cửa sổ";

    /// <summary>
    /// Các tab của SAP, đặt tên theo đúng tiêu đề tab trên màn hình SAP để người nhập
    /// tự mở đúng chỗ mà tìm thay vì phải đoán xem cột nào thuộc tab nào.
    /// </summary>
    private const string General = "Tab General";

    /// <summary>
    /// The remaining tab constants only group columns under the matching SAP tab title; changing
    /// the text changes the group label users see on the header row.
    /// </summary>
    private const string Purchasing = "Tab Purchasing Data";
    private const string Sales = "Tab Sales Data";
    private const string Inventory = "Tab Inventory Data";
    private const string Planning = "Tab Planning Data";
    private const string Production = "Tab Production Data";
    private const string Remarks = "Tab Remarks";

    /// <summary>
    /// These are the five properties whose hints, and the guide text, say SAP refuses to change
    /// once the item has transactions: Manage Item by, Valuation Method, UoM Group, Inventory Item
    /// and Item Type.
    /// </summary>
    public static readonly string[] LockedOnceUsed =
    {
        ManageByField,
        "CostAccountingMethod",
        "UoMGroupEntry",
        "InventoryItem",
        "ItemType"
    };

    /// <summary>
    /// Items have a single type, with code "I"; Types returns this list unchanged.
    /// </summary>
    private static readonly IReadOnlyList<MasterType> ItemTypes = new[]
    {
        new MasterType("I", "", "Mặt hàng", "Items", "mặt hàng", "", "")
    };

    /// <summary>
    /// The codes N, S and B are the exact values VirtualValue returns and SetVirtual compares
    /// against, so they must stay in step with those two methods.
    /// </summary>
    public static readonly IReadOnlyList<MasterOption> ManageBy = new[]
    {
        new MasterOption("N", "N", "None"),
        new MasterOption("S", "S", "Serial Numbers"),
        new MasterOption("B", "B", "Batches")
    };

    /// <summary>
    /// These are the visible columns of the main sheet, in display order. The second argument is
    /// the OITM column; ManageItemBy and Active leave it empty. ManageItemBy is resolved in this
    /// class, and Active goes through base.SetVirtual. Lookup names such as "UoMs" or
    /// "Partner:vendor" are keys for lists resolved elsewhere.
    /// </summary>
    private static readonly IReadOnlyList<MasterField> Fields = new MasterField[]
    {
        new("ItemCode", "ItemCode", "Item No.", Head, MasterKind.Text,
            "Mã mặt hàng. Thêm mới theo series của SAP thì không có cột này: SAP cấp mã khi ghi.",
            RequiredToCreate: true),
        new("ItemName", "ItemName", "Description", Head, MasterKind.Text,
            "Tên mặt hàng. Bắt buộc khi thêm mới.", Required: true, RequiredToCreate: true),
        new("ForeignName", "FrgnName", "Foreign Name", Head, MasterKind.Text,
            "Tên nước ngoài (tên tiếng Anh) của mặt hàng.",
            Optional: true),
        new("ItemType", "ItemType", "Item Type", Head, MasterKind.Enum,
            "Loại mặt hàng: Items (hàng hóa), Labor (công lao động), Travel (chi phí đi lại). "
            + "Thêm mới không có cột này: Items. SAP không cho đổi khi mặt hàng đã có giao dịch.",
            Options: new[]
            {
                new MasterOption("itItems", "I", "Items"),
                new MasterOption("itLabor", "L", "Labor"),
                new MasterOption("itTravel", "T", "Travel")
            }),
        new("ItemsGroupCode", "ItmsGrpCod", "Item Group", Head, MasterKind.IntegerLookup,
            "Nhóm mặt hàng. Thêm mới: SAP lấy tài khoản, phương pháp tính giá… mặc định của nhóm cho cột không có trong file.",
            Lookup: "ItemGroups", RequiredToCreate: true),
        new("UoMGroupEntry", "UgpEntry", "UoM Group", Head, MasterKind.IntegerLookup,
            "Nhóm đơn vị tính; \"-1 – Manual\" là đơn vị gõ tay. SAP không cho đổi khi mặt hàng đã có giao dịch.",
            Lookup: "UoMGroups"),
        new("InventoryItem", "InvntItem", "Inventory Item", Head, MasterKind.YesNo,
            "Yes: mặt hàng theo dõi tồn kho. SAP không cho đổi khi mặt hàng đã có giao dịch.",
            Options: YesNo, RequiredToCreate: true),
        new("SalesItem", "SellItem", "Sales Item", Head, MasterKind.YesNo,
            "Yes: dùng trên chứng từ bán hàng.", Options: YesNo, RequiredToCreate: true),
        new("PurchaseItem", "PrchseItem", "Purchase Item", Head, MasterKind.YesNo,
            "Yes: dùng trên chứng từ mua hàng.", Options: YesNo, RequiredToCreate: true),
        new("BarCode", "CodeBars", "Bar Code", Head, MasterKind.Text,
            "Mã vạch chính của mặt hàng.", Optional: true, RequiredToCreate: true),
        new("PricingUnit", "PriceUnit", "Pricing Unit", Head, MasterKind.IntegerLookup,
            "Đơn vị tính giá (theo nhóm đơn vị tính).", Lookup: "UoMs"),
        new("ManageItemBy", "", "Manage Item by", General, MasterKind.Enum,
            "Quản lý mặt hàng theo lô (Batches), số serial (Serial Numbers) hay không (None). "
            + "Lô / serial cần Inventory Item = Yes. SAP không cho đổi khi mặt hàng đã có giao dịch.",
            Options: ManageBy, RequiredToCreate: true),
        new("SRIAndBatchManageMethod", "MngMethod", "Management Method", General, MasterKind.Enum,
            "Lô / serial nhập theo mọi giao dịch hay chỉ khi xuất.",
            Options: new[]
            {
                new MasterOption("bomm_OnEveryTransaction", "A", "On Every Transaction"),
                new MasterOption("bomm_OnReleaseOnly", "R", "On Release Only")
            }),
        new("Manufacturer", "FirmCode", "Manufacturer", General, MasterKind.IntegerLookup,
            "Nhà sản xuất.", Lookup: "Manufacturers"),
        new("SWW", "SWW", "Additional Identifier", General, MasterKind.Text,
            "Mã nhận diện thêm.", Optional: true),
        new("ShipType", "ShipType", "Shipping Type", General, MasterKind.IntegerLookup,
            "Hình thức vận chuyển.", Lookup: "ShippingTypes"),
        new("Active", "", "Active", General, MasterKind.YesNo,
            "Mặt hàng đang dùng (Yes) hay ngừng dùng (No, SAP gọi là Inactive).", Options: YesNo,
            RequiredToCreate: true),
        new("ValidFrom", "validFrom", "Active - From", General, MasterKind.Date,
            "Ngày bắt đầu dùng.", Optional: true),
        new("ValidTo", "validTo", "Active - To", General, MasterKind.Date,
            "Ngày hết dùng.", Optional: true),
        new("ValidRemarks", "ValidComm", "Active - Remarks", General, MasterKind.Text,
            "Ghi chú khoảng thời gian dùng.", Optional: true),
        new("FrozenFrom", "frozenFrom", "Inactive - From", General, MasterKind.Date,
            "Ngày bắt đầu ngừng dùng.", Optional: true),
        new("FrozenTo", "frozenTo", "Inactive - To", General, MasterKind.Date,
            "Ngày kết thúc ngừng dùng.", Optional: true),
        new("FrozenRemarks", "FrozenComm", "Inactive - Remarks", General, MasterKind.Text,
            "Ghi chú khoảng thời gian ngừng dùng.", Optional: true),
        new("Mainsupplier", "CardCode", "Preferred Vendor", Purchasing, MasterKind.Text,
            "Mã nhà cung cấp chính; phải là nhà cung cấp có trong SAP.",
            Lookup: "Partner:vendor", Optional: true),
        new("SupplierCatalogNo", "SuppCatNum", "Mfr Catalog No.", Purchasing, MasterKind.Text,
            "Mã hàng theo danh mục của nhà sản xuất / nhà cung cấp.", Optional: true),
        new("PurchaseUnit", "BuyUnitMsr", "Purchasing UoM Name", Purchasing, MasterKind.Text,
            "Đơn vị mua (đơn vị gõ tay, UoM Group = Manual).", Optional: true),
        new("PurchaseItemsPerUnit", "NumInBuy", "Items per Purchase Unit", Purchasing,
            MasterKind.Number,
            "Số đơn vị tồn kho trong một đơn vị mua (đơn vị gõ tay)."),
        new("PurchasePackagingUnit", "PurPackMsr", "Purchasing - Packaging UoM Name",
            Purchasing, MasterKind.Text,
            "Đơn vị đóng gói khi mua.", Optional: true),
        new("PurchaseQtyPerPackUnit", "PurPackUn", "Purchasing - Quantity per Package",
            Purchasing, MasterKind.Number,
            "Số đơn vị mua trong một kiện."),
        new("DefaultPurchasingUoMEntry", "PUoMEntry", "Default Purchasing UoM", Purchasing,
            MasterKind.IntegerLookup,
            "Đơn vị mua mặc định (theo nhóm đơn vị tính).", Lookup: "UoMs"),
        new("PurchaseVATGroup", "VatGroupPu", "Purchase Tax Group", Purchasing,
            MasterKind.Lookup,
            "Nhóm thuế đầu vào.", Lookup: "InputVatGroups"),
        new("SalesUnit", "SalUnitMsr", "Sales UoM Name", Sales, MasterKind.Text,
            "Đơn vị bán (đơn vị gõ tay, UoM Group = Manual).",
            Optional: true, RequiredToCreate: true),
        new("SalesItemsPerUnit", "NumInSale", "Items per Sales Unit", Sales,
            MasterKind.Number,
            "Số đơn vị tồn kho trong một đơn vị bán (đơn vị gõ tay).",
            RequiredToCreate: true),
        new("SalesPackagingUnit", "SalPackMsr", "Sales - Packaging UoM Name", Sales,
            MasterKind.Text,
            "Đơn vị đóng gói khi bán.", Optional: true),
        new("SalesQtyPerPackUnit", "SalPackUn", "Sales - Quantity per Package", Sales,
            MasterKind.Number,
            "Số đơn vị bán trong một kiện."),
        new("DefaultSalesUoMEntry", "SUoMEntry", "Default Sales UoM", Sales,
            MasterKind.IntegerLookup,
            "Đơn vị bán mặc định (theo nhóm đơn vị tính).", Lookup: "UoMs"),
        new("SalesVATGroup", "VatGourpSa", "Sales Tax Group", Sales, MasterKind.Lookup,
            "Nhóm thuế đầu ra.", Lookup: "OutputVatGroups"),
        new("InventoryUOM", "InvntryUom", "Inventory UoM Name", Inventory, MasterKind.Text,
            "Đơn vị tồn kho (đơn vị gõ tay, UoM Group = Manual).",
            Optional: true, RequiredToCreate: true),
        new("InventoryUoMEntry", "IUoMEntry", "Inventory UoM", Inventory,
            MasterKind.IntegerLookup,
            "Đơn vị tồn kho (theo nhóm đơn vị tính).", Lookup: "UoMs"),
        new("GLMethod", "GLMethod", "Set G/L Accounts By", Inventory, MasterKind.Enum,
            "Tài khoản kế toán lấy theo kho, theo nhóm mặt hàng hay theo từng mặt hàng.",
            Options: new[]
            {
                new MasterOption("glm_WH", "W", "Warehouse"),
                new MasterOption("glm_ItemClass", "C", "Item Group"),
                new MasterOption("glm_ItemLevel", "L", "Item Level")
            }),
        new("CostAccountingMethod", "EvalSystem", "Valuation Method", Inventory, MasterKind.Enum,
            "Phương pháp tính giá vốn. SAP không cho đổi khi mặt hàng đã có giao dịch.",
            Options: new[]
            {
                new MasterOption("bis_MovingAverage", "A", "Moving Average"),
                new MasterOption("bis_Standard", "S", "Standard"),
                new MasterOption("bis_FIFO", "F", "FIFO"),
                new MasterOption("bis_SNB", "B", "Serial/Batch")
            }),
        new("ManageStockByWarehouse", "ByWh", "Manage Inventory by Warehouse", Inventory,
            MasterKind.YesNo,
            "Yes: tồn tối thiểu / tối đa đặt theo từng kho (đặt trong SAP).",
            Options: YesNo),
        new("DefaultWarehouse", "DfltWH", "Default Warehouse", Inventory, MasterKind.Lookup,
            "Kho mặc định của mặt hàng.", Lookup: "Warehouses", Optional: true),
        new("MinInventory", "MinLevel", "Minimum Inventory", Inventory, MasterKind.Number,
            "Tồn tối thiểu (khi không đặt theo kho)."),
        new("MaxInventory", "MaxLevel", "Maximum Inventory", Inventory, MasterKind.Number,
            "Tồn tối đa (khi không đặt theo kho)."),
        new("PlanningSystem", "PlaningSys", "Planning Method", Planning, MasterKind.Enum,
            "Lập kế hoạch theo MRP hay không.",
            Options: new[]
            {
                new MasterOption("bop_MRP", "M", "MRP"),
                new MasterOption("bop_None", "N", "None")
            }),
        new("ProcurementMethod", "PrcrmntMtd", "Procurement Method", Planning,
            MasterKind.Enum,
            "Mua (Buy) hay sản xuất (Make).",
            Options: new[]
            {
                new MasterOption("bom_Buy", "B", "Buy"),
                new MasterOption("bom_Make", "M", "Make")
            }),
        new("LeadTime", "LeadTime", "Lead Time", Planning, MasterKind.Integer,
            "Thời gian chờ hàng (ngày)."),
        new("MinOrderQuantity", "MinOrdrQty", "Minimum Order Qty", Planning,
            MasterKind.Number,
            "Số lượng đặt tối thiểu."),
        new("OrderMultiple", "OrdrMulti", "Order Multiple", Planning, MasterKind.Number,
            "Đặt hàng theo bội số."),
        new("IssueMethod", "IssueMthd", "Issue Method", Production, MasterKind.Enum,
            "Xuất kho cho sản xuất: tự động (Backflush) hay thủ công (Manual).",
            Options: new[]
            {
                new MasterOption("im_Backflush", "B", "Backflush"),
                new MasterOption("im_Manual", "M", "Manual")
            }),
        new("IsPhantom", "Phantom", "Phantom Item", Production, MasterKind.YesNo,
            "Yes: mặt hàng ảo (phantom) trong định mức.", Options: YesNo),
        new("User_Text", "UserText", "Remarks", Remarks, MasterKind.Text,
            "Ghi chú ở tab Remarks.", Optional: true)
    };

    /// <summary>
    /// These fields are read and written but are not shown as columns. Valid and Frozen back the
    /// Active column, ManageBatchNumbers and ManageSerialNumbers back Manage Item by, and Valid,
    /// Frozen and CreateDate also appear in KeyReadProperties. Their hints are empty because users
    /// never see them.
    /// </summary>
    private static readonly IReadOnlyList<MasterField> Hidden = new MasterField[]
    {
        new("Series", "Series", "Series", Head, MasterKind.Integer, "", Optional: true),
        new("Valid", "validFor", "Active", General, MasterKind.YesNo, "", Optional: true,
            Options: YesNo),
        new("Frozen", "frozenFor", "Inactive", General, MasterKind.YesNo, "", Optional: true,
            Options: YesNo),
        new("ManageBatchNumbers", "ManBtchNum", "Batches", General, MasterKind.YesNo, "",
            Optional: true, Options: YesNo),
        new("ManageSerialNumbers", "ManSerNum", "Serial Numbers", General, MasterKind.YesNo, "",
            Optional: true, Options: YesNo),
        new("CreateDate", "CreateDate", "Creation Date", Head, MasterKind.Date, "", Optional: true)
    };

    /// <summary>
    /// The empty collection name marks this as the main sheet; ExampleValue tests sheet.Collection
    /// == "" to tell it apart from Prices. The key column is ItemCode.
    /// </summary>
    private static readonly MasterSheet MainSheet =
        new("Items", "", "OITM", Array.Empty<string>(), null, "ItemCode", Fields, "mặt hàng", true);

    /// <summary>
    /// Maps one ITM1 row per price list under the ItemPrices collection, with PriceList as the row
    /// key. Prices are entered in the per-list columns built by PriceField rather than as rows
    /// here. OrderColumns sorts these rows by PriceList.
    /// </summary>
    public static readonly MasterSheet Prices = new("Prices", PricesCollection, "ITM1",
        new[] { "PriceList" }, null, "ItemCode",
        new MasterField[]
        {
            new("PriceList", "PriceList", "Price List", "Giá", MasterKind.Integer, "", Optional: true),
            new("Price", "Price", "Unit Price", "Giá", MasterKind.Number, "", Optional: true),
            new("Currency", "Currency", "Currency", "Giá", MasterKind.Text, "", Optional: true)
        },
        "giá", false);

    /// <summary>
    /// Prices is the only child list, so ListSheets yields exactly one sheet.
    /// </summary>
    private static readonly IReadOnlyList<MasterSheet> Lists = new[] { Prices };

    private ItemDefinition()
    {
    }

    /// <summary>
    /// Empty, and it uses ordinal comparison, so no property of items is mapped to an internal key
    /// here.
    /// </summary>
    public override IReadOnlyDictionary<string, (string, string)> InternalKeys { get; } =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal);

    /// <summary>
    /// Lists only the per-warehouse collection, under the label "Warehouses". The guide text tells
    /// users that per-warehouse settings are edited in SAP and not through this file.
    /// </summary>
    public override IReadOnlyDictionary<string, string> RemovedLists { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ItemWarehouseInfoCollection"] = "Warehouses"
        };

    public override string Entity => "Items";

    public override string Route => "items";

    public override string ObjectCode => "4";

    public override string Table => "OITM";

    public override string KeyProperty => "ItemCode";

    public override string NameProperty => "ItemName";

    public override string KeyColumn => "ItemCode";

    public override string NameColumn => "ItemName";

    public override string ImportIdLabel => "Số thứ tự mặt hàng";

    public override string Noun => "mặt hàng";

    public override string FilePrefix => "MatHang";

    /// <summary>
    /// A new array is built on every access, so callers may change it without affecting later
    /// reads.
    /// </summary>
    public override string[] CodeTitles =>
        new[] { "Item No.", "ItemCode", "Item Code", "Code", "Mã", "Mã hàng", "Mã mặt hàng" };

    /// <summary>
    /// Mixes literal names with the constants ManageByField and ActiveField, so renaming either
    /// constant also moves it here.
    /// </summary>
    public override string[] PresetOrder => new[]
    {
        "ItemName", "ItemsGroupCode", "InventoryItem", "SalesItem", "PurchaseItem", ManageByField,
        "InventoryUOM", "SalesUnit", "SalesItemsPerUnit", "BarCode", ActiveField
    };

    public override string[] UserTables => new[] { "OITM" };

    public override string PropertiesQuery => "MdItemProperties";

    public override string GroupLookup => "ItemGroups";

    public override string GroupProperty => "ItemsGroupCode";

    public override string GroupColumn => "ItmsGrpCod";

    public override string LookAlikeProperty => "BarCode";

    public override string LookAlikeColumn => "CodeBars";

    /// <summary>
    /// Includes the hidden Valid, Frozen and CreateDate, plus ItemType, which ObjectProblem needs
    /// in order to reject fixed-asset items.
    /// </summary>
    public override string[] KeyReadProperties => new[]
    {
        "ItemCode", "ItemName", "BarCode", "ItemsGroupCode", "Valid", "Frozen", "CreateDate", "ItemType"
    };

    public override IReadOnlyList<MasterType> Types => ItemTypes;

    public override IReadOnlyList<MasterField> MainFields => Fields;

    public override IReadOnlyList<MasterField> HiddenFields => Hidden;

    public override MasterSheet Main => MainSheet;

    public override IReadOnlyList<MasterSheet> ListSheets => Lists;

    /// <summary>
    /// Ignores which sheet is passed and always orders by PriceList; this holds only because Prices
    /// is the only list sheet.
    /// </summary>
    public override IEnumerable<string> OrderColumns(MasterSheet sheet) => new[] { "PriceList" };

    /// <summary>
    /// Builds the price column for one list. Example: list 2, named "Retail", with empty Currency,
    /// Gross true, and derived from list 1 at Factor 1.25. That gives property "ItemPrice:2" and
    /// title "Retail - Unit Price". The hint then lists the company currency wording, the gross
    /// note and "… × 1.25", each joined with "; ".
    /// </summary>
    public static MasterField PriceField(MasterPriceList list,
        IReadOnlyList<MasterPriceList> all)
    {
        // The title gets the list number appended only when another list has the same trimmed
        // name, ignoring case, so column titles stay unique.
        var title = PriceListTitle(list, all);
        // An empty Currency means the list has no main currency of its own, so the hint names the
        // company currency instead.
        var details = new List<string> { "tiền tệ chính " + (list.Currency.Length > 0 ? list.Currency : "của công ty") };
        if (list.Gross)
        {
            details.Add("giá đã gồm thuế (Gross Price)");
        }

        if (list.Derived)
        {
            // When the base list is not in all, the derivation note is left out entirely rather
            // than naming a missing list.
            var baseList = all.FirstOrDefault(l => l.Number == list.Base);
            if (baseList is not null)
            {
                // The "0.####" format keeps at most four decimals and uses the invariant culture:
                // for example 1.123456 gives "1.1235" and 2 gives "2".
                details.Add($"đang tính tự động = {PriceListTitle(baseList, all)} × "
                    + $"{list.Factor.ToString("0.####", CultureInfo.InvariantCulture)}: nhập giá "
                    + "ở cột này thì mặt hàng đó giữ giá tay, không tự đổi theo bảng gốc nữa");
            }
        }

        // The Row ref points at the Price cell of the ITM1 row whose PriceList equals list.Number.
        // Clear "0" makes the clear marker set the price to zero, as the hint says, and an empty
        // cell leaves the price as it is.
        return new MasterField(PricePrefix + list.Number, "", title + " - Unit Price",
            PriceSection, MasterKind.Number,
            $"Giá của mặt hàng ở bảng giá {title} ({string.Join("; ", details)}). "
            + $"Ô trống: giữ nguyên giá; {ClearMarker}: giá 0.",
            Row: new MasterRowRef(PricesCollection, "PriceList", list.Number, "Price"),
            Clear: "0");
    }

    /// <summary>
    /// Cột Tiền tệ riêng của một bảng giá: để trống thì lấy đúng tiền tệ chính của chính
    /// bảng giá đó (PriceList.Currency), không đoán mốc khác.
    /// </summary>
    public static MasterField PriceCurrencyField(MasterPriceList list,
        IReadOnlyList<MasterPriceList> all) => new(
            PriceCurrencyPrefix + list.Number, "",
            PriceListTitle(list, all) + " - Currency", PriceSection, MasterKind.Lookup,
            "Tiền tệ của giá ở bảng giá "
            + PriceListTitle(list, all)
            + "; ô trống: tiền tệ chính của bảng giá (" + list.Currency + ").",
            Lookup: "Currencies",
            Row: new MasterRowRef(PricesCollection, "PriceList", list.Number, "Currency"));

    /// <summary>
    /// Hiển thị kèm mã khi có hai bảng giá cùng tên.
    /// </summary>
    public static string PriceListTitle(MasterPriceList list,
        IReadOnlyList<MasterPriceList> all) =>
        all.Count(l => l.Name.Trim().Equals(list.Name.Trim(),
            StringComparison.OrdinalIgnoreCase)) > 1
            ? $"{list.Name.Trim()} ({list.Number})"
            : list.Name.Trim();

    /// <summary>
    /// Số bảng giá trong tiêu đề cột, hoặc null nếu không phải cột giá/tiền tệ bảng giá.
    /// </summary>
    public static int? PriceListOf(string path)
    {
        // "ItemPriceCurrency:3" does not match this first prefix, because "ItemPrice" is followed
        // by "C" and not ":", so it falls through to the second test. NumberStyles.Integer accepts
        // a sign and surrounding spaces, so "ItemPrice: 4" gives 4.
        if (path.StartsWith(PricePrefix, StringComparison.Ordinal)
            && int.TryParse(path[PricePrefix.Length..], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var priceListNumber))
        {
            return priceListNumber;
        }

        // Returns null when neither prefix matches or the suffix is not an integer. For example,
        // "ItemPrice:abc" fails the first parse, fails the second prefix and yields null.
        return path.StartsWith(PriceCurrencyPrefix, StringComparison.Ordinal)
            && int.TryParse(path[PriceCurrencyPrefix.Length..], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out priceListNumber)
                ? priceListNumber
                : null;
    }

    /// <summary>
    /// Cột giá hoặc cột tiền tệ của một bảng giá ("ItemPrice:n", "ItemPriceCurrency:n").
    /// </summary>
    public static bool IsPricePath(string path) => PriceListOf(path) is not null;

    /// <summary>
    /// Manage Item by suy ra từ ManageBatchNumbers / ManageSerialNumbers: B nếu quản lý lô,
    /// S nếu quản lý serial, N nếu không.
    /// </summary>
    public override string? VirtualValue(JsonElement source, MasterSheet sheet, MasterField field,
        JsonElement owner)
    {
        // Only Manage Item by is computed here; null for any other field.
        if (field.Property != ManageByField)
        {
            return null;
        }

        var batches = Text(owner, "ManageBatchNumbers");
        var serials = Text(owner, "ManageSerialNumbers");
        // When both flags are missing or empty, the value is left unknown (null) rather than shown
        // as "N".
        if (batches.Length == 0 && serials.Length == 0)
        {
            return null;
        }

        // Batches are checked first, so an item with both flags set to tYES reads as "B". Any
        // other pair, such as tNO and tNO, reads as "N".
        return batches == "tYES" ? "B" : serials == "tYES" ? "S" : "N";
    }

    /// <summary>
    /// Ghi đảo lại sang ManageBatchNumbers / ManageSerialNumbers.
    /// </summary>
    public override void SetVirtual(JsonObject payload, MasterField field, string value)
    {
        // Every other virtual field, including Active, is handled by the base class.
        if (field.Property != ManageByField)
        {
            base.SetVirtual(payload, field, value);
            return;
        }

        // Both flags are always written, so switching from B to S also clears batches. Any value
        // other than "B" or "S", such as "N", sets both flags to tNO.
        payload["ManageBatchNumbers"] = value == "B" ? "tYES" : "tNO";
        payload["ManageSerialNumbers"] = value == "S" ? "tYES" : "tNO";
    }

    /// <summary>
    /// Mặt hàng loại tài sản cố định (ItemType = itFixedAssets / "F"), màn hình này chưa làm:
    /// chỉ đọc mặt hàng thường, gặp tài sản cố định thì báo rõ.
    /// </summary>
    public override string? ObjectProblem(JsonElement existing, MasterType type, string mode,
        string code)
    {
        // Both the enum name and the one-letter code are accepted, since the stored value may come
        // in either form.
        var itemType = Text(existing, "ItemType");
        return itemType == "itFixedAssets" || itemType == "F"
            ? "mã \"" + code + "\" là tài sản cố định (Fixed Assets); màn hình này chưa làm tài "
              + "sản cố định. Bỏ dòng này khỏi file, sửa trong SAP."
            : null;
    }

    /// <summary>
    /// Only EXPORT uses both company and stamp, TEMPLATE uses company only, and CHECK and UNDO use
    /// stamp only. Any other kind, including null-like unknown strings, falls through to the
    /// result-file name.
    /// </summary>
    public override string FileName(MasterType type, string kind, string company, string stamp) =>
        kind switch
        {
            "EXPORT" => $"{FilePrefix}_{company}_{stamp}.xlsx",
            "TEMPLATE" => FilePrefix + "_Mau_" + company + ".xlsx",
            "CHECK" => FilePrefix + "_KiemTra_" + stamp + ".xlsx",
            "UNDO" => FilePrefix + "_HoanTac_" + stamp + ".xlsx",
            _ => FilePrefix + "_KetQua_" + stamp + ".xlsx"
        };

    /// <summary>
    /// The list always has a fixed number of lines. The item-number hint is chosen by mode == "add"
    /// &amp;&amp; !manual, and when template is false the sample-sheet line becomes an empty string
    /// instead of being removed.
    /// </summary>
    public override IEnumerable<string> GuideLines(MasterType type, string mode, bool manual,
        bool template) =>
    [
        "Cách điền",
        $"• Sheet {Main.Name}: mỗi dòng là một mặt hàng. Cột \"{ImportIdLabel}\" đánh số "
        + "1, 2, 3… không trùng.",
        "• Giá: mỗi bảng giá một cột \"tên bảng giá - Unit Price\". Ô giá trống: giữ nguyên giá; "
        + "#XOA: giá 0. Chỉ nhập số, không kèm đơn vị tiền. Bảng giá nào gồm thuế, tính "
        + "tự động từ bảng khác: xem chú thích ở tiêu đề cột.",
        "• Bảng giá tính tự động (bảng gốc × hệ số): nhập giá ở cột đó thì mặt hàng giữ giá "
        + "tay, không tự đổi theo bảng gốc nữa. Để trống ô thì SAP vẫn tính như cũ.",
        "• Manage Item by: None, Serial Numbers hoặc Batches. Lô / serial cần Inventory Item "
        + "= Yes. Mặt hàng đã có giao dịch kho thì SAP không cho đổi Manage Item by, "
        + "Valuation Method, UoM Group, Inventory Item, Item Type.",
        mode == "add" && !manual
            ? "• Thêm mới theo series của SAP: không có cột Item No., SAP cấp mã khi ghi; file "
              + "kết quả có mã đã cấp. File có cột Item No. vẫn dùng được: cột này được bỏ qua, kể "
              + "cả ô có mã."
            : "• Cột Item No.: mã mặt hàng trong SAP.",
        "• Thêm mới: cột không có trong file lấy mặc định của Item Group trong SAP "
        + "(tài khoản, phương pháp tính giá…).",
        "• Tồn tối thiểu / tối đa và khóa mặt hàng theo kho không nhập bằng file "
        + "này: sửa trong SAP.",
        template
            ? "• Sheet Ví dụ: hai mặt hàng ví dụ (chỉ để xem, ứng dụng không đọc sheet này)."
            : "",
        "",
        "Khi sửa mặt hàng đã có",
        "• Chỉ các cột có trong file được sửa; cột không có trong file giữ nguyên trong SAP.",
        "• Ô để trống: giữ nguyên giá trị trong SAP.",
        "• Muốn xóa một giá trị chữ trong SAP: ghi #XOA vào ô (một số cột như "
        + "Description, Item Group không xóa được).",
        "• Bước kiểm tra cho xem từng thay đổi trước → sau; mặt hàng không đổi gì thì không ghi."
    ];

    /// <summary>
    /// The type is not used; the title is the same for every item type.
    /// </summary>
    public override string ExampleTitle(MasterSheet sheet, MasterType type) =>
        $"Sheet {sheet.Name}: mỗi dòng một mặt hàng; {ImportIdLabel} đánh 1, 2, 3…";

    /// <summary>
    /// There are two example rows with no kind. ExampleValue uses number 1 and number 2 to pick
    /// between the two sample items, and any other number gets the second item's values.
    /// </summary>
    public override (int Number, string? Kind)[] ExampleRowsOf(MasterSheet sheet) =>
    [
        (1, null),
        (2, null)
    ];

    /// <summary>
    /// Ví dụ minh họa, chỉ ở sheet chính, không sinh ở cột giá.
    /// </summary>
    public override object? ExampleValue(MasterSheet sheet, string property, int number,
        string kind, MasterType type) =>
        IsPricePath(property) ? null
            : sheet.Collection == ""
                ? property switch
                {
                    "ItemCode" => number == 1 ? "MH000125" : "MH000126",
                    "ItemName" => number == 1 ? "Bánh quy bơ 400g (ví dụ)" : "Nước suối 500ml (ví dụ)",
                    "ForeignName" => number == 1 ? "Butter cookies 400g" : "Mineral water 500ml",
                    "BarCode" => number == 1 ? "8930000000125" : "8930000000126",
                    ManageByField => number == 1 ? "B – Batches" : "N – None",
                    "InventoryUOM" => number == 1 ? "Hộp" : "Chai",
                    "PurchaseUnit" or "SalesUnit" => "Thùng",
                    "SalesItemsPerUnit" or "PurchaseItemsPerUnit" => 24,
                    "PurchaseItem" or "SalesItem" or ActiveField or "InventoryItem" => "Yes",
                    _ => null
                }
                : null;
}
