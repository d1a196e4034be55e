namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Danh sách mã của bảng (UDT) hoặc UDO mà một UDF liên kết tới, đọc trong đúng công ty đang chọn qua
/// cổng đọc của công ty đó. Dùng cho danh sách chọn trong ô của file mẫu và để kiểm tra mã khi đọc file.
/// </summary>
public sealed class UdfLinkedLists(ISapReads reads)
{
    /// <summary>
    /// Số mã tối đa để dựng danh sách chọn trong ô; nhiều hơn thì vẫn trả đủ mã (để kiểm tra) nhưng
    /// cột không có danh sách chọn.
    /// </summary>
    public const int DropdownLimit = 5000;

    /// <summary>
    /// Liên kết của một cột UDF: bảng và cột (U_...) của UDF, bảng UDT (không có @) hoặc mã UDO mà
    /// nó trỏ tới.
    /// </summary>
    public sealed record Link(string Table, string Column, string LinkedTable, string LinkedUdo)
    {
        /// <summary>Tên nguồn liên kết để báo cho người dùng: "bảng @X" hoặc "UDO Y".</summary>
        public string Target => LinkedTable.Trim().TrimStart('@').Length > 0
            ? "bảng @" + LinkedTable.Trim().TrimStart('@')
            : "UDO " + LinkedUdo.Trim();
    }

    /// <summary>
    /// Mã và tên đọc được; Values null khi không đọc được (Note nói lý do). Dropdown cho biết danh
    /// sách đủ ngắn để làm danh sách chọn trong ô.
    /// </summary>
    public sealed record Rows(List<(string Code, string Description)>? Values, string? Note, bool Dropdown);

    // Bảng chính của từng UDO, đọc một lần cho mọi cột liên kết UDO.
    private Dictionary<string, string>? _udoTables;

    /// <summary>
    /// Các UDF có liên kết bảng / UDO trong những bảng đã cho, theo khóa "Bảng.U_Tên". Không đọc được thì
    /// ghi một dòng vào notes và trả danh sách rỗng (các cột đó nhập tự do).
    /// </summary>
    public async Task<Dictionary<string, Link>> LinksAsync(IEnumerable<string> tables, ICollection<string> notes, CancellationToken cancellationToken)
    {
        var links = new Dictionary<string, Link>(StringComparer.OrdinalIgnoreCase);
        var wanted = tables.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (wanted.Count == 0)
            return links;
        try
        {
            var result = await reads.ReadAsync("MdUserFieldLinks", SapReadArgs.List("tables", wanted), cancellationToken);
            foreach (var row in result.Rows)
            {
                var table = UdfLookupService.Text(row, "TableName");
                var name = UdfLookupService.Text(row, "Name");
                var linkedTable = UdfLookupService.Text(row, "LinkedTable").TrimStart('@');
                var linkedUdo = UdfLookupService.Text(row, "LinkedUDO");
                // Only fields that link somewhere get an entry; a field may link a table or a UDO.
                if (table.Length == 0 || name.Length == 0 || (linkedTable.Length == 0 && linkedUdo.Length == 0))
                    continue;
                var column = name.StartsWith("U_", StringComparison.OrdinalIgnoreCase) ? name : "U_" + name;
                links[$"{table}.{column}"] = new Link(table, column, linkedTable, linkedUdo);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            notes.Add("Không đọc được liên kết bảng / UDO của trường tùy chỉnh (UDF); các cột đó nhập tự do, SAP kiểm tra khi ghi. " + SapReadQueries.Reason(ex));
        }
        return links;
    }

    /// <summary>
    /// Mã và tên trong bảng hoặc UDO mà cột liên kết tới. Lỗi đọc không làm hỏng cả danh sách: cột đó
    /// nhận một ghi chú và nhập tự do.
    /// </summary>
    public async Task<Rows> RowsAsync(Link link, string label, CancellationToken cancellationToken)
    {
        try
        {
            string table;
            string entity;
            var linkedTable = link.LinkedTable.Trim().TrimStart('@');
            if (linkedTable.Length > 0)
            {
                // Bảng UDT: đọc bằng SQL từ "@BẢNG", qua Service Layer từ U_BẢNG.
                table = linkedTable;
                entity = "U_" + linkedTable;
            }
            else
            {
                // UDO: đọc bằng SQL từ bảng chính của UDO, qua Service Layer từ chính mã UDO.
                var udo = link.LinkedUdo.Trim();
                var udoTables = await UdoTablesAsync(cancellationToken);
                if (!udoTables.TryGetValue(udo, out var udoTable) || udoTable.Length == 0)
                    return new Rows(null, $"Cột {label}: công ty không có UDO {udo} mà cột liên kết tới; nhập tự do, SAP kiểm tra khi ghi.", false);
                table = udoTable;
                entity = udo;
            }

            var result = await reads.ReadAsync("MdLinkedRows", new SapReadArgs().With("table", table).With("entity", entity), cancellationToken);
            // Blank codes are dropped and a code read twice is kept once, in the order read.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<(string Code, string Description)> values = [.. result.Rows
                .Select(r => (Code: UdfLookupService.Text(r, "Code"), Description: UdfLookupService.Text(r, "Name")))
                .Where(v => v.Code.Length > 0 && seen.Add(v.Code))];
            return values.Count == 0
                ? new Rows(values, $"Cột {label}: {link.Target} chưa có mã nào; nhập tự do, SAP kiểm tra khi ghi.", false)
                : new Rows(values, null, values.Count <= DropdownLimit);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new Rows(null, $"Cột {label}: không đọc được {link.Target}; nhập tự do, SAP kiểm tra khi ghi. {SapReadQueries.Reason(ex)}", false);
        }
    }

    /// <summary>Bảng chính (không có @) của từng UDO trong công ty, theo mã UDO.</summary>
    private async Task<Dictionary<string, string>> UdoTablesAsync(CancellationToken cancellationToken)
    {
        if (_udoTables is not null)
            return _udoTables;
        var result = await reads.ReadAsync("MdUserObjects", new SapReadArgs(), cancellationToken);
        var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in result.Rows)
        {
            var code = UdfLookupService.Text(row, "Code");
            if (code.Length > 0)
                tables[code] = UdfLookupService.Text(row, "TableName").TrimStart('@');
        }
        return _udoTables = tables;
    }
}
