/*
 * Shapes for reading a user-defined object's metadata and for importing records into it from a
 * sheet. The metadata holds a list of sheets, each tied to a table name, flagged as parent or not,
 * given a collection name, and listing its field definitions. Validation returns record counts, a
 * session id and one preview per record. A start request then sends only that session id back.
 * Both the metadata and the validation replies carry a Service Layer login status that starts as
 * NOT_CHECKED, with a matching message.
 */
namespace SAP_AddOns_WebApp.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed class UdoMetadataResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string ObjectKind { get; set; } = "UDO";
    public string UdoCode { get; set; } = "";
    public string UdoName { get; set; } = "";
    public string EntityName { get; set; } = "";
    public string ObjectType { get; set; } = "";
    public string ParentTable { get; set; } = "";
    public string ServiceLayerLoginStatus { get; set; } = "NOT_CHECKED";
    public string ServiceLayerLoginMessage { get; set; } = "Service Layer login has not been checked.";
    public List<UdoSheetMetadata> Sheets { get; set; } = [];
}

public sealed class UdoSheetMetadata
{
    public string SheetName { get; set; } = "";
    public string TableName { get; set; } = "";
    public bool IsParent { get; set; }
    public string CollectionName { get; set; } = "";
    public List<UdoFieldMetadata> Fields { get; set; } = [];
}

public sealed class UdoFieldMetadata
{
    public string PropertyName { get; set; } = "";
    public string Description { get; set; } = "";
    public string DataType { get; set; } = "";
    public string SubType { get; set; } = "";
    public int Size { get; set; }
    public bool Required { get; set; }
    public List<UdfSapFieldValue> ValidValues { get; set; } = [];
    public string LinkedTable { get; set; } = "";
    public string LinkedUdo { get; set; } = "";
    /// <summary>
    /// JsonIgnore keeps these values out of System.Text.Json reading and writing, while LinkedNote
    /// is still serialized.
    /// </summary>
    [JsonIgnore]
    public List<UdfSapFieldValue> LinkedValues { get; set; } = [];
    public string LinkedNote { get; set; } = "";
}

public sealed class UdoImportValidationResponse
{
    public bool Success { get; set; }
    public bool CanImport { get; set; }
    public string Message { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string ServiceLayerLoginStatus { get; set; } = "NOT_CHECKED";
    public string ServiceLayerLoginMessage { get; set; } = "Service Layer login has not been checked.";
    /// <summary>
    /// These counts are separate properties, so nothing here forces ValidRecords plus
    /// InvalidRecords to equal TotalRecords.
    /// </summary>
    public int TotalRecords { get; set; }
    public int ValidRecords { get; set; }
    public int InvalidRecords { get; set; }
    public int TotalChildRows { get; set; }
    public List<UdoImportPreviewRecord> Records { get; set; } = [];
    public string FileObjectCode { get; set; } = "";
    public string FileObjectKind { get; set; } = "";
}

public sealed class UdoImportPreviewRecord
{
    public int ExcelRow { get; set; }
    public string ImportKey { get; set; } = "";
    public string BusinessKey { get; set; } = "";
    public int ChildRows { get; set; }
    public string Status { get; set; } = "VALID";
    public string Details { get; set; } = "";
    /// <summary>
    /// Text, so the record's payload is shown as a string rather than as a nested object.
    /// </summary>
    public string PayloadPreview { get; set; } = "";
}

public sealed class UdoImportStartRequest
{
    public string SessionId { get; set; } = "";
}
