/*
 * Imports rows from an uploaded Excel workbook into a SAP user-defined object or user table, and
 * reports the outcome row by row. LoadMetadataAsync reads the object's structure through a company
 * session, and every later step builds on that structure. CreateTemplateWorkbookAsync turns the
 * structure into a fill-in workbook with a very hidden __Metadata sheet. ValidateAsync parses an
 * upload against freshly loaded metadata and, only when every row is clean, parks the parsed rows
 * in an in-memory session. StartJob consumes that session once and posts the rows to SAP on a
 * background task; RetryFailed, GetJob and CreateResultWorkbook then work on the same job. All
 * reads and writes of a job's status and result list go through that job's Gate lock.
 */
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Import dữ liệu từ file Excel vào UDO/UDT.
///
/// Cấu trúc UDO/UDT đọc qua Service Layer của công ty đang chọn; dựng file mẫu, kiểm tra file tải lên,
/// rồi tạo từng dòng trong SAP và trả file kết quả.
/// </summary>
public sealed class UdoDataImportService
{
    /// <summary>
    /// Header of column 1 on every data sheet. Its value links child-sheet rows to their parent row
    /// and matches result rows back to workbook rows. ParseValues only reads metadata fields, so
    /// this value never reaches the SAP payload.
    /// </summary>
    private const string ImportKeyColumn = "__ImportKey";
    /// <summary>
    /// Name of the sheet written by AddMetadataSheet and read back by FileObject and
    /// ValidateEmbeddedMetadata. All three rely on the same layout: key in column A and value in
    /// column B on rows 2 to 6.
    /// </summary>
    private const string MetadataSheetName = "__Metadata";
    private const string InstructionsSheetName = "Instructions";
    private const string ResultSheetName = "ImportResult";
    /// <summary>
    /// Compared ordinally with the TemplateVersion row of an uploaded file. Changing this value
    /// makes every template generated earlier fail validation with a global error.
    /// </summary>
    private const string TemplateVersion = "1";
    private readonly UdfSapService _sapService;
    private readonly DbConfigurationService _configurations;

    /// <summary>
    /// Dòng đã gửi nhưng mất phản hồi: không biết SAP đã tạo hay chưa, nên không tự gửi lại.
    /// </summary>
    private const string UnknownStatus = "UNKNOWN";

    /// <summary>
    /// Câu báo lưu vào dòng có trạng thái UNKNOWN.
    /// </summary>
    private const string UnknownOutcomeMessage =
        "Chưa xác định: mất phản hồi từ SAP, dòng này có thể đã được tạo. "
        + "Kiểm tra trong SAP trước khi import lại; dòng này không tự gửi lại.";
    /// <summary>
    /// Validated uploads waiting for StartJob, keyed by a 32-character GUID string. StartJob
    /// removes an entry, so each one starts at most one job; CleanupExpired drops entries past
    /// their expiry. The entries live only in this instance's memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImportSession> _sessions = new();
    /// <summary>
    /// Jobs keyed by JobId, read by RetryFailed, GetJob and CreateResultWorkbook. The dictionary
    /// only protects adding and finding a job; changes to a job's own fields are guarded by
    /// ImportJob.Gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImportJob> _jobs = new();
    private readonly SapReadService _reads;
    private readonly UdoDataImportOptions _options;

    public UdoDataImportService(
        UdfSapService sapService,
        DbConfigurationService configurations,
        SapReadService reads,
        IOptions<UdoDataImportOptions> options)
    {
        _sapService = sapService;
        _configurations = configurations;
        _reads = reads;
        _options = options.Value;
    }

    /// <summary>
    /// Tên kênh ghi của công ty: DI API hay Service Layer.
    /// </summary>
    private string Channel(UdfSapTargetRow target)
    {
        // Produces a label used only in status messages. Any exception from ResolveServiceLayer is
        // swallowed and the label falls back to "SAP", so a configuration problem never breaks
        // message building.
        try { return _configurations.ResolveServiceLayer(target).ConnectionMethod == "DI_API" ? "DI API" : "Service Layer"; }
        catch { return "SAP"; }
    }

    /// <summary>
    /// Every failure ends as a response with Success false and a Message rather than an exception,
    /// including exceptions caught at the bottom. Order of checks: a code was entered, the entity
    /// name is well formed, a company was chosen, login works, SAP returns the object definition,
    /// the entity answers a read, and only then are fields and linked values loaded.
    /// </summary>
    public async Task<UdoMetadataResponse> LoadMetadataAsync(UdoMetadataRequest request, CancellationToken cancellationToken)
    {
        // Any value other than "UDT" (compared case-insensitively), including null or empty, is
        // treated as "UDO".
        string objectKind = NormalizeObjectKind(request.ObjectKind);
        // Recorded before defaults are filled in, so the UDT branch can rebuild the default entity
        // name from the table name SAP returns without overwriting a name the user typed.
        bool hasExplicitEntityName = !string.IsNullOrWhiteSpace(request.EntityName);
        // UDT: cho phép gõ tên bảng CÓ @ (đúng tên trong SAP, ví dụ @TEST1); UserTablesMD cần tên không có @.
        // UDO: mã UDO là mã của SAP (không có @).
        string udoCode = objectKind == "UDT" ? request.UdoCode.Trim().TrimStart('@') : request.UdoCode.Trim();
        // The default entity name is "U_" plus the table name for a UDT (TEST1 gives U_TEST1) and
        // the code itself for a UDO. A typed EntityName always takes precedence through
        // FirstNonEmpty.
        var response = new UdoMetadataResponse
        {
            ObjectKind = objectKind,
            UdoCode = udoCode,
            EntityName = FirstNonEmpty(
                    request.EntityName.Trim(),
                    objectKind == "UDT" ? "U_" + udoCode : udoCode)
        };

        if (string.IsNullOrWhiteSpace(response.UdoCode))
        {
            response.Message = objectKind == "UDT" ? "Nhập tên bảng UDT (ví dụ @MYTABLE)." : "Nhập mã UDO.";
            return response;
        }

        // The entity name is concatenated directly into request paths here and in later reads and
        // writes. Allowing only letters, digits and underscores keeps it a single path segment
        // without quotes or query characters.
        if (!IsODataIdentifier(response.EntityName))
        {
            response.Message = "Entity Name chỉ gồm chữ không dấu, số và dấu gạch dưới.";
            return response;
        }

        if (request.Target is null || string.IsNullOrWhiteSpace(request.Target.Name))
        {
            response.Message = "Chọn một công ty SAP.";
            return response;
        }

        try
        {
            // The session is disposed when the method returns. Every SAP request in this method,
            // including paged field reads, goes through it.
            using var sapSession = await _sapService.CreateCompanySessionAsync(
                request.Target,
                request.ServiceUser,
                request.ServicePassword,
                request.ProjectCode,
                cancellationToken);
            response.ServiceLayerLoginStatus = "CONNECTED";
            response.ServiceLayerLoginMessage = $"Đã kết nối SAP công ty {request.Target.Name} qua {Channel(request.Target)}.";
            // The disposable returned by ShareDiApi is held until the method returns, so it spans
            // all the metadata reads below.
            using var shared = sapSession.ShareDiApi();

            JsonDocument metadataDocument;
            // A UDT is described by UserTablesMD and a UDO by UserObjectsMD. Each branch fills
            // UdoName, ParentTable and ObjectType from differently named properties.
            if (objectKind == "UDT")
            {
                var tableMetadata = await sapSession.SendRequestAsync(
                    "UserTablesMD('" + EscapeOData(response.UdoCode) + "')",
                    HttpMethod.Get,
                    "",
                    cancellationToken);
                if (!tableMetadata.Success)
                {
                    response.Message = "Không tìm thấy bảng UDT '" + response.UdoCode
                        + "' trong công ty này (kiểm tra tên bảng, không cần gõ @). "
                        + ReadSapError(tableMetadata.ResponseBody, tableMetadata.Error);
                    return response;
                }

                // Not wrapped in using yet: the early return below disposes it by hand, and the
                // using block further down covers every later path.
                metadataDocument = JsonDocument.Parse(tableMetadata.ResponseBody);
                var root = metadataDocument.RootElement;
                response.UdoName = JsonString(root, "TableDescription");
                // The table name as SAP stores it replaces the typed one after its '@' is
                // stripped, so a typed "test1" can become SAP's "TEST1". ParentTable gets the '@'
                // back through NormalizeTable.
                response.UdoCode = FirstNonEmpty(JsonString(root, "TableName").TrimStart('@'), response.UdoCode);
                response.ParentTable = NormalizeTable(response.UdoCode);
                if (!hasExplicitEntityName)
                    response.EntityName = "U_" + response.UdoCode;
                response.ObjectType = JsonString(root, "TableType");

                // Màn này chỉ ghi được bảng độc lập: bảng đã gắn một UDO thì dòng phải đi qua UDO đó.
                if (response.ObjectType is not ("bott_NoObject" or "bott_NoObjectAutoIncrement"))
                {
                    // Disposed explicitly because this return comes before the using block that
                    // covers the other paths.
                    metadataDocument.Dispose();
                    response.Message =
                        $"Bảng UDT '{response.UdoCode}' thuộc loại '{response.ObjectType}' (gắn với một UDO): chọn kiểu UDO và nhập mã UDO của bảng này. "
                        + "Kiểu UDT chỉ dùng cho bảng No Object / No Object Auto Increment.";
                    return response;
                }
            }
            else
            {
                var objectMetadata = await sapSession.SendRequestAsync(
                    "UserObjectsMD('" + EscapeOData(response.UdoCode) + "')",
                    HttpMethod.Get,
                    "",
                    cancellationToken);
                if (!objectMetadata.Success)
                {
                    response.Message = "Không tìm thấy UDO '" + response.UdoCode
                        + "' trong công ty này (kiểm tra mã UDO). "
                        + ReadSapError(objectMetadata.ResponseBody, objectMetadata.Error);
                    return response;
                }

                metadataDocument = JsonDocument.Parse(objectMetadata.ResponseBody);
                var root = metadataDocument.RootElement;
                response.UdoName = JsonString(root, "Name");
                response.ParentTable = JsonString(root, "TableName");
                response.ObjectType = JsonString(root, "ObjectType");
            }

            // From here on, every return disposes the parsed definition, including returns from
            // inside the child-table loop.
            using (metadataDocument)
            {
                if (string.IsNullOrWhiteSpace(response.ParentTable))
                {
                    response.Message = "SAP trả về " + objectKind + " không có bảng chính.";
                    return response;
                }

                // A one-row read of the entity confirms that SAP exposes it under this name before
                // any template is built. A wrong Entity Name is reported here together with SAP's
                // own error text.
                var probe = await sapSession.SendRequestAsync(
                    response.EntityName + "?$top=1",
                    HttpMethod.Get,
                    "",
                    cancellationToken);
                if (!probe.Success)
                {
                    response.Message =
                        "SAP không mở được '" + response.EntityName
                        + "' để ghi dữ liệu. Sửa Entity Name (tên SAP đặt cho UDO / bảng này) rồi thử lại. "
                        + ReadSapError(probe.ResponseBody, probe.Error);
                    return response;
                }

                // One case-insensitive set for the whole workbook. "Header" is claimed first, so a
                // child object that is also named Header becomes Header_2.
                var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var parent = new UdoSheetMetadata
                {
                    SheetName = UniqueSheetName("Header", usedSheetNames),
                    TableName = NormalizeTable(response.ParentTable),
                    IsParent = true
                };
                // System fields (Code and Name, when the object has them) come before user fields.
                // The template's column order follows this list, so Code and Name sit right after
                // __ImportKey.
                parent.Fields.AddRange(SystemFields(response.ObjectType, objectKind));
                // Runs after the system fields are added because it only adjusts the Size of
                // fields named Code or Name.
                await SetSystemLengthsAsync(request.Target, parent, cancellationToken);
                parent.Fields.AddRange(await LoadUserFieldsAsync(sapSession, parent.TableName, cancellationToken));
                response.Sheets.Add(parent);

                var root = metadataDocument.RootElement;
                // Child tables exist only on UDO definitions. A UDT template always has a single
                // data sheet.
                if (objectKind == "UDO" &&
                    root.TryGetProperty("UserObjectMD_ChildTables", out var childTables) &&
                    childTables.ValueKind == JsonValueKind.Array)
                {
                    foreach (var child in childTables.EnumerateArray())
                    {
                        string childTable = NormalizeTable(JsonString(child, "TableName"));
                        if (string.IsNullOrWhiteSpace(childTable))
                            continue;
                        // The object name falls back to the table name without '@'. The collection
                        // name adds "Collection" unless the name already ends with it, so "LINES"
                        // becomes "LINESCollection". ParseWorkbook later uses that collection name
                        // as the payload key for the child rows.
                        string objectName = FirstNonEmpty(JsonString(child, "ObjectName"), childTable.TrimStart('@'));
                        string collectionName = objectName.EndsWith("Collection", StringComparison.OrdinalIgnoreCase)
                            ? objectName
                            : objectName + "Collection";
                        response.Sheets.Add(new UdoSheetMetadata
                        {
                            SheetName = UniqueSheetName(objectName, usedSheetNames),
                            TableName = childTable,
                            CollectionName = collectionName,
                            IsParent = false,
                            Fields = await LoadUserFieldsAsync(sapSession, childTable, cancellationToken)
                        });
                    }
                }
                // Fills LinkedValues and LinkedNote for fields that point to another table or UDO.
                // It catches its own read failures, so linked data never causes a metadata load to
                // fail.
                await LoadLinkedValuesAsync(request.Target, response, cancellationToken);

                response.Success = true;
                response.Message =
                    $"Đã đọc cấu trúc {objectKind} {response.UdoCode}: "
                    + $"{response.Sheets.Count} sheet, {response.Sheets.Sum(x => x.Fields.Count)} cột ghi được.";

                return response;
            }
        }
        catch (Exception exception)
        {
            // An exception before the CONNECTED status was set is a login failure, so it is also
            // copied to the login fields. A later exception leaves the login shown as connected.
            if (response.ServiceLayerLoginStatus != "CONNECTED")
            {
                response.ServiceLayerLoginStatus = "FAILED";
                response.ServiceLayerLoginMessage = exception.Message;
            }
            response.Message = exception.Message;
            return response;
        }
    }

