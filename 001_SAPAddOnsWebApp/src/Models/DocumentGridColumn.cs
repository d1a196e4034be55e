namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// One column of a sheet: technical field name, label shown to the user and column group
/// (LINK, HEADER, LINE, SYSTEM ...). The workbook column written to a sheet
/// (DocumentWorkbook.SheetColumn) is this column with its formatting.
/// </summary>
public record DocumentGridColumn
{
    public DocumentGridColumn()
    {
    }

    public DocumentGridColumn(string field, string label, string group)
    {
        Field = field;
        Label = label;
        Group = group;
    }

    public string Field { get; set; } = "";
    public string Label { get; set; } = "";
    public string Group { get; set; } = "";
}
