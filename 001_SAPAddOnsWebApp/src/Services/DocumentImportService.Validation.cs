/*
 * Validates import rows of JSON payloads and reshapes payment payloads before they are posted.
 * ValidateAsync copies each request row and removes its earlier "check" issues. It runs structural
 * checks chosen by document type, then runs SAP-side checks when a target company is given, and
 * finally derives each row's error text, the issue counts and a summary message. CompletePayment
 * and PaymentPayload rewrite payment JSON: the first sets currency, sums and cash-flow
 * assignments, and the second orders an account payment. The journal tax helpers either edit
 * journal JSON (MarkTaxLines) or add issues through Check, which tags them "check" so the next
 * validation starts fresh.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
  /// <summary>
  /// Completes a payment payload: sets the document currency, rewrites the cash
  /// and transfer sums of an account payment, drops SumPaidFC from its lines and
  /// builds one cash-flow assignment per payment means.
  /// </summary>
  private static string CompletePayment(
    string payload, string documentType, (double Cash, double Transfer)? split,
    IReadOnlyList<string> flowMeans, bool foreign, string currency = "")
  {
    // A field counts as filled only when it is a JSON value with non-blank text; a missing field,
    // an array or an object counts as empty.
    bool Filled(JsonObject node, string field)
      => node[field] is JsonValue value && value.ToString().Trim().Length > 0;

    // Parses with the invariant culture, so "12.5" gives 12.5, while "12,5", a missing field or a
    // non-value gives null.
    double? Sum(JsonObject node, string field)
      => node[field] is JsonValue value
        && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
        ? number : null;

    // AsObject throws when the payload's root is not a JSON object.
    var node = JsonNode.Parse(payload)!.AsObject();
    if (currency.Length > 0)
      node["DocCurrency"] = currency;

    if (MarketingDocumentTypes.IsAccountPayment(documentType))
    {
      // Both sums are removed first, so a sum survives only for a means whose account field is
      // filled; for example, a split of (100, 0) with only CashAccount filled leaves CashSum 100
      // and no TransferSum.
      if (split is { } sums)
      {
        node.Remove("CashSum");
        node.Remove("TransferSum");
        if (Filled(node, "CashAccount"))
          node["CashSum"] = sums.Cash;
        if (Filled(node, "TransferAccount"))
          node["TransferSum"] = sums.Transfer;
      }

      // A missing or non-array DocumentLines becomes an empty array, so the loop then does
      // nothing.
      if (node["DocumentLines"] is not JsonArray lines)
        lines = new JsonArray();
      foreach (var line in lines.OfType<JsonObject>())
        line.Remove("SumPaidFC");
    }

    // Incoming assignments are always discarded, so the output holds only the ones rebuilt below,
    // or none.
    node.Remove("CashFlowAssignments");
    if (node[CashFlowField] is JsonValue flowId
        && flowId.ToString().Trim().Length > 0)
    {
      // JDTLineId is only set when both cash and transfer carry an amount.
      var bothMeans = (Sum(node, "CashSum") ?? 0) > 0
        && (Sum(node, "TransferSum") ?? 0) > 0;
      var flows = new JsonArray();
      foreach (var means in flowMeans)
      {
        // Any means other than "CashAccount" is treated as a bank transfer.
        var cash = means == "CashAccount";
        var amount = Sum(node, cash ? "CashSum" : "TransferSum");
        // This pattern is false for null, so a means with a missing or unparsable sum still gets
        // an assignment without an amount; only a zero or negative sum skips it.
        if (amount is <= 0)
          continue;

        // The code is written as an int when it parses; otherwise it is cloned, because a JsonNode
        // can belong to only one parent.
        var assignment = new JsonObject
        {
          [CashFlowField] = int.TryParse(flowId.ToString(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id : flowId.DeepClone(),
          ["PaymentMeans"] = cash ? "pmtCash" : "pmtBankTransfer"
        };
        if (bothMeans)
          assignment["JDTLineId"] = cash ? 0 : 1;
        if (amount is { } value)
          assignment[foreign ? "AmountFC" : "AmountLC"] = value;
        flows.Add(assignment);
      }
      // When no assignment was built, CashFlowAssignments stays absent.
      if (flows.Count > 0)
        node["CashFlowAssignments"] = flows;
    }

    return node.ToJsonString();
  }

  /// <summary>
  /// Shapes a payment payload: the single cash-flow code is dropped when
  /// assignments exist, and an account payment starts with DocType rAccount
  /// and carries its rows as PaymentAccounts.
  /// </summary>
  private static string PaymentPayload(string payload, string documentType)
  {
    var node = JsonNode.Parse(payload)!.AsObject();
    // The single code is removed only when assignments exist, so a payload whose code produced no
    // assignments keeps it.
    if (node.ContainsKey("CashFlowAssignments"))
      node.Remove(CashFlowField);

    if (!MarketingDocumentTypes.IsAccountPayment(documentType))
      return node.ToJsonString();

    // DocType is created first so that it serializes first; any incoming DocType is dropped in
    // favour of rAccount.
    var ordered = new JsonObject { ["DocType"] = "rAccount" };
    // The snapshot allows removing properties while iterating, and each value is detached from
    // node so that it can be attached to ordered.
    foreach (var (field, value) in node.ToList())
    {
      if (field == "DocType")
        continue;
      node.Remove(field);
      // Only an array DocumentLines is renamed PaymentAccounts; any other value keeps its name.
      if (field == "DocumentLines" && value is JsonArray lines)
        ordered["PaymentAccounts"] = lines;
      else
        ordered[field] = value;
    }
    return ordered.ToJsonString();
  }

  public async Task<DocumentImportValidateResponse> ValidateAsync(
    DocumentImportValidateRequest request, CancellationToken cancellationToken)
  {
    var response = new DocumentImportValidateResponse();
    var parsed = new List<(DocumentImportPayloadRow Row, JsonElement Payload)>();

    foreach (var input in request.Rows)
    {
      // Working on a copy lets issues be changed without altering the request's rows.
      var row = Copy(input);
      // Checks are recomputed on every validation.
      row.Issues.RemoveAll(i => i.Source == "check");
      // Skipped rows are still returned, but they get no checks and never reach the SAP stage.
      response.Rows.Add(row);
      if (row.SkipStatus.Length > 0)
        continue;
      try
      {
        // The document is disposed at the end of the block, which is why the root element is
        // cloned before being kept in parsed.
        using var document = JsonDocument.Parse(row.Payload);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
          // A non-object root records an issue and is left out of parsed, so no SAP check sees it.
          Check(row, "", null, "Nội dung chứng từ không đúng định dạng.");
          continue;
        }
        if (MarketingDocumentTypes.IsPayment(request.DocumentType))
          PaymentStructuralChecks(row, document.RootElement, request.DocumentType);
        else if (MarketingDocumentTypes.IsJournal(request.DocumentType))
          JournalStructuralChecks(row, document.RootElement);
        else
          StructuralChecks(row, document.RootElement, request.DocumentType);
        parsed.Add((row, document.RootElement.Clone()));
      }
      catch (JsonException ex)
      {
        // Only JSON parse errors become issues, carrying the parser's own message.
        Check(row, "", null, "Nội dung JSON không hợp lệ: " + ex.Message);
      }
    }

    // SAP checks run only with a target, at least one parsed row and an allowed type; with a
    // target but a disallowed type, no warning is set either.
    if (request.Target is not null && parsed.Count > 0
        && MarketingDocumentTypes.IsAllowed(request.DocumentType))
    {
      try
      {
        if (MarketingDocumentTypes.IsPayment(request.DocumentType))
          await PreviewPaymentsAsync(response, request.DocumentType, parsed, request.Target, cancellationToken);
        else if (MarketingDocumentTypes.IsJournal(request.DocumentType))
          await JournalMasterChecksAsync(request.Target, parsed, response, cancellationToken);
        else
          await CheckDocumentAsync(parsed, request.DocumentType, request.Target, response, cancellationToken);
        // SapChecked becomes true only when the chosen SAP check finishes without throwing.
        response.SapChecked = true;
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
        throw;
      }
      catch (Exception ex)
      {
        response.SapWarning = "Chưa kiểm tra được "
          + MasterWords(request.DocumentType) + " với SAP: " + Flatten(ex) + " SAP vẫn kiểm tra khi import.";
      }
    }
    else if (request.Target is null)
    {
      response.SapWarning = "Chưa chọn công ty nên chưa kiểm tra "
        + MasterWords(request.DocumentType) + " với SAP.";
    }

    // Error text is rebuilt for every row, and skipped rows always get an empty one.
    foreach (var row in response.Rows)
      row.Error = row.SkipStatus.Length == 0 ? ErrorText(row.Issues) : "";

    // Counts include only issues on rows that are not skipped.
    response.ErrorCount = response.Rows
      .Where(r => r.SkipStatus.Length == 0)
      .Sum(r => r.Issues.Count(i => i.Severity == "error"));
    response.WarningCount = response.Rows
      .Where(r => r.SkipStatus.Length == 0)
      .Sum(r => r.Issues.Count(i => i.Severity == "warning"));
    var ready = response.Rows.Count(r => r.SkipStatus.Length == 0);
    // For example, with three rows of which one is skipped and two have no errors, ready is 2 and
    // Success is true; skipped rows never block, because their Error is empty.
    response.Success = ready > 0 && response.Rows.All(r => r.Error.Length == 0);
    var blocked = response.Rows.Count(r => r.SkipStatus.Length == 0 && r.Error.Length > 0);
    var advisory = response.Rows.Count(r => r.SkipStatus.Length == 0 && r.Error.Length == 0
      && r.Issues.Any(i => i.Severity == "warning"));
    // The message priority is: nothing left to import, then rows blocked by errors, then rows with
    // only warnings, and otherwise all clear.
    response.Message = ready == 0
      ? "Không còn chứng từ nào cần import."
      : blocked > 0
        ? "Có " + CountText(blocked, response.ErrorCount, "lỗi", "lỗi") + " cần sửa trước khi import."
        : advisory > 0
          ? "Dữ liệu hợp lệ; " + CountText(advisory, response.WarningCount, "có cảnh báo", "cảnh báo")
            + " nên xem lại."
          : "Dữ liệu hợp lệ, sẵn sàng import.";
    return response;
  }

  /// <summary>
  /// Issues are copied one by one, and a null list becomes empty, so later RemoveAll and Add calls
  /// are safe on the copy.
  /// </summary>
  private static DocumentImportPayloadRow Copy(DocumentImportPayloadRow input)
  {
    return new DocumentImportPayloadRow
    {
      RowNumber = input.RowNumber,
      ImportId = input.ImportId,
      Payload = input.Payload,
      SkipStatus = input.SkipStatus,
      PreviousDocEntry = input.PreviousDocEntry,
      PreviousDocNum = input.PreviousDocNum,
      PreviousMessage = input.PreviousMessage,
      Issues = (input.Issues ?? new List<DocumentIssue>()).Select(i => new DocumentIssue
      {
        Severity = i.Severity,
        Field = i.Field,
        Line = i.Line,
        Message = i.Message,
        Source = i.Source
      }).ToList()
    };
  }

  /// <summary>
  /// The "check" source is what ValidateAsync removes on the next run; severity defaults to error.
  /// </summary>
  private static void Check(DocumentImportPayloadRow row, string field, int? line, string message, string severity = "error")
  {
    row.Issues.Add(new DocumentIssue
    {
      Severity = severity,
      Field = field,
      Line = line,
      Message = message,
      Source = "check"
    });
  }

  /// <summary>
  /// A missing or null property gives "", strings are trimmed, and other kinds return their JSON
  /// text, so the number 5 gives "5".
  /// </summary>
  private static string Text(JsonElement element, string name)
  {
    if (!element.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
      return "";
    return value.ValueKind == JsonValueKind.String
      ? (value.GetString() ?? "").Trim()
      : value.ToString();
  }

  /// <summary>
  /// A manual journal's tax handling: with AutoVAT on, SAP adds the tax lines
  /// itself, so BaseSum is removed from every row. Otherwise rows carrying both
  /// a TaxGroup and a BaseSum are marked as tax lines (VatLine).
  /// </summary>
  private static void MarkTaxLines(JsonObject entry, JsonArray lines)
  {
    // AutoVAT is on only for "tYES" or "Y"; any other value, or no value, leaves it off.
    var auto = entry["AutoVAT"] is JsonValue value && (value.ToString() is "tYES" or "Y");
    if (auto)
    {
      foreach (var line in lines.OfType<JsonObject>())
        line.Remove("BaseSum");
      return;
    }

    // A row is marked VatLine only when both TaxGroup and BaseSum are non-blank; other rows are
    // left unchanged.
    foreach (var line in lines.OfType<JsonObject>())
    {
      if (line["TaxGroup"] is not JsonValue group || group.ToString().Trim().Length == 0)
        continue;
      if (line["BaseSum"] is JsonValue baseSum && baseSum.ToString().Trim().Length > 0)
        line["VatLine"] = "tYES";
    }
  }

  /// <summary>
  /// Per-row tax structure of a journal: a BaseSum must be a number, is not
  /// allowed with AutoVAT and otherwise needs a tax group.
  /// </summary>
  private static void JournalTaxStructure(DocumentImportPayloadRow row, JsonElement payload, List<JsonElement> lines)
  {
    // Rows are numbered from 1 for messages, and rows without a BaseSum are skipped; the checks
    // run in order, so each row gets at most one issue.
    var auto = AutomaticTax(payload);
    for (var i = 0; i < lines.Count; i++)
    {
      var line = lines[i];
      var number = i + 1;
      if (!line.TryGetProperty("BaseSum", out var baseSum)
        || baseSum.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        continue;

      if (Number(baseSum) is null)
        Check(row, "BaseSum", number, $"Dòng {number}: {JournalName("BaseSum", true)} phải là số ('{baseSum}').");
      else if (auto)
        Check(row, "BaseSum", number, $"Dòng {number}: bút toán {JournalName("AutoVAT", false)} = Yes thì SAP tự thêm dòng thuế; không ghi dòng thuế tự tay: xóa {JournalName("BaseSum", true)} (và dòng thuế đó), hoặc chọn {JournalName("AutoVAT", false)} = No.");
      else if (Text(line, "TaxGroup").Length == 0)
        Check(row, "TaxGroup", number, $"Dòng {number}: có {JournalName("BaseSum", true)} nhưng chưa có {JournalName("TaxGroup", true)}: dòng thuế cần nhóm thuế.");
    }
  }

  /// <summary>
  /// With AutoVAT on and a tax group on at least one row, the balance after
  /// SAP's own tax lines can only be confirmed later.
  /// </summary>
  private static bool TaxBalanceLater(JsonElement payload, List<JsonElement> lines)
    => AutomaticTax(payload) && lines.Any(l => Text(l, "TaxGroup").Length > 0);

  /// <summary>
  /// Checks each taxed row against the company's tax groups and rates at the posting date, then,
  /// with AutoVAT on, confirms that debits still equal credits once SAP's tax is added.
  /// </summary>
  private static void JournalTaxChecks(DocumentImportPayloadRow row, JsonElement payload,
    List<JsonElement> lines, Dictionary<string, TaxGroup>? taxGroups, int? decimals)
  {
    var taxed = lines
      .Select((l, i) => (Line: l, Number: i + 1, Group: Text(l, "TaxGroup")))
      .Where(x => x.Group.Length > 0)
      .ToList();
    if (taxed.Count == 0)
      return;

    var auto = AutomaticTax(payload);
    // Without tax-group data, nothing is checked; only an AutoVAT entry gets a warning that the
    // balance is unconfirmed.
    if (taxGroups is null)
    {
      if (auto)
        Check(row, "TaxGroup", null, "Chưa đọc được nhóm thuế và thuế suất nên chưa kiểm tra Nợ = Có sau khi SAP thêm dòng thuế; SAP kiểm tra khi tạo.", "warning");
      return;
    }

    var date = PostingDate(payload, "ReferenceDate");
    var rates = new Dictionary<int, double>();
    foreach (var (line, number, group) in taxed)
    {
      if (!taxGroups.TryGetValue(group, out var definition))
      {
        Check(row, "TaxGroup", number, $"Dòng {number}: {JournalName("TaxGroup", true)} '{group}' không có trong công ty. Chọn nhóm thuế trong danh sách.");
        continue;
      }
      if (!definition.Active)
        Check(row, "TaxGroup", number, $"Dòng {number}: nhóm thuế '{group}' ({definition.Name}) đang ngưng sử dụng (Inactive): SAP có thể từ chối.", "warning");
      // A group without a rate at the posting date is an error, and its row stays out of rates.
      var rate = definition.RateOn(date);
      if (rate is null)
      {
        Check(row, "TaxGroup", number, $"Dòng {number}: nhóm thuế '{group}' chưa có thuế suất hiệu lực tại ngày hạch toán {date:dd/MM/yyyy}. Khai thuế suất trong SAP hoặc sửa ngày.");
        continue;
      }
      rates[number] = rate.Value;

      if (!auto && line.TryGetProperty("BaseSum", out var baseSum)
        && Number(baseSum) is { } basis)
      {
        // For example, BaseSum 1000 at 10% with 0 decimals expects 100, and the tolerance is 1, so
        // a tax amount of 101 passes while 102 warns; without decimals the tolerance is 0.01.
        var expected = Round(basis * rate.Value / 100, decimals);
        // The row's tax amount is taken as Debit plus Credit.
        var amount = Amount(line, "Debit") + Amount(line, "Credit");
        if (Math.Abs(amount - expected) > (decimals is { } n ? Math.Pow(10, -n) : 0.01))
          Check(row, "Debit", number, $"Dòng {number}: tiền thuế {Format(amount)} khác {JournalName("BaseSum", true)} {Format(basis)} × {Format(rate.Value)}% = {Format(expected)}. Kiểm tra lại số tiền hoặc nhóm thuế.", "warning");
        var shortName = Text(line, "ShortName");
        // The account warning appears only when both accounts are non-empty and differ, ignoring
        // case.
        if (definition.Account.Length > 0 && shortName.Length > 0
          && !shortName.Equals(definition.Account, StringComparison.OrdinalIgnoreCase))
          Check(row, "ShortName", number, $"Dòng {number}: dòng thuế ghi vào '{shortName}', tài khoản thuế của nhóm '{group}' là '{definition.Account}'. Đúng ý thì bỏ qua cảnh báo này.", "warning");
      }
    }

    if (!auto)
    {
      // Without AutoVAT, tax groups on rows that carry no BaseSum are recorded
      // by SAP, but no tax amount is posted.
      if (taxed.All(x => !x.Line.TryGetProperty("BaseSum", out var baseSum)
        || baseSum.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined))
        Check(row, "AutoVAT", null, $"Bút toán có {JournalName("TaxGroup", true)} nhưng không có dòng thuế nào ({JournalName("BaseSum", true)}) và không bật {JournalName("AutoVAT", false)}: SAP chỉ ghi nhóm thuế, không tạo tiền thuế. Muốn SAP tự thêm dòng thuế thì chọn {JournalName("AutoVAT", false)} = Có.", "warning");
      return;
    }
    // The balance is skipped when any line is foreign-only, or when any taxed row lacked a known
    // group or rate, since the totals would be incomplete.
    if (lines.Any(ForeignOnly) || rates.Count != taxed.Count)
      return;

    var debit = 0d;
    var credit = 0d;
    for (var i = 0; i < lines.Count; i++)
    {
      var debitAmount = Amount(lines[i], "Debit");
      var creditAmount = Amount(lines[i], "Credit");
      // Rows without a rate use 0%, so their amounts are counted once.
      var vat = rates.GetValueOrDefault(i + 1, 0);
      // For example, a 1000 debit at 10% adds 1100 to debit, and an untaxed 1100 credit adds 1100
      // to credit, so the entry balances.
      debit += debitAmount + Round(debitAmount * vat / 100, decimals);
      credit += creditAmount + Round(creditAmount * vat / 100, decimals);
    }
    // The tolerance is half the smallest unit, for example 0.005 for 2 decimals, and 0.000001 when
    // decimals are unknown.
    var tolerance = decimals is { } places ? Math.Pow(10, -places) / 2 : 0.000001;
    if (Math.Abs(debit - credit) > tolerance)
      Check(row, "Debit", null, $"Bút toán lệch {Format(Math.Abs(debit - credit))} sau khi cộng tiền thuế SAP tự thêm (thuế suất ngày {date:dd/MM/yyyy}): tổng Nợ {Format(debit)}, tổng Có {Format(credit)}. Dòng đối ứng phải gồm cả tiền thuế.");
  }

  private static bool AutomaticTax(JsonElement payload)
  {
    var value = Text(payload, "AutoVAT");
    return value is "tYES" or "Y";
  }

  /// <summary>
  /// Names the master data SAP checks for the type; account payment is tested before payment, so it
  /// keeps its own wording.
  /// </summary>
  private static string MasterWords(string documentType)
    => MarketingDocumentTypes.IsAccountPayment(documentType)
      ? "tài khoản, cost center, nhóm thuế"
      : MarketingDocumentTypes.IsPayment(documentType)
        ? "mã đối tác, tài khoản"
        : MarketingDocumentTypes.IsJournal(documentType)
          ? "tài khoản, đối tác, cost center"
          : MarketingDocumentTypes.IsInventory(documentType)
            ? "mặt hàng, kho"
            : "mã khách hàng, mặt hàng, kho";
}