    /// <summary>
    /// Metadata is loaded live. Any failure is rethrown as InvalidOperationException carrying the
    /// metadata message, so callers receive either a complete workbook or that message.
    /// </summary>
    public async Task<(byte[] Content, string FileName)> CreateTemplateWorkbookAsync(
        UdoMetadataRequest request,
        CancellationToken cancellationToken)
    {
        var metadata = await LoadMetadataAsync(request, cancellationToken);
        if (!metadata.Success)
            throw new InvalidOperationException(metadata.Message);

        using var workbook = new XLWorkbook();
        foreach (var sheetMetadata in metadata.Sheets)
        {
            var sheet = workbook.Worksheets.Add(sheetMetadata.SheetName);
            // __ImportKey is column 1 and field i is column i + 2. Header index i therefore maps
            // to Fields[i - 1], which is why both colour tests below guard with i > 0.
            var headers = new[] { ImportKeyColumn }.Concat(sheetMetadata.Fields.Select(x => x.PropertyName)).ToList();
            for (int i = 0; i < headers.Count; i++)
            {
                var cell = sheet.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                // Three header styles: the key column, required fields, and optional fields.
                // Together with the fill colour below, this is how the instructions' "red columns
                // are required" is shown.
                cell.Style.Font.FontColor = headers[i] == ImportKeyColumn
                    ? XLColor.FromHtml("#1E3A8A")
                    : (i > 0 && sheetMetadata.Fields[i - 1].Required) ? XLColor.FromHtml("#991B1B") : XLColor.FromHtml("#134E4A");
                cell.Style.Fill.BackgroundColor = headers[i] == ImportKeyColumn
                    ? XLColor.FromHtml("#DBEAFE")
                    : (i > 0 && sheetMetadata.Fields[i - 1].Required) ? XLColor.FromHtml("#FEE2E2") : XLColor.FromHtml("#CCFBF1");
            }
            sheet.SheetView.FreezeRows(1);
            sheet.Column(1).Width = 20;
            for (int i = 0; i < sheetMetadata.Fields.Count; i++)
            {
                var field = sheetMetadata.Fields[i];
                int columnNumber = i + 2;
                // Width is the name length plus 2, clamped to 14..30. For example, "U_Amount" (8
                // characters) gives 14, and a 40-character name gives 30.
                sheet.Column(columnNumber).Width = Math.Clamp(Math.Max(field.PropertyName.Length + 2, 14), 14, 30);
                string comment = $"{field.Description}\nType: {field.DataType}/{field.SubType}" +
                    (field.Size > 0 ? $"\nSize: {field.Size}" : "") + $"\nRequired: {(field.Required ? "Yes" : "No")}";
                // The header note promises a dropdown only when the linked list has at most
                // MaxInlineList codes, which is the same threshold used for building the list
                // below.
                if (field.LinkedValues.Count > 0)
                    comment += field.LinkedValues.Count <= MaxInlineList
                        ? $"\nLiên kết {LinkWords(field)}: chọn trong danh sách (\"mã – tên\") hoặc chỉ gõ mã. Mã ở sheet {ReferenceSheet}."
                        : $"\nLiên kết {LinkWords(field)}: gõ mã, tra mã ở sheet {ReferenceSheet}.";
                sheet.Cell(1, columnNumber).CreateComment().AddText(comment);

                // Danh sách chọn trong ô: giá trị hợp lệ viết thẳng vào validation (tối đa 240 ký tự),
                // cột liên kết trỏ vào danh sách dựng trong file.
                if (field.ValidValues.Count > 0)
                {
                    var items = field.ValidValues.Select(x => x.Value).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                    string expression = string.Join(",", items);
                    if (expression.Length <= 240 && items.All(x => !x.Contains(',')))
                        sheet.Range(2, columnNumber, _options.MaxRecords + 1, columnNumber)
                            .CreateDataValidation().List("\"" + expression + "\"", inCellDropdown: true);
                }
                else if (field.LinkedValues.Count > 0 && field.LinkedValues.Count <= MaxInlineList)
                {
                    // Linked codes are written as "code – name" items into a list that
                    // DocumentWorkbook keeps in the workbook, named by sheet and property. The
                    // rule and the widened column are applied only when AddList returns a range.
                    var range = DocumentWorkbook.AddList(
                        workbook,
                        sheetMetadata.SheetName + "." + field.PropertyName,
                        field.LinkedValues.Select(LinkedText).ToList());
                    if (range is not null)
                    {
                        DocumentWorkbook.AddListRule(sheet.Range(2, columnNumber, _options.MaxRecords + 1, columnNumber), range, flagUnknown: true);
                        sheet.Column(columnNumber).Width = DocumentWorkbook.ListWidth(range, sheet.Column(columnNumber).Width);
                    }
                }
            }

            // The filter spans the header row only, from __ImportKey to the last field column.
            sheet.Range(1, 1, 1, headers.Count).SetAutoFilter();
        }

        // Instructions, the very hidden metadata sheet and the reference sheet are added after all
        // data sheets, so the data sheets keep the first tab positions. A "__Lists" sheet, if
        // present, is then moved to the last position.
        AddInstructionsSheet(workbook, metadata);
        AddMetadataSheet(workbook, metadata);
        AddReferenceSheet(workbook, metadata);
        if (workbook.Worksheets.TryGetWorksheet("__Lists", out var listSource))
            listSource.Position = workbook.Worksheets.Count;
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // SafeFileName replaces characters that file names cannot contain with '_'. For example,
        // code TEST1 of kind UDT gives TEST1_UDT_Import_Template.xlsx.
        return (stream.ToArray(), SafeFileName(metadata.UdoCode) + "_" + metadata.ObjectKind + "_Import_Template.xlsx");
    }

    public async Task<UdoImportValidationResponse> ValidateAsync(
        IFormFile file,
        UdoMetadataRequest request,
        CancellationToken cancellationToken)
    {
        // Cheap checks run first: extension, size, and the object recorded in the file. Only after
        // they pass does the method log in to SAP.
        var response = new UdoImportValidationResponse { FileName = file.FileName };
        if (!file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            response.Message = "Chỉ nhận file Excel .xlsx.";
            return response;
        }

        // A zero-length upload and one above MaxUploadBytes are both rejected. The limit is shown
        // in whole megabytes by integer division, so 10,485,760 bytes shows as 10 MB.
        if (file.Length <= 0 || file.Length > _options.MaxUploadBytes)
        {
            response.Message = file.Length <= 0 ? "File Excel rỗng." : $"File quá lớn (tối đa {_options.MaxUploadBytes / 1024 / 1024} MB).";
            return response;
        }

        // The upload is read once into memory. The same bytes feed FileObject, the ClosedXML
        // parse, and the stored session that CreateResultWorkbook later reopens.
        byte[] bytes;
        await using (var source = file.OpenReadStream())
        using (var memory = new MemoryStream())
        {
            await source.CopyToAsync(memory, cancellationToken);
            bytes = memory.ToArray();
        }

        // So đối tượng ghi trong sheet ẩn __Metadata của file với đối tượng đang chọn trên form.
        var declared = request.UdoCode.Trim();
        string kind = NormalizeObjectKind(request.ObjectKind);
        string expectedObject = kind == "UDT" ? declared.TrimStart('@') : declared;
        // Runs only when the form names an object and the file's metadata sheet yields a code. An
        // empty kind in the file is not compared. A mismatch returns FileObjectCode and
        // FileObjectKind so the form can offer to switch the selected object.
        if (expectedObject.Length > 0 && FileObject(bytes) is var (fileObject, fileKind)
            && (!fileObject.Equals(expectedObject, StringComparison.OrdinalIgnoreCase)
                || (fileKind.Length > 0 && fileKind != kind)))
        {
            response.FileObjectCode = fileObject;
            response.FileObjectKind = fileKind;
            response.Message =
                $"File này là file mẫu của {ObjectWords(fileKind, fileObject)}, nhưng ô \"UDO / bảng UDT\" đang chọn {ObjectWords(kind, expectedObject)}. "
                + $"Chọn {ObjectWords(fileKind, fileObject)} rồi kiểm tra lại, hoặc tải file mẫu của {ObjectWords(kind, expectedObject)} để điền.";
            return response;
        }

        // Validation checks against SAP's current structure, not against what the template
        // recorded. Fields added or removed since the template was made show up as header errors.
        var metadata = await LoadMetadataAsync(request, cancellationToken);
        response.ServiceLayerLoginStatus = metadata.ServiceLayerLoginStatus;
        response.ServiceLayerLoginMessage = metadata.ServiceLayerLoginMessage;
        if (!metadata.Success)
        {
            response.Message = metadata.Message;
            return response;
        }

        ParseOutcome outcome;
        try
        {
            using var workbook = new XLWorkbook(new MemoryStream(bytes));
            // Any exception while opening or parsing the workbook, including a missing __ImportKey
            // column found by FindHeader, becomes the message "cannot read the Excel file"
            // followed by the exception text.
            outcome = ParseWorkbook(workbook, metadata);
        }
        catch (Exception exception)
        {
            response.Message = "Không đọc được file Excel. Lưu file dạng .xlsx rồi tải lên lại; nếu file đang mở trong Excel thì đóng trước. " + exception.Message;
            return response;
        }

        response.TotalRecords = outcome.Records.Count;
        response.TotalChildRows = outcome.TotalChildRows;
        // Exceeding MaxRecords is a global error: every row is still parsed and previewed, but
        // CanImport stays false.
        if (outcome.Records.Count > _options.MaxRecords)
            outcome.GlobalErrors.Add($"File có {outcome.Records.Count} dòng chính, quá giới hạn {_options.MaxRecords} dòng mỗi lần. Tách thành nhiều file.");

        // Adds row errors for Codes that already exist in SAP. It must run before the counts
        // below, because those errors turn rows INVALID.
        await MarkExistingCodesAsync(outcome.Records, metadata, request, cancellationToken);
        response.Records = outcome.Records.Select(ToPreview).ToList();
        response.InvalidRecords = response.Records.Count(x => x.Status == "INVALID");
        response.ValidRecords = response.TotalRecords - response.InvalidRecords;
        // An import is allowed only with no global errors, no invalid rows and at least one row.
        // Success instead reflects global errors alone, so a file with bad rows still reports
        // Success true.
        response.CanImport = outcome.GlobalErrors.Count == 0 && response.InvalidRecords == 0 && response.TotalRecords > 0;
        response.Success = outcome.GlobalErrors.Count == 0;
        // Three possible messages: ready to import; no data rows at all (naming the parent sheet
        // where data starts on row 2); or a failure prefix followed by every global error joined
        // with spaces.
        response.Message = response.CanImport
            ? $"File hợp lệ: {response.TotalRecords} dòng sẽ được tạo trong SAP."
            : response.TotalRecords == 0 && outcome.GlobalErrors.Count == 0
                ? "File chưa có dòng dữ liệu nào: điền từ dòng 2 của sheet " + metadata.Sheets.First(x => x.IsParent).SheetName + " rồi kiểm tra lại."
                : string.Join(" ", new[] {
                        response.InvalidRecords > 0
                            ? $"Chưa import được: sửa hết lỗi rồi kiểm tra lại ({response.InvalidRecords} dòng lỗi, xem cột Chi tiết)."
                            : "Chưa import được:" }
                    .Concat(outcome.GlobalErrors));

        if (response.CanImport)
        {
            // A session is stored only when the file can be imported. It keeps the raw bytes, the
            // original request, the metadata and the parsed payloads, so StartJob sends exactly
            // what was previewed and does not re-read SAP's structure.
            string sessionId = Guid.NewGuid().ToString("N");
            response.SessionId = sessionId;
            _sessions[sessionId] = new ImportSession
            {
                SessionId = sessionId,
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(_options.SessionTtlMinutes),
                FileName = file.FileName,
                FileBytes = bytes,
                Request = request,
                Metadata = metadata,
                Records = outcome.Records
            };
        }

        return response;
    }

