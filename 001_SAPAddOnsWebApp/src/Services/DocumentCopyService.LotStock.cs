/*
 * Keeps in-memory tables of item, warehouse, bin, batch and serial rows, each row a
 * field-name-to-value dictionary, and answers stock questions over them: how an item is tracked,
 * whether a warehouse uses bins, which bin receives by default, and why a bin refuses a movement.
 * Item, warehouse and bin keys compare case-insensitively. Bin questions depend on AddBin having
 * filled both bin indexes, because ReceivingDefaultBin looks bins up by numeric entry while
 * UsableForIssue looks them up by code. LotUsage totals quantities under composite string keys,
 * one key format per kind of stock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    private sealed record Query(DateTime From, DateTime To, List<int> Numbers, string Card, int? SalesPerson, int? Branch);
    private sealed record OpenData(List<JsonElement> Documents, int ServiceDocuments, bool TooMany, Dictionary<int, string> SeriesNames);

    internal sealed class LotStock
    {
        /// <summary>
        /// Keyed by item code. Rows are read only through Str and Num, so a missing field reads the
        /// same as any other mismatching value.
        /// </summary>
        public Dictionary<string, Dictionary<string, object?>> Items { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Dictionary<string, object?>> Warehouses { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Dictionary<string, object?>> Bins { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the same row objects as Bins, indexed by numeric AbsEntry. Only AddBin fills it,
        /// and only when AbsEntry parses as an integer.
        /// </summary>
        public Dictionary<long, Dictionary<string, object?>> BinsByEntry { get; } = new();
        public List<Dictionary<string, object?>> Batches { get; set; } = new();
        public List<Dictionary<string, object?>> Serials { get; set; } = new();
        public List<Dictionary<string, object?>> BatchBins { get; set; } = new();
        public List<Dictionary<string, object?>> SerialBins { get; set; } = new();
        public List<Dictionary<string, object?>> ItemBins { get; set; } = new();
        public List<Dictionary<string, object?>> ExistingBatches { get; set; } = new();
        public List<Dictionary<string, object?>> ExistingSerials { get; set; } = new();
        public List<Dictionary<string, object?>> BinContents { get; set; } = new();
        public List<Dictionary<string, object?>> BinBatchContents { get; set; } = new();
        public bool ContentsKnown { get; set; }
        /// <summary>
        /// Starts true, while ContentsKnown starts false.
        /// </summary>
        public bool SerialStockKnown { get; set; } = true;
        public string Source { get; set; } = "";

        public bool Known(string item) => Items.ContainsKey(item);
        /// <summary>
        /// Unknown items count as non-inventory. Any InventoryItem value other than "tNO" counts as
        /// inventory.
        /// </summary>
        public bool Inventory(string item) => Items.TryGetValue(item, out var row) && Str(row, "InventoryItem") != "tNO";
        public string Manage(string item)
        {
            if (!Items.TryGetValue(item, out var row) || Str(row, "InventoryItem") == "tNO") return "Không";
            // Serial wins over batch when both flags are "tYES". Unknown and non-inventory items
            // both give "Không".
            return Str(row, "ManageSerialNumbers") == "tYES" ? "Serial" : Str(row, "ManageBatchNumbers") == "tYES" ? "Lô" : "Không";
        }
        public bool HasBins(string warehouse) => Warehouses.TryGetValue(warehouse, out var row) && Str(row, "EnableBinLocations") == "tYES";
        public bool NeedsBins(string item, string warehouse) => Inventory(item) && HasBins(warehouse);
        public string ItemName(string item) => Items.TryGetValue(item, out var row) ? Str(row, "ItemName") : "";
        public string ItemGroup(string item) => Items.TryGetValue(item, out var row) ? Str(row, "ItemsGroupCode") : "";
        public void AddBin(Dictionary<string, object?> row)
        {
            // A later row with the same BinCode replaces the earlier one. A row whose AbsEntry
            // does not parse can be found only by code.
            Bins[Str(row, "BinCode")] = row;
            if (long.TryParse(Str(row, "AbsEntry"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var entry)) BinsByEntry[entry] = row;
        }
        public string WarehouseText(string code) => Warehouses.TryGetValue(code, out var row)
            ? DocumentValueMapper.ReferenceText(new DocumentReferenceValue { Id = Str(row, "WarehouseCode"), Name = Str(row, "WarehouseName") })
            : code;
        public string WarehouseCodeOf(string text)
        {
            text = text.Trim();
            // Accepts a bare code first. It then tries whatever CodeOf extracts, and finally
            // compares against every warehouse's display text. It returns an empty string when
            // nothing matches.
            if (text.Length == 0 || Warehouses.ContainsKey(text)) return text;
            var fromCode = DocumentValueMapper.CodeOf(text, Warehouses.ContainsKey);
            if (Warehouses.ContainsKey(fromCode)) return fromCode;
            return Warehouses.Keys.FirstOrDefault(c => WarehouseText(c).Equals(text, StringComparison.OrdinalIgnoreCase)) ?? "";
        }
        /// <summary>
        /// Inactive warehouses are dropped and the rest are sorted by code. The bool passed to each
        /// option is the warehouse's bin-location flag.
        /// </summary>
        public List<LotWorkbook.WarehouseOption> Options() => Warehouses.Values
            .Where(w => Str(w, "Inactive") != "tYES")
            .OrderBy(w => Str(w, "WarehouseCode"), StringComparer.OrdinalIgnoreCase)
            .Select(w => new LotWorkbook.WarehouseOption(Str(w, "WarehouseCode"), WarehouseText(Str(w, "WarehouseCode")), Str(w, "EnableBinLocations") == "tYES"))
            .ToList();
        public string? ReceivingDefaultBin(string warehouse, string item)
        {
            // Gives a bin only if the warehouse's DefaultBin parses and maps to a known bin in
            // that same warehouse.
            if (!Warehouses.TryGetValue(warehouse, out var row) || !long.TryParse(Str(row, "DefaultBin"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var entry)) return null;
            if (!BinsByEntry.TryGetValue(entry, out var bin) || !Str(bin, "Warehouse").Equals(warehouse, StringComparison.OrdinalIgnoreCase)) return null;
            // The bin must not be blocked for receipts, and any item restriction must not exclude
            // this item.
            if (BlockedFor(bin, true) != null || ItemRestriction(bin, item) != null) return null;
            // Also rejects bins limited to a single item or item group, to a single batch, or with
            // a positive maximum quantity. Each of these could make an automatic placement fail.
            if (Str(bin, "RestrictedItemType") is "briSingleItemOnly" or "briSpecificItemGroupOnly" || Str(bin, "BatchRestrictions") == "brbSingleBatch" || Num(bin, "MaximumQty") > 0) return null;
            return Str(bin, "BinCode");
        }
        public static string? BlockedFor(Dictionary<string, object?> bin, bool receipt)
        {
            // Inactive is checked before the transaction restriction, so an inactive bin always
            // reports that reason.
            if (Str(bin, "Inactive") == "tYES") return "đang ngừng sử dụng";
            // Only the direction flags depend on receipt. For example, "brtInboundTrans" with
            // receipt false gives null, while "brtAllExceptInventoryTrans" blocks both directions.
            return Str(bin, "RestrictedTransType") switch
            {
                "brtAllTrans" => "đang bị chặn mọi giao dịch",
                "brtInboundTrans" when receipt => "đang bị chặn nhận hàng",
                "brtOutboundTrans" when !receipt => "đang bị chặn xuất hàng",
                "brtAllExceptInventoryTrans" => "chỉ cho phép chuyển kho / kiểm kê",
                _ => null
            };
        }
        /// <summary>
        /// Only specific-item and specific-group restrictions can reject. Item codes compare
        /// case-insensitively and group codes compare exactly. Every other type returns null here.
        /// </summary>
        public string? ItemRestriction(Dictionary<string, object?> bin, string item) => Str(bin, "RestrictedItemType") switch
        {
            "briSpecificItem" when !Str(bin, "SpecificItem").Equals(item, StringComparison.OrdinalIgnoreCase) => $"chỉ dành cho mặt hàng {Str(bin, "SpecificItem")}",
            "briSpecificItemGroup" when Str(bin, "SpecificItemGroup") != ItemGroup(item) => $"chỉ dành cho nhóm hàng {Str(bin, "SpecificItemGroup")}",
            _ => null
        };
        /// <summary>
        /// An unknown bin code counts as unusable for issue.
        /// </summary>
        public bool UsableForIssue(string binCode) => Bins.TryGetValue(binCode, out var bin) && BlockedFor(bin, false) == null;
    }

    internal sealed class LotUsage
    {
        // A missing key means zero; the caller does not need to pre-initialise one.
        public double this[string key] => _used.GetValueOrDefault(key);
        /// <summary>
        /// Quantities accumulate per key, ignoring case: Add("k", 2) then Add("K", 3) makes
        /// this["k"] return 5.
        /// </summary>
        public void Add(string key, double quantity) => _used[key] = _used.GetValueOrDefault(key) + quantity;
        /// <summary>
        /// The leading tag keeps the four key kinds apart, so a batch key never equals a bin key
        /// built from the same parts.
        /// </summary>
        public static string Batch(string item, string warehouse, string batch) => $"B|{item}|{warehouse}|{batch}";
        public static string BatchBin(string item, string warehouse, string batch, string bin) => $"BB|{item}|{warehouse}|{batch}|{bin}";
        /// <summary>
        /// Leaves out the warehouse, so serial usage is totalled per item across all warehouses.
        /// </summary>
        public static string Serial(string item, string serial) => "S|" + item + "|" + serial;
        public static string ItemBin(string item, string warehouse, string bin) => $"IB|{item}|{warehouse}|{bin}";
        private readonly Dictionary<string, double> _used = new(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed record Suggestion(string Number, string Bin, double Quantity);

    /// <summary>
    /// Holds one uploaded file's check: its raw bytes, the flow filter, a cancellation source and
    /// status for that job, plus a Gate object available for locking.
    /// </summary>
    private sealed class LotCheckJob
    {
        public required string Id { get; init; }
        public string FileName { get; init; } = "";
        public required DocumentCopyFilter Flow { get; init; }
        public CancellationTokenSource Cancel { get; } = new();
        public object Gate { get; } = new();
        public LotCheckStatus Status { get; } = new();
        public required byte[] Content { get; init; }
        /// <summary>
        /// Null until the job is marked finished.
        /// </summary>
        public DateTimeOffset? FinishedAt { get; set; }
    }

    private sealed partial record LotLine(string ImportId, string Key, int LineNo, string Item, string Warehouse, double Need, string Manage, bool NeedsBins, string? DocumentDate, IReadOnlyDictionary<string, object?> KeyValues, string Display);
}
