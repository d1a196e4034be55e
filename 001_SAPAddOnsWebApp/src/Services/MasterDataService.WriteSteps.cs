/*
 * Helpers for a write job that sends master-data rows to SAP through the Service Layer. The job's
 * rows and result fields are shared state guarded by job.Gate: ToResponse snapshots them for
 * status reads, FailPending settles rows left unfinished, and ConfirmRulesAsync annotates newly
 * created codes afterwards. VerifyAsync and ChangedSince re-read an object and return a reason not
 * to write it, while SendAsync performs the POST or PATCH and maps the reply to a row status using
 * ErrorText and Committed. LoginAsync returns the session id that SendAsync and LogoutAsync put in
 * the B1SESSION cookie.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Ghi dữ liệu danh mục từ file Excel vào SAP qua Service Layer.
/// Mỗi đối tượng là một POST hoặc PATCH riêng, và mỗi dòng giữ trạng thái
/// của riêng nó (tạo / sửa / giống hệt / lỗi / không xác định / đụng độ /
/// không gửi).
/// </summary>
public sealed partial class MasterDataService
{
    /// <summary>
    /// Builds the status snapshot while holding job.Gate, so the counts and the row list come from
    /// one consistent state. Rows are copied only when full is true; otherwise Rows is null.
    /// </summary>
    private static MasterJobResponse ToResponse(WriteJob job, bool full)
    {
        lock (job.Gate)
        {
            // Total counts only "add" and "edit" plan items, and "same" items are counted
            // separately. NewCodes lists add rows whose plan had an empty code, reporting the code
            // stored on the row. AddedRows groups added child rows by their text: three updated
            // edits that each added X give "3 X vừa thêm cho A, B, C", with "…" once there are
            // more than three distinct codes.
            return new MasterJobResponse
            {
                JobId = job.Id,
                Status = job.Status,
                Message = job.Message,
                StopRequested = job.StopRequested,
                Environment = job.Plan.Target.Environment,
                Company = job.Plan.Target.Name,
                CardType = job.Plan.Type.Code,
                Mode = job.Plan.Mode,
                FileName = job.Plan.FileName,
                Total = job.Rows.Count(r => r.Plan.Kind is "add" or "edit"),
                Processed = job.Rows.Count(r => MasterResultStatus.IsDone(r.Row.Status)),
                Created = Count("CREATED"),
                Updated = Count("UPDATED"),
                Failed = Count("FAILED"),
                Unknown = Count("UNKNOWN"),
                Conflict = Count("CONFLICT"),
                NotSent = Count("NOT_SENT"),
                Same = job.Rows.Count(r => r.Plan.Kind == "same"),
                NewCodes = job.Rows
                    .Where(r => r.Plan.Kind == "add" && r.Row.Status == "CREATED" && r.Plan.Code.Length == 0)
                    .Select(r => r.Row.Code).ToList(),
                AddedRows = job.Rows
                    .Where(r => r.Plan.Kind == "edit" && r.Row.Status == "UPDATED")
                    .SelectMany(r => r.Plan.AddedRows.Select(a => (Code: r.Plan.Code, Added: a)))
                    .GroupBy(x => x.Added)
                    .Select(g => $"{g.Count()} {g.Key} vừa thêm cho {string.Join(", ", g.Select(x => x.Code).Distinct().Take(3))}{(g.Select(x => x.Code).Distinct().Count() > 3 ? "…" : "")}")
                    .ToList(),
                UndoGaps = job.Rows.Where(r => r.Plan.Kind == "edit" && r.Row.Status == "UPDATED").Sum(r => r.Plan.UndoGaps),
                CompleteNote = job.CompleteNote,
                StartedAt = job.StartedAt,
                FinishedAt = job.FinishedAt,
                Rows = full ? job.Rows.Select(r => new MasterJobRow
                {
                    ImportId = r.Row.ImportId, RowNumber = r.Row.RowNumber, Kind = r.Row.Kind,
                    Code = r.Row.Code, Name = r.Row.Name, Scope = r.Row.Scope,
                    Status = r.Row.Status, Message = r.Row.Message, Detail = r.Row.Detail,
                }).ToList() : null,
            };
        }

        // Local helper that counts rows with exactly this status; it runs inside the lock because
        // the initializer calls it.
        int Count(string status) => job.Rows.Count(r => r.Row.Status == status);
    }

    /// <summary>
    /// A job expires when its finish time, or its start time if it has no finish time, is older
    /// than JobLifetime. Among expired jobs, the KeptJobs with the latest FinishedAt survive.
    /// Descending order puts null FinishedAt values last, so unfinished expired jobs are removed
    /// first. With KeptJobs = 2 and five expired jobs, three are removed.
    /// </summary>
    private void CleanupJobs()
    {
        var expired = _jobs.Values
            .Where(j => (j.FinishedAt ?? j.StartedAt) < DateTimeOffset.UtcNow - JobLifetime)
            .OrderByDescending(j => j.FinishedAt)
            .ToList()
            .Where((j, i) => i >= KeptJobs);
        foreach (var job in expired)
            _jobs.TryRemove(job.Id, out _);
    }

    private async Task ConfirmRulesAsync(WriteJob job, ISapReads reads)
    {
        List<MasterJobRow> created;
        // Takes the created rows under the lock because the awaited read below cannot run inside a
        // lock. Rows with an empty code are skipped.
        lock (job.Gate)
            created = job.Rows.Where(r => r.Plan.Kind == "add" && r.Row.Status == "CREATED" && r.Row.Code.Length > 0).Select(r => r.Row).ToList();
        if (created.Count == 0) return;
        HashSet<string> existing;
        try
        {
            // Reads every distribution rule line; codes are matched case-insensitively against the
            // created codes.
            var result = await reads.ReadAsync("MdDistributionRuleLines", new(), CancellationToken.None);
            existing = result.Rows.Select(r => Convert.ToString(r.GetValueOrDefault("Code"), CultureInfo.InvariantCulture) ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            // On a read failure the row messages and CompleteNote are left as they were, and only
            // a warning is logged.
            _logger.LogWarning("Distribution rules of new cost centers could not be read: {Reason}", SapReadQueries.Reason(exception));
            return;
        }
        // Re-locks because the rows in created are the same objects the job holds and reads in
        // ToResponse.
        lock (job.Gate)
        {
            int missing = 0;
            foreach (var row in created)
            {
                bool ok = existing.Contains(row.Code);
                if (!ok) missing++;
                row.Message = ok
                    ? "Đã thêm. SAP đã tạo quy tắc phân bổ " + row.Code + " cùng mã: chọn được ở cột Distr. Rule của chứng từ."
                    : "Đã thêm. Chưa thấy quy tắc phân bổ " + row.Code + " cùng mã trong SAP: kiểm tra trong SAP trước khi dùng ở chứng từ.";
            }
            // missing counts the created codes with no rule line of the same code; zero selects
            // the all-ready note.
            job.CompleteNote = missing == 0
                ? "Mỗi cost center vừa thêm có sẵn quy tắc phân bổ cùng mã: chọn được ngay ở cột Distr. Rule của chứng từ và bút toán."
                : $"{missing} cost center vừa thêm chưa thấy quy tắc phân bổ cùng mã trong SAP (xem cột Thông báo): kiểm tra trong SAP trước khi dùng ở chứng từ.";
        }
    }

    /// Đánh dấu mọi dòng còn chờ hoặc đang gửi: dòng đang gửi thành không
    /// xác định (SAP có thể đã ghi), dòng còn chờ thành lỗi với thông điệp
    /// nói rõ tại sao.
    private static void FailPending(WriteJob job, string message, string detail)
    {
        lock (job.Gate)
        {
            // PENDING rows become FAILED with the caller's message. SENDING rows become UNKNOWN
            // with a fixed message, so the message argument is ignored for them. Detail is
            // overwritten on both.
            foreach (var row in job.Rows.Where(r => r.Row.Status is "PENDING" or "SENDING"))
            {
                row.Row.Status = row.Row.Status == "SENDING" ? "UNKNOWN" : "FAILED";
                // The status was changed on the line above, so this test sees the new value.
                row.Row.Message = row.Row.Status == "UNKNOWN" ? "Không xác định được kết quả. Kiểm tra trong SAP trước khi tải lên lại." : message;
                row.Row.Detail = detail;
            }
        }
    }

    /// Đọc lại đối tượng MỚI NHẤT ngay trước khi gửi mục đó: nếu nó đã xuất
    /// hiện trong SAP thì không được tạo thêm; nếu là mục sửa mà đối tượng
    /// đã mất hoặc đã bị sửa sau lúc kiểm tra thì không ghi đè.
    private async Task<string?> VerifyAsync(PlanItem item, Plan plan, ISapReads reads)
    {
        // An empty code cannot be looked up, so the item passes with null, which means no reason
        // to skip.
        if (item.Code.Length == 0) return null;
        var noun = plan.Def.Noun;
        // Reads at most one object by its code, using the full field set and the plan's
        // collections and select list.
        var now = await reads.ReadMasterAsync(new MasterReadRequest(plan.Def.Entity, new() { Codes = [item.Code] }, MasterReadFields.Full, plan.ListCollections, 1, false, ServiceLayerSelect(plan.Def, plan.Layout)), CancellationToken.None);
        JsonElement current = now.Objects.FirstOrDefault();
        // For an add, any existing object blocks the write. This reason is the only one without a
        // leading '!'; both edit reasons below carry it.
        if (item.Kind == "add")
            return now.Objects.Count > 0
                ? $"Mã '{item.Code}' đã có trong SAP (có thể vừa được tạo sau lúc kiểm tra). Không ghi {noun} này."
                : null;
        if (now.Objects.Count == 0)
            return $"!Không còn thấy mã '{item.Code}' trong SAP. Không ghi {noun} này.";
        // Compares the live object with the Before values recorded at check time, not with the
        // target values.
        var changed = ChangedSince(item, plan, current, before: true);
        return changed.Count == 0
            ? null
            : $"!{Capital(noun)} đã được sửa trong SAP sau lúc kiểm tra ({string.Join(", ", changed.Take(3))}). Ứng dụng không ghi đè: lấy lại dữ liệu đang có của {noun} này, sửa lại rồi tải lên.";
    }

    /// Trả về nhãn các cột mà giá trị hiện tại trong SAP khác với giá trị
    /// trước (before) hoặc giá trị đích (after) của dòng. Dòng con không còn
    /// tìm thấy theo khoá cũng tính là đổi.
    private static List<string> ChangedSince(PlanItem item, Plan plan, JsonElement current, bool before)
    {
        var changed = new List<string>();
        foreach (var (key, expected) in before ? item.Before : item.After)
        {
            // A key without '|' names a header field. Otherwise it reads as sheet|key
            // values…|property. For example, "Lines|A|10|Qty" gives sheet "Lines", key values
            // ["A","10"] matched in order to sheet.KeyProperties, and property "Qty".
            var parts = key.Split('|');
            if (parts.Length == 1)
            {
                // The label comes from the first layout's column with this path; the service field
                // falls back to Def.MainField when no column matches.
                var header = plan.Layout[0].Columns.FirstOrDefault(c => c.Path == key);
                var serviceField = header?.Field ?? plan.Def.MainField(key);
                var sv = MasterDataService.SapValue(plan.Def, current, plan.Def.Main, serviceField, current);
                if (!MasterDataService.Same(sv, expected, expected is null, serviceField))
                    changed.Add(header?.Label ?? key);
            }
            else
            {
                var sheet = plan.Def.SheetOf(parts[0]);
                var keyValues = parts[1..^1];
                var property = parts[^1];
                var field = sheet.Fields.First(f => f.Property == property);
                JsonElement? now = null;
                // Picks the first element of the collection whose every key property matches. A
                // missing collection or no match leaves now null, which counts as changed.
                if (current.TryGetProperty(sheet.Collection, out var collection) && collection.ValueKind == JsonValueKind.Array)
                    foreach (var candidate in collection.EnumerateArray())
                        if (sheet.KeyProperties.Select((k, i) => (k, i)).All(p => MasterDataService.SameKey(MasterDataService.SapValue(plan.Def, candidate, sheet, sheet.Fields.First(f => f.Property == p.k), current), keyValues[p.i], sheet.Fields.First(f => f.Property == p.k))))
                        { now = candidate; break; }
                if (now is null || !MasterDataService.Same(MasterDataService.SapValue(plan.Def, now.Value, sheet, field, current), expected, expected is null, field))
                    changed.Add($"{sheet.Name}: {field.Label}");
            }
        }
        return changed;
    }

    /// Gửi một đối tượng (POST hoặc PATCH) và phân loại kết quả. HTTP 408,
    /// 5xx (trừ 503), lỗi đã ghi (committed) hoặc không nhận được phản hồi
    /// được coi là không xác định, vì SAP có thể đã ghi.
    private static async Task<Outcome> SendAsync(HttpClient client, string session, string environment, HttpMethod method, string endpoint, string payload, MasterDefinition definition)
    {
        var noun = definition.Noun;
        try
        {
            // Every request carries the environment header, the session cookie and Vietnamese as
            // the language for SAP messages.
            using var message = new HttpRequestMessage(method, endpoint) { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            message.Headers.Add("environment", environment);
            message.Headers.Add("Cookie", "B1SESSION=" + session);
            message.Headers.Add("Accept-Language", "vi");
            using var response = await client.SendAsync(message);
            var body = await response.Content.ReadAsStringAsync();
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                // A successful request that is not a POST is taken to be the PATCH and returns no
                // key.
                if (method != HttpMethod.Post)
                    return new("UPDATED", "", "Đã sửa.", "");
                var key = "";
                // For a POST, the new key is read from KeyProperty in the reply. An empty or
                // unparsable body still yields CREATED, but with an empty key.
                try
                {
                    using var created = JsonDocument.Parse(body.Length > 0 ? body : "{}");
                    if (created.RootElement.TryGetProperty(definition.KeyProperty, out var value))
                        key = value.GetString() ?? "";
                }
                catch (JsonException)
                {
                }
                return new("CREATED", key, "Đã thêm.", "");
            }
            var errorText = ErrorText(body, status, method, endpoint);
            // A committed flag in the error body overrides the HTTP status, because SAP has
            // already written the data.
            if (Committed(body))
                return new("UNKNOWN", "",
                    $"SAP đã ghi nhưng không đọc được kết quả. Kiểm tra trong SAP, không tải lên lại {noun} này.", errorText);
            // Status 0, 408 and 5xx codes other than 503 give UNKNOWN. For example, 504 is
            // UNKNOWN, while 503 or 400 is FAILED.
            if (status == 0 || status == 408 || status >= 500 && status != 503)
                return new("UNKNOWN", "",
                    $"Không xác định được kết quả: {SapErrorTranslator.Translate(errorText)} Có thể SAP đã ghi; kiểm tra trước khi tải lên lại.", errorText);
            return new("FAILED", "", SapErrorTranslator.Translate(errorText), errorText);
        }
        catch (SapTransport.RequestNotSentException exception)
        {
            // This exception means the request never reached SAP, so the row is safe to mark
            // FAILED rather than UNKNOWN.
            return new("FAILED", "", $"Chưa gửi {noun} này tới SAP vì kết nối DI API đã dừng sau một thao tác chưa xác định kết quả. Tải lên lại sau khi kiểm tra SAP.", exception.Message);
        }
        catch (Exception exception)
        {
            // Any other exception, such as a timeout or dropped connection, leaves the outcome
            // open.
            return new("UNKNOWN", "", $"Không nhận được phản hồi từ SAP (mất kết nối hoặc quá thời gian). Có thể SAP đã ghi; kiểm tra trước khi tải lên lại.", Flatten(exception));
        }
    }

    private static bool Committed(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Returns true only for a JSON body where error.committed is the literal true. Empty
            // or non-JSON bodies fail to parse and give false.
            return document.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("committed", out var committed) && committed.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string ErrorText(string body, int status, HttpMethod method, string endpoint)
    {
        var text = "";
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                if (error.TryGetProperty("message", out var message))
                    text = message.ValueKind == JsonValueKind.String ? message.GetString() ?? "" : message.TryGetProperty("value", out var value) ? value.GetString() ?? "" : message.ToString();
                if (error.TryGetProperty("code", out var code))
                    text = $"SAP {code}: {text}";
            }
        }
        catch (JsonException)
        {
        }
        if (string.IsNullOrWhiteSpace(text))
            text = string.IsNullOrWhiteSpace(body) ? "SAP không trả nội dung lỗi." : body[..Math.Min(body.Length, 1500)];
        // Cutting at '(' drops the key segment, so "BusinessPartners('C1')" is reported as "PATCH
        // BusinessPartners — HTTP 400: …".
        return $"{method.Method} {endpoint.Split('(')[0]} — HTTP {status}: {text}";
    }

    /// <summary>
    /// Posts to the relative path "Login", so the client must carry the Service Layer base address.
    /// A non-success status throws with the formatted SAP error.
    /// </summary>
    private static async Task<string> LoginAsync(HttpClient client, string user, string password, string company, string environment)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "Login")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { CompanyDB = company, UserName = user, Password = password }), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("environment", environment);
        using var response = await client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorText(body, (int)response.StatusCode, HttpMethod.Post, "Login"));
        using var document = JsonDocument.Parse(body);
        // A reply without SessionId yields an empty session string rather than an error.
        return document.RootElement.TryGetProperty("SessionId", out var session) ? session.GetString() ?? "" : "";
    }

    private static async Task LogoutAsync(HttpClient client, string session, string environment)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "Logout");
        request.Headers.Add("environment", environment);
        request.Headers.Add("Cookie", "B1SESSION=" + session);
        // The response status is not checked, so a failed logout is silent; exceptions from the
        // send itself still reach the caller.
        using var response = await client.SendAsync(request);
    }
}
