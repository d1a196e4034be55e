namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Base for master-data requests; a null Target means no target row was sent.
/// </summary>
public class MasterRequest
{
    public UdfSapTargetRow? Target { get; set; }
    /// <summary>
    /// Defaults to "C" when the request omits CardType.
    /// </summary>
    public string CardType { get; set; } = "C";
}

/// <summary>
/// Mode στις λήψεις = τι σημαίνει η στήλη "Code" στο εξαγόμενο.
/// </summary>
public static class MasterModes
{
    public const string Add = "add";
    public const string Edit = "edit";
    public const string Upsert = "upsert";

    /// <summary>
    /// Case-sensitive ordinal comparison, so "Add" or "ADD" fails; a null mode is also rejected
    /// rather than throwing.
    /// </summary>
    public static bool IsValid(string mode) =>
        mode == Add || mode == Edit || mode == Upsert;
}

public sealed class MasterSeriesOption
{
    public int Series { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Ο επόμενος κωδικός, για προβολή.</summary>
    public string NextCode { get; set; } = "";
    public bool Approximate { get; set; }
    /// <summary>Χειροκίνητη σειρά: ο κωδικός δίνεται στο Excel στη στήλη κωδικού.</summary>
    public bool Manual { get; set; }
    /// <summary>Η προεπιλεγμένη σειρά του συγκεκριμένου τύπου.</summary>
    public bool IsDefault { get; set; }
}

public sealed class MasterTypeContext
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Sap { get; set; } = "";
    public string Noun { get; set; } = "";
    public List<MasterSeriesOption> Series { get; set; } = new();
    public List<MasterListOption> Groups { get; set; } = new();
}

public sealed class MasterListOption
{
    public string Code { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class MasterPriceListOption
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public string Currency { get; set; } = "";
    public bool Gross { get; set; }
    public double Factor { get; set; }
    /// <summary>
    /// Nullable, so a missing value stays apart from zero.
    /// </summary>
    public int? Priced { get; set; }
    /// <summary>Το όνομα του τιμοκαταλόγου βάσης.</summary>
    public string BaseName { get; set; } = "";
    public bool Default { get; set; }
}

public sealed class MasterContextResponse
{
    public List<MasterTypeContext> Types { get; set; } = new();
    public bool Branches { get; set; }
    public bool MultipleDimensions { get; set; }
    public List<MasterPriceListOption> PriceLists { get; set; } = new();
    public string SeriesWarning { get; set; } = "";
    public List<string> Notes { get; set; } = new();
}

public sealed class MasterTemplateSaveRequest : MasterRequest
{
    public List<DocumentTemplateColumn> Columns { get; set; } = new();
}

public sealed class MasterExportFilter
{
    public List<int> Groups { get; set; } = new();
    public string CodeFrom { get; set; } = "";
    public string CodeTo { get; set; } = "";
    /// <summary>
    /// An empty list, like the other empty filter values, adds no condition.
    /// </summary>
    public List<string> Codes { get; set; } = new();
    public string NameContains { get; set; } = "";
    public string ManageBy { get; set; } = "";
    public bool ActiveOnly { get; set; }
}

public sealed class MasterDownloadRequest : MasterRequest
{
    /// <summary>
    /// Defaults to the add mode, so a request that omits Mode is treated as add.
    /// </summary>
    public string Mode { get; set; } = MasterModes.Add;
    /// <summary>
    /// -1 is the unset value; any real series number is zero or above.
    /// </summary>
    public int Series { get; set; } = -1;
    public string Source { get; set; } = "blank";
    public List<string> Lists { get; set; } = new();
    public string Columns { get; set; } = "template";
    public MasterExportFilter Filter { get; set; } = new();
    /// <summary>
    /// An empty list asks for no price-list columns.
    /// </summary>
    public List<int> PriceLists { get; set; } = new();
    public bool PriceCurrency { get; set; }
}

public sealed class MasterPreview
{
    public List<MasterPreviewSheet> Sheets { get; set; } = new();
    public int Partners { get; set; }
    public string FileName { get; set; } = "";
    /// <summary>
    /// Defaults to one frozen row, the header row of the preview grid.
    /// </summary>
    public int Frozen { get; set; } = 1;
}

public sealed class MasterPreviewSheet
{
    public string Name { get; set; } = "";
    /// <summary>"data" ή "instructions"</summary>
    public string Kind { get; set; } = "data";
    public List<MasterPreviewColumn> Columns { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();
    public List<MasterPreviewSection> Sections { get; set; } = new();
    public int Total { get; set; }
}

/// <summary>One block of the example sheet: its title, then the header row and the example rows.</summary>
public sealed class MasterPreviewSection
{
    public string Title { get; set; } = "";
    /// <summary>The header row first, then one entry per example row, each cell as shown.</summary>
    public List<List<string>> Entries { get; set; } = new();
}

public sealed class MasterPreviewColumn
{
    public string Label { get; set; } = "";
    /// <summary>Έχει dropdown.</summary>
    public bool List { get; set; }
}

public sealed class MasterCountResponse
{
    public int Count { get; set; }
    public string Source { get; set; } = "";
    public List<MasterListCount> Lists { get; set; } = new();
    /// <summary>
    /// Set when Count goes past Limit, so the count can be shown without building the download.
    /// </summary>
    public bool TooMany { get; set; }
    public int Limit { get; set; }
}

public sealed class MasterListCount
{
    /// <summary>The list (collection) counted.</summary>
    public string Id { get; set; } = "";
    public int Count { get; set; }
    /// <summary>Λέξη για το κείμενο, ενικός/πληθυντικός.</summary>
    public string Word { get; set; } = "";
}

public sealed class MasterCheckOptions : MasterRequest
{
    /// <summary>
    /// Same defaults as the download request, so a check and a download that omit these fields
    /// agree.
    /// </summary>
    public string Mode { get; set; } = MasterModes.Add;
    public int Series { get; set; } = -1;
}

public sealed class MasterChange
{
    public string Sheet { get; set; } = "";
    public string Column { get; set; } = "";
    public string Row { get; set; } = "";
    public string Action { get; set; } = "edit";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
}

public sealed class MasterCheckResult
{
    public string FileName { get; set; } = "";
    public string Mode { get; set; } = "";
    public string CardType { get; set; } = "";
    public List<MasterCheckRow> Rows { get; set; } = new();
    public int Add { get; set; }
    public int Edit { get; set; }
    public int Same { get; set; }
    public int Skip { get; set; }
    public int Errors { get; set; }
    public int Warnings { get; set; }
    public List<string> FileErrors { get; set; } = new();
    public List<string> Notes { get; set; } = new();
    public string Source { get; set; } = "";
}

/// <summary>What the check found for one object of the file.</summary>
public sealed class MasterCheckRow
{
    public string ImportId { get; set; } = "";
    public int RowNumber { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"add" | "edit" | "same" | "skip" | "error"</summary>
    public string Kind { get; set; } = "";
    /// <summary>The dimension a cost center stands in; empty elsewhere.</summary>
    public string Scope { get; set; } = "";
    public List<MasterChange> Changes { get; set; } = new();
    public List<DocumentIssue> Issues { get; set; } = new();
    /// <summary>Why a row is skipped; empty otherwise.</summary>
    public string Skip { get; set; } = "";
}

public sealed class MasterCheckStatus
{
    public string CheckId { get; set; } = "";
    /// <summary>"RUNNING" | "DONE" | "FAILED"</summary>
    public string Status { get; set; } = "RUNNING";
    public int Stage { get; set; }
    public List<string> Stages { get; set; } = new();
    public string Message { get; set; } = "";
    /// <summary>
    /// Null while the check runs; read it only when Status says the check is done.
    /// </summary>
    public MasterCheckResult? Result { get; set; }
}

public sealed class MasterJobStartRequest
{
    public string CheckId { get; set; } = "";
}

public static class MasterResultStatus
{
    public const string Pending = "PENDING";
    public const string Sending = "SENDING";
    public const string Created = "CREATED";
    public const string Updated = "UPDATED";
    public const string Failed = "FAILED";
    public const string Unknown = "UNKNOWN";
    public const string Conflict = "CONFLICT";
    public const string NotSent = "NOT_SENT";