    public UdoImportJobResponse StartJob(UdoImportStartRequest request)
    {
        CleanupExpired();
        // TryRemove makes the session single-use: a second start with the same id, or one after
        // cleanup, gets FAILED. The expiry check also rejects a session that is past its time but
        // has not been cleaned up yet.
        if (!_sessions.TryRemove(request.SessionId, out var session) || session.ExpiresAt < DateTimeOffset.UtcNow)
        {
            return new UdoImportJobResponse
            {
                Status = "FAILED",
                Message = "Kết quả kiểm tra đã hết hạn hoặc đã được import. Kiểm tra file lại trước khi import."
            };
        }

        var job = new ImportJob
        {
            JobId = Guid.NewGuid().ToString("N"),
            Session = session,
            Status = "READY",
            ServiceLayerLoginStatus = "CONNECTING",
            ServiceLayerLoginMessage = "Đang kết nối SAP qua " + Channel(session.Request.Target) + "...",
            Results = session.Records.Select(x => new UdoImportResultRecord
            {
                ImportKey = x.ImportKey,
                ExcelRow = x.ExcelRow,
                BusinessKey = x.BusinessKey,
                RequestBody = JsonSerializer.Serialize(x.Payload)
            }).ToList()
        };
        _jobs[job.JobId] = job;
        // The write activity is created before the background task and disposed inside it, so it
        // lasts for the whole run. Task.Run is not awaited; the caller gets the READY snapshot and
        // polls GetJob. RunJobAsync catches its own exceptions.
        var writing = SapWriteActivity.Begin("Import UDO / UDT");
        _ = Task.Run(async () => { using (writing) await RunJobAsync(job, false); });
        return ToJobResponse(job);
    }

    /// <summary>
    /// Chỉ chạy lại các dòng lỗi; dòng đã tạo hoặc chưa xác định không bị gửi lại.
    /// </summary>
    public UdoImportJobResponse RetryFailed(string jobId)
    {
        // Jobs live only in memory, so an unknown id is answered with a FAILED response rather
        // than an exception.
        if (!_jobs.TryGetValue(jobId, out var job))
            return new UdoImportJobResponse { JobId = jobId, Status = "FAILED", Message = "Không tìm thấy lần import này (ứng dụng đã khởi động lại?)." };
        // The status check and the switch to READY happen under one lock. Of two concurrent
        // retries, the second sees READY and only gets a snapshot, so the failed rows are not sent
        // twice.
        lock (job.Gate)
        {
            if (job.Status is "PROCESSING" or "READY")
                return ToJobResponse(job);
            // When nothing is FAILED, the status is left as it is and only the message changes.
            // UNKNOWN rows never count as retryable.
            if (job.Results.All(x => x.Status != "FAILED"))
            {
                job.Message = "Không có dòng lỗi nào để chạy lại.";
                return ToJobResponse(job);
            }
            job.Status = "READY";
            job.Message = "Đang chờ chạy lại các dòng lỗi.";
        }
        var writing = SapWriteActivity.Begin("Import UDO / UDT (gửi lại dòng lỗi)");
        _ = Task.Run(async () => { using (writing) await RunJobAsync(job, retryFailedOnly: true); });
        return ToJobResponse(job);
    }

    public UdoImportJobResponse GetJob(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
            return new UdoImportJobResponse { JobId = jobId, Status = "FAILED", Message = "Không tìm thấy lần import này (ứng dụng đã khởi động lại?)." };
        return ToJobResponse(job);
    }

    public byte[] CreateResultWorkbook(string jobId, bool failedOnly)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
            throw new InvalidOperationException("Không còn kết quả của lần import này (ứng dụng đã khởi động lại).");

        // Results are copied under the lock, so the workbook is built from a consistent snapshot
        // while a background run may still be changing the live objects.
        List<UdoImportResultRecord> results;
        lock (job.Gate)
            results = job.Results.Select(CloneResult).ToList();

