/*
 * Request, response and option shapes for defining fields on SAP tables, either one field at a
 * time or in bulk from an uploaded sheet. A single execution request carries the field definition,
 * service credentials and target rows. Its response holds a list of per-target results. The sheet
 * import runs in two steps: a validate request returns a session id with preview rows and sheets,
 * and a start request sends that session id back with one option. Strings and lists start
 * non-null, so an unset value reads as empty rather than null.
 */
namespace SAP_AddOns_WebApp.Models;

using System.Collections.Generic;

public sealed record UdfSapFieldValue(string Value, string Description);

public sealed class UdfSapExecutionRequest
{
    /// <summary>
    /// When a client leaves these out, the defaults describe an alphanumeric field with no subtype
    /// and length 10, added to an SAP table.
    /// </summary>
    public string TableScope { get; set; } = "Table SAP";
    public string Operation { get; set; } = "Add";
    public string TableName { get; set; } = "";
    public string FieldName { get; set; } = "";
    public string FieldDescription { get; set; } = "";
    public string FieldType { get; set; } = "db_Alpha";
    public string FieldSubType { get; set; } = "st_None";
    public int FieldLength { get; set; } = 10;
    public string DefaultValue { get; set; } = "";
    public string LinkTable { get; set; } = "";
    /// <summary>
    /// Each valid value pairs a stored value with its description.
    /// </summary>
    public List<UdfSapFieldValue> ValidValues { get; set; } = [];
    public string ServiceUser { get; set; } = "";
    public string ServicePassword { get; set; } = "";
    public List<UdfSapTargetRow> Targets { get; set; } = [];
    public string ProjectCode { get; set; } = "";
    public string ConfirmFieldName { get; set; } = "";
}

public sealed class UdfSapExecutionResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<UdfSapTargetResult> Results { get; set; } = [];
}

/// <summary>
/// Holds the outcome of one call to one target: a status code, the host and endpoint used, and both
/// request and response bodies for inspection.
/// </summary>
public sealed class UdfSapTargetResult
{
    public bool Success { get; set; }
    public int StatusCode { get; set; }
    public string Environment { get; set; } = "";
    public string Name { get; set; } = "";
    public string HOST { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string ResponseBody { get; set; } = "";
    public string RequestBody { get; set; } = "";
    public string Error { get; set; } = "";
    public string Outcome { get; set; } = "";
}

public sealed class UdfImportOptions
{
    /// <summary>
    /// 5 * 1024 * 1024 gives 5,242,880 bytes (5 MiB) per upload. The other defaults are at most
    /// 1000 rows, a 60-minute session lifetime, and one job at a time.
    /// </summary>
    public int MaxUploadBytes { get; set; } = 5 * 1024 * 1024;
    public int MaxRows { get; set; } = 1000;
    public int SessionTtlMinutes { get; set; } = 60;
    public int JobConcurrency { get; set; } = 1;
}

public sealed class UdfImportValidateRequest
{
    public string ServiceUser { get; set; } = "";
    public string ServicePassword { get; set; } = "";
    public string ProjectCode { get; set; } = "";
    public List<UdfSapTargetRow> Targets { get; set; } = [];
}

public sealed class UdfImportValidationResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Identifies the validated upload and has the same form as UdfImportStartRequest.SessionId.
    /// </summary>
    public string SessionId { get; set; } = "";
    public string FileName { get; set; } = "";
    public long FileSize { get; set; }
    /// <summary>
    /// Kept as a string rather than a DateTime, so whoever fills it chooses the format.
    /// </summary>
    public string UploadedAt { get; set; } = "";
    public UdfImportSummary Summary { get; set; } = new();
    public List<UdfImportPreviewRow> Rows { get; set; } = [];
    public List<DocumentGridSheet> Sheets { get; set; } = [];
}

public sealed class UdfImportPreviewRow
{
    public int RowId { get; set; }
    public int ExcelRow { get; set; }
    public string TableName { get; set; } = "";
    public string FieldName { get; set; } = "";
    public string PhysicalName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public string SubType { get; set; } = "";
    public int Size { get; set; }
    public int ValidValueCount { get; set; }
    public string Mandatory { get; set; } = "N";
    public string DefaultValue { get; set; } = "";
    /// <summary>
    /// A new row starts with status VALID and Mandatory N, and it is not importable, since
    /// Importable defaults to false.
    /// </summary>
    public string Status { get; set; } = "VALID";
    public string Details { get; set; } = "";
    public bool Importable { get; set; }
}

public sealed class UdfImportStartRequest
{
    public string SessionId { get; set; } = "";
    /// <summary>
    /// Defaults to false. The name marks the choice to go on with only the rows that passed
    /// validation.
    /// </summary>
    public bool ContinueWithValidRows { get; set; }
}

public sealed class UdfImportResultRow
{
    public int RowId { get; set; }
    public int ExcelRow { get; set; }
    public string TableName { get; set; } = "";
    public string FieldName { get; set; } = "";
    public string PhysicalName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Each row starts as PENDING with empty error fields. ProcessedAt is a string, like
    /// UploadedAt.
    /// </summary>
    public string ImportStatus { get; set; } = "PENDING";
    public string ErrorCode { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
    public string ProcessedAt { get; set; } = "";
}
