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
