using System.Globalization;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    /// <summary>
    /// Check every business partner code the rows refer to: it must exist in SAP and be of the
    /// type the column asks for.
    /// </summary>
    /// <remarks>
    /// A column that takes a partner of the file's own type also accepts a code the same file
    /// adds. When SAP cannot be read, a note says so and SAP checks the codes when writing.
    /// </remarks>
    private static async Task CheckPartnerReferences(Plan plan, ISapReads reads,
        CancellationToken cancellationToken, List<string> notes, string mainSheet)
    {
        var refs = plan.Items
            .SelectMany(i => i.PartnerRefs.Select(r => (Item: i, Column: r.Item1, Code: r.Item2)))
            .ToList();
        // Nothing to check, so SAP is not read at all.
        if (refs.Count == 0)
        {
            return;
        }

        var partners = BusinessPartnerDefinition.Instance;
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Codes are deduplicated case-insensitively and read in batches of ReadChunk. Each
            // request asks for at most one record per code in its batch.
            foreach (var chunk in refs.Select(r => r.Code).Distinct(StringComparer.OrdinalIgnoreCase).Chunk(ReadChunk))
            {
                var read = await reads.ReadMasterAsync(new MasterReadRequest(partners.Entity,
                    new MasterFilter { Codes = chunk.ToList() }, MasterReadFields.Keys,
                    Array.Empty<string>(), chunk.Length, false, null), cancellationToken);
                foreach (var obj in read.Objects)
                {
                    if (obj.TryGetProperty("CardCode", out var cardCode) && cardCode.GetString() is { } code)
                    {
                        // An empty string stands for a type SAP did not return. It never equals a
                        // wanted type, so that code is reported as the wrong type, not as missing.
                        types[code] = SapValue(partners, obj, partners.Main, partners.MainField("CardType"), obj) ?? "";
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            var labels = string.Join(" / ", refs.Select(r => r.Column.Label).Distinct());
            notes.Add("Không đọc được SAP để kiểm tra " + labels + "; SAP kiểm tra khi ghi. " + SapReadQueries.Reason(ex));
            return;
        }

        var added = plan.Items.Where(i => i.Kind == "add" && i.Code.Length > 0).Select(i => i.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var type = plan.Type;
        foreach (var (item, column, code) in refs)
        {
            // "Partner:same" wants the file's own partner type. "Partner:vendor" always wants a
            // supplier. Any other partner column wants the opposite of the file's type: customer
            // when the file is type "S", otherwise supplier.
            var same = column.Field.Lookup == "Partner:same";
            var wanted = column.Field.Lookup == "Partner:vendor" ? "cSupplier"
                : same ? type.Value
                : type.Code == "S" ? "cCustomer" : "cSupplier";
            var noun = partners.TypeOfValue(wanted)?.Noun ?? wanted;
            if (types.TryGetValue(code, out var actual))
            {
                if (actual != wanted)
                {
                    item.Issues.Add(At("error", mainSheet, item.Row, column,
                        $"\"{code}\" là {partners.TypeOfValue(actual)?.Noun ?? actual}; cột này cần mã của một {noun}.", null, true));
                }
            }
            else if (!same || !added.Contains(code))
            {
                item.Issues.Add(At("error", mainSheet, item.Row, column,
                    $"không có đối tác mã \"{code}\" trong SAP{(same ? " hay trong file" : "")}. Ghi mã của một {noun} đã có.", null, true));
            }
        }
    }

    /// <summary>
    /// The company's dimensions, and whether more than one of them is in use.
    /// </summary>
    /// <remarks>
    /// When the dimensions cannot be read, a note says so and every dimension counts as
    /// possible. Several dimensions count only when the company has not switched multiple
    /// dimensions off.
    /// </remarks>
    private static async Task<(List<ListValue> Dimensions, bool Multiple)> ReadDimensions(ISapReads reads,
        CancellationToken cancellationToken, List<string> notes)
    {
        List<ListValue> dimensions;
        try
        {
            var read = await reads.ReadAsync("MdDimensions", new SapReadArgs(), cancellationToken);
            dimensions = read.Rows.Select(DimensionValue).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            notes.Add("Không đọc được các chiều (dimension) của công ty: " + SapReadQueries.Reason(ex) + ". File có cột Dimension; SAP kiểm tra chiều khi ghi.");
            // No dimension list and Multiple set to true, so no dimension column is rejected; SAP
            // validates dimensions when writing.
            return (new List<ListValue>(), true);
        }

        // Stays null when the settings read fails or returns no rows; null counts the same as
        // "on", so only an explicit "off" value limits the company to one dimension.
        bool? multiple = null;
        try
        {
            var rows = (await reads.ReadAsync("MdCostAccounting", new SapReadArgs(), cancellationToken)).Rows;
            if (rows.Count > 0)
            {
                var flag = Convert.ToString(rows[0].GetValueOrDefault("MultipleDimensions"), CultureInfo.InvariantCulture);
                multiple = flag == "Y" || flag == "tYES";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
        }

        // Multiple needs both: settings not switched off, and more than one active dimension. With
        // three dimensions, one of them inactive, and the flag unread, this gives true.
        return (dimensions, multiple != false && dimensions.Count(d => !d.Inactive) > 1);
    }

    /// <summary>
    /// Read SAP again after a write that got no response, to tell whether it was saved.
    /// </summary>
    /// <remarks>
    /// An add with a code is looked up by that code; an add without one by its name among the
    /// records created since the run started, and counts only when exactly one unclaimed record
    /// matches. An update counts as saved when SAP now holds the file's values, and as not saved
    /// when SAP still holds the old ones. Anything else, or a failed read, keeps the outcome.
    /// </remarks>
    private static async Task<Outcome> ReconcileLostResponse(HashSet<string> claimed, Plan plan, PlanItem item,
        ISapReads reads, Outcome outcome, DateTime started)
    {
        var definition = plan.Def;
        try
        {
            if (item.Kind == "add" && item.Code.Length > 0)
            {
                var read = await reads.ReadMasterAsync(new MasterReadRequest(definition.Entity,
                    new MasterFilter { Codes = [item.Code] }, MasterReadFields.Keys,
                    Array.Empty<string>(), 1, false, null), CancellationToken.None);
                // The add had its own code, so a missing record means it was not saved and can be
                // retried.
                if (read.Objects.Count <= 0)
                {
                    return outcome with
                    {
                        Status = "FAILED",
                        Message = "Không nhận được phản hồi; đọc lại SAP thấy chưa có " + definition.Noun + " này. Có thể tải lên lại."
                    };
                }

                return outcome with
                {
                    Status = "CREATED",
                    Code = item.Code,
                    Message = "Đã thêm (xác nhận bằng đối soát sau khi mất phản hồi)."
                };
            }

            if (item.Kind == "add")
            {
                // Without the codes known per name before the run, a new record cannot be told
                // from an old one of the same name.
                if (!plan.NameCodesKnown)
                {
                    return outcome;
                }

                var read = await reads.ReadMasterAsync(new MasterReadRequest(definition.Entity,
                    new MasterFilter
                    {
                        Names = [item.Name],
                        CardType = definition.TypeColumn.Length > 0 ? plan.Type.Code : "",
                        CreatedFrom = started
                    }, MasterReadFields.Keys, Array.Empty<string>(), 100, false, null), CancellationToken.None);
                // Codes that already had this name before the run are excluded, so an older record
                // with the same name is never taken as the one just added.
                var known = plan.NameCodes.GetValueOrDefault(item.Name) ?? new HashSet<string>();
                var codes = read.Objects
                    .Select(o => o.TryGetProperty(definition.KeyProperty, out var value) ? value.GetString() ?? "" : "")
                    .Where(code => !known.Contains(code) && !claimed.Contains(code))
                    .ToList();
                // Zero matches may mean the add was not saved or has not appeared yet. Several
                // matches cannot be told apart. Either way the outcome is left unchanged, never
                // marked FAILED.
                if (codes.Count != 1)
                {
                    return outcome;
                }

                return outcome with
                {
                    Status = "CREATED",
                    Code = codes[0],
                    Message = "Đã thêm (xác nhận bằng đối soát sau khi mất phản hồi)."
                };
            }

            var current = await reads.ReadMasterAsync(new MasterReadRequest(definition.Entity,
                new MasterFilter { Codes = [item.Code] }, MasterReadFields.Full, plan.ListCollections, 1, false,
                ServiceLayerSelect(definition, plan.Layout)), CancellationToken.None);
            if (current.Objects.Count == 0)
            {
                return outcome;
            }

            // The first pass compares SAP against the file's new values. No differences means the
            // write landed.
            if (ChangedSince(item, plan, current.Objects[0], false).Count == 0)
            {
                return outcome with { Status = "UPDATED", Message = "Đã sửa (xác nhận bằng đối soát sau khi mất phản hồi)." };
            }

            // The second pass compares against the values from before the write. A match means SAP
            // never applied it, so uploading again is fine. A mix of both leaves the outcome as it
            // was.
            if (ChangedSince(item, plan, current.Objects[0], true).Count == 0)
            {
                return outcome with { Status = "FAILED", Message = "Không nhận được phản hồi; đọc lại SAP thấy chưa sửa. Có thể tải lên lại." };
            }

            return outcome;
        }
        catch (Exception)
        {
            return outcome;
        }
    }
}
