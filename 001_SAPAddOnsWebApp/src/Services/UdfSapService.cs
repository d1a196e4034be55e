/*
 * Adds, updates or deletes one user-defined field, or adds one user table, at each company row the
 * request marks as selected, using SAP Service Layer over HTTP. ExecuteAsync checks the whole
 * request once and refuses it before any company is contacted. It then hands each company to
 * ForTargetAsync, which opens a fresh client, logs in and runs a per-company delegate built on
 * SendAsync and GetFieldAsync. When a call fails without a clear answer, Unknown flags it and
 * SettleAsync reads SAP back to decide the row's outcome; Summarize then counts the rows.
 * UdfSapCompanySession keeps one login open across calls and logs in again once when the session
 * has expired.
 */
namespace SAP_AddOns_WebApp.Services;

using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

using SAP_AddOns_WebApp.Models;

/// <summary>
/// Adds, updates or deletes a user-defined field, or adds a user table, through the Service Layer at every
/// company ticked in the grid. Each company gets its own login and its own call. When the answer to a call
/// is lost, SAP is read back before the row reports the outcome.
/// </summary>
public sealed class UdfSapService
{
    /// <summary>
    /// Resolves each target row's Service Layer account and builds the HttpClient for that row's
    /// server; ForTargetAsync and CreateCompanySessionAsync both use it for every company.
    /// </summary>
    private readonly DbConfigurationService _configurations;

    public UdfSapService(DbConfigurationService configurations)
    {
        this._configurations = configurations;
    }

