using System.Globalization;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Trạng thái của một lần kiểm tra lô / serial / vị trí (ValidateLots) và các bước dùng chung của nó:
/// gán dòng ở sheet Lô / Serials / Vị trí cho dòng hàng, ghi lỗi theo dòng Excel, nhãn dòng hàng.
/// </summary>
public sealed partial class DocumentCopyService
{
    // ValidateLots runs from start to end on one thread without awaiting, while the service is
    // shared by every request; the state of one check is therefore kept per thread, so two checks
    // running at the same time never see each other's rows. ValidateLots sets each field before use.
    [ThreadStatic] private static LotCheckData _data = null!;
    [ThreadStatic] private static NoSourceKeys? _noSource;
    [ThreadStatic] private static LotStock _stock = null!;
    [ThreadStatic] private static LotWorkbook.Info _info = null!;
    [ThreadStatic] private static bool _receipt;
    [ThreadStatic] private static LotCheckSummary _summary = null!;
    /// <summary>Line key → the lines that propose it (document, checked line or null, line as shown).</summary>
    [ThreadStatic] private static Dictionary<string, List<(CheckedDocument Document, CheckedLine Line, string Where)>> _owners = null!;
    /// <summary>Document number as written in the file → document.</summary>
    [ThreadStatic] private static Dictionary<string, CheckedDocument> _documentsByKey = null!;
    /// <summary>Excel row of the line sheet → line key.</summary>
    [ThreadStatic] private static Dictionary<int, string> _keyOfRow = null!;
    /// <summary>The key columns, named for messages ("Số đơn hàng và Dòng số").</summary>
    [ThreadStatic] private static string _keyParts = null!;
    /// <summary>Line key → the lot, serial and bin rows given to that line.</summary>
    [ThreadStatic] private static Dictionary<string, LineRows> _assigned = null!;
    /// <summary>Rows of lines not taken this time, counted per document, line and sheet.</summary>
    [ThreadStatic] private static Dictionary<(CheckedDocument Document, string Item, string Sheet), int> _unused = null!;
    /// <summary>Rows naming a document of the file but no line of it, counted per document.</summary>
    [ThreadStatic] private static Dictionary<CheckedDocument, int> _wrongLine = null!;
    /// <summary>Item code → label of the first line carrying it.</summary>
    [ThreadStatic] private static Dictionary<string, string> _lineOfItem = null!;
    /// <summary>Bin code → what the receipts of the file put into it.</summary>
    [ThreadStatic] private static Dictionary<string, BinIncoming> _incoming = null!;

    /// <summary>
    /// Gives every row of one sheet to the line its key names. A row counts once something beyond
    /// its key is written; on the serial sheet only the serial number counts, since files come with
    /// key-only rows to paste serials into. Rows whose key names no line become file issues (or
    /// document issues when the document is in the file); rows of lines not taken this time are
    /// counted and left out.
    /// </summary>
    private static void Sheet(List<LotWorkbook.Row> rows, string sheet, string main, Func<LineRows, List<LotWorkbook.Row>> list)
    {
        foreach (var row in rows)
        {
            var written = main == LotWorkbook.SerialField
                ? row.Text(main).Length > 0
                : row.Values.Keys.Any(k => !k.StartsWith("Lot.", StringComparison.Ordinal) && !k.StartsWith("__", StringComparison.Ordinal) && row.Text(k).Length > 0);
            if (!written) continue;
            var key = row.Key;
            var at = RowAt(sheet, row.ExcelRow);
            if (!_owners.TryGetValue(key, out var owners) || owners.Count == 0)
            {
                var keyText = string.Join(" / ", (_info.NoSource
                        ? new[] { LotWorkbook.RowDoc, LotWorkbook.RowItem, LotWorkbook.RowWhs, LotWorkbook.RowDistinct }
                        : new[] { LotWorkbook.RowDoc, LotWorkbook.RowLine })
                    .Select(row.Text).Where(t => t.Length > 0));
                if (_documentsByKey.TryGetValue(row.Text(LotWorkbook.RowDoc), out var document))
                {
                    // Only the first IssuesPerKind rows of a document are named; ValidateLots sums up the rest.
                    var wrong = _wrongLine[document] = _wrongLine.GetValueOrDefault(document) + 1;
                    if (wrong <= IssuesPerKind)
                        document.Issues.Add(new DocumentIssue
                        {
                            Field = "Lot",
                            Source = "check",
                            Message = $"{(_info.NoSource ? "Chứng từ" : DocumentCopyWorkbook.Name(_info.Copy.SourceType))} {document.Label}: {at} ghi khóa dòng hàng ({keyText}) không có trong file. Sửa {_keyParts} cho đúng một dòng ở sheet {LotWorkbook.LineSheet}.",
                        });
                }
                else
                {
                    _summary.FileIssueCount++;
                    if (_summary.FileIssues.Count < FileIssuesShown)
                        _summary.FileIssues.Add($"{at}: khóa dòng hàng ({(keyText.Length > 0 ? keyText : "trống")}) không khớp dòng hàng nào ở sheet {LotWorkbook.LineSheet}. Sửa {_keyParts} cho đúng, hoặc xóa dòng này.");
                }
                Flag(sheet, row, "key", "error", $"khóa dòng hàng ({(keyText.Length > 0 ? keyText : "trống")}) không khớp dòng hàng nào ở sheet {LotWorkbook.LineSheet}: sửa {_keyParts} cho đúng.");
                continue;
            }
            // Several lines can propose one key; the row goes to the one that is taken this time.
            var owner = owners.FirstOrDefault(o => o.Line is not null);
            if (owner.Line is null)
            {
                var unused = (owners[0].Document, owners[0].Where, sheet);
                _unused[unused] = _unused.GetValueOrDefault(unused) + 1;
                Flag(sheet, row, "unused", "warning", "dòng hàng của dòng này không lấy lần này (SL lần này 0 hoặc dòng lỗi): bỏ qua dòng này.");
                continue;
            }
            if (!_assigned.TryGetValue(key, out var assigned)) _assigned[key] = assigned = new LineRows();
            list(assigned).Add(row);
        }
    }

