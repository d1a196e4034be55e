/*
 * Classifies the string type keys used by the import service and maps each one to display text, an
 * entity name, a drafts endpoint, a lines collection name, an object code and an object number.
 * Labels is the master list: IsAllowed and Label read it, while the Is predicates match fixed
 * string literals. Payment types come in partner and account variants that share an entity, object
 * code and number but differ in their lines collection. The partial class adds three private
 * structs, each wrapping one dictionary.
 */
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>
    /// Each of these structs holds a single dictionary field; because they are structs, a default
    /// instance leaves that field null until it is assigned.
    /// </summary>
    private struct ResultsScope
    {
        public Dictionary<string, DocumentImportResultRow> results;
    }
    
    private struct SettingsScope
    {
        public Dictionary<string, object?> settings;
    }
    
    private struct RowScope
    {
        public Dictionary<string, object?> row;
    }
}

public static class MarketingDocumentTypes
{
    /// <summary>
    /// Membership is ordinal and case-sensitive, so "invoices" is rejected while "Invoices" passes;
    /// the 21 Labels keys define the allowed set.
    /// </summary>
    public static bool IsAllowed(string type) => Labels.ContainsKey(type);
    
    /// <summary>
    /// Matches by prefix rather than by Labels, so any string starting with "Purchase" qualifies:
    /// "PurchaseOrders" is true, while "Orders" and "purchaseOrders" are false.
    /// </summary>
    public static bool IsPurchase(string type) => type.StartsWith("Purchase", StringComparison.Ordinal);
    public static bool IsInventory(string type) => type is "InventoryGenExits" or "InventoryGenEntries";
    public static bool IsPayment(string type) => type is "IncomingPayments" or "VendorPayments" or "IncomingPaymentsAccount" or "VendorPaymentsAccount";

    public static bool IsAccountPayment(string type) => type is "IncomingPaymentsAccount" or "VendorPaymentsAccount";

    public static bool IsPartnerPayment(string type) => type is "IncomingPayments" or "VendorPayments";

    public static bool IsIncoming(string type) => type is "IncomingPayments" or "IncomingPaymentsAccount";

    /// <summary>
    /// Folds the account variants into their partner entity, so "VendorPaymentsAccount" becomes
    /// "VendorPayments"; every other input, allowed or not, passes through unchanged.
    /// </summary>
    public static string Entity(string type) => type switch
    {
        "IncomingPaymentsAccount" => "IncomingPayments",
        "VendorPaymentsAccount" => "VendorPayments",
        _ => type
    };

    public static bool IsJournal(string type) => type == "JournalEntries";
    public const string JournalVoucherEndpoint = "JournalVouchersService_Add";
    /// <summary>
    /// Payments are checked first, so all four payment types, account ones included, go to
    /// PaymentDrafts; JournalEntries goes to the voucher service, and every other type, unknown
    /// ones included, goes to Drafts.
    /// </summary>
    public static string DraftsEndpoint(string type) => IsPayment(type) ? "PaymentDrafts" : IsJournal(type) ? JournalVoucherEndpoint : "Drafts";

    /// <summary>
    /// Account payments carry their lines in PaymentAccounts, while partner payments fall through
    /// to DocumentLines like ordinary documents.
    /// </summary>
    public static string LinesCollection(string type) => IsJournal(type) ? "JournalEntryLines" : IsAccountPayment(type) ? "PaymentAccounts" : "DocumentLines";

