/*
 * Holds a fixed catalog of named read-only queries against the SAP company database, each with SQL
 * Server text, optional HANA text, optional row shaping and, for many, a Service Layer form. A
 * caller looks a query up with Get; RunAsync then passes the arguments through Chunks, which
 * checks them against the query's placeholders and splits the longest list into runs. Each run is
 * rendered by Parameterized, executed on the given connection, and every row goes through Finish.
 * The Service Layer helpers build OData filters and map JSON rows onto the column names the SQL
 * aliases produce. SafeSelect screens free-typed SELECT text, and UoMFactor turns unit-of-measure
 * rows into a conversion factor.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Catalog of SAP read-only queries. Arguments are checked, split into chunks and bound as parameters before a query runs.
/// </summary>
public static class SapReadQueries
{
    /// <summary>
    /// Values per OData filter. OrFilters and the second field of AndFilters use it, and so does
    /// the UoM group filter; 45 codes give filters of 20, 20 and 5 terms.
    /// </summary>
    private const int ServiceLayerChunk = 20;
    /// <summary>IN lists are split to stay below SQL Server's per-request parameter limit.</summary>
    public const int ListChunk = 500;

    /// <summary>Hard ceiling on rows fetched per query; exceeding it is an error rather than silent truncation.</summary>
    public const int MaxRows = 500_000;

    /// <summary>
    /// Longest text CheckText accepts for a scalar string or for each list item, so a 255-character
    /// code is rejected before any query runs.
    /// </summary>
    private const int MaxText = 254;

    /// <summary>Sentinel used only by <see cref="Probe"/>; it cannot match a real code.</summary>
    public const string ProbeValue = "__SAPADDONS_CHECK__";

    public const int SelectRows = 100;

    /// <summary>Matches <c>{name:numbers}</c>, <c>{name:date}</c>, <c>{name:table}</c> and plain <c>{name}</c> placeholders.</summary>
    private static readonly Regex Placeholder = new(@"\{([A-Za-z]+)(?::(date|numbers|table))?\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Letters, digits and underscore, 1 to 50 characters: OITM passes, while a name with a hyphen,
    /// a space, a quote or 51 characters fails.
    /// </summary>
    private static readonly Regex Identifier = new("^[A-Za-z0-9_]{1,50}$", RegexOptions.Compiled);

    /// <summary>
    /// A SAP table name passed as the <c>{name:table}</c> parameter type. Restricted to identifier characters, which is the
    /// only thing keeping its interpolation into a query quote-safe — validation happens here, not at the call site.
    /// </summary>
    public static string TableName(object value)
    {
        // Anything other than a string, null or a list included, fails the same way as a badly
        // formed name.
        if (value is not string name || !Identifier.IsMatch(name))
        {
            throw new ArgumentException("Tên bảng chỉ gồm chữ, số và dấu gạch dưới.");
        }

        // The name comes back unchanged; UserTable wraps it as a quoted identifier, and
        // MdLinkedRows passes it to its Service Layer form.
        return name;
    }

    /// <summary>Projects Service Layer rows onto the column names the SQL form of the query returns.</summary>
    private static Func<JsonElement, Dictionary<string, object?>> Rename(params (string From, string To)[] names)
    {
        // The mapper reads each From property of a Service Layer row and stores it under To, so
        // Rename(("PropertyCode", "Code")) turns a row with PropertyCode 7 into one with Code 7; a
        // missing property becomes null.
        return row =>
        {
            // Case-insensitive keys match the dictionaries RunAsync builds, so a column is looked
            // up the same way whichever source produced the row.
            var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (from, to) in names)
            {
                // If two pairs share a To name, the later pair's value replaces the earlier one.
                result[to] = Value(row, from);
            }

            return result;
        };
    }

    /// <summary>A syntactically valid argument set with a sentinel value, used only to read a Template's output columns.</summary>
    public static SapReadArgs Probe(SapReadQuery query)
    {
        var args = new SapReadArgs();
        // The HANA text is scanned when there is one. A placeholder that appears twice just sets
        // the same key twice with the same sentinel.
        foreach (Match match in Placeholder.Matches(query.HanaSql ?? query.Sql))
        {
            // Each sentinel passes the checks in Chunks: today's date for date slots, one negative
            // integer that parses as int for numbers, and an identifier-only name for table slots.
            // Plain slots get a one-item list holding ProbeValue, which renders as a one-value IN
            // list even where the real argument would be a scalar.
            args[match.Groups[1].Value] = match.Groups[2].Value switch
            {
                "date" => (object)DateTime.Today,
                "numbers" => new List<string> { "-987654321" },
                "table" => "SAPADDONS_CHECK",
                _ => new List<string> { ProbeValue },
            };
        }

        return args;
    }

    /// <summary>
    /// Accepts only a read-only <c>SELECT</c>. Comments are blanked first so a forbidden keyword cannot hide inside one, and
    /// a statement separator is rejected outright.
    /// </summary>
    public static string SafeSelect(string? sql)
    {
        var text = SqlComments.Replace(sql ?? "", " ").Trim();
        // Trailing semicolons, and any spaces before them, are peeled off one at a time, so
        // "SELECT 1 ;;" becomes "SELECT 1" and a closing terminator is accepted.
        while (text.EndsWith(';'))
        {
            text = text[..^1].TrimEnd();
        }

        // Length is measured after comments are blanked and the ends trimmed, so a comment counts
        // as one character toward the 20000 ceiling.
        if (text.Length == 0 || text.Length > 20000)
        {
            throw new ArgumentException("Truy vấn rỗng hoặc quá dài.");
        }

        // SelectStart is anchored at the start and matches SELECT or WITH as a whole word,
        // case-insensitively, so a common table expression is allowed and "SELECTX" is not.
        if (!SelectStart.IsMatch(text))
        {
            throw new ArgumentException("Chỉ chạy được truy vấn SELECT.");
        }

        // Any semicolon left after the trailing ones are stripped separates statements, as in
        // "SELECT 1; SELECT 2". A semicolon inside a comment was already blanked and does not
        // count.
        if (text.Contains(';'))
        {
            throw new ArgumentException("Truy vấn có nhiều câu lệnh.");
        }

        // WriteWords matches whole words anywhere in the remaining text, case-insensitively, so
        // SELECT * INTO copy FROM t fails on INTO. String literals and quoted names are searched
        // as well.
        var forbidden = WriteWords.Match(text);
        if (forbidden.Success)
        {
            // The matched word goes into the message, so the caller sees which keyword caused the
            // refusal.
            throw new ArgumentException($"Truy vấn có lệnh không chỉ đọc ({forbidden.Value}).");
        }

        // The returned text is the comment-free, trimmed form, and that is the text the caller
        // should run.
        return text;
    }

    /// <summary>Factor from a UoM to the inventory UoM within one UoM group. Returns null when either UoM is unknown.</summary>
    public static double? UoMFactor(IEnumerable<Dictionary<string, object?>> rows, int group, int uom, int inventoryUom)
    {
        // Find scans the rows of the requested group and returns the ratio of the first definition
        // whose unit matches. A null from Ratio ends the search too, rather than moving on to
        // later rows.
        double? Find(int unit)
        {
            foreach (var row in rows)
            {
                // A row without UoMGroupEntry counts as group -1. Convert accepts the int, long or
                // decimal that the SQL reader or the JSON mapper delivers.
                if (Convert.ToInt32(row.GetValueOrDefault("UoMGroupEntry") ?? -1,
                        CultureInfo.InvariantCulture) != group)
                {
                    // Rows of other groups are skipped, so the same unit in another group is never
                    // used.
                    continue;
                }

                // Rows from the Service Layer form of UoMConversions carry all definitions of a
                // group as raw JSON text under Definitions. Each array element is checked for an
                // AlternateUoM equal to unit.
                if (row.TryGetValue("Definitions", out var raw) && raw is string json)
                {
                    // The parsed document is disposed when the current row is done; it is parsed
                    // again on every call of Find.
                    using var doc = JsonDocument.Parse(json);
                    foreach (var line in doc.RootElement.EnumerateArray())
                    {
                        if (line.TryGetProperty("AlternateUoM", out var alt) &&
                            alt.GetInt32() == unit)
                        {
                            // A definition with BaseQuantity 12 and AlternateQuantity 1 returns
                            // 12.
                            return Ratio(line.GetProperty("BaseQuantity").GetDouble(),
                                line.GetProperty("AlternateQuantity").GetDouble());
                        }
                    }
                }

                // SQL rows carry one definition each, and a missing UoMEntry reads as -2. In a
                // matching row, a missing BaseQuantity or AlternateQuantity throws, because the
                // indexer is used there.
                if (Convert.ToInt32(row.GetValueOrDefault("UoMEntry") ?? -2,
                        CultureInfo.InvariantCulture) == unit)
                {
                    return Ratio(Convert.ToDouble(row["BaseQuantity"], CultureInfo.InvariantCulture),
                        Convert.ToDouble(row["AlternateQuantity"], CultureInfo.InvariantCulture));
                }
            }

            return null;
        }

        // The factor is the requested unit's ratio over the inventory unit's ratio. A box at 12
        // base units and an inventory pack at 6 give 12 / 6 = 2 inventory units per box.
        var from = Find(uom);
        if (!from.HasValue)
        {
            // The inventory unit is not searched when the requested unit is unknown or has
            // non-positive quantities.
            return null;
        }

        // An unknown inventory unit gives null as well, so a factor exists only when both units
        // resolve.
        var to = Find(inventoryUom);
        return to.HasValue ? from.Value / to.Value : null;
    }

    /// <summary>
    /// Both quantities must be positive, otherwise the result is null, so a zero AlternateQuantity
    /// never reaches the division: Ratio(12, 1) is 12 and Ratio(12, 0) is null.
    /// </summary>
    internal static double? Ratio(double baseQuantity, double alternate)
        => alternate <= 0 || baseQuantity <= 0 ? null : baseQuantity / alternate;

    /// <summary>
    /// Lookup is by exact, case-sensitive name because the catalog uses the ordinal comparer:
    /// "Ping" returns the entry, while "ping" throws.
    /// </summary>
    public static SapReadQuery Get(string name)
    {
        if (!Catalog.TryGetValue(name, out var query))
        {
            throw new ArgumentException($"Truy vấn đọc '{name}' không có trong danh mục.");
        }

        return query;
    }

    /// <summary>
    /// Catalog keys, one per entry name, in no order this code promises.
    /// </summary>
    public static IEnumerable<string> Names => Catalog.Keys;

    /// <summary>
    /// Checks the arguments against the query's placeholders and splits the longest list into runs of <see cref="ListChunk"/>
    /// values; every other list has to fit in one run. An empty list yields no run at all.
    /// </summary>
    public static IEnumerable<SapReadArgs> Chunks(SapReadQuery query, SapReadArgs args)
    {
        // Only the SQL Server text's placeholders are checked here. Because this is an iterator,
        // none of these checks run until the caller starts enumerating.
        foreach (Match match in Placeholder.Matches(query.Sql))
        {
            var name = match.Groups[1].Value;
            // A placeholder without a matching argument fails here, with the query name in the
            // message.
            if (!args.TryGetValue(name, out var value))
            {
                throw new ArgumentException($"Truy vấn {query.Name} thiếu tham số {name}.");
            }

            // A numbers slot needs a collection of strings that each parse as an int with an
            // optional sign and nothing else. "+5" and "-3" pass; " 5", "1.0" and "3000000000"
            // fail.
            if (match.Groups[2].Value == "numbers" &&
                (value is not IReadOnlyCollection<string> numbers ||
                 numbers.Any(n => !int.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))))
            {
                throw new ArgumentException($"Tham số {name} phải là danh sách số nguyên.");
            }

            // Table slots are checked by TableName; its return value is not needed here.
            if (match.Groups[2].Value == "table")
            {
                TableName(value!);
            }
        }

        // Every argument is checked, including ones no placeholder uses. A null value matches none
        // of the type patterns and is rejected by the default branch.
        foreach (var (name, value) in args)
        {
            switch (value)
            {
                case string text:
                    CheckText(name, text);
                    break;
                // Numbers and dates need no text check. bool is not an accepted scalar type.
                case int or long or decimal or double or DateTime:
                    break;
                // Each list item gets the same length and control-character check as a scalar
                // string.
                case IReadOnlyCollection<string> list:
                    foreach (var item in list)
                    {
                        CheckText(name, item);
                    }

                    break;
                default:
                    throw new ArgumentException($"Tham số {name} có kiểu không hỗ trợ.");
            }
        }

        // Lists are ordered by raw count, before duplicates are removed. The sort is stable, so on
        // a tie the list met first in the arguments is the one split.
        var lists = args.Where(a => a.Value is IReadOnlyCollection<string>)
            .OrderByDescending(a => ((IReadOnlyCollection<string>)a.Value!).Count)
            .ToList();
        // Any empty list ends the sequence with no argument sets at all. RunAsync then runs
        // nothing and returns no rows, and no empty IN ( ) is ever rendered.
        if (lists.Any(l => ((IReadOnlyCollection<string>)l.Value!).Count == 0))
        {
            yield break;
        }

        // Only the first list is split; every other list travels whole into each run and so is
        // limited to ListChunk values. items with 1200 codes plus warehouses with 600 is rejected.
        foreach (var other in lists.Skip(1))
        {
            if (((IReadOnlyCollection<string>)other.Value!).Count > ListChunk)
            {
                throw new ArgumentException($"Tham số {other.Key} quá {ListChunk} giá trị.");
            }
        }

        // With no lists, the arguments form the single run unchanged.
        if (lists.Count == 0)
        {
            yield return args;
            yield break;
        }

        var key = lists[0].Key;
        // Duplicates are removed from the split list with ordinal comparison, so "A" and "a" both
        // stay. 1200 distinct codes give runs of 500, 500 and 200 values.
        var longest = ((IReadOnlyCollection<string>)lists[0].Value!).Distinct(StringComparer.Ordinal).ToList();
        for (var i = 0; i < longest.Count; i += ListChunk)
        {
            // Each run is a fresh argument set holding every other argument as given, so the
            // caller's set is never changed.
            var chunk = new SapReadArgs();
            foreach (var (name, value) in args)
            {
                chunk[name] = value;
            }

            // The split key is replaced by its slice; the last slice holds whatever remains.
            chunk[key] = longest.Skip(i).Take(ListChunk).ToList();
            yield return chunk;
        }
    }

    private static void CheckText(string name, string text)
    {
        if (text.Length > MaxText)
        {
            throw new ArgumentException($"Giá trị của {name} dài quá {MaxText} ký tự.");
        }

        // char.IsControl covers tab, carriage return and line feed as well as other control
        // characters, so a code pasted with a trailing newline is rejected.
        if (text.Any(char.IsControl))
        {
            throw new ArgumentException($"Giá trị của {name} có ký tự điều khiển.");
        }
    }

    /// <summary>The query text with every placeholder replaced by bound parameters, and the values to bind.</summary>
    public static (string Sql, List<object> Values) Parameterized(SapReadQuery query, SapReadArgs args, bool hana)
    {
        // values collects bound values in the order the placeholders are replaced, which is left
        // to right through the text.
        var values = new List<object>();

        string Bind(object value)
        {
            values.Add(value);
            // SQL Server gets named markers numbered from zero; HANA gets positional question
            // marks. For ExchangeRates with two currencies, the SQL Server text reads @p0 and @p1
            // for the dates and @p2, @p3 for the currency list.
            return hana ? "?" : $"@p{values.Count - 1}";
        }

        // The HANA text is used when hana is set and the query has one; otherwise the SQL Server
        // text serves both.
        var sql = Placeholder.Replace(hana ? query.HanaSql ?? query.Sql : query.Sql, match =>
        {
            // A placeholder that appears twice, such as flags in ManagedItems, binds its values
            // once per occurrence, so one flag fills @p0 and @p1.
            var value = args[match.Groups[1].Value];
            if (match.Groups[2].Value == "numbers")
            {
                // Whole parses the numbers again, so the database receives ints, not text.
                return string.Join(", ", ((IReadOnlyCollection<string>)value).Select(v => Bind(Whole(v))));
            }

            if (match.Groups[2].Value == "table")
            {
                // A table name cannot be a parameter, so it is written into the text as a quoted
                // identifier after TableName checks it.
                return UserTable(value);
            }

            // A plain list becomes one marker per item, joined by commas, to fill an IN ( ... ).
            if (value is IReadOnlyCollection<string> list)
            {
                return string.Join(", ", list.Select(v => Bind(v)));
            }

            // At this point the only suffix left is date, so a date slot binds the date part of
            // its value via AsDate. Any other plain slot binds its scalar as it is.
            return match.Groups[2].Success ? Bind(AsDate(value)) : Bind(value);
        });

        // The caller must bind values in list order; RunAsync does so for both databases.
        return (sql, values);
    }

    /// <summary>The query text with every argument written in as a quoted literal.</summary>
    public static string Literal(SapReadQuery query, SapReadArgs args, bool hana)
    {
        // Arguments are written into the text instead of bound. Literal does not go through
        // Chunks, so lists are neither split nor checked here.
        return Placeholder.Replace(hana ? query.HanaSql ?? query.Sql : query.Sql, match =>
        {
            var value = args[match.Groups[1].Value];
            if (match.Groups[2].Value == "numbers")
            {
                // Numbers are reparsed and written in invariant form, so "+7" appears as 7.
                return string.Join(", ", ((IReadOnlyCollection<string>)value)
                    .Select(v => Whole(v).ToString(CultureInfo.InvariantCulture)));
            }

            if (match.Groups[2].Value == "table")
            {
                return UserTable(value);
            }

            if (match.Groups[2].Success)
            {
                // Only the date part is written, quoted as 'yyyy-MM-dd' on HANA and as 'yyyyMMdd'
                // on SQL Server.
                return "'" + AsDate(value).ToString(hana ? "yyyy-MM-dd" : "yyyyMMdd", CultureInfo.InvariantCulture) + "'";
            }

            // Strings and list items are quoted with doubled single quotes, and numbers use
            // invariant formatting. Doubles use the round-trip "R" format so the written value
            // reads back as the same double; other types are rejected.
            return value switch
            {
                IReadOnlyCollection<string> list => string.Join(", ", list.Select(Quote)),
                string text => Quote(text),
                int number => number.ToString(CultureInfo.InvariantCulture),
                long number => number.ToString(CultureInfo.InvariantCulture),
                decimal number => number.ToString(CultureInfo.InvariantCulture),
                double number => number.ToString("R", CultureInfo.InvariantCulture),
                DateTime date => "'" + date.ToString(hana ? "yyyy-MM-dd" : "yyyyMMdd", CultureInfo.InvariantCulture) + "'",
                _ => throw new ArgumentException("Kiểu tham số không hỗ trợ."),
            };
        });
    }

    /// <summary>
    /// Each single quote inside is doubled, so it's becomes 'it''s'.
    /// </summary>
    private static string Quote(string text)
        => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    private static string UserTable(object value)
        => "\"@" + TableName(value) + "\"";

    /// <summary>
    /// Same rule as the numbers check in Chunks: an optional leading sign, digits only, and the
    /// value must fit an int.
    /// </summary>
    private static int Whole(string text)
    {
        if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
        {
            throw new ArgumentException("Giá trị phải là số nguyên.");
        }

        return number;
    }

    /// <summary>
    /// A DateTime keeps only its date part. A string is parsed with the invariant culture and
    /// RoundtripKind before its date part is taken. Anything else, numbers included, is rejected.
    /// </summary>
    private static DateTime AsDate(object value)
    {
        return value switch
        {
            DateTime date => date.Date,
            string text when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                out var parsed) => parsed.Date,
            _ => throw new ArgumentException("Ngày phải có dạng yyyy-MM-dd."),
        };
    }

    /// <summary>Reads an argument set from a JSON object: strings, numbers and arrays of strings.</summary>
    public static SapReadArgs FromJson(JsonElement element)
    {
        var args = new SapReadArgs();
        foreach (var property in element.EnumerateObject())
        {
            // Integral numbers that fit become long and others decimal, so 12 gives 12L and 1.5
            // gives 1.5m. In arrays a null item becomes an empty string and a non-string item
            // makes GetString throw. Booleans, objects and nulls are refused, and dates stay
            // strings until AsDate reads them.
            args[property.Name] = property.Value.ValueKind switch
            {
                JsonValueKind.String => (object?)property.Value.GetString(),
                JsonValueKind.Number => property.Value.TryGetInt64(out var n) ? n : property.Value.GetDecimal(),
                JsonValueKind.Array => property.Value.EnumerateArray().Select(v => v.GetString() ?? "").ToList(),
                _ => throw new ArgumentException($"Tham số {property.Name} có kiểu không hỗ trợ."),
            };
        }

        return args;
    }

    /// <summary>Runs the query chunk by chunk and collects the finished rows, failing once <see cref="MaxRows"/> is passed.</summary>
    public static async Task<List<Dictionary<string, object?>>> RunAsync(DbConnection connection, bool hana,
        SapReadQuery query, SapReadArgs args, CancellationToken cancellationToken)
    {
        // Rows from every run are appended in order; rows from different runs are neither merged
        // nor de-duplicated.
        var rows = new List<Dictionary<string, object?>>();
        // Chunks checks the arguments lazily, so a bad argument throws on the first step here,
        // before any command is sent.
        foreach (var chunk in Chunks(query, args))
        {
            // Each run is rendered separately, so its markers start again at zero.
            var (sql, values) = Parameterized(query, chunk, hana);
            // The command and the reader below are disposed at the end of each run, before the
            // next is created. The connection is used as given and is neither opened nor closed
            // here.
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            // Seconds, applied to each run rather than to the whole read.
            command.CommandTimeout = 120;
            for (var i = 0; i < values.Count; i++)
            {
                var parameter = command.CreateParameter();
                // HANA parameters are named p0, p1 and so on, but its text uses ? markers, which
                // are matched by the order the parameters are added.
                parameter.ParameterName = hana ? $"p{i}" : $"@p{i}";
                parameter.Value = values[i];
                command.Parameters.Add(parameter);
            }

            // The token goes to the execute call and to every read, so cancelling stops the read
            // between rows.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Column names become keys, case-insensitively; if two columns share a name, the
                // later one wins.
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // IsDBNull is checked first, so a database null is stored as null and DBNull
                    // never reaches the row.
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }

                // Finish runs before the row is counted, so every row kept is shaped.
                Finish(query, row);
                rows.Add(row);
                // The count covers all runs together. The 500,001st row throws, and the rows
                // already read are dropped rather than returned short.
                if (rows.Count > MaxRows)
                {
                    throw new InvalidOperationException(
                        $"Đọc {query.Subject} vượt {MaxRows:N0} dòng; không trả dữ liệu bị cắt thiếu.");
                }
            }
        }

        return rows;
    }

    /// <summary>Translates SAP's Y/N codes to the Service Layer's tYES/tNO.</summary>
    private static Action<Dictionary<string, object?>> Flags(params string[] names)
    {
        // Each named column holding exactly "Y" becomes "tYES" and "N" becomes "tNO". Other
        // strings, non-string values and absent columns are left alone, so a Service Layer value
        // already reading "tYES" passes through.
        return row =>
        {
            foreach (var name in names)
            {
                if (row.TryGetValue(name, out var value) && value is string text)
                {
                    row[name] = text == "Y" ? "tYES" : text == "N" ? "tNO" : text;
                }
            }
        };
    }

    private static void BatchStatus(Dictionary<string, object?> row)
    {
        // Only non-null values that are either not strings or strings of up to four characters are
        // mapped; a longer text, such as a Service Layer constant, is left as it is.
        if (row.TryGetValue("Status", out var value) && value is not null and (not string or string { Length: <= 4 }))
        {
            // Codes 0, 1 and 2 become the three batch statuses. Any other value is kept, but as
            // its invariant string, so an int 7 becomes "7". SerialStock and ExistingSerials use
            // the same mapping.
            row["Status"] = Convert.ToString(value, CultureInfo.InvariantCulture) switch
            {
                "0" => "bdsStatus_Released",
                "1" => "bdsStatus_NotAccessible",
                "2" => "bdsStatus_Locked",
                var other => other,
            };
        }
    }

    /// <summary>
    /// <c>OBIN</c> keeps the restriction codes as integers: 0 none, 1 all, 2 inbound, 3 outbound, 4 all except inventory.
    /// </summary>
    private static readonly string[] TransactionRestrictions =
        ["brtNoRestrictions", "brtAllTrans", "brtInboundTrans", "brtOutboundTrans", "brtAllExceptInventoryTrans"];

    /// <summary>0 none, 1 specific item, 2 single item only, 3 specific item group, 4 single item of that group only.</summary>
    private static readonly string[] ItemRestrictions =
        ["briNone", "briSpecificItem", "briSingleItemOnly", "briSpecificItemGroup", "briSpecificItemGroupOnly"];

    /// <summary>
    /// Replaces a numeric code with the constant at that index. A value that is already a constant, or a code outside the
    /// list, passes through unchanged.
    /// </summary>
    internal static object? Constant(object? value, string[] names)
    {
        // A null, or a string longer than two characters, counts as already converted. Otherwise
        // the value's text must parse as an index into names: with TransactionRestrictions, 3
        // becomes brtOutboundTrans, while 9 or -1 comes back as the original value.
        if (value is null or string { Length: > 2 } ||
            !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var code) ||
            code < 0 || code >= names.Length)
        {
            return value;
        }

        // In-range codes always come back as strings, whatever type went in.
        return names[code];
    }

    /// <summary>
    /// OBIN exposes the three restriction columns as integers (<c>RtrictType</c>, <c>ItmRtrictT</c>, <c>SngBatch</c>); they
    /// are converted to the Service Layer constants. Values that are already constants pass through unchanged.
    /// </summary>
    private static void BinRestrictions(Dictionary<string, object?> row)
    {
        // Each column is converted only when present, so a row without it gains no new key.
        if (row.ContainsKey("RestrictedTransType"))
        {
            row["RestrictedTransType"] = Constant(row["RestrictedTransType"], TransactionRestrictions);
        }

        if (row.ContainsKey("RestrictedItemType"))
        {
            row["RestrictedItemType"] = Constant(row["RestrictedItemType"], ItemRestrictions);
        }

        // A one-character flag maps "Y" to brbSingleBatch and any other single character to
        // brbNoRestrictions; a longer value, such as a Service Layer constant, is kept.
        if (row.TryGetValue("BatchRestrictions", out var single) && single is string flag && flag.Length == 1)
        {
            row["BatchRestrictions"] = flag == "Y" ? "brbSingleBatch" : "brbNoRestrictions";
        }
    }

    /// <summary>
    /// A missing name and a non-list value both give an empty list, and from an empty list
    /// OrFilters and AndFilters build no filters. Duplicates are dropped with ordinal comparison.
    /// </summary>
    private static List<string> Strings(SapReadArgs args, string name)
        => args.TryGetValue(name, out var raw) && raw is IReadOnlyCollection<string> list
            ? list.Distinct(StringComparer.Ordinal).ToList()
            : [];

    /// <summary>Single-quote escaping for OData string literals.</summary>
    private static string ODataText(string value)
        => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>OData <c>or</c> filters on one field, at most <see cref="ServiceLayerChunk"/> values each.</summary>
    private static IEnumerable<string> OrFilters(string field, List<string> values)
    {
        // 45 codes give three filters of 20, 20 and 5 eq terms joined by or; an empty list gives
        // none.
        for (var i = 0; i < values.Count; i += ServiceLayerChunk)
        {
            // Each term reads field eq followed by the ODataText-quoted value, as in ItemCode eq
            // 'A1' or ItemCode eq 'B2'.
            yield return string.Join(" or ", values.Skip(i).Take(ServiceLayerChunk)
                .Select(v => field + " eq " + ODataText(v)));
        }
    }

    /// <summary>
    /// A key-within-owner filter — lot uniqueness is per item, so a batch code alone cannot be looked up. Every filter holds
    /// all owner values and one run of the second field's values, capped the way <see cref="OrFilters"/> caps one.
    /// </summary>
    private static IEnumerable<string> AndFilters(string firstField, List<string> first, string secondField, List<string> second)
    {
        // The owner clause holds every owner value, with no cap; only the second field is split.
        // Two items and 45 batch numbers give three filters, each naming both items and holding
        // 20, 20 or 5 batch numbers.
        var head = "(" + string.Join(" or ", first.Select(v => firstField + " eq " + ODataText(v))) + ")";
        foreach (var clause in OrFilters(secondField, second))
        {
            // Both sides are parenthesised, so and joins the whole owner group to the whole value
            // group.
            yield return head + " and (" + clause + ")";
        }
    }

    /// <summary>One field of a Service Layer row as a plain value; numbers become decimals.</summary>
    private static object? Value(JsonElement row, string name)
    {
        // An absent property reads as null, the same as a JSON null.
        if (!row.TryGetProperty(name, out var value))
        {
            return null;
        }

        // Integral numbers that fit a long become long, others decimal. Objects and arrays come
        // back as raw JSON text, which is how VatGroups_Lines and ValidValuesMD reach the row.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out var n) ? n : value.GetDecimal(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            var other => value.GetRawText(),
        };
    }

    /// <summary>
    /// One row per line of a Distribution Rule; a rule without lines still gives one row, with the line fields empty.
    /// </summary>
    private static IEnumerable<Dictionary<string, object?>> RuleLines(JsonElement rule)
    {
        // A rule whose DistributionRuleLines is missing, not an array, or empty still produces one
        // row. This matches the LEFT JOIN in the SQL form, which returns one row with null line
        // columns.
        if (!rule.TryGetProperty("DistributionRuleLines", out var lines) ||
            lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0)
        {
            yield return RuleRow(null);
            yield break;
        }

        foreach (var l in lines.EnumerateArray())
        {
            yield return RuleRow(l);
        }

        // Rule-level fields come from the captured rule for every row; line fields are read only
        // when a line is given. Direct is translated Y/N to tYES/tNO as Flags does, while Active
        // is copied as received.
        Dictionary<string, object?> RuleRow(JsonElement? line)
        {
            // Keys are case-insensitive, like the rows RunAsync builds.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Code"] = Value(rule, "FactorCode"),
                ["Name"] = Value(rule, "FactorDescription"),
                ["Dimension"] = Value(rule, "InWhichDimension"),
                ["Direct"] = Value(rule, "Direct") is string direct
                    ? direct == "Y" ? "tYES" : direct == "N" ? "tNO" : direct
                    : null,
                ["Active"] = Value(rule, "Active"),
                ["Center"] = line is { } l ? Value(l, "CenterCode") : null,
                ["ValidFrom"] = line is { } l2 ? Value(l2, "EffectiveFrom") : null,
                ["ValidTo"] = line is { } l3 ? Value(l3, "EffectiveTo") : null,
            };
            return row;
        }
    }

    /// <summary>
    /// Each Service Layer property is kept under its own name, for entries whose SQL aliases
    /// already use those names; missing properties become null.
    /// </summary>
    private static Func<JsonElement, Dictionary<string, object?>> Copy(params string[] names)
    {
        return row =>
        {
            var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                result[name] = Value(row, name);
            }

            return result;
        };
    }

    /// <summary>Service Layer dates carry a time part (<c>2025-01-02T00:00:00Z</c>); only the date is kept.</summary>
    private static readonly Regex ServiceLayerDate = new(@"^\d{4}-\d{2}-\d{2}T", RegexOptions.Compiled);

    /// <summary>
    /// A string that starts like a Service Layer date-time is cut to its first ten characters. The
    /// value then matches the yyyy-MM-dd text that Finish makes from a SQL DateTime; all other
    /// values are untouched.
    /// </summary>
    public static void FinishServiceLayer(Dictionary<string, object?> row)
    {
        foreach (var key in row.Keys.ToList())
        {
            // Any string beginning with four digits, dash, two digits, dash, two digits and T is
            // cut, whatever the column.
            if (row[key] is string text && ServiceLayerDate.IsMatch(text))
            {
                row[key] = text[..10];
            }
        }
    }

    /// <summary>Applies the query's own shaping to a finished row and turns datetimes into ISO dates.</summary>
    public static void Finish(SapReadQuery query, Dictionary<string, object?> row)
    {
        // Shape runs first, so shapers see raw database values, DateTime included. A query without
        // Shape gets only the date formatting.
        query.Shape?.Invoke(row);
        foreach (var key in row.Keys.ToList())
        {
            // Every DateTime becomes invariant yyyy-MM-dd text and loses its time part, including
            // any DateTime a shaper wrote.
            if (row[key] is DateTime value)
            {
                row[key] = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Entries are keyed by Name with the ordinal comparer. Two entries with the same Name would
    /// make ToDictionary throw during static initialization, and every method of the class would
    /// then fail. Most Service Layer mappers yield the SQL alias names, through Copy, Rename or a
    /// custom mapper; VatGroups keeps names such as TaxAccount. Shape turns SQL codes such as Y/N
    /// into Service Layer texts. Subject is the text RunAsync names in its row-limit error.
    /// </summary>
    private static readonly Dictionary<string, SapReadQuery> Catalog = new SapReadQuery[]
    {
        new()
        {
            // Placeholder names are letters only, so text such as {p1} stays literal. Only
            // MdColumnLengths sets HanaSql; every other Sql text runs on both databases. OpenItems
            // repeats {from:date} and {to:date} in all seven union branches, binding fourteen date
            // parameters. Its credit memo branches negate totals and balances, and its journal
            // branch takes Side from the partner's CardType and Total as debit minus credit.
            Name = "Ping",
            Subject = "thông tin công ty",
            Sql = """
                SELECT "CompnyName" AS "CompanyName" FROM "OADM"
                """,
        },
        new()
        {
            Name = "CompanySettings",
            Subject = "thiết lập công ty",
            Sql = """
                SELECT "MltpBrnchs" AS "MultipleBranches", "MainCurncy" AS "LocalCurrency", "SysCurrncy" AS "SystemCurrency", "SumDec" AS "AmountDecimals",
                       "DirectRate", "CfwAsnMust" AS "CashFlowMandatory"
                FROM "OADM"
                """,
        },
        new()
        {
            Name = "OpenItems",
            Subject = "chứng từ còn nợ",
            Sql = """
                SELECT 13 AS "ObjType", 'C' AS "Side", T."DocEntry", T."DocNum", N."SeriesName", T."DocDate", I."DueDate", T."CardCode", T."CardName",
                       T."NumAtCard" AS "Reference", T."DocCur" AS "Currency", T."BPLId" AS "Branch", I."InstlmntID" AS "Line",
                       I."InsTotal" AS "Total", (I."InsTotal" - I."PaidToDate") AS "Balance", I."InsTotalFC" AS "TotalFC", (I."InsTotalFC" - I."PaidFC") AS "BalanceFC"
                FROM "OINV" T INNER JOIN "INV6" I ON I."DocEntry" = T."DocEntry" LEFT JOIN "NNM1" N ON N."Series" = T."Series"
                WHERE T."CANCELED" = 'N' AND I."Status" = 'O' AND T."DocDate" >= {from:date} AND T."DocDate" <= {to:date}
                UNION ALL
                SELECT 14 AS "ObjType", 'C' AS "Side", T."DocEntry", T."DocNum", N."SeriesName", T."DocDate", I."DueDate", T."CardCode", T."CardName",
                       T."NumAtCard" AS "Reference", T."DocCur" AS "Currency", T."BPLId" AS "Branch", I."InstlmntID" AS "Line",
                       -I."InsTotal" AS "Total", -(I."InsTotal" - I."PaidToDate") AS "Balance", -I."InsTotalFC" AS "TotalFC", -(I."InsTotalFC" - I."PaidFC") AS "BalanceFC"
                FROM "ORIN" T INNER JOIN "RIN6" I ON I."DocEntry" = T."DocEntry" LEFT JOIN "NNM1" N ON N."Series" = T."Series"
                WHERE T."CANCELED" = 'N' AND I."Status" = 'O' AND T."DocDate" >= {from:date} AND T."DocDate" <= {to:date}
                UNION ALL
                SELECT 203 AS "ObjType", 'C' AS "Side", T."DocEntry", T."DocNum", N."SeriesName", T."DocDate", I."DueDate", T."CardCode", T."CardName",
                       T."NumAtCard" AS "Reference", T."DocCur" AS "Currency", T."BPLId" AS "Branch", I."InstlmntID" AS "Line",
                       I."InsTotal" AS "Total", (I."InsTotal" - I."PaidToDate") AS "Balance", I."InsTotalFC" AS "TotalFC", (I."InsTotalFC" - I."PaidFC") AS "BalanceFC"
                FROM "ODPI" T INNER JOIN "DPI6" I ON I."DocEntry" = T."DocEntry" LEFT JOIN "NNM1" N ON N."Series" = T."Series"
                WHERE T."CANCELED" = 'N' AND I."Status" = 'O' AND T."DocDate" >= {from:date} AND T."DocDate" <= {to:date}
                UNION ALL
                SELECT 18 AS "ObjType", 'S' AS "Side", T."DocEntry", T."DocNum", N."SeriesName", T."DocDate", I."DueDate", T."CardCode", T."CardName",
                       T."NumAtCard" AS "Reference", T."DocCur" AS "Currency", T."BPLId" AS "Branch", I."InstlmntID" AS "Line",
                       I."InsTotal" AS "Total", (I."InsTotal" - I."PaidToDate") AS "Balance", I."InsTotalFC" AS "TotalFC", (I."InsTotalFC" - I."PaidFC") AS "BalanceFC"
                FROM "OPCH" T INNER JOIN "PCH6" I ON I."DocEntry" = T."DocEntry" LEFT JOIN "NNM1" N ON N."Series" = T."Series"
                WHERE T."CANCELED" = 'N' AND I."Status" = 'O' AND T."DocDate" >= {from:date} AND T."DocDate" <= {to:date}
                UNION ALL
                SELECT 19 AS "ObjType", 'S' AS "Side", T."DocEntry", T."DocNum", N."SeriesName", T."DocDate", I."DueDate", T."CardCode", T."CardName",
                       T."NumAtCard" AS "Reference", T."DocCur" AS "Currency", T."BPLId" AS "Branch", I."InstlmntID" AS "Line",
                       -I."InsTotal" AS "Total", -(I."InsTotal" - I."PaidToDate") AS "Balance", -I."InsTotalFC" AS "TotalFC", -(I."InsTotalFC" - I."PaidFC") AS "BalanceFC"
                FROM "ORPC" T INNER JOIN "RPC6" I ON I."DocEntry" = T."DocEntry" LEFT JOIN "NNM1" N ON N."Series" = T."Series"
                WHERE T."CANCELED" = 'N' AND I."Status" = 'O' AND T."DocDate" >= {from:date} AND T."DocDate" <= {to:date}
                UNION ALL
                SELECT 204 AS "ObjType", 'S' AS "Side", T."DocEntry", T."DocNum", N."SeriesName", T."DocDate", I."DueDate", T."CardCode", T."CardName",
                       T."NumAtCard" AS "Reference", T."DocCur" AS "Currency", T."BPLId" AS "Branch", I."InstlmntID" AS "Line",
                       I."InsTotal" AS "Total", (I."InsTotal" - I."PaidToDate") AS "Balance", I."InsTotalFC" AS "TotalFC", (I."InsTotalFC" - I."PaidFC") AS "BalanceFC"
                FROM "ODPO" T INNER JOIN "DPO6" I ON I."DocEntry" = T."DocEntry" LEFT JOIN "NNM1" N ON N."Series" = T."Series"
                WHERE T."CANCELED" = 'N' AND I."Status" = 'O' AND T."DocDate" >= {from:date} AND T."DocDate" <= {to:date}
                UNION ALL
                SELECT 30 AS "ObjType", C."CardType" AS "Side", J."TransId" AS "DocEntry", J."Number" AS "DocNum", N."SeriesName", L."RefDate" AS "DocDate", L."DueDate",
                       L."ShortName" AS "CardCode", C."CardName", J."Ref1" AS "Reference", L."FCCurrency" AS "Currency", L."BPLId" AS "Branch", L."Line_ID" AS "Line",
                       L."Debit" - L."Credit" AS "Total", L."BalDueDeb" - L."BalDueCred" AS "Balance", L."FCDebit" - L."FCCredit" AS "TotalFC", L."BalFcDeb" - L."BalFcCred" AS "BalanceFC"
                FROM "JDT1" L INNER JOIN "OJDT" J ON J."TransId" = L."TransId" INNER JOIN "OCRD" C ON C."CardCode" = L."ShortName" LEFT JOIN "NNM1" N ON N."Series" = J."Series"
                WHERE L."TransType" = '30' AND (L."BalDueDeb" <> 0 OR L."BalDueCred" <> 0) AND L."RefDate" >= {from:date} AND L."RefDate" <= {to:date}
                """,
        },
        new()
        {
            Name = "ExchangeRates",
            Subject = "tỷ giá",
            Sql = """
                SELECT "RateDate", "Currency", "Rate" FROM "ORTT"
                WHERE "RateDate" >= {from:date} AND "RateDate" <= {to:date} AND "Currency" IN ({currencies})
                """,
        },
        new()
        {
            Name = "LastJournalVoucher",
            Subject = "journal voucher",
            Sql = """
                SELECT MAX("BatchNum") AS "BatchNum" FROM "OBTF"
                """,
        },
        new()
        {
            Name = "JournalVouchers",
            Subject = "journal voucher",
            Sql = """
                SELECT "BatchNum", "TransId", "RefDate", "Memo", "Ref1", "LocTotal" FROM "OBTF"
                WHERE "RefDate" >= {from:date} AND "RefDate" <= {to:date} AND "CreateDate" >= {created:date}
                """,
        },
        new()
        {
            Name = "PostingPeriods",
            Subject = "kỳ kế toán",
            Sql = """
                SELECT "AbsEntry", "Code", "F_RefDate" AS "FromDate", "T_RefDate" AS "ToDate", "PeriodStat" AS "Status"
                FROM "OFPR" WHERE "F_RefDate" <= {to:date} AND "T_RefDate" >= {from:date}
                """,
        },
        new()
        {
            Name = "Items",
            Subject = "danh mục mặt hàng",
            Sql = """
                SELECT "ItemCode", "ItemName", "InvntItem" AS "InventoryItem", "ManBtchNum" AS "ManageBatchNumbers", "ManSerNum" AS "ManageSerialNumbers",
                       "validFor" AS "Valid", "frozenFor" AS "Frozen", "SellItem" AS "SalesItem", "PrchseItem" AS "PurchaseItem", "ItmsGrpCod" AS "ItemsGroupCode",
                       "UgpEntry" AS "UoMGroupEntry", "NumInSale" AS "SalesItemsPerUnit", "NumInBuy" AS "PurchaseItemsPerUnit",
                       "IUoMEntry" AS "InventoryUoMEntry", "SUoMEntry" AS "DefaultSalesUoMEntry", "PUoMEntry" AS "DefaultPurchasingUoMEntry"
                FROM "OITM" WHERE "ItemCode" IN ({items})
                """,
            Shape = Flags("InventoryItem", "ManageBatchNumbers", "ManageSerialNumbers", "Valid", "Frozen", "SalesItem", "PurchaseItem"),
            ServiceLayer = new SapServiceLayerForm("Items",
                "ItemCode,ItemName,InventoryItem,ManageBatchNumbers,ManageSerialNumbers,Valid,Frozen,SalesItem,PurchaseItem,ItemsGroupCode,UoMGroupEntry,SalesItemsPerUnit,PurchaseItemsPerUnit,InventoryUoMEntry,DefaultSalesUoMEntry,DefaultPurchasingUoMEntry",
                args => OrFilters("ItemCode", Strings(args, "items")),
                Copy("ItemCode", "ItemName", "InventoryItem", "ManageBatchNumbers", "ManageSerialNumbers", "Valid", "Frozen",
                    "SalesItem", "PurchaseItem", "ItemsGroupCode", "UoMGroupEntry", "SalesItemsPerUnit", "PurchaseItemsPerUnit",
                    "InventoryUoMEntry", "DefaultSalesUoMEntry", "DefaultPurchasingUoMEntry")),
        },
        new()
        {
            Name = "ManagedItems",
            Subject = "mặt hàng quản lý theo lô / serial",
            Sql = """
                SELECT "ItemCode", "ManBtchNum" AS "ManageBatchNumbers", "ManSerNum" AS "ManageSerialNumbers",
                       "UgpEntry" AS "UoMGroupEntry", "NumInSale" AS "SalesItemsPerUnit", "NumInBuy" AS "PurchaseItemsPerUnit",
                       "IUoMEntry" AS "InventoryUoMEntry", "SUoMEntry" AS "DefaultSalesUoMEntry", "PUoMEntry" AS "DefaultPurchasingUoMEntry"
                FROM "OITM" WHERE "InvntItem" = 'Y' AND ("ManBtchNum" IN ({flags}) OR "ManSerNum" IN ({flags}))
                """,
            Shape = Flags("ManageBatchNumbers", "ManageSerialNumbers"),
            ServiceLayer = new SapServiceLayerForm("Items",
                "ItemCode,ManageBatchNumbers,ManageSerialNumbers,UoMGroupEntry,SalesItemsPerUnit,PurchaseItemsPerUnit,InventoryUoMEntry,DefaultSalesUoMEntry,DefaultPurchasingUoMEntry",
                args => !Strings(args, "flags").Contains("Y")
                    ? OrFilters("ItemCode", Strings(args, "flags"))
                    : ["InventoryItem eq 'tYES' and (ManageBatchNumbers eq 'tYES' or ManageSerialNumbers eq 'tYES')"],
                Copy("ItemCode", "ManageBatchNumbers", "ManageSerialNumbers", "UoMGroupEntry", "SalesItemsPerUnit",
                    "PurchaseItemsPerUnit", "InventoryUoMEntry", "DefaultSalesUoMEntry", "DefaultPurchasingUoMEntry")),
        },
        new()
        {
            Name = "Warehouses",
            Subject = "danh mục kho",
            Sql = """
                SELECT "WhsCode" AS "WarehouseCode", "WhsName" AS "WarehouseName", "BinActivat" AS "EnableBinLocations", "DftBinAbs" AS "DefaultBin", "Inactive"
                FROM "OWHS" WHERE "WhsCode" IN ({warehouses})
                """,
            Shape = Flags("EnableBinLocations", "Inactive"),
            ServiceLayer = new SapServiceLayerForm("Warehouses", "WarehouseCode,WarehouseName,EnableBinLocations,DefaultBin,Inactive",
                args => OrFilters("WarehouseCode", Strings(args, "warehouses")),
                Copy("WarehouseCode", "WarehouseName", "EnableBinLocations", "DefaultBin", "Inactive")),
        },
        new()
        {
            Name = "VatGroups",
            Subject = "nhóm thuế",
            Sql = """
                SELECT G."Code", G."Name", G."Category", G."Inactive", G."Account", G."Rate" AS "GroupRate", V."EffecDate" AS "EffectiveFrom", V."Rate"
                FROM "OVTG" G LEFT JOIN "VTG1" V ON V."Code" = G."Code"
                """,
            Shape = Flags("Inactive"),
            ServiceLayer = new SapServiceLayerForm("VatGroups", "Code,Name,Category,Inactive,TaxAccount,VatGroups_Lines",
                _ => [""],
                Copy("Code", "Name", "Category", "Inactive", "TaxAccount", "VatGroups_Lines")),
        },
        new()
        {
            Name = "CashFlowDefaults",
            Subject = "mục dòng tiền mặc định",
            Sql = """
                SELECT "CfwInDflt" AS "IncomingDefault", "CfwOutDflt" AS "OutgoingDefault" FROM "OADM"
                """,
        },
        new()
        {
            Name = "Branches",
            Subject = "danh sách chi nhánh",
            Sql = """
                SELECT "BPLId" AS "BPLID", "BPLName" FROM "OBPL"
                """,
            ServiceLayer = new SapServiceLayerForm("BusinessPlaces", "BPLID,BPLName",
                _ => [""],
                Copy("BPLID", "BPLName")),
        },
        new()
        {
            Name = "SalesPersons",
            Subject = "danh sách nhân viên bán hàng",
            Sql = """
                SELECT "SlpCode" AS "SalesEmployeeCode", "SlpName" AS "SalesEmployeeName" FROM "OSLP"
                """,
            ServiceLayer = new SapServiceLayerForm("SalesPersons", "SalesEmployeeCode,SalesEmployeeName",
                _ => [""],
                Copy("SalesEmployeeCode", "SalesEmployeeName")),
        },
        new()
        {
            Name = "AllWarehouses",
            Subject = "danh mục kho",
            Sql = """
                SELECT "WhsCode" AS "WarehouseCode", "WhsName" AS "WarehouseName", "BinActivat" AS "EnableBinLocations", "DftBinAbs" AS "DefaultBin", "Inactive"
                FROM "OWHS"
                """,
            Shape = Flags("EnableBinLocations", "Inactive"),
            ServiceLayer = new SapServiceLayerForm("Warehouses", "WarehouseCode,WarehouseName,EnableBinLocations,DefaultBin,Inactive",
                _ => [""],
                Copy("WarehouseCode", "WarehouseName", "EnableBinLocations", "DefaultBin", "Inactive")),
        },
        new()
        {
            Name = "Bins",
            Subject = "vị trí trong kho",
            Sql = """
                SELECT "AbsEntry", "BinCode", "WhsCode" AS "Warehouse", "Disabled" AS "Inactive", "SysBin" AS "IsSystemBin",
                       "ReceiveBin" AS "ReceivingBinLocation", "RtrictType" AS "RestrictedTransType", "ItmRtrictT" AS "RestrictedItemType",
                       "SpcItmCode" AS "SpecificItem", "SpcItmGrpC" AS "SpecificItemGroup", "SngBatch" AS "BatchRestrictions", "MaxLevel" AS "MaximumQty"
                FROM "OBIN" WHERE "WhsCode" IN ({warehouses})
                """,
            Shape = row =>
            {
                // BatchRestrictions is not among these Flags columns. If it were, its Y would
                // become tYES, and the one-character test in BinRestrictions would then leave it
                // unconverted.
                Flags("Inactive", "IsSystemBin", "ReceivingBinLocation")(row);
                // The integer restriction codes become the names in TransactionRestrictions and
                // ItemRestrictions, and SngBatch becomes a batch restriction name.
                BinRestrictions(row);
            },
            ServiceLayer = new SapServiceLayerForm("BinLocations",
                "AbsEntry,BinCode,Warehouse,Inactive,IsSystemBin,ReceivingBinLocation,RestrictedTransType,RestrictedItemType,SpecificItem,SpecificItemGroup,BatchRestrictions,MaximumQty",
                args => OrFilters("Warehouse", Strings(args, "warehouses")),
                Copy("AbsEntry", "BinCode", "Warehouse", "Inactive", "IsSystemBin", "ReceivingBinLocation", "RestrictedTransType",
                    "RestrictedItemType", "SpecificItem", "SpecificItemGroup", "BatchRestrictions", "MaximumQty")),
        },
        new()
        {
            Name = "BinContents",
            Subject = "hàng đang có trong vị trí",
            Sql = """
                SELECT N."BinCode", Q."ItemCode", I."ItmsGrpCod" AS "ItemsGroupCode", Q."OnHandQty" AS "Quantity"
                FROM "OIBQ" Q INNER JOIN "OBIN" N ON N."AbsEntry" = Q."BinAbs" INNER JOIN "OITM" I ON I."ItemCode" = Q."ItemCode"
                WHERE N."BinCode" IN ({bins}) AND Q."OnHandQty" > 0
                """,
        },
        new()
        {
            Name = "BinBatchContents",
            Subject = "lô đang có trong vị trí",
            Sql = """
                SELECT N."BinCode", Q."ItemCode", B."DistNumber" AS "BatchNumber", Q."OnHandQty" AS "Quantity"
                FROM "OBBQ" Q INNER JOIN "OBIN" N ON N."AbsEntry" = Q."BinAbs" INNER JOIN "OBTN" B ON B."AbsEntry" = Q."SnBMDAbs"
                WHERE N."BinCode" IN ({bins}) AND Q."OnHandQty" > 0
                """,
        },
        new()
        {
            Name = "BatchStock",
            Subject = "tồn kho theo lô",
            Sql = """
                SELECT Q."ItemCode", Q."WhsCode" AS "WarehouseCode", B."DistNumber" AS "BatchNumber", B."SysNumber" AS "SystemNumber", B."AbsEntry" AS "BatchEntry",
                       Q."Quantity", Q."CommitQty" AS "CommittedQuantity", Q."Quantity" - Q."CommitQty" AS "AvailableQuantity",
                       B."ExpDate" AS "ExpiryDate", B."MnfDate" AS "ManufacturingDate", B."InDate" AS "AdmissionDate", B."Status"
                FROM "OBTQ" Q INNER JOIN "OBTN" B ON B."ItemCode" = Q."ItemCode" AND B."SysNumber" = Q."SysNumber"
                WHERE Q."ItemCode" IN ({items}) AND Q."WhsCode" IN ({warehouses}) AND Q."Quantity" > 0
                """,
            Shape = BatchStatus,
        },
        new()
        {
            Name = "SerialStock",
            Subject = "tồn kho theo serial",
            Sql = """
                SELECT Q."ItemCode", Q."WhsCode" AS "WarehouseCode", S."DistNumber" AS "SerialNumber", S."SysNumber" AS "SystemNumber", S."AbsEntry" AS "SerialEntry",
                       S."MnfSerial" AS "ManufacturerSerialNumber", Q."Quantity", Q."CommitQty" AS "CommittedQuantity",
                       S."ExpDate" AS "ExpiryDate", S."InDate" AS "AdmissionDate", S."Status"
                FROM "OSRQ" Q INNER JOIN "OSRN" S ON S."ItemCode" = Q."ItemCode" AND S."SysNumber" = Q."SysNumber"
                WHERE Q."ItemCode" IN ({items}) AND Q."WhsCode" IN ({warehouses}) AND Q."Quantity" > 0
                """,
            Shape = BatchStatus,
        },
        new()
        {
            Name = "ItemBinStock",
            Subject = "tồn kho theo vị trí",
            Sql = """
                SELECT Q."ItemCode", Q."WhsCode" AS "WarehouseCode", Q."BinAbs" AS "BinEntry", N."BinCode", Q."OnHandQty" AS "Quantity"
                FROM "OIBQ" Q INNER JOIN "OBIN" N ON N."AbsEntry" = Q."BinAbs"
                WHERE Q."ItemCode" IN ({items}) AND Q."WhsCode" IN ({warehouses}) AND Q."OnHandQty" > 0
                """,
        },
        new()
        {
            Name = "BatchBinStock",
            Subject = "tồn kho theo lô và vị trí",
            Sql = """
                SELECT Q."ItemCode", Q."WhsCode" AS "WarehouseCode", Q."BinAbs" AS "BinEntry", N."BinCode", B."DistNumber" AS "BatchNumber", Q."OnHandQty" AS "Quantity"
                FROM "OBBQ" Q INNER JOIN "OBIN" N ON N."AbsEntry" = Q."BinAbs" INNER JOIN "OBTN" B ON B."AbsEntry" = Q."SnBMDAbs"
                WHERE Q."ItemCode" IN ({items}) AND Q."WhsCode" IN ({warehouses}) AND Q."OnHandQty" > 0
                """,
        },
        new()
        {
            Name = "SerialBinStock",
            Subject = "tồn kho theo serial và vị trí",
            Sql = """
                SELECT Q."ItemCode", Q."WhsCode" AS "WarehouseCode", Q."BinAbs" AS "BinEntry", N."BinCode", S."DistNumber" AS "SerialNumber", Q."OnHandQty" AS "Quantity"
                FROM "OSBQ" Q INNER JOIN "OBIN" N ON N."AbsEntry" = Q."BinAbs" INNER JOIN "OSRN" S ON S."AbsEntry" = Q."SnBMDAbs"
                WHERE Q."ItemCode" IN ({items}) AND Q."WhsCode" IN ({warehouses}) AND Q."OnHandQty" > 0
                """,
        },
        new()
        {
            Name = "ExistingBatches",
            Subject = "số lô đã có",
            Sql = """
                SELECT "ItemCode", "DistNumber" AS "BatchNumber", "AbsEntry" AS "BatchEntry", "ExpDate" AS "ExpiryDate", "InDate" AS "AdmissionDate", "Status"
                FROM "OBTN" WHERE "ItemCode" IN ({items}) AND "DistNumber" IN ({numbers})
                """,
            Shape = BatchStatus,
            ServiceLayer = new SapServiceLayerForm("BatchNumberDetails", "ItemCode,Batch,DocEntry,ExpirationDate,AdmissionDate,Status",
                args => AndFilters("ItemCode", Strings(args, "items"), "Batch", Strings(args, "numbers")),
                row => new Dictionary<string, object?>
                {
                    ["ItemCode"] = Value(row, "ItemCode"),
                    ["BatchNumber"] = Value(row, "Batch"),
                    ["BatchEntry"] = Value(row, "DocEntry"),
                    ["ExpiryDate"] = Value(row, "ExpirationDate"),
                    ["AdmissionDate"] = Value(row, "AdmissionDate"),
                    ["Status"] = Value(row, "Status"),
                }),
        },
        new()
        {
            Name = "DocumentLineNumbers",
            Subject = "lô / serial của chứng từ",
            Sql = """
                SELECT T."DocEntry", T."DocLine" AS "LineNum", L."ItemCode", B."DistNumber" AS "BatchNumber", S."DistNumber" AS "SerialNumber", SUM(L."Quantity") AS "Quantity"
                FROM "OITL" T INNER JOIN "ITL1" L ON L."LogEntry" = T."LogEntry"
                LEFT JOIN "OBTN" B ON B."ItemCode" = L."ItemCode" AND B."SysNumber" = L."SysNumber"
                LEFT JOIN "OSRN" S ON S."ItemCode" = L."ItemCode" AND S."SysNumber" = L."SysNumber"
                WHERE T."DocType" IN ({types:numbers}) AND T."DocEntry" IN ({entries:numbers})
                GROUP BY T."DocEntry", T."DocLine", L."ItemCode", B."DistNumber", S."DistNumber"
                HAVING SUM(L."Quantity") <> 0
                """,
        },
        new()
        {
            Name = "ApprovalTemplates",
            Subject = "mẫu phê duyệt",
            Sql = """
                SELECT T."WtmCode" AS "Code", T."Name", T."Conds" AS "UseTerms", D."TransType" AS "ObjectType",
                       (SELECT COUNT(*) FROM "WTM2" S WHERE S."WtmCode" = T."WtmCode") AS "Stages",
                       (SELECT COUNT(*) FROM "WTM1" O INNER JOIN "OUSR" U ON U."USERID" = O."UserID" WHERE O."WtmCode" = T."WtmCode" AND U."USER_CODE" IN ({users})) AS "ForUser"
                FROM "OWTM" T INNER JOIN "WTM3" D ON D."WtmCode" = T."WtmCode"
                WHERE T."Active" = 'Y' AND D."TransType" IN ({types})
                """,
        },
        new()
        {
            Name = "ApprovalTemplateQueries",
            Subject = "truy vấn điều kiện của mẫu phê duyệt",
            Sql = """
                SELECT Q."WtmCode" AS "Code", Q."QueryId", U."QString" AS "QueryText"
                FROM "WTM5" Q LEFT JOIN "OUQR" U ON U."IntrnalKey" = Q."QueryId"
                WHERE Q."WtmCode" IN ({templates:numbers})
                """,
        },
        new()
        {
            Name = "ApprovalTemplateTerms",
            Subject = "điều kiện của mẫu phê duyệt",
            Sql = """
                SELECT "WtmCode" AS "Code", "CondId", "opCode", "opValue" FROM "WTM4" WHERE "WtmCode" IN ({templates:numbers})
                """,
        },
        new()
        {
            Name = "UoMConversions",
            Subject = "quy đổi đơn vị tính",
            Sql = """
                SELECT "UgpEntry" AS "UoMGroupEntry", "UomEntry" AS "UoMEntry", "AltQty" AS "AlternateQuantity", "BaseQty" AS "BaseQuantity"
                FROM "UGP1" WHERE "UgpEntry" IN ({groups:numbers})
                """,
            ServiceLayer = new SapServiceLayerForm("UnitOfMeasurementGroups", "AbsEntry,UoMGroupDefinitionCollection",
                args => Strings(args, "groups").Chunk(ServiceLayerChunk)
                    .Select(chunk => string.Join(" or ",
                        chunk.Select(g => $"AbsEntry eq {int.Parse(g, CultureInfo.InvariantCulture)}"))),
                row => new Dictionary<string, object?>
                {
                    ["UoMGroupEntry"] = Value(row, "AbsEntry"),
                    ["Definitions"] = row.TryGetProperty("UoMGroupDefinitionCollection", out var definitions)
                        ? definitions.GetRawText()
                        : "[]",
                }),
        },
        new()
        {
            Name = "UoMCodes",
            Subject = "đơn vị tính",
            Sql = """
                SELECT "UomEntry" AS "AbsEntry", "UomCode" AS "Code" FROM "OUOM" WHERE "UomCode" IN ({codes})
                """,
            ServiceLayer = new SapServiceLayerForm("UnitOfMeasurements", "AbsEntry,Code",
                args => OrFilters("Code", Strings(args, "codes")),
                Copy("AbsEntry", "Code")),
        },
        new()
        {
            Name = "SapUsers",
            Subject = "người dùng SAP",
            Sql = """
                SELECT "USER_CODE" AS "UserCode", "SUPERUSER" AS "Superuser" FROM "OUSR" WHERE "USER_CODE" IN ({codes})
                """,
            Shape = Flags("Superuser"),
            ServiceLayer = new SapServiceLayerForm("Users", "UserCode,Superuser",
                args => OrFilters("UserCode", Strings(args, "codes")),
                Copy("UserCode", "Superuser")),
        },
        new()
        {
            Name = "ExistingSerials",
            Subject = "số serial đã có",
            Sql = """
                SELECT "ItemCode", "DistNumber" AS "SerialNumber", "AbsEntry" AS "SerialEntry", "InDate" AS "AdmissionDate", "Status"
                FROM "OSRN" WHERE "ItemCode" IN ({items}) AND "DistNumber" IN ({numbers})
                """,
            Shape = BatchStatus,
            ServiceLayer = new SapServiceLayerForm("SerialNumberDetails", "ItemCode,SerialNumber,DocEntry,AdmissionDate",
                args => AndFilters("ItemCode", Strings(args, "items"), "SerialNumber", Strings(args, "numbers")),
                row => new Dictionary<string, object?>
                {
                    ["ItemCode"] = Value(row, "ItemCode"),
                    ["SerialNumber"] = Value(row, "SerialNumber"),
                    ["SerialEntry"] = Value(row, "DocEntry"),
                    ["AdmissionDate"] = Value(row, "AdmissionDate"),
                }),
        },
        new()
        {
            Name = "MdSeries",
            Subject = "series",
            Sql = """
                SELECT "Series", "SeriesName", "DocSubType", "Locked", "IsManual", "BeginStr" AS "Prefix", "EndStr" AS "Suffix", "NextNumber", "NumSize"
                FROM "NNM1" WHERE "ObjectCode" IN ({objects})
                """,
            Shape = Flags("Locked", "IsManual"),
        },
        new()
        {
            Name = "MdSeriesDefaults",
            Subject = "series mặc định",
            Sql = """
                SELECT "DocSubType", "DfltSeries" AS "Series" FROM "ONNM" WHERE "ObjectCode" IN ({objects})
                """,
        },
        new()
        {
            Name = "MdGroups",
            Subject = "nhóm đối tác",
            Sql = """
                SELECT "GroupCode" AS "Code", "GroupName" AS "Name", "GroupType" AS "Type", "Locked" FROM "OCRG"
                """,
            Shape = Flags("Locked"),
            ServiceLayer = new SapServiceLayerForm("BusinessPartnerGroups", "Code,Name,Type",
                _ => [""],
                row => new Dictionary<string, object?>
                {
                    ["Code"] = Value(row, "Code"),
                    ["Name"] = Value(row, "Name"),
                    ["Type"] = Value(row, "Type") is "bbpgt_VendorGroup" ? "S" : "C",
                }),
        },
        new()
        {
            Name = "MdProperties",
            Subject = "tên thuộc tính đối tác",
            Sql = """
                SELECT "GroupCode" AS "Code", "GroupName" AS "Name" FROM "OCQG"
                """,
            ServiceLayer = new SapServiceLayerForm("BusinessPartnerProperties", "PropertyCode,PropertyName",
                _ => [""],
                Rename(("PropertyCode", "Code"), ("PropertyName", "Name"))),
        },
        new()
        {
            Name = "MdCurrencies",
            Subject = "danh sách tiền tệ",
            Sql = """
                SELECT "CurrCode" AS "Code", "CurrName" AS "Name" FROM "OCRN"
                """,
            ServiceLayer = new SapServiceLayerForm("Currencies", "Code,Name",
                _ => [""],
                Copy("Code", "Name")),
        },
        new()
        {
            Name = "MdPaymentTerms",
            Subject = "điều khoản thanh toán",
            Sql = """
                SELECT "GroupNum" AS "Code", "PymntGroup" AS "Name" FROM "OCTG"
                """,
            ServiceLayer = new SapServiceLayerForm("PaymentTermsTypes", "GroupNumber,PaymentTermsGroupName",
                _ => [""],
                Rename(("GroupNumber", "Code"), ("PaymentTermsGroupName", "Name"))),
        },
        new()
        {
            Name = "MdPriceLists",
            Subject = "bảng giá",
            Sql = """
                SELECT "ListNum" AS "Code", "ListName" AS "Name" FROM "OPLN"
                """,
            ServiceLayer = new SapServiceLayerForm("PriceLists", "PriceListNo,PriceListName",
                _ => [""],
                Rename(("PriceListNo", "Code"), ("PriceListName", "Name"))),
        },
        new()
        {
            Name = "MdSalesPersons",
            Subject = "nhân viên bán hàng / mua hàng",
            Sql = """
                SELECT "SlpCode" AS "Code", "SlpName" AS "Name", "Active" FROM "OSLP"
                """,
            Shape = Flags("Active"),
            ServiceLayer = new SapServiceLayerForm("SalesPersons", "SalesEmployeeCode,SalesEmployeeName,Active",
                _ => [""],
                Rename(("SalesEmployeeCode", "Code"), ("SalesEmployeeName", "Name"), ("Active", "Active"))),
        },
        new()
        {
            Name = "MdAccounts",
            Subject = "hệ thống tài khoản",
            Sql = """
                SELECT "AcctCode" AS "Code", "AcctName" AS "Name", "LocManTran" AS "Control", "FrozenFor" AS "Frozen" FROM "OACT" WHERE "Postable" = 'Y'
                """,
            Shape = Flags("Control", "Frozen"),
            ServiceLayer = new SapServiceLayerForm("ChartOfAccounts", "Code,Name,LockManualTransaction,FrozenFor",
                _ => ["ActiveAccount eq 'tYES'"],
                Rename(("Code", "Code"), ("Name", "Name"), ("LockManualTransaction", "Control"), ("FrozenFor", "Frozen"))),
        },
        new()
        {
            Name = "MdShippingTypes",
            Subject = "hình thức vận chuyển",
            Sql = """
                SELECT "TrnspCode" AS "Code", "TrnspName" AS "Name" FROM "OSHP"
                """,
            ServiceLayer = new SapServiceLayerForm("ShippingTypes", "Code,Name",
                _ => [""],
                Copy("Code", "Name")),
        },
        new()
        {
            Name = "MdIndustries",
            Subject = "ngành nghề",
            Sql = """
                SELECT "IndCode" AS "Code", "IndName" AS "Name" FROM "OOND"
                """,
            ServiceLayer = new SapServiceLayerForm("Industries", "IndustryCode,IndustryName",
                _ => [""],
                Rename(("IndustryCode", "Code"), ("IndustryName", "Name"))),
        },
        new()
        {
            Name = "MdFactoringIndicators",
            Subject = "factoring indicator",
            Sql = """
                SELECT "Code", "Name" FROM "OIDC"
                """,
            ServiceLayer = new SapServiceLayerForm("FactoringIndicators", "IndicatorCode,IndicatorName",
                _ => [""],
                Rename(("IndicatorCode", "Code"), ("IndicatorName", "Name"))),
        },
        new()
        {
            Name = "MdEmailGroups",
            Subject = "nhóm email",
            Sql = """
                SELECT "EmlGrpCode" AS "Code", "EmlGrpName" AS "Name" FROM "OEGP"
                """,
            ServiceLayer = new SapServiceLayerForm("EmailGroups", "EmailGroupCode,EmailGroupName",
                _ => [""],
                Rename(("EmailGroupCode", "Code"), ("EmailGroupName", "Name"))),
        },
        new()
        {
            Name = "MdTerritories",
            Subject = "vùng (territory)",
            Sql = """
                SELECT "territryID" AS "Code", "descript" AS "Name", "inactive" AS "Inactive" FROM "OTER"
                """,
            Shape = Flags("Inactive"),
            ServiceLayer = new SapServiceLayerForm("Territories", "TerritoryID,Description,Inactive",
                _ => [""],
                Rename(("TerritoryID", "Code"), ("Description", "Name"), ("Inactive", "Inactive"))),
        },
        new()
        {
            Name = "MdLanguages",
            Subject = "ngôn ngữ",
            Sql = """
                SELECT "Code", "Name" FROM "OLNG"
                """,
        },
        new()
        {
            Name = "MdProjects",
            Subject = "dự án",
            Sql = """
                SELECT "PrjCode" AS "Code", "PrjName" AS "Name", "Active" FROM "OPRJ"
                """,
            Shape = Flags("Active"),
            ServiceLayer = new SapServiceLayerForm("Projects", "Code,Name,Active",
                _ => [""],
                Copy("Code", "Name", "Active")),
        },
        new()
        {
            Name = "MdCountries",
            Subject = "quốc gia",
            Sql = """
                SELECT "Code", "Name" FROM "OCRY"
                """,
            ServiceLayer = new SapServiceLayerForm("Countries", "Code,Name",
                _ => [""],
                Copy("Code", "Name")),
        },
        new()
        {
            Name = "MdStates",
            Subject = "tỉnh / bang",
            Sql = """
                SELECT "Code", "Name", "Country" FROM "OCST"
                """,
            ServiceLayer = new SapServiceLayerForm("States", "Code,Name,Country",
                _ => [""],
                Copy("Code", "Name", "Country")),
        },
        new()
        {
            Name = "MdBanks",
            Subject = "danh mục ngân hàng",
            Sql = """
                SELECT "BankCode" AS "Code", "BankName" AS "Name", "CountryCod" AS "Country" FROM "ODSC"
                """,
            ServiceLayer = new SapServiceLayerForm("Banks", "BankCode,BankName,CountryCode",
                _ => [""],
                Rename(("BankCode", "Code"), ("BankName", "Name"), ("CountryCode", "Country"))),
        },
        new()
        {
            Name = "MdBranches",
            Subject = "danh sách chi nhánh",
            Sql = """
                SELECT "BPLId" AS "Code", "BPLName" AS "Name", "Disabled" FROM "OBPL"
                """,
            Shape = Flags("Disabled"),
            ServiceLayer = new SapServiceLayerForm("BusinessPlaces", "BPLID,BPLName,Disabled",
                _ => [""],
                Rename(("BPLID", "Code"), ("BPLName", "Name"), ("Disabled", "Disabled"))),
        },
        new()
        {
            Name = "MdEmployees",
            Subject = "nhân viên",
            Sql = """
                SELECT "empID" AS "Code", "firstName" AS "FirstName", "lastName" AS "LastName", "Active" FROM "OHEM"
                """,
            Shape = Flags("Active"),
            ServiceLayer = new SapServiceLayerForm("EmployeesInfo", "EmployeeID,FirstName,LastName,Active",
                _ => [""],
                Rename(("EmployeeID", "Code"), ("FirstName", "FirstName"), ("LastName", "LastName"), ("Active", "Active"))),
        },
        new()
        {
            Name = "MdUserFields",
            Subject = "trường tùy chỉnh (UDF)",
            Sql = """
                SELECT "TableID" AS "TableName", "FieldID", "AliasID" AS "Name", "Descr" AS "Description", "TypeID" AS "Type", "EditType" AS "SubType",
                       "EditSize" AS "Size", "NotNull" AS "Mandatory", "Dflt" AS "DefaultValue"
                FROM "CUFD" WHERE "TableID" IN ({tables})
                """,
            Shape = row =>
            {
                // Mandatory arrives as Y/N and becomes tYES/tNO before the type mapping.
                Flags("Mandatory")(row);
                // Only one-character type codes are mapped, so a Service Layer value such as
                // db_Alpha passes through. A, M, N, D and B become the db_ constants and any other
                // letter is kept; SubType is not translated.
                if (row.TryGetValue("Type", out var type) && type is string { Length: 1 } code)
                {
                    row["Type"] = code switch
                    {
                        "A" => "db_Alpha",
                        "M" => "db_Memo",
                        "N" => "db_Numeric",
                        "D" => "db_Date",
                        "B" => "db_Float",
                        _ => code,
                    };
                }
            },
            ServiceLayer = new SapServiceLayerForm("UserFieldsMD",
                "TableName,FieldID,Name,Description,Type,SubType,EditSize,Mandatory,DefaultValue,ValidValuesMD",
                args => OrFilters("TableName", Strings(args, "tables")),
                row => new Dictionary<string, object?>
                {
                    ["TableName"] = Value(row, "TableName"),
                    ["FieldID"] = Value(row, "FieldID"),
                    ["Name"] = Value(row, "Name"),
                    ["Description"] = Value(row, "Description"),
                    ["Type"] = Value(row, "Type"),
                    ["SubType"] = Value(row, "SubType"),
                    ["Size"] = Value(row, "EditSize"),
                    ["Mandatory"] = Value(row, "Mandatory"),
                    ["DefaultValue"] = Value(row, "DefaultValue"),
                    ["ValidValues"] = Value(row, "ValidValuesMD"),
                }),
        },
        new()
        {
            Name = "MdUserTables",
            Subject = "bảng người dùng (UDT)",
            Sql = """
                SELECT "TableName" AS "Code", "Descr" AS "Name", "ObjectType" AS "Type" FROM "OUTB"
                """,
            Shape = row =>
            {
                // Convert.ToString accepts a numeric or a string ObjectType and gives an empty
                // string for null, which fails the one-character test and leaves the value alone.
                var type = Convert.ToString(row.GetValueOrDefault("Type"), CultureInfo.InvariantCulture);
                if (type is { Length: 1 })
                {
                    // Digits 0 to 5 map to table types. Any other single character is kept, but as
                    // text, so an int 7 comes back as "7".
                    row["Type"] = type switch
                    {
                        "0" => "bott_NoObject",
                        "1" => "bott_MasterData",
                        "2" => "bott_MasterDataLines",
                        "3" => "bott_Document",
                        "4" => "bott_DocumentLines",
                        "5" => "bott_NoObjectAutoIncrement",
                        _ => type,
                    };
                }
            },
            ServiceLayer = new SapServiceLayerForm("UserTablesMD", "TableName,TableDescription,TableType",
                _ => [""],
                Rename(("TableName", "Code"), ("TableDescription", "Name"), ("TableType", "Type"))),
        },
        new()
        {
            Name = "MdUserObjects",
            Subject = "UDO",
            Sql = """
                SELECT "Code", "Name", "TableName", "TYPE" AS "Type" FROM "OUDO"
                """,
            Shape = row =>
            {
                // The code is trimmed first, so a padded one-character code still matches; a null
                // becomes empty and stays unchanged.
                var type = Convert.ToString(row.GetValueOrDefault("Type"), CultureInfo.InvariantCulture)?.Trim();
                if (type is { Length: 1 })
                {
                    // Only 1 and 3 have names here; any other single character stays as text.
                    row["Type"] = type switch
                    {
                        "1" => "boud_MasterData",
                        "3" => "boud_Document",
                        _ => type,
                    };
                }
            },
            ServiceLayer = new SapServiceLayerForm("UserObjectsMD", "Code,Name,TableName,ObjectType",
                _ => [""],
                Rename(("Code", "Code"), ("Name", "Name"), ("TableName", "TableName"), ("ObjectType", "Type"))),
        },
        new()
        {
            Name = "MdUserFieldValues",
            Subject = "giá trị hợp lệ của UDF",
            Sql = """
                SELECT C."TableID" AS "TableName", C."AliasID" AS "Name", V."FldValue" AS "Value", V."Descr" AS "Description"
                FROM "CUFD" C INNER JOIN "UFD1" V ON V."TableID" = C."TableID" AND V."FieldID" = C."FieldID"
                WHERE C."TableID" IN ({tables})
                """,
        },
        new()
        {
            Name = "MdUserFieldLinks",
            Subject = "liên kết bảng của UDF",
            Sql = """
                SELECT "TableID" AS "TableName", "AliasID" AS "Name", "RTable" AS "LinkedTable", "RelUDO" AS "LinkedUDO"
                FROM "CUFD" WHERE "TableID" IN ({tables})
                """,
            ServiceLayer = new SapServiceLayerForm("UserFieldsMD", "TableName,Name,LinkedTable,LinkedUDO",
                args => OrFilters("TableName", Strings(args, "tables")),
                Rename(("TableName", "TableName"), ("Name", "Name"), ("LinkedTable", "LinkedTable"), ("LinkedUDO", "LinkedUDO"))),
        },
        new()
        {
            Name = "MdLinkedRows",
            Subject = "dữ liệu bảng liên kết của UDF",
            Checked = false,
            Sql = """
                SELECT "Code", "Name" FROM {table:table}
                """,
            ServiceLayer = new SapServiceLayerForm("", "Code,Name",
                _ => [""],
                Rename(("Code", "Code"), ("Name", "Name")),
                null,
                args => TableName(args.GetValueOrDefault("entity")!)),
        },
        new()
        {
            Name = "MdColumnLengths",
            Subject = "độ dài cột",
            Sql = """
                SELECT TABLE_NAME AS "TableName", COLUMN_NAME AS "ColumnName", CHARACTER_MAXIMUM_LENGTH AS "Length"
                FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME IN ({tables}) AND CHARACTER_MAXIMUM_LENGTH IS NOT NULL
                """,
            HanaSql = """
                SELECT TABLE_NAME AS "TableName", COLUMN_NAME AS "ColumnName", LENGTH AS "Length"
                FROM SYS.TABLE_COLUMNS WHERE SCHEMA_NAME = CURRENT_SCHEMA AND TABLE_NAME IN ({tables}) AND DATA_TYPE_NAME IN ('NVARCHAR', 'VARCHAR', 'NCHAR', 'CHAR', 'ALPHANUM', 'SHORTTEXT')
                """,
        },
        new()
        {
            Name = "MdItemGroups",
            Subject = "nhóm mặt hàng",
            Sql = """
                SELECT "ItmsGrpCod" AS "Code", "ItmsGrpNam" AS "Name" FROM "OITB"
                """,
            ServiceLayer = new SapServiceLayerForm("ItemGroups", "Number,GroupName",
                _ => [""],
                Rename(("Number", "Code"), ("GroupName", "Name"))),
        },
        new()
        {
            Name = "MdItemProperties",
            Subject = "tên thuộc tính mặt hàng",
            Sql = """
                SELECT "ItmsTypCod" AS "Code", "ItmsGrpNam" AS "Name" FROM "OITG"
                """,
            ServiceLayer = new SapServiceLayerForm("ItemProperties", "Number,PropertyName",
                _ => [""],
                Rename(("Number", "Code"), ("PropertyName", "Name"))),
        },
        new()
        {
            Name = "MdWarehouses",
            Subject = "danh sách kho",
            Sql = """
                SELECT "WhsCode" AS "Code", "WhsName" AS "Name", "Inactive" FROM "OWHS"
                """,
            Shape = Flags("Inactive"),
            ServiceLayer = new SapServiceLayerForm("Warehouses", "WarehouseCode,WarehouseName,Inactive",
                _ => [""],
                Rename(("WarehouseCode", "Code"), ("WarehouseName", "Name"), ("Inactive", "Inactive"))),
        },
        new()
        {
            Name = "MdUoMGroups",
            Subject = "nhóm đơn vị tính",
            Sql = """
                SELECT "UgpEntry" AS "Code", "UgpCode" AS "Name", "UgpName" AS "Description" FROM "OUGP"
                """,
            ServiceLayer = new SapServiceLayerForm("UnitOfMeasurementGroups", "AbsEntry,Code,Name",
                _ => [""],
                Rename(("AbsEntry", "Code"), ("Code", "Name"), ("Name", "Description"))),
        },
        new()
        {
            Name = "MdUoMs",
            Subject = "đơn vị tính",
            Sql = """
                SELECT "UomEntry" AS "Code", "UomCode" AS "Name", "UomName" AS "Description" FROM "OUOM"
                """,
            ServiceLayer = new SapServiceLayerForm("UnitOfMeasurements", "AbsEntry,Code,Name",
                _ => [""],
                Rename(("AbsEntry", "Code"), ("Code", "Name"), ("Name", "Description"))),
        },
        new()
        {
            Name = "MdUoMGroupUnits",
            Subject = "đơn vị của nhóm đơn vị tính",
            Sql = """
                SELECT "UgpEntry" AS "Group", "BaseUom" AS "Unit" FROM "OUGP"
                UNION
                SELECT "UgpEntry" AS "Group", "UomEntry" AS "Unit" FROM "UGP1"
                """,
        },
        new()
        {
            Name = "MdDimensions",
            Subject = "chiều (dimension) của cost center",
            Sql = """
                SELECT "DimCode" AS "Code", "DimName" AS "Name", "DimDesc" AS "Description", "DimActive" AS "Active" FROM "ODIM"
                """,
            Shape = Flags("Active"),
            ServiceLayer = new SapServiceLayerForm("Dimensions", "DimensionCode,DimensionName,DimensionDescription,IsActive",
                _ => [""],
                Rename(("DimensionCode", "Code"), ("DimensionName", "Name"), ("DimensionDescription", "Description"), ("IsActive", "Active"))),
        },
        new()
        {
            Name = "MdCostAccounting",
            Subject = "cách dùng chiều của cost center",
            Sql = """
                SELECT "UseMltDims" AS "MultipleDimensions" FROM "OADM"
                """,
        },
        new()
        {
            Name = "MdCostCenterTypes",
            Subject = "loại cost center",
            Sql = """
                SELECT "CctCode" AS "Code", "CctName" AS "Name" FROM "OCCT"
                """,
            ServiceLayer = new SapServiceLayerForm("CostCenterTypes", "CostCenterTypeCode,CostCenterTypeName",
                _ => [""],
                Rename(("CostCenterTypeCode", "Code"), ("CostCenterTypeName", "Name"))),
        },
        new()
        {
            Name = "MdDistributionRuleLines",
            Subject = "quy tắc phân bổ",
            Sql = """
                SELECT T0."OcrCode" AS "Code", T0."OcrName" AS "Name", T0."DimCode" AS "Dimension", T0."Direct", T0."Active", T1."PrcCode" AS "Center", T1."ValidFrom", T1."ValidTo"
                FROM "OOCR" T0 LEFT JOIN "OCR1" T1 ON T1."OcrCode" = T0."OcrCode"
                """,
            Shape = Flags("Direct", "Active"),
            ServiceLayer = new SapServiceLayerForm("DistributionRules",
                "FactorCode,FactorDescription,InWhichDimension,Direct,Active,DistributionRuleLines",
                _ => [""],
                _ => new Dictionary<string, object?>(),
                RuleLines),
        },
        new()
        {
            Name = "MdManufacturers",
            Subject = "nhà sản xuất",
            Sql = """
                SELECT "FirmCode" AS "Code", "FirmName" AS "Name" FROM "OMRC"
                """,
            ServiceLayer = new SapServiceLayerForm("Manufacturers", "Code,ManufacturerName",
                _ => [""],
                Rename(("Code", "Code"), ("ManufacturerName", "Name"))),
        },
        new()
        {
            Name = "MdPriceListDetails",
            Subject = "bảng giá",
            Sql = """
                SELECT "ListNum" AS "Code", "ListName" AS "Name", "BASE_NUM" AS "Base", "Factor", "IsGrossPrc" AS "Gross", "ValidFor" AS "Active", "PrimCurr" AS "Currency" FROM "OPLN"
                """,
            Shape = Flags("Gross", "Active"),
            ServiceLayer = new SapServiceLayerForm("PriceLists",
                "PriceListNo,PriceListName,BasePriceList,Factor,IsGrossPrice,Active,DefaultPrimeCurrency",
                _ => [""],
                Rename(("PriceListNo", "Code"), ("PriceListName", "Name"), ("BasePriceList", "Base"), ("Factor", "Factor"),
                    ("IsGrossPrice", "Gross"), ("Active", "Active"), ("DefaultPrimeCurrency", "Currency"))),
        },
        new()
        {
            Name = "MdPricedItems",
            Subject = "số mặt hàng có giá theo bảng giá",
            Sql = """
                SELECT "PriceList" AS "Code", COUNT(*) AS "Count" FROM "ITM1" WHERE "Price" <> 0 GROUP BY "PriceList"
                """,
        },
        new()
        {
            Name = "MdPriceDecimals",
            Subject = "số lẻ của giá",
            Sql = """
                SELECT "PriceDec" AS "PriceDecimals" FROM "OADM"
                """,
        },
        new()
        {
            Name = "MdItemsWithTransactions",
            Subject = "mặt hàng đã có giao dịch kho",
            Sql = """
                SELECT DISTINCT "ItemCode" FROM "OINM" WHERE "ItemCode" IN ({codes})
                """,
        },
    }.ToDictionary(q => q.Name, StringComparer.Ordinal);

    private static readonly Regex SqlComments = new(@"--[^\r\n]*|/\*.*?\*/",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// ^ anchors at the start of the already trimmed text, and \b stops a longer word that begins
    /// with SELECT or WITH from passing.
    /// </summary>
    private static readonly Regex SelectStart = new(@"^(SELECT|WITH)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Whole words, any case. xp_ and sp_ followed by any word characters catch every name with
    /// those prefixes, and INTO and SET are listed, so SELECT INTO and variable assignment are
    /// refused as well.
    /// </summary>
    private static readonly Regex WriteWords = new(
        @"\b(INSERT|UPDATE|DELETE|MERGE|UPSERT|CREATE|ALTER|DROP|TRUNCATE|RENAME|GRANT|REVOKE|DENY|EXEC|EXECUTE|CALL|INTO|DECLARE|SET|BEGIN|COMMIT|ROLLBACK|SAVEPOINT|BACKUP|RESTORE|IMPORT|EXPORT|LOAD|UNLOAD|OPENROWSET|OPENQUERY|OPENDATASOURCE|OPENXML|BULK|SHUTDOWN|KILL|DBCC|WAITFOR|RECONFIGURE|xp_\w+|sp_\w+)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Human-readable parameter summary for the authorisation diagnostic and the operation log.</summary>
    internal static string Describe(SapReadArgs args)
    {
        // Only names and counts are written, never the values.
        var builder = new StringBuilder();
        foreach (var (name, value) in args)
        {
            // A list counts its items and any other value counts as one, each followed by a fixed
            // word, so three item codes and a date give items=3 and from=1.
            builder.Append(name).Append('=')
                .Append(value is IReadOnlyCollection<string> list ? $"{list.Count} giá trị" : "1 giá trị")
                .Append(' ');
        }

        // The trim removes the trailing space after the last argument; an empty set gives an empty
        // string.
        return builder.ToString().Trim();
    }

    /// <summary>A reason that names the cause without carrying the SQL text or the parameter values in the message.</summary>
    public static string Reason(Exception error)
    {
        // GetBaseException reaches the innermost exception. Only the first line of its message is
        // kept, trimmed.
        var message = error.GetBaseException().Message.Split('\n')[0].Trim();
        // Anything past 300 characters is cut, so a 450-character first line returns its first
        // 300.
        return message.Length <= 300 ? message : message[..300];
    }
}
