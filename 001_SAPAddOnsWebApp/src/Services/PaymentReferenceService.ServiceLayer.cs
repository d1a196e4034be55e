using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class PaymentReferenceService
{
    private const string ServiceLayerSelect =
        "DocEntry,DocNum,DocDate,DocDueDate,CardCode,CardName,NumAtCard,DocCurrency,DocTotal,DocTotalFc,PaidToDate,PaidToDateFC,BPL_IDAssignedToInvoice,DocumentInstallments";

    /// <summary>
    /// Open invoices, credit notes and down payments read through the Service Layer, for a company
    /// whose database cannot be read. Only documents with one installment are taken, since the
    /// paid part of each installment is not given there; journal entries are not read. Amounts
    /// follow the database read: credit notes are negative, foreign amounts only for foreign
    /// documents, settled items left out.
    /// </summary>
    private async Task<(List<PaymentOpenItem> Items, int Skipped)> ServiceLayerItemsAsync(UdfSapTargetRow target, string documentType,
        DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        var items = new List<PaymentOpenItem>();
        var skipped = 0;
        using var session = await _sap.CreateCompanySessionAsync(target, "", "", "", cancellationToken);
        foreach (var (objType, (kind, _)) in Types(documentType).Where(t => Entities.ContainsKey(t.Key)))
        {
            var entity = Entities[objType];
            var sign = objType is 14 or 19 ? -1 : 1;
            var filter = "DocumentStatus eq 'bost_Open' and Cancelled eq 'tNO'"
                + $" and DocDate ge '{from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}' and DocDate le '{to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}'";
            var path = entity + "?$select=" + ServiceLayerSelect + "&$filter=" + Uri.EscapeDataString(filter);
            while (path.Length > 0)
            {
                var result = await session.SendRequestAsync(path, HttpMethod.Get, "", cancellationToken);
                if (!result.Success)
                    throw new InvalidOperationException($"Không đọc được {entity} qua Service Layer: {(result.Error.Length > 0 ? result.Error : result.ResponseBody)}");
                using var json = JsonDocument.Parse(result.ResponseBody);
                foreach (var document in json.RootElement.GetProperty("value").EnumerateArray())
                {
                    var installments = document.TryGetProperty("DocumentInstallments", out var list) && list.ValueKind == JsonValueKind.Array
                        ? list.EnumerateArray().ToList() : [];
                    if (installments.Count > 1)
                    {
                        skipped++;
                        continue;
                    }
                    var installment = installments.FirstOrDefault();
                    var totalFC = DocumentCopyService.Number(document, "DocTotalFc") ?? 0;
                    var foreign = Math.Abs(totalFC) > Tolerance;
                    var total = DocumentCopyService.Number(document, "DocTotal") ?? 0;
                    var item = new PaymentOpenItem
                    {
                        ObjType = objType,
                        Kind = kind,
                        DocEntry = DocumentCopyService.Int(document, "DocEntry"),
                        DocNum = DocumentCopyService.Int(document, "DocNum"),
                        Line = DocumentCopyService.Int(installment, "InstallmentId", 1),
                        DocDate = Day(DocumentCopyService.Text(document, "DocDate")),
                        DueDate = Day(DocumentCopyService.Text(installment, "DueDate") is { Length: > 0 } due ? due : DocumentCopyService.Text(document, "DocDueDate")),
                        CardCode = DocumentCopyService.Text(document, "CardCode"),
                        CardName = DocumentCopyService.Text(document, "CardName"),
                        Reference = DocumentCopyService.Text(document, "NumAtCard"),
                        Currency = DocumentCopyService.Text(document, "DocCurrency"),
                        Branch = DocumentCopyService.Int(document, "BPL_IDAssignedToInvoice") is var branch && branch > 0 ? branch : null,
                        Total = sign * total,
                        Balance = sign * (total - (DocumentCopyService.Number(document, "PaidToDate") ?? 0)),
                        Foreign = foreign,
                        TotalFC = foreign ? sign * totalFC : 0,
                        BalanceFC = foreign ? sign * (totalFC - (DocumentCopyService.Number(document, "PaidToDateFC") ?? 0)) : 0,
                    };
                    if (Math.Abs(Due(item)) < Tolerance) continue;
                    item.Key = KeyOf(item.ObjType, item.DocEntry, item.Line);
                    items.Add(item);
                }
                // Only a next page of the same entity is followed.
                var next = json.RootElement.TryGetProperty("odata.nextLink", out var link) || json.RootElement.TryGetProperty("@odata.nextLink", out link)
                    ? link.GetString() ?? "" : "";
                path = next.StartsWith(entity + "?", StringComparison.Ordinal) ? next : "";
            }
        }
        return (items, skipped);
    }

    /// <summary>Name shown for a partner in the picker; a partner without a name still gets a readable entry.</summary>
    private static string NamedText(string name) => name.Length > 0 ? name : "(chưa có tên)";

    /// <summary>
    /// An amount written in a payment cell (CashSum, TransferSum): a number, or text that reads as
    /// one in the invariant culture; an empty cell or text that is no number gives null.
    /// </summary>
    private static double? PaymentNumberOf(JsonNode? node) => RateOf(node) is { } number && !double.IsNaN(number) ? number : null;
}
