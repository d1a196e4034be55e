/*
 * Fills the UDF form's lookup lists and reads back one existing user field from a chosen company.
 * Each public method opens a read session on the target, reads named metadata sets and maps the
 * raw rows through Text into SapLookupItem or field-response values. Read failures become a
 * user-facing Message instead of an exception. The only exception that escapes those catches is an
 * OperationCanceledException raised while the caller's token is cancelled.
 */
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Lookups for the UDF form: business tables, a company's user tables and objects, and live UDF metadata reads.
/// </summary>
public sealed class UdfLookupService(SapReadService reads)
{
    /// <summary>
    /// SAP business tables offered as reusable lookups. Their names are SAP's documented table codes, shared by
    /// every company.
    /// </summary>
    public static readonly SapLookupItem[] SapTables =
    [
        new("OCRD", "Business Partners", "SAP", ""),
        new("CRD1", "Business Partners – Addresses", "SAP", ""),
        new("OCPR", "Business Partners – Contact Persons", "SAP", ""),
        new("OITM", "Items", "SAP", ""),
        new("OITB", "Item Groups", "SAP", ""),
        new("OWHS", "Warehouses", "SAP", ""),
        new("OINV", "Marketing Documents – Title (mọi chứng từ bán / mua / kho)", "SAP", ""),
        new("INV1", "Marketing Documents – Rows", "SAP", ""),
        new("ORCT", "Payments – Title (phiếu thu và phiếu chi)", "SAP", ""),
        new("OJDT", "Journal Entry", "SAP", ""),
        new("JDT1", "Journal Entry – Rows", "SAP", ""),
        new("OACT", "G/L Accounts", "SAP", ""),
        new("OPRC", "Cost Centers", "SAP", ""),
        new("OPRJ", "Projects", "SAP", ""),
        new("OHEM", "Employees", "SAP", ""),
        new("OUSR", "Users", "SAP", ""),
        new("OCLG", "Activities", "SAP", ""),
        new("OBTN", "Batch Numbers", "SAP", ""),
        new("OSRN", "Serial Numbers", "SAP", ""),
        new("OBPL", "Branches", "SAP", ""),
    ];

    /// <summary>User-defined tables of one chosen company.</summary>
    public async Task<SapLookupResponse> UserTablesAsync(UdfSapTargetRow? target, CancellationToken cancellationToken)
    {
        // The static table list is spread into a new collection first, so every return path
        // carries it, including the no-company and failed-read cases.
        var response = new SapLookupResponse { SapTables = [.. SapTables] };
        if (target is null)
        {
            response.Message = "Chưa có công ty để đọc danh sách bảng.";
            return response;
        }
        try
        {
            // The session is opened inside the try, so a failure to open it is also turned into a
            // message.
            await using var session = reads.Open(target);
            var result = await session.ReadAsync("MdUserTables", new(), cancellationToken);
            // Rows with an empty Code are dropped, and the rest are sorted case-insensitively by
            // Code.
            response.Items = [.. result.Rows.Select(r => new SapLookupItem(Text(r, "Code"), Text(r, "Name"), "UDT", Text(r, "Type")))
                .Where(i => i.Code.Length > 0).OrderBy(i => i.Code, StringComparer.OrdinalIgnoreCase)];
            response.Success = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            response.Message = $"Không đọc được bảng người dùng của công ty {target.Name}: {SapReadQueries.Reason(ex)} Vẫn gõ mã bảng được.";
        }
        return response;
    }

