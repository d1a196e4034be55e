/*
 * Checks an uploaded payment-by-invoice workbook and turns it into payment rows. First it confirms
 * that the file's marker matches the chosen document type and company. It then parses the "Dữ
 * liệu" sheet and checks each line's hidden key columns against their signature. Next it makes one
 * batch read of live open items for the used lines and re-checks each amount against it. For each
 * payment it builds a JSON payload with the partner, currency, branch, mapped header fields,
 * cash/transfer split and PaymentInvoices, then fills or checks exchange rates. Finally it runs
 * the shared import validation and stores the outcome under a new CheckId through Keep.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class PaymentReferenceService
{
    public async Task<PaymentReferenceCheckResponse> CheckAsync(
        IFormFile file, PaymentReferenceFilter flow, CancellationToken cancellationToken = default)
    {
        // These two checks throw, unlike the problems found in the file's content, which come back
        // in response.Message with no rows and Success left unset.
        if (flow.Target == null) throw new ArgumentException("Chọn công ty trước.");
        if (!IsAllowed(flow.DocumentType)) throw new ArgumentException("Loại phiếu không hợp lệ.");
        var target = flow.Target;
        var response = new PaymentReferenceCheckResponse { DocumentType = flow.DocumentType };
        // The stream and workbook are disposed when the method returns, so the workbook stays open
        // across every await below.
        await using var stream = file.OpenReadStream();
        using var workbook = new XLWorkbook(stream);
        // The three guards run in order: a missing marker means the file did not come from the
        // download step, and wrong document types or company keys each return early with a
        // message. Only a file that passes all three is parsed.
        var marker = ReadMarker(workbook);
        var plural = Incoming(flow.DocumentType) ? "phiếu thu" : "phiếu chi";
        if (marker == null)
        {
            response.Message = "File này không phải file của màn \"Import phiếu thu / chi theo hóa đơn\". Tải file ở bước 2 rồi điền vào file đó.";
            return response;
        }
        if (marker.DocumentType != flow.DocumentType)
        {
            response.Message = $"File được tạo cho {MarketingDocumentTypes.Label(marker.DocumentType)}, bạn đang chọn {MarketingDocumentTypes.Label(flow.DocumentType)}. Chọn lại ở bước 1.";
            return response;
        }
        if (marker.CompanyKey != DocumentCopyWorkbook.CompanyKey(target))
        {
            response.Message = $"File được tạo cho công ty {marker.Company} (môi trường {marker.Environment}), bạn đang chọn {target.Name} (môi trường {target.Environment}). Chọn lại công ty ở bước 1.";
            return response;
        }
        var sheet = workbook.Worksheets.FirstOrDefault(s => s.Name == "Dữ liệu");
        if (sheet == null) { response.Message = "Không tìm thấy sheet \"Dữ liệu\". Tải file mới ở bước 2."; return response; }
        DocumentWorkbook.ParsedWorkbook parsed;
        // A parse failure from ReadSingle is shown to the user as its own message, with the
        // generic document-number wording replaced by the payment-number wording.
        try { parsed = DocumentWorkbook.ReadSingle(sheet); }
        catch (InvalidOperationException exception) { response.Message = exception.Message.Replace("Số thứ tự chứng từ", "Số phiếu"); return response; }

        var header = await HeaderTemplateAsync(target, flow.DocumentType, true, cancellationToken);
        var mapper = new DocumentValueMapper(header);
        // Maps each field to the first label seen for it across all source sheets, matched
        // case-insensitively. Later duplicates keep that first label. It is used in messages and
        // passed to the mapper.
        var sourceLabels = parsed.SourceSheets.SelectMany(s => s.Columns)
            .GroupBy(c => c.Field).ToDictionary(g => g.Key, g => g.First().Label, StringComparer.OrdinalIgnoreCase);
        var types = Types(flow.DocumentType);
        var partner = PartnerWord(flow.DocumentType);
        // Holds each parsed document with its issues, usable lines and skip status. Because seen
        // is shared across every document, one open item can be applied only once anywhere in the
        // file.
        var parsedLines = new List<(DocumentWorkbook.ParsedDocument Document, List<DocumentIssue> Issues, List<UsedLine> Used, string Skip)>();
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var document in parsed.Documents)
        {
            var issues = document.Issues.ToList();
            var used = new List<UsedLine>();
            // A non-empty result comes from the system columns of an earlier run and means this
            // payment is not created again.
            var skip = DocumentWorkbook.PreviousSkip(document.System.GetValueOrDefault("__DocEntry", ""),
                document.System.GetValueOrDefault("__DraftEntry", ""), document.System.GetValueOrDefault("__Status"));
            foreach (var (excelRow, values) in document.Lines)
            {
                // The key is rebuilt from KeyFields, and any missing cell becomes null. The
                // signature is checked over Canonical(marker, key), which ties the hidden columns
                // to this file's marker. A mismatch records an issue and drops the line, so it
                // never reaches used.
                var key = KeyFields.ToDictionary(f => KeyPrefix + f, f => values.GetValueOrDefault("Key." + f), StringComparer.Ordinal);
                if (!DocumentCopyWorkbook.Verify(_signer, Canonical(marker, key), DocumentWorkbook.Display(values.GetValueOrDefault("Key.Signature")).Trim()))
                {
                    issues.Add(new DocumentIssue { Message = $"Dòng Excel {excelRow}: cột ẩn liên kết với SAP đã bị sửa, hoặc dòng không do ứng dụng tạo (không khớp chữ ký). Hoàn tác thay đổi, hoặc tải file mới ở bước 2. Không chèn dòng chứng từ bằng tay." });
                    continue;
                }
                // Missing or non-numeric key values fall back to 0 through the ?? 0.
                int objType = (int)(NumberOf(key["DocumentLines[0].Key.ObjType"]) ?? 0);
                var docNum = KeyOf(objType, (int)(NumberOf(key["DocumentLines[0].Key.DocEntry"]) ?? 0), (int)(NumberOf(key["DocumentLines[0].Key.Line"]) ?? 0));
                var number = DocumentWorkbook.Display(values.GetValueOrDefault("Ref.DocNum"));
                var shown = $"{KindText(types.GetValueOrDefault(objType).Kind ?? "")} {number}".Trim();
                // A blank or zero SumApplied leaves the line unused. A NaN from NumberOf is
                // treated here as text that is not a number.
                if (NumberOf(values.GetValueOrDefault("SumApplied")) is { } input && input != 0)
                {
                    if (double.IsNaN(input))
                    {
                        issues.Add(new DocumentIssue { Field = "SumApplied", Message = $"Dòng Excel {excelRow} ({shown}): Số tiền cấn trừ phải là số ('{DocumentWorkbook.Display(values.GetValueOrDefault("SumApplied"))}'). Nhập dạng số trong Excel, không kèm đ, VND." });
                    }
                    else
                    {
                        // The balance at download comes from the signed key. A zero balance fails
                        // the sign check for any non-zero input. For example, a remaining -500
                        // with an input of 200 is rejected because the signs differ.
                        var remained = NumberOf(key["DocumentLines[0].Key.Balance"]) ?? 0;
                        var currency = DocumentWorkbook.Display(key["DocumentLines[0].Key.Currency"]).Trim().ToUpperInvariant();
                        if (Math.Sign(input) != Math.Sign(remained))
                            issues.Add(new DocumentIssue { Field = "SumApplied", Message = $"Dòng Excel {excelRow} ({shown}): số tiền cấn trừ phải {(remained < 0 ? "âm" : "dương")} như số còn nợ ({Money(remained, currency)})." });
                        else if (Math.Abs(input) > Math.Abs(remained) + Tolerance)
                            issues.Add(new DocumentIssue { Field = "SumApplied", Message = $"Dòng Excel {excelRow} ({shown}): số tiền cấn trừ {Money(input, currency)} lớn hơn số còn nợ {Money(remained, currency)}. Tiền phiếu không được dư." });
                        // The first row that names a document wins. Later rows get an error but
                        // are still added to used below, so the whole payment fails rather than
                        // silently losing an amount.
                        if (seen.TryGetValue(docNum, out var previous))
                            issues.Add(new DocumentIssue { Message = $"Dòng Excel {excelRow} ({shown}): chứng từ này đã có ở dòng {previous}. Mỗi chứng từ chỉ cấn trừ ở một dòng." });
                        else
                            seen[docNum] = excelRow;
                        // The line is kept even after a sign or amount error, so the partner,
                        // branch, currency and total checks further on still see it.
                        used.Add(new UsedLine(docNum, objType, (int)(NumberOf(key["DocumentLines[0].Key.DocEntry"]) ?? 0), (int)(NumberOf(key["DocumentLines[0].Key.Line"]) ?? 0),
                            DocumentWorkbook.Display(key["DocumentLines[0].Key.CardCode"]).Trim(), DocumentWorkbook.Display(key["DocumentLines[0].Key.Branch"]).Trim(),
                            DocumentWorkbook.Display(key["DocumentLines[0].Key.Date"]).Trim(), remained, input, excelRow, number, currency,
                            DocumentWorkbook.Display(values.GetValueOrDefault("Ref.Currency")).Trim()));
                    }
                }
            }

            // Skip status comes from the earlier run first. Otherwise, a document with no used
            // lines and no issues becomes SKIPPED_EMPTY. An empty status marks a payment to
            // create, which includes one that has issues but no lines, so its errors are still
            // shown.
            parsedLines.Add((document, issues, used, skip.Length > 0 ? skip : used.Count == 0 && issues.Count == 0 ? "SKIPPED_EMPTY" : ""));
        }

        // Only lines of documents that will be created are looked up. The live items are stored in
        // now, keyed so that they match UsedLine.Key.
        var allUsed = parsedLines.Where(p => p.Skip.Length == 0).SelectMany(p => p.Used).ToList();
        var now = new Dictionary<string, PaymentOpenItem>(StringComparer.Ordinal);
        var sapWarning = "";
        if (allUsed.Count > 0)
        {
            // A date that cannot be parsed counts as today. The single read spans the earliest to
            // the latest line date, so lines on several dates cost one call.
            var dates = allUsed.Select(l => DateTime.TryParseExact(l.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Today).ToList();
            var (openItems, notice, _) = await ReadItemsAsync(
                target, flow.DocumentType, dates.Min(), dates.Max(), cancellationToken);
            sapWarning = notice;
            foreach (var item in openItems) now[item.Key] = item;
        }

        var documentsOut = new List<DocumentImportPayloadRow>();
        var paymentsOut = new List<PaymentReferencePayment>();
        var pending = new List<Pending>();
        foreach (var (document, issues, used, skip) in parsedLines)
        {
            var payment = new PaymentReferencePayment { Key = document.ImportId };
            var payload = new JsonObject();
            if (skip.Length == 0)
            {
                foreach (var line in used)
                {
                    // Live re-check, in order: an item that is gone, then a change between foreign
                    // and local currency, then an amount that still fits the balance at download
                    // but exceeds what is due now. Amounts already over the download balance were
                    // reported earlier and are not repeated here.
                    if (!now.TryGetValue(line.Key, out var item))
                        issues.Add(new DocumentIssue { Message = $"Dòng Excel {line.ExcelRow} ({KindText(types.GetValueOrDefault(line.ObjType).Kind ?? "")} {line.Number}): không còn nợ trong SAP (đã được trả hết hoặc đã đóng từ lúc tải file). Để trống Số tiền cấn trừ của dòng này hoặc xóa dòng." });
                    else if (item.Foreign != (line.Currency.Length > 0))
                        issues.Add(new DocumentIssue { Message = $"Dòng Excel {line.ExcelRow} ({KindText(item.Kind)} {line.Number}): loại tiền của chứng từ khác lúc tải file. Tải file mới ở bước 2." });
                    else if (Math.Abs(line.Amount) > Math.Abs(Due(item)) + Tolerance
                        && Math.Abs(line.Amount) <= Math.Abs(line.BalanceAtDownload) + Tolerance)
                        issues.Add(new DocumentIssue { Field = "SumApplied", Message = $"Dòng Excel {line.ExcelRow} ({KindText(item.Kind)} {line.Number}): trong SAP nay chỉ còn nợ {Money(Due(item), line.Currency)} (lúc tải file {Money(line.BalanceAtDownload, line.Currency)}), nhỏ hơn số tiền cấn trừ {Money(line.Amount, line.Currency)}. Đã có phiếu khác trả bớt: sửa số tiền rồi nạp lại." });
                }
            }

            // Một phiếu một đối tác: mặc định CARDCODE của phiếu là đối tác của mỗi dòng.
            var partners = used.Select(l => l.CardCode).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Partner codes are compared case-insensitively. Branch comparison ignores blanks.
            // Currency comparison counts the empty local currency as its own value, so mixing one
            // foreign currency with local lines also gives two entries.
            if (partners.Count > 1)
                issues.Add(new DocumentIssue { Message = $"Phiếu {document.ImportId} có chứng từ của {partners.Count} {partner} ({string.Join(", ", partners)}): một phiếu chỉ một {partner}. Đổi Số phiếu để tách." });
            var branches = used.Select(l => l.Branch).Where(b => b.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            if (branches.Count > 1)
                issues.Add(new DocumentIssue { Message = $"Phiếu {document.ImportId} có chứng từ của {branches.Count} chi nhánh ({string.Join(", ", branches)}): tách thành các phiếu theo chi nhánh (đổi Số phiếu)." });
            var currencies = used.Select(l => l.Currency).Distinct(StringComparer.Ordinal).ToList();
            if (currencies.Count > 1)
                issues.Add(new DocumentIssue { Message = $"Phiếu {document.ImportId} có chứng từ {string.Join(" và ", used.Select(l => l.Currency.Length > 0 ? l.Currency : l.Shown.Length > 0 ? l.Shown : "tiền hạch toán").Distinct(StringComparer.OrdinalIgnoreCase))}: một phiếu chỉ một loại tiền. Đổi Số phiếu để tách theo loại tiền." });
            // A mixed payment leaves foreign empty, so its lines are written as SumApplied. Its
            // rate is handled later through the "*" marker.
            var foreign = currencies.Count == 1 ? currencies[0] : "";
            var first = partners.FirstOrDefault() ?? "";
            // The first partner is written even when several were found, because the error above
            // already blocks creation.
            if (first.Length > 0) payload["CardCode"] = first;
            if (foreign.Length > 0) payload["DocCurrency"] = foreign;
            // Derived fields are computed here, so a filled cell is an error and a blank one is
            // ignored. Every other header cell goes through the mapper, which adds its own issues;
            // a null result leaves the field out.
            foreach (var (field, raw) in document.Header)
            {
                if (DerivedFields.TryGetValue(field, out var purpose))
                {
                    if (DocumentWorkbook.Display(raw).Trim().Length > 0)
                        issues.Add(new DocumentIssue { Field = field, Message = $"Phiếu {document.ImportId}: cột {sourceLabels.GetValueOrDefault(field, field)} không dùng ở màn này ({purpose}). Xóa cột này khỏi file rồi nạp lại." });
                    continue;
                }
                if (mapper.Map(field, raw, sourceLabels.GetValueOrDefault(field, field), null, issues) is { } value) payload[field] = JsonSerializer.SerializeToNode(value);
            }
            // BPLID is taken from the lines only when the header did not set it, every line shares
            // one branch and that branch parses as an integer.
            if (branches.Count == 1 && !payload.ContainsKey("BPLID") && int.TryParse(branches[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var branch))
                payload["BPLID"] = branch;

            // The total is rounded to 6 decimals. CashSum and TransferSum from the file are read
            // and then removed, so the code below decides what is written back.
            var sum = Math.Round(used.Sum(l => l.Amount), 6);
            var todayHasField = payload.ContainsKey("CashAccount");
            var transferHasField = payload.ContainsKey("TransferAccount");
            var telesalesFromFile = PaymentNumberOf(payload["CashSum"]);
            var bankNumberFromFile = PaymentNumberOf(payload["TransferSum"]);
            payload.Remove("CashSum");
            payload.Remove("TransferSum");

            (double CashSum, double BankSum)? means = null;
            // These checks apply only to payments that will be created and have lines. Having no
            // account at all is an error. SplitMeans runs only for a positive total and reports
            // its problems through the list.
            if (skip.Length == 0 && used.Count > 0)
            {
                if (!todayHasField && !transferHasField)
                    issues.Add(new DocumentIssue { Field = "CashAccount", Message = $"Phiếu {document.ImportId}: chưa chọn hình thức. Ở dòng đầu của phiếu, điền {DocumentTemplateService.PaymentLabel("CashAccount", flow.DocumentType)} (tiền mặt), {DocumentTemplateService.PaymentLabel("TransferAccount", flow.DocumentType)} (chuyển khoản) hoặc cả hai." });
                else if (sum > 0)
                {
                    var problems = new List<DocumentImportService.MeansProblem>();
                    means = DocumentImportService.SplitMeans(
                        todayHasField, transferHasField, telesalesFromFile, bankNumberFromFile, sum, null,
                        label => DocumentTemplateService.PaymentLabel(label, flow.DocumentType), problems);
                    issues.AddRange(problems.Select(p => new DocumentIssue { Field = p.Field, Message = p.Message }));
                }

                if (sum <= 0)
                    issues.Add(new DocumentIssue { Field = "SumApplied", Message = $"Phiếu {document.ImportId}: tổng tiền phiếu {Format(sum)} phải lớn hơn 0 (giảm trừ / số dư ngược chiều lớn hơn số cần {(Incoming(flow.DocumentType) ? "thu" : "chi")}). Bớt dòng âm hoặc gộp thêm chứng từ." });
            }

            // When SplitMeans produced a split, each amount is written only where its account is
            // present. Otherwise, file amounts are kept as typed. Failing both, the whole total
            // goes to TransferSum when only a transfer account exists, and to CashSum in every
            // other case. For example, a total of 1500 with no split and only TransferAccount
            // gives TransferSum = 1500.
            if (means != null)
            {
                if (todayHasField) payload["CashSum"] = means.Value.CashSum;
                if (transferHasField) payload["TransferSum"] = means.Value.BankSum;
            }
            else if (telesalesFromFile != null || bankNumberFromFile != null)
            {
                if (telesalesFromFile != null) payload["CashSum"] = telesalesFromFile;
                if (bankNumberFromFile != null) payload["TransferSum"] = bankNumberFromFile;
            }
            else payload[transferHasField && !todayHasField ? "TransferSum" : "CashSum"] = sum;

            // Amounts go to AppliedFC when the payment has one foreign currency, and to SumApplied
            // otherwise. A journal entry line is named by DocLine, other documents by their
            // installment, and each document carries its own invoice type (the form VerifyAsync
            // reads back just before the payment is sent).
            payload["PaymentInvoices"] = new JsonArray(used.Select(line => (JsonNode)new JsonObject
            {
                // Lines with ObjType 30 use the DocLine key, and all others use InstallmentId.
                // InvoiceType comes from the same types table used for the display text.
                ["DocEntry"] = line.DocEntry,
                [line.ObjType == 30 ? "DocLine" : "InstallmentId"] = line.Line,
                [foreign.Length > 0 ? "AppliedFC" : "SumApplied"] = line.Amount,
                ["InvoiceType"] = types.GetValueOrDefault(line.ObjType).HeaderType,
            }).ToArray());

            // The payload is serialised here and again after the rate step, because Pending keeps
            // this same row object.
            var row = new DocumentImportPayloadRow
            {
                RowNumber = document.FirstRow, ImportId = document.ImportId, Payload = payload.ToJsonString(),
                SkipStatus = skip, Issues = issues,
                PreviousDocEntry = document.System.GetValueOrDefault("__DocEntry", ""),
                PreviousDraftEntry = document.System.GetValueOrDefault("__DraftEntry", ""),
                PreviousDocNum = document.System.GetValueOrDefault("__DocNum", ""),
                PreviousMessage = document.System.GetValueOrDefault("__Message", ""),
            };
            documentsOut.Add(row);

            // The name is the text after the first " – " separator, used only when CodeOf of the
            // partner text equals this payment's CardCode. A non-empty lookup name from validation
            // replaces it later.
            var partnerText = document.Lines.Select(l => DocumentWorkbook.Display(l.Item2.GetValueOrDefault("Ref.Partner"))).FirstOrDefault(n => n.Length > 0) ?? "";
            payment.CardCode = first;
            payment.CardName = DocumentValueMapper.CodeOf(partnerText, null) == first && partnerText.Contains(" – ")
                ? partnerText[(partnerText.IndexOf(" – ", StringComparison.Ordinal) + " – ".Length)..]
                : "";
            payment.Total = sum;
            // When both parts of a split are positive, both amounts are shown. Otherwise the label
            // follows which accounts are present, and with both accounts and a split, the positive
            // cash side decides. For example, cash 0 and bank 1500 show as transfer.
            payment.Means = means is { } split && split.CashSum > 0 && split.BankSum > 0
                ? "Tiền mặt " + Format(split.CashSum) + " + chuyển khoản " + Format(split.BankSum)
                : (todayHasField, transferHasField) switch
                {
                    (true, true) => means == null ? "Tiền mặt + chuyển khoản" : means.Value.CashSum > 0 ? "Tiền mặt" : "Chuyển khoản",
                    (false, true) => "Chuyển khoản",
                    (true, false) => "Tiền mặt",
                    _ => "",
                };
            // The posting date comes from the mapped DocDate. Its first 10 characters are parsed
            // as yyyy-MM-dd, and today is used when that fails. This date selects the SAP rate.
            payment.PostingDate = payload["DocDate"]?.ToString() ?? "";
            payment.Currency = foreign.Length > 0 ? foreign : used.Select(l => l.Shown).FirstOrDefault(c => c.Length > 0) ?? "";
            var date = payment.PostingDate.Length >= 10 && DateTime.TryParseExact(payment.PostingDate[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var posted) ? posted : DateTime.Today;
            // The currency tag is empty for skipped, lineless or local-currency payments, "*" for
            // mixed ones, and the foreign code otherwise.
            pending.Add(new Pending(row, payload, issues, skip.Length > 0 || used.Count == 0 ? "" : currencies.Count > 1 ? "*" : foreign, date, payment));
            payment.Lines = used.Select(line => new PaymentReferenceLine
            {
                Kind = types.GetValueOrDefault(line.ObjType).Kind ?? "", Number = line.Number, Branch = line.Branch,
                CardCode = line.CardCode, Amount = line.Amount, BalanceAtDownload = line.BalanceAtDownload,
                DocDate = line.Date, ExcelRow = line.ExcelRow, BalanceNow = now.TryGetValue(line.Key, out var live) ? Due(live) : null,
            }).ToList();
            paymentsOut.Add(payment);
        }

        // Rates are fetched once for each distinct currency and posting-day pair. ratesKnown is
        // false when they could not be read.
        var fx = pending.Where(x => x.Currency.Length > 0 && x.Currency != "*");
        var combos = fx.Select(x => (x.Currency, x.Date.Date)).Distinct().ToList();
        var (rates, ratesKnown) = await RatesAsync(target, combos, cancellationToken);
        var rateLabel = DocumentTemplateService.PaymentLabel(RateField, flow.DocumentType);
        foreach (var item in pending)
        {
            // The written rate is read before any removal. Mixed payments drop the rate. Local
            // ones drop it too, with a warning only when something was written and the payment
            // will be created. For foreign payments, an invalid value is an error and a blank is
            // filled from SAP when a rate exists. A blank with rates read but none found is an
            // error. A written value is kept, with a warning when it differs from SAP by more than
            // Tolerance. A blank with rates unreadable is left for SAP and covered by the general
            // warning below.
            var written = RateOf(item.Payload[RateField]);
            if (item.Currency == "*")
                item.Payload.Remove(RateField);
            else if (item.Currency.Length == 0)
            {
                if (item.Payload.Remove(RateField) && written != null && item.Row.SkipStatus.Length == 0)
                    item.Issues.Add(new DocumentIssue { Severity = "warning", Field = RateField, Message = $"Phiếu {item.Row.ImportId} bằng tiền hạch toán: bỏ qua {rateLabel}." });
            }
            else
            {
                var sapRate = rates.TryGetValue((item.Currency, item.Date.Date), out var fetched) ? (double?)fetched : null;
                if (written != null && (double.IsNaN(written.Value) || written <= 0))
                {
                    item.Issues.Add(new DocumentIssue { Field = RateField, Message = $"Phiếu {item.Row.ImportId}: {rateLabel} phải là số lớn hơn 0 ('{item.Payload[RateField]}')." });
                }
                else if (written == null && sapRate is { } fillable)
                {
                    item.Payload[RateField] = fillable;
                    item.Payment.Rate = fillable;
                }
                else if (written == null && ratesKnown)
                {
                    item.Issues.Add(new DocumentIssue { Field = RateField, Message = $"Phiếu {item.Row.ImportId}: SAP chưa có tỷ giá {item.Currency} ngày {item.Date:dd/MM/yyyy}. Cập nhật tỷ giá trong SAP (Exchange Rates and Indexes) hoặc điền {rateLabel} ở dòng đầu của phiếu." });
                }
                else if (written is { } value)
                {
                    item.Payment.Rate = value;
                    if (sapRate is { } reference && Math.Abs(value - reference) > Tolerance)
                        item.Issues.Add(new DocumentIssue { Severity = "warning", Field = RateField, Message = $"Phiếu {item.Row.ImportId}: {rateLabel} {Format(value)} khác tỷ giá SAP ngày {item.Date:dd/MM/yyyy} ({Format(reference)}). Kiểm tra lại, nhất là khi đã đổi Posting Date." });
                }
            }
            // The row gets the payload text again so that rate changes made above are included.
            item.Row.Payload = item.Payload.ToJsonString();
        }

        // This warning is added only when some payment had a foreign currency and the rate read
        // failed.
        if (combos.Count > 0 && !ratesKnown)
            sapWarning = string.Join(" ", new[] { sapWarning, $"Không đọc được tỷ giá từ SAP: phiếu ngoại tệ không điền {rateLabel} sẽ dùng tỷ giá SAP của ngày hạch toán." }.Where(t => t.Length > 0));

        var result = await _imports.ValidateAsync(new DocumentImportValidateRequest
        {
            DocumentType = flow.DocumentType,
            Target = target,
            Rows = documentsOut,
        }, cancellationToken);
        // Response rows come from the validation result, not from documentsOut.
        response.Rows = result.Rows;
        // When a row already has a file-sourced error on the cash account, cash sum or transfer
        // sum, warnings about the account fields are removed from it.
        foreach (var row in response.Rows.Where(r => r.Issues.Any(i =>
                     i.Severity == "error" && i.Field is "CashAccount" or "CashSum" or "TransferSum" && i.Source == "file")))
            row.Issues.RemoveAll(i => i.Severity == "warning" && i.Field is "CashAccount" or "TransferAccount");
        foreach (var payment in paymentsOut)
        {
            // A non-empty CardCode lookup from validation overrides the name taken from the
            // partner text.
            if (result.Lookups.GetValueOrDefault("CardCode")?.GetValueOrDefault(payment.CardCode)
                is { Length: > 0 } name) payment.CardName = name;
        }

        response.Payments = paymentsOut;
        response.SapWarning = string.Join(" ", new[] { sapWarning, result.SapWarning }.Where(t => t.Length > 0));
        response.File = new DocumentFileInfo
        {
            Layout = Layout, DocumentType = marker.DocumentType, IsResult = marker.IsResult,
            Environment = marker.Environment, Host = marker.Host, Company = marker.Company, IsDraft = marker.IsDraft,
        };
        // Success only means at least one row was read. The message is chosen in this order: no
        // rows, nothing left to create, rows with a non-empty Error, then ready.
        response.Success = response.Rows.Count > 0;
        var creatable = response.Rows.Count(r => r.SkipStatus.Length == 0);
        var failing = response.Rows.Count(r => r.SkipStatus.Length == 0 && r.Error.Length > 0);
        response.Message = !response.Success ? "File chưa có " + plural + " nào."
            : creatable == 0 ? "Không còn " + plural + " nào cần tạo."
            : failing > 0 ? $"Có {failing} {plural} lỗi cần sửa trước khi tạo."
            : $"Đã đọc {creatable} {plural}, sẵn sàng tạo.";
        // The id is a fresh GUID without hyphens. Keep stores it with the company key, document
        // type, response, source sheets, marker, header template, live open items and a UTC
        // timestamp.
        response.CheckId = Guid.NewGuid().ToString("N");
        Keep(new StoredCheck(response.CheckId, DocumentCopyWorkbook.CompanyKey(target), flow.DocumentType,
            response, parsed.SourceSheets, marker, header, now, DateTimeOffset.UtcNow));
        return response;
    }
}
