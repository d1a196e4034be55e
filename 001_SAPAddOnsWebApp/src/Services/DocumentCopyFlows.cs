namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// The fixed copy map: which document types may be copied into which, and what
/// each flow does with stock and with lot and serial/batch numbers.
///
/// Partners are not part of the rule: source and target may name different partners.
/// </summary>
public static class DocumentCopyFlows
{
    /// <summary>
    /// The source type of a document entered without a source document.
    /// </summary>
    public const string NoSource = "";

    /// <summary>target → allowed source types</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Targets =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Orders"] = ["Quotations"],
            ["DeliveryNotes"] = ["Orders", "Quotations"],
            ["Invoices"] = ["DeliveryNotes", "Orders", "Quotations"],
            ["Returns"] = ["DeliveryNotes"],
            ["CreditNotes"] = ["Returns", "Invoices"],

            ["PurchaseOrders"] = ["PurchaseQuotations"],
            ["PurchaseDeliveryNotes"] = ["PurchaseOrders"],
            ["PurchaseInvoices"] = ["PurchaseDeliveryNotes", "PurchaseOrders"],
            ["PurchaseReturns"] = ["PurchaseDeliveryNotes"],
            ["PurchaseCreditNotes"] = ["PurchaseReturns", "PurchaseInvoices"],
        };

    /// <summary>object type code per document type</summary>
    public static readonly IReadOnlyDictionary<string, int> ObjectTypes =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["Quotations"] = 23,
            ["Orders"] = 17,
            ["DeliveryNotes"] = 15,
            ["Returns"] = 16,
            ["Invoices"] = 13,
            ["CreditNotes"] = 14,

            ["PurchaseQuotations"] = 540000006,
            ["PurchaseOrders"] = 22,
            ["PurchaseDeliveryNotes"] = 20,
            ["PurchaseReturns"] = 21,
            ["PurchaseInvoices"] = 18,
            ["PurchaseCreditNotes"] = 19,

            // goods receipts and issues — not marketing documents and not in Targets
            ["InventoryGenEntries"] = 59,
            ["InventoryGenExits"] = 60,
        };

    /// <summary>
    /// Target types that issue stock when entered without a source document.
    /// </summary>
    public static readonly string[] NoSourceIssues =
        ["DeliveryNotes", "Invoices", "PurchaseReturns", "PurchaseCreditNotes", "InventoryGenExits"];

    /// <summary>
    /// Target types that receive stock when entered without a source document.
    /// </summary>
    public static readonly string[] NoSourceReceipts =
        ["PurchaseDeliveryNotes", "PurchaseInvoices", "Returns", "CreditNotes", "InventoryGenEntries"];

    /// <summary>
    /// Whether the source type may be copied into the target type.
    /// </summary>
    public static bool IsAllowed(string sourceType, string targetType) =>
        Targets.TryGetValue(targetType, out var sources) && sources.Contains(sourceType);

    /// <summary>
    /// Whether the flow moves physical stock. An invoice moves it unless its
    /// delivery already did; a credit note only when it is based on an invoice.
    /// </summary>
    public static bool MovesStock(string sourceType, string targetType) =>
        targetType switch
        {
            "DeliveryNotes" or "Returns" or "PurchaseDeliveryNotes" or "PurchaseReturns" => true,
            "Invoices" => sourceType != "DeliveryNotes",
            "PurchaseInvoices" => sourceType != "PurchaseDeliveryNotes",
            "CreditNotes" => sourceType == "Invoices",
            "PurchaseCreditNotes" => sourceType == "PurchaseInvoices",
            _ => false,
        };

    /// <summary>
    /// Whether the target takes stock in under new serial/batch numbers: a purchase
    /// delivery, a goods receipt, or a purchase invoice not based on a delivery.
    /// </summary>
    public static bool EntersNewNumbers(string sourceType, string targetType) =>
        targetType switch
        {
            "PurchaseDeliveryNotes" or "InventoryGenEntries" => true,
            "PurchaseInvoices" => sourceType != "PurchaseDeliveryNotes",
            _ => false,
        };

    /// <summary>
    /// Whether the numbers are entered afresh: a goods receipt without a source.
    /// </summary>
    public static bool ReentersNumbers(string sourceType, string targetType) =>
        sourceType.Length == 0 && targetType == "InventoryGenEntries";

    /// <summary>
    /// Allowed flows that move stock, other than returns and credit notes.
    /// </summary>
    public static bool IsLotFlow(string sourceType, string targetType) =>
        IsAllowed(sourceType, targetType) && MovesStock(sourceType, targetType)
        && targetType != "Returns" && targetType != "CreditNotes";

    /// <summary>
    /// A document entered without a source that issues or receives stock.
    /// </summary>
    public static bool IsNoSourceLotFlow(string sourceType, string targetType) =>
        sourceType.Length == 0 &&
        (NoSourceIssues.Contains(targetType) || NoSourceReceipts.Contains(targetType));

    /// <summary>
    /// A delivery copied into an invoice carries its lots forward.
    /// </summary>
    public static bool InheritsLots(string sourceType, string targetType) =>
        sourceType == "DeliveryNotes" && targetType == "Invoices";

    /// <summary>
    /// The flows that run the lot and serial/batch-number screens.
    /// </summary>
    public static bool IsLotScreenFlow(string sourceType, string targetType) =>
        IsLotFlow(sourceType, targetType) || InheritsLots(sourceType, targetType)
        || IsNoSourceLotFlow(sourceType, targetType);

    /// <summary>
    /// A return or credit note entered without a source: sold stock comes back.
    /// </summary>
    public static bool ReceivesSold(string sourceType, string targetType) =>
        sourceType.Length == 0 && (targetType == "Returns" || targetType == "CreditNotes");

    /// <summary>
    /// Every flow that takes stock in: under new numbers or as sold stock coming back.
    /// </summary>
    public static bool Receives(string sourceType, string targetType) =>
        EntersNewNumbers(sourceType, targetType) || ReceivesSold(sourceType, targetType);

    /// <summary>the word for the partner of a document type: purchases have a
    /// supplier, everything else a customer</summary>
    public static string Partner(string type) =>
        MarketingDocumentTypes.IsPurchase(type) ? "nhà cung cấp" : "khách hàng";
}
