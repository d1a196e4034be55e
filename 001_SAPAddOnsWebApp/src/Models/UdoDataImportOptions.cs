namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Limits of the UDO / UDT data import, bound from the "UdoDataImport" configuration section.
/// </summary>
public sealed class UdoDataImportOptions
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes, the default upload limit for a spreadsheet.
    /// </summary>
    public int MaxUploadBytes { get; set; } = 5 * 1024 * 1024;
    /// <summary>Main rows (records) accepted in one file; the template's dropdowns cover as many rows.</summary>
    public int MaxRecords { get; set; } = 1000;
    /// <summary>Minutes a checked file stays ready to import.</summary>
    public int SessionTtlMinutes { get; set; } = 60;
    /// <summary>
    /// POSTs per record when SAP answers 429 or 503 (refused before processing); other answers are
    /// never re-sent.
    /// </summary>
    public int MaxAttempts { get; set; } = 3;
    /// <summary>Wait before a re-send, multiplied by the attempt number (500 ms, then 1000 ms, ...).</summary>
    public int RetryDelayMilliseconds { get; set; } = 500;
}
