/*
 * Builds and runs SQL reads of master-data records for either HANA or SQL Server, turning a
 * validated MasterReadRequest into a header query plus optional child-list queries. Validate
 * checks the request first, Where turns the filter into an AND-joined condition, and each value
 * goes through a callback that either adds a parameter or writes an escaped literal. The SQL
 * itself is run by the query and columns delegates the caller passes in. ReadAsync loads header
 * rows, then child rows in chunks, and groups them by parent key. Shape, ShapeList and
 * ToServiceLayer then convert each row into a JsonElement keyed by property name.
 */
using System.Globalization;
using System.Text.Json;

namespace SAP_AddOns_WebApp.Services;

public static class MasterDataSql
{
    /// <summary>
    /// Upper bound for request.Limit. ReadAsync fetches one extra row beyond the limit to detect
    /// more data.
    /// </summary>
    public const int MaxLimit = 50000;
    const int ListLimit = 5000;
    const int MaxText = 254;
    /// <summary>
    /// Rows with a non-blank value in this column stop the read (see Encrypted). Select always asks
    /// for it when the table has it.
    /// </summary>
    const string EncryptColumn = "EncryptIV";

    /// <summary>
    /// Rejects a request before any SQL is built. Limit must be 1..50000, each code, tax-id and
    /// name list at most 5000 entries, groups at most 200, and every free-text value at most 254
    /// characters with no control characters. It returns the definition that every later step uses.
    /// </summary>
    public static MasterDefinition Validate(MasterReadRequest request)
    {
        MasterDefinition definition = MasterDefinition.Of(request.Entity);
        if (request.Limit is < 1 or > MaxLimit)
            throw new ArgumentException("Giới hạn số " + definition.Noun + " không hợp lệ.");
        MasterFilter filter = request.Filter;
        if (filter.Codes.Count > ListLimit || filter.CodesAnyCase.Count > ListLimit
            || filter.TaxIds.Count > ListLimit || filter.Names.Count > ListLimit || filter.Groups.Count > 200)
            throw new ArgumentException($"Mỗi lần đọc tối đa {ListLimit} giá trị trong một danh sách.");
        // A card type is accepted only if the entity has a type column and the value maps to a
        // known type. Where relies on that mapping being non-null.
        if (filter.CardType.Length > 0 && (definition.TypeColumn.Length == 0 || definition.TypeOfValue(filter.CardType) is null))
            throw new ArgumentException("Loại " + definition.Noun + " không hợp lệ.");
        if (filter.ManageBy is not ("" or "B" or "S" or "N"))
            throw new ArgumentException("Cách quản lý mặt hàng không hợp lệ.");
        foreach (string value in filter.Codes.Concat(filter.CodesAnyCase).Concat(filter.TaxIds).Concat(filter.Names)
                                              .Append(filter.CodeFrom).Append(filter.CodeTo).Append(filter.NameContains))
            if (value.Length > MaxText || value.Any(char.IsControl))
                throw new ArgumentException("Giá trị lọc " + definition.Noun + " không hợp lệ.");
        // Each requested list must name a sheet other than the main one. Later code dereferences
        // SheetOf with ! on this basis.
        foreach (string collection in request.Lists)
        {
            MasterSheet? sheet = definition.SheetOf(collection);
            if (sheet is null || sheet.IsMain)
                throw new ArgumentException("Danh sách '" + collection + "' không đọc được.");
        }
        return definition;
    }

