namespace SAP_AddOns_WebApp.Models;

/// <summary>Base request for the 문서 템플릿 adapter.</summary>
public class DocumentTemplateRequest
{
    public UdfSapTargetRow? Target { get; set; }
    /// <summary>
    /// Defaults to purchase invoices with a single layout when the request leaves these unset.
    /// </summary>
    public string DocumentType { get; set; } = "PurchaseInvoices";
    public string Layout { get; set; } = "SINGLE"; // SINGLE | MULTI
}

/// <summary>One saved template column: its property path, label and data type.</summary>
public sealed record DocumentTemplateColumn
{
    public string Path { get; set; } = "";
    public string Label { get; set; } = "";
    public string DataType { get; set; } = "";
}

public sealed record DocumentTemplateField
{
    public string Path { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Scope defaults to DOCUMENT, meaning a header field, unless set for line-level fields.
    /// </summary>
    public string Scope { get; set; } = "DOCUMENT";
    public string DataType { get; set; } = "String";
    public bool Selectable { get; set; }
    public string Note { get; set; } = "";
    public string Section { get; set; } = "";
    public string SystemName { get; set; } = "";
    /// <summary>
    /// Required fields must be present in a template's columns for a row to pass validation.
    /// </summary>
    public bool Required { get; set; }
}

public sealed record DocumentReferenceValue
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Context { get; set; } = "";
}

/// <summary>Reference values for one path.</summary>
public sealed class DocumentFieldReference
{
    public string Path { get; set; } = "";
    public List<DocumentReferenceValue> Values { get; set; } = new();
    /// <summary>When set the path is shown as a text input instead of a dropdown.</summary>
    public bool NoDropdown { get; set; }
    public string Warning { get; set; } = "";
    /// <summary>
    /// Null means the reference values were never loaded.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>DB saved template: selected columns + reference values per path.</summary>
public sealed class SavedDocumentTemplate
{
    /// <summary>
    /// Columns fix the property paths read from the file, and References supply allowed values for
    /// those same paths.
    /// </summary>
    public List<DocumentFieldReference> References { get; set; } = new();
    public List<DocumentTemplateColumn> Columns { get; set; } = new();
}

public sealed class DocumentSavedTemplateSummary
{
    public string DocumentType { get; set; } = "";
    /// <summary>
    /// Summary carries only the columns, without reference values, for listing saved templates.
    /// </summary>
    public List<DocumentTemplateColumn> Columns { get; set; } = new();
}

public sealed class DocumentTemplateSaveRequest : DocumentTemplateRequest
{
    public List<DocumentTemplateColumn> Columns { get; set; } = new();
}
