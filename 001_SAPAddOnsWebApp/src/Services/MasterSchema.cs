namespace SAP_AddOns_WebApp.Services;

/// <summary>One fixed value a combo box offers; blank <see cref="Value"/> is "(None)".</summary>
public sealed record MasterOption(string Value, string Db, string Label);

/// <summary>The linked-table fields one controlled combo box fills in.</summary>
public sealed record MasterRowRef(string Collection, string KeyProperty, int Key, string Property);

/// <summary>
/// One cell of a master sheet's Edit table — the single description of that column.
///
/// The header, the text boxes, the combo boxes and the clearing rules are all drawn from this
/// one record, so none of them can disagree about a column.
/// </summary>
public sealed record MasterField(
    /// <summary>The column's C# name on the entity.</summary>
    string Property,

    /// <summary>
    /// Its spreadsheet column. Empty for a column of an entity's linked table (that table has
    /// no spreadsheet of its own).
    /// </summary>
    string Column,

    /// <summary>The header under which an administrator reads it.</summary>
    string Label,

    /// <summary>The box it stands in.</summary>
    string Section,
    MasterKind Kind,

    /// <summary>What the column means.</summary>
    string Meaning,

    /// <summary>SAP's own name for a <see cref="MasterKind.Lookup"/>.</summary>
    string? Lookup = null,

    /// <summary>Whether the Edit column carries a Reset button, i.e. whether its cell may be cleared.</summary>
    bool Clearable = false,

    /// <summary>The column may not be blank when a row is <b>added</b>.</summary>
    bool RequiredOnAdd = false,

    /// <summary>The fixed answers of a <see cref="MasterKind.Controlled"/> column.</summary>
    IReadOnlyList<MasterOption>? Options = null,

    /// <summary>The Vendor-card wording of the header, where it differs from <see cref="Label"/>.</summary>
    string? LabelVendor = null,

    /// <summary>The Lead-card wording of the header.</summary>
    string? LabelLead = null,

    /// <summary>The controlled value the <b>Add</b> form arrives holding.</summary>
    bool Preset = false,

    /// <summary>
    /// The linked-table row the column belongs to. Empty for a main-table column.
    /// </summary>
    MasterRowRef? Row = null,

    /// <summary>
    /// What a row added with this column blank should actually write, because blank is not
    /// something the database will hold for it.
    /// </summary>
    string? ClearTo = null,

    /// <summary>
    /// Blanking also clears the dated rows the column describes the state of.
    /// </summary>
    bool ClearsDate = false,

    // The names the definitions write some of the flags above under; each one only feeds the
    // property it stands for.

    /// <summary>Same as <see cref="Lookup"/>.</summary>
    string? Ref = null,

    /// <summary>Same as <see cref="RequiredOnAdd"/>.</summary>
    bool Required = false,

    /// <summary>Same as <see cref="Clearable"/>: the cell may be cleared with the clear marker.</summary>
    bool ManualOnly = false,

    /// <summary>Same as <see cref="Clearable"/>.</summary>
    bool Optional = false,

    /// <summary>Same as <see cref="Preset"/>: the column stands in the preset layout.</summary>
    bool ManualDefault = false,

    /// <summary>Same as <see cref="Preset"/>: one of the columns a new row is made from.</summary>
    bool RequiredToCreate = false,

    /// <summary>Same as <see cref="LabelVendor"/>.</summary>
    string? LabelVariant = null,

    /// <summary>Same as <see cref="ClearTo"/>.</summary>
    string? Clear = null)
{
    /// <summary>SAP's own name for a lookup column, under either of its two names.</summary>
    public string? Lookup { get; init; } = Lookup ?? Ref;

    /// <summary>Whether the cell may be cleared with the clear marker.</summary>
    public bool Clearable { get; init; } = Clearable || ManualOnly || Optional;

    /// <summary>Whether the cell may not be blank when a row is added.</summary>
    public bool RequiredOnAdd { get; init; } = RequiredOnAdd || Required;

    /// <summary>Whether the column is part of the preset layout (the columns offered first).</summary>
    public bool Preset { get; init; } = Preset || ManualDefault || RequiredToCreate;

    /// <summary>The Vendor-card wording of the header.</summary>
    public string? LabelVendor { get; init; } = LabelVendor ?? LabelVariant;

    /// <summary>What clearing the cell writes instead of a blank.</summary>
    public string? ClearTo { get; init; } = ClearTo ?? Clear;

    /// <summary>
    /// The header for the given card type: the Vendor wording for <c>"S"</c>, the Lead wording
    /// for <c>"L"</c>, each falling back to <see cref="Label"/>.
    /// </summary>
    public string LabelFor(string cardType) => cardType switch
    {
        "S" => LabelVendor ?? Label,
        "L" => LabelLead ?? Label,
        _ => Label,
    };

    /// <summary>
    /// Has no spreadsheet column — it rides a linked table instead.
    /// </summary>
    public bool IsVirtual => Column.Length == 0;
}

/// <summary>
/// One master sheet's column layout — the one place the Edit page reads a screen's columns
/// from.
/// </summary>
public sealed record MasterSheet(
    string Name,

    /// <summary>The entity's collection property, or <c>""</c> for the main table.</summary>
    string Collection,

    /// <summary>SAP's name for the table.</summary>
    string Table,

    /// <summary>The key properties, in order.</summary>
    string[] KeyProperties,

    /// <summary>
    /// The child table's own key column, when a clear must reference the row's
    /// <b>internal</b> key.
    /// </summary>
    string? InternalKey,

    /// <summary>
    /// Which column of the <b>child</b> table is the partner's code.
    /// </summary>
    string? ParentColumn,

    /// <summary>The columns, left to right — which is the spreadsheet's own order too.</summary>
    IReadOnlyList<MasterField> Fields,

    /// <summary>
    /// The sheet's own noun for a <b>linked table's</b> row, in the plural. Blank reads the
    /// collection's own name.
    /// </summary>
    string? RowWord,

    /// <summary>
    /// Whether the sheet is part of the import file.
    /// </summary>
    bool InFile = true)
{
    /// <summary>Whether the sheet's columns describe the partner itself, not a linked table.</summary>
    public bool IsMain => Collection.Length == 0;

    /// <summary>
    /// The path the panel reads a field from.
    /// </summary>
    public string Path(MasterField field) => IsMain ? field.Property : $"{Collection}.{field.Property}";

    /// <summary>
    /// The field holding SAP's line number (LinesNum), left of which a saved template stacks the
    /// sheet's key columns; null when the sheet has none.
    /// </summary>
    public string? KeyContainer => Fields.FirstOrDefault(f => f.Property == "LinesNum")?.Property;
}
