namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// What the hidden marker sheet of a downloaded file says about it: layout, document type, the
/// company it was made for (environment, host, company name), and whether it is a result file and
/// was sent as drafts.
/// </summary>
public sealed class DocumentFileInfo
{
    /// <summary>Layout of the file, e.g. SINGLE, HEADER_LINES, COPY or PAYREF.</summary>
    public string Layout { get; set; } = "";
    public string DocumentType { get; set; } = "";
    /// <summary>True for a result file written after a run; false for a template.</summary>
    public bool IsResult { get; set; }
    public string Environment { get; set; } = "";
    public string Host { get; set; } = "";
    public string Company { get; set; } = "";
    /// <summary>True when the run that wrote the result file saved the documents as drafts.</summary>
    public bool IsDraft { get; set; }
}
