/*
 * Works out whether SAP created a document when the result of sending it is unknown. It queries
 * Service Layer for records numbered after a known last entry and matches them against the payload
 * that was sent. Marketing documents are matched by serial and batch numbers, which an optional
 * caller-supplied reader can fill in. Journal entries and payments are matched by keys taken from
 * the payload, and entries already in the claimed set are excluded. A unique match turns the
 * outcome into CREATED with its DocEntry and DocNum. Zero or several matches set an explanatory
 * Error, and the incoming Status is kept.
 */
using System.Globalization;
using System.IO.Packaging;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>
    /// Hands back the client and session unchanged alongside the outcome. A serial overlap with any
    /// fetched document confirms creation at once. A payload with only batches needs a single
    /// document whose batch keys and quantities equal its own.
    /// </summary>
    private static async Task<(HttpClient Client, string Session, SendOutcome Outcome)> ReconcileByMarksAsync(
        HttpClient client,
        string session,
        ServiceLayerConfiguration configured,
        DocumentImportExecuteRequest request,
        string payload,
        int? lastEntry,
        SendOutcome outcome)
    {
        // Without a last known DocEntry there is no lower bound for the search, so the outcome is
        // returned as it came.
        if (!lastEntry.HasValue)
        {
            return (client, session, outcome);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(payload);
            string cardCode = DocumentCopyService.Text(document.RootElement, "CardCode");
            (HashSet<string> ourSerials, Dictionary<string, double> ourBatches) = TrackingNumbers(document.RootElement);
            // A payload with neither serials nor batches cannot be matched, so only a note is
            // appended to Detail.
            if (ourSerials.Count == 0 && ourBatches.Count == 0)
            {
                return (client, session, outcome with
                {
                    Detail = outcome.Detail + " | Chứng từ không có lô / serial để đối soát."
                });
            }

            // Waits ReconcileDelay before querying, except when the connection method is DI_API.
            if (configured.ConnectionMethod != "DI_API")
            {
                await Task.Delay(ReconcileDelay);
            }

            // Drafts are all stored under the Drafts entity, so the filter also narrows them by
            // the object code of the requested document type.
            string entity = request.AsDraft ? "Drafts" : request.DocumentType;
            // Example: lastEntry 120 and CardCode C'01 give "DocEntry gt 120 and CardCode eq
            // 'C''01'"; the quote is doubled as OData string literals require. An empty CardCode
            // drops that clause.
            string filter = $"DocEntry gt {lastEntry}"
                + (cardCode.Length > 0 ? " and CardCode eq '" + cardCode.Replace("'", "''") + "'" : "")
                + (request.AsDraft ? " and DocObjectCode eq '" + MarketingDocumentTypes.ObjectCodes[request.DocumentType] + "'" : "");
            string path = entity + "?$filter=" + Uri.EscapeDataString(filter);
            List<(string DocEntry, string DocNum)> candidates = new List<(string DocEntry, string DocNum)>();
            List<(string DocEntry, string DocNum, HashSet<string> Serials, Dictionary<string, double> Batches)> documents =
                new List<(string DocEntry, string DocNum, HashSet<string> Serials, Dictionary<string, double> Batches)>();

            // Reads at most 10 pages and stops earlier when there is no usable next link.
            for (int page = 0; page < 10 && path.Length > 0; page++)
            {
                using JsonDocument result = await GetJsonAsync(client, session, configured.Environment, path);
                foreach (JsonElement current in result.RootElement.GetProperty("value").EnumerateArray())
                {
                    (HashSet<string> serials, Dictionary<string, double> batches) = TrackingNumbers(current);
                    documents.Add((DocumentCopyService.Text(current, "DocEntry"), DocumentCopyService.Text(current, "DocNum"), serials, batches));
                }

                // Accepts both the odata.nextLink and @odata.nextLink property names.
                string next = result.RootElement.TryGetProperty("odata.nextLink", out JsonElement link)
                    || result.RootElement.TryGetProperty("@odata.nextLink", out link)
                    ? link.GetString()
                    : null;
                // Follows a next link only if it continues the same entity query, for example
                // "Orders?..." when entity is Orders. Anything else ends the paging by emptying
                // path.
                path = next != null && next.StartsWith(entity + "?", StringComparison.Ordinal) ? next : "";
            }

            // ReadNumbers is optional. For non-draft documents, any rows it returns replace the
            // tracking sets that were read from Service Layer.
            var readNumbers = request.ReadNumbers;
            if (readNumbers != null && !request.AsDraft && documents.Count > 0)
            {
                // If the reader throws anything other than cancellation, the exception is
                // swallowed and the Service Layer sets stay in place.
                try
                {
                    // DocEntry values that do not parse as integers, or that are not positive, are
                    // left out of the request.
                    List<int> entries = documents
                        .Select(f => int.TryParse(f.DocEntry, NumberStyles.Integer, CultureInfo.InvariantCulture, out int entry) ? entry : -1)
                        .Where(e => e > 0)
                        .ToList();
                    // Rows are grouped by DocEntry rendered as invariant text so the keys line up
                    // with the DocEntry strings from Service Layer. Rows with no DocEntry fall
                    // under the empty key.
                    Dictionary<string, List<Dictionary<string, object>>> marks = (await readNumbers(entries, CancellationToken.None))
                        .GroupBy(r => Convert.ToString(r.GetValueOrDefault("DocEntry"), CultureInfo.InvariantCulture) ?? "")
                        .ToDictionary(g => g.Key, g => g.ToList());
                    for (int i = 0; i < documents.Count; i++)
                    {
                        // A document with no returned rows keeps the sets it got from Service
                        // Layer.
                        if (!marks.TryGetValue(documents[i].DocEntry, out List<Dictionary<string, object>> rows))
                        {
                            continue;
                        }

                        HashSet<string> serials = new HashSet<string>(StringComparer.Ordinal);
                        Dictionary<string, double> batches = new Dictionary<string, double>(StringComparer.Ordinal);
                        foreach (Dictionary<string, object> row in rows)
                        {
                            string Field(string name) => Convert.ToString(row.GetValueOrDefault(name), CultureInfo.InvariantCulture);

                            string itemCode = Field("ItemCode");
                            string serial = Field("SerialNumber");
                            // A row that has a serial number counts only as a serial, even if it
                            // also carries a batch number.
                            if (serial != null && serial.Length > 0)
                            {
                                serials.Add(TrackingKey(itemCode, serial));
                                continue;
                            }

                            string batch = Field("BatchNumber");
                            if (batch != null && batch.Length > 0)
                            {
                                // Quantities are taken as absolute values, summed per item and
                                // batch key, and rounded to 6 decimals. For example, rows of -2.5
                                // and 1.5 for the same batch give 4.
                                double quantity = Math.Abs(Convert.ToDouble(row.GetValueOrDefault("Quantity") ?? (object)0, CultureInfo.InvariantCulture));
                                string key = TrackingKey(itemCode, batch);
                                batches[key] = Math.Round(batches.GetValueOrDefault(key) + quantity, 6);
                            }
                        }

                        // The tuple is replaced as a whole, so the new sets take the place of the
                        // old ones.
                        documents[i] = (documents[i].DocEntry, documents[i].DocNum, serials, batches);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                }
            }

            // These counts only decide which error message is shown when nothing is confirmed.
            int total = documents.Count;
            int withMarks = documents.Count(f => f.Serials.Count + f.Batches.Count > 0);
            foreach ((string docEntry, string docNum, HashSet<string> theirSerials, Dictionary<string, double> theirBatches) in documents)
            {
                // The first document in page order that shares any serial key wins, and no further
                // documents are checked.
                if (ourSerials.Count > 0 && ourSerials.Overlaps(theirSerials))
                {
                    return (client, session, outcome with
                    {
                        Status = "CREATED",
                        DocEntry = docEntry,
                        DocNum = docNum,
                        Error = "",
                        Detail = $"Đã xác nhận bằng đối soát serial lúc {DateTime.Now:HH:mm}: SAP đã tạo chứng từ. {outcome.Detail}"
                    });
                }

                // Batch matching applies only when the payload has no serials. It needs the same
                // number of keys and each quantity within 1e-06, so ours {A|B1: 5} matches theirs
                // {A|B1: 5.0000001} but not {A|B1: 5, A|B2: 1}.
                if (ourSerials.Count == 0
                    && ourBatches.Count == theirBatches.Count
                    && ourBatches.All(b => theirBatches.TryGetValue(b.Key, out double quantity) && Math.Abs(quantity - b.Value) < 1e-06))
                {
                    candidates.Add((docEntry, docNum));
                }
            }

            // Local time as hours and minutes, used in both the success and the error texts.
            string checkedAt = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Exactly one batch match is taken as the created document.
            if (candidates.Count == 1)
            {
                return (client, session, outcome with
                {
                    Status = "CREATED",
                    DocEntry = candidates[0].DocEntry,
                    DocNum = candidates[0].DocNum,
                    Error = "",
                    Detail = $"Đã xác nhận bằng đối soát lúc {checkedAt}: chứng từ số {candidates[0].DocNum} cùng đối tác, cùng lô và số lượng, tạo sau lúc bắt đầu import. {outcome.Detail}"
                });
            }

            // Status is left as it came. The message reports several ambiguous matches, or fetched
            // documents that all lacked marks, or no match at all.
            return (client, session, outcome with
            {
                Error = candidates.Count > 1
                    ? $"Có {candidates.Count} chứng từ cùng đối tác, cùng lô và số lượng (số {string.Join(", ", candidates.Select(c => c.DocNum))}) nên chưa xác định được. Kiểm tra trong SAP trước khi import lại."
                    : total > 0 && withMarks == 0
                        ? "Không đọc được lô / serial của các chứng từ trong SAP để đối soát (kiểm tra lúc " + checkedAt + "). Kiểm tra trong SAP trước khi import lại."
                        : "Chưa thấy chứng từ có các lô / serial này trong SAP khi kiểm tra lại lúc " + checkedAt + "; SAP có thể vẫn đang xử lý. Kiểm tra trong SAP trước khi import lại."
            });
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, in parsing, querying or matching becomes a
            // note appended to Detail instead of being rethrown.
            return (client, session, outcome with
            {
                Detail = outcome.Detail + " | Chưa đối soát được: " + Flatten(ex)
            });
        }
    }

    /// <summary>
    /// Filters journal entries by JdtNum above lastEntry and, when the key's date has at least ten
    /// characters, by ReferenceDate equal to those first ten. Only the first page of the response
    /// is read. Matching is done by MatchesJournal, which also receives the claimed set.
    /// </summary>
    private static async Task<SendOutcome> ReconcileJournalAsync(
        HttpClient client,
        string session,
        string environment,
        string payload,
        int lastEntry,
        IReadOnlySet<string> claimed,
        SendOutcome outcome)
    {
        try
        {
            var key = JournalKey(payload);
            string filter = $"JdtNum gt {lastEntry}" + (key.Date.Length >= 10 ? " and ReferenceDate eq '" + key.Date.Substring(0, 10) + "'" : "");
            using JsonDocument result = await GetJsonAsync(client, session, environment, "JournalEntries?$filter=" + Uri.EscapeDataString(filter) + "&$select=JdtNum,Number,Memo,Reference,JournalEntryLines");
            // Each element is cloned so it stays usable after result is disposed at the end of the
            // method.
            List<JsonElement> list = result.RootElement.GetProperty("value").EnumerateArray()
                .Where(e => MatchesJournal(e, key, claimed))
                .Select(e => e.Clone())
                .ToList();
            // A single match is confirmed as CREATED. JdtNum becomes the DocEntry and Number
            // becomes the DocNum.
            if (list.Count == 1)
            {
                return outcome with
                {
                    Status = "CREATED",
                    DocEntry = Text(list[0], "JdtNum"),
                    DocNum = Text(list[0], "Number"),
                    Error = "",
                    Detail = "Đã xác nhận bằng đối soát: SAP đã tạo bút toán (số " + Text(list[0], "Number") + ") dù mất phản hồi. " + outcome.Detail
                };
            }

            // Several matches cannot be told apart, so their numbers are listed in the error.
            if (list.Count > 1)
            {
                return outcome with
                {
                    Error = $"Mất phản hồi từ SAP và có {list.Count} bút toán giống bút toán này (số {string.Join(", ", list.Select(m => Text(m, "Number")))}): chưa xác định được. Kiểm tra trong SAP trước khi import lại."
                };
            }

            // No match sets an error saying the entry was not found when checked again.
            return outcome with
            {
                Error = "Mất phản hồi từ SAP; lúc kiểm tra lại chưa thấy bút toán này trong SAP. Kiểm tra trong SAP trước khi import lại."
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On any failure other than cancellation the incoming outcome is returned untouched.
            // Cancellation propagates to the caller.
            return outcome;
        }
    }

    /// <summary>
    /// Uses the same decision as journals. Candidates come from PaymentsAfterAsync, keyed by
    /// entity, lastEntry, the payload's card and draftCode, and are then filtered by MatchesPayment
    /// against the claimed set.
    /// </summary>
    private static async Task<SendOutcome> ReconcilePaymentAsync(
        HttpClient client,
        string session,
        string environment,
        string entity,
        string draftCode,
        string payload,
        int lastEntry,
        IReadOnlySet<string> claimed,
        SendOutcome outcome)
    {
        try
        {
            var key = PaymentKey(payload);
            List<JsonElement> list = (await PaymentsAfterAsync(client, session, environment, entity, lastEntry, key.Card, draftCode))
                .Where(e => MatchesPayment(e, key, claimed))
                .ToList();
            // A single match is confirmed as CREATED with its DocEntry and DocNum.
            if (list.Count == 1)
            {
                return outcome with
                {
                    Status = "CREATED",
                    DocEntry = Text(list[0], "DocEntry"),
                    DocNum = Text(list[0], "DocNum"),
                    Error = "",
                    Detail = "Đã xác nhận bằng đối soát: SAP đã tạo phiếu (số " + Text(list[0], "DocNum") + ") dù mất phản hồi. " + outcome.Detail
                };
            }

            // Several matches are listed by DocNum and reported as undecided.
            if (list.Count > 1)
            {
                return outcome with
                {
                    Error = $"Mất phản hồi từ SAP và có {list.Count} phiếu giống phiếu này (số {string.Join(", ", list.Select(m => Text(m, "DocNum")))}): chưa xác định được. Kiểm tra trong SAP trước khi import lại."
                };
            }

            // No matching payment was found when checked again.
            return outcome with
            {
                Error = "Mất phản hồi từ SAP; lúc kiểm tra lại chưa thấy phiếu này trong SAP. Kiểm tra trong SAP trước khi import lại."
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On any failure other than cancellation the incoming outcome is returned untouched.
            // Cancellation propagates to the caller.
            return outcome;
        }
    }
}
