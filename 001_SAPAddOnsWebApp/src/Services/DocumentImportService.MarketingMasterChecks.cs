/*
 * Validates parsed import documents against the company's master data in SAP, and reads the last
 * journal voucher's batch number. CheckDocumentAsync collects the distinct partner, item and
 * warehouse codes from every document. It reads them, plus the gross-flagged price lists, over one
 * Service Layer session and stores the found names in the response lookups. It then walks each
 * document and its lines, adding errors or warnings through Check. LastJournalVoucherAsync works
 * apart from this, through the optional read service, and returns null whenever that read can't be
 * made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services
{
    public sealed partial class DocumentImportService
    {
        /// <summary>Checks partner existence + type and active state, item existence +
        /// role flags, warehouse existence/inactive and the gross-price warning, all as
        /// reads on one short-lived Service Layer session. Fills the response lookups
        /// with the names that were found.</summary>
        public async Task CheckDocumentAsync(List<(DocumentImportPayloadRow Entry, JsonElement Document)> documents, string documentType, UdfSapTargetRow? target, DocumentImportValidateResponse response, CancellationToken cancellationToken = default)
        {
            // Blank codes are dropped here, so a document without a CardCode is neither looked up
            // nor flagged; duplicates differing only in case collapse to one read.
            var cardCodes = documents.Select(d => Text(d.Document, "CardCode")).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only elements of a DocumentLines array that are JSON objects are scanned; a missing
            // or non-array DocumentLines adds no codes.
            var lineItemCodes = documents.SelectMany(d => d.Document.TryGetProperty("DocumentLines", out var all) && all.ValueKind == JsonValueKind.Array ? all.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.Object) : Array.Empty<JsonElement>()).Select(l => Text(l, "ItemCode")).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var warehouseCodes = documents.SelectMany(d => d.Document.TryGetProperty("DocumentLines", out var all) && all.ValueKind == JsonValueKind.Array ? all.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.Object) : Array.Empty<JsonElement>()).Select(l => Text(l, "WarehouseCode")).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // The session lives until the method returns, and every read below, including the
            // price list paging, goes through it.
            using var session = await _sap.CreateCompanySessionAsync(target, "", "", "", cancellationToken);
            var serviceLayerUrl = _configurations.ResolveServiceLayer(target).Url!;
            var cardsByCode = await ReadByCodesAsync(session, serviceLayerUrl, "BusinessPartners", "CardCode", "CardCode,CardName,CardType,Valid,Frozen,PriceListNum", cardCodes, cancellationToken);
            var grossPriceLists = new HashSet<string>(StringComparer.Ordinal);
            // The price lists are only needed to compare against a found partner's PriceListNum,
            // so the read is skipped when no partner was found.
            if (cardsByCode.Count > 0)
            {
                try
                {
                    var pricePath = "PriceLists?$select=PriceListNo,IsGrossPrice";
                    var visited = new HashSet<string>(StringComparer.Ordinal);
                    // Paging stops on an empty next path, or when NextLink hands back a path
                    // already fetched, which keeps a repeating link from looping forever.
                    while (pricePath.Length > 0 && visited.Add(pricePath))
                    {
                        var result = await session.SendRequestAsync(pricePath, HttpMethod.Get, "", cancellationToken);
                        // A failed page ends paging but keeps the lists gathered so far, so the
                        // gross warning may then cover only part of the lists.
                        if (!result.Success)
                        {
                            break;
                        }
                        using var doc = JsonDocument.Parse(result.ResponseBody);
                        foreach (var element in doc.RootElement.GetProperty("value").EnumerateArray())
                        {
                            var gross = Text(element, "IsGrossPrice");
                            // Both "tYES" and "Y" count as gross; the list number is kept as text
                            // and later matched exactly against the partner's PriceListNum text.
                            if (gross == "tYES" || gross == "Y") { grossPriceLists.Add(Text(element, "PriceListNo")); }
                        }
                        pricePath = NextLink(doc.RootElement, "PriceLists", serviceLayerUrl);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { /* price lists unavailable: skip the warning, keep the other checks */ }
            }

            var itemsByCode = await ReadByCodesAsync(session, serviceLayerUrl, "Items", "ItemCode", "ItemCode,ItemName,Valid,Frozen,SalesItem,PurchaseItem,InventoryItem", lineItemCodes, cancellationToken);
            var warehousesByCode = await ReadByCodesAsync(session, serviceLayerUrl, "Warehouses", "WarehouseCode", "WarehouseCode,WarehouseName,Inactive", warehouseCodes, cancellationToken);
            // Lookup keys are the codes as the reads returned them, matched case-insensitively by
            // consumers of the response.
            response.Lookups["CardCode"] = cardsByCode.ToDictionary(x => x.Key, x => Text(x.Value, "CardName"), StringComparer.OrdinalIgnoreCase);
            response.Lookups["ItemCode"] = itemsByCode.ToDictionary(x => x.Key, x => Text(x.Value, "ItemName"), StringComparer.OrdinalIgnoreCase);
            response.Lookups["WarehouseCode"] = warehousesByCode.ToDictionary(x => x.Key, x => Text(x.Value, "WarehouseName"), StringComparer.OrdinalIgnoreCase);

            var purchase = MarketingDocumentTypes.IsPurchase(documentType);
            var inventory = MarketingDocumentTypes.IsInventory(documentType);
            // Only these two types accept a lead (cLid) partner, and only on the sales side, since
            // purchase documents always require cSupplier.
            var allowLid = documentType is "Quotations" or "Orders";
            foreach (var (entryRow, document) in documents)
            {
                // Despite the name, this holds the document's CardCode, which is also the key into
                // cardsByCode.
                var cardName = Text(document, "CardCode");
                if (cardName.Length > 0)
                {
                    if (!cardsByCode.TryGetValue(cardName, out var cardRow))
                    {
                        Check(entryRow, "CardCode", null, $"Mã {(purchase ? "nhà cung cấp" : "khách hàng")} '{cardName}' không tồn tại trong công ty.", "error");
                    }
                    else
                    {
                        var type = Text(cardRow, "CardType");
                        // Worked cases: a purchase document needs "cSupplier"; a sales Orders
                        // document passes with "cCustomer" or "cLid"; any other sales type needs
                        // "cCustomer".
                        var typeOk = purchase ? type == "cSupplier" : type == "cCustomer" || (allowLid && type == "cLid");
                        if (!typeOk)
                        {
                            Check(entryRow, "CardCode", null, $"'{cardName}' ({Text(cardRow, "CardName")}) là {CardTypeText(type)}, không dùng được cho {MarketingDocumentTypes.Label(documentType)}.", "error");
                        }
                        // A frozen or not-valid partner is only a warning, because whether SAP
                        // rejects it depends on the document date.
                        if (Text(cardRow, "Frozen") == "tYES" || Text(cardRow, "Valid") == "tNO")
                        {
                            Check(entryRow, "CardCode", null, $"'{cardName}' ({Text(cardRow, "CardName")}) đang ở trạng thái Inactive / khóa. SAP có thể từ chối nếu khóa tại ngày chứng từ.", "warning");
                        }
                    }
                }
                if (document.TryGetProperty("DocumentLines", out var lines) && lines.ValueKind == JsonValueKind.Array)
                {
                    // Partner on a gross price list with a plain net UnitPrice and no
                    // PriceAfterVAT: SAP takes the gross list price instead, so surface it.
                    if (cardName.Length > 0 && cardsByCode.TryGetValue(cardName, out var cardGross) && grossPriceLists.Contains(Text(cardGross, "PriceListNum")) && Text(document, "PriceMode").Length == 0)
                    {
                        // The gross warning is raised once per document, not per line, and only
                        // when some line carries UnitPrice or Price while no line carries
                        // PriceAfterVAT.
                        var planned = lines.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.Object).ToList();
                        if (planned.Any(l => Text(l, "UnitPrice").Length > 0 || Text(l, "Price").Length > 0)
                            && planned.All(l => Text(l, "PriceAfterVAT").Length == 0))
                        {
                            Check(entryRow, "UnitPrice", null, $"'{cardName}' ({Text(cardGross, "CardName")}) dùng bảng giá gồm thuế: SAP lấy giá gồm thuế trong bảng giá của đối tác, không lấy đơn giá trước thuế trong file. Muốn nhập đúng giá trong file, thêm cột \"Giá sau thuế\" (PriceAfterVAT) vào template và điền giá gồm thuế.", "warning");
                        }
                    }
                    // The counter advances for every array element, non-objects included, so a
                    // reported line number is the 1-based position in DocumentLines. For example,
                    // the third element reports 3 even when the second was skipped.
                    var lineNumber = 0;
                    foreach (var line in lines.EnumerateArray())
                    {
                        lineNumber++;
                        if (line.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }
                        var itemCode = Text(line, "ItemCode");
                        if (itemCode.Length > 0)
                        {
                            if (!itemsByCode.TryGetValue(itemCode, out var itemRow))
                            {
                                Check(entryRow, "ItemCode", lineNumber, $"Dòng hàng {lineNumber}: mã hàng '{itemCode}' không tồn tại.", "error");
                            }
                            else
                            {
                                // Inventory documents test InventoryItem, otherwise PurchaseItem
                                // or SalesItem by side; only an explicit "tNO" fails, so an absent
                                // flag passes.
                                var roleOk = inventory ? Text(itemRow, "InventoryItem") != "tNO" : (purchase ? Text(itemRow, "PurchaseItem") != "tNO" : Text(itemRow, "SalesItem") != "tNO");
                                if (!roleOk)
                                {
                                    Check(entryRow, "ItemCode", lineNumber, $"Dòng hàng {lineNumber}: '{itemCode}' ({Text(itemRow, "ItemName")}) không được đánh dấu là {(inventory ? "hàng tồn kho (Inventory Item)" : (purchase ? "hàng mua (Purchase Item)" : "hàng bán (Sales Item)"))}.", "error");
                                }
                                if (Text(itemRow, "Frozen") == "tYES" || Text(itemRow, "Valid") == "tNO")
                                {
                                    Check(entryRow, "ItemCode", lineNumber, $"Dòng hàng {lineNumber}: '{itemCode}' ({Text(itemRow, "ItemName")}) đang ở trạng thái Inactive / khóa.", "warning");
                                }
                            }
                        }
                        var warehouseCode = Text(line, "WarehouseCode");
                        if (warehouseCode.Length > 0)
                        {
                            // An unknown warehouse is an error, while a known but inactive one is
                            // only a warning.
                            if (!warehousesByCode.TryGetValue(warehouseCode, out var warehouseRow))
                            {
                                Check(entryRow, "WarehouseCode", lineNumber, $"Dòng hàng {lineNumber}: kho '{warehouseCode}' không tồn tại.", "error");
                            }
                            else if (Text(warehouseRow, "Inactive") == "tYES")
                            {
                                Check(entryRow, "WarehouseCode", lineNumber, $"Dòng hàng {lineNumber}: kho '{warehouseCode}' đang ngưng sử dụng (Inactive).", "warning");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Reads the BatchNum of the last journal voucher (0 when there is none).
        /// null = no read service or the LastJournalVoucher read failed, so the dialog
        /// falls back to the manual-confirm panel.</summary>
        public async Task<int?> LastJournalVoucherAsync(UdfSapTargetRow? target, CancellationToken cancellationToken = default)
        {
            // Without a read service there is nothing to query, and null lets the caller fall back
            // to manual confirmation.
            if (_reads is null)
            {
                return null;
            }

            try
            {
                await using var reads = _reads.Open(target);
                // The read runs with CancellationToken.None, so the caller's token does not cancel
                // it.
                var last = await reads.ReadAsync("LastJournalVoucher", new SapReadArgs(), CancellationToken.None);
                var row = last.Rows.FirstOrDefault();
                // A missing row, a missing BatchNum or a DBNull value gives 0. Otherwise the value
                // is converted with the invariant culture, so a stored "125" becomes 125.
                var batchNum = row is not null && row.GetValueOrDefault("BatchNum") is { } value && value is not DBNull
                    ? Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture)
                    : 0;
                return batchNum;
            }
            catch (SapReadException)
            {
                // Only SapReadException is turned into null; any other exception propagates to the
                // caller.
                return null;
            }
        }

    }
}
