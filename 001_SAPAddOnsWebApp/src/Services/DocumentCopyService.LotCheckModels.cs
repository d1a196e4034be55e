/*
 * Data shapes for the lot check inside DocumentCopyService. LotLine describes one document line,
 * LotNeed one required lot, serial or bin quantity, and LotCheckData gathers the workbook, stock,
 * lines, needs and per-row issues for a single check. IssueSink appends issues to a shared
 * DocumentIssue list, caps the detail messages for each kind, and summarises the rest once Flush
 * runs. LineRows, BinIncoming, NoSourceKeys and LineUnits collect data keyed by line, row or key,
 * and LotSuggestionFile carries a generated workbook back to public callers.
 */
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    private sealed partial record LotLine
    {
        /// <summary>
        /// Null values passed for these three become an empty string or an empty dictionary, so
        /// code that reads a LotLine never has to test them for null.
        /// </summary>
        public string DocumentDate { get; init; } = DocumentDate ?? "";
        public IReadOnlyDictionary<string, object?> KeyValues { get; init; } = KeyValues ?? new Dictionary<string, object?>();
        public string Display { get; init; } = Display ?? "";

        /// <summary>The line keeps its stock by lot, serial or bin, so the lot sheets hold rows for it.</summary>
        public bool Stocked => Manage != "Không" || NeedsBins;

        /// <summary>Rows can be filled in for the line: something is needed, and for serials a whole number.</summary>
        public bool CanReceive => Need > 0 && (Manage != "Serial" || Same(Need, Math.Round(Need)));
    }

    private sealed record LotNeed(string Manage, string Item, string Warehouse, string Number, string Bin, double Quantity);

    private sealed class LotCheckData
    {
        public required LotWorkbook.Book Book { get; init; }
        public required LotStock Stock { get; init; }
        public int FileIssueCount { get; set; }
        public bool Receipt => Book.Info.Receipt;
        public UdfSapTargetRow? Target { get; init; }

        /// <summary>
        /// Stock pairs given at creation take precedence. Only when there are none are the distinct
        /// item and warehouse pairs taken from Lines, and that list is rebuilt on every read, so
        /// later additions to Lines show up.
        /// </summary>
        public List<(string Item, string Warehouse)> Pairs =>
            StockPairs.Count > 0 ? StockPairs : Lines.Select(l => (l.Item, l.Warehouse)).Distinct().ToList();

        public string FileName { get; init; } = "";
        public List<LotWorkbook.ExtraColumn> Columns { get; init; } = [];
        public Dictionary<string, string> Labels { get; init; } = new(StringComparer.Ordinal);
        public List<LotLine> Lines { get; } = [];
        public Dictionary<string, List<LotNeed>> Needs { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Defaults to the moment the object is built unless the creator supplies the actual read
        /// time.
        /// </summary>
        public DateTimeOffset StockReadAt { get; init; } = DateTimeOffset.Now;
        /// <summary>
        /// Keyed by the sink's At value; IssueSink stores messages here with their location prefix
        /// removed.
        /// </summary>
        public Dictionary<string, List<RowIssue>> RowIssues { get; } = new(StringComparer.Ordinal);
        public List<(string Item, string Warehouse)> StockPairs { get; init; } = [];
    }

    private sealed record RowIssue(string Kind, string Severity, string Text);

    /// <summary>
    /// Each sink serves one document line and location label, and several sinks may append to the
    /// same issue list.
    /// </summary>
    private sealed class IssueSink
    {
        private readonly List<DocumentIssue> _issues;
        private readonly int _line;
        private readonly string _where;
        private readonly Dictionary<string, List<RowIssue>>? _rows;
        /// <summary>
        /// For each kind, the latest severity seen and the total number of Add calls, used both for
        /// the cap and by Flush.
        /// </summary>
        private readonly Dictionary<string, (string Severity, int Count)> _kinds = new(StringComparer.Ordinal);

        public IssueSink(List<DocumentIssue> issues, int line, string where, Dictionary<string, List<RowIssue>>? rows = null)
        {
            _issues = issues;
            _line = line;
            _where = where;
            _rows = rows;
        }

        public bool HasErrors { get; private set; }
        public string? At { get; set; }

        public void Add(string severity, string kind, string message)
        {
            if (severity == "error") HasErrors = true;
            // Counting continues past the cap so that Flush can report how many messages were
            // dropped. If a kind's severity changes, only the last severity is kept.
            var count = _kinds.TryGetValue(kind, out var seen) ? seen.Count + 1 : 1;
            _kinds[kind] = (severity, count);
            if (count <= IssuesPerKind)
                _issues.Add(new DocumentIssue { Severity = severity, Field = "Lot", Line = _line, Message = message, Source = "check" });
            // Row issues are recorded on every call, capped or not, but only when At is set and
            // the message begins with At plus a colon and a space. With At "A5", the message "A5:
            // x" is stored under "A5" as "x".
            if (_rows is not null)
            {
                var at = At;
                if (at is not null && message.StartsWith(at + ": ", StringComparison.Ordinal))
                {
                    if (!_rows.TryGetValue(at, out var list)) _rows[at] = list = [];
                    list.Add(new RowIssue(kind, severity, message[(at.Length + 2)..]));
                }
            }
        }

        public void Error(string kind, string message) => Add("error", kind, message);

        public void Warning(string kind, string message) => Add("warning", kind, message);

        /// <summary>
        /// Call once after the last Add, because each call appends one summary per kind over the
        /// cap and _kinds is never cleared. With a cap of 3 and five additions of one kind, three
        /// detail issues were kept and the summary counts 2.
        /// </summary>
        public void Flush()
        {
            foreach (var (_, (severity, count)) in _kinds.Where(k => k.Value.Count > IssuesPerKind))
                _issues.Add(new DocumentIssue
                {
                    Severity = severity,
                    Field = "Lot",
                    Line = _line,
                    Message = $"{_where}: … và {Count(count - IssuesPerKind)} dòng khác cùng {(severity == "error" ? "lỗi" : "cảnh báo")} như trên.",
                    Source = "check",
                });
        }
    }

    /// <summary>
    /// Workbook rows belonging to one line, split by the sheet they came from.
    /// </summary>
    private sealed class LineRows
    {
        public List<LotWorkbook.Row> Lots { get; } = [];
        public List<LotWorkbook.Row> Serials { get; } = [];
        public List<LotWorkbook.Row> Bins { get; } = [];
    }

    private sealed class BinIncoming
    {
        public BinIncoming(CheckedDocument document, int line, string where)
        {
            Document = document;
            Line = line;
            Where = where;
        }

        public CheckedDocument Document { get; }
        public int Line { get; }
        public string Where { get; }
        public double Quantity { get; set; }
        /// <summary>
        /// Item codes and batch names match regardless of case; group names match only exactly.
        /// </summary>
        public HashSet<string> Items { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Groups { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Batches { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The generated lot workbook bytes, with its file name, the time stock was read, and whether
    /// that read counts as fresh.
    /// </summary>
    public sealed record LotSuggestionFile(byte[] Content, string FileName, DateTimeOffset StockReadAt, bool StockFresh);

    private sealed class NoSourceKeys
    {
        /// <summary>
        /// Every document line that claims a key, so one key can map to several lines.
        /// </summary>
        public Dictionary<string, List<(CheckedDocument Document, CheckedLine Line, string Where)>> Owners { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, CheckedDocument> Documents { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a row number to its key and to the key values read from that row.
        /// </summary>
        public Dictionary<int, string> KeyOfRow { get; } = [];
        public Dictionary<int, Dictionary<string, object?>> KeyValues { get; } = [];
    }

    private sealed class LineUnits
    {
        public List<Dictionary<string, object?>> Conversions { get; } = [];
        /// <summary>
        /// Unit codes compare without regard to case.
        /// </summary>
        public Dictionary<string, int> Codes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string ReadError { get; set; } = "";
    }
}