    /// <summary>
    /// Refuses the whole request through Refuse before any company is contacted, so an early return
    /// carries a message and no result rows. Otherwise it returns exactly one result row per
    /// selected target, in grid order. Every checked request ends in Summarize. The targets run one
    /// after another, not in parallel, and each SAP call is given CancellationToken.None.
    /// </summary>
    public async Task<UdfSapExecutionResponse> ExecuteAsync(UdfSapExecutionRequest request, CancellationToken cancellationToken)
    {
        var response = new UdfSapExecutionResponse();
        // Only ticked rows take part. An empty selection is refused on the next check, so
        // Summarize never runs with zero rows.
        var chosen = request.Targets.Where(x => x.Selected).ToList();
        // Lower-cased so "Add", "ADD" and " add " all match the checks below.
        var operation = request.Operation.Trim().ToLowerInvariant();
        // True only for the scope text "New Table", in any letter case; any other scope follows
        // the field path further down.
        var newTable = IsNewTable(request.TableScope);

        if (chosen.Count == 0)
        {
            return Refuse(response, "Chưa chọn công ty nào: tick ít nhất một công ty ở bảng công ty.");
        }

        // A company selected twice (the same server and schema on two rows) would be acted on twice.
        var duplicate = chosen.GroupBy(t => (UdfCompanyService.NormalizeHost(t.HOST) + "|" + t.Name).ToUpperInvariant())
                              .FirstOrDefault(g => g.Count() > 1);
        // The grouping key is the host after UdfCompanyService.NormalizeHost, then "|", then the
        // schema name, all upper-cased. Rows "srv"/"db1" and "SRV"/"DB1" therefore collide. Only
        // the first repeated group is named in the message.
        if (duplicate is not null)
        {
            return Refuse(response, $"Công ty {duplicate.First().Name} được chọn hai lần (cùng server, cùng schema). Mỗi công ty chọn một cách ghi.");
        }

        // Checked after the selection and duplicate checks, so an empty selection is reported
        // before a bad operation.
        if (operation is not "add" and not "update" and not "delete")
        {
            return Refuse(response, "Thao tác không hợp lệ: chọn Add, Update hoặc Delete.");
        }

        if (newTable)
        {
            // The user may type the table with or without a leading "@": "@MY_TBL" and "MY_TBL"
            // both become "MY_TBL". The "@" is added back only in the summary label.
            var tableName = request.TableName.Trim().TrimStart('@');
            // Matched against TableTypes. A null result means the typed type matches none of them
            // and is refused further down.
            var tableType = UdfRules.Canonical(request.FieldType, TableTypes);

            // A New Table can only be added here.
            if (operation != "add")
            {
                return Refuse(response, "Bảng mới (New Table) chỉ thêm được, không sửa / xóa ở màn này.");
            }

            // Checked before the type: a wrong name is the more basic refusal, and the user should not
            // have to pick the table type twice to learn it.
            if (tableName.Length == 0 || !tableName.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            {
                return Refuse(response, "Tên bảng mới chỉ gồm chữ không dấu, số, dấu gạch dưới (không cần \"@\").");
            }

            // SAP takes at most 19 characters for a table name.
            if (tableName.Length > 19)
            {
                return Refuse(response, $"Tên bảng mới \"{tableName}\" dài {tableName.Length} ký tự; SAP nhận tối đa 19 ký tự.");
            }

            // The table's description comes from the field name box and must not be empty.
            if (request.FieldName.Trim().Length == 0)
            {
                return Refuse(response, "Thiếu mô tả bảng (Table Description).");
            }

            if (tableType is null)
            {
                return Refuse(response, $"Loại bảng \"{request.FieldType}\" không có trong SAP.");
            }

            // Built once and sent unchanged to every selected company. The field name box supplies
            // the description, trimmed in the same way as in the check above.
            var payload = JsonSerializer.Serialize(new { TableName = tableName, TableDescription = request.FieldName.Trim(), TableType = tableType }, JsonOptions);

            foreach (var target in chosen)
            {
                // Each company gets one POST to UserTablesMD with no read-back: a lost answer
                // shows the SendAsync error text through Finish. A login failure still yields a
                // row through ForTargetAsync.
                response.Results.Add(await ForTargetAsync(target, request, async (client, cookie, result) =>
                                     Finish(await SendAsync(client, cookie, "UserTablesMD", HttpMethod.Post, payload, target.Environment, ProjectCode(request, target), CancellationToken.None, result),
                                            $"Đã thêm bảng @{tableName}")));
            }

            return Summarize(response, operation, "@" + tableName);
        }

        // From here on the request is a field request on an existing table. The table and alias
        // are normalized by UdfRules, and every later check and call uses these normalized forms.
        var table = UdfRules.Table(request.TableScope, request.TableName);
        var alias = UdfRules.Alias(request.FieldName);
        // When UdfRules finds no canonical spelling, the raw text is kept, so UdfRules.Problems
        // can still name it for an add.
        var type = UdfRules.Canonical(request.FieldType, UdfRules.Types) ?? request.FieldType;
        // A blank subtype becomes "st_None". It is then matched against the subtypes of every
        // type, not only those of the chosen type.
        var subType = UdfRules.Canonical(string.IsNullOrWhiteSpace(request.FieldSubType) ? "st_None" : request.FieldSubType,
                                         UdfRules.SubTypesOf.Values.SelectMany(v => v)) ?? request.FieldSubType;
        // Rows with a blank value are dropped. Values and descriptions are trimmed, and a null
        // description becomes "". The same list feeds the add payload and the update comparison.
        var values = request.ValidValues.Where(v => !string.IsNullOrWhiteSpace(v.Value))
                                        .Select(v => (v.Value.Trim(), (v.Description ?? "").Trim()))
                                        .ToList();

        if (alias.Length == 0)
        {
            return Refuse(response, "Thiếu tên field.");
        }

        // Stripping "@" first means a table typed as only "@" counts as missing.
        if (table.TrimStart('@').Length == 0)
        {
            return Refuse(response, "Thiếu tên bảng.");
        }

        // A new field is checked in full before anything is sent to any company.
        if (operation == "add")
        {
            // Only an add is checked in full. Update and delete act on a field that must already
            // exist at each company, so their checks run per company later.
            var problems = UdfRules.Problems(table, alias, request.FieldDescription, type, subType, request.FieldLength, request.DefaultValue, values, request.LinkTable, linkedUdo: "");

            if (problems.Count > 0)
            {
                return Refuse(response, "Chưa gửi gì vào SAP. Sửa lại: " + string.Join(" ", problems.Select(Capitalize)));
            }
        }

        // The confirmation goes through the same UdfRules.Alias normalization and is compared
        // without regard to case. Typing "u_code" or "CODE" therefore confirms deletion of U_CODE
        // if Alias strips the prefix the same way for both.
        if (operation == "delete" && !UdfRules.Alias(request.ConfirmFieldName).Equals(alias, StringComparison.OrdinalIgnoreCase))
        {
            return Refuse(response, $"Xóa U_{alias} cần gõ lại đúng tên field để xác nhận. Chưa xóa gì.");
        }

        // For example, alias "CODE" on table "@MYTBL" gives "U_CODE (@MYTBL)". Summarize and the
        // row outcomes use this label.
        var fieldLabel = $"U_{alias} ({table})";

        foreach (var target in chosen)
        {
            // Resolved per row, because a row without a request-level project code falls back to
            // its own PRJ.
            var projectCode = ProjectCode(request, target);

            response.Results.Add(await ForTargetAsync(target, request, async (client, cookie, result) =>
            {
                if (operation == "add")
                {
                    // No mandatory flag is sent: the default null leaves "Mandatory" out of the
                    // payload.
                    var payload = BuildFieldPayload(request, table, alias, type, subType, values, linkedUdo: "");
                    var added = await SendAsync(client, cookie, "UserFieldsMD", HttpMethod.Post, payload, target.Environment, projectCode, CancellationToken.None, result);

                    // An answer from the server settles the row; only a lost answer or a server failure
                    // needs reading back.
                    if (!Unknown(added))
                    {
                        return Finish(added, "Đã thêm " + fieldLabel);
                    }

                    // exists: true because after a lost answer to an add, finding the field on SAP
                    // means the add went through.
                    return await SettleAsync(client, cookie, table, alias, target, projectCode, added, exists: true, done: "Đã thêm " + fieldLabel);
                }

                // Update and delete need the field's FieldID first. If this lookup throws,
                // ForTargetAsync's outer catch marks the row as undetermined.
                var current = await GetFieldAsync(client, cookie, table, alias, target.Environment, projectCode, CancellationToken.None);

                // Only a lookup that succeeded and matched nothing reaches here: the field is
                // missing at this company, so the row is an error and nothing is sent.
                if (current is null)
                {
                    result.Success = false;
                    result.Endpoint = "UserFieldsMD";
                    result.Error = $"Không có field U_{alias} ở bảng {table} của công ty này.";
                    result.Outcome = "Lỗi: " + result.Error;
                    return result;
                }

                // Addresses the field by its key. For example, table "@MYTBL" with FieldID 3 gives
                // UserFieldsMD(TableName='@MYTBL',FieldID=3). A quote in the table name is doubled
                // by EscapeOData.
                var endpoint = $"UserFieldsMD(TableName='{EscapeOData(table)}',FieldID={current.Value.FieldId})";

                if (operation == "delete")
                {
                    // DELETE carries no body; SendAsync drops the empty payload for this method.
                    var deleted = await SendAsync(client, cookie, endpoint, HttpMethod.Delete, "", target.Environment, projectCode, CancellationToken.None, result);

                    if (!Unknown(deleted))
                    {
                        return Finish(deleted, "Đã xóa " + fieldLabel);
                    }

                    // exists: false because after a lost answer to a delete, a field that is no
                    // longer there means the delete went through.
                    return await SettleAsync(client, cookie, table, alias, target, projectCode, deleted, exists: false, done: "Đã xóa " + fieldLabel);
                }

                // Update sends only what the form holds and what differs from SAP; a smaller length is
                // refused rather than sent.
                var (patch, notes, refusal) = UpdatePayload(request, current.Value.Properties, type, subType, values);

                // A refusal at one company sends nothing there, while other companies still run,
                // since their current values may differ.
                if (refusal is not null)
                {
                    result.Success = false;
                    result.Endpoint = endpoint;
                    result.Error = refusal;
                    result.Outcome = "Lỗi: " + refusal;
                    return result;
                }

                // Nothing differs, so no PATCH is sent and the row counts as a success. Notes
                // about an unchangeable type or subtype are still shown.
                if (patch.Count == 0)
                {
                    result.Success = true;
                    result.Endpoint = endpoint;
                    result.Outcome = "Không đổi: " + fieldLabel + " đã giống form" + (notes.Count > 0 ? ". " + string.Join(" ", notes) : ".");
                    return result;
                }

                var updated = await SendAsync(client, cookie, endpoint, HttpMethod.Patch, JsonSerializer.Serialize(patch, JsonOptions),
                                              target.Environment, projectCode, CancellationToken.None, result);

                // The label lists the changed properties in Word form, in the order they were
                // added to the patch.
                result = Finish(updated, $"Đã sửa {fieldLabel} ({string.Join(", ", patch.Keys.Select(Word))})");

                // Notes are appended only to a success, so an error outcome keeps just the SAP
                // error.
                if (result.Success && notes.Count > 0)
                {
                    result.Outcome += ". " + string.Join(" ", notes);
                }

                // A lost answer leaves the update unknown.
                if (Unknown(updated))
                {
                    result.Outcome = "Chưa xác định: mất phản hồi từ SAP khi sửa. Mở field trong SAP để xem đã đổi chưa.";
                }

                return result;
            }));
        }

        return Summarize(response, operation, fieldLabel);
    }

    /// <summary>
    /// Sets the failure and its message on the shared response and returns it, so each check in
    /// ExecuteAsync can end with a single return.
    /// </summary>
    private static UdfSapExecutionResponse Refuse(UdfSapExecutionResponse response, string message)
    {
        response.Success = false;
        response.Message = message;
        return response;
    }

    /// <summary>
    /// Upper-cases only the first character, using the current culture, so that each problem from
    /// UdfRules.Problems starts like a sentence once they are joined.
    /// </summary>
    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text[1..];

    /// <summary>The project code from the request wins; otherwise the row's own project code is used.</summary>
    private static string? ProjectCode(UdfSapExecutionRequest request, UdfSapTargetRow target) => string.IsNullOrWhiteSpace(request.ProjectCode) ? target.PRJ : request.ProjectCode;

    /// <summary>Logs in to one company and runs the company call. A failed login sent nothing; a failure
    /// after the login leaves the outcome unknown.</summary>
    private async Task<UdfSapTargetResult> ForTargetAsync(UdfSapTargetRow target, UdfSapExecutionRequest request,
                                                           Func<HttpClient, string, UdfSapTargetResult, Task<UdfSapTargetResult>> work)
    {
        // The row starts with the target's identity, so even a row that fails before any call
        // names its company.
        var result = new UdfSapTargetResult { Environment = target.Environment, HOST = target.HOST, Name = target.Name };
        HttpClient? client = null;

        try
        {
            // Resolved before the client is created. A failure here or in CreateSapClient falls to
            // the outer catch, not to the login catch.
            var service = this._configurations.ResolveServiceLayer(target);
            client = this._configurations.CreateSapClient(target);

            string cookie;
            try
            {
                // The login runs in its own try so that its failure can be told apart: nothing was
                // sent at this company yet, so the row is a plain error that is safe to rerun.
                cookie = await LoginAsync(client, service.UserName, service.Password, target.Name, target.Environment, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Login failed, so nothing reached SAP at this company.
                result.Success = false;
                result.Error = ex.Message;
                result.Outcome = "Lỗi: không đăng nhập được SAP của công ty này, chưa gửi gì. " + ex.Message;
                return result;
            }

            // Anything the delegate throws, such as a GetFieldAsync failure or a rethrown
            // SapTransport.RequestNotSentException, lands in the outer catch and is reported as
            // undetermined.
            return await work(client, cookie, result);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = ex.Message;
            result.Outcome = "Chưa xác định: mất kết nối với SAP giữa chừng. Kiểm tra trong SAP trước khi chạy lại. " + ex.Message;
            return result;
        }
        finally
        {
            // Each company's client lives only for this one call, so its session cookie never
            // reaches another company.
            client?.Dispose();
        }
    }

    /// <summary>Sets the row's outcome from the call's success or error.</summary>
    private static UdfSapTargetResult Finish(UdfSapTargetResult result, string done)
    {
        // On failure the outcome reuses the error text that SendAsync put on the row.
        result.Outcome = result.Success ? done : "Lỗi: " + result.Error;
        return result;
    }

    /// <summary>True when the call failed without a clear answer: no response, a timeout, or a server
    /// failure other than 503.</summary>
    private static bool Unknown(UdfSapTargetResult result) => !result.Success
                                                              && (result.StatusCode == 0 || result.StatusCode == 408
                                                                  || result.StatusCode >= 500 && result.StatusCode != 503);

    /// <summary>Reads what SAP holds after a lost response and sets the row's outcome. If the read fails
    /// too, the row says to check in SAP.</summary>
    private static async Task<UdfSapTargetResult> SettleAsync(HttpClient client, string cookie, string table, string alias,
                                                              UdfSapTargetRow target, string? projectCode, UdfSapTargetResult result, bool exists, string done)
    {
        try
        {
            // Reads the field with the same session. A failure of this read goes to the catch
            // below, and the row then keeps Success false.
            var current = await GetFieldAsync(client, cookie, table, alias, target.Environment, projectCode, CancellationToken.None);

            // Adding: SAP holds the field → the call did the job. Deleting: SAP holds nothing → likewise.
            if ((current is not null) == exists)
            {
                result.Success = true;
                result.Outcome = done + " (xác nhận lại bằng cách đọc SAP sau khi mất phản hồi)";
            }
            else
            {
                // Success stays false, and the original SendAsync error is kept in front of the
                // read-back note.
                result.Outcome = "Lỗi: " + result.Error + " (đọc lại SAP: chưa có thay đổi, có thể chạy lại)";
            }
        }
        catch (Exception ex)
        {
            result.Outcome = "Chưa xác định: mất phản hồi từ SAP và không đọc lại được. Kiểm tra trong SAP trước khi chạy lại. " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Counts rows by Success and by the undetermined prefix; whatever remains counts as an error.
    /// For example, 5 rows with 3 successes and 1 undetermined give "xong 3/5 công ty, 1 … , 1 …".
    /// The response succeeds only when every row succeeded.
    /// </summary>
    private static UdfSapExecutionResponse Summarize(UdfSapExecutionResponse response, string operation, string what)
    {
        var ok = response.Results.Count(r => r.Success);
        var unknown = response.Results.Count(r => r.Outcome.StartsWith("Chưa xác định", StringComparison.Ordinal));
        response.Success = ok == response.Results.Count;
        // Any operation other than add or update is worded as a delete; ExecuteAsync only reaches
        // here with one of the three.
        var verb = operation switch { "add" => "Thêm", "update" => "Sửa", _ => "Xóa" };
        response.Message = $"{verb} {what}: xong {ok}/{response.Results.Count} công ty"
            + (unknown > 0 ? $", {unknown} chưa xác định (kiểm tra trong SAP)" : "")
            + (response.Results.Count - ok - unknown > 0 ? $", {response.Results.Count - ok - unknown} lỗi (xem cột Kết quả)" : "")
            + ".";
        return response;
    }

    /// <summary>
    /// What an Update may change: only what the form holds and what differs from SAP. Notes name what the
    /// form could not change; a refusal names why the update is not sent.
    /// </summary>
    internal static (Dictionary<string, object?> Patch, List<string> Notes, string? Refusal) UpdatePayload(
        UdfSapExecutionRequest request, JsonElement current, string type, string subType, List<(string Value, string Description)> values)
    {
        var patch = new Dictionary<string, object?>(StringComparer.Ordinal);
        var notes = new List<string>();

        // Reads one property of the current record as text. A missing property or a JSON null
        // reads as "", so the comparisons below treat them the same.
        string Current(string name) => current.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : "";

        // The operators group as (type given and different) or (subtype different and given). A
        // blank form value never raises the note, and neither Type nor SubType is ever put in the
        // patch.
        if (!string.IsNullOrWhiteSpace(request.FieldType) && !type.Equals(Current("Type"), StringComparison.OrdinalIgnoreCase)
            || !subType.Equals(Current("SubType"), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(request.FieldSubType))
        {
            notes.Add($"Kiểu / sub type không đổi được (SAP giữ {Current("Type")} / {Current("SubType")}).");
        }

        var description = request.FieldDescription.Trim();

        // A blank description leaves SAP's description as it is rather than clearing it. The
        // 80-character limit is checked only when the description would change.
        if (!string.IsNullOrEmpty(description) && description != Current("Description"))
        {
            if (description.Length > 80)
            {
                return (patch, notes, "mô tả dài quá 80 ký tự.");
            }

            patch["Description"] = description;
        }

        // EditSize is preferred over Size. When neither parses, the size reads as 0, so any
        // positive length counts as a change.
        var size = int.TryParse(Current("EditSize"), out var editSize) ? editSize : int.TryParse(Current("Size"), out var parsed) ? parsed : 0;

        // A field of a sized type can only grow, up to the type's maximum.
        if (UdfRules.MaxSize.TryGetValue(Current("Type"), out var maximum) && request.FieldLength > 0 && request.FieldLength != size)
        {
            if (request.FieldLength < size)
            {
                return (patch, notes, $"SAP không cho giảm độ dài field (hiện tại {size}). Để độ dài {size} hoặc lớn hơn.");
            }

            if (request.FieldLength > maximum)
            {
                return (patch, notes, $"độ dài {request.FieldLength} vượt mức SAP cho kiểu {Current("Type")} (tối đa {maximum}).");
            }

            patch["Size"] = request.FieldLength;
            patch["EditSize"] = request.FieldLength;
        }

        // The values already on SAP form a set compared without regard to case. A record without a
        // ValidValuesMD array gives an empty set.
        var existing = current.TryGetProperty("ValidValuesMD", out var validValues) && validValues.ValueKind == JsonValueKind.Array
                           ? validValues.EnumerateArray().Select(v => v.TryGetProperty("Value", out var value) ? value.ToString() : "")
                                        .ToHashSet(StringComparer.OrdinalIgnoreCase)
                           : new HashSet<string>();
        // Only new values are sent. Values already on SAP are never removed or renamed by an
        // update, and their descriptions are not changed.
        var fresh = values.Where(v => !existing.Contains(v.Value)).ToList();

        // A value already on SAP is skipped, not duplicated.
        if (fresh.Count > 0)
        {
            patch["ValidValuesMD"] = fresh.Select(v => new { Value = v.Value, Description = v.Description }).ToArray();
        }

        var defaultValue = request.DefaultValue.Trim();

        // A blank default leaves SAP's default as it is.
        if (!string.IsNullOrEmpty(defaultValue) && defaultValue != Current("DefaultValue"))
        {
            // When the field has valid values, whether on SAP or about to be added, the default
            // must be one of them, compared without regard to case. For example, with existing
            // values {"A","B"}, the default "a" passes and "C" is refused. A field with no valid
            // values accepts any default.
            if ((existing.Count > 0 || fresh.Count > 0) && !existing.Contains(defaultValue)
                && !fresh.Any(v => v.Value.Equals(defaultValue, StringComparison.OrdinalIgnoreCase)))
            {
                return (patch, notes, $"giá trị mặc định \"{defaultValue}\" không nằm trong các giá trị hợp lệ của field.");
            }

            patch["DefaultValue"] = defaultValue;
        }

        var link = request.LinkTable.Trim();

        // A blank link leaves SAP's linked table as it is; the update never clears it.
        if (!string.IsNullOrEmpty(link) && link != Current("LinkedTable"))
        {
            patch["LinkedTable"] = link;
        }

        // The patch is returned on refusal too, partly filled, but ExecuteAsync checks the refusal
        // first and never sends that patch.
        return (patch, notes, null);
    }

    /// <summary>
    /// Maps patch keys to the words shown in the update outcome; an unknown key is shown as it is.
    /// </summary>
    private static string Word(string property) => property switch
    {
        "Description" => "mô tả",
        "Size" => "độ dài",
        "EditSize" => "độ dài",
        "ValidValuesMD" => "giá trị hợp lệ",
        "DefaultValue" => "giá trị mặc định",
        "LinkedTable" => "bảng liên kết",
        _ => property
    };

    /// <summary>Logs in to one company with its Service Layer account and returns the session. The caller
    /// disposes it.</summary>
    public async Task<UdfSapCompanySession> CreateCompanySessionAsync(UdfSapTargetRow target, string serviceUser,
        string servicePassword, string? projectCode, CancellationToken cancellationToken)
    {
        // The account comes from the configuration for this target; the serviceUser and
        // servicePassword parameters are not passed on to the session.
        var service = this._configurations.ResolveServiceLayer(target);
        // Same precedence as ProjectCode: a non-blank argument wins over the row's PRJ.
        var code = string.IsNullOrWhiteSpace(projectCode) ? target.PRJ : projectCode;
        var client = this._configurations.CreateSapClient(target);
        var session = new UdfSapCompanySession(client, target, service.UserName, service.Password, code);

        try
        {
            // On a login failure the session, and with it the client, is disposed before the
            // exception is rethrown, so the caller only has to dispose a session it actually
            // received.
            await session.LoginAsync(cancellationToken);
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Compares the scope text without regard to case; only the exact phrase "New Table" counts.
    /// </summary>
    private static bool IsNewTable(string tableScope) => tableScope.Equals("New Table", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Logs in with POST /Login for the company database and puts the session cookie on the client.
    /// </summary>
    private static async Task<string> LoginAsync(HttpClient client, string user, string password, string companyDbName, string environment, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(new { CompanyDB = companyDbName, Password = password, UserName = user }, JsonOptions);
        using var request = new HttpRequestMessage(HttpMethod.Post, "Login") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
        // Every Service Layer call here carries the target's environment header and asks for
        // Vietnamese messages.
        request.Headers.Add("environment", environment);
        request.Headers.Add("Accept-Language", "vi");

        using var response = await client.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // The thrown message includes the "HTTP nnn" status text. That is not what
        // UdfSapCompanySession's string check looks at, because a failed login is not retried.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Không đăng nhập được SAP công ty {companyDbName} ({client.BaseAddress}, HTTP {(int)response.StatusCode})."
                + $" Service Layer dùng user SAP đang đăng nhập ứng dụng: user này phải có ở công ty {companyDbName};"
                + " DI API đăng nhập riêng dùng user / mật khẩu ở Setting → Kết nối công ty SAP."
                + $" {SapError(body, response.ReasonPhrase ?? "")}");
        }

        // The session id is read from the JSON body. A body that is not JSON, or that lacks a
        // string SessionId, yields "" and the throw below.
        var sessionId = TryGetJsonValue(body, "SessionId");

        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new InvalidOperationException(
                $"SAP công ty {companyDbName} ({client.BaseAddress}) đăng nhập không trả về phiên làm việc. {NormalizeErrorBody(body)}");
        }

        // Removed before adding so that a second login on the same client replaces the B1SESSION
        // cookie instead of adding another one.
        client.DefaultRequestHeaders.Remove("Cookie");
        client.DefaultRequestHeaders.Add("Cookie", "B1SESSION=" + sessionId);
        // The caller passes the returned value on as the cookie argument of later calls.
        return sessionId;
    }

    /// <summary>
    /// The user table types accepted for a New Table; UdfRules.Canonical matches the request's type
    /// against them.
    /// </summary>
    private static readonly string[] TableTypes =
    [
        "bott_NoObject", "bott_NoObjectAutoIncrement", "bott_MasterData",
        "bott_MasterDataLines", "bott_Document", "bott_DocumentLines",
    ];

    /// <summary>
    /// A null naming policy keeps property names exactly as written (Name, TableName,
    /// ValidValuesMD), so the JSON keys match the names SAP reads back in UpdatePayload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null, WriteIndented = true };

    /// <summary>
    /// Returns the field's FieldID and a clone of its record, or null when the lookup succeeds but
    /// nothing matches. Any non-success status throws instead.
    /// </summary>
    private static async Task<(int FieldId, JsonElement Properties)?> GetFieldAsync(
        HttpClient client, string cookie, string tableName, string alias, string environment,
        string? projectCode, CancellationToken cancellationToken)
    {
        // Quotes are doubled inside the OData literals. For example, alias O'X becomes Name eq
        // 'O''X'. The whole filter is then URL-escaped.
        var filter = $"Name eq '{EscapeOData(alias)}' and TableName eq '{EscapeOData(tableName)}'";
        var endpoint = "UserFieldsMD?$filter=" + Uri.EscapeDataString(filter);
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        request.Headers.Add("environment", environment);
        request.Headers.Add("Accept-Language", "vi");
        if (!string.IsNullOrWhiteSpace(projectCode)) request.Headers.Add("project_code", projectCode);
        request.Headers.Add("Cookie", cookie);
        using var response = await client.SendAsync(request, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"UserFieldsMD lookup failed for TableName '{tableName}', FieldName '{alias}'"
                + $" with HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Response: {NormalizeErrorBody(responseText)}");
        }

        // The filter result is checked again record by record: the name goes through
        // UdfRules.Alias and the table name is compared without regard to case. A record without
        // an integer FieldID is skipped.
        using var document = JsonDocument.Parse(responseText);
        if (!document.RootElement.TryGetProperty("value", out var records)) return null;
        foreach (var record in records.EnumerateArray())
        {
            var name = record.TryGetProperty("Name", out var field) ? field.ToString() : "";
            var table = record.TryGetProperty("TableName", out var column) ? column.ToString() : "";
            if (UdfRules.Alias(name).Equals(alias, StringComparison.OrdinalIgnoreCase)
                && table.Equals(tableName, StringComparison.OrdinalIgnoreCase)
                && record.TryGetProperty("FieldID", out var id) && id.TryGetInt32(out var fieldId))
            {
                // Cloned because the JsonDocument is disposed when this method returns; without
                // the clone, UpdatePayload would read a disposed document.
                return (fieldId, record.Clone());
            }
        }

        return null;
    }

    /// <summary>
    /// Normalizes fieldName through UdfRules.Alias and keeps only the FieldID; lookup failures
    /// still throw.
    /// </summary>
    private static async Task<int?> GetFieldIdAsync(HttpClient client, string cookie, string tableName, string fieldName, string environment, string? projectCode, CancellationToken cancellationToken)
        => (await GetFieldAsync(client, cookie, tableName, UdfRules.Alias(fieldName), environment, projectCode, cancellationToken))?.FieldId;

    /// <summary>
    /// Sends one request to a company server and records the status, body and SAP error on the result.
    /// A lost connection or a timeout is reported with status 0.
    /// </summary>
    internal static async Task<UdfSapTargetResult> SendAsync(HttpClient client, string cookie, string endpoint, HttpMethod method, string payload, string environment, string? projectCode, CancellationToken cancellationToken, UdfSapTargetResult result)
    {
        // Callers build a new result per attempt or pass the row they own; this method only fills
        // it in and returns that same object.
        using var request = new HttpRequestMessage(method, endpoint);
        request.Headers.Add("environment", environment);
        request.Headers.Add("Accept-Language", "vi");
        if (!string.IsNullOrWhiteSpace(projectCode)) request.Headers.Add("project_code", projectCode);
        request.Headers.Add("Cookie", cookie);
        // A body is attached only for methods other than GET and DELETE, and only when the payload
        // is not blank.
        if (method != HttpMethod.Delete && method != HttpMethod.Get && !string.IsNullOrWhiteSpace(payload))
        {
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        }

        // Recorded before sending, so a row whose call fails still shows what was attempted.
        result.Endpoint = endpoint;
        result.RequestBody = payload;

        HttpResponseMessage response;

        try
        {
            response = await client.SendAsync(request, cancellationToken);
        }
        // A request known not to have been sent is passed on to the caller.
        catch (SapTransport.RequestNotSentException)
        {
            throw;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            // Could not reach or was cut off from the server: report it.
            result.StatusCode = 0;
            result.Success = false;
            result.Error = "Không nhận được phản hồi từ SAP (mất kết nối hoặc quá thời gian): " + ex.Message;
            return result;
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            result.StatusCode = (int)response.StatusCode;
            result.ResponseBody = body;
            // Any 2xx counts as success. A failure body is kept in ResponseBody, where
            // UdfSapCompanySession looks for session-expiry text.
            result.Success = response.IsSuccessStatusCode;
            if (!response.IsSuccessStatusCode)
            {
                result.Error = SapError(body, response.ReasonPhrase);
            }
        }

        return result;
    }

    /// <summary>Gets the readable message and SAP code from a Service Layer error body, else the reason phrase.</summary>
    internal static string SapError(string body, string? reason)
    {
        // For example, {"error":{"code":-1,"message":{"value":"X"}}} gives "SAP -1: X". A plain
        // string message without a code gives "SAP: X".
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                var message = error.TryGetProperty("message", out var m)
                    ? (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("value", out var mv) ? mv.ToString() : m.ToString())
                    : "";
                var code = error.TryGetProperty("code", out var c) ? c.ToString() : "";
                if (message.Length > 0) return code.Length > 0 ? "SAP " + code + ": " + message : "SAP: " + message;
            }
        }
        catch (JsonException)
        { /* not JSON */ }

        // Reached for a body that is not JSON, for JSON without an error message, or for a JSON
        // string whose root is not an object. A blank body falls back to the reason phrase,
        // otherwise to a fixed text; any other body is trimmed and cut to 500 characters.
        return string.IsNullOrWhiteSpace(body) ? (reason ?? "SAP từ chối yêu cầu.") : body.Trim()[..Math.Min(body.Trim().Length, 500)];
    }

    /// <summary>
    /// Builds the POST body for a new field. Optional keys are left out rather than sent empty, so
    /// a blank default value or link table never appears in the JSON.
    /// </summary>
    private static string BuildFieldPayload(UdfSapExecutionRequest request, string tableName, string alias, string type, string subType,
        List<(string Value, string Description)> values, bool? mandatory = default, string linkedUdo = "")
    {
        var payload = new Dictionary<string, object?>
        {
            ["Name"] = alias,
            ["Type"] = type,
            ["Description"] = request.FieldDescription.Trim(),
            ["SubType"] = subType,
            ["TableName"] = tableName,
        };
        // Size and EditSize are sent only for types that UdfRules.MaxSize lists; both get the same
        // form length.
        if (UdfRules.MaxSize.ContainsKey(type))
        {
            payload["Size"] = request.FieldLength;
            payload["EditSize"] = request.FieldLength;
        }
        if (!string.IsNullOrWhiteSpace(request.DefaultValue)) payload["DefaultValue"] = request.DefaultValue.Trim();
        if (!string.IsNullOrWhiteSpace(request.LinkTable)) payload["LinkedTable"] = request.LinkTable.Trim();
        if (!string.IsNullOrWhiteSpace(linkedUdo)) payload["LinkedUDO"] = linkedUdo.Trim();
        // Null leaves Mandatory out; true or false is sent as "tYES" or "tNO".
        if (mandatory.HasValue) payload["Mandatory"] = mandatory.Value ? "tYES" : "tNO";
        if (values.Count > 0)
        {
            payload["ValidValuesMD"] = values.Select(x => new { Value = x.Value, Description = x.Description }).ToArray();
        }

        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Doubles single quotes for OData string literals; the result is still to be URL-escaped where
    /// it goes into a query.
    /// </summary>
    private static string EscapeOData(string value) => value.Replace("'", "''");

    /// <summary>
    /// Returns "" for text that is not JSON, for a missing property, and for a property that is not
    /// a string (GetString throws and the catch swallows it).
    /// </summary>
    private static string TryGetJsonValue(string json, string propertyName)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(propertyName, out var value)
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Shows "&lt;empty&gt;" for a blank body, so an error message never ends in nothing.
    /// </summary>
    private static string NormalizeErrorBody(string body)
        => string.IsNullOrWhiteSpace(body) ? "<empty>" : body.Trim();

    /// <summary>A logged-in Service Layer session at one company; it logs in again when the session has
    /// expired. The caller disposes it.</summary>
    public sealed class UdfSapCompanySession : IDisposable
    {
        /// <summary>
        /// One client per session. Login puts the cookie header on it, so it must not be shared
        /// with another company.
        /// </summary>
        private readonly HttpClient _client;
        private readonly UdfSapTargetRow _target;
        private readonly string _serviceUser;
        private readonly string _servicePassword;
        private readonly string? _projectCode;
        /// <summary>
        /// Empty until LoginAsync runs. CreateCompanySessionAsync logs in before returning the
        /// session.
        /// </summary>
        private string _cookie = "";
        private bool _disposed;

        internal UdfSapCompanySession(HttpClient client, UdfSapTargetRow target, string serviceUser, string servicePassword, string? projectCode)
        {
            this._client = client;
            this._target = target;
            this._serviceUser = serviceUser;
            this._servicePassword = servicePassword;
            this._projectCode = projectCode;
        }

        public async Task LoginAsync(CancellationToken cancellationToken)
        {
            this._cookie = await UdfSapService.LoginAsync(this._client, this._serviceUser, this._servicePassword, this._target.Name, this._target.Environment, cancellationToken);
        }

        /// <summary>
        /// Passes this session's client to SapTransport.ShareDiApi.
        /// </summary>
        public SapTransport.DiShare ShareDiApi() => SapTransport.ShareDiApi(this._client);

        /// <summary>
        /// Success means the field was found, not merely that the lookup worked: "not found" gives
        /// Success false with status 200, while a lookup failure gives status 0 and the error text.
        /// </summary>
        public async Task<UdfSapTargetResult> CheckFieldExistsAsync(string tableName, string fieldName, CancellationToken cancellationToken)
        {
            var result = this.CreateResult("UserFieldsMD");

            try
            {
                var fieldId = await this.GetFieldIdWithSessionRetryAsync(tableName, fieldName, cancellationToken);
                result.Success = fieldId.HasValue;
                result.StatusCode = 200;
                result.ResponseBody = fieldId.HasValue ? $"FieldID={fieldId.Value}" : "Not found";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.StatusCode = 0;
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Retries once after a fresh login when the lookup's exception text looks like an expired
        /// session. GetFieldAsync puts "HTTP nnn" into its message, so a 401 matches "HTTP 401". A
        /// second failure propagates.
        /// </summary>
        private async Task<int?> GetFieldIdWithSessionRetryAsync(string tableName, string fieldName, CancellationToken cancellationToken)
        {
            try
            {
                return await GetFieldIdAsync(this._client, this._cookie, tableName, fieldName, this._target.Environment, this._projectCode, cancellationToken);
            }
            catch (Exception ex) when (IsSessionExpired(ex.Message))
            {
                await this.LoginAsync(cancellationToken);
                return await GetFieldIdAsync(this._client, this._cookie, tableName, fieldName, this._target.Environment, this._projectCode, cancellationToken);
            }
        }

        /// <summary>
        /// Type and subtype are sent exactly as the request holds them, without the canonical
        /// matching or UdfRules.Problems checks that ExecuteAsync applies. The table and alias are
        /// normalized the same way.
        /// </summary>
        public Task<UdfSapTargetResult> AddFieldAsync(UdfSapExecutionRequest request, bool mandatory, string linkedUdo, CancellationToken cancellationToken)
        {
            var tableName = UdfRules.Table(request.TableScope, request.TableName);
            var values = request.ValidValues.Where(v => !string.IsNullOrWhiteSpace(v.Value))
                                            .Select(v => (v.Value.Trim(), (v.Description ?? "").Trim()))
                                            .ToList();
            var payload = BuildFieldPayload(request, tableName, UdfRules.Alias(request.FieldName), request.FieldType,
                request.FieldSubType, values, mandatory, linkedUdo);
            return this.SendWithSessionRetryAsync("UserFieldsMD", HttpMethod.Post, payload, cancellationToken);
        }

        public Task<UdfSapTargetResult> SendRequestAsync(string endpoint, HttpMethod method, string payload, CancellationToken cancellationToken)
        {
            return this.SendWithSessionRetryAsync(endpoint, method, payload, cancellationToken);
        }

        /// <summary>
        /// Retries at most once, and only when IsSessionExpired judges the first answer to be an
        /// expired session. The retry gets a new result object, so no field of the first attempt
        /// leaks into the returned row. A lost answer (status 0) is not retried.
        /// </summary>
        private async Task<UdfSapTargetResult> SendWithSessionRetryAsync(string endpoint, HttpMethod method, string payload, CancellationToken cancellationToken)
        {
            var primaryResult = this.CreateResult(endpoint);
            var result = await SendAsync(this._client, this._cookie, endpoint, method, payload, this._target.Environment, this._projectCode, cancellationToken, primaryResult);
            if (!IsSessionExpired(result))
            {
                return result;
            }

            await this.LoginAsync(cancellationToken);
            var retryResult = this.CreateResult(endpoint);
            return await SendAsync(this._client, this._cookie, endpoint, method, payload, this._target.Environment, this._projectCode, cancellationToken, retryResult);
        }

        private UdfSapTargetResult CreateResult(string endpoint)
        {
            return new UdfSapTargetResult
            {
                Environment = this._target.Environment,
                HOST = this._target.HOST,
                Name = this._target.Name,
                Endpoint = endpoint
            };
        }

        private static bool IsSessionExpired(UdfSapTargetResult result)
        {
            if (result.Success)
            {
                return false;
            }

            // A 301 counts as expiry along with 401 and 403. So does any failed body containing
            // one of the three phrases, compared without regard to case.
            return result.StatusCode is 301 or 401 or 403
                || result.ResponseBody.Contains("Invalid session", StringComparison.OrdinalIgnoreCase)
                || result.ResponseBody.Contains("Session timeout", StringComparison.OrdinalIgnoreCase)
                || result.ResponseBody.Contains("session expired", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The string form of the check above, applied to exception messages such as those thrown
        /// by GetFieldAsync.
        /// </summary>
        private static bool IsSessionExpired(string message)
        {
            return message.Contains("HTTP 301", StringComparison.OrdinalIgnoreCase)
                || message.Contains("HTTP 401", StringComparison.OrdinalIgnoreCase)
                || message.Contains("HTTP 403", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Invalid session", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Session timeout", StringComparison.OrdinalIgnoreCase)
                || message.Contains("session expired", StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            // Repeated calls do nothing, so both the caller and CreateSapClient's owner may
            // dispose without harm.
            if (this._disposed)
            {
                return;
            }

            this._client.Dispose();
            this._disposed = true;
        }
    }
}
