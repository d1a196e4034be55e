/*
 * Checks SAP master-data workbooks in the background and turns each cell into a value ready to
 * write. StartCheck validates the request, stores a CheckRun in a concurrent dictionary and starts
 * AnalyzeAsync on a background task. Callers poll GetCheck with the returned id or stop the run
 * with CancelCheck. The background task writes progress, result and status under the run's Gate
 * lock, and CheckStatus reads them under the same lock, so a poll never sees a half-updated run.
 * Map checks one cell against its field kind and returns a normalized string, a clear flag or a
 * message. Node converts that string to JSON.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

// Dữ liệu chủ SAP (Business Partner / Items) nhập từ file .xlsx: sheet dữ liệu, sheet "Hướng
// dẫn", sheet ẩn __MasterData, sheet "Danh mục", sheet "Thay đổi".
public sealed partial class MasterDataService
{
    /// <summary>
    /// CleanupChecks only considers runs that finished more than two hours ago. Of those, it keeps
    /// the ten most recently finished.
    /// </summary>
    private const int KeptChecks = 10;

    const int ReadChunk = 1000;

    public const int ExportLimit = 20000;
    public const int FileLimit = 20000;

    private readonly DbConfigurationService _storage;
    private readonly UdfSapService _sap;
    private readonly SapReadService _reads;
    private readonly ILogger<MasterDataService> _logger;

    /// <summary>
    /// Check runs keyed by id. Finished runs stay here so polls can still read their result, and
    /// they are trimmed only when a new check starts.
    /// </summary>
    private readonly ConcurrentDictionary<string, CheckRun> _checks = new();

    public const string MarkerSheet = "__MasterData";
    public const string Marker = "SAPADDONS_MASTERDATA_V1";
    public const string GuideSheet = "Hướng dẫn";
    public const string ReferenceSheet = "Danh mục";
    public const string StatusField = "__Status";
    public const string MessageField = "__Message";
    public const string CodeField = "__Code";
    public const string TextCreated = "Đã thêm";
    public const string TextUpdated = "Đã sửa";
    public const string TextSame = "Không đổi";
    public const string TextFailed = "Lỗi";
    public const string TextUnknown = "Chưa xác định";
    public const string TextConflict = "Không ghi";
    public const string TextNotSent = "Chưa ghi";

    private const int KeptPreviews = 20;
    private const int PreviewRows = 5;

    private readonly ConcurrentDictionary<string, (MasterPreview Preview, DateTimeOffset KeptAt)> _previews = new();

    public const string ExampleSheet = "Ví dụ";
    private const string ExampleIntro = "Ví dụ cách điền (chỉ để xem; ứng dụng không đọc sheet này). Dữ liệu thật điền ở các sheet bên trái, từ dòng 3.";

    private const int KeptJobs = 20;

    private readonly ConcurrentDictionary<string, WriteJob> _jobs = new();

    private const string ChangesSheet = "Thay đổi";
    private const string CheckNote = "Ứng dụng kiểm tra: ";
    private const string ErrorFill = "#FECACA";
    private const string WarningFill = "#FEF3C7";
    private const string DoneFill = "#DCFCE7";

    // Kiểm tra chạy nền; trả mã kiểm tra để UI hỏi định kỳ tới khi xong, hoặc hủy.
    public MasterCheckStatus StartCheck(MasterDefinition definition, byte[] file, string fileName,
        MasterCheckOptions options)
    {
        // Cleanup happens only when a check starts, so old runs remain until the next request
        // arrives.
        CleanupChecks();
        Target(options);
        definition.TypeOf(options.CardType);
        // Validation happens before the run is registered, so a bad request throws to the caller
        // and leaves no entry behind.
        if (!MasterModes.IsValid(options.Mode))
            throw new ArgumentException("Chọn việc cần làm ở bước 1.");
        if (file.Length == 0)
            throw new ArgumentException("File rỗng.");

        var run = new CheckRun
        {
            Definition = definition,
            Options = options,
            FileName = fileName,
            File = file
        };
        _checks[run.Id] = run;
        // Nothing awaits this task: RunCheckAsync catches its own errors and records them as the
        // run status. The returned status is a snapshot taken right after scheduling, so it may
        // not show a stage yet.
        _ = Task.Run(() => RunCheckAsync(run));
        return CheckStatus(run);
    }

    /// <summary>
    /// Returns null for an unknown id, including one already removed by CleanupChecks.
    /// </summary>
    public MasterCheckStatus? GetCheck(string id) => _checks.TryGetValue(id, out var run) ? CheckStatus(run) : null;

    public MasterCheckStatus? CancelCheck(string id)
    {
        if (!_checks.TryGetValue(id, out var run)) return null;
        // This only signals the token. The status shown changes to CANCELLED once AnalyzeAsync
        // observes the token and RunCheckAsync catches the cancellation.
        run.Cancel.Cancel();
        return CheckStatus(run);
    }

    /// <summary>
    /// All fields are read inside Gate, and Stages is copied, so the snapshot stays fixed while the
    /// background task keeps writing.
    /// </summary>
    private static MasterCheckStatus CheckStatus(CheckRun run)
    {
        lock (run.Gate)
        {
            return new MasterCheckStatus
            {
                CheckId = run.Id,
                Status = run.Status,
                Stages = run.Stages.ToList(),
                Stage = run.Stage,
                Message = run.Message,
                Result = run.Result
            };
        }
    }

    private void CleanupChecks()
    {
        // Example: if fifteen runs finished over two hours ago, they are sorted newest first, the
        // first ten are skipped, and the five oldest are removed. Runs still in progress have no
        // FinishedAt and are never removed.
        var stale = _checks.Values
            .Where(r => r.FinishedAt is { } f && DateTimeOffset.UtcNow - f > TimeSpan.FromHours(2))
            .OrderByDescending(r => r.FinishedAt)
            .Skip(KeptChecks)
            .ToList();
        foreach (var r in stale) _checks.TryRemove(r.Id, out _);
    }

    private async Task RunCheckAsync(CheckRun run)
    {
        var token = run.Cancel.Token;
        try
        {
            // The progress callback records the stage number, its label and the current message
            // together under Gate, because polls read these fields concurrently.
            var (result, plan) = await AnalyzeAsync(run.Options, run.Definition, run.FileName, run.File,
                (stage, label) => { lock (run.Gate) { run.Stage = stage; run.Stages[stage] = label; run.Message = label; } }, token);
            lock (run.Gate) { run.Result = result; run.Plan = plan; run.Status = "DONE"; run.Message = ""; }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            lock (run.Gate) { run.Status = "CANCELLED"; run.Message = "Đã hủy kiểm tra."; }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Master data check failed");
            lock (run.Gate)
            {
                run.Status = "FAILED";
                // Messages from ArgumentException and SapReadException are shown as they are. Any
                // other exception is flattened, translated and given a prefix.
                run.Message = ex is ArgumentException or SapReadException ? ex.Message
                    : "Không kiểm tra được file: " + SapErrorTranslator.Translate(Flatten(ex));
            }
        }
        finally
        {
            // FinishedAt is set for every outcome, and that timestamp is what makes the run
            // eligible for cleanup.
            lock (run.Gate) run.FinishedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Only the first character is upper-cased, using the current culture. An empty string is
    /// returned unchanged.
    /// </summary>
    private static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];

    /// <summary>
    /// Each SAP read runs only if a column on the first layout sheet needs it: a Price property, or
    /// a UoMs lookup.
    /// </summary>
    private static async Task ItemSettingsAsync(Plan plan, ISapReads reads, List<string> notes,
        CancellationToken cancellationToken)
    {
        // Số lẻ hiển thị của đơn giá.
        var mainColumns = plan.Layout[0].Columns;
        if (mainColumns.Any(c => c.Field.Row?.Property == "Price"))
        {
            // Any failure other than this token's cancellation is ignored, so PriceDecimals keeps
            // its previous value.
            try
            {
                var rows = (await reads.ReadAsync("MdPriceDecimals", new SapReadArgs(), cancellationToken)).Rows;
                // If no row comes back or the value is not an integer, PriceDecimals is left
                // unchanged.
                if (rows.Count > 0 && int.TryParse(
                        Convert.ToString(rows[0].GetValueOrDefault("PriceDecimals"), CultureInfo.InvariantCulture),
                        out var decimals))
                    plan.PriceDecimals = decimals;
            }
            // Khi hủy, OperationCanceledException đi tiếp lên hàm gọi.
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested) { }
        }

        // Đơn vị tính của từng nhóm đơn vị tính.
        if (mainColumns.Any(c => c.Field.Lookup == "UoMs"))
        {
            try
            {
                // The map is created before reading starts, so a failure partway through resets it
                // to null below instead of leaving a partial map.
                plan.GroupUnits = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                foreach (var row in (await reads.ReadAsync("MdUoMGroupUnits", new SapReadArgs(), cancellationToken)).Rows)
                {
                    // A missing group or unit becomes an empty string. Units are gathered into an
                    // ordinal set per group, so duplicate rows collapse.
                    var group = Convert.ToString(row.GetValueOrDefault("Group"), CultureInfo.InvariantCulture) ?? "";
                    if (!plan.GroupUnits.TryGetValue(group, out var units))
                        plan.GroupUnits[group] = units = new HashSet<string>(StringComparer.Ordinal);
                    units.Add(Convert.ToString(row.GetValueOrDefault("Unit"), CultureInfo.InvariantCulture) ?? "");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Null means the units are unknown, which differs from an empty map. The note
                // tells the user that SAP will check the units on write instead.
                plan.GroupUnits = null;
                notes.Add("Không đọc được đơn vị của từng nhóm đơn vị tính (cần kết nối DB hoặc DI API); SAP kiểm tra đơn vị thuộc nhóm khi ghi.");
            }
        }
    }

    private static DocumentIssue Warning(string field, string message) => new()
    {
        Severity = "warning",
        Field = field,
        Message = message,
        Source = "check"
    };

    /// <summary>
    /// Field falls back from the column path to the field argument, then to an empty string.
    /// Example: sheet "Items", row 7 and a column labelled "Price" give the prefix "Sheet Items,
    /// dòng 7, cột Price: ". With place false, the message is the problem text alone.
    /// </summary>
    private static DocumentIssue At(string severity, string sheet, int row, FileColumn? column, string problem,
        string? field = null, bool place = true) => new()
    {
        Severity = severity,
        Field = column?.Path ?? field ?? "",
        Sheet = sheet,
        Row = row,
        Message = place ? $"Sheet {sheet}, dòng {row}{(column == null ? "" : ", cột " + column.Label)}: {problem}" : problem,
        Source = "check"
    };

    /// <summary>
    /// Cell text is trimmed, so leading or trailing spaces never affect the comparisons in Map.
    /// </summary>
    private static string Text(object? value) => DocumentWorkbook.Display(value).Trim();

    /// <summary>
    /// Each result is a Mapped: a value, a clear flag, a message and further flags. The fourth
    /// argument is true only in the email case, where the text is kept alongside its message.
    /// </summary>
    private static Mapped Map(object? raw, FileColumn column, Plan plan,
        Dictionary<string, List<ListValue>> otherGroups, Dictionary<string, int> lengths, string context)
    {
        var field = column.Field;
        var noun = plan.Def.Noun;
        var text = Text(raw);

        // The clear marker is matched case-insensitively in either spelling, and it is refused in
        // add mode.
        if (text.Equals("#XOA", StringComparison.OrdinalIgnoreCase) || text.Equals("#XÓA", StringComparison.OrdinalIgnoreCase))
        {
            if (plan.Mode == "add")
                return new Mapped(null, false, "#XOA chỉ dùng khi sửa " + noun + " đã có. Để trống ô khi thêm mới.", false);
            // A field with ClearTo gets that replacement value instead of the clear flag.
            if (field.ClearTo != null) return new Mapped(field.ClearTo, false, null, false, true);
            // A date can be cleared only when writes go through Service Layer. Otherwise the cell
            // is refused with instructions.
            if (field.ClearsDate)
                // DI API không bỏ được ngày bằng ghi trống.
                return plan.ServiceLayerWrites
                    ? new Mapped(null, true, null, false)
                    : new Mapped(null, false, "công ty ghi qua DI API, mà DI API không bỏ được ngày này bằng file. Để trống ô (giữ nguyên), rồi bỏ ngày trong SAP.", false);
            // Any other field can be cleared only if it is Clearable and of Text or Lookup kind.
            if (field.Clearable && field.Kind is MasterKind.Text or MasterKind.Lookup)
                return new Mapped(null, true, null, false);
            return new Mapped(null, false, "cột này không xóa được bằng #XOA. Chọn hoặc ghi giá trị khác.", false);
        }

        switch (field.Kind)
        {
            case MasterKind.Text:
                // The limit is looked up by the field's property name. A field with no property or
                // no known limit passes.
                if (LengthError(text) is { } lengthError)
                    return new Mapped(null, false, lengthError, false);
                // The text is split on semicolons and commas, so each address is checked. A
                // mismatch gives a message but still keeps the text.
                if (field.Property is "EmailAddress" or "E_Mail" &&
                    text.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Any(e => !EmailPattern.IsMatch(e)))
                    return new Mapped(text, false,
                        $"\"{text}\" có vẻ không phải địa chỉ email. Vẫn ghi được; kiểm tra lại.", true);
                return new Mapped(text, false, null, false);

            case MasterKind.Number:
                // Cells that are already numeric skip text parsing. The "R" format keeps the full
                // double, so 1234.5 becomes "1234.5".
                if (raw is double or long or int)
                {
                    var typedValue = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                    return new Mapped(typedValue.ToString("R", CultureInfo.InvariantCulture), false, null, false);
                }
                // Text matching GroupedNumber is refused rather than guessed, because a separator
                // there could mean decimals or thousands.
                if (GroupedNumber.IsMatch(text))
                    return new Mapped(null, false,
                        $"\"{text}\" là chữ, không phải số: không biết là số lẻ hay số tròn nghìn. Gõ lại ô này dạng số (không kèm dấu chấm / phẩy phân cách nghìn).", false);
                // Parsing uses the invariant culture without thousands separators, so "12.5" is
                // accepted and "12,5" fails.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    return new Mapped(null, false, $"\"{text}\" không phải số. Chỉ nhập số, không kèm đơn vị; dấu chấm cho phần lẻ.", false);
                return new Mapped(number.ToString("R", CultureInfo.InvariantCulture), false, null, false);

            case MasterKind.Integer:
                // Only plain whole numbers pass, so "3.0" and "1,000" are rejected.
                if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                    return new Mapped(null, false, $"\"{text}\" không phải số nguyên.", false);
                return new Mapped(integer.ToString(CultureInfo.InvariantCulture), false, null, false);

            case MasterKind.Date:
                // Formats are tried in order: "2026-10-13" matches the first, "13/10/2026" the
                // second, and "3/4/2026" the third, read as 3 April. Output is always yyyy-MM-dd.
                foreach (var format in new[] { "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" })
                    if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                        return new Mapped(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), false, null, false);
                return new Mapped(null, false, $"\"{text}\" không phải ngày. Gõ dạng năm-tháng-ngày, ví dụ 2026-10-13, hoặc nhập ngày như bình thường trên Excel. Nhập xong ô phải hiện 2026-10-13; nếu hiện 13/10/2026 thì gõ lại.", false);

            case MasterKind.YesNo:
                // Only the listed spellings are accepted, so "YES" or "no." is rejected. Output is
                // always tYES or tNO.
                if (text is "Có" or "có" or "tYES" or "TRUE" or "True" or "true" or "Yes" or "yes" or "1" or "Y")
                    return new Mapped("tYES", false, null, false);
                if (text is "Không" or "không" or "FALSE" or "False" or "false" or "tNO" or "No" or "no" or "0" or "N")
                    return new Mapped("tNO", false, null, false);
                return new Mapped(null, false, $"\"{text}\" không hợp lệ. Chọn Yes hoặc No.", false);

            case MasterKind.Enum:
                // An option matches on its display text, its raw value or the code CodeOf
                // extracts, all compared case-insensitively. The first matching option wins.
                var typedCode = DocumentValueMapper.CodeOf(text, null);
                var option = field.Options?.FirstOrDefault(o =>
                    string.Equals(MasterDefinition.OptionText(o), text, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(o.Value, text, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(o.Value, typedCode, StringComparison.OrdinalIgnoreCase));
                return option == null
                    ? new Mapped(null, false, $"\"{text}\" không hợp lệ. Chọn một trong: {string.Join(", ", field.Options?.Select(MasterDefinition.OptionText) ?? [])}.", false)
                    : new Mapped(option.Value, false, null, false);
        }

        // The remaining kinds are lookups, resolved against lists read from SAP.
        var values = ValuesOf(field, column.Path, plan.Fields, plan.Lists);
        if (values == null)
        {
            // Danh mục không đọc được từ SAP: giữ mã đã ghi.
            var code = DocumentValueMapper.CodeOf(text, null);
            // Even without a list, an IntegerLookup cell must contain a numeric code.
            if (field.Kind == MasterKind.IntegerLookup && !long.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                return new Mapped(null, false, $"\"{text}\" không phải mã số. Danh mục của cột này không đọc được từ SAP nên phải ghi mã.", false);
            return new Mapped(code, false, null, false);
        }

        // For lookups listed in ContextLookups, only values whose Context equals this row's
        // context are candidates.
        bool byContext = field.Lookup is not null && plan.Def.ContextLookups.Contains(field.Lookup);
        var candidates = values.Where(v => !byContext || v.Context == context).ToList();
        // Matching order: the full list text first, then the code before " – ", then a unique
        // name.
        var picked = candidates.FirstOrDefault(v => string.Equals(ListText(v), text, StringComparison.OrdinalIgnoreCase));
        if (picked == null && text.Contains(" – ", StringComparison.Ordinal))
        {
            // CodeOf checks codes against every value, but the pick is made only from candidates,
            // so a code outside the context still finds no match here.
            var code = DocumentValueMapper.CodeOf(text, c => values.Any(v => v.Id.Equals(c, StringComparison.OrdinalIgnoreCase)));
            picked = candidates.FirstOrDefault(v => v.Id.Equals(code, StringComparison.OrdinalIgnoreCase));
        }
        if (picked == null)
        {
            // A name shared by several entries is refused, and the message lists their codes.
            var byName = candidates.Where(v => string.Equals(v.Name, text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count > 1)
                return new Mapped(null, false, $"tên \"{text}\" trùng ở nhiều mục (mã {string.Join(", ", byName.Select(v => v.Id))}). Chọn trong danh sách hoặc ghi mã.", false);
            picked = byName.FirstOrDefault();
        }

        if (picked == null)
        {
            var code = DocumentValueMapper.CodeOf(text, null);
            // A Groups value missing from this list is looked up in otherGroups, so the message
            // can say it belongs to the other partner type.
            if (field.Lookup == "Groups" &&
                otherGroups.GetValueOrDefault("Groups")?.FirstOrDefault(v => v.Id.Equals(code, StringComparison.OrdinalIgnoreCase)) is { } other)
                return new Mapped(null, false,
                    $"\"{ListText(other)}\" là nhóm của {(plan.Type.GroupType == "S" ? "khách hàng" : "nhà cung cấp")}. Bạn đang {Verb(plan.Mode)} {plan.Type.Noun}: chọn nhóm trong danh sách của ô.", false);
            // If the code exists but outside the row's context, the message names that context.
            if (context != null && byContext && values.Any(v => v.Id.Equals(code, StringComparison.OrdinalIgnoreCase)))
                return new Mapped(null, false, $"\"{text}\" không thuộc quốc gia {context} của dòng này.", false);
            return new Mapped(null, false, $"\"{text}\" không có trong SAP. Chọn trong danh sách của ô (ô tô cam là giá trị lạ), hoặc xem sheet {ReferenceSheet}.", false);
        }
        // An entry that is found but marked Inactive is rejected.
        if (picked.Inactive)
            return new Mapped(null, false, "\"" + ListText(picked) + "\" đang ngừng dùng trong SAP. Chọn giá trị khác.", false);
        return new Mapped(picked.Id, false, null, false);

        string? LengthError(string value) =>
            field.Property is { } property && lengths.TryGetValue(property, out var limit) && value.Length > limit
                ? $"dài {value.Length} ký tự, quá độ dài tối đa {limit} của cột này trong SAP."
                : null;
    }

    /// <summary>
    /// Any mode other than add or edit gets a generic verb.
    /// </summary>
    private static string Verb(string mode) => mode switch { "add" => "thêm", "edit" => "sửa", _ => "làm với" };

    /// <summary>
    /// When clearing, a date becomes JSON null and any other kind an empty string. Numbers are
    /// parsed back with the invariant culture, which matches the strings Map produces.
    /// </summary>
    private static JsonNode? Node(string? value, bool clear, MasterField field) => clear
        ? (field.Kind == MasterKind.Date ? null : JsonValue.Create(""))
        : value == null ? null
        : field.Kind switch
        {
            MasterKind.Number => JsonValue.Create(double.Parse(value, CultureInfo.InvariantCulture)),
            MasterKind.Integer or MasterKind.IntegerLookup => JsonValue.Create(long.Parse(value, CultureInfo.InvariantCulture)),
            _ => JsonValue.Create(value)
        };
}