    public static async Task<Dictionary<string, int>> CountListsAsync(MasterReadRequest request, bool hana,
        Func<string, IReadOnlyList<object?>, Task<List<Dictionary<string, object?>>>> query)
    {
        MasterDefinition definition = Validate(request);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string collection in request.Lists.Distinct(StringComparer.Ordinal))
        {
            MasterSheet sheet = definition.SheetOf(collection)!;
            var values = new List<object?>();
            // A fresh values list per collection keeps the @pN numbers in step with the list
            // index: the first value becomes @p0, the second @p1.
            string where = Where(definition, request.Filter, value => { values.Add(value); return hana ? "?" : $"@p{values.Count - 1}"; });
            List<Dictionary<string, object?>> rows = await query(
                $"SELECT COUNT(*) AS \"Count\" FROM \"{sheet.Table}\" L WHERE L.\"{sheet.ParentColumn}\" IN (" +
                $"SELECT T0.\"{definition.KeyColumn}\" FROM \"{definition.Table}\" T0 WHERE {where})", values);
            // An empty result or a null count is recorded as 0.
            counts[collection] = rows.Count == 0 || rows[0]["Count"] is null
                ? 0 : Convert.ToInt32(rows[0]["Count"], CultureInfo.InvariantCulture);
        }
        return counts;
    }

    /// <summary>
    /// Returns the shaped header rows, their count after trimming (not a total over the whole
    /// table), and whether more rows exist past the limit. With parameters false, values are
    /// written as literals and an extra null-mask column from SapDocumentSql is selected and
    /// applied.
    /// </summary>
    public static async Task<(List<JsonElement> Rows, int Total, bool HasMore)> ReadAsync(MasterReadRequest request, bool hana, bool parameters,
        Func<string, Task<IReadOnlyCollection<string>>> columns,
        Func<string, IReadOnlyList<object?>, Task<List<Dictionary<string, object?>>>> query)
    {
        MasterDefinition definition = Validate(request);
        var values = new List<object?>();
        // Either adds the value to values and returns its placeholder, or returns an inline
        // literal. The child-chunk loop reuses this same function.
        string Value(object? value) { if (!parameters) return Literal(value, hana); values.Add(value); return hana ? "?" : $"@p{values.Count - 1}"; }
        string where = Where(definition, request.Filter, Value);
        string table = definition.Table;
        string key = definition.KeyColumn;

        // A count-only request returns no rows and the count in the Total slot.
        if (request.CountOnly)
        {
            List<Dictionary<string, object?>> counted = await query($"SELECT COUNT(*) AS \"Count\" FROM \"{table}\" T0 WHERE {where}", values.ToList());
            return ([], counted.Count == 0 || counted[0]["Count"] is null ? 0 : Convert.ToInt32(counted[0]["Count"], CultureInfo.InvariantCulture), false);
        }

        IReadOnlyCollection<string> available = await columns(table);
        var headerFields = definition.HeaderFields.ToList();
        // Unless the request asks for Full fields, only the header fields listed in
        // KeyReadProperties are read, and Select adds no U_ columns.
        IEnumerable<MasterField> chosenHeader = request.Fields == MasterReadFields.Full ? headerFields : headerFields.Where(f => definition.KeyReadProperties.Contains(f.Property));
        List<string> headerColumns = Select(chosenHeader, available, request.Fields == MasterReadFields.Full);
        // One row past the limit is fetched: with Limit 100, up to 101 rows come back. If 101
        // arrive, hasMore is true and the list is cut to 100. HANA takes the count through LIMIT
        // at the end, SQL Server through TOP.
        int fetch = request.Limit + 1;
        List<string> selected = headerColumns.Select(c => $"T0.\"{c}\"").ToList();
        string sql = $"SELECT {(hana ? "" : $"TOP {fetch} ")}{string.Join(", ", selected)}"
                   + $"{(parameters ? "" : $", {SapDocumentSql.NullMask(selected, hana)} AS \"{SapDocumentSql.NullMaskColumn}\"")}"
                   + $" FROM \"{table}\" T0 WHERE {where} ORDER BY T0.\"{key}\"{(hana ? $" LIMIT {fetch}" : "")}";
        List<Dictionary<string, object?>> all = await query(sql, values.ToList());
        if (!parameters) SapDocumentSql.ApplyNullMask(all, headerColumns);
        // Stops the whole read if any header row carries encrypted data.
        Encrypted(all, table);
        bool hasMore = all.Count > request.Limit;
        if (hasMore) all = all.Take(request.Limit).ToList();

        var lists = new Dictionary<string, Dictionary<string, List<Dictionary<string, object?>>>>(StringComparer.Ordinal);
        // Child lists are loaded only for Full reads that found at least one header.
        if (request.Fields == MasterReadFields.Full && all.Count > 0)
            foreach (string collection in request.Lists.Distinct(StringComparer.Ordinal))
            {
                MasterSheet sheet = definition.SheetOf(collection)!;
                IReadOnlyCollection<string> tableColumns = await columns(sheet.Table);
                List<MasterField> childFields = sheet.Fields.Where(f => !f.IsVirtual).ToList();
                // The parent column and any internal key column are always requested, so grouping
                // by parent and ShapeList can find them.
                List<string> chosenChild = Select(childFields, tableColumns, sheet.InFile, [sheet.ParentColumn, .. InternalKey(definition, sheet)]);
                // Children are sorted by parent column first, then by the definition's order
                // columns that exist in the child table.
                string orderColumns = string.Join(", ", new[] { sheet.ParentColumn }
                    .Concat(definition.OrderColumns(sheet).Where(c => tableColumns.Contains(c, StringComparer.OrdinalIgnoreCase)))
                    .Select(c => "L.\"" + c + "\""));
                var childRows = new List<Dictionary<string, object?>>();
                // Parent keys go into IN lists of at most 500 values each, so 1200 headers need
                // three child queries.
                foreach (string[] ids in all.Select(r => Convert.ToString(r[key], CultureInfo.InvariantCulture) ?? "").Chunk(500))
                {
                    // Clearing values restarts placeholder numbering at @p0 for each chunk, since
                    // Value numbers by values.Count.
                    values.Clear();
                    string inList = string.Join(", ", ids.Select(c => Value(c)));
                    List<string> childColumns = chosenChild.Select(c => "L.\"" + c + "\"").ToList();
                    List<Dictionary<string, object?>> rows = await query(
                        "SELECT " + string.Join(", ", childColumns)
                        + (parameters ? "" : $", {SapDocumentSql.NullMask(childColumns, hana)} AS \"{SapDocumentSql.NullMaskColumn}\"")
                        + $" FROM \"{sheet.Table}\" L WHERE L.\"{sheet.ParentColumn}\" IN ({inList}) ORDER BY {orderColumns}", values.ToList());
                    if (!parameters) SapDocumentSql.ApplyNullMask(rows, chosenChild);
                    Encrypted(rows, sheet.Table);
                    childRows.AddRange(rows);
                }
                // Groups child rows by their parent key as an invariant string, so the lookup
                // below can match them to the header key text.
                lists[collection] = childRows.GroupBy(r => Convert.ToString(r[sheet.ParentColumn], CultureInfo.InvariantCulture) ?? "", StringComparer.Ordinal)
                                              .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            }

        // Each header is shaped with the full header field list. Fields absent from the selected
        // columns are skipped because Shape only takes columns present in the row.
        List<JsonElement> result = all.Select(h =>
        {
            string id = Convert.ToString(h[key], CultureInfo.InvariantCulture) ?? "";
            var shaped = Shape(h, headerFields);
            if (request.Fields == MasterReadFields.Full)
                foreach (string collection in request.Lists.Distinct(StringComparer.Ordinal))
                {
                    MasterSheet sheet = definition.SheetOf(collection)!;
                    // A header without children gets an empty array, not a missing property.
                    List<Dictionary<string, object?>> children = lists.GetValueOrDefault(collection)?.GetValueOrDefault(id) ?? [];
                    shaped[collection] = children.Select(r => ShapeList(definition, r, sheet)).ToList();
                }
            return JsonSerializer.SerializeToElement(shaped);
        }).ToList();
        return (result, result.Count, hasMore);
    }

    /// <summary>
    /// Yields the sheet's internal key column if the definition declares one, else nothing.
    /// </summary>
    static IEnumerable<string> InternalKey(MasterDefinition definition, MasterSheet sheet) =>
        definition.InternalKeys.TryGetValue(sheet.Collection, out var key) ? [key.Column] : [];

    /// <summary>
    /// Maps wanted names to the table's actual column names case-insensitively, in this order:
    /// extra, field columns, EncryptIV, then, when users is set, every U_ column. Names the table
    /// lacks are dropped and case-insensitive duplicates keep their first occurrence.
    /// </summary>
    static List<string> Select(IEnumerable<MasterField> fields, IReadOnlyCollection<string> available, bool users, IEnumerable<string>? extra = null)
    {
        var byName = available.GroupBy(c => c, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> wanted = (extra ?? []).Concat(fields.Select(f => f.Column)).Append(EncryptColumn);
        if (users) wanted = wanted.Concat(available.Where(c => c.StartsWith("U_", StringComparison.OrdinalIgnoreCase)));
        return wanted.Select(c => byName.GetValueOrDefault(c)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Throws SapReadException when any row has a non-whitespace EncryptIV string. Null, empty and
    /// blank values pass.
    /// </summary>
    static void Encrypted(List<Dictionary<string, object?>> rows, string table)
    {
        if (rows.Any(r => r.TryGetValue(EncryptColumn, out object? value) && value is string text && text.Length > 0 && text.Trim().Length > 0))
            throw new SapReadException("Bảng " + table + " có dữ liệu SAP mã hóa trong DB (EncryptIV), đọc qua Service Layer.");
    }

    /// <summary>
    /// Builds one condition per active filter and joins them with AND. With no filters it returns
    /// "1 = 1" so the surrounding WHERE stays valid. Every value passes through the value callback.
    /// </summary>
    static string Where(MasterDefinition definition, MasterFilter filter, Func<object?, string> value)
    {
        string In(string inColumn, IEnumerable<object?> items) =>
            $"T0.\"{inColumn}\" IN ({string.Join(", ", items.Select(value))})";

        var where = new List<string>();
        string column = definition.KeyColumn;
        if (filter.CardType.Length > 0)
            where.Add($"T0.\"{definition.TypeColumn}\" = " + value(definition.TypeOfValue(filter.CardType)!.Code));
        if (filter.Groups.Count > 0)
            where.Add(In(definition.GroupColumn, filter.Groups.Cast<object?>()));
        // A single code becomes an equality test; several become an IN list.
        if (filter.Codes.Count == 1) where.Add($"T0.\"{column}\" = " + value(filter.Codes[0]));
        else if (filter.Codes.Count > 1) where.Add(In(column, filter.Codes));
        // Both the column and each code are uppercased, so "c001" matches "C001".
        if (filter.CodesAnyCase.Count > 0)
            where.Add($"UPPER(T0.\"{column}\") IN ({string.Join(", ", filter.CodesAnyCase.Select(c => value(c.ToUpperInvariant())))})");
        if (filter.CodeFrom.Length > 0) where.Add($"T0.\"{column}\" >= " + value(filter.CodeFrom));
        if (filter.CodeTo.Length > 0) where.Add($"T0.\"{column}\" <= " + value(filter.CodeTo));
        // The search text is escaped and wrapped in %: "50%_off" becomes "%50\%\_off%", so % and _
        // match literally under ESCAPE '\'.
        if (filter.NameContains.Length > 0)
            where.Add($"UPPER(T0.\"{definition.NameColumn}\") LIKE UPPER({value("%" + EscapeLike(filter.NameContains) + "%")}) ESCAPE '\\'");
        if (filter.ActiveOnly) where.Add(definition.ActiveSql);
        if (filter.SkipSystem && definition.SystemCodes.Count > 0)
            where.Add($"T0.\"{column}\" NOT IN ({string.Join(", ", definition.SystemCodes.Select(c => value(c)))})");
        if (filter.TaxIds.Count > 0) where.Add(In(definition.LookAlikeColumn, filter.TaxIds));
        if (filter.Names.Count > 0) where.Add(In(definition.NameColumn, filter.Names));
        // Only the date part of CreatedFrom is compared.
        if (filter.CreatedFrom is DateTime from) where.Add("T0.\"CreateDate\" >= " + value(from.Date));
        if (filter.ManageBy == "B") where.Add("T0.\"ManBtchNum\" = 'Y'");
        else if (filter.ManageBy == "S") where.Add("T0.\"ManSerNum\" = 'Y'");
        else if (filter.ManageBy == "N") where.Add("T0.\"ManBtchNum\" = 'N' AND T0.\"ManSerNum\" = 'N'");
        return where.Count == 0 ? "1 = 1" : string.Join(" AND ", where);
    }

    /// <summary>
    /// Backslashes are doubled first, so the escapes added for % and _ are not doubled again.
    /// </summary>
    static string EscapeLike(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Writes int, string and DateTime values as SQL literals and rejects any other type. Quotes
    /// are doubled, so O'Neil becomes N'O''Neil' on SQL Server and 'O''Neil' on HANA. Dates use
    /// yyyy-MM-dd on HANA and yyyyMMdd otherwise.
    /// </summary>
    static string Literal(object? value, bool hana) => value switch
    {
        int number => number.ToString(CultureInfo.InvariantCulture),
        string text => (hana ? "'" : "N'") + text.Replace("'", "''", StringComparison.Ordinal) + "'",
        DateTime date => "'" + date.ToString(hana ? "yyyy-MM-dd" : "yyyyMMdd", CultureInfo.InvariantCulture) + "'",
        _ => throw new ArgumentException("Kiểu giá trị không hỗ trợ.")
    };

    /// <summary>
    /// Copies non-virtual fields present in the row under their property names, then every column
    /// starting with U_ (case-sensitive here) under its own name, with a later U_ entry replacing
    /// an earlier one.
    /// </summary>
    public static Dictionary<string, object?> Shape(Dictionary<string, object?> row, IEnumerable<MasterField> fields)
    {
        var shaped = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (MasterField field in fields)
            if (!field.IsVirtual && row.TryGetValue(field.Column, out object? value))
                shaped[field.Property] = ToServiceLayer(value, field);
        foreach (var (name, value) in row)
            if (name.StartsWith("U_", StringComparison.Ordinal)) shaped[name] = Plain(value);
        return shaped;
    }

    /// <summary>
    /// Adds the sheet's internal key, if declared and present in the row, under its property name.
    /// </summary>
    static Dictionary<string, object?> ShapeList(MasterDefinition definition, Dictionary<string, object?> row, MasterSheet sheet)
    {
        Dictionary<string, object?> shaped = Shape(row, sheet.Fields);
        if (definition.InternalKeys.TryGetValue(sheet.Collection, out var key) && row.TryGetValue(key.Column, out object? value))
            shaped[key.Property] = Plain(value);
        return shaped;
    }

    /// <summary>
    /// A string value is trimmed and matched against the field's option Db codes. A match returns
    /// that option's Value; no match returns the string untrimmed.
    /// </summary>
    public static object? ToServiceLayer(object? value, MasterField field)
    {
        value = Plain(value);
        if (value is not string text) return value;
        var option = field.Options?.FirstOrDefault(o => o.Db == text.Trim());
        return option is null ? value : option.Value;
    }

    /// <summary>
    /// Converts database values into JSON-friendly ones: DBNull becomes null, dates become
    /// yyyy-MM-dd strings, decimal becomes double, and short or int become long.
    /// </summary>
    static object? Plain(object? value) => value switch
    {
        null or DBNull => null,
        DateTime date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        decimal number => (double)number,
        short number => (long)number,
        int number => (long)number,
        _ => value,
    };
}
