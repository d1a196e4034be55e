/*
 * Runs one write job against SAP. It logs in, rechecks the chosen series when new records will be
 * added, then walks the rows in order. For each row it claims it, re-verifies it against SAP,
 * sends a POST or PATCH, reconciles a lost response and records the outcome. Row and job fields
 * are changed only under job.Gate, so progress can be read while the loop runs. The finally block
 * turns untouched rows into NOT_SENT and writes the summary, whatever path ended the run.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    /// <summary>
    /// Failures are never thrown to the caller; every outcome lands in the row statuses and
    /// job.Message.
    /// </summary>
    private async Task WriteAsync(WriteJob job)
    {
        var plan = job.Plan;
        var definition = plan.Def;
        var noun = definition.Noun;
        var target = plan.Target;
        // Declared outside the try so the finally block can dispose it even when setup fails part
        // way.
        HttpClient? client = null;

        try
        {
            var connection = _storage.ResolveServiceLayer(target);
            client = _storage.CreateSapClient(target);
            using var share = SapTransport.ShareDiApi(client);
            string session;
            try
            {
                session = await LoginAsync(client, connection.UserName, connection.Password, target.Name, connection.Environment);
            }
            catch (Exception exception)
            {
                // Returning here still runs the finally block, which disposes the client and
                // builds the summary.
                FailPending(job, $"Không đăng nhập được SAP nên chưa ghi {noun} nào. {SapErrorTranslator.Translate(Flatten(exception))}", Flatten(exception));
                return;
            }

            await using var reads = _reads.Open(target);
            var today = DateTime.Today;
            // Shared across all rows and passed to every ReconcileLostResponse call; it gathers
            // each non-empty code returned by an earlier row.
            var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only adds use the series, so the recheck is skipped when no row adds a record.
            if (plan.Series > 0 && job.Rows.Any(r => r.Plan.Kind == "add"))
            {
                string? seriesProblem = null;
                try
                {
                    var current = await SeriesAsync(definition, reads, target, CancellationToken.None);
                    // For example, if plan.Series is 5 and no option for the type has series 5,
                    // every pending add row fails with this message, while update rows still go
                    // ahead.
                    if (!SeriesOf(current, plan.Type.Code).Any(option => option.Series == plan.Series))
                        seriesProblem = $"Series đã chọn ở bước 1 không còn dùng được trong SAP (đã khóa sau lúc kiểm tra) nên chưa thêm {noun} mới nào. Mở bước 1 chọn series khác rồi tải file lên lại.";
                }
                catch (Exception exception)
                {
                    // The wizard already listed these series, so SAP answered then. A failed re-read
                    // never blocks the batch.
                    _logger.LogWarning("Series of {Entity} could not be read again before writing: {Reason}", definition.Entity, SapReadQueries.Reason(exception));
                }

                if (seriesProblem != null)
                {
                    lock (job.Gate)
                    {
                        foreach (var row in job.Rows.Where(r => r.Plan.Kind == "add" && r.Row.Status == "PENDING"))
                        {
                            row.Row.Status = "FAILED";
                            row.Row.Message = seriesProblem;
                        }
                    }
                }
            }

            lock (job.Gate)
                job.Message = $"Đang ghi {noun}...";

            foreach (var candidate in job.Rows)
            {
                var item = candidate.Plan;
                var record = candidate.Row;
                // The stop check and the claim share one lock, so a stop request takes effect
                // before the next send. Rows already failed by the series recheck are skipped
                // here.
                lock (job.Gate)
                {
                    if (job.StopRequested)
                        break;
                    if (record.Status != "PENDING")
                        continue;
                    record.Status = "SENDING";
                }

                string? problem;
                try
                {
                    // VerifyAsync returns null when the row may be written; otherwise it returns a
                    // message.
                    problem = await VerifyAsync(item, plan, reads);
                }
                catch (Exception exception)
                {
                    problem = $"Không đọc lại được SAP ngay trước khi ghi nên chưa ghi {noun} này: {SapErrorTranslator.Translate(Flatten(exception))}";
                }

                if (problem != null)
                {
                    lock (job.Gate)
                    {
                        // A leading '!' marks a conflict, and any other message marks a failure;
                        // the '!' is removed from the stored text.
                        record.Status = problem.StartsWith("!", StringComparison.Ordinal) ? "CONFLICT" : "FAILED";
                        record.Message = problem.TrimStart('!');
                        continue;
                    }
                }

                var inserting = item.Kind == "add";
                // Adds POST to the entity collection, while updates address one key with quotes
                // doubled, so O'Neil becomes Entity('O''Neil').
                var segment = inserting ? definition.Entity : $"{definition.Entity}('{item.Code.Replace("'", "''")}')";
                var outcome = await SendAsync(client, session, connection.Environment, inserting ? HttpMethod.Post : HttpMethod.Patch, segment, item.Payload.ToJsonString(), definition);
                // UNKNOWN means the request went out but no usable answer came back;
                // ReconcileLostResponse re-reads SAP to decide the row's real outcome.
                if (outcome.Status == "UNKNOWN")
                {
                    lock (job.Gate)
                        job.Message = $"Mất phản hồi từ SAP: đang kiểm tra lại {noun} vừa gửi...";
                    outcome = await ReconcileLostResponse(flags, plan, item, reads, outcome, today);
                    lock (job.Gate)
                        job.Message = $"Đang ghi {noun}...";
                }

                // An empty code never overwrites a code the row already has.
                if (outcome.Code.Length > 0)
                    flags.Add(outcome.Code);

                lock (job.Gate)
                {
                    record.Status = outcome.Status;
                    record.Message = outcome.Message;
                    record.Detail = outcome.Detail;
                    if (outcome.Code.Length > 0)
                        record.Code = outcome.Code;
                }
            }

            // Runs after the loop even when a stop request ended it early.
            if (definition is CostCenterDefinition)
                await ConfirmRulesAsync(job, reads);

            if (connection.ConnectionMethod != "DI_API" && session.Length > 0)
            {
                // Logout is skipped for DI_API connections and when no session was returned; its
                // errors are ignored so they cannot change the row results.
                try { await LogoutAsync(client, session, connection.Environment); } catch { }
            }
        }
        catch (Exception exception)
        {
            // Catches failures outside login, such as resolving the connection or opening reads.
            // Rows already finished keep their status.
            FailPending(job, $"Không kết nối được SAP nên chưa ghi các {noun} còn lại. {SapErrorTranslator.Translate(Flatten(exception))}", Flatten(exception));
        }
        finally
        {
            client?.Dispose();
            lock (job.Gate)
            {
                // Rows still PENDING were never reached, either because of a stop request or an
                // early exit.
                foreach (var row in job.Rows.Where(r => r.Row.Status == "PENDING"))
                {
                    row.Row.Status = "NOT_SENT";
                    row.Row.Message = $"Chưa ghi vì đã dừng trước khi đến {noun} này.";
                }

                // The job counts as stopped whenever a stop was requested, even if every row was
                // already handled.
                job.Status = job.StopRequested ? "STOPPED" : "COMPLETED";
                job.FinishedAt = DateTimeOffset.UtcNow;
                // Only non-zero counts appear: with 3 CREATED and 1 FAILED the message lists just
                // those two parts.
                var parts = new[]
                {
                    (Count("CREATED"), "đã thêm"),
                    (Count("UPDATED"), "đã sửa"),
                    (Count("CONFLICT"), "không ghi vì SAP đã đổi"),
                    (Count("FAILED"), "lỗi"),
                    (Count("UNKNOWN"), "chưa xác định"),
                    (Count("NOT_SENT"), "chưa ghi")
                }.Where(p => p.Item1 > 0).Select(p => $"{p.Item2} {p.Item1}");
                job.Message = (job.StopRequested ? "Đã dừng. " : "Hoàn tất. ") + string.Join(", ", parts) + ".";
            }
        }

        // Called only inside the job.Gate lock above.
        int Count(string status) => job.Rows.Count(r => r.Row.Status == status);
    }
}

/// <summary>
/// Holds init-only read criteria; the lists and strings default to empty, and CreatedFrom defaults
/// to null.
/// </summary>
public sealed class MasterFilter
{
    public List<string> Codes { get; init; } = [];
    public List<string> CodesAnyCase { get; init; } = [];
    public string CardType { get; init; } = "";
    public List<int> Groups { get; init; } = [];
    public string CodeFrom { get; init; } = "";
    public string CodeTo { get; init; } = "";
    public string NameContains { get; init; } = "";
    public List<string> TaxIds { get; init; } = [];
    public List<string> Names { get; init; } = [];
    public bool ActiveOnly { get; init; }
    public DateTime? CreatedFrom { get; init; }
    public bool SkipSystem { get; init; }
    public string ManageBy { get; init; } = "";
}
