using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Templated create and update of SAP master records: business partners, items and cost centers.
/// A file is validated on upload, previewed, then written row by row.
/// </summary>
public sealed partial class MasterDataService
{
    /// <summary>
    /// Issues advising the client that a row may duplicate a master already in the database — a
    /// warning, never a block (SAP is the judge of actual duplicates).
    /// </summary>
    private async Task WarnLookAlikesAsync(
        Plan plan, ISapReads reads, string mainSheet, CancellationToken cancellationToken)
    {
        var definition = plan.Def;
        var items = definition is ItemDefinition;
        var centers = definition is CostCenterDefinition;
        var adds = plan.Items.Where(i => i.Kind == "add").ToList();
        var property = definition.LookAlikeProperty;
        var checkedItems = plan.Items.Where(i => i.UpdateByCode && !i.Error).ToList();
        // Only rows keyed by code and free of errors are checked. With none, no read is made.
        if (checkedItems.Count == 0) return;

        var columns = plan.Layout![0].Columns;

        // The file's look-alike values, one per checked row.
        var lookColumn = property.Length == 0 ? null : columns.FirstOrDefault(c => c.Field.Property == property);
        var nameColumn = columns.FirstOrDefault(c => c.Field.Kind == MasterKind.Text && c.Field.Property == definition.NameProperty);
        var valueOf = new Dictionary<PlanItem, string>();
        if (lookColumn != null)
            foreach (var item in checkedItems)
                if (item.Payload?[property] is JsonValue v && v.TryGetValue<string>(out var value) && value.Length > 0)
                    valueOf[item] = value;

        var found = new List<JsonElement>();
        try
        {
            // Tax IDs (or whatever the look-alike property is) — one chunked read per 1000
            // distinct values.
            foreach (var chunk in valueOf.Values.Distinct(StringComparer.Ordinal).Chunk(ReadChunk))
                found.AddRange((await reads.ReadMasterAsync(new MasterReadRequest(
                    definition.Entity, new MasterFilter { TaxIds = chunk.ToList() },
                    MasterReadFields.Keys, [], MasterDataSql.MaxLimit), cancellationToken)).Objects);

            // Names of the rows that will be ADDED, for the reverse look. Same chunked read.
            foreach (var chunk in adds.Select(i => i.Name).Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Chunk(ReadChunk))
                found.AddRange((await reads.ReadMasterAsync(new MasterReadRequest(
                    definition.Entity, new MasterFilter { Names = chunk.ToList() },
                    MasterReadFields.Keys, [], MasterDataSql.MaxLimit), cancellationToken)).Objects);

            // This flag is set only after both reads have succeeded. On failure, NameCodes stays
            // incomplete and the flag stays false.
            plan.NameCodesKnown = true;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            // A failed read leaves a single warning on the first checked row and skips every
            // look-alike check, so the upload is not blocked.
            checkedItems[0].Issues.Add(Warning("",
                $"Không đọc được SAP để tìm {definition.Noun} trùng {(lookColumn == null ? "" : lookColumn.Label + " / ")}tên: " + SapReadQueries.Reason(ex)));
            return;
        }

        // Records are reduced to code, look-alike value and name, with one entry kept per code,
        // because a record may come back from both the tax-ID read and the name read. A JSON null
        // or a missing property becomes an empty string. Quotes are trimmed from the raw text, so
        // a numeric value compares as text.
        var existing = found.Select(m => (
                Code: m.GetProperty(definition.KeyProperty).GetString() ?? "",
                TaxId: m.TryGetProperty(property, out var value) && value.ValueKind != JsonValueKind.Null
                    ? Convert.ToString(value.GetRawText().Trim('"'), CultureInfo.InvariantCulture)?.Trim() ?? "" : "",
                Name: m.TryGetProperty(definition.NameProperty, out var nm) && nm.ValueKind != JsonValueKind.Null ? nm.GetString() ?? "" : ""))
            .DistinctBy(e => e.Code).ToList()!;

        // Existing name → codes, built from every record read.
        foreach (var e in existing.Where(e => e.Name.Length > 0))
        {
            // Names are keyed as SAP returns them. Codes under one name are unique, matched by
            // ordinal comparison.
            if (!plan.NameCodes.TryGetValue(e.Name, out var codes))
                plan.NameCodes[e.Name] = codes = new HashSet<string>(StringComparer.Ordinal);
            codes.Add(e.Code);
        }

        foreach (var item in checkedItems)
        {
            var look = valueOf.GetValueOrDefault(item);
            // Clashes come from existing records with the same value and from other checked rows
            // in the file with the same value. A row with no value in the look-alike column gets
            // none.
            var clashes = look == null ? new List<string>() : existing
                .Where(e => e.TaxId == look)
                .Select(e => e.Code + " – " + e.Name)
                .Concat(checkedItems.Where(o => !ReferenceEquals(o, item) && valueOf.GetValueOrDefault(o) == look)
                    .Select(o => $"dòng {o.Row} của file"))
                .ToList();
            if (clashes.Count > 0)
                item.Issues.Add(At("warning", mainSheet, item.Row, lookColumn,
                    items
                        ? $"Nghi trùng: {lookColumn!.Label} {look} đã dùng cho {string.Join(", ", clashes.Take(3))}. " +
                          $"Vẫn {(item.Kind == "add" ? "thêm" : "ghi")} được; kiểm tra lại nếu nhập nhầm."
                        : $"Nghi trùng: Federal Tax ID {look} đã dùng cho {string.Join(", ", clashes.Take(3))}. Vẫn thêm được; kiểm tra lại nếu đây là cùng một công ty."));

            // Reverse look, additions only: a row whose name is already in SAP or elsewhere in the
            // file, reported only when no look-alike was found above.
            if (adds.Contains(item))
            {
                // Name matching here is exact and case-sensitive, even though the names read from
                // SAP were deduplicated ignoring case.
                var named = existing
                    .Where(e => e.Name == item.Name)
                    // A tax ID already used by an existing record is the look-alike above, not this.
                    .Select(e => e.Code)
                    .Concat(adds.Where(o => o.Name == item.Name && !ReferenceEquals(o, item))
                        .Select(o => $"dòng {o.Row} của file"))
                    .ToList();
                // The name warning is suppressed when a value clash was already reported, so a row
                // carries at most one look-alike warning.
                if (named.Count > 0 && clashes.Count == 0)
                    item.Issues.Add(At(
                        "warning", mainSheet, item.Row, nameColumn,
                        definition is ItemDefinition
                            ? "Nghi trùng: đã có mặt hàng cùng tên (" + string.Join(", ", named.Take(3)) + "). Vẫn thêm được; kiểm tra lại nếu là cùng một mặt hàng."
                            : definition is CostCenterDefinition
                                ? "Nghi trùng: đã có cost center cùng tên" +
                                  (item.ScopeText.Length > 0 ? " ở chiều " + item.ScopeText : "") +
                                  $" ({string.Join(", ", named.Take(3))}). Vẫn {(item.Kind == "add" ? "thêm" : "ghi")} được; kiểm tra lại nếu là cùng một cost center."
                                : "Nghi trùng: đã có đối tác cùng tên (" + string.Join(", ", named.Take(3)) + "). Vẫn thêm được; kiểm tra lại nếu đây là cùng một công ty."));
            }
        }
    }