        // Import keys to keep: all rows, or only FAILED ones when failedOnly is set. The
        // comparison is case-insensitive, matching how keys were deduplicated during parsing.
        var keys = results.Where(x => !failedOnly || x.Status == "FAILED")
            .Select(x => x.ImportKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The result workbook is the user's own uploaded file with status columns added, not a
        // rebuilt template.
        using var workbook = new XLWorkbook(new MemoryStream(job.Session.FileBytes));
        foreach (var metadata in job.Session.Metadata.Sheets)
        {
            var sheet = workbook.Worksheet(metadata.SheetName);
            int keyColumn = FindHeader(sheet, ImportKeyColumn);
            // In failed-only mode, rows whose key is not in the set are deleted on every data
            // sheet, so child rows of kept records stay and the trimmed file can be fixed and
            // uploaded again. Rows with a blank key are deleted too.
            if (failedOnly)
            {
                // Walking from the bottom up keeps the row numbers of rows not yet visited
                // unchanged as rows are deleted.
                for (int row = sheet.LastRowUsed()?.RowNumber() ?? 1; row >= 2; row--)
                {
                    string key = sheet.Cell(row, keyColumn).GetFormattedString().Trim();
                    if (!keys.Contains(key))
                        sheet.Row(row).Delete();
                }
            }
            // Only the parent sheet gets status columns, because results exist per parent record.
            if (!metadata.IsParent)
                continue;

            int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
            // Existing __Status and __ErrorMessage columns are reused, for example when a previous
            // result file is processed again. Otherwise they are appended after the last used
            // column. ValidateAndReadHeaders accepts both headers, so a result file can be
            // uploaded again.
            int statusColumn = FindHeader(sheet, "__Status", required: false);
            if (statusColumn == 0)
                statusColumn = ++lastColumn;
            int errorColumn = FindHeader(sheet, "__ErrorMessage", required: false);
            if (errorColumn == 0)
                errorColumn = ++lastColumn;
            sheet.Cell(1, statusColumn).Value = "__Status";
            sheet.Cell(1, errorColumn).Value = "__ErrorMessage";
            sheet.Range(1, statusColumn, 1, errorColumn).Style.Font.Bold = true;
            sheet.Range(1, statusColumn, 1, errorColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#7C3AED");
            sheet.Range(1, statusColumn, 1, errorColumn).Style.Font.FontColor = XLColor.White;

            for (int row = 2; row <= (sheet.LastRowUsed()?.RowNumber() ?? 1); row++)
            {
                string key = sheet.Cell(row, keyColumn).GetFormattedString().Trim();
                var result = results.FirstOrDefault(x => x.ImportKey.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (result is null)
                    continue;
                sheet.Cell(row, statusColumn).Value = StatusText(result.Status);
                // SafeExcel prefixes an apostrophe when text starts with =, +, - or @, so SAP's
                // message is shown as text rather than taken as a formula.
                sheet.Cell(row, errorColumn).Value = SafeExcel(result.ErrorMessage);
            }
            sheet.Columns(statusColumn, errorColumn).AdjustToContents();
        }

        // An ImportResult sheet carried over from an earlier result file is deleted first, because
        // adding a sheet with an existing name would fail.
        if (workbook.Worksheets.Any(x => x.Name.Equals(ResultSheetName, StringComparison.OrdinalIgnoreCase)))
            workbook.Worksheet(ResultSheetName).Delete();
        var results2 = workbook.Worksheets.Add(ResultSheetName);
        string[] columns = ["ImportKey", "ExcelRow", "BusinessKey", "Status", "Attempts", "HttpStatus", "CreatedKey", "ErrorCode", "ErrorMessage", "ProcessedAt"];
        AddHeader(results2, columns);
        var ordered = results.Where(x => !failedOnly || x.Status == "FAILED").OrderBy(x => x.ExcelRow).ToList();
        for (int r = 0; r < ordered.Count; r++)
        {
            var item = ordered[r];
            object?[] values = [
                item.ImportKey, item.ExcelRow, item.BusinessKey, StatusText(item.Status), item.Attempts, item.HttpStatus,
                item.CreatedKey, item.ErrorCode, SafeExcel(item.ErrorMessage),
                DateTimeOffset.TryParse(item.ProcessedAt, out var processed) ? processed.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") : ""
            ];
            for (int c = 0; c < values.Length; c++)
            {
                string value = values[c]?.ToString() ?? "";
                // Empty values are skipped, so cells for zero-length text stay truly empty rather
                // than holding "".
                if (!string.IsNullOrEmpty(value))
                    results2.Cell(r + 2, c + 1).Value = value;
            }
        }
        results2.SheetView.FreezeRows(1);
        results2.Columns().AdjustToContents();
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Runs on a background task with CancellationToken.None throughout, so the run continues after
    /// the HTTP request that started it has ended. Rows are sent one at a time in file order over a
    /// single login.
    /// </summary>
    private async Task RunJobAsync(ImportJob job, bool retryFailedOnly)
    {
        lock (job.Gate)
        {
            job.Status = "PROCESSING";
            job.Message = retryFailedOnly ? "Đang chạy lại các dòng lỗi." : "Đang tạo dữ liệu trong SAP.";
            job.ServiceLayerLoginStatus = "CONNECTING";
            job.ServiceLayerLoginMessage = "Đang kết nối SAP qua " + Channel(job.Session.Request.Target) + "...";
        }
        try
        {
            using var sapSession = await _sapService.CreateCompanySessionAsync(
                job.Session.Request.Target,
                job.Session.Request.ServiceUser,
                job.Session.Request.ServicePassword,
                job.Session.Request.ProjectCode,
                CancellationToken.None);
            lock (job.Gate)
            {
                job.ServiceLayerLoginStatus = "CONNECTED";
                job.ServiceLayerLoginMessage = $"Đã kết nối SAP công ty {job.Session.Request.Target.Name} qua {Channel(job.Session.Request.Target)}.";
            }
            // The loop walks the session's parsed records and finds each matching result by
            // ImportKey. Keys are unique here, because duplicate keys made rows INVALID and
            // blocked the import.
            foreach (var record in job.Session.Records)
            {
                UdoImportResultRecord result;
                lock (job.Gate)
                {
                    result = job.Results.First(x => x.ImportKey.Equals(record.ImportKey, StringComparison.OrdinalIgnoreCase));
                    // On a retry, every row that is not FAILED is skipped. SUCCESS and UNKNOWN
                    // rows are never sent again.
                    if (retryFailedOnly && result.Status != "FAILED")
                        continue;
                    result.Status = "PROCESSING";
                    result.ErrorCode = "";
                    result.ErrorMessage = "";
                }
                // Called outside the lock, so status polls are not held up while the POST and its
                // retries run.
                await ExecuteRecordAsync(sapSession, job.Session.Metadata, record, result);
            }

            lock (job.Gate)
            {
                int failed = job.Results.Count(x => x.Status == "FAILED");
                int unknown = job.Results.Count(x => x.Status == UnknownStatus);
                int success = job.Results.Count(x => x.Status == "SUCCESS");
                // Counts cover all results, including successes from earlier runs. For example, 3
                // created and none failed or unknown gives COMPLETED; 0 created with 2 failed
                // gives FAILED; 2 created with 1 unknown gives PARTIAL_SUCCESS.
                job.Status = failed + unknown == 0 ? "COMPLETED" : success == 0 ? "FAILED" : "PARTIAL_SUCCESS";
                job.Message = failed + unknown == 0
                    ? $"Xong: đã tạo {success} dòng."
                    : $"Xong: đã tạo {success} dòng, {failed} dòng lỗi" +
                        (unknown > 0
                            ? $", {unknown} dòng chưa xác định (kiểm tra trong SAP trước khi import lại; các dòng này không tự gửi lại)."
                            : ".");
            }
        }
        catch (Exception exception)
        {
            lock (job.Gate)
            {
                // Still CONNECTING means the login itself threw, so the login fields take the
                // error.
                if (job.ServiceLayerLoginStatus == "CONNECTING")
                {
                    job.ServiceLayerLoginStatus = "FAILED";
                    job.ServiceLayerLoginMessage = exception.Message;
                }
                // Rows that had not finished when the exception hit are marked FAILED with
                // LOGIN_OR_JOB_FAILED. A later RetryFailed therefore picks them up, while rows
                // already settled keep their status.
                foreach (var unfinished in job.Results.Where(x => x.Status is "PENDING" or "PROCESSING"))
                {
                    unfinished.Status = "FAILED";
                    unfinished.ErrorCode = "LOGIN_OR_JOB_FAILED";
                    unfinished.ErrorMessage = "Chưa gửi: " + exception.Message;
                    unfinished.ProcessedAt = DateTimeOffset.UtcNow.ToString("O");
                }
                job.Status = "FAILED";
                job.Message = exception.Message;
            }
        }
    }

    private async Task ExecuteRecordAsync(
        UdfSapService.UdfSapCompanySession sapSession,
        UdoMetadataResponse metadata,
        ParsedRecord record,
        UdoImportResultRecord result)
    {
        // The payload is serialised again here and replaces RequestBody, so the result shows what
        // this run actually sent.
        string entityName = metadata.EntityName;
        string payload = JsonSerializer.Serialize(record.Payload);
        result.RequestBody = payload;
        int attempt = 1;
        // At least one attempt is made even when MaxAttempts is 0 or negative. In that case the
        // check against MaxAttempts below ends the loop after the first refusal.
        while (attempt <= Math.Max(1, _options.MaxAttempts))
        {
            // Attempts is never reset, so the count keeps growing across retry runs of the same
            // row.
            result.Attempts++;
            try
            {
                var response = await sapSession.SendRequestAsync(entityName, HttpMethod.Post, payload, CancellationToken.None);
                result.HttpStatus = response.StatusCode;
                result.ResponseBody = response.ResponseBody;
                result.ProcessedAt = DateTimeOffset.UtcNow.ToString("O");
                if (response.Success)
                {
                    result.Status = "SUCCESS";
                    // CreatedKey is the first non-empty value of Code, DocEntry or DocNum in SAP's
                    // response body.
                    result.CreatedKey = ReadCreatedKey(response.ResponseBody);
                    break;
                }

                // The error code and message are filled in before the committed check, so a write
                // counted as created below still carries SAP's error text.
                result.ErrorCode = ReadSapErrorCode(response.ResponseBody);
                result.ErrorMessage = ReadSapError(response.ResponseBody, response.Error);
                // DI API báo lỗi nhưng kèm "committed": true: dòng đã được ghi.
                if (IsDiWriteCommitted(response.ResponseBody))
                {
                    result.Status = "SUCCESS";
                    break;
                }
                // Checked after the committed test. A 0, 408, or 5xx reply other than 503 means
                // SAP may have written the row, so the row is never re-posted; SettleAsync tries
                // to find out by reading.
                if (IsOutcomeUnknown(response.StatusCode))
                {
                    // Không có phản hồi rõ ràng: dòng có thể đã được tạo, không gửi lại.
                    result.Status = UnknownStatus;
                    result.ErrorCode = "OUTCOME_UNKNOWN";
                    result.ErrorMessage = UnknownOutcomeMessage + $" HTTP {response.StatusCode}: {result.ErrorMessage}";
                    await SettleAsync(sapSession, metadata, record, result);
                    break;
                }

                // Only 429 and 503 are retried, up to MaxAttempts. Any other error status, such as
                // a 400 validation error, ends the row as FAILED on the first attempt.
                if (!IsRefusedBeforeProcessing(response.StatusCode) || attempt >= _options.MaxAttempts)
                {
                    result.Status = "FAILED";
                    break;
                }
            }
            catch (SapTransport.RequestNotSentException refused)
            {
                // Request chưa rời máy: chắc chắn chưa tạo gì trong SAP.
                result.HttpStatus = 0;
                result.Status = "FAILED";
                result.ErrorCode = "NOT_SENT";
                result.ErrorMessage = "Chưa gửi: " + refused.Message;
                result.ProcessedAt = DateTimeOffset.UtcNow.ToString("O");
                break;
            }
            catch (Exception exception)
            {
                result.HttpStatus = 0;
                result.Status = UnknownStatus;
                result.ErrorCode = "OUTCOME_UNKNOWN";
                result.ErrorMessage = UnknownOutcomeMessage + " " + exception.Message;
                result.ProcessedAt = DateTimeOffset.UtcNow.ToString("O");
                await SettleAsync(sapSession, metadata, record, result);
                return;
            }
            // The delay grows linearly. With RetryDelayMilliseconds 1000, the waits are 1 s after
            // attempt 1 and 2 s after attempt 2.
            await Task.Delay(_options.RetryDelayMilliseconds * attempt);
            attempt++;
        }
    }

    /// <summary>
    /// Sau khi mất phản hồi, đọc lại SAP theo Code để biết dòng đã được tạo hay chưa.
    /// Không đọc được thì giữ nguyên trạng thái UNKNOWN.
    /// </summary>
    private static async Task SettleAsync(
        UdfSapService.UdfSapCompanySession sapSession,
        UdoMetadataResponse metadata,
        ParsedRecord record,
        UdoImportResultRecord result)
    {
        // Without a Code there is nothing to look up. This covers auto-increment tables and UDOs
        // without a Code field, so those rows stay UNKNOWN.
        if (string.IsNullOrWhiteSpace(record.BusinessKey))
            return;
        try
        {
            // Quotes are doubled for OData and the whole filter is URL-encoded. For example, Code
            // O'Neil is sent as Code eq 'O''Neil'.
            string filter = Uri.EscapeDataString("Code eq '" + EscapeOData(record.BusinessKey) + "'");
            var check = await sapSession.SendRequestAsync(
                $"{metadata.EntityName}?$select=Code&$filter={filter}",
                HttpMethod.Get,
                "",
                CancellationToken.None);
            if (!check.Success)
                return;
            using var document = JsonDocument.Parse(check.ResponseBody);
            // A case-insensitive match on Code confirms the row exists, so the row becomes SUCCESS
            // with the Code as CreatedKey.
            if (document.RootElement.TryGetProperty("value", out var value)
                && value.EnumerateArray().Any(v => JsonString(v, "Code").Equals(record.BusinessKey, StringComparison.OrdinalIgnoreCase)))
            {
                result.Status = "SUCCESS";
                result.CreatedKey = record.BusinessKey;
                result.ErrorCode = "";
                result.ErrorMessage = "Đã tạo (xác nhận lại bằng cách đọc SAP sau khi mất phản hồi).";
            }
            else
            {
                // A successful read that does not contain the Code is taken as proof that nothing
                // was created. The row becomes FAILED (NO_REPLY), which makes it retryable.
                result.Status = "FAILED";
                result.ErrorCode = "NO_REPLY";
                result.ErrorMessage = "Mất phản hồi từ SAP; đọc lại SAP thấy Code này chưa có, có thể chạy lại dòng lỗi.";
            }
        }
        catch
        {
            // Giữ nguyên UNKNOWN: lỗi khi xác nhận lại không phải bằng chứng là chưa tạo.
        }
    }

    /// <summary>
    /// Labels used in the result workbook. Any status outside the list is shown as it is.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "SUCCESS" => "Đã tạo",
        "FAILED" => "Lỗi",
        UnknownStatus => "Chưa xác định",
        "PROCESSING" => "Đang tạo",
        "PENDING" => "Chờ",
        _ => status
    };

    private async Task LoadLinkedValuesAsync(
        UdfSapTargetRow target,
        UdoMetadataResponse metadata,
        CancellationToken cancellationToken)
    {
        // Đọc trong công ty đang chọn: ghi vào công ty A mà gợi ý mã của công ty B là sai.
        var fields = metadata.Sheets
            .SelectMany(s => s.Fields.Select(f => (Sheet: s, Field: f)))
            .Where(x => x.Field.ValidValues.Count == 0 && (x.Field.LinkedTable.Length > 0 || x.Field.LinkedUdo.Length > 0))
            .ToList();
        if (fields.Count == 0)
            return;

        try
        {
            // Reads use the same company as the target, so suggested codes always come from the
            // company being written to.
            await using var reads = _reads.Open(target);
            var linked = new UdfLinkedLists(reads);
            foreach (var (sheet, field) in fields)
            {
                var link = new UdfLinkedLists.Link(sheet.TableName, field.PropertyName, field.LinkedTable, field.LinkedUdo);
                var rows = await linked.RowsAsync(link, field.PropertyName, cancellationToken);
                // Each pair becomes a value and description. A null list leaves the field with no
                // linked values, so TryConvert accepts the field as free text.
                field.LinkedValues = rows.Values?.Select(v => new UdfSapFieldValue(v.Item1, v.Item2)).ToList() ?? [];
                // The note from the reader wins. When there is no note and the reader gives no
                // dropdown, the note says the list is too long and points to the reference sheet;
                // with a dropdown the note is empty.
                field.LinkedNote = rows.Note ?? (rows.Dropdown
                    ? string.Empty
                    : $"Cột {field.PropertyName}: {field.LinkedValues.Count:N0} mã, quá nhiều để làm danh sách chọn trong ô; gõ mã, tra mã ở sheet {ReferenceSheet}.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            foreach (var (_, field) in fields)
                field.LinkedNote = "Không đọc được bảng liên kết; nhập tự do, SAP kiểm tra khi ghi. " + SapReadQueries.Reason(exception);
        }
    }

    /// <summary>
    /// Đọc độ dài thật của cột Code/Name từ SAP để kiểm tra độ dài khi đọc file.
    /// </summary>
    private async Task SetSystemLengthsAsync(UdfSapTargetRow target, UdoSheetMetadata sheet, CancellationToken cancellationToken)
    {
        // Only the Code and Name system fields are adjusted, and only on the sheet passed in.
        // LoadMetadataAsync calls this for the parent sheet only.
        var system = sheet.Fields.Where(f => f.PropertyName is "Code" or "Name").ToList();
        if (system.Count == 0)
            return;
        try
        {
            await using var reads = _reads.Open(target);
            // Column lengths come from the "MdColumnLengths" read for this one table. A row
            // updates a field only when its ColumnName matches case-insensitively and its Length
            // parses as a positive integer.
            var result = await reads.ReadAsync("MdColumnLengths", SapReadArgs.List("tables", [sheet.TableName]), cancellationToken);
            foreach (var row in result.Rows)
            {
                var field = system.FirstOrDefault(f =>
                    f.PropertyName.Equals(Convert.ToString(row["ColumnName"], CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
                if (field is not null && int.TryParse(Convert.ToString(row["Length"], CultureInfo.InvariantCulture), out int length) && length > 0)
                    field.Size = length;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Không đọc được độ dài thì bỏ qua kiểm tra độ dài.
        }
    }

    private ParseOutcome ParseWorkbook(XLWorkbook workbook, UdoMetadataResponse metadata)
    {
        var outcome = new ParseOutcome();
        // Metadata mismatches are added as global errors, but parsing continues so the preview
        // still lists row-level problems.
        ValidateEmbeddedMetadata(workbook, metadata, outcome.GlobalErrors);
        var parentMetadata = metadata.Sheets.Single(x => x.IsParent);
        var children = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.OrdinalIgnoreCase);
        var childErrors = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Child sheets are parsed before the parent sheet so their rows, grouped by import key,
        // are ready to attach when each parent row is read.
        foreach (var metadataSheet in metadata.Sheets.Where(x => !x.IsParent))
        {
            if (!workbook.Worksheets.TryGetWorksheet(metadataSheet.SheetName, out var sheet))
            {
                outcome.GlobalErrors.Add($"File thiếu sheet '{metadataSheet.SheetName}'. Tải file mẫu mới rồi điền lại.");
                continue;
            }
            var headers = ValidateAndReadHeaders(sheet, metadataSheet, outcome.GlobalErrors);
            if (headers.Count == 0)
                continue;
            int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
            for (int row = 2; row <= lastRow; row++)
            {
                // Fully blank rows are skipped. TotalChildRows counts every other child row,
                // including rows rejected for a missing key.
                if (IsDataRowBlank(sheet, row, headers.Keys)) continue;
                outcome.TotalChildRows++;
                string key = ReadText(sheet.Cell(row, headers[ImportKeyColumn]));
                if (string.IsNullOrWhiteSpace(key))
                {
                    outcome.GlobalErrors.Add($"Sheet {sheet.Name} dòng {row}: thiếu {ImportKeyColumn} (mã nối dòng con với dòng chính ở sheet Header).");
                    continue;
                }
                var rowErrors = new List<string>();
                // Child rows are converted exactly like parent rows. Their errors are kept by
                // import key and later added to the matching parent record, so one bad child line
                // makes the whole parent INVALID.
                var payload = ParseValues(sheet, row, headers, metadataSheet, rowErrors, $"Sheet {sheet.Name} dòng {row}");
                if (!children.TryGetValue(key, out var rows))
                {
                    rows = [];
                    children[key] = rows;
                }
                // Each row copy is tagged with its sheet's collection name, so rows from different
                // child sheets under the same import key can be split into separate collections
                // later.
                rows.Add(new Dictionary<string, object?>(payload, StringComparer.OrdinalIgnoreCase)
                {
                    ["__CollectionName"] = metadataSheet.CollectionName
                });
                if (rowErrors.Count > 0)
                {
                    if (!childErrors.TryGetValue(key, out var list))
                    {
                        list = [];
                        childErrors[key] = list;
                    }
                    list.AddRange(rowErrors);
                }
            }
        }

        if (!workbook.Worksheets.TryGetWorksheet(parentMetadata.SheetName, out var parentSheet))
        {
            outcome.GlobalErrors.Add($"File thiếu sheet '{parentMetadata.SheetName}'. Tải file mẫu mới rồi điền lại.");
            return outcome;
        }
        var parentHeaders = ValidateAndReadHeaders(parentSheet, parentMetadata, outcome.GlobalErrors);
        if (parentHeaders.Count == 0)
            return outcome;

        // The first occurrence of a key is accepted and every later duplicate gets an error.
        // Comparison is case-insensitive, so "a1" and "A1" clash.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int rowCount = parentSheet.LastRowUsed()?.RowNumber() ?? 1;
        for (int row = 2; row <= rowCount; row++)
        {
            if (IsDataRowBlank(parentSheet, row, parentHeaders.Keys))
                continue;
            var record = new ParsedRecord { ExcelRow = row };
            record.ImportKey = ReadText(parentSheet.Cell(row, parentHeaders[ImportKeyColumn]));
            if (string.IsNullOrWhiteSpace(record.ImportKey))
                record.Errors.Add($"Dòng {row}: thiếu {ImportKeyColumn} (gõ một mã bất kỳ, không trùng, ví dụ 1, 2, 3).");
            else if (!keys.Add(record.ImportKey))
                record.Errors.Add($"Dòng {row}: {ImportKeyColumn} '{record.ImportKey}' bị trùng với dòng khác.");
            record.Payload = ParseValues(parentSheet, row, parentHeaders, parentMetadata, record.Errors, $"Dòng {row}");
            // BusinessKey is the parsed Code value, or empty when the sheet has no Code column or
            // the cell is blank. Existing-Code checks, duplicate-Code checks and SettleAsync all
            // rely on it.
            record.BusinessKey = record.Payload.TryGetValue("Code", out var code) ? code?.ToString() ?? "" : "";
            if (children.TryGetValue(record.ImportKey, out var rows))
            {
                // Child rows are grouped by collection and stored as lists in the payload. For
                // example, key 1 with two LINES rows and one NOTES row gives LINESCollection with
                // 2 entries and NOTESCollection with 1, and ChildRows becomes 3. The tag is
                // removed from each row before storing.
                foreach (var group in rows.GroupBy(x => x["__CollectionName"]?.ToString() ?? "", StringComparer.OrdinalIgnoreCase))
                {
                    var normalized = group.Select(x => x.Where(y => y.Key != "__CollectionName").ToDictionary(y => y.Key, y => y.Value)).ToList();
                    record.Payload[group.Key] = normalized;
                    record.ChildRows += normalized.Count;
                }
            }
            if (childErrors.TryGetValue(record.ImportKey, out var errors))
                record.Errors.AddRange(errors);
            outcome.Records.Add(record);
        }

        // Child keys that no parent row carries become global errors, because those rows would
        // otherwise be dropped without notice.
        var parentKeys = outcome.Records.Select(x => x.ImportKey).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string key in children.Keys.Where(x => !parentKeys.Contains(x)))
            outcome.GlobalErrors.Add($"Có dòng con với {ImportKeyColumn} '{key}' nhưng sheet Header không có dòng chính nào mang mã này.");
        // Every row in a group that shares a Code is flagged, not only the later ones, since the
        // file does not show which one is intended.
        foreach (var group in outcome.Records.Where(x => !string.IsNullOrWhiteSpace(x.BusinessKey))
                     .GroupBy(x => x.BusinessKey, StringComparer.OrdinalIgnoreCase)
                     .Where(x => x.Count() > 1))
        {
            foreach (var record in group)
                record.Errors.Add($"Code '{group.Key}' có hơn một dòng trong file.");
        }
        return outcome;
    }

    private static Dictionary<string, int> ValidateAndReadHeaders(
        IXLWorksheet sheet,
        UdoSheetMetadata metadata,
        List<string> errors)
    {
        // Headers must be a metadata field, __ImportKey, or one of the two status columns added by
        // result workbooks. Comparison is case-insensitive and blank header cells are ignored.
        var allowed = metadata.Fields.Select(x => x.PropertyName).Append(ImportKeyColumn).Append("__Status").Append("__ErrorMessage").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        for (int column = 1; column <= lastColumn; column++)
        {
            string header = sheet.Cell(1, column).GetFormattedString().Trim();
            if (string.IsNullOrWhiteSpace(header))
                continue;
            if (!allowed.Contains(header))
                errors.Add($"Sheet {sheet.Name}: cột '{header}' không có trong SAP (tải file mẫu mới nếu field đã đổi).");
            else if (!headers.TryAdd(header, column))
                errors.Add($"Sheet {sheet.Name}: cột '{header}' bị lặp.");
        }
        if (!headers.ContainsKey(ImportKeyColumn))
            errors.Add($"Sheet {sheet.Name}: thiếu cột {ImportKeyColumn}.");
        foreach (var field in metadata.Fields.Where(x => x.Required))
        {
            if (!headers.ContainsKey(field.PropertyName))
                errors.Add($"Sheet {sheet.Name}: thiếu cột bắt buộc '{field.PropertyName}'.");
        }
        // Without __ImportKey an empty map is returned and callers skip the sheet. A missing
        // required column only adds an error, and the sheet is still parsed.
        return headers.ContainsKey(ImportKeyColumn) ? headers : [];
    }

    private static Dictionary<string, object?> ParseValues(
        IXLWorksheet sheet,
        int row,
        Dictionary<string, int> header,
        UdoSheetMetadata metadata,
        List<string> errors,
        string location)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in metadata.Fields)
        {
            // Fields with no column in the file are left out of the payload, so SAP applies its
            // own default for them.
            if (!header.TryGetValue(field.PropertyName, out int column))
                continue;
            var cell = sheet.Cell(row, column);
            // A blank cell is never sent; it only fails when the field is required. To send an
            // empty string, the cell must hold the marker that TryConvert translates.
            if (IsBlank(cell))
            {
                if (field.Required)
                    errors.Add($"{location}: thiếu '{field.PropertyName}' (bắt buộc).");
                continue;
            }
            if (TryConvert(cell, field, out object? value, out string error))
                result[field.PropertyName] = value;
            else
                errors.Add($"{location}: '{field.PropertyName}' {error}");
        }
        return result;
    }

    private async Task MarkExistingCodesAsync(
        List<ParsedRecord> records,
        UdoMetadataResponse metadata,
        UdoMetadataRequest request,
        CancellationToken cancellationToken)
    {
        // The check runs only if some sheet has a Code field. Document-style UDOs without Code
        // skip it entirely.
        if (!metadata.Sheets.SelectMany(x => x.Fields).Any(x => x.PropertyName.Equals("Code", StringComparison.OrdinalIgnoreCase)))
            return;
        // Rows that already have errors are left out, since they cannot be imported anyway. The
        // check opens its own SAP session.
        var candidates = records.Where(x => x.Errors.Count == 0 && !string.IsNullOrWhiteSpace(x.BusinessKey)).ToList();
        if (candidates.Count == 0 || request.Target is null) return;
        try
        {
            using var sapSession = await _sapService.CreateCompanySessionAsync(request.Target, request.ServiceUser, request.ServicePassword, request.ProjectCode, cancellationToken);
            // Codes are checked in batches of 20 joined with or. For example, A and B give Code eq
            // 'A' or Code eq 'B'. $top=1000 is well above the at most 20 matches a batch can
            // return.
            foreach (var chunk in candidates.Chunk(20))
            {
                string filter = string.Join(" or ", chunk.Select(x => "Code eq '" + EscapeOData(x.BusinessKey) + "'"));
                string endpoint = metadata.EntityName + $"?$select=Code&$filter={Uri.EscapeDataString(filter)}&$top=1000";
                var response = await sapSession.SendRequestAsync(endpoint, HttpMethod.Get, "", cancellationToken);
                if (!response.Success)
                {
                    // A failed batch read adds an error to each of its rows, which makes them
                    // INVALID and blocks the import rather than letting unchecked Codes through.
                    foreach (var item in chunk)
                        item.Errors.Add("Không kiểm được Code đã có trong SAP chưa: " + ReadSapError(response.ResponseBody, response.Error));
                    continue;
                }
                using var document = JsonDocument.Parse(response.ResponseBody);
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (document.RootElement.TryGetProperty("value", out var value))
                {
                    foreach (var item in value.EnumerateArray())
                        existing.Add(JsonString(item, "Code"));
                }
                foreach (var item in chunk.Where(x => existing.Contains(x.BusinessKey)))
                    item.Errors.Add("Code '" + item.BusinessKey + "' đã có trong SAP (màn này chỉ thêm mới, không sửa).");
            }
        }
        catch (Exception exception)
        {
            // An exception adds the error to every candidate, including rows in batches already
            // checked.
            foreach (var item in candidates)
                item.Errors.Add("Không kiểm được Code đã có trong SAP chưa: " + exception.Message);
        }
    }

    /// <summary>
    /// Gõ "__EMPTY__" vào ô để gửi chữ rỗng. (Bỏ trống cả ô thì nghĩa là không gửi.)
    /// </summary>
    private const string EmptyValueMarker = "__EMPTY__";

    /// <summary>
    /// Tried in this order with exact, culture-invariant parsing. For example, "22/10/2026" matches
    /// dd/MM/yyyy and is sent as 2026-10-22, and "20261022" matches yyyyMMdd.
    /// </summary>
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "yyyyMMdd"];

    /// <summary>
    /// Single-digit hours are allowed. For example, "8:30" parses and is sent as 08:30:00.
    /// </summary>
    private static readonly string[] TimeFormats = ["H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss"];

    /// <summary>
    /// Checks run in a fixed order: SAP valid values, then linked codes, then time, date, integer
    /// and decimal types, and finally text length. The first two replace the text with SAP's own
    /// spelling before any type check runs.
    /// </summary>
    private static bool TryConvert(IXLCell cell, UdoFieldMetadata field, out object? value, out string error)
    {
        value = null;
        error = "có giá trị không hợp lệ.";
        string text = ReadText(cell);
        // Tra không phân biệt hoa thường rồi ghi lại đúng giá trị SAP kê.
        var valid = field.ValidValues.FirstOrDefault(x => x.Value.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (field.ValidValues.Count > 0)
        {
            if (valid is null)
            {
                // The error lists every allowed value, with its description in brackets when there
                // is one.
                error = "phải là một trong: " + string.Join(", ", field.ValidValues.Select(x => string.IsNullOrWhiteSpace(x.Description) ? x.Value : x.Value + " (" + x.Description + ")")) + ".";
                return false;
            }
            text = valid.Value;
        }
        else if (field.LinkedValues.Count > 0)
        {
            // Ô "Mã – Tên" tra theo mã.
            string code = text.Contains(" – ", StringComparison.Ordinal) ? DocumentValueMapper.CodeOf(text, code => field.LinkedValues.Any(x => x.Value.Equals(code, StringComparison.OrdinalIgnoreCase))) : text;
            var linked = field.LinkedValues.FirstOrDefault(x => x.Value.Equals(code, StringComparison.OrdinalIgnoreCase));
            if (linked is null)
            {
                error = $"\"{text}\" không có trong {LinkWords(field)}. Chọn trong danh sách của ô, hoặc tra mã ở sheet {ReferenceSheet}.";
                return false;
            }
            code = linked.Value;
            text = code;
        }

        // Giờ kiểm tra trước ngày: cột giờ cũng có kiểu db_Date.
        if (field.DataType.Equals("db_Date", StringComparison.OrdinalIgnoreCase) && field.SubType.Equals("st_Time", StringComparison.OrdinalIgnoreCase))
        {
            // For a date-time cell only the clock part is kept.
            if (cell.DataType == XLDataType.DateTime)
            {
                value = cell.GetDateTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                return true;
            }
            if (cell.DataType == XLDataType.TimeSpan)
            {
                var time = cell.GetTimeSpan();
                if (time >= TimeSpan.Zero && time < TimeSpan.FromDays(1))
                {
                    value = time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
                    return true;
                }
            }
            if (cell.DataType == XLDataType.Number)
            {
                // Giờ của Excel là phần thập phân của một ngày.
                double excelTime = cell.GetDouble();
                // Excel stores a time as a fraction of a day. For example, 0.5 becomes 12:00:00,
                // and values of 1 or more are rejected here.
                if (excelTime >= 0 && excelTime < 1)
                {
                    value = TimeSpan.FromDays(cell.GetDouble()).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
                    return true;
                }
            }
            if (DateTime.TryParseExact(text, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                value = parsed.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                return true;
            }
            error = "phải là giờ, ví dụ 08:30 hoặc 14:05:00.";
            return false;
        }

        if (field.DataType.Equals("db_Date", StringComparison.OrdinalIgnoreCase))
        {
            // Both Excel date cells and typed dates are sent as yyyy-MM-dd.
            if (cell.DataType == XLDataType.DateTime)
                value = cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            else if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                value = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            else
            {
                error = "phải là ngày: ô dạng ngày của Excel, hoặc gõ dd/MM/yyyy (ví dụ 22/10/2026) hay yyyy-MM-dd.";
                return false;
            }
            return true;
        }

        if (field.DataType.Equals("db_Numeric", StringComparison.OrdinalIgnoreCase))
        {
            if (cell.DataType == XLDataType.Number)
            {
                double number = cell.GetDouble();
                // A numeric cell is accepted only when it is a whole number within long range. For
                // example, 12.0 is sent as 12. Otherwise the displayed text must parse as a plain
                // signed integer.
                if (number == Math.Floor(number) && Math.Abs(number) < 9.223372036854776e18)
                {
                    value = (long)number;
                    return true;
                }
            }
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
            {
                value = integer;
                return true;
            }
            error = "phải là số nguyên (không có phần thập phân, không có dấu phân cách nghìn).";
            return false;
        }

        if (field.DataType.Equals("db_Float", StringComparison.OrdinalIgnoreCase))
        {
            if (cell.DataType == XLDataType.Number)
            {
                // A numeric cell is converted from double to decimal. Typed text allows only a
                // sign and '.', so "1,234.5" and "1234,5" are both rejected.
                value = (decimal)cell.GetDouble();
                return true;
            }
            if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal decimalValue))
            {
                value = decimalValue;
                return true;
            }
            error = "phải là số: để ô dạng Number, hoặc gõ dấu chấm cho phần thập phân, không có dấu phân cách nghìn (ví dụ 1234.5).";
            return false;
        }

        // Only text fields reach this check, because every typed branch above has already
        // returned. For example, Size 8 and "ABCDEFGHI" (9 characters) gives an error.
        if (field.Size > 0 && text.Length > field.Size)
        {
            error = $"dài {text.Length} ký tự, SAP nhận tối đa {field.Size}.";
            return false;
        }
        // __EMPTY__ → gửi "" thật sự (xóa trắng field)
        value = text == EmptyValueMarker ? "" : text;
        return true;
    }

    private async Task<List<UdoFieldMetadata>> LoadUserFieldsAsync(
        UdfSapService.UdfSapCompanySession session,
        string tableName,
        CancellationToken cancellationToken)
    {
        // Fields are read in FieldID order and followed page by page through the next link, up to
        // 500 pages. A failed page throws, and LoadMetadataAsync turns that into its message.
        string filter = Uri.EscapeDataString("TableName eq '" + EscapeOData(tableName) + "'");
        string endpoint = "UserFieldsMD?$filter=" + filter + "&$orderby=FieldID";
        var result = new List<UdoFieldMetadata>();
        for (int page = 0; !string.IsNullOrWhiteSpace(endpoint) && page < 500; page++)
        {
            var response = await session.SendRequestAsync(endpoint, HttpMethod.Get, "", cancellationToken);
            if (!response.Success)
                throw new InvalidOperationException($"Không đọc được danh sách field của bảng {tableName}. " + ReadSapError(response.ResponseBody, response.Error));
            using var document = JsonDocument.Parse(response.ResponseBody);
            endpoint = NextLink(document.RootElement);
            if (!document.RootElement.TryGetProperty("value", out var value))
                continue;
            foreach (var item in value.EnumerateArray())
            {
                string name = JsonString(item, "Name");
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                var field = new UdoFieldMetadata
                {
                    PropertyName = name.StartsWith("U_", StringComparison.OrdinalIgnoreCase) ? name : "U_" + name,
                    Description = JsonString(item, "Description"),
                    DataType = JsonString(item, "Type"),
                    SubType = JsonString(item, "SubType"),
                    Size = JsonInt(item, "EditSize", JsonInt(item, "Size", 0)),
                    Required = IsYes(JsonString(item, "Mandatory")),
                    LinkedTable = JsonString(item, "LinkedTable").Trim().TrimStart('@'),
                    LinkedUdo = JsonString(item, "LinkedUDO").Trim()
                };
                // Valid values come from the nested ValidValuesMD array. When present, they
                // restrict input in TryConvert and drive the inline dropdown.
                if (item.TryGetProperty("ValidValuesMD", out var validValues) && validValues.ValueKind == JsonValueKind.Array)
                {
                    foreach (var valueItem in validValues.EnumerateArray())
                        field.ValidValues.Add(new UdfSapFieldValue(JsonString(valueItem, "Value"), JsonString(valueItem, "Description")));
                }
                result.Add(field);
            }
        }
        return result;
    }

    private static string NextLink(JsonElement root)
    {
        // Both the plain and the "@" form of the next-link property are accepted. When neither is
        // present, "" is returned, which ends paging.
        if (!root.TryGetProperty("odata.nextLink", out var value) && !root.TryGetProperty("@odata.nextLink", out value))
            return "";
        // Link trang sau có thể là URL đầy đủ: chỉ giữ phần từ "UserFieldsMD?" trở đi.
        const string anchor = "UserFieldsMD?";
        string link = value.GetString() ?? "";
        int start = link.IndexOf(anchor, StringComparison.Ordinal);
        // A full URL whose path ends in UserFieldsMD?$skip=20 is reduced to UserFieldsMD?$skip=20
        // so the session resolves it like the first request. A link without the anchor ends
        // paging.
        return start < 0 ? "" : link[start..];
    }

    private static IEnumerable<UdoFieldMetadata> SystemFields(string objectType, string objectKind)
    {
        // A UDT always has Code and Name. Both are required except on auto-increment tables, where
        // SAP assigns them.
        if (objectKind == "UDT")
        {
            // Bảng No Object Auto Increment tự đánh số Code nên Code/Name không bắt buộc.
            bool autoIncrement = objectType.Equals("bott_NoObjectAutoIncrement", StringComparison.OrdinalIgnoreCase);
            return
            [
                new UdoFieldMetadata { PropertyName = "Code", Description = autoIncrement ? "SAP tự đánh số (để trống)" : "Mã dòng (không trùng)", DataType = "db_Alpha", Required = !autoIncrement },
                new UdoFieldMetadata { PropertyName = "Name", Description = autoIncrement ? "Tên dòng (để trống thì SAP tự điền)" : "Tên dòng", DataType = "db_Alpha", Required = !autoIncrement }
            ];
        }
        // For a UDO, Code and Name are added only when ObjectType contains "MasterData". In that
        // case Code is required and Name is optional; any other UDO type gets no system columns.
        if (!objectType.Contains("MasterData", StringComparison.OrdinalIgnoreCase))
            return [];
        return
        [
            new UdoFieldMetadata { PropertyName = "Code", Description = "Mã (không trùng)", DataType = "db_Alpha", Required = true },
            new UdoFieldMetadata { PropertyName = "Name", Description = "Tên", DataType = "db_Alpha", Required = false }
        ];
    }

    private static void AddInstructionsSheet(XLWorkbook workbook, UdoMetadataResponse metadata)
    {
        var sheet = workbook.Worksheets.Add(InstructionsSheetName);
        sheet.Cell(1, 1).Value = metadata.ObjectKind + " Import Template - " + metadata.UdoCode;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 16;
        sheet.Cell(2, 1).Value = "Cách điền";
        sheet.Cell(2, 2).Value = "Không đổi tên sheet và hàng tiêu đề. Cột đỏ là bắt buộc. __ImportKey: mã tự đặt (1, 2, 3…) nối dòng con với dòng chính, không gửi vào SAP. Ô trống không gửi. Ngày: ô dạng ngày của Excel hoặc gõ dd/MM/yyyy. Giờ: 08:30. Số: để ô dạng Number, hoặc gõ dấu chấm cho phần thập phân, không có dấu phân cách nghìn. Gõ __EMPTY__ để gửi chữ rỗng. Màn này chỉ thêm mới: Code đã có trong SAP sẽ báo lỗi.";
        string[] headers =
        [
            "Sheet", "Table", "Collection", "Property", "Description", "Type", "SubType", "Size", "Required",
            "Valid values"
        ];
        for (int i = 0; i < headers.Length; i++)
            sheet.Cell(4, i + 1).Value = headers[i];
        sheet.Range(4, 1, 4, headers.Length).Style.Font.Bold = true;
        sheet.Range(4, 1, 4, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
        int row = 5;
        foreach (var sheetMetadata in metadata.Sheets)
        {
            foreach (var field in sheetMetadata.Fields)
            {
                // The last column shows, in priority order: SAP valid values as "value:
                // description" pairs, the linked-list note, or the count of linked codes pointing
                // to the reference sheet.
                string validValues = field.ValidValues.Count > 0
                    ? string.Join(" | ", field.ValidValues.Select(x => x.Value + ": " + x.Description))
                    : field.LinkedNote.Length > 0 ? field.LinkedNote
                    : field.LinkedValues.Count > 0 ? $"Liên kết {LinkWords(field)}: {field.LinkedValues.Count:N0} mã, xem sheet {ReferenceSheet}." : "";
                object?[] values =
                [
                    sheetMetadata.SheetName, sheetMetadata.TableName, sheetMetadata.CollectionName,
                    field.PropertyName, field.Description, field.DataType, field.SubType,
                    field.Size > 0 ? field.Size : "", field.Required ? "Yes" : "No", validValues
                ];
                for (int i = 0; i < values.Length; i++)
                {
                    string text = values[i]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(text))
                        sheet.Cell(row, i + 1).Value = text;
                }
                row++;
            }
        }
        sheet.SheetView.FreezeRows(4);
        // Column widths are fitted to content but kept between 8 and 60.
        sheet.Columns().AdjustToContents(8, 60);
    }

    /// <summary>
    /// One name shared by the reference sheet and every message that points users to it.
    /// </summary>
    private static readonly string ReferenceSheet = "Danh mục";

    /// <summary>
    /// Mô tả nguồn liên kết của một cột: bảng @... hoặc UDO ...
    /// </summary>
    private static string LinkWords(UdoFieldMetadata field) => field.LinkedTable.Length > 0 ? "bảng @" + field.LinkedTable : "UDO " + field.LinkedUdo;

    /// <summary>
    /// Writes "code – name", or just the code when there is no description. TryConvert splits on
    /// the same " – " separator, so the two must stay in step.
    /// </summary>
    private static string LinkedText(UdfSapFieldValue value) => value.Description.Length == 0 ? value.Value : value.Value + " – " + value.Description;

    /// <summary>
    /// Số mã tối đa để dựng danh sách chọn trong ô cho cột liên kết; nhiều hơn thì gõ mã và tra ở sheet danh mục.
    /// </summary>
    private const int MaxInlineList = 5000;

    /// <summary>
    /// Sheet danh mục: ghi đủ mọi giá trị hợp lệ và mã liên kết của từng cột.
    /// </summary>
    private static void AddReferenceSheet(XLWorkbook workbook, UdoMetadataResponse metadata)
    {
        // Each field contributes its valid values, or its linked codes when it has no valid
        // values. When nothing is listed, the sheet is not created at all.
        var rows = metadata.Sheets.SelectMany(s => s.Fields.SelectMany(f => (f.ValidValues.Count > 0 ? f.ValidValues : f.LinkedValues)
            .Select(v => (Sheet: s.SheetName, Field: f.PropertyName, Value: v)))).ToList();
        if (rows.Count == 0)
            return;
        var sheet = workbook.Worksheets.Add(ReferenceSheet);
        string[] headers = ["Sheet", "Cột", "Chọn trong file", "Mã", "Tên"];
        for (int column = 0; column < headers.Length; column++)
            sheet.Cell(1, column + 1).Value = headers[column];
        int row = 2;
        foreach (var item in rows)
        {
            string[] values = [item.Sheet, item.Field, LinkedText(item.Value), item.Value.Value, item.Value.Description];
            for (int column = 0; column < values.Length; column++)
                sheet.Cell(row, column + 1).Value = values[column][..Math.Min(values[column].Length, 32_767)];
            row++;
        }
        // The code column is formatted as text, so codes such as 001 keep their leading zeros when
        // edited.
        sheet.Column(4).Style.NumberFormat.Format = "@";
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        sheet.Columns(1, 2).Width = 20;
        sheet.Column(3).Width = 45;
        sheet.Column(4).Width = 20;
        sheet.Column(5).Width = 45;
        sheet.Range(1, 1, row - 1, headers.Length).SetAutoFilter();
    }

    private static void AddMetadataSheet(XLWorkbook workbook, UdoMetadataResponse metadata)
    {
        var sheet = workbook.Worksheets.Add(MetadataSheetName);
        sheet.Cell(1, 1).Value = "Key";
        sheet.Cell(1, 2).Value = "Value";
        // Rows 2 to 6 hold the keys that FileObject and ValidateEmbeddedMetadata read. Moving a
        // key outside those rows would make it invisible to both.
        sheet.Cell(2, 1).Value = "TemplateVersion"; sheet.Cell(2, 2).Value = TemplateVersion;
        sheet.Cell(3, 1).Value = "UdoCode"; sheet.Cell(3, 2).Value = metadata.UdoCode;
        sheet.Cell(4, 1).Value = "EntityName"; sheet.Cell(4, 2).Value = metadata.EntityName;
        sheet.Cell(5, 1).Value = "ObjectType"; sheet.Cell(5, 2).Value = metadata.ObjectType;
        sheet.Cell(6, 1).Value = "ObjectKind"; sheet.Cell(6, 2).Value = metadata.ObjectKind;
        string[] headers =
        [
            "SheetName", "TableName", "CollectionName", "IsParent"
        ];
        for (int i = 0; i < headers.Length; i++)
            sheet.Cell(7, i + 1).Value = headers[i];
        for (int i = 0; i < metadata.Sheets.Count; i++)
        {
            var item = metadata.Sheets[i];
            int row = i + 8;
            sheet.Cell(row, 1).Value = item.SheetName;
            sheet.Cell(row, 2).Value = item.TableName;
            if (!string.IsNullOrWhiteSpace(item.CollectionName))
                sheet.Cell(row, 3).Value = item.CollectionName;
            sheet.Cell(row, 4).Value = item.IsParent ? "Y" : "N";
        }
        // VeryHidden keeps the sheet out of Excel's Unhide list, so users do not edit it by
        // accident.
        sheet.Visibility = XLWorksheetVisibility.VeryHidden;
    }

    /// <summary>
    /// Đọc lại sheet ẩn __Metadata của file vừa gửi để biết file mẫu này thuộc UDO/UDT nào.
    /// </summary>
    private static (string Code, string Kind)? FileObject(byte[] bytes)
    {
        // Returns null when the file cannot be opened, has no metadata sheet, or records no
        // UdoCode. The kind is normalised, and an empty recorded kind stays "".
        try
        {
            using var workbook = new XLWorkbook(new MemoryStream(bytes));
            if (!workbook.Worksheets.TryGetWorksheet(MetadataSheetName, out var sheet))
                return null;
            var namedRows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int row = 2; row <= 6; row++)
                namedRows[sheet.Cell(row, 1).GetFormattedString().Trim()] = sheet.Cell(row, 2).GetFormattedString().Trim();
            string code = namedRows.GetValueOrDefault("UdoCode", "").TrimStart('@');
            string kind = namedRows.GetValueOrDefault("ObjectKind", "");
            return code.Length == 0 ? null : (code, kind.Length == 0 ? "" : NormalizeObjectKind(kind));
        }
        catch
        {
            // File không mở được: bước đọc file phía sau sẽ báo lỗi.
            return null;
        }
    }

    private static string ObjectWords(string kind, string code) => kind switch
    {
        "UDT" => "bảng @" + code,
        "UDO" => "UDO " + code,
        _ => code
    };

    /// <summary>
    /// Chặn file mẫu của phiên bản, đối tượng, Entity hoặc kiểu khác với lựa chọn hiện tại.
    /// </summary>
    private static void ValidateEmbeddedMetadata(XLWorkbook workbook, UdoMetadataResponse metadata, List<string> errors)
    {
        if (!workbook.Worksheets.TryGetWorksheet(MetadataSheetName, out var metadataSheet))
        {
            errors.Add("File này không phải file mẫu của màn này (thiếu sheet ẩn __Metadata). Tải file mẫu ở màn này rồi điền lại.");
            return;
        }
        var valuesByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int row = 2; row <= 6; row++)
            valuesByKey[metadataSheet.Cell(row, 1).GetFormattedString().Trim()] = metadataSheet.Cell(row, 2).GetFormattedString().Trim();
        if (!valuesByKey.GetValueOrDefault("TemplateVersion", "").Equals(TemplateVersion, StringComparison.Ordinal))
            errors.Add("File mẫu của phiên bản khác: tải file mẫu mới.");
        if (!valuesByKey.GetValueOrDefault("UdoCode", "").Equals(metadata.UdoCode, StringComparison.OrdinalIgnoreCase))
            errors.Add($"File này là của {valuesByKey.GetValueOrDefault("UdoCode", "")}, khác {metadata.UdoCode} đang chọn.");
        if (!valuesByKey.GetValueOrDefault("EntityName", "").Equals(metadata.EntityName, StringComparison.OrdinalIgnoreCase))
            errors.Add($"File này ghi vào '{valuesByKey.GetValueOrDefault("EntityName", "")}', khác Entity Name '{metadata.EntityName}' đang chọn.");
        string fileKind = valuesByKey.GetValueOrDefault("ObjectKind", "");
        // The kind is compared only when the file records one.
        if (!string.IsNullOrWhiteSpace(fileKind) && !fileKind.Equals(metadata.ObjectKind, StringComparison.OrdinalIgnoreCase))
            errors.Add($"File này dành cho kiểu {fileKind}, khác kiểu {metadata.ObjectKind} đang chọn.");
    }

    private static UdoImportPreviewRecord ToPreview(ParsedRecord record)
        => new()
        {
            ImportKey = record.ImportKey,
            ExcelRow = record.ExcelRow,
            BusinessKey = record.BusinessKey,
            ChildRows = record.ChildRows,
            Status = record.Errors.Count == 0 ? "VALID" : "INVALID",
            Details = string.Join(" ", record.Errors),
            PayloadPreview = JsonSerializer.Serialize(record.Payload)
        };

    private static UdoImportJobResponse ToJobResponse(ImportJob job)
    {
        // The snapshot is taken under the job lock from copies sorted by Excel row, so the
        // response stays fixed while the run continues.
        lock (job.Gate)
        {
            var results = job.Results.Select(CloneResult).OrderBy(x => x.ExcelRow).ToList();
            // Processed rows are those with a final status: SUCCESS, FAILED or UNKNOWN.
            int processed = results.Count(x => x.Status is "SUCCESS" or "FAILED" or UnknownStatus);
            return new UdoImportJobResponse
            {
                JobId = job.JobId,
                SessionId = job.Session.SessionId,
                Status = job.Status,
                Message = job.Message,
                ServiceLayerLoginStatus = job.ServiceLayerLoginStatus,
                ServiceLayerLoginMessage = job.ServiceLayerLoginMessage,
                TotalRecords = results.Count,
                ProcessedRecords = processed,
                SuccessRecords = results.Count(x => x.Status == "SUCCESS"),
                FailedRecords = results.Count(x => x.Status == "FAILED"),
                UnknownRecords = results.Count(x => x.Status == UnknownStatus),
                Percent = results.Count == 0 ? 0 : (int)Math.Round((decimal)processed * 100 / results.Count),
                CanRetry = job.Status != "PROCESSING" && results.Any(x => x.Status == "FAILED"),
                ObjectKind = job.Session.Metadata.ObjectKind,
                UdoCode = job.Session.Metadata.UdoCode,
                UdoName = job.Session.Metadata.UdoName,
                Company = job.Session.Request.Target?.Name ?? "",
                Environment = job.Session.Request.Target?.Environment ?? "",
                FileName = job.Session.FileName,
                Records = results
            };
        }
    }

    /// <summary>
    /// Copies every field, so a response or workbook built from the copy is not affected by later
    /// writes from the background run.
    /// </summary>
    private static UdoImportResultRecord CloneResult(UdoImportResultRecord item)
        => new()
        {
            ImportKey = item.ImportKey,
            ExcelRow = item.ExcelRow,
            BusinessKey = item.BusinessKey,
            Status = item.Status,
            Attempts = item.Attempts,
            HttpStatus = item.HttpStatus,
            CreatedKey = item.CreatedKey,
            ErrorCode = item.ErrorCode,
            ErrorMessage = item.ErrorMessage,
            RequestBody = item.RequestBody,
            ResponseBody = item.ResponseBody,
            ProcessedAt = item.ProcessedAt
        };

    /// <summary>
    /// 429 and 503 mean SAP turned the request away before handling it, so ExecuteRecordAsync sends
    /// it again after a delay.
    /// </summary>
    private static bool IsRefusedBeforeProcessing(int statusCode)
        => statusCode is 429 or 503;

    /// <summary>
    /// Không có phản hồi, hết giờ, hoặc lỗi 5xx (trừ 503): không biết SAP đã tạo dòng hay chưa.
    /// </summary>
    private static bool IsOutcomeUnknown(int statusCode)
        => statusCode == 0 || statusCode == 408 || (statusCode >= 500 && statusCode != 503);

    /// <summary>
    /// Phản hồi lỗi có "error": { "committed": true }: dòng đã được ghi dù có báo lỗi.
    /// </summary>
    private static bool IsDiWriteCommitted(string body)
    {
        // Any body that is not JSON, or that lacks error.committed set to true, returns false.
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out var error)
                   && error.TryGetProperty("committed", out var committed)
                   && committed.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    private static string NormalizeObjectKind(string? value)
        => string.Equals(value, "UDT", StringComparison.OrdinalIgnoreCase) ? "UDT" : "UDO";

    /// <summary>
    /// Rejects empty or whitespace-only input. char.IsLetterOrDigit decides which letters and
    /// digits are accepted.
    /// </summary>
    private static bool IsODataIdentifier(string value)
        => !string.IsNullOrWhiteSpace(value) && value.All(x => char.IsLetterOrDigit(x) || x == '_');

    /// <summary>
    /// Accepts tYES, Y or Yes in any case. Anything else, including an empty string, counts as not
    /// required.
    /// </summary>
    private static bool IsYes(string value)
        => value.Equals("tYES", StringComparison.OrdinalIgnoreCase) || value.Equals("Y", StringComparison.OrdinalIgnoreCase)
           || value.Equals("Yes", StringComparison.OrdinalIgnoreCase);

    private static string NormalizeTable(string tableName)
        => string.IsNullOrWhiteSpace(tableName) ? "" : (tableName.StartsWith('@') ? tableName : "@" + tableName);

    /// <summary>
    /// Single quotes are doubled for OData string literals, and null becomes "".
    /// </summary>
    private static string EscapeOData(string? value)
        => (value ?? "").Replace("'", "''");

    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

    /// <summary>
    /// A missing property or JSON null gives "". Any other value is returned through ToString, so
    /// numbers come back as their raw text.
    /// </summary>
    private static string JsonString(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : "";

    /// <summary>
    /// Falls back when the property is missing or is not a 32-bit integer.
    /// </summary>
    private static int JsonInt(JsonElement item, string name, int fallback)
        => item.TryGetProperty(name, out var value) && value.TryGetInt32(out int parsed) ? parsed : fallback;

    private static string SafeFileName(string name)
        => string.Concat(name.Select(x => Path.GetInvalidFileNameChars().Contains(x) ? '_' : x));

    /// <summary>
    /// Only the first character is checked. For example, "-5 items" becomes "'-5 items". Null
    /// becomes "".
    /// </summary>
    private static string SafeExcel(string? value)
        => !string.IsNullOrEmpty(value) && value[0] is '=' or '+' or '-' or '@' ? "'" + value : value ?? "";

    /// <summary>
    /// Dòng bị bỏ qua nếu mọi cột (trừ __Status và __ErrorMessage) đều trống.
    /// </summary>
    private static bool IsDataRowBlank(IXLWorksheet sheet, int row, IEnumerable<string> headers)
        => headers.All(header => header is "__Status" or "__ErrorMessage"
            || string.IsNullOrWhiteSpace(sheet.Cell(row, FindHeader(sheet, header)).GetFormattedString()));

    private static bool IsBlank(IXLCell cell) => string.IsNullOrWhiteSpace(cell.GetFormattedString());

    private static string ReadText(IXLCell cell) => cell.GetFormattedString().Trim();

    /// <summary>
    /// Tên sheet Excel tối đa 31 ký tự, không trùng, không có : \ / ? * [ ].
    /// </summary>
    private static string UniqueSheetName(string requested, HashSet<string> used)
    {
        var invalid = new HashSet<char> { '[', ']', ':', '*', '?', '/', '\\' };
        string basis = new string((requested ?? "Sheet").Where(x => !invalid.Contains(x)).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(basis))
            basis = "Sheet";
        if (basis.Length > 31)
            basis = basis[..31];
        string result = basis;
        int number = 2;
        while (!used.Add(result))
        {
            string suffix = "_" + number++;
            result = basis[..Math.Min(basis.Length, 31 - suffix.Length)] + suffix;
        }
        return result;
    }

    /// <summary>
    /// Matches the header row case-insensitively after trimming. When required, a missing column
    /// throws; otherwise it returns 0, which callers treat as absent.
    /// </summary>
    private static int FindHeader(IXLWorksheet sheet, string name, bool required = true)
    {
        int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        for (int column = 1; column <= lastColumn; column++)
        {
            if (sheet.Cell(1, column).GetFormattedString().Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return column;
        }
        if (required)
            throw new InvalidOperationException($"Sheet {sheet.Name} thiếu cột {name}.");
        return 0;
    }

    private static void AddHeader(IXLWorksheet sheet, string[] headers)
    {
        for (int i = 0; i < headers.Length; i++)
            sheet.Cell(1, i + 1).Value = headers[i];
        sheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
    }

    /// <summary>
    /// SAP's error.message may be an object with a value property or a plain string. A body that is
    /// not JSON falls back to the transport error, then the raw body, then a generic message.
    /// </summary>
    private static string ReadSapError(string body, string fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message))
                return message.ValueKind == JsonValueKind.Object && message.TryGetProperty("value", out var value)
                    ? value.ToString()
                    : message.ToString();
        }
        catch
        {
            // Fallback to raw text.
        }
        return FirstNonEmpty(fallback, body, "SAP từ chối.");
    }