    /// <summary>UDOs and user tables of one chosen company, for linking a field.</summary>
    public async Task<SapLookupResponse> ObjectsAsync(UdfSapTargetRow? target, CancellationToken cancellationToken)
    {
        var response = new SapLookupResponse();
        if (target is null)
        {
            response.Message = "Chọn công ty.";
            return response;
        }
        List<string> notes = [];
        // Here the session is opened outside both try blocks, so an exception while opening it
        // reaches the caller. Both reads share this one session.
        await using var session = reads.Open(target);
        try
        {
            response.Items.AddRange((await session.ReadAsync("MdUserObjects", new(), cancellationToken))
                .Rows.Select(r => new SapLookupItem(Text(r, "Code"), Text(r, "Name"), "UDO", Text(r, "Type")))
                .Where(i => i.Code.Length > 0).OrderBy(i => i.Code, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            notes.Add($"UDO: {SapReadQueries.Reason(ex)}");
        }
        try
        {
            // Codes get an @ prefix, so Length > 1 means a non-empty code. Only user tables typed
            // bott_NoObject or bott_NoObjectAutoIncrement are kept.
            response.Items.AddRange((await session.ReadAsync("MdUserTables", new(), cancellationToken)).Rows
                .Select(r => new SapLookupItem($"@{Text(r, "Code")}", Text(r, "Name"), "UDT", Text(r, "Type")))
                .Where(i => i.Code.Length > 1 && i.Type is "bott_NoObject" or "bott_NoObjectAutoIncrement")
                .OrderBy(i => i.Code, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            notes.Add($"bảng UDT: {SapReadQueries.Reason(ex)}");
        }
        // Success is false only when both reads failed. With one failure, the partial list is
        // returned with a note.
        response.Success = notes.Count < 2;
        // No notes and no items gives the empty-company message. No notes with items gives an
        // empty message. Any note lists the failing reads joined by "; ".
        response.Message = notes.Count == 0 ? response.Items.Count == 0 ? $"Công ty {target.Name} chưa có UDO hay bảng UDT nào." : "" : $"Không đọc được đủ danh sách của công ty {target.Name} ({string.Join("; ", notes)}). Vẫn gõ mã được.";
        return response;
    }

    /// <summary>Existing user field metadata plus its valid values.</summary>
    public async Task<UdfFieldReadResponse> FieldAsync(SapLookupRequest request, CancellationToken cancellationToken)
    {
        // Inputs are normalised before the lookup. For example, scope "Table UDT" with name
        // "MYTAB" becomes "@MYTAB", and field "U_Color" becomes alias "Color".
        var table = UdfRules.Table(request.TableScope, request.TableName);
        var alias = UdfRules.Alias(request.FieldName);
        UdfFieldReadResponse response = new() { TableName = table, FieldName = alias };
        if (request.Target is null)
        {
            response.Message = "Tick một công ty để đọc field.";
            return response;
        }
        // TrimStart('@') makes a lone "@" count as a missing table.
        if (table.TrimStart('@').Length == 0 || alias.Length == 0)
        {
            response.Message = "Nhập bảng và tên field trước khi đọc.";
            return response;
        }
        try
        {
            await using var session = reads.Open(request.Target);
            var result = await session.ReadAsync("MdUserFields", SapReadArgs.List("tables", [table]), cancellationToken);
            // The first row whose Name equals the alias, ignoring case, is taken.
            var row = result.Rows.FirstOrDefault(r => Text(r, "Name").Equals(alias, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                response.Message = $"Công ty {request.Target.Name} không có field U_{alias} ở bảng {table}.";
                return response;
            }
            response.Found = true;
            // FieldName takes SAP's own spelling. The row-per-value branch below filters on this
            // name.
            response.FieldName = Text(row, "Name");
            response.Description = Text(row, "Description");
            response.Type = Text(row, "Type");
            response.SubType = SubType(Text(row, "SubType"));
            // A missing or unparsable size becomes 0.
            response.Size = int.TryParse(Text(row, "Size"), out var size) ? size : 0;
            response.DefaultValue = Text(row, "DefaultValue");
            // Only the exact strings "tYES" and "Y" count as mandatory.
            response.Mandatory = Text(row, "Mandatory") is "tYES" or "Y";
            if (result.Source == SapReadSource.ServiceLayer)
            {
                // valid values arrive as a JSON array of { Value, Description } objects
                var valid = Text(row, "ValidValues");
                // A value not starting with '[' leaves ValidValues unset. Malformed JSON throws,
                // and the catch below turns that into a message.
                if (valid?.StartsWith('[') == true)
                {
                    using var json = JsonDocument.Parse(valid);
                    response.ValidValues = [.. json.RootElement.EnumerateArray().Select(v => new UdfSapFieldValue(v.TryGetProperty("Value", out var value) ? value.ToString() : "", v.TryGetProperty("Description", out var desc) ? desc.ToString() : ""))];
                }
            }
            else
            {
                // valid values arrive as one row per value
                var values = await session.ReadAsync("MdUserFieldValues", SapReadArgs.List("tables", [table]), cancellationToken);
                // Values are read for the whole table, then only rows whose Name matches the
                // field, ignoring case, are kept.
                response.ValidValues = [.. values.Rows.Where(r => Text(r, "Name").Equals(response.FieldName, StringComparison.OrdinalIgnoreCase))
                    .Select(r => new UdfSapFieldValue(Text(r, "Value"), Text(r, "Description")))];
            }
            response.Message = $"Đã đọc U_{response.FieldName} ({table}) của công ty {request.Target.Name}.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            response.Message = $"Không đọc được field của công ty {request.Target.Name}: {SapReadQueries.Reason(ex)}";
        }
        return response;
    }

    /// <summary>
    /// Maps a trimmed single-character sub type code to its st_ name. An empty code becomes
    /// st_None, and an unrecognised code passes through unchanged.
    /// </summary>
    private static string SubType(string value) => value.Trim() switch
    {
        "" => "st_None", "?" => "st_Address", "#" => "st_Phone", "T" => "st_Time", "R" => "st_Rate",
        "S" => "st_Sum", "P" => "st_Price", "Q" => "st_Quantity", "%" => "st_Percentage",
        "M" => "st_Measurement", "B" => "st_Link", "I" => "st_Image", var x => x
    };

    /// <summary>
    /// Reads a row column as trimmed text with invariant-culture formatting. A missing key yields
    /// "", and so does a null value, since Convert.ToString returns an empty string for null.
    /// </summary>
    internal static string Text(Dictionary<string, object?> row, string name) =>
        row.TryGetValue(name, out var value) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
}
