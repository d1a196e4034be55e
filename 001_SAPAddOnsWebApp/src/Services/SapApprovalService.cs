/*
 * Predicts, before import, whether SAP approval templates will turn each marketing document into a
 * draft awaiting approval, and builds a note the caller can show. NoteAsync loads the active
 * templates, from Service Layer when the connection has credentials and otherwise through the read
 * layer. EvaluateAsync then runs each template's condition queries with values from the document's
 * JSON payload filled in, caching outcomes by SQL text across all documents. Note folds the
 * per-template outcomes into per-document levels and an overall level and message.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Asks SAP whether an approval template will apply to each document before import.
/// </summary>
public sealed partial class SapApprovalService
{
    /// <summary>
    /// Caps the calls to the run callback in one NoteAsync call; cache hits in QueryAsync do not
    /// call it, so they are not counted. Every call past the cap yields Maybe.
    /// </summary>
    private const int MaxRuns = 300;

    /// <summary>
    /// The three services are kept as given; NoteAsync and FromServiceLayerAsync use them and no
    /// other state is held.
    /// </summary>
    private readonly DbConfigurationService _configurations;
    private readonly UdfSapService _sap;
    private readonly SapReadService _reads;

    public SapApprovalService(DbConfigurationService configurations, UdfSapService sap, SapReadService reads)
    {
        _configurations = configurations;
        _sap = sap;
        _reads = reads;
    }

    /// <summary>
    /// <c>$[…]</c> placeholders in a template's condition queries. In a test the
    /// document's payload is substituted for them.
    /// </summary>
    [GeneratedRegex(@"\$\[(.*?)\]")]
    private static partial Regex Placeholder();

    /// <summary>
    /// Reports which documents will go through an approval.
    /// </summary>
    public async Task<DocumentApprovalNote> NoteAsync(UdfSapTargetRow target, string documentType, IReadOnlyList<DocumentApprovalDocument> documents, CancellationToken cancellationToken)
    {
        // An unknown document type gives object type 0 and header table "", so no Service Layer
        // template matches and every placeholder fails the header-table check and becomes Maybe.
        var objectType = MarketingDocumentTypes.ObjectNumbers.GetValueOrDefault(documentType);
        var headerTable = HeaderTables.GetValueOrDefault(documentType, "");

        // The company's Service Layer connection with the signed-in user; a connection that cannot
        // sign in (DI API, no password in this session) has no credentials here.
        ServiceLayerConfiguration? config = null;
        // A configuration that cannot be resolved is treated like one without credentials.
        try { config = _configurations.ResolveServiceLayer(target); }
        catch (InvalidOperationException) { }
        var hasCredentials = config is { ConnectionMethod: "SERVICE_LAYER", HasPassword: true, Url.Length: > 0, UserName.Length: > 0 };
        // FromServiceLayerAsync returns a list and never null, so once credentials exist the read
        // layer is not asked for templates, even when that list is empty.
        var templates = hasCredentials
            ? await FromServiceLayerAsync(target, config!.Url!, config.UserName!, objectType, cancellationToken)
            : null;
        await using var reads = _reads.Open(target);
        // Used only when Service Layer was not queried; the session's user name, or "" if there is
        // none, selects the templates.
        templates ??= await FromReadLayerAsync(reads, SapSessionContext.Current?.UserName ?? "", objectType, cancellationToken);
        // Without Service Layer credentials the connecting user is not known, which Note turns
        // into conditional wording and a "maybe" level.
        var userUnknown = !hasCredentials;

        // At most MaxRuns queries are sent to SAP; anything beyond that, or a query that
        // fails, counts as unknown.
        var runs = 0;
        // Receives the SQL builder rather than finished text, so the read layer chooses which
        // variant to build. It returns the first column of the first row as invariant text, ""
        // when there are no rows, and null on a read error or past the cap.
        async Task<string?> run(Func<bool, string> sql)
        {
            runs++;
            if (runs > MaxRuns)
            {
                return null;
            }
            try
            {
                var rows = (await reads.ReadSelectAsync(sql, cancellationToken)).Rows;
                return rows.Count != 0
                    ? Convert.ToString(rows[0].Values.FirstOrDefault(), CultureInfo.InvariantCulture) ?? ""
                    : "";
            }
            catch (SapReadException)
            {
                return null;
            }
        }

        // Every template is evaluated; Note receives perDocument = true, so each document gets its
        // own level.
        var results = await EvaluateAsync(templates, headerTable, documents, run);
        return Note(documentType, templates, documents, results, userUnknown, true);
    }

    /// <summary>
    /// Evaluates every template against every document. A template without conditions
    /// applies to every document; otherwise its condition queries are run with the
    /// document's values substituted, and the first one returning TRUE makes it apply.
    /// </summary>
    /// <returns>Each document's outcome per template code, in document order.</returns>
    public static async Task<List<Dictionary<int, Outcome>>> EvaluateAsync(
        IReadOnlyList<Template> templates,
        string headerTable,
        IReadOnlyList<DocumentApprovalDocument> documents,
        Func<Func<bool, string>, Task<string?>> run)
    {
        // Keyed by the fully substituted SQL. Two documents with the same values for a query's
        // placeholders therefore share one round trip.
        var cache = new Dictionary<string, Outcome>(StringComparer.Ordinal);
        var results = new List<Dictionary<int, Outcome>>();

        // Decoded once per document rather than once per placeholder; a payload that
        // does not parse yields null, which every query with a placeholder then treats
        // as "maybe".
        var parsed = documents.Select(d =>
        {
            // Clone detaches the element from its JsonDocument so it stays usable after parsing.
            // An empty payload and invalid JSON both give null.
            try { return d.Payload.Length == 0 ? null : (JsonElement?)JsonDocument.Parse(d.Payload).RootElement.Clone(); }
            catch (JsonException) { return null; }
        }).ToList();

        foreach (var parsedDocument in parsed)
        {
            var outcomes = new Dictionary<int, Outcome>();
            foreach (var t in templates)
            {
                // UseTerms false is checked before any query runs, so such a template never
                // touches SAP.
                if (!t.UseTerms)
                {
                    outcomes[t.Code] = Outcome.Applies; // no conditions: the template applies to every document
                    continue;
                }

                // Terms are not evaluated here, so a template with terms stays in doubt
                // unless one of its queries applies.
                var any = false;
                // Starts as Maybe when the template has terms, which are never evaluated, or has
                // no queries. For example, with two terms and one query returning FALSE the result
                // is Maybe; with no terms and one query returning no rows it is None.
                var maybe = t.Terms > 0 || t.Queries.Count == 0;
                foreach (var text in t.Queries)
                {
                    var outcome = await QueryAsync(text, headerTable, parsedDocument, run, cache);
                    if (outcome == Outcome.Applies)
                    {
                        any = true;
                        // The first query that applies is enough, so the remaining queries are
                        // skipped and never counted against MaxRuns.
                        break;
                    }
                    if (outcome == Outcome.Maybe)
                    {
                        maybe = true;
                    }
                }
                // Applies beats Maybe beats None, matching the enum order that Note's Max relies
                // on.
                outcomes[t.Code] = any ? Outcome.Applies : maybe ? Outcome.Maybe : Outcome.None;
            }
            results.Add(outcomes);
        }
        return results;
    }

    /// <summary>
    /// Substitutes a query's placeholders from the document's values and runs it, once
    /// for each distinct SQL text.
    /// </summary>
    private static async Task<Outcome> QueryAsync(
        string text,
        string headerTable,
        JsonElement? payload,
        Func<Func<bool, string>, Task<string?>> run,
        Dictionary<string, Outcome> cache)
    {
        // Service Layer templates carry null query texts, so each of their queries lands here as
        // Maybe.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Outcome.Maybe;
        }

        // Only a plain SELECT is run.
        try { SapReadQueries.SafeSelect(Placeholder().Replace(text, "0")); }
        catch (ArgumentException) { return Outcome.Maybe; }

        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (Match match in Placeholder().Matches(text))
        {
            // For "$[OINV.DocTotal]" the name is "OINV.DocTotal" and the parts are "OINV" and
            // "DocTotal". A name that begins with '$', or that does not have exactly two parts,
            // cannot be taken from the payload.
            var name = match.Groups[1].Value.Trim();
            var parts = name.TrimStart('$').Split('.');

            // Only columns of the document's header table can be filled in.
            if (name.StartsWith('$') || parts.Length != 2 || !parts[0].Equals(headerTable, StringComparison.OrdinalIgnoreCase))
            {
                // One placeholder that cannot be filled makes the whole query Maybe; it is not run
                // with a partial substitution.
                return Outcome.Maybe;
            }

            // User fields keep their column name; other columns are mapped to the
            // document's field name.
            var column = parts[1];
            var field = column.StartsWith("U_", StringComparison.OrdinalIgnoreCase)
                ? column
                : DocumentTemplateService.HeaderFieldOfColumn(headerTable, column);
            // A missing mapping, a missing payload, an absent property or a JSON null all leave
            // the value unknown.
            if (field is null || payload is not { } p || !p.TryGetProperty(field, out var value)
                || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return Outcome.Maybe;
            }
            // Duplicate placeholders overwrite the same entry with the same value, which is
            // harmless.
            values[name] = value;
        }

        // The cache key is built before run is called; the result is stored under that key
        // whatever the outcome, including Maybe from an error.
        var key = Substitute(false);
        if (cache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var result = await run(Substitute);
        var outcome = result is null ? Outcome.Maybe // an error: outcome unknown
            : result.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? Outcome.Applies : Outcome.None;
        cache[key] = outcome;
        return outcome;

        // Called once to build the cache key and passed to run, which can call it again.
        string Substitute(bool hana) => Placeholder().Replace(text, match =>
        {
            var value = values[match.Groups[1].Value.Trim()];
            // Inside a string literal the value is already written quoted; quoting
            // it again would compare the text against a value with literal quotes.
            var quoted = match.Index > 0 && text[match.Index - 1] == '\''
                && match.Index + match.Length < text.Length && text[match.Index + match.Length] == '\'';
            if (value.ValueKind == JsonValueKind.Number)
            {
                // Numbers are inserted as their JSON text, unquoted, even inside quotes.
                return value.GetRawText();
            }
            // Strings are unwrapped; true, false, arrays and objects use their raw JSON text.
            // Single quotes are doubled, so A'B becomes A''B.
            var raw = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
            var escaped = raw.Replace("'", "''", StringComparison.Ordinal);
            if (quoted)
            {
                return escaped;
            }
            // An unquoted value of the form dddd-dd-dd becomes a DATE cast, so it compares as a
            // date. Any other value becomes a quoted literal.
            return Regex.IsMatch(raw, @"^\d{4}-\d{2}-\d{2}$")
                ? $"CAST('{raw}' AS DATE)"
                : $"'{escaped}'";
        });
    }

    /// <summary>
    /// With perDocument false the document list is empty, Total is 0, and the counts come from the
    /// first document's results alone.
    /// </summary>
    private static DocumentApprovalNote Note(
        string documentType,
        IReadOnlyList<Template> templates,
        IReadOnlyList<DocumentApprovalDocument> documents,
        List<Dictionary<int, Outcome>> results,
        bool userUnknown,
        bool perDocument)
    {
        var workbook = DocumentCopyWorkbook.Name(documentType);
        var lower = DocumentCopyWorkbook.Lower(documentType);

        // A document's level is the strongest outcome over all templates; a document with no
        // templates is None.
        Outcome select(int i) => results[i].Values.DefaultIfEmpty(Outcome.None).Max();
        // Lists, quoted and comma-separated, up to three distinct names of templates that had the
        // wanted outcome for at least one document.
        string templatesWith(Outcome wanted) => string.Join(", ",
            templates.Where(t => results.Any(r => r.GetValueOrDefault(t.Code) == wanted))
                .Select(t => $"\"{t.Name}\"").Distinct().Take(3));

        var note = new DocumentApprovalNote
        {
            Documents = perDocument
                ? documents.Select((d, i) => new DocumentApprovalOutcome
                {
                    ImportId = d.ImportId,
                    Level = select(i) == Outcome.Maybe ? "maybe" : select(i) == Outcome.Applies ? "applies" : "none",
                }).ToList()
                : new List<DocumentApprovalOutcome>(),
            Total = perDocument ? documents.Count : 0,
        };
        // The counts are taken from the levels just computed, so they always agree with Documents.
        note.Applies = perDocument ? note.Documents.Count(d => d.Level == "applies") : select(0) == Outcome.Applies ? 1 : 0;
        note.Maybe = perDocument ? note.Documents.Count(d => d.Level == "maybe") : select(0) == Outcome.Maybe ? 1 : 0;

        // The wording presents approval as certain when the connecting user is known, and as
        // conditional on the signed-in SAP Client user otherwise.
        var forUser = userUnknown ? "nếu user đang đăng nhập SAP Client nằm trong mẫu" : "vì user kết nối SAP của ứng dụng nằm trong mẫu";

        const string saveExplanation = "SAP sẽ lưu các chứng từ đó thành nháp chờ duyệt thay vì tạo chứng từ; chứng từ chỉ được tạo sau khi được duyệt "
            + "và user kết nối chuyển nháp thành chứng từ trong SAP. Ứng dụng sẽ báo \"Chờ duyệt\" kèm số nháp; không import lại các chứng từ đó.";

        // With 3 documents that all apply, the branch below sets "always", or "maybe" when the
        // user is unknown; with 2 of 3 it goes to "some".
        var all = perDocument ? note.Applies == note.Total : note.Applies == 1;
        if (note.Applies > 0 && all)
        {
            note.Level = userUnknown ? "maybe" : "always";
            note.Message = $"{workbook} sẽ đi phê duyệt theo mẫu {templatesWith(Outcome.Applies)} {forUser}. {saveExplanation}";
        }
        else if (note.Applies > 0)
        {
            // Lists the ImportIds of the applying documents, showing at most ten followed by an
            // ellipsis. The ending differs depending on whether other documents are Maybe or need
            // no approval.
            var lines = note.Documents.Where(d => d.Level == "applies").Select(d => d.ImportId).ToList();
            note.Level = "some";
            note.Message = $"{note.Applies}/{note.Total} {lower} sẽ đi phê duyệt theo mẫu {templatesWith(Outcome.Applies)} {forUser} "
                + $"(số thứ tự chứng từ: {string.Join(", ", lines.Take(10))}{(lines.Count > 10 ? "…" : "")})"
                + (note.Maybe > 0 ? $"; {note.Maybe} chứng từ khác có thể phải duyệt tùy điều kiện SAP tính lúc tạo." : "; các chứng từ còn lại không cần duyệt.")
                + " " + saveExplanation;
        }
        else if (note.Maybe > 0)
        {
            note.Level = "maybe";
            note.Message = $"{workbook} có thể phải phê duyệt theo mẫu {templatesWith(Outcome.Maybe)} {forUser}: "
                + $"mẫu có điều kiện mà ứng dụng chưa tính trước được (SAP tính lúc tạo). {saveExplanation}";
        }
        else
        {
            // No document applies or might apply, so Message is left unset.
            note.Level = "none";
        }
        return note;
    }

    /// <summary>
    /// The active templates for the document type, with their condition queries, read
    /// through the read layer.
    /// </summary>
    private static async Task<List<Template>> FromReadLayerAsync(ISapReads session, string user, int objectType, CancellationToken cancellationToken)
    {
        // Filters by the user and by the object type as invariant text. With no matching template,
        // the query and term reads are skipped.
        var read = await session.ReadAsync("ApprovalTemplates", SapReadArgs.List("users", [user]).With("types", new List<string> { objectType.ToString(CultureInfo.InvariantCulture) }), cancellationToken);
        var templates = read.Rows;
        if (templates.Count == 0)
        {
            return [];
        }
        // The distinct template codes limit both follow-up reads.
        var codes = SapReadArgs.List("templates", templates.Select(t => NumberOf(t, "Code").ToString(CultureInfo.InvariantCulture)).Distinct());
        read = await session.ReadAsync("ApprovalTemplateQueries", codes, cancellationToken);
        var queries = read.Rows;
        read = await session.ReadAsync("ApprovalTemplateTerms", codes, cancellationToken);
        var terms = read.Rows;
        // Template rows may repeat per code. The name and UseTerms come from the first row, and
        // ForUser is true if any row has a positive ForUser.
        return templates.GroupBy(t => NumberOf(t, "Code")).Select(g =>
        {
            var code = g.Key;
            var name = TextOf(g.First(), "Name");
            var useTerms = TextOf(g.First(), "UseTerms");
            // Either "Y" or "tYES" marks a template that uses conditions.
            return new Template(code, name, useTerms == "Y" || useTerms == "tYES",
                g.Any(t => NumberOf(t, "ForUser") > 0), terms.Count(t => NumberOf(t, "Code") == code),
                queries.Where(q => NumberOf(q, "Code") == code).Select(q => TextOf(q, "QueryText")).ToList());
        }).ToList();
    }

    /// <summary>
    /// The active templates for the document type, read from Service Layer. Their
    /// condition queries are not returned there, only how many there are.
    /// </summary>
    private async Task<List<Template>> FromServiceLayerAsync(
        UdfSapTargetRow target,
        string url,
        string user,
        int objectType,
        CancellationToken cancellationToken)
    {
        // The session is disposed when the method returns, so every request, including paging,
        // happens inside this call.
        using var session = await _sap.CreateCompanySessionAsync(target, "", "", "", cancellationToken);
        var root = url.TrimEnd('/');

        async Task<JsonDocument> GetAsync(string endpoint)
        {
            // An absolute nextLink is used as it stands; relative paths are joined to the base
            // URL.
            var response = await session.SendRequestAsync(
                endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? endpoint : root + "/" + endpoint,
                HttpMethod.Get, "", cancellationToken);
            if (!response.Success)
            {
                // Not caught here or in NoteAsync, so a failed request ends the whole note with
                // this exception.
                throw new InvalidOperationException($"Service Layer HTTP {response.StatusCode}");
            }
            return JsonDocument.Parse(response.ResponseBody);
        }

        int? key = null;
        if (user.Length > 0)
        {
            // The user code is quoted for OData by doubling single quotes, then URL-escaped as a
            // filter.
            var users = $"Users?$filter={Uri.EscapeDataString($"UserCode eq '{user.Replace("'", "''")}'")}&$select=InternalKey";
            using var document = await GetAsync(users);
            // An unknown user leaves the key null; every template is then skipped and the list
            // comes back empty.
            key = document.RootElement.GetProperty("value").EnumerateArray()
                .Select(u => (int?)u.GetProperty("InternalKey").GetInt32()).FirstOrDefault();
        }

        var templates = new List<Template>();
        var path = $"ApprovalTemplates?$filter={Uri.EscapeDataString("IsActive eq 'tYES'")}"
            + "&$select=Code,Name,UseTerms,ApprovalTemplateUsers,ApprovalTemplateDocuments,ApprovalTemplateTerms,ApprovalTemplateQueries";
        // At most 20 pages are read. An empty path, meaning there is no next link, ends the loop
        // earlier.
        for (var page = 0; page < 20 && path.Length > 0; page++)
        {
            using var document = await GetAsync(path);
            foreach (var template in document.RootElement.GetProperty("value").EnumerateArray())
            {
                // Document-type strings missing from ServiceLayerTypes map to -1, which never
                // equals a real object type.
                if (!template.GetProperty("ApprovalTemplateDocuments").EnumerateArray()
                        .Select(d => ServiceLayerTypes.GetValueOrDefault(d.GetProperty("DocumentType").GetString() ?? "", -1))
                        .Contains(objectType))
                {
                    continue;
                }
                // Only templates that list the connecting user are kept, so ForUser is always true
                // for them.
                var forUser = key is not null
                    && template.GetProperty("ApprovalTemplateUsers").EnumerateArray().Any(u => u.GetProperty("UserID").GetInt32() == key);
                if (!forUser)
                {
                    continue;
                }
                templates.Add(new Template(
                    template.GetProperty("Code").GetInt32(),
                    template.GetProperty("Name").GetString() ?? "",
                    template.GetProperty("UseTerms").GetString() == "tYES",
                    forUser,
                    TermCount("ApprovalTemplateTerms"),
                    Enumerable.Repeat<string?>(null, TermCount("ApprovalTemplateQueries")).ToList()));

                // A missing property or one that is not an array counts as zero.
                int TermCount(string name) =>
                    template.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array
                        ? items.GetArrayLength()
                        : 0;
            }
            // Both the older and the newer OData spelling of the next-page link are accepted.
            path = document.RootElement.TryGetProperty("odata.nextLink", out var nextLink) || document.RootElement.TryGetProperty("@odata.nextLink", out nextLink)
                ? nextLink.GetString() ?? "" : "";
        }
        return templates;
    }

    /// <summary>
    /// The object code of each document type Service Layer lists in ApprovalTemplateDocuments.
    /// </summary>
    private static readonly Dictionary<string, int> ServiceLayerTypes = new(StringComparer.Ordinal)
    {
        ["atdtQuotation"] = 23,
        ["atdtOrder"] = 17,
        ["atdtDelivery"] = 15,
        ["atdtReturns"] = 16,
        ["atdtArInvoice"] = 13,
        ["atdtArCreditMemo"] = 14,
        ["atdtArDownPayment"] = 203,
        ["atdtPurchaseQuotation"] = 540000006,
        ["atdtPurchaseOrder"] = 22,
        ["atdtGoodsReceiptPO"] = 20,
        ["atdtGoodsReturns"] = 21,
        ["atdtApInvoice"] = 18,
        ["atdtApCreditMemo"] = 19,
        ["atdtApDownPayment"] = 204,
        ["atdtGoodsReceipt"] = 59,
        ["atdtGoodsIssue"] = 60,
    };

    /// <summary>
    /// Maps a document type to the header table its placeholders must name. Two pairs of entries
    /// share the tables ORCT and OVPM.
    /// </summary>
    internal static readonly Dictionary<string, string> HeaderTables = new(StringComparer.Ordinal)
    {
        ["Invoices"] = "OINV",
        ["CreditNotes"] = "ORIN",
        ["DeliveryNotes"] = "ODLN",
        ["Returns"] = "ORDN",
        ["Orders"] = "ORDR",
        ["Quotations"] = "OQUT",
        ["DownPayments"] = "ODPI",
        ["PurchaseInvoices"] = "OPCH",
        ["PurchaseCreditNotes"] = "ORPC",
        ["PurchaseOrders"] = "OPOR",
        ["PurchaseQuotations"] = "OPQT",
        ["PurchaseDownPayments"] = "ODPO",
        ["PurchaseDeliveryNotes"] = "OPDN",
        ["PurchaseReturns"] = "ORPD",
        ["InventoryGenEntries"] = "OIGN",
        ["InventoryGenExits"] = "OIGE",
        ["IncomingPayments"] = "ORCT",
        ["VendorPayments"] = "OVPM",
        ["JournalEntries"] = "OJDT",
        ["IncomingPaymentsAccount"] = "ORCT",
        ["VendorPaymentsAccount"] = "OVPM",
    };

    /// <summary>
    /// A missing key gives ""; other values are converted with the invariant culture and trimmed.
    /// </summary>
    internal static string TextOf(Dictionary<string, object> row, string key)
    {
        if (!row.TryGetValue(key, out var value))
        {
            return "";
        }
        return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
    }

    /// <summary>
    /// Only the text before the first '.' is parsed, so "12.0" gives 12. Anything that is not an
    /// integer gives 0, the same as a missing key.
    /// </summary>
    internal static int NumberOf(Dictionary<string, object> row, string key)
    {
        if (!int.TryParse(TextOf(row, key).Split('.')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            return 0;
        }
        return number;
    }

    /// <summary>
    /// An active approval template: whether it has conditions, whether the user is
    /// among its users, how many terms it has and its condition queries.
    /// </summary>
    public sealed record Template(int Code, string Name, bool UseTerms, bool ForUser, int Terms, IReadOnlyList<string> Queries);

    /// <summary>
    /// Whether a template applies to a document.
    /// </summary>
    public enum Outcome
    {
        /// <summary>
        /// The order of the members matters: Note takes Max over outcomes, so Applies beats Maybe
        /// and Maybe beats None.
        /// </summary>
        None,
        Maybe,
        Applies
    }
}
