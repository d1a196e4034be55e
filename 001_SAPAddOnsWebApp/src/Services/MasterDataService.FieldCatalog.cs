using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    private static List<MasterSeriesOption> SeriesOf(
        List<SeriesRow> rows, string type)
    {
        // Chuỗi của loại phụ đang chọn cùng các chuỗi chung (không gắn loại phụ).
        var of = rows
            .Where(r => r.SubType == type || r.SubType is "" or "--")
            .ToList();
        // Mỗi số chuỗi lấy một dòng, bỏ chuỗi bị khóa; chuỗi mặc định theo thứ tự ưu
        // tiên: loại phụ đang chọn, rồi chuỗi chính "--".
        var chosen = of.Where(r => !r.Locked).GroupBy(r => r.Series).Select(g => g.First()).ToList();
        // Defaults are read from the first row only; every row is assumed to carry the same
        // default map. With no rows at all the map is empty and the default number falls to -1,
        // which matches no series.
        var defaults = rows.FirstOrDefault()?.Defaults ?? new Dictionary<string, int>();
        // The default is the sub-type's own entry when present, otherwise the "--" entry. For
        // example, with defaults {"--": 5, "B": 7}, type "B" picks series 7 and any other type
        // picks 5.
        int number =
            defaults.TryGetValue(type, out var specific) ? specific :
            defaults.TryGetValue("--", out var main) ? main
            : -1;
        // This lookup covers locked series only indirectly: a locked default has been filtered out
        // of chosen, so no option is marked default here and the fallback below picks one.
        var defaultSeries = chosen.FirstOrDefault(r => r.Series == number);
        // Manual series are left out of this list and added once at the end, so the default auto
        // series sorts first and the rest follow by name in the current culture.
        var list = chosen
            .Where(r => !r.Manual)
            .OrderByDescending(r => r == defaultSeries)
            .ThenBy(r => r.Name, StringComparer.CurrentCulture)
            .Select(r => new MasterSeriesOption
            {
                Series = r.Series,
                Name = r.Name,
                NextCode = r.NextCode,
                Approximate = !r.Padded,
                IsDefault = r == defaultSeries,
            })
            .ToList();
        var manual = chosen.FirstOrDefault(r => r.Manual);
        // Có chuỗi gán tay hoặc loại thẻ không có chuỗi nào: vẫn liệt kê lựa chọn
        // gán tay để có cái mà chọn.
        if (manual is not null || of.Count == 0)
        {
            // When no series rows exist, Series is -1 so the option is selectable and still tells
            // the caller that no series number stands behind it.
            list.Add(new MasterSeriesOption
            {
                Series = manual?.Series ?? -1,
                Name = "Manual",
                Manual = true,
                IsDefault = manual is not null && manual == defaultSeries,
            });
        }

        // Không chuỗi nào được mặc định: chuỗi đầu (Auto lên trước) vẫn phải được chọn.
        if (list.Count > 0 && !list.Any(o => o.IsDefault))
            (list.FirstOrDefault(o => !o.Manual) ?? list[^1]).IsDefault = true;
        // Unless the list is empty, exactly one option carries IsDefault. The fallback prefers the
        // first non-manual option and only uses the trailing Manual entry when nothing else
        // exists.
        return list;
    }

    /// <summary>
    /// Trường của từng sheet theo SAP của công ty: trường chuẩn mà máy chủ có (theo cột
    /// bảng hoặc $metadata của Service Layer), thuộc tính, bảng giá (mặt hàng) và trường
    /// tùy chỉnh (UDF) kèm danh sách chọn.
    /// </summary>
    internal async Task<FieldSet> FieldsAsync(MasterDefinition definition,
        UdfSapTargetRow target, ISapReads reads, bool metadata,
        CancellationToken cancellationToken)
    {
        var set = new FieldSet(definition);

        // By default every declared field counts as present on the server. The checks below only
        // narrow this when column or metadata information could actually be read.
        Func<MasterSheet, MasterField, bool> known = (_, _) => true;
        if (metadata)
        {
            // Bộ đọc biết cột của bảng SAP thì lấy thẳng; không thì đọc $metadata của
            // Service Layer (trừ kết nối DI API).
            var columns = await reads.TableColumnsAsync(definition.Sheets.Select(s => s.Table),
                cancellationToken);
            if (columns is not null)
            {
                // A sheet whose table is absent from the column map hides all of its fields. It
                // does not fall back to showing them.
                known = (sheet, field) => columns.TryGetValue(sheet.Table, out var all)
                                          && all.Contains(field.Column);
            }
            else
            {
                var config = _storage.ResolveServiceLayer(target);
                if (config is not null && config.ConnectionMethod != "DI_API"
                                       && !string.IsNullOrEmpty(config.Url))
                {
                    // A failure here only adds a note, so known stays permissive and all declared
                    // fields are still offered.
                    try
                    {
                        // Cache theo khóa của mẫu; hết hạn thì đọc lại.
                        var cacheKey = TemplateKey(target, definition);
                        // A cache entry older than MetadataLifetime is ignored and overwritten
                        // after a fresh read. A null result, meaning no EntityContainer was found,
                        // is cached too and is read again on every call until it expires.
                        var properties = MetadataCache.TryGetValue(cacheKey, out var cached)
                                       && DateTimeOffset.UtcNow - cached.At < MetadataLifetime
                            ? cached.Codes
                            : null;
                        if (properties is null)
                        {
                            properties = await MetadataAsync(definition, target, cancellationToken);
                            MetadataCache[cacheKey] = (properties, DateTimeOffset.UtcNow);
                        }
                        if (properties is not null)
                        {
                            // The Service Layer check is by collection and property name, not by
                            // table column. The main entity uses the empty-string collection key
                            // that MetadataAsync produces.
                            known = (sheet, field) =>
                                properties.TryGetValue(sheet.Collection, out var all) && all.Contains(field.Property);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        set.Notes.Add("Không đọc được danh sách field qua Service Layer; " +
                            "dùng danh sách cột chuẩn của ứng dụng, SAP kiểm tra khi ghi. " +
                            SapReadQueries.Reason(ex));
                    }
                }
            }
        }

        foreach (var sheet in definition.FileSheets)
        {
            foreach (var field in sheet.Fields)
            {
                if (!known(sheet, field)) continue;
                set.ByPath[sheet.Path(field)] = (sheet, field);
            }
        }

        // Trung tâm chi phí: cột chiều (InWhichDimension) chỉ đưa ra khi công ty dùng
        // nhiều chiều.
        if (definition is CostCenterDefinition)
        {
            set.MultipleDimensions = (await ReadDimensions(reads, cancellationToken, set.Notes)).Multiple;
            if (!set.MultipleDimensions) set.Unoffered.Add("InWhichDimension");
        }

        // Thuộc tính (Properties 1–64): cột hiện theo tên công ty đặt trên SAP, chưa đặt
        // tên thì dùng tên mặc định.
        if (definition.PropertiesQuery.Length > 0)
        {
            try
            {
                // ToDictionary throws on a duplicate Code. The catch below then turns that into a
                // note, and no property columns are added at all.
                var properties = (await reads.ReadAsync(definition.PropertiesQuery, new SapReadArgs(),
                        cancellationToken)).Rows
                    .ToDictionary(row => Convert.ToInt32(row["Code"], CultureInfo.InvariantCulture),
                        row => (Convert.ToString(row["Name"], CultureInfo.InvariantCulture) ?? "").Trim());
                // Numbers 1 through 64 are always all generated. An unnamed or blank name falls
                // back to "Properties N", so a missing row never drops a column.
                for (var number = 1; number <= 64; number++)
                {
                    var name = properties.GetValueOrDefault(number);
                    var field = definition.Property(number, name is { Length: > 0 } ? name : $"Properties {number}");
                    if (known(definition.Main, field))
                        set.ByPath[field.Property] = (definition.Main, field);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                set.Notes.Add($"Không đọc được tên thuộc tính (Properties) {definition.Noun} của công ty: " + SapReadQueries.Reason(ex));
            }
        }

        if (definition is ItemDefinition)
        {
            // Bảng giá của công ty.
            set.PriceLists.AddRange(await PriceListsAsync(reads, set.Notes, cancellationToken));

            // Một cặp cột giá + đơn vị tiền cho mỗi bảng giá.
            foreach (var list in set.PriceLists)
            {
                // The price and currency fields are given the full list as well as the single
                // price list, presumably so that naming can depend on the other lists. These paths
                // skip the known check and are always added.
                var amount = ItemDefinition.PriceField(list, set.PriceLists);
                var currency = ItemDefinition.PriceCurrencyField(list, set.PriceLists);
                set.ByPath[amount.Property] = (definition.Main, amount);
                set.ByPath[currency.Property] = (definition.Main, currency);
            }
        }

        // Trường tùy chỉnh (UDF) của các bảng trong định nghĩa: giá trị giới hạn hoặc
        // bảng liên kết ⇒ danh sách chọn; bắt buộc mà không có giá trị mặc định ⇒ phải nhập.
        try
        {
            var result = await reads.ReadAsync("MdUserFields",
                SapReadArgs.List("tables", definition.UserTables), cancellationToken);
            var values = new Dictionary<string, List<ListValue>>(StringComparer.Ordinal);
            // The Service Layer result carries ValidValues inline as JSON on each row. Other
            // sources need this separate query, keyed as "Table.U_Name" to match the column key
            // built below.
            if (result.Source != SapReadSource.ServiceLayer)
            {
                var setValues = await reads.ReadAsync("MdUserFieldValues",
                    SapReadArgs.List("tables", definition.UserTables), cancellationToken);
                foreach (var row in setValues.Rows)
                {
                    var key = $"{row["TableName"]}.U_{row["Name"]}";
                    if (!values.TryGetValue(key, out var list))
                        values[key] = list = [];
                    list.Add(new ListValue(
                        Convert.ToString(row["Value"], CultureInfo.InvariantCulture) ?? "",
                        Convert.ToString(row["Description"], CultureInfo.InvariantCulture) ?? "",
                        "", false));
                }
            }

            var linked = new UdfLinkedLists(reads);
            var links = await linked.LinksAsync(definition.UserTables, set.Notes, cancellationToken);
            foreach (var row in result.Rows)
            {
                var table = Convert.ToString(row["TableName"], CultureInfo.InvariantCulture) ?? "";
                var sheet = definition.FileSheets.FirstOrDefault(s => s.Table == table);
                if (sheet is null) continue;
                var column = "U_" + Convert.ToString(row["Name"], CultureInfo.InvariantCulture);
                // Any type not listed here, for example alphanumeric or memo, is treated as free
                // text.
                var kind = Convert.ToString(row["Type"], CultureInfo.InvariantCulture) switch
                {
                    "db_Numeric" => MasterKind.Integer,
                    "db_Date" => MasterKind.Date,
                    "db_Float" => MasterKind.Number,
                    _ => MasterKind.Text,
                };
                var label = Convert.ToString(row["Description"], CultureInfo.InvariantCulture)?.Trim() ?? "";
                var field = MasterDefinition.UserField(column, label, kind, table);
                // A UDF missing from server metadata is skipped before any value or link reading,
                // so no lookups are spent on it.
                if (!known(sheet, field)) continue;
                var path = sheet.Path(field);
                // Giá trị giới hạn (ValidValues) đọc kèm qua Service Layer dưới dạng JSON.
                if (row.TryGetValue("ValidValues", out var raw)
                    && raw is string text && text.StartsWith('['))
                {
                    // Inline values replace any set that was already collected for the same key. A
                    // string that starts with '[' but is not valid JSON throws, and the outer
                    // catch then drops every UDF.
                    using var validValues = JsonDocument.Parse(text);
                    values[$"{table}.{column}"] = [.. validValues.RootElement.EnumerateArray()
                        .Select(v => new ListValue(
                            v.TryGetProperty("Value", out var value) ? value.ToString() : "",
                            v.TryGetProperty("Description", out var description) ? description.ToString() : "",
                            "", false))];
                }

                // Linked-table values are used only when the UDF has no fixed values of its own.
                // Fixed values win.
                if (!values.TryGetValue($"{table}.{column}", out var ofTable) || ofTable.Count == 0)
                {
                    if (links.TryGetValue($"{table}.{column}", out var link))
                    {
                        var rows = await linked.RowsAsync(link, field.Label, cancellationToken);
                        if (rows.Note is not null) set.LinkNotes[path] = (string)rows.Note;
                        if (rows.Values is { Count: > 0 })
                        {
                            // Danh sách chọn lấy từ bảng mà UDF liên kết tới.
                            values[$"{table}.{column}"] = [.. rows.Values.Select(v => new ListValue(v.Code, v.Description, "", false))];
                            // When there are too many codes, the values are still stored for
                            // lookup, but the column is marked to get no in-cell dropdown. This
                            // note then overwrites any note from RowsAsync.
                            if (!rows.Dropdown)
                            {
                                set.NoDropdown.Add(path);
                                set.LinkNotes[path] = $"Cột {field.Label} (UDF liên kết {link.Target}): {rows.Values.Count:N0} mã, " +
                                    $"quá nhiều để làm danh sách chọn trong ô; gõ mã, tra mã ở sheet {ReferenceSheet}.";
                            }
                        }
                    }
                }

                if (values.TryGetValue($"{table}.{column}", out var list) && list.Count > 0)
                {
                    // Any UDF with at least one value becomes a Lookup keyed by its sheet path.
                    // That path must match the UserValues key set on the next line.
                    field = field with { Kind = MasterKind.Lookup, Lookup = "UDF:" + path };
                    set.UserValues[path] = list;
                }

                // A UDF is mandatory only when it is flagged as required, as "tYES" from the
                // Service Layer or "Y" from SQL, and has no default. A required field with a
                // default can be left blank.
                set.UserMandatory[path] = Convert.ToString(row["Mandatory"], CultureInfo.InvariantCulture) is "tYES" or "Y"
                    && (Convert.ToString(row["DefaultValue"], CultureInfo.InvariantCulture) is null
                    or "");
                set.ByPath[path] = (sheet, field);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            set.Notes.Add("Không đọc được trường tùy chỉnh (UDF) của công ty: " + SapReadQueries.Reason(ex));
        }

        return set;
    }

    /// <summary>
    /// Tên property của Service Layer cho thực thể chính (khóa rỗng) và cho từng
    /// collection con (khóa là tên collection), đọc từ $metadata.
    /// </summary>
    private async Task<Dictionary<string, HashSet<string>>?> MetadataAsync(MasterDefinition definition,
        UdfSapTargetRow target, CancellationToken cancellationToken)
    {
        using var session = await _sap.CreateCompanySessionAsync(target, "", "", "", cancellationToken);
        var response = await session.SendRequestAsync("$metadata", HttpMethod.Get, "", cancellationToken);
        if (!response.Success) throw new InvalidOperationException($"HTTP {response.StatusCode}");

        var xml = System.Xml.Linq.XDocument.Parse(response.ResponseBody);
        var entity = xml.Descendants().FirstOrDefault(x => x.Name.LocalName == "EntityContainer");
        if (entity is null) return null;
        // This takes the unqualified type name after the last dot of the EntitySet named
        // definition.Entity. A container without that set yields "", and the main set of names comes out empty.
        var schema = ((string?)entity.Elements().FirstOrDefault(x => x.Name.LocalName == "EntitySet"
            && (string?)x.Attribute("Name") == definition.Entity)?.Attribute("EntityType") ?? "").Split('.')[^1];

        IEnumerable<System.Xml.Linq.XElement> Properties(string name) => xml.Descendants()
            .Where(x => x.Name.LocalName is "EntityType" or "ComplexType"
                        && (string?)x.Attribute("Name") == name)
            .Elements()
            .Where(x => x.Name.LocalName == "Property");

        var properties = Properties(schema).ToList();
        var metadata = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            [""] = properties.Select(p => (string)p.Attribute("Name")!).ToHashSet(StringComparer.Ordinal),
        };
        foreach (var sheet in definition.ListSheets)
        {
            // A collection type is written as "Collection(NS.Type)". Stripping the wrapper and
            // namespace leaves "Type". An unknown collection resolves to "", which gives an empty
            // name set, so every field of that sheet is hidden.
            var type = ((string?)properties.FirstOrDefault(p => (string?)p.Attribute("Name") == sheet.Collection)?
                .Attribute("Type") ?? "").Replace("Collection(", "").TrimEnd(')').Split('.')[^1];
            metadata[sheet.Collection] = Properties(type).Select(p => (string)p.Attribute("Name")!).ToHashSet(StringComparer.Ordinal);
        }
        return metadata;
    }

    /// <summary>
    /// Danh mục trường cho bộ chọn cột: các trường của loại sổ trên SAP của công ty,
    /// mẫu đã lưu và các cột hiện sẵn.
    /// </summary>
    public async Task<MasterCatalogResponse> CatalogAsync(MasterDefinition definition,
        MasterRequest request, CancellationToken cancellationToken)
    {
        var target = Target(request);
        var type = definition.TypeOf(request.CardType);
        await using var reads = _reads.Open(target);
        var fields = await FieldsAsync(definition, target, reads, true, cancellationToken);
        // Saved columns that point into removed lists are dropped, because their paths start with
        // the list name and a dot.
        var response = new MasterCatalogResponse
        {
            Saved = GetSaved(definition, target)?
                .Where(c => !definition.RemovedLists.Keys.Any(
                    l => c.Path.StartsWith(l + ".", StringComparison.Ordinal)))
                .ToList(),
            Sheets = definition.FileSheets.Select(s => s.Name).ToList(),
            Warnings = fields.Notes,
        };
        // Price columns are filtered out of the picker here, even though they stay in ByPath for
        // template generation.
        foreach (var (path, (sheet, field)) in fields.ByPath)
        {
            // Bỏ khóa chính (tự cấp), cột giá ảo của bảng giá và cột không đưa ra.
            if (sheet.IsMain && field.Property == definition.KeyProperty) continue;
            if (ItemDefinition.IsPricePath(path) || fields.Unoffered.Contains(path)) continue;
            response.Fields.Add(new MasterTemplateField
            {
                Path = path,
                Sheet = sheet.Name,
                Label = field.LabelFor(type.Code),
                Section = field.Section,
                Kind = field.Kind.ToString(),
                SystemName = field.IsVirtual ? "" : sheet.Table + "." + field.Column,
                Note = field.Meaning,
                // Bắt buộc: khóa của sheet phụ, và tên trên sheet chính.
                Required = !sheet.IsMain && sheet.KeyProperties.Contains(field.Property)
                    || sheet.IsMain && field.Property == definition.NameProperty,
            });
        }

        // The branch sheet's preset columns are included only when the company uses branches.
        response.Preset = [.. Preset(fields, await BranchesAsync(reads, cancellationToken))];
        return response;
    }

    private static IEnumerable<string> Preset(FieldSet fields, bool branches)
    {
        // Ordering goes main sheet first, then by position in PresetOrder, with unlisted fields
        // using 99 so they sort after listed ones, and finally by path so the order is stable.
        var definition = fields.Def;
        return [.. fields.ByPath
                                         .Where(p => p.Value.Field.Preset
                                                     && !(p.Value.Sheet.IsMain && p.Value.Field.Property == definition.KeyProperty)
                                                     && (branches || p.Value.Sheet != BusinessPartnerDefinition.Branches)
                                                     && !fields.Unoffered.Contains(p.Key))
                                         .OrderBy(p => p.Value.Sheet.IsMain ? 0 : 1) // sheet chính trước
                                         .ThenBy(p => p.Value.Sheet.IsMain && Array.IndexOf(definition.PresetOrder, p.Value.Field.Property) is var at && at >= 0 ? at : 99)
                                         .ThenBy(p => p.Key)
                                         .Select(p => p.Key)];
    }
}
