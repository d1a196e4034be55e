namespace SAP_AddOns_WebApp.Models;

public sealed class PaymentOpenResponse
{
    public bool Success { get; set; }
    public bool TooMany { get; set; }
    public int Limit { get; set; }
    public string Message { get; set; } = "";
    public string Warning { get; set; } = "";
    public List<PaymentOpenItem> Items { get; set; } = new();
    public List<DocumentCopyOption> Partners { get; set; } = new();
    public List<DocumentCopyOption> Branches { get; set; } = new();
    /// <summary>Το νόμισμα του συστήματος.</summary>
    public string LocalCurrency { get; set; } = "";
}

public sealed class PaymentReferencePayment
{
    public string Key { get; set; } = "";
    public string CardCode { get; set; } = "";
    public string CardName { get; set; } = "";
    public string PostingDate { get; set; } = "";
    public string Means { get; set; } = "";
    public string Currency { get; set; } = "";
    /// <summary>
    /// Null when no rate was given; a null rate is not read as zero or one.
    /// </summary>
    public double? Rate { get; set; }
    public double Total { get; set; }
    public List<PaymentReferenceLine> Lines { get; set; } = new();
}

public sealed class PaymentReferenceLine
{
    public string Kind { get; set; } = "";
    public string Number { get; set; } = "";
    /// <summary>Partner and branch of the settled document, as signed in the file.</summary>
    public string CardCode { get; set; } = "";
    public string Branch { get; set; } = "";
    public string DocDate { get; set; } = "";
    /// <summary>Υπόλοιπο όπως ήταν τη στιγμή του κατεβάσματος.</summary>
    public double BalanceAtDownload { get; set; }
    /// <summary>
    /// Null when no current balance was read, which differs from a zero balance.
    /// </summary>
    public double? BalanceNow { get; set; }
    /// <summary>
    /// Null when the row gives no amount, which differs from an amount of zero.
    /// </summary>
    public double? Amount { get; set; }
    /// <summary>
    /// The workbook row the line came from, used to point messages at the right row.
    /// </summary>
    public int ExcelRow { get; set; }
    public bool Error { get; set; }
}

public sealed class PaymentReferenceCheckResponse
{
    public bool Success { get; set; }
    public string CheckId { get; set; } = "";
    public string DocumentType { get; set; } = "";
    public DocumentFileInfo? File { get; set; }
    public string Message { get; set; } = "";
    public List<PaymentReferencePayment> Payments { get; set; } = new();
    /// <summary>Για το preview grid: σειρά, λάθος, μήνυμα.</summary>
    public List<DocumentImportPayloadRow> Rows { get; set; } = new();
    public string SapWarning { get; set; } = "";
}

public sealed class PaymentReferenceStartRequest
{
    public string CheckId { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// False by default, so payments are created as final documents unless asked otherwise.
    /// </summary>
    public bool AsDraft { get; set; }
    public UdfSapTargetRow? Target { get; set; }
}

/// <summary>
/// One open item a payment can settle: an installment of an invoice, credit note or down payment,
/// or a partner line of a journal entry, with its amounts at the time it was read. Key is
/// "objType-docEntry-line".
/// </summary>
public sealed class PaymentOpenItem
{
    public string Key { get; set; } = "";
    public int ObjType { get; set; }
    /// <summary>Invoice, CreditNote, DownPayment or Journal.</summary>
    public string Kind { get; set; } = "";
    public int DocEntry { get; set; }
    public int DocNum { get; set; }
    /// <summary>Installment of a document, or line of a journal entry.</summary>
    public int Line { get; set; }
    public string SeriesName { get; set; } = "";
    public string DocDate { get; set; } = "";
    public string DueDate { get; set; } = "";
    public string CardCode { get; set; } = "";
    public string CardName { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Currency { get; set; } = "";
    /// <summary>Null when the item belongs to no branch.</summary>
    public int? Branch { get; set; }
    public double Total { get; set; }
    public double Balance { get; set; }
    /// <summary>
    /// True when the item is in a foreign currency; TotalFC and BalanceFC are then the amounts
    /// to settle, otherwise they stay 0.
    /// </summary>
    public bool Foreign { get; set; }
    public double TotalFC { get; set; }
    public double BalanceFC { get; set; }
}

/// <summary>
/// Search for open items to settle: payment type (IncomingPayments / VendorPayments), company,
/// date range (yyyy-MM-dd), kinds, partner, document numbers and branch; Keys are the items
/// chosen for the download.
/// </summary>
public sealed class PaymentReferenceFilter
{
    public string DocumentType { get; set; } = "";
    public UdfSapTargetRow? Target { get; set; }
    public string? FromDate { get; set; }
    public string? ToDate { get; set; }
    public List<string>? Kinds { get; set; }
    /// <summary>Partner code, or the picker's "name – code" text.</summary>
    public string? Partner { get; set; }
    /// <summary>Document numbers separated by spaces, commas or semicolons.</summary>
    public string? DocNumbers { get; set; }
    public int? BranchId { get; set; }
    public List<string>? Keys { get; set; }
}
