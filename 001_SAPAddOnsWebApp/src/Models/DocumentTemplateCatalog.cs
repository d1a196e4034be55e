namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Fields a template can choose from for one document type, the saved template, the paths
/// selected by default and notes about the reading of the fields.
/// </summary>
public sealed class DocumentTemplateCatalog
{
    public List<DocumentTemplateField> Fields { get; set; } = new();
    /// <summary>Paths selected when nothing is saved yet.</summary>
    public List<string> Preset { get; set; } = new();
    /// <summary>Null when no template is saved for this company and document type.</summary>
    public SavedDocumentTemplate? Saved { get; set; }
    public List<string> Warnings { get; set; } = new();
}