    /// <summary>
    /// Items already transacted are partly locked by SAP — the server rejects those changes with an
    /// error that names no field. Read which item codes have transactions and mark the file's
    /// changed cells on those items, so the field is named before the write. A read that can't run
    /// only loses the check and leaves a note.
    /// </summary>
    private static async Task CheckLockedFieldsAsync(
        Plan plan, ISapReads reads, string mainSheet, List<string> notes, CancellationToken cancellationToken)
    {
        // Only error-free rows that have a code and changed at least one lockable field need the
        // transaction read.
        var items = plan.Items.Where(i => i.Locked.Count > 0 && !i.Error && i.Code.Length > 0).ToList();
        if (items.Count == 0) return;
        HashSet<string> used;
        try
        {
            var result = await reads.ReadAsync("MdItemsWithTransactions",
                SapReadArgs.List("codes", items.Select(i => i.Code).Distinct(StringComparer.OrdinalIgnoreCase)), cancellationToken);
            // Codes are compared ignoring case, matching the distinct codes sent in the read.
            used = result.Rows.Select(r => Convert.ToString(r.GetValueOrDefault("ItemCode"), CultureInfo.InvariantCulture) ?? "")
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            // A failed read turns into a general note that lists the lockable fields. No cell is
            // marked.
            notes.Add("Không kiểm được mặt hàng nào đã có giao dịch kho (cần kết nối DB hoặc DI API). Đổi Manage Item by, Valuation Method, UoM Group, Inventory Item, Item Type của mặt hàng đã có giao dịch: SAP báo lỗi khi ghi. " + SapReadQueries.Reason(ex));
            return;
        }
        foreach (var item in items.Where(i => used.Contains(i.Code)))
            foreach (var (field, pre, post) in item.Locked)
                item.Issues.Add(At(
                    "error", mainSheet, item.Row, field,
                    $"mặt hàng đã có giao dịch kho, SAP không cho đổi từ {Shown(pre, false, field, plan)} sang {Shown(post, false, field, plan)}. Để nguyên ô này như trong SAP" +
                    (field.Field.Property == "ManageItemBy" ? "; muốn quản lý theo lô / serial thì tạo mã mặt hàng mới." : "."),
                    null, true));
    }

