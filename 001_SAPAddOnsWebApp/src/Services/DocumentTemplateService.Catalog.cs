/*
 * Builds the field catalog for one document type from the SAP Service Layer's OData `$metadata`,
 * read through a company session opened on the request's target. The header entity type comes from
 * the entity set, and the lines type comes from the lines navigation property. User-field
 * descriptions are paged in from UserFieldsMD, then AddFields turns the properties into catalog
 * fields. Journals and account payments also get dimension fields, and any type whose metadata has
 * CashFlowAssignments gets a cash-flow field. A metadata failure throws, whereas a failure while
 * reading descriptions only adds a warning.
 */
using System.Text.Json;
using System.Xml.Linq;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentTemplateService
{
    /// <summary>DOCUMENT_TEMPLATE: nhận target chứ không phải action + service key; tự tra credential.</summary>
    public async Task<DocumentTemplateCatalog> GetCatalogAsync(DocumentTemplateRequest request, CancellationToken cancellationToken)
    {
        var catalog = new DocumentTemplateCatalog { Saved = GetSaved(request) };
        var isPayment = MarketingDocumentTypes.IsPayment(request.DocumentType);
        var isAccountPayment = MarketingDocumentTypes.IsAccountPayment(request.DocumentType);
        var isJournal = MarketingDocumentTypes.IsJournal(request.DocumentType);
        // Branch and cash-flow company flags are queried only for payments and journals; every
        // other type gets (false, false), so it never gets the automatic BPLID or
        // CashFlowLineItemID presets.
        var (hasBranch, hasCashFlow) = isPayment || isJournal
            ? await CompanyFlagsAsync(request.Target, cancellationToken)
            : (false, false);
        // The session is disposed when the method returns, and every later request, including the
        // UserFieldsMD pages and dimensions, goes through it.
        using var session = await _sap.CreateCompanySessionAsync(request.Target, "", "", "", cancellationToken);
        var metadataResponse = await session.SendRequestAsync("$metadata", HttpMethod.Get, "", cancellationToken);
        if (!metadataResponse.Success)
        {
            // The error body's message may be either a plain string or an object holding a "value"
            // string; if the body cannot be read that way, the swallowed exceptions leave the
            // generic connection-and-permissions hint in the thrown message.
            string? message = "";
            try
            {
                using var errorDocument = JsonDocument.Parse(metadataResponse.ResponseBody);
                var value = errorDocument.RootElement.GetProperty("error").GetProperty("message");
                message = value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : value.GetProperty("value").GetString();
            }
            catch (JsonException) { }
            catch (KeyNotFoundException) { }
            catch (InvalidOperationException) { }
            throw new InvalidOperationException("Không đọc được danh sách field qua kết nối SAP đã chọn. " + (string.IsNullOrWhiteSpace(message) ? "Kiểm tra kết nối và quyền tài khoản SAP." : message));
        }
        var metadata = XDocument.Parse(metadataResponse.ResponseBody);
        var entity = MarketingDocumentTypes.Entity(request.DocumentType);
        // The entity set is matched by local name, ignoring the XML namespace; a missing set
        // throws, but a set without an EntityType attribute yields an empty name.
        var entityType = (metadata.Descendants().FirstOrDefault(p => p.Name.LocalName == "EntitySet" && p.Attribute("Name")?.Value == entity) ?? throw new InvalidOperationException("Kết nối SAP đã chọn không cung cấp metadata cho loại chứng từ này.")).Attribute("EntityType")?.Value ?? "";
        // A qualified name such as "NS.Documents" is reduced to "Documents" before its properties
        // are looked up.
        var header = Properties(metadata, entityType.Split('.').Last()).ToList();
        var navigation = header.FirstOrDefault(p => (string?)p.Attribute("Name") == MarketingDocumentTypes.LinesCollection(request.DocumentType));
        // The lines property (DocumentLines, JournalEntryLines or PaymentAccounts) names the lines type;
        // "Collection(NS.Type)" becomes "Type". With no such property the name is empty.
        var linesType = ((string?)navigation?.Attribute("Type") ?? "").Replace("Collection(", "").TrimEnd(')').Split('.').Last();
        var descriptions = new Dictionary<string, string>();
        try
        {
            // Payments other than account payments read descriptions from the header table only;
            // all other types read both the header and line tables.
            var tables = isPayment && !isAccountPayment
                ? new[] { Tables[request.DocumentType] }
                : new[] { Tables[request.DocumentType], LineTable(request.DocumentType) };
            foreach (var table in tables)
            {
                var next = $"UserFieldsMD?$filter=TableName eq '{table}'&$select=TableName,Name,Description";
                var visited = new HashSet<string>();
                // The visited set ends the loop if a next link repeats, so a server that returns
                // the same link cannot cause endless paging.
                while (!string.IsNullOrWhiteSpace(next) && visited.Add(next))
                {
                    var response = await session.SendRequestAsync(next, HttpMethod.Get, "", cancellationToken);
                    if (!response.Success) throw new InvalidOperationException();
                    using var jsonDocument = JsonDocument.Parse(response.ResponseBody);
                    foreach (var item in jsonDocument.RootElement.GetProperty("value").EnumerateArray())
                        descriptions[table + ".U_" + item.GetProperty("Name").GetString()] = item.GetProperty("Description").GetString() ?? "";
                    // Either nextLink spelling is accepted; when neither is present, next becomes
                    // empty and paging for this table stops.
                    next = jsonDocument.RootElement.TryGetProperty("odata.nextLink", out var right) || jsonDocument.RootElement.TryGetProperty("@odata.nextLink", out right) ? right.GetString() ?? "" : "";
                    // A next link that does not start with "UserFieldsMD?" aborts paging;
                    // descriptions read so far are kept, and the catch below adds a warning.
                    if (next.Length > 0 && !next.StartsWith("UserFieldsMD?", StringComparison.Ordinal)) throw new InvalidOperationException();
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception) { catalog.Warnings.Add("Không đọc được đầy đủ mô tả UDF. Các UDF vẫn lấy từ metadata; có thể sửa tên hiển thị khi chọn field."); }
        var isInventory = MarketingDocumentTypes.IsInventory(request.DocumentType);
        AddFields(catalog, header, "Header", Tables[request.DocumentType], descriptions, request.DocumentType);
        // Non-account payments get no lines, so no Lines fields are added for them.
        var lines = isPayment && !isAccountPayment
            ? new List<XElement>()
            : Properties(metadata, linesType).ToList();
        if (!isPayment || isAccountPayment)
            AddFields(catalog, lines, "Lines", LineTable(request.DocumentType), descriptions, request.DocumentType);
        if (isJournal)
        {
            // Journals apply dimensions with the default field set, whereas account payments pass
            // ProfitCenterFields.
            var dimensions = await ReadDimensionsAsync(session, cancellationToken);
            ApplyDimensions(catalog, dimensions);
            if (lines.Any(p => (string?)p.Attribute("Name") == "CashFlowAssignments"))
                catalog.Fields.Add(JournalCashFlowFieldInfo());
        }
        if (isAccountPayment)
        {
            var dimensions = await ReadDimensionsAsync(session, cancellationToken);
            ApplyDimensions(catalog, dimensions, ProfitCenterFields);
        }
        if (isPayment)
        {
            if (header.Any(p => (string?)p.Attribute("Name") == "CashFlowAssignments"))
                catalog.Fields.Add(PaymentCashFlowFieldInfo(request.DocumentType));
        }
        // For example, hasBranch true and hasCashFlow false gives ["BPLID"].
        var automaticPreset = (hasBranch
                ? new[] { "BPLID" }
                : Array.Empty<string>())
            .Concat(hasCashFlow
                ? new[] { "CashFlowLineItemID" }
                : Array.Empty<string>())
            .ToArray();
        // Journals place their automatic presets under DocumentLines[0] instead of at the top
        // level.
        var preset = isAccountPayment
            ? AccountPaymentPresetFields.Concat(automaticPreset)
            : isPayment
                ? PaymentPresetFields.Concat(automaticPreset)
                : isJournal
                    ? JournalPresetFields.Concat((hasBranch
                            ? new[] { "DocumentLines[0].BPLID" }
                            : Array.Empty<string>())
                        .Concat(hasCashFlow
                            ? new[] { "DocumentLines[0].CashFlowLineItemID" }
                            : Array.Empty<string>()))
                    : (isInventory ? InventoryPresetFields : PresetFields);
        // Only preset paths that match an added field's Path are kept, in their original order, so
        // presets for fields missing from this company's metadata drop out.
        catalog.Preset = preset.Where(path => catalog.Fields.Any(field => field.Path == path)).ToList();
        catalog.Warnings.Add("Tên field là gợi ý theo SAP B1; bạn có thể sửa tên hiển thị cho quen với người dùng. SAP vẫn kiểm tra điều kiện nghiệp vụ khi import.");
        return catalog;
    }
}