    /// <summary>
    /// Only Pending and Sending count as not done, and any status string outside this class also
    /// counts as not done.
    /// </summary>
    public static bool IsDone(string status) =>
        status is Created or Updated or Failed or Unknown or Conflict or NotSent;
}

/// <summary>One column the template picker offers.</summary>
public sealed class MasterTemplateField
{
    public string Path { get; set; } = "";
    public string Sheet { get; set; } = "";
    public string Label { get; set; } = "";
    public string Section { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>Table.Column in SAP; empty for a column that has none of its own.</summary>
    public string SystemName { get; set; } = "";
    public string Note { get; set; } = "";
    public bool Required { get; set; }
}

/// <summary>The template picker: the columns offered, the saved template and the preset columns.</summary>
public sealed class MasterCatalogResponse
{
    public List<MasterTemplateField> Fields { get; set; } = new();
    /// <summary>Null when no template has been saved.</summary>
    public List<DocumentTemplateColumn>? Saved { get; set; }
    public List<string> Sheets { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> Preset { get; set; } = new();
}

/// <summary>One object of a write job and how its write went.</summary>
public sealed class MasterJobRow
{
    public string ImportId { get; set; } = "";
    public int RowNumber { get; set; }
    public string Kind { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Scope { get; set; } = "";
    /// <summary>One of <see cref="MasterResultStatus"/>; empty for a row that is not written.</summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>SAP's own error text behind <see cref="Message"/>.</summary>
    public string Detail { get; set; } = "";
}

/// <summary>A write job as the page follows it.</summary>
public sealed class MasterJobResponse
{
    public string JobId { get; set; } = "";
    /// <summary>"RUNNING" | "COMPLETED" | "STOPPED"</summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public bool StopRequested { get; set; }
    public string Environment { get; set; } = "";
    public string Company { get; set; } = "";
    public string CardType { get; set; } = "";
    public string Mode { get; set; } = "";
    public string FileName { get; set; } = "";
    public int Total { get; set; }
    public int Processed { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Failed { get; set; }
    public int Unknown { get; set; }
    public int Conflict { get; set; }
    public int NotSent { get; set; }
    public int Same { get; set; }
    /// <summary>Codes SAP gave the objects added by series.</summary>
    public List<string> NewCodes { get; set; } = new();
    /// <summary>Lines such as "2 địa chỉ vừa thêm cho KH0001".</summary>
    public List<string> AddedRows { get; set; } = new();
    /// <summary>Cells whose earlier value the undo file cannot write back.</summary>
    public int UndoGaps { get; set; }
    public string CompleteNote { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    /// <summary>Only when the detail is asked for.</summary>
    public List<MasterJobRow>? Rows { get; set; }
}