    /// <summary>A line as the lot sheets name it: "dòng hàng #3", or by its Excel row when there is no source.</summary>
    private static string Line(string where) =>
        _info.NoSource ? $"dòng hàng ở dòng Excel {where} của sheet {LotWorkbook.LineSheet}" : $"dòng hàng #{where}";

    /// <summary>A checked line with its document: "#3 của đơn hàng 1234", or "Excel 7 của chứng từ 1" without a source.</summary>
    private static string Line(CheckedDocument document, CheckedLine line) =>
        _info.NoSource
            ? $"Excel {line.ExcelRow} ({line.ItemCode}) của chứng từ {document.Label}"
            : $"#{line.LineNo} của {DocumentCopyWorkbook.Lower(_info.Copy.SourceType)} {document.Label}";

    /// <summary>Whether a stock row holds the given value in the field, ignoring case.</summary>
    private static bool Equals(IReadOnlyDictionary<string, object?> row, string field, string value) =>
        Str(row, field).Equals(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>Internal number (AbsEntry) of a bin, which the document's bin allocations carry.</summary>
    private static long BinEntry(string bin) =>
        _stock.Bins.TryGetValue(bin, out var row) && long.TryParse(Str(row, "AbsEntry"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var entry) ? entry : 0;

    /// <summary>
    /// Key cells a suggested row of the line gets: document and line number, or, without a source
    /// document, the key values read from the line's row.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Expense(CheckedLine line, string key)
    {
        if (_noSource is not null)
            return _noSource.KeyValues.GetValueOrDefault(line.ExcelRow) ?? new Dictionary<string, object?>(StringComparer.Ordinal);
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        var cut = key.LastIndexOf('|');
        if (cut < 0) return values;
        values[LotWorkbook.RowDoc] = key[..cut];
        values[LotWorkbook.RowLine] = long.TryParse(key[(cut + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : key[(cut + 1)..];
        return values;
    }

    /// <summary>Records a problem against one row of a lot sheet, for the notes of the suggestion file.</summary>
    private static void Flag(string sheet, LotWorkbook.Row row, string kind, string severity, string message)
    {
        if (row.ExcelRow <= 0) return;
        var at = RowAt(sheet, row.ExcelRow);
        if (!_data.RowIssues.TryGetValue(at, out var issues)) _data.RowIssues[at] = issues = [];
        issues.Add(new RowIssue(kind, severity, message));
    }

    /// <summary>Marks rows written on a sheet the line's item does not use.</summary>
    private static void FlagRows(List<LotWorkbook.Row> rows, string sheet)
    {
        foreach (var row in rows)
            Flag(sheet, row, "sheet", "error", $"mặt hàng của dòng hàng này không ghi ở sheet {sheet}; xóa dòng này hoặc chép sang đúng sheet.");
    }

    /// <summary>Joins the non-empty parts of a message with spaces.</summary>
    private static string Combine(params string[] parts) =>
        string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));

    /// <summary>How to fill a missing issue allocation.</summary>
    private static string Pickable(string what) =>
        $"Chọn {what} ở sheet {LotWorkbook.StockSheet} rồi ghi vào file, hoặc bấm \"{LotWorkbook.FillButton}\" để ứng dụng gợi ý.";

    /// <summary>What a received lot carries besides its number and quantity (expiry and the other chosen lot columns).</summary>
    private static string LotSignature((string Number, double Quantity, string Bin, LotWorkbook.Row Row) lot) =>
        string.Join("\n", _info.LotColumns.Select(lot.Row.Text));
}
