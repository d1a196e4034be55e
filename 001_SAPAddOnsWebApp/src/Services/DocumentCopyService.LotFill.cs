namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    /// <summary>
    /// What filling suggestions into a lot file works on: the rows of the three sheets, the stock
    /// read for it with what the file already takes from it, and the notes given to rows.
    /// </summary>
    private sealed partial class LotFillContext
    {
        public List<LotWorkbook.Row> lots = [];
        public List<LotWorkbook.Row> serials = [];
        public List<LotWorkbook.Row> bins = [];
        public LotStock stock = new();
        public LotUsage usage = new();
        public LotCheckData data = null!;
        /// <summary>Item code → label of the first line carrying it.</summary>
        public Dictionary<string, string> lineOfItem = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Per row (by reference): check problems the filling has resolved, by kind.</summary>
        public Dictionary<LotWorkbook.Row, HashSet<string>> settled = new(ReferenceEqualityComparer.Instance);
        /// <summary>Per row (by reference): notes from the filling, with their severity.</summary>
        public Dictionary<LotWorkbook.Row, List<(string Severity, string Text)>> told = new(ReferenceEqualityComparer.Instance);

        /// <summary>Adds a note to a row; WriteNotes shows it with the row's remaining check problems.</summary>
        internal void NoteLotLine(LotWorkbook.Row row, string severity, string text)
        {
            if (!told.TryGetValue(row, out var notes)) told[row] = notes = [];
            notes.Add((severity, text));
        }

        /// <summary>Marks check problems of these kinds as resolved for a row, so they are no longer shown.</summary>
        internal void ClearLotSuggestion(LotWorkbook.Row row, params string[] kinds)
        {
            if (!settled.TryGetValue(row, out var done)) settled[row] = done = [];
            done.UnionWith(kinds);
        }
    }
}