    public MasterDataService(DbConfigurationService storage, UdfSapService sap, SapReadService reads,
        ILogger<MasterDataService> logger)
    {
        _storage = storage;
        _sap = sap;
        _reads = reads;
        _logger = logger;
    }

    /// <summary>
    /// A target needs both a name and a host, and is rejected before any read.
    /// </summary>
    private static UdfSapTargetRow Target(MasterRequest request) =>
        request.Target is { Name.Length: > 0, HOST.Length: > 0 } t
            ? t : throw new ArgumentException("Chọn công ty trước.");

    /// <summary>
    /// The key is a JSON array of upper-cased environment, host, company and entity, with null
    /// treated as empty. It is therefore case-insensitive and unambiguous even if a part contains a
    /// separator.
    /// </summary>
    private static string TemplateKey(UdfSapTargetRow target, MasterDefinition definition) =>
        JsonSerializer.Serialize(new[] { target.Environment, target.HOST, target.Name, "MD:" + definition.Entity }
            .Select(x => (x ?? "").ToUpperInvariant()));

    public async Task<MasterContextResponse> ContextAsync(MasterDefinition definition,
        MasterRequest request, CancellationToken cancellationToken)
    {
        var target = Target(request);
        var response = new MasterContextResponse();
        await using var reads = _reads.Open(target);

        var series = new List<SeriesRow>();
        // When series cannot be read, the list is left empty, so only typing codes in the file can
        // be offered. The warning explains this to the client.
        try { if (definition.HasSeries) series = await SeriesAsync(definition, reads, target, cancellationToken); }
        catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            series = [];
            response.SeriesWarning = "Không đọc được series " + definition.Noun + " của công ty, nên chỉ chọn được \"Tự gõ mã trong file\". " + SapReadQueries.Reason(ex);
        }

