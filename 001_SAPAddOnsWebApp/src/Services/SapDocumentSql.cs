/*
 * Reads business documents straight from the document tables on SQL Server or HANA and shapes each
 * row into JSON using the Service Layer's property names. ReadAsync validates the request and
 * builds one header query from the columns that the columns callback reports. It fetches one row
 * past the limit to learn whether more exist, then reads the lines of the kept headers in batches
 * and hands each header with its lines to Document. Values are either bound as parameters or
 * written into the SQL as literals; in literal mode each query also returns a mask column, which
 * ApplyNullMask uses to restore NULLs. Database access comes only through the two delegates, so
 * the class keeps no connection state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SAP_AddOns_WebApp.Services;

public static class SapDocumentSql
{
    /// <summary>
    /// Alias of the joined series name in header rows; Document copies it to SeriesName, and
    /// SeriesNames later reads it from there.
    /// </summary>
    public const string SeriesNameColumn = "SeriesName_";
    /// <summary>
    /// Alias of the per-row flag string added in literal mode; ApplyNullMask removes it from each
    /// row before shaping.
    /// </summary>
    public const string NullMaskColumn = "Null_";
    /// <summary>
    /// Maximum entry count for each of the DocNums, DocEntries and CardCodes lists, enforced in
    /// Validate.
    /// </summary>
    private const int ListLimit = 1000;
    /// <summary>
    /// Maximum length of each card code and of the draft type, enforced in Validate.
    /// </summary>
    private const int MaxText = 254;

    /// <summary>
    /// Maps request entity names to header tables, case-sensitively; Drafts is handled separately
    /// in HeaderTable.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> HeaderTables =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Invoices"] = "OINV",
            ["CreditNotes"] = "ORIN",
            ["DeliveryNotes"] = "ODLN",
            ["Returns"] = "ORDN",
            ["Orders"] = "ORDR",
            ["PurchaseInvoices"] = "OPCH",
            ["PurchaseCreditNotes"] = "ORPC",
            ["PurchaseOrders"] = "OPOR",
            ["Quotations"] = "OQUT",
            ["PurchaseQuotations"] = "OPQT",
            ["DownPayments"] = "ODPI",
            ["PurchaseDownPayments"] = "ODPO",
            ["PurchaseDeliveryNotes"] = "OPDN",
            ["PurchaseReturns"] = "ORPD",
            ["InventoryGenEntries"] = "OIGN",
            ["InventoryGenExits"] = "OIGE",
        };

    /// <summary>
    /// Used by key when the draft type filters on ObjType, and searched by value in Document to
    /// turn ObjType back into DocObjectCode.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ObjectCodes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["oInvoices"] = "13",
            ["oCreditNotes"] = "14",
            ["oDeliveryNotes"] = "15",
            ["oReturns"] = "16",
            ["oOrders"] = "17",
            ["oPurchaseInvoices"] = "18",
            ["oPurchaseCreditNotes"] = "19",
            ["oPurchaseOrders"] = "22",
            ["oQuotations"] = "23",
            ["oPurchaseQuotations"] = "540000006",
            ["oDownPayments"] = "203",
            ["oPurchaseDownPayments"] = "204",
            ["oPurchaseDeliveryNotes"] = "20",
            ["oPurchaseReturns"] = "21",
            ["oInventoryGenEntry"] = "59",
            ["oInventoryGenExit"] = "60",
        };

    /// <summary>
    /// Returns null for an unknown entity, which Validate turns into an error.
    /// </summary>
    public static string? HeaderTable(string entity) =>
        entity == "Drafts" ? "ODRF" : HeaderTables.GetValueOrDefault(entity);

    /// <summary>
    /// Drops the first character and appends "1", so OINV gives INV1 and ODRF gives DRF1.
    /// </summary>
    public static string LineTable(string headerTable) => headerTable[1..] + "1";

    /// <summary>
    /// Pairs an output property with its table column; Kind chooses the conversion that Value
    /// applies.
    /// </summary>
    public sealed record Field(string Property, string Column, Kind Kind = Kind.Plain);

    /// <summary>
    /// YesNo makes Value turn Y/N into tYES/tNO; Plain leaves text as it is.
    /// </summary>
    public enum Kind
    {
        Plain,
        YesNo,
    }

    // Fields read per document type. Only those the live schema has are selected,
    // so a field missing from a differently upgraded installation never fails the request.
    public static readonly Field[] Header =
    [
        new Field("DocEntry", "DocEntry"), new Field("DocNum", "DocNum"), new Field("Series", "Series"),
        new Field("DocDate", "DocDate"), new Field("DocDueDate", "DocDueDate"), new Field("TaxDate", "TaxDate"),
        new Field("CardCode", "CardCode"), new Field("CardName", "CardName"), new Field("NumAtCard", "NumAtCard"),
        new Field("DocCurrency", "DocCur"), new Field("DocTotal", "DocTotal"), new Field("SalesPersonCode", "SlpCode"),
        new Field("BPL_IDAssignedToInvoice", "BPLId"), new Field("Comments", "Comments"),
        new Field("DocumentsOwner", "OwnerCode"), new Field("PaymentGroupCode", "GroupNum"),
        new Field("ContactPersonCode", "CntctCode"), new Field("Project", "Project"), new Field("JournalMemo", "JrnlMemo"),
        new Field("DocRate", "DocRate"), new Field("HandWritten", "Handwrtten", Kind.YesNo),
        new Field("DiscountPercent", "DiscPrcnt"), new Field("ControlAccount", "CtlAccount"),
        new Field("ShipToCode", "ShipToCode"), new Field("PayToCode", "PayToCode"), new Field("TransportationCode", "TrnspCode"),
        new Field("Reference1", "Ref1"), new Field("Address", "Address"), new Field("Address2", "Address2"),
        new Field("CreationDate", "CreateDate"), new Field("UpdateDate", "UpdateDate"), new Field("DownPaymentPercentage", "DpmPrcnt"),
        new Field("Reference2", "Ref2"), new Field("OpeningRemarks", "Header"), new Field("ClosingRemarks", "Footer")];

    /// <summary>
    /// Line columns, mapped by Shape in the same way; Compact mode keeps only the properties named
    /// in CompactLines.
    /// </summary>
    public static readonly Field[] Lines =
    [
        new Field("LineNum", "LineNum"), new Field("VisualOrder", "VisOrder"), new Field("ItemCode", "ItemCode"),
        new Field("ItemDescription", "Dscription"), new Field("Quantity", "Quantity"), new Field("RemainingOpenQuantity", "OpenQty"),
        new Field("UnitPrice", "PriceBefDi"), new Field("Price", "Price"), new Field("DiscountPercent", "DiscPrcnt"),
        new Field("WarehouseCode", "WhsCode"), new Field("MeasureUnit", "unitMsr"), new Field("UoMCode", "UomCode"),
        new Field("UnitsOfMeasurment", "NumPerMsr"), new Field("VatGroup", "VatGroup"), new Field("BaseType", "BaseType"),
        new Field("BaseEntry", "BaseEntry"), new Field("BaseLine", "BaseLine"), new Field("ShipDate", "ShipDate"),
        new Field("ProjectCode", "Project"), new Field("CostingCode", "OcrCode"), new Field("CostingCode2", "OcrCode2"),
        new Field("CostingCode3", "OcrCode3"), new Field("CostingCode4", "OcrCode4"), new Field("CostingCode5", "OcrCode5"),
        new Field("AccountCode", "AcctCode"), new Field("FreeText", "FreeTxt"), new Field("SalesPersonCode", "SlpCode"),
        new Field("PriceAfterVAT", "PriceAfVAT"), new Field("UoMEntry", "UomEntry"), new Field("UseBaseUnits", "UseBaseUn", Kind.YesNo),
        new Field("Currency", "Currency"), new Field("Rate", "Rate"), new Field("LineTotal", "LineTotal"),
        new Field("TaxCode", "TaxCode")];

    // Header fields only the Service Layer supplies; no table column backs them.
    public static readonly IReadOnlySet<string> ServiceLayerOnly = new HashSet<string>(
        ["DownPaymentType"], StringComparer.Ordinal);

    /// <summary>
    /// Raw header columns requested beyond the field list; Document translates them into
    /// DocumentStatus, Cancelled, DocType and DocObjectCode.
    /// </summary>
    private static readonly string[] HeaderStates = ["DocStatus", "CANCELED", "DocType", "ObjType"];
    /// <summary>
    /// DocEntry is needed to group lines under their headers; LineStatus is translated in Document.
    /// </summary>
    private static readonly string[] LineStates = ["DocEntry", "LineStatus"];

    /// <summary>
    /// Compact mode matches these by Property, not by Column, against the Header fields.
    /// </summary>
    private static readonly HashSet<string> CompactHeader = new(StringComparer.Ordinal)
    { "DocEntry", "DocNum", "Series", "DocDate", "CardCode", "CardName", "DocCurrency" };
    /// <summary>
    /// Line properties kept in Compact mode, matched by Property against Lines.
    /// </summary>
    private static readonly HashSet<string> CompactLines = new(StringComparer.Ordinal)
    { "LineNum", "VisualOrder", "ItemCode", "WarehouseCode", "Quantity", "RemainingOpenQuantity", "Price",
      "BaseType", "BaseEntry", "BaseLine" };

    /// <summary>
    /// Keeps the requested header paths that only the Service Layer supplies, removing duplicates;
    /// null gives an empty list. Example: ["DownPaymentType", "DocNum", "DownPaymentType"] gives
    /// ["DownPaymentType"].
    /// </summary>
    public static List<string> ServiceLayerFields(IEnumerable<string>? needed) =>
        (needed ?? [])
            .Where(path => !path.StartsWith("DocumentLines", StringComparison.Ordinal) && ServiceLayerOnly.Contains(path))
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Throws ArgumentException before any SQL is built, so the builders below can rely on a known
    /// entity, a positive limit and a valid draft type.
    /// </summary>
    public static void Validate(SapDocumentRequest request)
    {
        if (HeaderTable(request.Entity) == null)
        {
            throw new ArgumentException("'" + request.Entity + "' không phải loại chứng từ đọc được.");
        }
        if (request.Limit < 1)
        {
            throw new ArgumentException("Giới hạn số chứng từ không hợp lệ.");
        }
        var filter = request.Filter;
        if (filter.DocNums.Count > ListLimit || filter.DocEntries.Count > ListLimit || filter.CardCodes.Count > ListLimit)
        {
            throw new ArgumentException($"Mỗi lần đọc tối đa {ListLimit} giá trị trong một danh sách.");
        }
        // Appending DraftType checks it by the same length and control-character rule as the card
        // codes; an empty DraftType passes and means no draft filter.
        foreach (var code in filter.CardCodes.Append(filter.DraftType))
        {
            if (code.Length > MaxText || code.Any(char.IsControl))
            {
                throw new ArgumentException("Mã đối tác / loại chứng từ không hợp lệ.");
            }
        }
        // A non-empty draft type must be a key of ObjectCodes, so the indexer in Where cannot
        // miss.
        if (filter.DraftType.Length > 0 && !ObjectCodes.ContainsKey(filter.DraftType))
        {
            throw new ArgumentException("Loại chứng từ nháp không hợp lệ.");
        }
    }

    /// <summary>
    /// hana selects the SQL dialect and parameters selects binding; columns returns a table's live
    /// column names and query runs SQL with its values. Returns the documents and whether rows
    /// beyond Limit exist.
    /// </summary>
    public static async Task<(List<JsonElement>, bool)> ReadAsync(
        SapDocumentRequest request,
        bool hana,
        bool parameters,
        Func<string, Task<IReadOnlyCollection<string>>> columns,
        Func<string, IReadOnlyList<object>, Task<List<Dictionary<string, object?>>>> query)
    {
        Validate(request);
        string headerTable = HeaderTable(request.Entity)!;
        // Bind fills this list in placeholder order; it is cleared before each line batch.
        var values = new List<object>();

        // Values travel as parameters (named on SQL Server, positional on HANA) or, without parameters, as quoted literals.
        string Bind(object value)
        {
            if (!parameters) return Literal(value, hana);
            values.Add(value);
            // Placeholder order in the SQL must match the order in values; for example, the third
            // bound value becomes @p2 on SQL Server and ? on HANA.
            return hana ? "?" : $"@p{values.Count - 1}";
        }

        // Fetching one extra row reveals whether more exist: with Limit 50, top is 51, and if 51
        // rows return, more is true and the 51st is dropped.
        int top = request.Limit + 1;
        // Partner rows carry only these two names; the list also gives ApplyNullMask its
        // positional column order.
        List<string> headerNames = ["CardCode", "CardName"];
        string sql;
        if (request.Fields == SapDocumentFields.Partners)
        {
            // Partner mode returns distinct code/name pairs; SQL Server limits with TOP and HANA
            // with LIMIT. No mask column is added here, so ApplyNullMask leaves these rows
            // unchanged.
            sql = $"SELECT DISTINCT {(hana ? "" : $"TOP {top} ")}T0.\"CardCode\", T0.\"CardName\" FROM \"{headerTable}\" T0 WHERE {Where(request.Filter, Bind)}{(hana ? $" LIMIT {top}" : "")}";
        }
        else
        {
            // Only columns present in the live header table are selected.
            var headerColumns = Columns(Header, request.Fields, await columns(headerTable), true);
            // The names must follow the SELECT order, with the series name last, because the mask
            // flags are positional.
            headerNames = [.. headerColumns, SeriesNameColumn];
            var selected = headerColumns.Select(c => "T0.\"" + c + "\"").ToList();
            // The LEFT JOIN keeps documents whose series has no NNM1 row, and their series name
            // comes back null. Ordering by date and number makes the limit cut at a stable point.
            sql = $"SELECT {(hana ? "" : $"TOP {top} ")}{string.Join(", ", selected)}, N.\"SeriesName\" AS \"{SeriesNameColumn}\""
                + (parameters ? "" : $", {NullMask(selected.Append("N.\"SeriesName\""), hana)} AS \"{NullMaskColumn}\"")
                + " FROM \"" + headerTable + "\" T0 LEFT JOIN \"NNM1\" N ON N.\"Series\" = T0.\"Series\" WHERE "
                + Where(request.Filter, Bind)
                + " ORDER BY T0.\"DocDate\", T0.\"DocNum\""
                + (hana ? $" LIMIT {top}" : "");
        }

        // A copy is passed, so clearing values for the line batches does not change the list
        // already handed over.
        var headers = await query(sql, values.ToList());
        if (!parameters)
        {
            ApplyNullMask(headers, headerNames);
        }
        bool more = headers.Count > request.Limit;
        if (more)
        {
            headers.RemoveRange(request.Limit, headers.Count - request.Limit);
        }
        // Partner lookups never read lines.
        if (request.Fields == SapDocumentFields.Partners)
        {
            // Partner rows have no DocEntry, so Document adds no DocumentLines to them.
            return (headers.Select(h => Document(h, [])).ToList(), more);
        }

        string lineTable = LineTable(headerTable);
        var lineColumns = Columns(Lines, request.Fields, await columns(lineTable), false);
        var lines = new List<Dictionary<string, object?>>();
        // DocEntry values are read in batches of 500 to bound the IN lists; for example, 1200
        // headers give three line queries of 500, 500 and 200.
        foreach (var entries in headers.Select(h => Convert.ToInt32(h["DocEntry"], CultureInfo.InvariantCulture)).Chunk(500))
        {
            // Clearing values restarts SQL Server numbering at @p0, since each batch is a separate
            // query.
            values.Clear();
            string entryList = string.Join(", ", entries.Select(e => Bind(e)));
            // This is enumerated twice, once in the SELECT list and once in NullMask, and yields
            // the same order both times, so the flags line up with lineColumns.
            var selected = lineColumns.Select(c => "L.\"" + c + "\"");
            var rows = await query(
                $"SELECT {string.Join(", ", selected)}{(parameters ? "" : $", {NullMask(selected, hana)} AS \"{NullMaskColumn}\"")} FROM \"{lineTable}\" L WHERE L.\"DocEntry\" IN ({entryList}) ORDER BY L.\"DocEntry\", L.\"LineNum\"",
                values.ToList());
            if (!parameters)
            {
                ApplyNullMask(rows, lineColumns);
            }
            lines.AddRange(rows);
        }

        // GroupBy keeps query order, so each document's lines stay sorted by LineNum.
        var byEntry = lines
            .GroupBy(l => Convert.ToInt32(l["DocEntry"], CultureInfo.InvariantCulture))
            .ToDictionary(g => g.Key, g => g.ToList());
        // A header with no matching lines gets an empty DocumentLines list.
        return (headers.Select(h => Document(h,
            byEntry.GetValueOrDefault(Convert.ToInt32(h["DocEntry"], CultureInfo.InvariantCulture)) ?? [])).ToList(), more);
    }

    // One '1'/'0' flag per selected expression, so NULLs survive a read without parameters.
    public static string NullMask(IEnumerable<string> expressions, bool hana) =>
        string.Join(hana ? " || " : " + ", expressions.Select(e => "CASE WHEN " + e + " IS NULL THEN '1' ELSE '0' END"));

    /// <summary>
    /// Flag i applies to names[i], so flags "010" with names [A, B, C] set only B to null. Rows
    /// without a string mask are skipped, and the mask is removed so it never reaches the output.
    /// </summary>
    public static void ApplyNullMask(List<Dictionary<string, object?>> rows, IReadOnlyList<string> names)
    {
        foreach (var row in rows)
        {
            if (!row.Remove(NullMaskColumn, out var mask) || mask is not string flags) continue;
            // Stops at the shorter of the names and the flags.
            for (int i = 0; i < names.Count && i < flags.Length; i++)
            {
                if (flags[i] == '1')
                {
                    row[names[i]] = null;
                }
            }
        }
    }

    /// <summary>
    /// Compact mode limits the fields to the compact set; otherwise every field is wanted, plus
    /// every U_ column the table has.
    /// </summary>
    public static List<string> Columns(Field[] fields, SapDocumentFields set, IReadOnlyCollection<string> available, bool header) =>
        Select(fields, header ? HeaderStates : LineStates,
            set == SapDocumentFields.Compact ? (header ? CompactHeader : CompactLines) : null, available);

    private static List<string> Select(Field[] fields, string[] states, HashSet<string>? only, IReadOnlyCollection<string> available)
    {
        // Maps any casing to the table's own spelling, keeping the first spelling when names
        // differ only by case.
        var byName = available
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Wanted order is field columns, then state columns, then U_ columns, and that order
        // becomes the SELECT order.
        var wanted = fields.Where(f => only == null || only.Contains(f.Property)).Select(f => f.Column).Concat(states);
        if (only == null)
        {
            wanted = wanted.Concat(available.Where(c => c.StartsWith("U_", StringComparison.OrdinalIgnoreCase)));
        }
        // Columns the table lacks look up to null and are dropped by OfType; repeats are merged
        // ignoring case.
        return wanted
            .Select(c => byName.GetValueOrDefault(c))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Joins the conditions with AND and sends every user value through the value callback, except
    /// the constant status 'O'. It returns "1 = 1" when there is no condition, so the WHERE clause
    /// stays valid.
    /// </summary>
    private static string Where(SapDocumentFilter filter, Func<object, string> value)
    {
        string In(string column, IEnumerable<object> items) =>
            $"T0.\"{column}\" IN ({string.Join(", ", items.Select(value))})";

        var conditions = new List<string>();
        if (filter.DraftType.Length > 0)
        {
            conditions.Add("T0.\"ObjType\" = " + value(ObjectCodes[filter.DraftType]));
        }
        if (filter.OpenOnly)
        {
            conditions.Add("T0.\"DocStatus\" = 'O'");
        }
        // Only the date part is used, so any time of day in From or To is ignored.
        if (filter.From is { } from)
        {
            conditions.Add("T0.\"DocDate\" >= " + value(from.Date));
        }
        if (filter.To is { } to)
        {
            conditions.Add("T0.\"DocDate\" <= " + value(to.Date));
        }
        if (filter.DocNums.Count > 0)
        {
            conditions.Add(In("DocNum", filter.DocNums.Cast<object>()));
        }
        if (filter.DocEntries.Count > 0)
        {
            conditions.Add(In("DocEntry", filter.DocEntries.Cast<object>()));
        }
        // A single card code is compared with = instead of an IN list.
        if (filter.CardCodes.Count == 1)
        {
            conditions.Add("T0.\"CardCode\" = " + value(filter.CardCodes[0]));
        }
        else if (filter.CardCodes.Count > 1)
        {
            conditions.Add(In("CardCode", filter.CardCodes));
        }
        if (filter.SalesPerson is { } salesPerson)
        {
            conditions.Add("T0.\"SlpCode\" = " + value(salesPerson));
        }
        if (filter.Branch is { } branch)
        {
            conditions.Add("T0.\"BPLId\" = " + value(branch));
        }

        return conditions.Count == 0 ? "1 = 1" : string.Join(" AND ", conditions);
    }

    /// <summary>
    /// Quotes are doubled, so O'Neil becomes 'O''Neil'. Dates are written without separators on SQL
    /// Server and as year-month-day with dashes on HANA. Any other type throws.
    /// </summary>
    private static string Literal(object value, bool hana) => value switch
    {
        int number => number.ToString(CultureInfo.InvariantCulture),
        string text => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'",
        DateTime date => "'" + date.ToString(hana ? "yyyy-MM-dd" : "yyyyMMdd", CultureInfo.InvariantCulture) + "'",
        _ => throw new ArgumentException("Kiểu giá trị không hỗ trợ."),
    };

    /// <summary>
    /// Builds one Service Layer–style JSON object from a header row and its line rows.
    /// </summary>
    public static JsonElement Document(Dictionary<string, object?> header, List<Dictionary<string, object?>> lines)
    {
        // Returns the trimmed string form of a column, or null when the column is missing or null.
        string? Text(string column) =>
            header.TryGetValue(column, out var raw) && raw != null
                ? Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim()
                : null;

        var document = Shape(header, Header);
        if (Text("DocStatus") is { } status)
        {
            document["DocumentStatus"] = status == "C" ? "bost_Close" : "bost_Open";
        }
        if (Text("CANCELED") is { } canceled)
        {
            // Both Y and C count as cancelled.
            document["Cancelled"] = canceled is "Y" or "C" ? "tYES" : "tNO";
        }
        if (Text("DocType") is { } docType)
        {
            document["DocType"] = docType == "S" ? "dDocument_Service" : "dDocument_Items";
        }
        // If no code matches, the pair's Key is null and DocObjectCode is left out.
        if (Text("ObjType") is { } objType && ObjectCodes.FirstOrDefault(p => p.Value == objType).Key is { } objectCode)
        {
            document["DocObjectCode"] = objectCode;
        }
        // The series name is copied even when it is null.
        if (header.TryGetValue(SeriesNameColumn, out var seriesName))
        {
            document["SeriesName"] = seriesName;
        }
        // Only full header reads select DocEntry, so only they get DocumentLines.
        if (header.ContainsKey("DocEntry"))
        {
            document["DocumentLines"] = lines.Select(line =>
            {
                var shaped = Shape(line, Lines);
                if (line.TryGetValue("LineStatus", out var lineStatus) && lineStatus != null)
                {
                    shaped["LineStatus"] = Convert.ToString(lineStatus, CultureInfo.InvariantCulture) == "C" ? "bost_Close" : "bost_Open";
                }
                return shaped;
            }).ToList();
        }
        return JsonSerializer.SerializeToElement(document);
    }

    /// <summary>
    /// Fields whose column the row lacks are left out, and U_ columns are copied under their own
    /// names.
    /// </summary>
    private static Dictionary<string, object?> Shape(Dictionary<string, object?> row, Field[] fields)
    {
        var shaped = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var field in fields)
        {
            if (row.TryGetValue(field.Column, out var raw))
            {
                shaped[field.Property] = Value(raw, field.Kind);
            }
        }
        foreach (var (name, raw) in row)
        {
            if (name.StartsWith("U_", StringComparison.Ordinal))
            {
                shaped[name] = Value(raw, Kind.Plain);
            }
        }
        return shaped;
    }

    /// <summary>
    /// DBNull and null become null, dates become yyyy-MM-dd with no time, and decimals become
    /// double. YesNo text other than Y or N is passed through unchanged.
    /// </summary>
    private static object? Value(object? value, Kind kind) => value switch
    {
        null or DBNull => null,
        DateTime date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        decimal number => (double)number,
        string text when kind == Kind.YesNo => text == "Y" ? "tYES" : text == "N" ? "tNO" : text,
        _ => value,
    };

    /// <summary>
    /// Maps series number to series name across documents; a later document with the same series
    /// overwrites the earlier one, and a null name is stored as "".
    /// </summary>
    public static Dictionary<int, string> SeriesNames(IEnumerable<JsonElement> documents)
    {
        var names = new Dictionary<int, string>();
        foreach (var document in documents)
        {
            if (document.TryGetProperty("Series", out var series) && series.ValueKind == JsonValueKind.Number
                && document.TryGetProperty("SeriesName", out var name) && name.ValueKind == JsonValueKind.String)
            {
                names[series.GetInt32()] = name.GetString() ?? "";
            }
        }
        return names;
    }
}