    /// <summary>
    /// An unknown type returns itself, so this never yields null for a non-null input.
    /// </summary>
    public static string Label(string type) => Labels.GetValueOrDefault(type, type);

    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Invoices"] = "Hóa đơn bán hàng (AR Invoice)",
        ["CreditNotes"] = "Giảm trừ bán hàng (AR Credit Memo)",
        ["DeliveryNotes"] = "Phiếu giao hàng (Delivery)",
        ["Returns"] = "Hàng bán trả lại (Returns)",
        ["Orders"] = "Đơn bán hàng (Sales Order)",
        ["Quotations"] = "Báo giá bán hàng (Sales Quotation)",
        ["DownPayments"] = "Hóa đơn trả trước bán hàng (AR Down Payment)",
        ["PurchaseInvoices"] = "Hóa đơn mua hàng (AP Invoice)",
        ["PurchaseCreditNotes"] = "Giảm trừ mua hàng (AP Credit Memo)",
        ["PurchaseOrders"] = "Đơn mua hàng (Purchase Order)",
        ["PurchaseQuotations"] = "Báo giá mua hàng (Purchase Quotation)",
        ["PurchaseDownPayments"] = "Hóa đơn trả trước mua hàng (AP Down Payment)",
        ["PurchaseDeliveryNotes"] = "Phiếu nhập hàng mua (Goods Receipt PO)",
        ["PurchaseReturns"] = "Trả hàng mua (Goods Return)",
        ["InventoryGenExits"] = "Phiếu xuất kho (Goods Issue)",
        ["InventoryGenEntries"] = "Phiếu nhập kho (Goods Receipt)",
        ["IncomingPayments"] = "Phiếu thu (Incoming Payment)",
        ["VendorPayments"] = "Phiếu chi (Outgoing Payment)",
        ["IncomingPaymentsAccount"] = "Phiếu thu theo tài khoản (Incoming Payment - Account)",
        ["VendorPaymentsAccount"] = "Phiếu chi theo tài khoản (Outgoing Payment - Account)",
        ["JournalEntries"] = "Bút toán (Journal Entry)"
    };
    
    /// <summary>
    /// Keys match Labels except JournalEntries, which has no object code here; each account variant
    /// shares the code of its partner payment type.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ObjectCodes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Invoices"] = "oInvoices",
        ["CreditNotes"] = "oCreditNotes",
        ["DeliveryNotes"] = "oDeliveryNotes",
        ["Returns"] = "oReturns",
        ["Orders"] = "oOrders",
        ["Quotations"] = "oQuotations",
        ["DownPayments"] = "oDownPayments",
        ["PurchaseInvoices"] = "oPurchaseInvoices",
        ["PurchaseCreditNotes"] = "oPurchaseCreditNotes",
        ["PurchaseOrders"] = "oPurchaseOrders",
        ["PurchaseQuotations"] = "oPurchaseQuotations",
        ["PurchaseDownPayments"] = "oPurchaseDownPayments",
        ["PurchaseDeliveryNotes"] = "oPurchaseDeliveryNotes",
        ["PurchaseReturns"] = "oPurchaseReturns",
        ["InventoryGenExits"] = "oInventoryGenExit",
        ["InventoryGenEntries"] = "oInventoryGenEntry",
        ["IncomingPayments"] = "bopot_IncomingPayments",
        ["VendorPayments"] = "bopot_OutgoingPayments",
        ["IncomingPaymentsAccount"] = "bopot_IncomingPayments",
        ["VendorPaymentsAccount"] = "bopot_OutgoingPayments"
    };

    /// <summary>
    /// Keyed by the same type strings, and unlike ObjectCodes this map includes JournalEntries;
    /// both account variants reuse their partner type's number, so IncomingPaymentsAccount and
    /// IncomingPayments both give 24.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ObjectNumbers = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["Invoices"] = 13,
        ["CreditNotes"] = 14,
        ["DeliveryNotes"] = 15,
        ["Returns"] = 16,
        ["Orders"] = 17,
        ["PurchaseInvoices"] = 18,
        ["PurchaseCreditNotes"] = 19,
        ["PurchaseDeliveryNotes"] = 20,
        ["PurchaseReturns"] = 21,
        ["PurchaseOrders"] = 22,
        ["Quotations"] = 23,
        ["DownPayments"] = 203,
        ["PurchaseDownPayments"] = 204,
        ["PurchaseQuotations"] = 540000006,
        ["InventoryGenEntries"] = 59,
        ["InventoryGenExits"] = 60,
        ["IncomingPayments"] = 24,
        ["VendorPayments"] = 46,
        ["JournalEntries"] = 30,
        ["IncomingPaymentsAccount"] = 24,
        ["VendorPaymentsAccount"] = 46
    };
}