        var groups = new Dictionary<string, List<ListValue>>(StringComparer.Ordinal);
        foreach (var type in definition.Types)
        {
            // Types that share a group type reuse a single group read.
            if (!groups.TryGetValue(type.GroupType, out var values))
                groups[type.GroupType] = values = (await ListsAsync(reads, [definition.GroupLookup], type, response.Notes, cancellationToken))
                    .GetValueOrDefault(definition.GroupLookup) ?? [];
            response.Types.Add(new()
            {
                Code = type.Code, Name = type.Name, Sap = type.Sap, Noun = type.Noun,
                Series = SeriesOf(series, type.Code),
                Groups = values.Where(g => !g.Inactive).Select(g => new MasterListOption { Code = g.Id, Text = ListText(g) }).ToList()
            });
        }
        // Whether the company uses branches; only the partner template reports a failed read.
        response.Branches = await BranchesAsync(reads, cancellationToken,
            definition is BusinessPartnerDefinition ? response.Notes : null);
        // Items get the company's price lists; cost centers learn whether the company runs
        // multiple dimensions.
        if (definition is ItemDefinition)
            response.PriceLists = PriceListOptions(await PriceListsAsync(reads, response.Notes, cancellationToken));
        if (definition is CostCenterDefinition)
            (_, response.MultipleDimensions) = await ReadDimensions(reads, cancellationToken, response.Notes);
        return response;
    }

    /// <summary>
    /// One Dimension row as a list value: its description, or its name when that is empty;
    /// inactive when SAP marks it so.
    /// </summary>
    private static ListValue DimensionValue(Dictionary<string, object> row)
    {
        string Text(string name) =>
            Convert.ToString(row.GetValueOrDefault(name), CultureInfo.InvariantCulture)?.Trim() ?? "";
        var code = Text("Code");
        var description = Text("Description");
        if (string.IsNullOrEmpty(description))
            description = Text("Name");
        var active = Text("Active");
        // Only "tNO" or "N" mark a row inactive. Any other value, including empty, counts as
        // active.
        return new(code, description, "", active is "tNO" or "N");
    }

    /// <summary>
    /// The options for the item template's price list dropdown: every active price list. The
    /// default marks the non-derived lists that carry item prices, or every non-derived list when
    /// none does. A derived list names its base list.
    /// </summary>
    private static List<MasterPriceListOption> PriceListOptions(List<MasterPriceList> lists)
    {
        var active = lists.Where(l => l.Active).ToList();
        var concrete = active.Where(l => !l.Derived).ToList();
        var priced = concrete.Where(l => l.Priced > 0).ToList();
        // The default is the set of non-derived lists that carry item prices. If none carries
        // prices, every non-derived list is the default. For example, if active lists 1 (priced
        // 40), 2 (priced 0) and 3 (derived) exist, only list 1 is the default. If list 1 had 0
        // priced, lists 1 and 2 both would be.
        var chosen = (priced.Count > 0 ? priced : concrete).Select(l => l.Number).ToHashSet();
        return active
            .Select(l => new MasterPriceListOption
            {
                Number = l.Number,
                Name = ItemDefinition.PriceListTitle(l, lists),
                Currency = l.Currency,
                Gross = l.Gross,
                Priced = l.Priced,
                Default = chosen.Contains(l.Number),
                BaseName = l.Derived ? lists.FirstOrDefault(b => b.Number == l.Base) is { } baseList ? ItemDefinition.PriceListTitle(baseList, lists) : "" : "",
                Factor = l.Factor
            }).ToList();
    }

    internal static async Task<List<MasterPriceList>> PriceListsAsync(ISapReads reads, List<string> notes, CancellationToken cancellationToken)
    {
        List<Dictionary<string, object>> rows;
        try { rows = (await reads.ReadAsync("MdPriceListDetails", new SapReadArgs(), cancellationToken)).Rows; }
        catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            notes.Add("Không đọc được bảng giá của công ty, nên file không có cột giá: " + SapReadQueries.Reason(ex));
            return [];
        }
        Dictionary<int, int>? priced = null;
        // Counting priced items is optional. If the read fails, priced stays null and every list
        // carries a null Priced value rather than zero, so a failure is not mistaken for "no
        // prices".
        try { priced = (await reads.ReadAsync("MdPricedItems", new SapReadArgs(), cancellationToken)).Rows
                .ToDictionary(r => RowInt(r, "Code"), r => RowInt(r, "Count")); }
        catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested)) { }
        return rows.Select(r =>
        {
            var code = RowInt(r, "Code");
            double factor, parsedFactor;
                // When Factor is missing or does not parse with the invariant culture, it falls
                // back to 1. For example, "0.5" parses to 0.5, while "" or "0,5" gives 1.
                factor = double.TryParse(RowText(r, "Factor"), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedFactor) ? parsedFactor : 1;
                var derivedFrom = RowInt(r, "Base");
            // A list with no base (Base 0) is recorded as based on itself, so its Base equals its
            // Number. For example, list 3 with Base 0 gets Base 3, while list 5 with Base 2 keeps
            // Base 2.
            return new MasterPriceList(code, RowText(r, "Name"), RowText(r, "Currency"), RowText(r, "Gross") is "tYES" or "Y", derivedFrom == 0 ? code : derivedFrom, factor,
                RowText(r, "Active") is not ("tNO" or "N"), priced == null ? null : priced.GetValueOrDefault(code));
        }).Where(l => l.Number > 0).OrderBy(l => l.Number).ToList();
    }
}
