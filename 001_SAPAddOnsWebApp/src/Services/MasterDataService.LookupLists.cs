/*
 * Saves and loads per-target column templates for the master-data Excel export, and reads the SAP
 * lookup lists that fill dropdown cells. Save cleans the user's column choices, checks each one
 * against the definition, adds the name column and any missing key columns, and stores the result
 * as JSON under TemplateKey. GetSaved reads the template back under that same key. ListsAsync
 * reads each distinct lookup through ISapReads into ListValue lists keyed by lookup name, and
 * turns read failures into user notes instead of errors. ValuesOf picks the list for one cell, and
 * ListText formats one entry for display.
 */
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Xuất/đọc Excel cho trang Thêm Master Data (v2 §60.48.2025.02): lưu template theo loại
/// đối tác, đọc danh mục tra cứu cho ô dropdown rồi chèn vào file xuất.
/// </summary>
public sealed partial class MasterDataService
{
    /// <summary>Template đã lưu của loại này; null nếu chưa lưu.</summary>
    public List<DocumentTemplateColumn>? GetSaved(MasterDefinition definition, UdfSapTargetRow target)
    {
        // Uses the same TemplateKey(target, definition) key that Save writes, so a template is
        // only found for the target and definition it was saved under.
        var json = _storage.ReadDocumentTemplate(TemplateKey(target, definition));
        // Null both when nothing is stored and when the stored JSON deserializes to null.
        return json is null
            ? null
            : JsonSerializer.Deserialize<SavedDocumentTemplate>(json)?.Columns;
    }

    /// <summary>
    /// Lưu template chọn cột (v2 hàng 49, §60.48.2025.02 #22): đúng danh sách cột người
    /// dùng chọn, đúng thứ tự. Trả cột đã lưu (cột giá và danh mục đã bỏ thì lọc bỏ; cột
    /// không dùng được thì báo lỗi).
    /// </summary>
    public List<DocumentTemplateColumn> Save(MasterDefinition definition, MasterTemplateSaveRequest request)
    {
        // The target resolved from the request decides which stored template this save overwrites.
        var target = Target(request);
        // Columns are collected in the order the user sent them, and that order is what gets
        // stored.
        var columns = new List<DocumentTemplateColumn>();
        foreach (var raw in request.Columns)
        {
            // A null path is treated as empty and then skipped, like a blank one.
            var path = (raw.Path ?? "").Trim();
            // Duplicates keep only their first position: if "CardName" arrives twice, the second
            // copy is dropped without error.
            if (path.Length == 0 || columns.Any(c => c.Path == path)) continue;
            // Giá bán/giá vốn (tay duyệt #2, Notes.md Guideline v2 §2) bỏ khỏi toàn bộ hệ thống — không
            // cho một template lưu lại chúng rồi tạo bởi một luồng khác.
            if (ItemDefinition.IsPricePath(path))
                continue;
            // Danh mục bỏ hẳn trên môi trường này (Guideline v2 Item #1e) thì ô đó cũng không dùng được,
            // không thì hai bước tải-về/nhập-lên lệch nhau.
            if (definition.RemovedLists.Keys.Any(root =>
                    path == root || path.StartsWith(root + ".", StringComparison.Ordinal)))
                continue;
            // The path is split into its sheet and the property on that sheet, and the usable
            // check below needs both.
            var (sheet, property) = definition.Split(path);
            // A column is usable only on a sheet that goes into the file, and only if it is a
            // known field, a user field starting with "U_", or, on the main sheet, "Properties1"
            // to "Properties64"; for example "Properties12" passes, while "Properties65" and
            // "PropertiesX" fail.
            var usable = sheet.InFile && (sheet.Fields.Any(f => f.Property == property)
                || property.StartsWith("U_", StringComparison.Ordinal)
                || (sheet.IsMain
                    && property.StartsWith("Properties", StringComparison.Ordinal)
                    && int.TryParse(property.AsSpan("Properties".Length), out var n) && n is >= 1 and <= 64));
            // Mã là khóa: file lưu tên, lúc nhập mã đổi theo → #30 (Notes.md Guideline v2, 2026-05-25).
            if (sheet.IsMain && property == definition.KeyProperty)
                usable = false;
            // One unusable column aborts the whole save with ArgumentException before anything is
            // stored, so a partly valid request never replaces the old template.
            if (!usable)
                throw new ArgumentException($"Cột '{path}' không dùng được trong template {definition.Noun}.");
            // A null label becomes empty, and labels longer than 256 characters are cut to their
            // first 256.
            var label = (raw.Label ?? "").Trim();
            // DataType is stored as sent, with null turned into an empty string.
            columns.Add(new DocumentTemplateColumn
            {
                Path = path,
                Label = label.Length > 256 ? label[..256] : label,
                DataType = raw.DataType ?? "",
            });
        }

        // The name column is always present in a saved template; when the user left it out it is
        // put first, with the label from the main sheet's field.
        if (!columns.Any(c => c.Path == definition.NameProperty))
            columns.Insert(0, new DocumentTemplateColumn
            {
                Path = definition.NameProperty,
                Label = definition.MainField(definition.NameProperty).Label,
            });
        // Số dòng SAP (LinesNum) thuộc mã nào thì chồng mã vào bên trái — cũng là cột mã (v2 #30).
        foreach (var sheet in definition.FileLists.Where(s => s.KeyContainer != null))
            foreach (var key in Enumerable.Reverse(sheet.KeyProperties))
                if (!columns.Any(c => c.Path == sheet.Collection + "." + key)
                    && columns.FindIndex(c => c.Path == sheet.Collection + ".LinesNum") is var at and >= 0)
                    columns.Insert(at,
                        new DocumentTemplateColumn
                        {
                            Path = sheet.Collection + "." + key,
                            Label = sheet.Fields.First(f => f.Property == key).Label,
                        });

        // Storing happens only after the name and key columns are added, so the JSON that GetSaved
        // reads back matches the list returned here. Each missing key column of a collection is
        // inserted just left of its LinesNum column, and nothing is added when that collection has
        // no LinesNum column.
        _storage.SaveDocumentTemplate(TemplateKey(target, definition),
            JsonSerializer.Serialize(new SavedDocumentTemplate { Columns = columns }));
        // The caller gets the final list, which may differ from the request by dropped, truncated
        // or added columns.
        return columns;
    }
    // ---------------- Đọc danh mục tra cứu → ô dropdown -----------------