    private static string ReadSapErrorCode(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("code", out var code))
                return code.ToString();
        }
        catch
        {
            // Fallback below.
        }
        // Used when the body has no error.code or is not JSON.
        return "SAP_REJECTED";
    }

    private static string ReadCreatedKey(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Tries Code, then DocEntry, then DocNum, so a UDT or master-data row reports its Code
            // and a document-style object reports its entry number.
            return FirstNonEmpty(JsonString(document.RootElement, "Code"), JsonString(document.RootElement, "DocEntry"), JsonString(document.RootElement, "DocNum"));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Called only from StartJob, so expired sessions stay in memory until the next import is
    /// started.
    /// </summary>
    private void CleanupExpired()
    {
        foreach (var key in _sessions.Where(x => x.Value.ExpiresAt < DateTimeOffset.UtcNow).Select(x => x.Key).ToList())
            _sessions.TryRemove(key, out _);
    }

    /// <summary>
    /// Output of one parse: records in parent-sheet order, file-wide errors that block the import,
    /// and the count of non-blank child rows.
    /// </summary>
    private sealed class ParseOutcome
    {
        public List<ParsedRecord> Records { get; } = [];
        public List<string> GlobalErrors { get; } = [];
        public int TotalChildRows { get; set; }
    }

    /// <summary>
    /// One parent row. Payload maps property names, case-insensitively, to converted values and
    /// child-collection lists. Errors decide VALID or INVALID.
    /// </summary>
    private sealed class ParsedRecord
    {
        public int ExcelRow { get; set; }
        public string ImportKey { get; set; } = "";
        public string BusinessKey { get; set; } = "";
        public int ChildRows { get; set; }
        public Dictionary<string, object?> Payload { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Errors { get; } = [];
    }

    /// <summary>
    /// Everything StartJob needs to send what ValidateAsync previewed without reading the file or
    /// SAP's structure again.
    /// </summary>
    private sealed class ImportSession
    {
        public string SessionId { get; set; } = "";
        public DateTimeOffset ExpiresAt { get; set; }
        public string FileName { get; set; } = "";
        public byte[] FileBytes { get; set; } = [];
        public UdoMetadataRequest Request { get; set; } = new();
        public UdoMetadataResponse Metadata { get; set; } = new();
        public List<ParsedRecord> Records { get; set; } = [];
    }

    /// <summary>
    /// Gate guards Status, Message, the login fields and the result objects. The background run and
    /// every reader take it before touching them.
    /// </summary>
    private sealed class ImportJob
    {
        public object Gate { get; } = new();
        public string JobId { get; set; } = "";
        public ImportSession Session { get; set; } = new();
        public string Status { get; set; } = "READY";
        public string Message { get; set; } = "";
        public string ServiceLayerLoginStatus { get; set; } = "NOT_STARTED";
        public string ServiceLayerLoginMessage { get; set; } = "";
        public List<UdoImportResultRecord> Results { get; set; } = [];
    }
}
