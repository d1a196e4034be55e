/*
 * Supports the document import service in three areas: it opens and closes a SAP Business One
 * Service Layer session, turns import jobs into summaries and response snapshots, and checks the
 * structure of journal-entry payloads before they are sent. Login returns the session id that
 * Logout later sends back as the B1SESSION cookie, and both calls carry the same environment
 * header. Job reporting reads the shared job results, taking job.Gate for the full snapshot. The
 * journal checks never throw: each problem is recorded on the row through Check, and the checks go
 * on so one payload can collect several issues.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>
    /// Posts CompanyDB, UserName and Password as JSON to the relative "Login" path. A non-success
    /// status throws InvalidOperationException with the text built by SapError. On success it
    /// returns SessionId, or an empty string when that property is missing or null.
    /// </summary>
    private static async Task<string> LoginAsync(HttpClient client, string user, string password, string? company, string environment)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "Login")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { CompanyDB = company, UserName = user, Password = password }), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("environment", environment);
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(SapError(text, (int)response.StatusCode, "Login", response.ReasonPhrase));
        }
        // A success body that is not JSON makes JsonDocument.Parse throw here.
        using var document = JsonDocument.Parse(text);
        return document.RootElement.TryGetProperty("SessionId", out var session) ? session.GetString() ?? "" : "";
    }

    /// <summary>
    /// The response status is never inspected, so a rejected logout does not throw.
    /// </summary>
    private static async Task LogoutAsync(HttpClient client, string session, string environment)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "Logout");
        request.Headers.Add("environment", environment);
        request.Headers.Add("Cookie", "B1SESSION=" + session);
        using var response = await client.SendAsync(request);
    }

    /// <summary>
    /// Maps each field path to its column label, ignoring case. LINE columns are put under the
    /// first document line, so "ItemCode" becomes "DocumentLines[0].ItemCode", while an already
    /// prefixed field is kept as is. A later sheet overwrites an earlier label for the same field,
    /// and null sheets give an empty map.
    /// </summary>
    private static Dictionary<string, string> LabelsOf(IEnumerable<DocumentGridSheet>? sheets)
    {
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sheet in sheets ?? [])
        {
            foreach (var column in sheet.Columns)
            {
                var field = column.Group == "LINE" && !column.Field.StartsWith("DocumentLines[0].", StringComparison.Ordinal)
                    ? "DocumentLines[0]." + column.Field
                    : column.Field;
                labels[field] = column.Label;
            }
        }
        return labels;
    }

    /// <summary>
    /// The created count always appears, worded as drafts when AsDraft is set. The other statuses
    /// appear only when non-zero. For example, 3 created and 1 failed in a job that was not stopped
    /// gives "Hoàn tất. Đã tạo 3, lỗi 1.".
    /// </summary>
    private static string Summary(ImportJob job)
    {
        var parts = new List<string> { $"{(job.Request.AsDraft ? "Đã tạo nháp" : "Đã tạo")} {job.Results.Count(r => r.Status == "CREATED")}" };
        if (job.Results.Count(r => r.Status == "PENDING_APPROVAL") > 0) parts.Add($"chờ duyệt {job.Results.Count(r => r.Status == "PENDING_APPROVAL")}");
        if (job.Results.Count(r => r.Status == "FAILED") > 0) parts.Add($"lỗi {job.Results.Count(r => r.Status == "FAILED")}");
        if (job.Results.Count(r => r.Status == "UNKNOWN") > 0) parts.Add($"chưa xác định {job.Results.Count(r => r.Status == "UNKNOWN")}");
        if (job.Results.Count(r => r.Status == "NOT_SENT") > 0) parts.Add($"chưa import {job.Results.Count(r => r.Status == "NOT_SENT")}");
        var skipped = job.Results.Count(r => DocumentImportStatus.IsSkipped(r.Status));
        if (skipped > 0) parts.Add($"bỏ qua {skipped}");
        return $"{(job.StopRequested ? "Đã dừng. " : "Hoàn tất. ")}{string.Join(", ", parts)}.";
    }

    private static DocumentImportJobResponse ToJobResponse(ImportJob job, bool full)
    {
        // The lock keeps the counts and the copied result rows consistent with each other while
        // workers may be updating the job.
        lock (job.Gate)
        {
            return new DocumentImportJobResponse
            {
                JobId = job.Id,
                Status = job.Status,
                Message = job.Message,
                StopRequested = job.StopRequested,
                DocumentType = job.Request.DocumentType,
                Environment = job.Environment,
                Host = job.Host,
                Company = job.Company,
                Layout = job.Request.Layout,
                FileName = job.Request.FileName,
                AsDraft = job.Request.AsDraft,
                StartedAt = job.StartedAt,
                FinishedAt = job.FinishedAt,
                TotalRows = job.Results.Count,
                ToSend = job.Results.Count(r => !DocumentImportStatus.IsSkipped(r.Status)),
                Processed = job.Results.Count(r => r.Status is "CREATED" or "FAILED" or "UNKNOWN" or "NOT_SENT" or "PENDING_APPROVAL"),
                Created = job.Results.Count(r => r.Status == "CREATED"),
                Failed = job.Results.Count(r => r.Status == "FAILED"),
                Unknown = job.Results.Count(r => r.Status == "UNKNOWN"),
                PendingApproval = job.Results.Count(r => r.Status == "PENDING_APPROVAL"),
                Skipped = job.Results.Count(r => DocumentImportStatus.IsSkipped(r.Status)),
                NotSent = job.Results.Count(r => r.Status == "NOT_SENT"),
                SourceType = job.Request.CopyFrom?.SourceType ?? "",
                Results = [.. job.Results.Select(r => new DocumentImportResultRow { RowNumber = r.RowNumber, ImportId = r.ImportId, Status = r.Status, StatusCode = r.StatusCode, DocEntry = r.DocEntry, DocNum = r.DocNum, DraftEntry = r.DraftEntry, Error = r.Error, Detail = r.Detail })],
                Rows = full ? job.Request.Rows : null,
                SourceSheets = full ? job.Request.SourceSheets : null,
                File = full ? job.Request.File : null
            };
        }
    }

    /// <summary>
    /// Keeps the 60 most recently finished jobs, and unfinished jobs are never removed. With 65
    /// finished jobs, the 5 oldest are dropped. ToList takes a snapshot first, so removing entries
    /// does not disturb the query.
    /// </summary>
    private void CleanupJobs()
    {
        foreach (var old in _jobs.Values.Where(j => j.FinishedAt.HasValue).OrderByDescending(j => j.FinishedAt).ToList().Skip(60))
        {
            _jobs.TryRemove(old.Id, out _);
        }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, untrimmed, or "" when every value is
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    }

    private static string JournalName(string field, bool line = true)
    {
        return DocumentTemplateService.JournalLabel(line ? "DocumentLines[0]." + field : field);
    }

    /// <summary>
    /// A missing or non-numeric value counts as 0. A non-numeric value is reported separately by
    /// the type check in JournalStructuralChecks.
    /// </summary>
    private static double Amount(JsonElement element, string field)
    {
        return element.TryGetProperty(field, out var v) ? Number(v) ?? 0 : 0;
    }

    /// <summary>
    /// Only object elements count as lines. A missing or non-array DocumentLines gives an empty
    /// list.
    /// </summary>
    private static List<JsonElement> JournalLines(JsonElement payload)
    {
        return payload.TryGetProperty("DocumentLines", out var lines) && lines.ValueKind == JsonValueKind.Array
            ? [.. lines.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.Object)]
            : [];
    }

    /// <summary>
    /// True when the local Debit and Credit are both 0 but a foreign amount is non-zero.
    /// </summary>
    private static bool ForeignOnly(JsonElement line)
    {
        return Amount(line, "Debit") == 0 && Amount(line, "Credit") == 0 && (Amount(line, "FCDebit") != 0 || Amount(line, "FCCredit") != 0);
    }

    private static void JournalStructuralChecks(DocumentImportPayloadRow row, JsonElement payload)
    {
        foreach (var field in JournalDateFields)
        {
            var text = Text(payload, field);
            // Empty dates are skipped. Other dates must match one of DateFormats exactly, using
            // the invariant culture.
            if (text.Length > 0 && !DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                Check(row, field, null, $"{JournalName(field, false)}: ngày không hợp lệ ('{text}'). Dùng dạng 2026-10-12 hoặc định dạng ngày của Excel.");
            }
        }

        var lines = JournalLines(payload);
        // A single line is reported but still goes through the per-line checks. With no lines
        // nothing else can be checked, so the method stops.
        if (lines.Count < 2)
        {
            Check(row, "", null, lines.Count == 0 ? "Bút toán chưa có dòng nào." : "Bút toán chỉ có 1 dòng: cần ít nhất 2 dòng (một bên Nợ, một bên Có), cùng Số thứ tự chứng từ.");
            if (lines.Count == 0) return;
        }

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var lineNumber = index + 1;
            if (Text(line, "ShortName").Length == 0)
            {
                Check(row, "ShortName", lineNumber, $"Dòng {lineNumber}: thiếu {JournalName("ShortName")} (tài khoản hoặc mã đối tác).");
            }
            // Absent or null values are allowed. Any other value, such as a string with a currency
            // suffix, must parse as a number.
            foreach (var field in JournalAmountFields.Append(CashFlowField).Append("BaseSum"))
            {
                if (line.TryGetProperty(field, out var valueElement) && valueElement.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                    && !Number(valueElement).HasValue)
                {
                    Check(row, field, lineNumber, $"Dòng {lineNumber}: {JournalName(field)} phải là số ('{valueElement}'). Nhập dạng số trong Excel, không kèm đ, VND.");
                }
            }
            // Only the first negative amount field on a line is reported.
            var negative = JournalAmountFields.FirstOrDefault(f => Amount(line, f) < 0);
            if (negative != null)
            {
                Check(row, negative, lineNumber, $"Dòng {lineNumber}: {JournalName(negative)} không được âm. Ghi số dương ở bên còn lại (Debit ↔ Credit).");
            }
            // Each side counts local and foreign amounts together. A line with Debit 100 and
            // FCCredit 5 is reported as using both sides.
            var local = Amount(line, "Debit") > 0 || Amount(line, "FCDebit") > 0;
            var localCredit = Amount(line, "Credit") > 0 || Amount(line, "FCCredit") > 0;
            if (local && localCredit)
            {
                Check(row, "Credit", lineNumber, $"Dòng {lineNumber}: mỗi dòng chỉ ghi một bên, Nợ hoặc Có. Tách thành hai dòng.");
            }
            else if (!local && !localCredit)
            {
                Check(row, "Debit", lineNumber, $"Dòng {lineNumber}: chưa có số tiền: điền {JournalName("Debit")} hoặc {JournalName("Credit")} (ngoại tệ: {JournalName("FCDebit")} / {JournalName("FCCredit")} kèm {JournalName("FCCurrency")}).");
            }
            // A foreign amount without a currency is an error. A currency without any foreign
            // amount is only a warning.
            var foreign = Amount(line, "FCDebit") != 0 || Amount(line, "FCCredit") != 0;
            if (foreign && Text(line, "FCCurrency").Length == 0)
            {
                Check(row, "FCCurrency", lineNumber, $"Dòng {lineNumber}: có số ngoại tệ nhưng chưa có {JournalName("FCCurrency")}.");
            }
            else if (!foreign && Text(line, "FCCurrency").Length > 0)
            {
                Check(row, "FCCurrency", lineNumber, $"Dòng {lineNumber}: có {JournalName("FCCurrency")} nhưng chưa có {JournalName("FCDebit")} / {JournalName("FCCredit")}: SAP bỏ qua loại tiền này.", "warning");
            }
        }

        // The tax structure is checked before balancing, because TaxBalanceLater can defer the
        // balance check below.
        JournalTaxStructure(row, payload, lines);

        // Balance is checked only when there are at least two lines, none of them foreign-only,
        // and tax does not defer it. Local Debit and Credit are compared with a 1e-6 tolerance:
        // 1,000,000 against 999,999.5 reports a difference of 0.5.
        if (lines.Count >= 2 && lines.All(l => !ForeignOnly(l)) && !TaxBalanceLater(payload, lines))
        {
            var debit = lines.Sum(l => Amount(l, "Debit"));
            var credit = lines.Sum(l => Amount(l, "Credit"));
            if (Math.Abs(debit - credit) > 0.000001)
            {
                Check(row, "Debit", null, $"Bút toán lệch {Format(Math.Abs(debit - credit))}: tổng {JournalName("Debit")} {Format(debit)}, tổng {JournalName("Credit")} {Format(credit)}. Sửa để Nợ = Có (cột \"Lệch Nợ – Có\" trong file phải bằng 0).");
            }
        }
    }

    private static string Format(double amount)
    {
        // The vi-VN culture groups thousands with "." and uses "," as the decimal sign, with up to
        // six decimals, so 1234567.5 becomes "1.234.567,5".
        return amount.ToString("#,##0.######", CultureInfo.GetCultureInfo("vi-VN"));
    }
}
