/*
 * Describes cost centers for a generic master-data engine as one shared, stateless instance. It
 * sets the table, key and name names, a single type, a single sheet of nine fields, query filters,
 * file names, Vietnamese guide text and example rows. The fields, sheet and type list are static
 * arrays; the overridden members return them or constant values. Rows whose code is one of the
 * system codes get a per-row problem message through ObjectProblem.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace SAP_AddOns_WebApp.Services
{
    /// <summary>
    /// Cost center (OPRC): a definition on the shared master-data engine, with its own
    /// sheets, types and fields. The code is the user's choice (SAP does not auto-assign).
    /// </summary>
    public sealed class CostCenterDefinition : MasterDefinition
    {
        /// <summary>
        /// Single shared instance; the private constructor below leaves this as the only way to
        /// obtain the definition.
        /// </summary>
        public static readonly CostCenterDefinition Instance = new CostCenterDefinition();

        /// <summary>
        /// Property name of the dimension field, reused by the field list, PresetOrder,
        /// KeyReadProperties and GroupProperty, so renaming it here changes all of them together.
        /// </summary>
        public const string DimensionField = "InWhichDimension";

        private const string Setup = "Cost Centers – Setup";

        // The five cost centers SAP itself creates as SYSTEM rows: a file row with one of
        // these codes is a per-row problem.
        public override IReadOnlyList<string> SystemCodes { get; } =
            new[] { "Centr_z", "Centr_z2", "Centr_z3", "Centr_z4", "Centr_z5" };

        /// <summary>
        /// No hidden fields and no list sheets: the whole definition lives on the one main sheet.
        /// </summary>
        public override IReadOnlyList<MasterField> HiddenFields { get; } = System.Array.Empty<MasterField>();
        public override IReadOnlyList<MasterSheet> ListSheets { get; } = System.Array.Empty<MasterSheet>();

        /// <summary>
        /// Empty, but built with an ordinal (case-sensitive) comparer for any lookups against it.
        /// </summary>
        public override IReadOnlyDictionary<string, (string Property, string Column)> InternalKeys { get; }
            = new Dictionary<string, (string, string)>(System.StringComparer.Ordinal);

        /// <summary>
        /// Private so that Instance stays the only object of this class.
        /// </summary>
        private CostCenterDefinition()
        {
        }

        // ---- Identity ---------------------------------------------------

        public override string Entity => "ProfitCenters";
        public override string Route => "cost-centers";
        /// <summary>
        /// Identity values are constants; each property pairs with a column the same way as in the
        /// field list, CenterCode with PrcCode and CenterName with PrcName.
        /// </summary>
        public override string ObjectCode => "61";
        public override string Table => "OPRC";
        public override string KeyProperty => "CenterCode";
        public override string NameProperty => "CenterName";
        public override string KeyColumn => "PrcCode";
        public override string NameColumn => "PrcName";
        public override string ImportIdLabel => "Dòng";
        public override string Noun => "cost center";
        public override string FilePrefix => "CostCenter";

        /// <summary>
        /// Accepted titles for the code column: the field's title, its property name, its column
        /// name and two general words, so a header using any of them can match.
        /// </summary>
        public override string[] CodeTitles => new[] { "Cost Center", "CenterCode", "PrcCode", "Code", "Mã" };

        public override string PropertiesQuery => "";
        /// <summary>
        /// Starts with name, dimension, start date and the base ActiveField, in that order.
        /// </summary>
        public override string[] PresetOrder => new[] { "CenterName", DimensionField, "EffectiveFrom", ActiveField };

        public override string[] UserTables => new[] { "OPRC" };

        /// <summary>
        /// Grouping uses the same "Dimensions" lookup and DimCode column as the Dimension field in
        /// the list below.
        /// </summary>
        public override string GroupLookup => "Dimensions";
        public override string GroupProperty => DimensionField;
        public override string GroupColumn => "DimCode";

        /// <summary>
        /// Empty strings: no look-alike property or column is set for cost centers.
        /// </summary>
        public override string LookAlikeProperty => "";
        public override string LookAlikeColumn => "";

        // ---- Field lists --------------------------------------------------

        public override string[] KeyReadProperties => new[] { "CenterCode", "CenterName", DimensionField, ActiveField };

        // ---- Behaviour ----------------------------------------------------

        public override bool HasImportId => false;   // a cost center is chosen by the user — the key is the identifier
        public override bool HasSeries => false;     // and SAP does not auto-assign one

        /// <summary>
        /// The same active-only filter in two query languages: the SQL form compares the table
        /// column with 'Y', while the OData form uses the enum value 'tYES'.
        /// </summary>
        public override string ActiveSql => "T0.\"Active\" = 'Y'";
        public override string ActiveOData => "Active eq 'tYES'";
        /// <summary>
        /// Links the start and end dates, both of which are fields in the list below.
        /// </summary>
        public override (string From, string To)[] DatePairs => new[] { ("EffectiveFrom", "EffectiveTo") };

        // ---- Type table -----------------------------------------------------

        public override IReadOnlyList<MasterType> Types => CenterTypes;

        /// <summary>
        /// MainFields and Main both point at the static arrays below, so the sheet and the field
        /// list share one array.
        /// </summary>
        public override IReadOnlyList<MasterField> MainFields => Fields;
        public override MasterSheet Main => MainSheet;

        /// <summary>
        /// No order columns for any sheet; yield break gives an empty sequence.
        /// </summary>
        public override IEnumerable<string> OrderColumns(MasterSheet sheet)
        {
            yield break;
        }

        // ---- Which rows a file may not touch --------------------------------

        // The system cost centers are SAP's own: a file may not create or change them — the
        // application names the code in the report instead of sending a write SAP would reject.
        public bool IsSystem(string code) => System.Linq.Enumerable.Contains(
            SystemCodes, code, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Depends only on the code; existing, type and mode do not affect the result. The match
        /// ignores case, so "centr_z2" counts as "Centr_z2" and returns a Vietnamese message
        /// telling the user to delete the row; any other code returns null.
        /// </summary>
        public override string? ObjectProblem(JsonElement existing, MasterType type, string mode, string code)
            => IsSystem(code)
                ? $"\"{code}\" là cost center hệ thống của SAP (General Centre), không sửa được. Xóa dòng này khỏi file."
                : null;

        // ---- File names -------------------------------------------------------

        public override string FileName(MasterType type, string kind, string company, string stamp)
            => kind switch
            {
                "EXPORT" => $"CostCenter_{company}_{stamp}.xlsx",
                "TEMPLATE" => "CostCenter_Mau_" + company + ".xlsx",
                "CHECK" => "CostCenter_KiemTra_" + stamp + ".xlsx",
                "UNDO" => "CostCenter_HoanTac_" + stamp + ".xlsx",
                _ => "CostCenter_KetQua_" + stamp + ".xlsx",
            };

        // ---- The sheets ---------------------------------------------------------

        private static readonly IReadOnlyList<MasterType> CenterTypes = new[]
        {
            new MasterType("C", "", "Cost center", "Cost Centers", "cost center", "", ""),
        };

        /// <summary>
        /// Nine fields, all on the same sheet title. Five are RequiredToCreate (code, name,
        /// dimension, start date, Active). Three are Clearable (sort code, type, end date), and the
        /// end date also sets ClearsDate. The lookups draw on "Dimensions", "CostCenterTypes" and
        /// "Employees".
        /// </summary>
        private static readonly IReadOnlyList<MasterField> Fields = new[]
        {
            new MasterField("CenterCode", "PrcCode", "Cost Center", "Cost Centers – Setup", MasterKind.Text,
                "Mã cost center, tự đặt (SAP không cấp mã tự động). Chứng từ, bút toán chọn mã này ở cột Distr. Rule; không trùng mã quy tắc phân bổ đã có.",
                RequiredToCreate: true),
            new MasterField("CenterName", "PrcName", "Name", "Cost Centers – Setup", MasterKind.Text,
                "Tên cost center. Bắt buộc khi thêm mới.", null, false, true,
                RequiredToCreate: true),
            new MasterField(DimensionField, "DimCode", "Dimension", "Cost Centers – Setup", MasterKind.IntegerLookup,
                "Chiều (dimension) của cost center, chọn trong các chiều đang dùng. Bắt buộc khi thêm mới; cost center đã có không đổi được chiều.",
                "Dimensions", RequiredToCreate: true),
            new MasterField("GroupCode", "GrpCode", "Sort Code", "Cost Centers – Setup", MasterKind.Text,
                "Mã sắp xếp, dùng để chọn cost center trong báo cáo.", Clearable: true),
            new MasterField("CostCenterType", "CCTypeCode", "Cost Center Type", "Cost Centers – Setup", MasterKind.Lookup,
                "Loại cost center (danh mục Cost Center Types của SAP).", "CostCenterTypes", Clearable: true),
            new MasterField("EffectiveFrom", "ValidFrom", "Effective From", "Cost Centers – Setup", MasterKind.Date,
                "Ngày bắt đầu hiệu lực. Nên điền ngày trước chứng từ sớm nhất sẽ dùng cost center (ví dụ ngày số dư đầu kỳ).",
                RequiredToCreate: true),
            new MasterField("EffectiveTo", "ValidTo", "Effective To", "Cost Centers – Setup", MasterKind.Date,
                "Ngày hết hiệu lực; để trống nếu không có. #XOA: bỏ ngày hết hiệu lực.", Clearable: true, ClearsDate: true),
            new MasterField("Active", "Active", "Active", "Cost Centers – Setup", MasterKind.YesNo,
                "Yes: đang dùng; No: ngừng dùng (chứng từ không chọn được). Không xóa cost center bằng file: muốn bỏ thì đặt No.",
                Options: MasterDefinition.YesNo, RequiredToCreate: true),
            new MasterField("CenterOwner", "CCOwner", "Owner", "Cost Centers – Setup", MasterKind.IntegerLookup,
                "Nhân viên phụ trách cost center.", "Employees"),
        };

        /// <summary>
        /// The single sheet reads table OPRC keyed on PrcCode and carries the same Fields array as
        /// MainFields.
        /// </summary>
        private static readonly MasterSheet MainSheet = new MasterSheet(
            "Cost Centers", "", "OPRC", System.Array.Empty<string>(), null, "PrcCode", Fields, "cost center", true);

        // ---- User guide ------------------------------------------------------------

        public override IEnumerable<string> GuideLines(MasterType type, string mode, bool manual, bool template)
        {
            // Guide text does not depend on type, mode or manual; only template changes one line.
            yield return "Cách điền";
            yield return "• Sheet " + Main.Name + ": mỗi dòng là một cost center. Cột Cost Center (mã) luôn phải điền, không trùng; SAP không cấp mã tự động cho cost center.";
            yield return "• Dimension (khi công ty dùng nhiều chiều): chọn chiều trong danh sách (\"1 – tên chiều\"), gõ chỉ số chiều cũng được. Cost center đã có không đổi được chiều.";
            yield return "• SAP tự tạo quy tắc phân bổ cùng mã cho mỗi cost center: chứng từ, bút toán chọn mã này ở cột Distr. Rule. Vì vậy mã cost center mới không được trùng mã một quy tắc phân bổ đã có.";
            yield return "• Effective From: nên điền ngày trước chứng từ sớm nhất sẽ dùng cost center (ví dụ ngày số dư đầu kỳ). Để trống thì SAP tự đặt ngày, chứng từ trước ngày đó không chọn được cost center.";
            yield return "• Không xóa cost center bằng file: muốn ngừng dùng thì Active = No.";
            // When template is false this yields an empty string instead of skipping, so the
            // sequence has the same number of lines either way.
            yield return template ? "• Sheet Ví dụ: cost center ví dụ (chỉ để xem, ứng dụng không đọc sheet này)." : "";
            // Blank line separating the filling rules from the editing rules.
            yield return "";
            yield return "Khi sửa cost center đã có";
            yield return "• Chỉ các cột có trong file được sửa; cột không có trong file giữ nguyên trong SAP.";
            yield return "• Ô để trống: giữ nguyên giá trị trong SAP.";
            // The columns listed here are the Clearable fields above, plus text UDFs.
            yield return "• Muốn xóa Sort Code, Cost Center Type, UDF chữ hoặc ngày Effective To: ghi #XOA vào ô.";
            yield return "• Cost center đang ngừng dùng: SAP không cho đổi ngày hiệu lực; đặt Active = Yes cùng lúc, hoặc sửa trong SAP.";
            yield return "• Bước kiểm tra cho xem từng thay đổi trước → sau; cost center không đổi gì thì không ghi.";
        }

        /// <summary>
        /// Uses the sheet's own name, so for the main sheet it reads "Sheet Cost Centers: …".
        /// </summary>
        public override string ExampleTitle(MasterSheet sheet, MasterType type)
            => "Sheet " + sheet.Name + ": mỗi dòng một cost center; cột Cost Center (mã) luôn phải điền.";

        /// <summary>
        /// Three example rows numbered 1 to 3, none with a kind.
        /// </summary>
        public override (int Number, string? Kind)[] ExampleRowsOf(MasterSheet sheet)
            => new[] { (1, (string?)null), (2, (string?)null), (3, (string?)null) };

        /// <summary>
        /// Number 1 gives KD02 and number 2 gives ONL; 3 and any other number fall to the default
        /// MN. EffectiveFrom is January 1 of the current year, so a run in year Y gives Y-01-01.
        /// Active is "Yes". Every other property, such as Dimension or Sort Code, gets null.
        /// </summary>
        public override object? ExampleValue(MasterSheet sheet, string property, int number, string kind, MasterType type)
            => property switch
            {
                "CenterCode" => number switch { 1 => "KD02", 2 => "ONL", _ => "MN" },
                "CenterName" => number switch
                {
                    1 => "Phòng Kinh doanh 2 (ví dụ)",
                    2 => "Kênh online (ví dụ)",
                    _ => "Miền Nam (ví dụ)",
                },
                "EffectiveFrom" => new System.DateTime(System.DateTime.Today.Year, 1, 1),
                ActiveField => "Yes",
                _ => null,
            };
    }
}