    internal async Task<Dictionary<string, List<ListValue>>> ListsAsync(
        ISapReads reads, IEnumerable<string> lookups, MasterType type, List<string> notes, CancellationToken cancellationToken)
    {
        // Keys are compared ordinally, so "groups" is a different key from "Groups" and would
        // reach the default branch and throw. UDF: and Partner: lookups are filtered out, and
        // repeated lookups are read only once.
        var lists = new Dictionary<string, List<ListValue>>(StringComparer.Ordinal);
        // Ô UDF/Partner không đọc danh mục chung ở đây.
        foreach (var lookup in lookups.Where(l => !l.StartsWith("UDF:", StringComparison.Ordinal)
            && !l.StartsWith("Partner:", StringComparison.Ordinal)).Distinct(StringComparer.Ordinal))
        {
            // The catch clauses separate three cases. An unknown lookup name is rethrown as
            // ArgumentException. Cancellation requested through this token propagates. Any other
            // failure, including an OperationCanceledException not caused by this token, becomes a
            // note.
            try
            {
                // The entry is assigned only after its read finishes, so a failed lookup leaves no
                // key in the dictionary. In each branch the fourth ListValue argument comes from
                // the row's locked, frozen, inactive, disabled or not-active state.
                lists[lookup] = lookup switch
                {
                    "Groups" => (await reads.GetPagedAsync(new StiEntityQuery("MdGroups"), cancellationToken))
                        .Where(r => Field(r, "Active") != "tNO")
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "",
                            Yes(r, "Locked"))).ToList(),
                    "Currencies" => (await reads.GetPagedAsync(new StiEntityQuery("MdCurrencies"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false))
                        .Append(new ListValue("##", "All Currencies", "", false)).ToList(),
                    "PaymentTerms" => (await reads.GetPagedAsync(new StiEntityQuery("MdPaymentTerms"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "PriceLists" => (await reads.GetPagedAsync(new StiEntityQuery("MdPriceLists"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "SalesPersons" => (await reads.GetPagedAsync(new StiEntityQuery("MdSalesPersons"), cancellationToken))
                        .Select(r =>
                        {
                            // SalesPersons are flagged when Active is either "tNO" or "N", which
                            // covers both forms of a false value.
                            var active = Field(r, "Active");
                            // All sales persons are kept, and inactive ones are flagged but not
                            // filtered out, unlike Groups, where rows with Active "tNO" are
                            // dropped.
                            return new ListValue(Field(r, "Code"), Field(r, "Name"), "",
                                active is "tNO" or "N");
                        }).ToList(),
                    "ControlAccounts" => (await reads.GetPagedAsync(new StiEntityQuery("MdAccounts"), cancellationToken))
                        .Where(r => Yes(r, "Control"))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", Yes(r, "Frozen"))).ToList(),
                    "Accounts" => (await reads.GetPagedAsync(new StiEntityQuery("MdAccounts"), cancellationToken))
                        .Where(r => !Yes(r, "Control"))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", Yes(r, "Frozen"))).ToList(),
                    "ShippingTypes" => (await reads.GetPagedAsync(new StiEntityQuery("MdShippingTypes"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "Industries" => (await reads.GetPagedAsync(new StiEntityQuery("MdIndustries"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "FactoringIndicators" => (await reads.GetPagedAsync(new StiEntityQuery("MdFactoringIndicators"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "EmailGroups" => (await reads.GetPagedAsync(new StiEntityQuery("MdEmailGroups"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "Territories" => (await reads.GetPagedAsync(new StiEntityQuery("MdTerritories"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", Yes(r, "Inactive"))).ToList(),
                    "Languages" => (await reads.GetPagedAsync(new StiEntityQuery("MdLanguages"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "Projects" => (await reads.GetPagedAsync(new StiEntityQuery("MdProjects"), cancellationToken))
                        .Select(r =>
                        {
                            // Projects use the same Active rule as SalesPersons: "tNO" or "N" sets
                            // the flag, and the row is still listed.
                            var active = Field(r, "Active");
                            // The third argument stays empty, because only States and Banks carry
                            // a country as context.
                            return new ListValue(Field(r, "Code"), Field(r, "Name"), "",
                                active is "tNO" or "N");
                        }).ToList(),
                    "Countries" => (await reads.GetPagedAsync(new StiEntityQuery("MdCountries"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "States" => (await reads.GetPagedAsync(new StiEntityQuery("MdStates"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), Field(r, "Country"), false)).ToList(),
                    "Banks" => (await reads.GetPagedAsync(new StiEntityQuery("MdBanks"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), Field(r, "Country"), false)).ToList(),
                    "Branches" => (await reads.GetPagedAsync(new StiEntityQuery("MdBranches"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", Yes(r, "Disabled"))).ToList(),
                    "Employees" => (await reads.GetPagedAsync(new StiEntityQuery("MdEmployees"), cancellationToken))
                        .Select(r =>
                        {
                            // Trimming removes the extra space when one name part is empty, so
                            // "Anna" with no last name gives "Anna" and not "Anna ".
                            var name = (Field(r, "FirstName") + " " + Field(r, "LastName")).Trim();
                            // Active is read once so that both of its false forms can be tested.
                            var active = Field(r, "Active");
                            // Employees are identified by Code, with the joined first and last
                            // name as display text.
                            return new ListValue(Field(r, "Code"), name, "", active is "tNO" or "N");
                        }).ToList(),
                    // Nhóm thuế (v2 #35): nhà cung cấp (S) dùng nhóm đầu vào, còn lại nhóm đầu ra.
                    "VatGroups" => await new ReadScope { reads = reads, cancellationToken = cancellationToken }.VatGroupsAsync(type.Code == "S"),
                    "InputVatGroups" => await new ReadScope { reads = reads, cancellationToken = cancellationToken }.VatGroupsAsync(true),
                    "OutputVatGroups" => await new ReadScope { reads = reads, cancellationToken = cancellationToken }.VatGroupsAsync(false),
                    "ItemGroups" => (await reads.GetPagedAsync(new StiEntityQuery("MdItemGroups"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    "Warehouses" => (await reads.GetPagedAsync(new StiEntityQuery("MdWarehouses"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", Yes(r, "Inactive"))).ToList(),
                    // Nhóm ĐVT (v2 #12 q2): nhãn "Tên (Mô tả)" khi mô tả khác tên, kèm nhóm "Manual".
                    "UoMGroups" => (await reads.GetPagedAsync(new StiEntityQuery("MdUoMGroups"), cancellationToken))
                        .Where(r => Field(r, "Code") != "-1")
                        .Select(r => new ListValue(Field(r, "Code"), UnitName(Field(r, "Name"), Field(r, "Description")), "", false))
                        .Prepend(new ListValue("-1", "Manual", "", false)).ToList(),
                    // Đơn vị tính (v2 #12 hàng 43-44): nhãn như nhóm ĐVT, kèm "Manual".
                    "UoMs" => (await reads.GetPagedAsync(new StiEntityQuery("MdUoMs"), cancellationToken))
                        .Where(r => Field(r, "Code") != "-1")
                        .Select(r => new ListValue(Field(r, "Code"), UnitName(Field(r, "Name"), Field(r, "Description")), "", false))
                        .Prepend(new ListValue("-1", "Manual", "", false)).ToList(),
                    // Nhà sản xuất (v2 mẫu SP): định dạng Code+Name.
                    "Manufacturers" => (await reads.GetPagedAsync(new StiEntityQuery("MdManufacturers"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    // Chiều (v2 #12 hàng 25).
                    "Dimensions" => (await reads.GetPagedAsync(new StiEntityQuery("MdDimensions"), cancellationToken)).Select(DimensionValue).ToList(),
                    // Loại cost center (v2 hàng 25).
                    "CostCenterTypes" => (await reads.GetPagedAsync(new StiEntityQuery("MdCostCenterTypes"), cancellationToken))
                        .Select(r => new ListValue(Field(r, "Code"), Field(r, "Name"), "", false)).ToList(),
                    _ => throw new ArgumentException($"Danh mục '{lookup}' không có.")
                };
            }
            catch (ArgumentException) { throw; }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The missing list is explained to the user through notes. That cell then gets no
                // dropdown, and the value is left for SAP to check on write.
                notes.Add($"Không đọc được danh mục {LookupWord(lookup)}: {SapReadQueries.Reason(ex)}. Ô của danh mục này không có danh sách chọn; SAP kiểm tra khi ghi.");
            }
        }

        // The dictionary has no entry for lookups that failed or for UDF: and Partner: lookups, so
        // callers must treat a missing key as "no list".
        return lists;
    }

    /// <summary>Nhãn "Mã (Tên)"; chỉ mã khi tên trống hoặc trùng mã.</summary>
    private static string UnitName(string code, string name) =>
        name.Length == 0 || name.Equals(code, StringComparison.OrdinalIgnoreCase) ? code
        : code.Length == 0 ? name : $"{code} ({name})";

    /// <summary>
    /// Maps a lookup key to the wording used in the failure note from ListsAsync; an unknown key is
    /// shown as it stands.
    /// </summary>
    private static string LookupWord(string lookup) => lookup switch
    {
        "Groups" => "nhóm đối tác",
        "Currencies" => "tiền tệ",
        "PaymentTerms" => "điều khoản thanh toán",
        "PriceLists" => "bảng giá",
        "SalesPersons" => "nhân viên bán hàng / mua hàng",
        "ControlAccounts" => "tài khoản công nợ (Control Account)",
        "Accounts" => "tài khoản",
        "ShippingTypes" => "hình thức vận chuyển",
        "Industries" => "ngành nghề",
        "Territories" => "vùng",
        "Languages" => "ngôn ngữ",
        "Projects" => "dự án",
        "Countries" => "quốc gia",
        "States" => "tỉnh / bang",
        "Banks" => "ngân hàng",
        "Branches" => "chi nhánh",
        "Employees" => "nhân viên",
        "VatGroups" => "nhóm thuế",
        "FactoringIndicators" => "factoring indicator",
        "EmailGroups" => "nhóm email",
        "InputVatGroups" => "nhóm thuế đầu vào",
        "OutputVatGroups" => "nhóm thuế đầu ra",
        "ItemGroups" => "nhóm mặt hàng",
        "Warehouses" => "kho",
        "UoMGroups" => "nhóm đơn vị tính",
        "UoMs" => "đơn vị tính",
        "Manufacturers" => "nhà sản xuất",
        "Dimensions" => "chiều (dimension)",
        "CostCenterTypes" => "loại cost center",
        _ => lookup,
    };

    /// <summary>Danh sách giá trị của ô cụ thể (ô mục UDF tra bảng UDV của chính mục đó).</summary>
    internal static List<ListValue>? ValuesOf(MasterField field, string path, FieldSet fields, Dictionary<string, List<ListValue>> lists) =>
        field.Lookup is null ? null
        : field.Lookup.StartsWith("UDF:", StringComparison.Ordinal)
            ? fields.UserValues.GetValueOrDefault(path)
            : lists.GetValueOrDefault(field.Lookup);

    /// <summary>"Mã – tên (ngữ cảnh)".</summary>
    internal static string ListText(ListValue value)
    {
        // Name is trimmed first, so a name made only of spaces counts as empty.
        var text = value.Name.Trim();
        // Context is appended in parentheses, for example Name "North" with Context "VN" gives
        // "North (VN)". An empty name with a context still gives "(VN)".
        if (value.Context.Length > 0) text = $"{text} ({value.Context})".Trim();
        // With text the result is "Id – text", such as "01 – North (VN)"; with no name and no
        // context it is just the Id.
        return text.Length == 0 ? value.Id : $"{value.Id} – {text}";
    }

    /// <summary>
    /// Builds one line from an exception and all of its inner exceptions.
    /// </summary>
    private static string Flatten(Exception ex)
    {
        // Messages are gathered from the outermost exception inward.
        var parts = new List<string>();
        // Follows InnerException until it reaches null, so every level of nesting is included.
        for (Exception? e = ex; e is not null; e = e.InnerException) parts.Add(e.Message);
        // Repeated messages appear once, in first-seen order: outer "A", inner "B", innermost "A"
        // gives "A | B".
        return string.Join(" | ", parts.Distinct());
    }
}
