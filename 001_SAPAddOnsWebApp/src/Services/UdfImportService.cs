/*
 * Turns an Excel workbook of user-defined field definitions into SAP field creations in two steps:
 * a validation step that parses and checks the rows and compares them with one target company, and
 * a confirmed job that creates the importable rows in the background. ValidateAsync stores the
 * parsed rows and the request in an in-memory session keyed by a random id. StartJob claims that
 * session once, records a job and runs RunJobAsync on the thread pool. Callers then poll GetJob or
 * GetJobDetail, may call StopJob, which takes effect between rows, and can download results with
 * CreateResultWorkbook. CreateTemplateWorkbook produces the blank workbook whose sheet names and
 * headers the parser requires.
 */
using System.Collections.Concurrent;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using SAP_AddOns_WebApp.Models;
using static SAP_AddOns_WebApp.Services.DocumentWorkbook;

namespace SAP_AddOns_WebApp.Services;

public sealed class UdfImportService
{
    /// <summary>
    /// Header text and order are the contract for the UDFs sheet: ValidateHeaders requires these
    /// exact strings in columns 1 to 11, and ParseWorkbook reads each value by the same position
    /// (TableName is column 1, Mandatory column 7, Note column 11).
    /// </summary>
    private static readonly string[] UdfHeaders =
    [
        "TableName", "FieldName", "Description", "Type", "SubType", "Size", "Mandatory",
        "DefaultValue", "LinkedTable", "LinkedUDO", "Note"
    ];

    /// <summary>
    /// Headers of the ValidValues sheet; ReadValidValues reads columns 1 to 5 in this order, and
    /// IsBlankRow looks at exactly these five columns.
    /// </summary>
    private static readonly string[] ValidValueHeaders = ["TableName", "FieldName", "Value", "Description", "IsDefault"];

    private readonly UdfSapDefaults _defaults;
    /// <summary>
    /// Option values are read once in the constructor, so the upload size limit, row limit and
    /// session lifetime stay fixed for this instance.
    /// </summary>
    private readonly UdfImportOptions _options;
    private readonly UdfSapService _udfSapService;
    /// <summary>
    /// Validated uploads awaiting confirmation, keyed by a 32-character hex id. An entry leaves
    /// when StartJob claims it or when a later ValidateAsync prunes it after ExpiresAt.
    /// </summary>
    private readonly ConcurrentDictionary<string, UdfImportSession> _sessions = new();
    /// <summary>
    /// Import jobs keyed by job id. They stay here after they finish, so status, detail and the
    /// result workbook remain available; StartJob also reads them to refuse a second running import
    /// against the same company.
    /// </summary>
    private readonly ConcurrentDictionary<string, UdfImportJob> _jobs = new();

    public UdfImportService(IOptions<UdfSapDefaults> defaults, IOptions<UdfImportOptions> options, UdfSapService udfSapService)
    {
        _defaults = defaults.Value;
        _options = options.Value;
        _udfSapService = udfSapService;
    }

    /// <summary>
    /// Builds the downloadable blank workbook: UDFs and ValidValues sheets with bold headers, a
    /// hidden Lists sheet feeding dropdown validation on rows 2 to 1001, and an Instructions sheet
    /// in Vietnamese describing each column with examples. Returns the saved .xlsx bytes.
    /// </summary>
    public byte[] CreateTemplateWorkbook()
    {
        using var workbook = new XLWorkbook();
        var udfs = workbook.Worksheets.Add("UDFs");
        AddHeader(udfs, UdfHeaders);

        var values = workbook.Worksheets.Add("ValidValues");
        AddHeader(values, ValidValueHeaders);

        // Hidden helper sheet holding the "Code – Name" lists behind the dropdowns.
        var lists = workbook.Worksheets.Add("Lists");
        // Dropdown entries have the form "Code – Name"; ParseWorkbook passes TableName, Type and
        // SubType cells through DocumentValueMapper.CodeOf before checking them, and the
        // instructions tell users that typing the bare code works too.
        const string separator = " – ";

        // Writes the list down one column of the Lists sheet starting at row 1 and returns exactly
        // the filled range, which the list rules point at; for the Yes/No list in column 4 that is
        // D1:D2.
        IXLRange Column(int column, IReadOnlyList<string> values)
        {
            for (var i = 0; i < values.Count; i++)
                lists.Cell(i + 1, column).Value = values[i];
            return lists.Range(1, column, values.Count, column);
        }

        string WithName(SapLookupItem t) => t.Code + separator + t.Name;
        string TypeWithName(string t) => t + separator + UdfRules.TypeNames[t];
        string SubTypeWithName(string t) => t + separator + UdfRules.SubTypeName(null, t);

        var tableList = Column(1, UdfLookupService.SapTables.Select(WithName).ToList());
        var typeList = Column(2, UdfRules.Types.Select(TypeWithName).ToList());
        // Sub-types are gathered from every type and de-duplicated, so the single SubType dropdown
        // offers all of them whatever Type the row has; whether a given pair is allowed is not
        // decided by the dropdown.
        var subTypeList = Column(3, UdfRules.SubTypesOf.Values.SelectMany(v => v).Distinct().Select(SubTypeWithName).ToList());
        var yesNo = Column(4, ["Yes", "No"]);
        // Hiding the sheet keeps the lists out of sight while the validation rules can still
        // reference its ranges.
        lists.Visibility = XLWorksheetVisibility.Hidden;

        // The dropdowns cover rows 2 to 1001.
        AddListRule(udfs.Range("A2:A1001"), tableList, false);
        // ValidValues.TableName draws on the same table list as the UDFs sheet, which matters
        // because valid values are joined to fields by table and field name.
        AddListRule(values.Range("A2:A1001"), tableList, false);
        AddListRule(udfs.Range("D2:D1001"), typeList, true);
        AddListRule(udfs.Range("E2:E1001"), subTypeList, true);
        AddListRule(udfs.Range("G2:G1001"), yesNo, true);
        AddListRule(values.Range("E2:E1001"), yesNo, true);

        udfs.Column(1).Width = ListWidth(tableList, 14);
        udfs.Column(4).Width = ListWidth(typeList, 14);
        udfs.Column(5).Width = ListWidth(subTypeList, 14);
        values.Column(1).Width = ListWidth(tableList, 14);

        var instructions = workbook.Worksheets.Add("Instructions");
        string[] guide =
        [
            "Hướng dẫn file Import UDF",
            "",
            "• Không đổi tên sheet và hàng tiêu đề. Dữ liệu điền từ dòng 2 của sheet UDFs và ValidValues.",
            "• Sheet UDFs: mỗi dòng tạo một field. FieldName gõ có hay không có \"U_\" đều được (SAP tự thêm \"U_\"). " +
                "TableName: bảng SAP (OCRD, OITM, INV1…) hoặc bảng người dùng có \"@\" (@MYTABLE).",
            "• Cột TableName, Type, SubType, Mandatory có danh sách \"mã – tên\" (gõ riêng mã cũng được). " +
                "TableName gợi ý các bảng SAP hay dùng; bảng khác hoặc bảng người dùng thì gõ mã.",
            "• Type / SubType: db_Alpha – Alphanumeric (st_None – Regular, st_Address, st_Phone, st_Link, st_Image), " +
                "db_Memo – Text, db_Numeric – Numeric, db_Date – Date/Time (st_None = ngày, st_Time = giờ), " +
                "db_Float – Units and Totals (st_Rate, st_Sum – Amount, st_Price, st_Quantity, st_Percentage, st_Measurement — bắt buộc chọn một).",
            "• Size: bắt buộc với db_Alpha (1–254) và db_Numeric (1–11).",
            "• Mandatory: Yes / No (để trống = No). DefaultValue: giá trị mặc định (nếu có giá trị hợp lệ thì phải là một trong số đó).",
            "• LinkedTable / LinkedUDO: liên kết một bảng hoặc một UDO (không cả hai, và không kèm giá trị hợp lệ).",
            "• Sheet ValidValues: mỗi dòng một giá trị hợp lệ, ghi đúng TableName + FieldName của field ở sheet UDFs. " +
                "IsDefault = Yes cho giá trị mặc định (một giá trị).",
            "• Field đã có trong SAP được bỏ qua, không sửa. Field đã tạo không tự xóa khi dừng giữa chừng.",
            "",
            "Ví dụ (chỉ để xem, không điền vào sheet dữ liệu nếu không muốn tạo):",
            "• UDFs: OITM | GlobalId | Mã toàn cầu | db_Alpha | st_None | 50 | No",
            "• UDFs: OCRD | BPType | Loại đối tác | db_Alpha | st_None | 1 | No | A",
            "• ValidValues: OCRD | BPType | A | Loại A | Yes   và   OCRD | BPType | B | Loại B | No"
        ];
        for (var i = 0; i < guide.Length; i++)
            instructions.Cell(i + 1, 1).Value = guide[i];
        instructions.Cell(1, 1).Style.Font.Bold = true;

        // Every sheet, the hidden Lists sheet included, gets its first row frozen and its columns
        // sized to content as the last formatting step.
        foreach (var sheet in workbook.Worksheets)
        {
            sheet.SheetView.FreezeRows(1);
            sheet.Columns().AdjustToContents();
        }

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Checks an uploaded workbook without writing to SAP. Cheap checks on extension, size and
    /// company selection come first and return a message without setting Success; then the file is
    /// parsed, checked row by row, checked for duplicates and compared with the selected company.
    /// Only a run that reaches the end stores a session and returns the SessionId that StartJob
    /// needs.
    /// </summary>
    public async Task<UdfImportValidationResponse> ValidateAsync(
        IFormFile file,
        UdfImportValidateRequest request,
        string userName,
        CancellationToken cancellationToken)
    {
        var uploadedAt = DateTimeOffset.UtcNow;
        var response = new UdfImportValidationResponse
        {
            FileName = file.FileName,
            FileSize = file.Length,
            UploadedAt = uploadedAt.ToString("O")
        };

        // Only the extension is checked here; content that is not a real workbook is caught when
        // XLWorkbook fails to open it below.
        if (!file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            response.Message = "Chỉ nhận file Excel .xlsx.";
            return response;
        }

        if (file.Length <= 0)
        {
            response.Message = "File Excel rỗng.";
            return response;
        }

        // The limit is shown in whole megabytes by integer division, e.g. 10485760 bytes displays
        // as 10 MB and 5000000 bytes as 4 MB.
        if (file.Length > _options.MaxUploadBytes)
        {
            response.Message = $"File quá lớn (tối đa {_options.MaxUploadBytes / 1024 / 1024} MB).";
            return response;
        }

        if (GetSingleSelectedTarget(request) is null)
        {
            response.Message = "Chọn công ty trước khi kiểm tra.";
            return response;
        }

        // One import run writes to one company. Several at once would mean several
        // concurrent SAP sessions against the same database.
        if (request.Targets.Count(x => x.Selected) > 1)
        {
            response.Message = "Mỗi lần import một công ty: chỉ chọn một công ty.";
            return response;
        }

        // The upload is copied into one byte array so the same bytes feed both the SHA-256
        // checksum and the workbook parser.
        await using var stream = file.OpenReadStream();
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory, cancellationToken);
        var fileBytes = memory.ToArray();

        // Expired sessions are pruned only here, on each new validation; StartJob separately
        // refuses an expired session it still finds.
        foreach (var expired in _sessions.Where(x => x.Value.ExpiresAt < DateTimeOffset.UtcNow).ToList())
            _sessions.TryRemove(expired.Key, out _);

        // Uppercase hex SHA-256 of the uploaded bytes, kept with the session as the file's
        // fingerprint.
        var checksum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fileBytes));
        XLWorkbook workbook;

        try
        {
            // Any failure to open the workbook, whatever its cause, becomes one message asking for
            // a proper .xlsx file.
            workbook = new XLWorkbook(new MemoryStream(fileBytes));
        }
        catch (Exception)
        {
            response.Message = "Không đọc được file Excel. Lưu file dạng .xlsx (Excel Workbook) rồi tải lên lại; nếu file đang mở trong Excel thì đóng trước.";
            return response;
        }

        // The workbook is disposed when validation ends; every value needed later has been copied
        // into the parsed rows by then.
        using (workbook)
        {
            var parsed = ParseWorkbook(workbook);
            var rows = parsed.Rows;
            var fatalErrors = parsed.FatalErrors;

            // File-level problems (missing sheet, wrong or repeated headers, bad IsDefault, valid
            // values without a matching field) stop here: rows come back as a preview but no
            // session is stored, so nothing from this file can be imported. These rows have not
            // been through ValidateRows, so they keep their initial status and are not importable.
            if (fatalErrors.Count > 0)
            {
                response.Message = string.Join(" ", fatalErrors);
                response.Rows = rows.Select(ToPreviewRow).ToList();
                response.Summary = BuildSummary(response.Rows);
                return response;
            }

            // The limit counts every non-blank UDF row, including rows that would later prove
            // invalid or already present in SAP.
            if (rows.Count > _options.MaxRows)
            {
                response.Message = $"File có {rows.Count} dòng UDF, quá giới hạn {_options.MaxRows} dòng mỗi lần. Tách thành nhiều file.";
                return response;
            }

            // Order matters: ValidateRows overwrites every row's status with VALID or INVALID, so
            // the duplicate pass must follow it, and the SAP lookup runs last so it only spends
            // calls on rows not already INVALID.
            ValidateRows(rows);
            ValidateDuplicateRows(rows);

            // Compare with SAP before the operator confirms, so the preview shows what will really
            // be created and which fields already exist ("ALREADY_EXISTS").
            await MarkExistingFieldsAsync(rows, request, cancellationToken);

            var preview = rows.Select(ToPreviewRow).ToList();
            // The session keeps the parsed rows and the full request, service credentials
            // included, so StartJob can run without the file or form being sent again; it expires
            // SessionTtlMinutes after the upload time.
            var sessionId = Guid.NewGuid().ToString("N");
            _sessions[sessionId] = new UdfImportSession(
                sessionId,
                file.FileName,
                file.Length,
                checksum,
                userName,
                uploadedAt,
                uploadedAt.AddMinutes(_options.SessionTtlMinutes),
                request,
                rows);

            response.Success = true;
            // Success is set even when no row is importable, and the message then points to
            // per-row details. Otherwise the counts are added only when above zero, e.g. 3
            // importable, 2 existing and 1 invalid name all three counts.
            var importable = rows.Count(x => x.Importable);
            response.Message = importable > 0
                ? $"Đã kiểm tra với SAP: {importable} field sẽ được tạo" +
                  (rows.Count(x => x.Status == "ALREADY_EXISTS") is var existed && existed > 0 ? $", {existed} field đã có (bỏ qua)" : "") +
                  (rows.Count(x => x.Status == "INVALID") is var invalid && invalid > 0 ? $", {invalid} dòng lỗi (bỏ qua)" : "") + "."
                : "Đã kiểm tra: không có field nào tạo được (xem cột Chi tiết của từng dòng).";
            response.SessionId = sessionId;
            response.Rows = preview;
            response.Summary = BuildSummary(preview);
            return response;
        }
    }

    /// <summary>
    /// Turns a stored validation session into a background job. Checks run in order: session
    /// present and unexpired, at least one importable row, confirmation when some rows will be
    /// skipped, no READY or PROCESSING job for the same company, then an atomic claim of the
    /// session. The response is built right after the job is queued, so its status may still read
    /// READY.
    /// </summary>
    public UdfImportJobResponse StartJob(UdfImportStartRequest request)
    {
        if (!_sessions.TryGetValue(request.SessionId, out var session) || session.ExpiresAt < DateTimeOffset.UtcNow)
        {
            return new UdfImportJobResponse
            {
                Status = "FAILED",
                Message = "Kết quả kiểm tra đã hết hạn hoặc không còn. Kiểm tra file lại rồi import."
            };
        }

        var importRows = session.Rows.Where(x => x.Importable).ToList();
        var skippedRows = session.Rows.Where(x => !x.Importable).ToList();

        if (importRows.Count == 0)
        {
            return new UdfImportJobResponse
            {
                Status = "FAILED",
                Message = "Không có field nào tạo được trong file này."
            };
        }

        // Returning READY leaves the session in place, so the client can ask the user and call
        // again with ContinueWithValidRows set. NotProcessedRows here carries the number of fields
        // that would be created, e.g. 8 rows with 2 invalid and 1 existing gives 5.
        if (skippedRows.Count > 0 && !request.ContinueWithValidRows)
        {
            return new UdfImportJobResponse
            {
                Status = "READY",
                Message = "File có dòng lỗi hoặc field đã có trong SAP. Xác nhận để chỉ tạo các field hợp lệ.",
                TotalRows = session.Rows.Count,
                NotProcessedRows = importRows.Count
            };
        }

        var target = GetSingleSelectedTarget(session.Request);
        if (target is not null)
        {
            // Jobs are compared by TargetKey, so a second import to the same company is refused
            // while the first is READY or PROCESSING; finished jobs do not block.
            var busy = _jobs.Values.FirstOrDefault(j =>
                j.Status is "READY" or "PROCESSING" && j.TargetKey == TargetKey(target));
            if (busy is not null)
            {
                return new UdfImportJobResponse
                {
                    Status = "FAILED",
                    Message = $"Công ty {target.Name} đang có một lần import UDF chạy (file {busy.FileName}). Đợi lần đó xong rồi kiểm tra và import lại."
                };
            }
        }

        // Claim the check result before starting: a check result imports once.
        if (!_sessions.TryRemove(request.SessionId, out _))
        {
            // TryRemove succeeds for one caller only, so two StartJob calls racing on the same
            // SessionId cannot both start a job; the other one gets this reply.
            return new UdfImportJobResponse
            {
                Status = "FAILED",
                Message = "Kết quả kiểm tra này đã được import. Kiểm tra file lại trước khi import lần nữa."
            };
        }

        var jobId = Guid.NewGuid().ToString("N");
        // TotalRows counts imported and skipped rows alike, so progress percentages treat skipped
        // rows as part of the whole.
        var job = new UdfImportJob(jobId, session.SessionId, session.FileName, session.UserName, importRows, skippedRows)
        {
            TargetKey = target is null ? "" : TargetKey(target),
            Company = target?.Name ?? "",
            Environment = target?.Environment ?? "",
            StartedAt = DateTimeOffset.UtcNow.ToString("O")
        };
        _jobs[jobId] = job;
        // The handle from SapWriteActivity.Begin is taken on the calling thread and disposed
        // inside the background task only after RunJobAsync ends, so it spans the whole import
        // rather than just this call.
        var writing = SapWriteActivity.Begin("Import UDF");
        // The task is not awaited; RunJobAsync records its outcome on the job object, which
        // GetJob, GetJobDetail and StopJob find by id.
        _ = Task.Run(async () =>
        {
            using (writing)
                await RunJobAsync(job, session);
        });
        return ToJobResponse(job);
    }

    /// <summary>
    /// Example: environment "Prod", host "sap01" and company "Demo" give "PROD|SAP01|DEMO", so
    /// differing letter case still matches the same company.
    /// </summary>
    private static string TargetKey(UdfSapTargetRow target)
        => $"{target.Environment}|{target.HOST}|{target.Name}".ToUpperInvariant();

    /// <summary>
    /// Marks the rows whose field is already in the target SAP company.
    /// </summary>
    private async Task MarkExistingFieldsAsync(List<UdfImportParsedRow> rows, UdfImportValidateRequest request, CancellationToken cancellationToken)
    {
        // Each early exit below turns every row that is not already INVALID into INVALID with a
        // row-specific message, so an unusable company selection or failed login leaves nothing
        // importable.
        var selectedTarget = GetSingleSelectedTarget(request);
        if (selectedTarget is null)
        {
            foreach (var row in rows.Where(x => x.Status != "INVALID"))
            {
                row.Status = "INVALID";
                row.Details = $"Dòng {row.ExcelRow}: chọn công ty trước khi kiểm tra.";
                row.Importable = false;
            }
            return;
        }

        // One import run writes to one company; several at once would open several
        // concurrent SAP sessions against the database.
        if (request.Targets.Count(x => x.Selected) > 1)
        {
            foreach (var row in rows.Where(x => x.Status != "INVALID"))
            {
                row.Status = "INVALID";
                row.Details = $"Dòng {row.ExcelRow}: mỗi lần import một công ty.";
                row.Importable = false;
            }
            return;
        }

        // One company session for all rows so the check does not open one login per row.
        UdfSapService.UdfSapCompanySession sapSession;
        try
        {
            // Login uses the service user, password and project code from the form; any exception,
            // a cancelled request included, is turned into per-row messages rather than thrown to
            // the caller.
            sapSession = await _udfSapService.CreateCompanySessionAsync(
                selectedTarget,
                request.ServiceUser,
                request.ServicePassword,
                request.ProjectCode,
                cancellationToken);
        }
        catch (Exception ex)
        {
            foreach (var row in rows.Where(x => x.Status != "INVALID"))
            {
                row.Status = "INVALID";
                row.Details = $"Dòng {row.ExcelRow}: không đăng nhập được SAP của công ty {selectedTarget.Name} để kiểm tra. {ex.Message}";
                row.Importable = false;
            }
            return;
        }

        using (sapSession)
        {
            foreach (var row in rows.Where(x => x.Status != "INVALID"))
            {
                // Rows are checked one after another on the shared session. A result carrying an
                // Error means the lookup itself failed and makes the row INVALID; Success means
                // the field is already present. A result with neither leaves the row VALID and
                // importable.
                var existing = await sapSession.CheckFieldExistsAsync(row.TableName, row.FieldName, cancellationToken);
                if (!string.IsNullOrWhiteSpace(existing.Error))
                {
                    row.Status = "INVALID";
                    row.Details = $"Dòng {row.ExcelRow}: không kiểm được {row.PhysicalName} đã có trong SAP chưa. {existing.Error}";
                    row.Importable = false;
                }
                else if (existing.Success)
                {
                    row.Status = "ALREADY_EXISTS";
                    row.Details = $"Dòng {row.ExcelRow}: {row.PhysicalName} đã có ở bảng {row.TableName} của công ty {selectedTarget.Name}; bỏ qua, không sửa.";
                    row.Importable = false;
                }
            }
        }
    }

    /// <summary>
    /// Runs on the thread pool after StartJob. Skipped rows are recorded first, then one SAP
    /// session is opened and the importable rows are sent one by one in file order, each row's
    /// result entry being updated with its outcome. The final job status and summary message are
    /// derived from the recorded results.
    /// </summary>
    private async Task RunJobAsync(UdfImportJob job, UdfImportSession session)
    {
        job.Status = "PROCESSING";

        // Rows that will not be imported still appear in the result, with their reason.
        foreach (var row in job.SkippedRows)
            job.Add(new UdfImportResultRow
            {
                RowId = row.RowId,
                ExcelRow = row.ExcelRow,
                TableName = row.TableName,
                FieldName = row.FieldName,
                PhysicalName = row.PhysicalName,
                Description = row.Description,
                ImportStatus = row.Status == "ALREADY_EXISTS" ? "SKIPPED" : "NOT_PROCESSED",
                ErrorCode = row.Status,
                ErrorMessage = row.Details
            });

        // CancellationToken.None is used for the login and every SAP call because the job keeps
        // running after StartJob has returned; the way to halt it is StopRequested, checked
        // between rows.
        UdfSapService.UdfSapCompanySession sapSession;
        try
        {
            var target = GetSingleSelectedTarget(session.Request) ?? throw new InvalidOperationException("Không có công ty của lần kiểm tra.");
            sapSession = await _udfSapService.CreateCompanySessionAsync(
                target,
                session.Request.ServiceUser,
                session.Request.ServicePassword,
                session.Request.ProjectCode,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A failed login means no field was attempted, so every importable row is recorded as
            // NOT_PROCESSED with code LOGIN_FAILED and the job ends FAILED.
            foreach (var row in job.ImportRows)
                job.Add(Result(row, "NOT_PROCESSED", "LOGIN_FAILED", "Chưa gửi: không đăng nhập được SAP. " + ex.Message));
            job.Status = "FAILED";
            job.Message = "Không đăng nhập được SAP của công ty nên chưa tạo field nào. " + ex.Message;
            return;
        }

        // Holds the message of the first RequestNotSentException; once it is non-empty, every
        // later row is recorded as NOT_SENT without another call.
        var bridgeDown = "";
        using (sapSession)
        {
            foreach (var row in job.ImportRows)
            {
                // A stop is honoured only between rows: the row being sent finishes, and each
                // remaining row is recorded as NOT_PROCESSED with code STOPPED.
                if (job.StopRequested)
                {
                    job.Add(ToNotProcessedResult(row));
                    continue;
                }
                if (bridgeDown.Length > 0)
                {
                    // The DI API connection is gone; the rest of the file cannot be sent either.
                    job.Add(Result(row, "NOT_PROCESSED", "NOT_SENT", "Chưa gửi: kết nối DI API đã dừng ở một dòng trước. " + bridgeDown));
                    continue;
                }

                // The PROCESSING entry is added before the call so a poll shows which row is in
                // flight; the same object is updated with the outcome afterwards, and its
                // ProcessedAt stays empty until then.
                var result = Result(row, "PROCESSING", "", "");
                job.Add(result);

                try
                {
                    var executionRequest = BuildExecutionRequest(row, session.Request);
                    // Mandatory and LinkedUDO go next to the request rather than inside it; the
                    // mandatory flag is the parsed boolean, not the Yes/No text.
                    var response = await sapSession.AddFieldAsync(executionRequest, row.MandatoryValue, row.LinkedUDO, CancellationToken.None);

                    // Raw request and response bodies are kept per RowId for GetJobDetail; the
                    // result workbook does not include them.
                    job.SetBodies(row.RowId, response.RequestBody, response.ResponseBody);
                    result.ProcessedAt = DateTimeOffset.UtcNow.ToString("O");

                    if (response.Success)
                    {
                        result.ImportStatus = "SUCCESS";
                    }
                    else if (response.StatusCode is 0 or 408 or >= 500 and not 503)
                    {
                        // Timeout or server-side error: the field may have been created despite
                        // the lost reply, so read SAP back.
                        await SettleAsync(sapSession, row, result, response.Error);
                    }
                    else
                    {
                        // Reached for codes the pattern above does not match: since and binds
                        // tighter than or, it matches 0, 408 and any code of 500 or more except
                        // 503, so for example 400 and 503 land here and are recorded as
                        // SAP_REJECTED without a read-back.
                        result.ImportStatus = "FAILED";
                        result.ErrorCode = "SAP_REJECTED";
                        result.ErrorMessage = FirstNonEmpty(response.Error, "SAP từ chối field này.");
                    }
                }
                catch (SapTransport.RequestNotSentException ex)
                {
                    // Only this exception type marks the connection as down; its message is kept
                    // so later rows can quote it.
                    bridgeDown = ex.Message;
                    result.ProcessedAt = DateTimeOffset.UtcNow.ToString("O");
                    result.ImportStatus = "NOT_PROCESSED";
                    result.ErrorCode = "NOT_SENT";
                    result.ErrorMessage = "Chưa gửi: kết nối DI API đã dừng. " + ex.Message;
                }
                catch (Exception ex)
                {
                    // Any other exception is treated like a lost reply, and the outcome is settled
                    // by reading SAP back.
                    result.ProcessedAt = DateTimeOffset.UtcNow.ToString("O");
                    await SettleAsync(sapSession, row, result, ex.Message);
                }
            }
        }

        // UNKNOWN rows are counted before the stop check so both the stopped and the finished
        // message can warn about them.
        var unknown = job.Snapshot().Count(x => x.ImportStatus == "UNKNOWN");

        if (job.StopRequested)
        {
            job.Status = "STOPPED";
            job.Message = "Đã dừng: các field còn lại chưa tạo. Field đã tạo vẫn giữ trong SAP." +
                          (unknown > 0 ? $" {unknown} field chưa xác định được: kiểm tra trong SAP." : "");
            return;
        }

        var results = job.Snapshot();
        // Skipped rows carry ErrorCode INVALID or ALREADY_EXISTS and are left out, so only
        // failures of this run count as problems. Example: 4 SUCCESS and 1 NOT_SENT give
        // PARTIAL_SUCCESS; 0 SUCCESS and 1 UNKNOWN give FAILED; 4 SUCCESS and 2 SKIPPED give
        // COMPLETED.
        var hasProblem = results.Any(x => x.ImportStatus is "FAILED" or "UNKNOWN" or "NOT_PROCESSED" && x.ErrorCode is not ("INVALID" or "ALREADY_EXISTS"));
        var success = results.Any(x => x.ImportStatus == "SUCCESS");

        job.Status = hasProblem && success
            ? "PARTIAL_SUCCESS"
            : hasProblem
                ? "FAILED"
                : "COMPLETED";

        // Each clause appears only when its count is above zero, e.g. 3 created and 1 failed
        // yields a message naming just those two counts.
        job.Message = $"Đã tạo {results.Count(x => x.ImportStatus == "SUCCESS")} field" +
                      (results.Count(x => x.ImportStatus == "SKIPPED") is var skipped and > 0 ? $", bỏ qua {skipped} field đã có" : "") +
                      (results.Count(x => x.ImportStatus == "FAILED") is var failed and > 0 ? $", {failed} lỗi" : "") +
                      (unknown > 0 ? $", {unknown} chưa xác định (kiểm tra trong SAP trước khi chạy lại)" : "") +
                      (results.Count(x => x.ImportStatus == "NOT_PROCESSED") is var notProcessed and > 0 ? $", {notProcessed} không tạo (dòng lỗi hoặc chưa gửi)" : "") +
                      ".";
    }

    /// <summary>
    /// After a lost response, reads SAP back: exists means created, absent means not, and an
    /// unanswered read means the outcome is genuinely unknown and the operator must look in SAP.
    /// </summary>
    private static async Task SettleAsync(UdfSapService.UdfSapCompanySession sapSession, UdfImportParsedRow row, UdfImportResultRow result, string reason)
    {
        // The read-back uses the same session as the failed add. On the SUCCESS path ErrorCode
        // keeps the empty value given by Result, so a recovered row differs from an ordinary
        // success only in its message.
        var existing = await sapSession.CheckFieldExistsAsync(row.TableName, row.FieldName, CancellationToken.None);
        if (string.IsNullOrWhiteSpace(existing.Error) && existing.Success)
        {
            result.ImportStatus = "SUCCESS";
            result.ErrorMessage = "Đã tạo (xác nhận lại bằng cách đọc SAP sau khi mất phản hồi).";
        }
        else if (string.IsNullOrWhiteSpace(existing.Error))
        {
            result.ImportStatus = "FAILED";
            result.ErrorCode = "NO_REPLY";
            result.ErrorMessage = "Mất phản hồi từ SAP; đọc lại SAP thấy field chưa có, có thể import lại. " + reason;
        }
        else
        {
            result.ImportStatus = "UNKNOWN";
            result.ErrorCode = "OUTCOME_UNKNOWN";
            result.ErrorMessage = "Chưa xác định: mất phản hồi từ SAP và không đọc lại được. Kiểm tra field trong SAP trước khi import lại. " + reason;
        }
    }

    /// <summary>
    /// Returns the first argument that is neither null nor whitespace, or an empty string when none
    /// is; used to fall back to a fixed text when SAP gives no error.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

    /// <summary>
    /// ProcessedAt stays empty for PROCESSING rows and is stamped in round-trip format for any
    /// final status, which CreateResultWorkbook parses later.
    /// </summary>
    private static UdfImportResultRow Result(UdfImportParsedRow row, string status, string code, string message)
        => new()
        {
            RowId = row.RowId,
            ExcelRow = row.ExcelRow,
            TableName = row.TableName,
            FieldName = row.FieldName,
            PhysicalName = row.PhysicalName,
            Description = row.Description,
            ImportStatus = status,
            ErrorCode = code,
            ErrorMessage = message,
            ProcessedAt = status == "PROCESSING" ? "" : DateTimeOffset.UtcNow.ToString("O")
        };

    /// <summary>
    /// An unknown id yields a FAILED response rather than an exception; jobs live only in this
    /// instance's dictionary, so ids from before a restart are not found.
    /// </summary>
    public UdfImportJobResponse GetJob(string jobId)
        => _jobs.TryGetValue(jobId, out var job)
            ? ToJobResponse(job)
            : new UdfImportJobResponse { JobId = jobId, Status = "FAILED", Message = "Không tìm thấy lần import này (ứng dụng đã khởi động lại?)." };

    /// <summary>
    /// Returns null for an unknown id, leaving the reply to the caller; rows include the stored SAP
    /// request and response bodies.
    /// </summary>
    public UdfImportDetailResponse? GetJobDetail(string jobId)
        => _jobs.TryGetValue(jobId, out var job)
            ? new UdfImportDetailResponse
            {
                JobId = job.JobId,
                FileName = job.FileName,
                Company = job.Company,
                Environment = job.Environment,
                StartedAt = job.StartedAt,
                Status = job.Status,
                Message = job.Message,
                Rows = job.Detail()
            }
            : null;

    /// <summary>
    /// Only sets the flag; RunJobAsync reads it before each row, so the returned status can still
    /// show PROCESSING until the loop reaches the next row and the job ends as STOPPED. On a job
    /// that has already finished the flag changes nothing.
    /// </summary>
    public UdfImportJobResponse StopJob(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
            return new UdfImportJobResponse { JobId = jobId, Status = "FAILED", Message = "Không tìm thấy lần import này (ứng dụng đã khởi động lại?)." };

        job.StopRequested = true;
        return ToJobResponse(job);
    }

    /// <summary>
    /// Writes one sheet row per recorded result, ordered by RowId, with status codes turned into
    /// labels by StatusText. Throws when the job id is unknown, unlike GetJob.
    /// </summary>
    public byte[] CreateResultWorkbook(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
            throw new InvalidOperationException("Không còn kết quả của lần import này (ứng dụng đã khởi động lại hoặc kết quả đã quá hạn).");

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Result");
        string[] headers = ["ExcelRow", "TableName", "FieldName", "PhysicalName", "Description", "ImportStatus", "ErrorCode", "ErrorMessage", "ProcessedAt"];
        AddHeader(sheet, headers);

        var row = 2;
        foreach (var result in job.Snapshot().OrderBy(x => x.RowId))
        {
            // Text cells pass through SafeExcel; ProcessedAt is shown in the server's local time
            // as dd/MM/yyyy HH:mm:ss and left blank when empty or unparsable, as for rows still
            // PROCESSING.
            AddRow(sheet, row++,
            [
                result.ExcelRow.ToString(), SafeExcel(result.TableName), SafeExcel(result.FieldName), SafeExcel(result.PhysicalName), SafeExcel(result.Description),
                SafeExcel(StatusText(result.ImportStatus)), SafeExcel(result.ErrorCode), SafeExcel(result.ErrorMessage),
                DateTimeOffset.TryParse(result.ProcessedAt, out var processed) ? processed.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") : ""
            ]);
        }

        sheet.Columns().AdjustToContents();

        using var output = new MemoryStream();
        workbook.SaveAs(output);
        return output.ToArray();
    }

    /// <summary>
    /// Unmapped codes are returned unchanged, so any other status still shows as its raw code.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "SUCCESS" => "Đã tạo",
        "SKIPPED" => "Bỏ qua (đã có)",
        "FAILED" => "Lỗi",
        "UNKNOWN" => "Chưa xác định",
        "NOT_PROCESSED" => "Không tạo",
        "PROCESSING" => "Đang tạo",
        _ => status
    };

    /// <summary>
    /// Reads both sheets and builds one in-memory row per field together with its valid values.
    /// Both sheets must be present, with the exact template headers.
    /// </summary>
    private ParseResult ParseWorkbook(XLWorkbook workbook)
    {
        // Sheet names match ignoring case, while headers must match exactly. File-level problems
        // are collected into fatalErrors; parsing stops early only for a missing sheet or bad
        // headers, and per-row rules are left to ValidateRows.
        var fatalErrors = new List<string>();
        var rows = new List<UdfImportParsedRow>();
        var udfs = workbook.Worksheets.FirstOrDefault(x => x.Name.Equals("UDFs", StringComparison.OrdinalIgnoreCase));
        var values = workbook.Worksheets.FirstOrDefault(x => x.Name.Equals("ValidValues", StringComparison.OrdinalIgnoreCase));

        if (udfs is null)
        {
            fatalErrors.Add("File thiếu sheet UDFs. Tải file mẫu rồi điền lại.");
            return new ParseResult(rows, fatalErrors);
        }

        if (values is null)
        {
            fatalErrors.Add("File thiếu sheet ValidValues. Tải file mẫu rồi điền lại.");
            return new ParseResult(rows, fatalErrors);
        }

        ValidateHeaders(udfs, UdfHeaders, fatalErrors);
        ValidateHeaders(values, ValidValueHeaders, fatalErrors);
        if (fatalErrors.Count > 0)
            return new ParseResult(rows, fatalErrors);

        // Valid values are read before the UDF rows so each field row picks up its list by key
        // while it is built.
        var validValues = ReadValidValues(values, fatalErrors);

        // LastRowUsed is null on an empty sheet, and the fallback of 1 means the loop never runs.
        // Blank rows are skipped, so ExcelRow keeps the real sheet row while RowId counts only
        // kept rows from 1.
        var lastRow = udfs.LastRowUsed()?.RowNumber() ?? 1;
        for (var row = 2; row <= lastRow; row++)
        {
            if (IsBlankRow(udfs, row, UdfHeaders.Length))
                continue;

            // The field cell loses one leading U_ in any case, so "U_GlobalId" and "GlobalId" both
            // give field GlobalId, physical name U_GlobalId and the same lookup key.
            var table = UdfRules.Table("Table SAP", DocumentValueMapper.CodeOf(Read(udfs, row, 1), null));
            var rawField = Read(udfs, row, 2);
            var field = NormalizeAlias(rawField);
            var key = MakeKey(table, field);
            var rawType = DocumentValueMapper.CodeOf(Read(udfs, row, 4), null);
            var rawSubType = DocumentValueMapper.CodeOf(Read(udfs, row, 5), null);
            // Mandatory keeps two forms: text that is "No" for a blank cell, "Yes" or "No" when
            // UdfRules.YesNo recognises the cell, or the raw text otherwise so ValidateRows can
            // report it; and a boolean that falls back to false. Size likewise becomes 0 when its
            // cell is not an integer.
            var rawMandatory = Read(udfs, row, 7);

            rows.Add(new UdfImportParsedRow
            {
                RowId = rows.Count + 1,
                ExcelRow = row,
                TableName = table.Trim(),
                FieldName = field,
                PhysicalName = string.IsNullOrWhiteSpace(field) ? "" : "U_" + field,
                Description = Read(udfs, row, 3),
                // Stored canonical so every downstream step sees the code and never depends
                // on how the cell was written.
                Type = UdfRules.Canonical(rawType, UdfRules.Types) ?? rawType,
                SubType = UdfRules.Canonical(rawSubType.Length == 0 ? "st_None" : rawSubType, UdfRules.SubTypesOf.Values.SelectMany(v => v)) ?? rawSubType,
                Size = int.TryParse(Read(udfs, row, 6), out var size) ? size : 0,
                Mandatory = rawMandatory.Length == 0 ? "No" : (UdfRules.YesNo(rawMandatory) is { } m ? (m ? "Yes" : "No") : rawMandatory),
                MandatoryValue = UdfRules.YesNo(rawMandatory) ?? false,
                DefaultValue = Read(udfs, row, 8),
                LinkedTable = Read(udfs, row, 9),
                LinkedUDO = Read(udfs, row, 10),
                Note = Read(udfs, row, 11),
                ValidValues = validValues.TryGetValue(key, out var found) ? found : []
            });
        }

        // Any ValidValues group whose key matches no UDF row becomes one fatal error listing all
        // its sheet rows, e.g. values on rows 4 and 5 for a field missing from UDFs produce a
        // single message naming both rows.
        var fields = rows.Select(r => MakeKey(r.TableName, r.FieldName)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, items) in validValues.Where(v => !fields.Contains(v.Key)))
            fatalErrors.Add($"Sheet ValidValues dòng {string.Join(", ", items.Select(i => i.ExcelRow))}: không có field {items[0].TableName}.U_{NormalizeAlias(items[0].FieldName)} ở sheet UDFs. Sửa TableName / FieldName cho khớp, hoặc xóa các dòng này.");

        return new ParseResult(rows, fatalErrors);
    }

    /// <summary>Reads the ValidValues sheet, grouping values by their owning field.</summary>
    private Dictionary<string, List<UdfImportValidValue>> ReadValidValues(IXLWorksheet valuesSheet, List<string> fatalErrors)
    {
        // Keys are case-insensitive and built by MakeKey, so letter case and a leading U_ on the
        // field do not split one field's values into separate groups; values keep file order
        // within a group.
        var result = new Dictionary<string, List<UdfImportValidValue>>(StringComparer.OrdinalIgnoreCase);
        var lastRow = valuesSheet.LastRowUsed()?.RowNumber() ?? 1;
        for (var row = 2; row <= lastRow; row++)
        {
            if (IsBlankRow(valuesSheet, row, ValidValueHeaders.Length))
                continue;

            var table = UdfRules.Table("Table SAP", DocumentValueMapper.CodeOf(Read(valuesSheet, row, 1), null));
            var field = NormalizeAlias(Read(valuesSheet, row, 2));
            var key = MakeKey(table, field);
            var rawDefault = Read(valuesSheet, row, 5);
            // An unrecognised IsDefault is a fatal error, but the value is still added with
            // IsDefault false; a blank cell also means false.
            if (rawDefault.Length > 0 && UdfRules.YesNo(rawDefault) is null)
                fatalErrors.Add($"Sheet ValidValues dòng {row}: IsDefault \"{rawDefault}\" không hợp lệ, chọn Yes hoặc No.");

            if (!result.TryGetValue(key, out var items))
            {
                items = [];
                result[key] = items;
            }

            items.Add(new UdfImportValidValue(
                Read(valuesSheet, row, 3),
                Read(valuesSheet, row, 4),
                UdfRules.YesNo(rawDefault) ?? false,
                row,
                table,
                field));
        }

        return result;
    }

    /// <summary>
    /// Sets VALID or INVALID on every row with Importable to match. When a value is flagged
    /// IsDefault and DefaultValue is blank, the first flagged value becomes the default before the
    /// rules run, so UdfRules.Problems sees the filled default.
    /// </summary>
    private static void ValidateRows(List<UdfImportParsedRow> rows)
    {
        foreach (var row in rows)
        {
            if (row.ValidValues.Any(x => x.IsDefault) && string.IsNullOrWhiteSpace(row.DefaultValue))
                row.DefaultValue = row.ValidValues.First(x => x.IsDefault).Value;

            var problems = UdfRules.Problems(
                row.TableName,
                row.FieldName,
                row.Description,
                row.Type,
                row.SubType,
                row.Size,
                row.DefaultValue,
                row.ValidValues.Select(v => (v.Value, v.Description)).ToList(),
                row.LinkedTable,
                row.LinkedUDO);

            // Mandatory still holds raw text only when the cell was neither blank nor recognised
            // during parsing.
            if (row.Mandatory is not ("Yes" or "No"))
                problems.Add($"Mandatory \"{row.Mandatory}\" không hợp lệ, chọn Yes hoặc No.");
            // Two or more IsDefault values are an error even though the first was already copied
            // into DefaultValue above.
            if (row.ValidValues.Count(x => x.IsDefault) > 1)
                problems.Add("chỉ một giá trị hợp lệ được đặt IsDefault = Yes.");

            if (problems.Count > 0)
            {
                row.Status = "INVALID";
                row.Details = $"Dòng {row.ExcelRow}: " + string.Join(" ", problems);
                row.Importable = false;
            }
            else
            {
                row.Status = "VALID";
                row.Importable = true;
            }
        }
    }

    /// <summary>
    /// Groups by the same case-insensitive key as the parser, so OITM with U_Code and oitm with
    /// code collide; every row of a colliding group is marked INVALID, not just the later ones, and
    /// the message is appended to earlier details.
    /// </summary>
    private static void ValidateDuplicateRows(List<UdfImportParsedRow> rows)
    {
        foreach (var group in rows.GroupBy(x => MakeKey(x.TableName, x.FieldName), StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
        {
            foreach (var row in group)
            {
                row.Status = "INVALID";
                row.Details = AppendDetail(row.Details, $"Dòng {row.ExcelRow}: {row.TableName}.{row.PhysicalName} có hơn một dòng trong file.");
                row.Importable = false;
            }
        }
    }

    private static UdfImportPreviewRow ToPreviewRow(UdfImportParsedRow row)
        => new()
        {
            RowId = row.RowId,
            ExcelRow = row.ExcelRow,
            TableName = row.TableName,
            FieldName = row.FieldName,
            PhysicalName = row.PhysicalName,
            Description = row.Description,
            Type = row.Type,
            SubType = row.SubType,
            Size = row.Size,
            Mandatory = row.Mandatory,
            DefaultValue = row.DefaultValue,
            ValidValueCount = row.ValidValues.Count,
            Status = row.Status,
            Details = row.Details,
            Importable = row.Importable
        };

    /// <summary>
    /// Counts are taken from the preview rows, the same data the client displays.
    /// </summary>
    private static UdfImportSummary BuildSummary(List<UdfImportPreviewRow> rows)
        => new()
        {
            TotalRows = rows.Count,
            ValidRows = rows.Count(x => x.Status == "VALID"),
            WarningRows = rows.Count(x => x.Status == "WARNING"),
            InvalidRows = rows.Count(x => x.Status == "INVALID"),
            AlreadyExistsRows = rows.Count(x => x.Status == "ALREADY_EXISTS"),
            ImportableRows = rows.Count(x => x.Importable)
        };

    /// <summary>
    /// Two checks: each expected header must sit in its own column, trimmed and with exact case;
    /// then every non-empty header across the used columns, extra ones included, must be unique
    /// ignoring case. Extra columns are otherwise allowed.
    /// </summary>
    private static void ValidateHeaders(IXLWorksheet sheet, string[] expected, List<string> errors)
    {
        for (var i = 0; i < expected.Length; i++)
        {
            if (sheet.Cell(1, i + 1).GetFormattedString().Trim().Equals(expected[i], StringComparison.Ordinal))
                continue;

            errors.Add($"Sheet {sheet.Name}: cột {i + 1} của hàng tiêu đề phải là '{expected[i]}'. Không đổi hàng tiêu đề của file mẫu.");
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var column = 1; column <= (sheet.LastColumnUsed()?.ColumnNumber() ?? 0); column++)
        {
            var header = sheet.Cell(1, column).GetFormattedString().Trim();
            if (string.IsNullOrWhiteSpace(header))
                continue;

            if (!seen.Add(header))
                errors.Add($"Sheet {sheet.Name}: cột '{header}' bị lặp.");
        }
    }

    private static void AddHeader(IXLWorksheet sheet, string[] headers)
    {
        for (var i = 0; i < headers.Length; i++)
        {
            sheet.Cell(1, i + 1).Value = headers[i];
            sheet.Cell(1, i + 1).Style.Font.Bold = true;
            sheet.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
        }
    }

    private static void AddRow(IXLWorksheet sheet, int row, string[] values)
    {
        for (var i = 0; i < values.Length; i++)
            sheet.Cell(row, i + 1).Value = values[i];
    }

    /// <summary>
    /// Uses the cell's formatted text, then trims, so numbers and dates arrive as strings shaped by
    /// the cell's number format.
    /// </summary>
    private static string Read(IXLWorksheet sheet, int row, int column)
        => sheet.Cell(row, column).GetFormattedString().Trim();

    /// <summary>
    /// Only the first columns cells are examined, so text beyond the template's headers does not
    /// make a row count as filled.
    /// </summary>
    private static bool IsBlankRow(IXLWorksheet sheet, int row, int columns)
    {
        for (var column = 1; column <= columns; column++)
        {
            if (!string.IsNullOrWhiteSpace(Read(sheet, row, column)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Removes one leading U_ in any letter case after trimming, e.g. " u_Code " gives "Code" and
    /// "U_U_X" gives "U_X"; null gives an empty string.
    /// </summary>
    private static string NormalizeAlias(string fieldName)
    {
        var value = (fieldName ?? "").Trim();
        return value.StartsWith("U_", StringComparison.OrdinalIgnoreCase)
            ? value[2..]
            : value;
    }

    /// <summary>
    /// Example: " oitm " with "U_GlobalId" gives "OITM|GLOBALID"; this key joins valid values to
    /// fields and finds duplicate rows.
    /// </summary>
    private static string MakeKey(string tableName, string fieldName)
        => (tableName ?? "").Trim().ToUpperInvariant() + "|" + NormalizeAlias(fieldName).ToUpperInvariant();

    private static string AppendDetail(string current, string next)
        => string.IsNullOrWhiteSpace(current) ? next : current + " " + next;

    /// <summary>
    /// Values starting with +, -, = or @ get a leading apostrophe, e.g. "=1+1" is written as
    /// "'=1+1"; null or empty input gives an empty string.
    /// </summary>
    private static string SafeExcel(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        return value[0] is '+' or '-' or '=' or '@'
            ? "'" + value
            : value;
    }

    /// <summary>
    /// Every row is sent with Operation "Add" and TableScope "Table SAP"; credentials, project code
    /// and the full target list come from the validation request kept in the session. A blank
    /// SubType is sent as st_None.
    /// </summary>
    private static UdfSapExecutionRequest BuildExecutionRequest(UdfImportParsedRow row, UdfImportValidateRequest request)
        => new()
        {
            Operation = "Add",
            TableScope = "Table SAP",
            TableName = row.TableName,
            FieldName = row.FieldName,
            FieldDescription = row.Description,
            FieldType = row.Type,
            FieldSubType = string.IsNullOrWhiteSpace(row.SubType) ? "st_None" : row.SubType,
            FieldLength = row.Size,
            DefaultValue = row.DefaultValue,
            LinkTable = row.LinkedTable,
            ServiceUser = request.ServiceUser,
            ServicePassword = request.ServicePassword,
            ProjectCode = request.ProjectCode,
            ValidValues = row.ValidValues.Select(x => new UdfSapFieldValue(x.Value, x.Description)).ToList(),
            Targets = request.Targets
        };

    /// <summary>
    /// Returns the first selected target or null; it does not itself reject several selections,
    /// which ValidateAsync and MarkExistingFieldsAsync check separately.
    /// </summary>
    private static UdfSapTargetRow? GetSingleSelectedTarget(UdfImportValidateRequest request)
        => request.Targets.FirstOrDefault(x => x.Selected);

    /// <summary>
    /// ProcessedRows counts final statuses only, leaving PROCESSING out, and Percent uses decimal
    /// rounding to even: 2 of 3 gives 67, 1 of 8 (12.5) gives 12. FailedRows includes UNKNOWN rows.
    /// </summary>
    private static UdfImportJobResponse ToJobResponse(UdfImportJob job)
    {
        var rows = job.Snapshot();
        var processedRows = rows.Count(x => x.ImportStatus is "SUCCESS" or "SKIPPED" or "FAILED" or "NOT_PROCESSED" or "UNKNOWN");
        return new UdfImportJobResponse
        {
            JobId = job.JobId,
            SessionId = job.SessionId,
            Status = job.Status,
            TotalRows = job.TotalRows,
            ProcessedRows = processedRows,
            Percent = job.TotalRows == 0 ? 0 : (int)Math.Round(processedRows * 100m / job.TotalRows),
            SuccessRows = rows.Count(x => x.ImportStatus == "SUCCESS"),
            SkippedRows = rows.Count(x => x.ImportStatus == "SKIPPED"),
            FailedRows = rows.Count(x => x.ImportStatus is "FAILED" or "UNKNOWN"),
            NotProcessedRows = rows.Count(x => x.ImportStatus == "NOT_PROCESSED"),
            Message = job.Message,
            Rows = rows.OrderBy(x => x.RowId).ToList()
        };
    }

    /// <summary>
    /// Used for rows reached after StopRequested; the STOPPED code tells them apart from rows never
    /// sent because of a login or connection failure.
    /// </summary>
    private static UdfImportResultRow ToNotProcessedResult(UdfImportParsedRow row)
        => new()
        {
            RowId = row.RowId,
            ExcelRow = row.ExcelRow,
            TableName = row.TableName,
            FieldName = row.FieldName,
            PhysicalName = row.PhysicalName,
            Description = row.Description,
            ImportStatus = "NOT_PROCESSED",
            ErrorCode = "STOPPED",
            ErrorMessage = "Chưa tạo: đã dừng trước dòng này."
        };

    private sealed record ParseResult(List<UdfImportParsedRow> Rows, List<string> FatalErrors);

    /// <summary>
    /// ExcelRow, TableName and FieldName are kept per value so file-level errors can cite the sheet
    /// rows and field they belong to.
    /// </summary>
    private sealed record UdfImportValidValue(string Value, string Description, bool IsDefault, int ExcelRow, string TableName, string FieldName);

    /// <summary>
    /// Working row shared by validation, the session and the job. Status takes VALID, INVALID or
    /// ALREADY_EXISTS in this class; Importable starts false, becomes true only in ValidateRows,
    /// and later steps only turn it back to false.
    /// </summary>
    private sealed class UdfImportParsedRow
    {
        public int RowId { get; set; }
        public int ExcelRow { get; set; }
        public string TableName { get; set; } = "";
        public string FieldName { get; set; } = "";
        public string PhysicalName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Type { get; set; } = "";
        public string SubType { get; set; } = "";
        public int Size { get; set; }
        public string Mandatory { get; set; } = "No";
        public bool MandatoryValue { get; set; }
        public string DefaultValue { get; set; } = "";
        public string LinkedTable { get; set; } = "";
        public string LinkedUDO { get; set; } = "";
        public string Note { get; set; } = "";
        public string Status { get; set; } = "VALID";
        public string Details { get; set; } = "";
        public bool Importable { get; set; }
        public List<UdfImportValidValue> ValidValues { get; set; } = [];
    }

    /// <summary>
    /// Holds one validation's results; its Rows list is the same mutable list the job later reads.
    /// </summary>
    private sealed record UdfImportSession(
        string SessionId,
        string FileName,
        long FileSize,
        string Checksum,
        string UserName,
        DateTimeOffset UploadedAt,
        DateTimeOffset ExpiresAt,
        UdfImportValidateRequest Request,
        List<UdfImportParsedRow> Rows);

    /// <summary>
    /// Per-run state shared by the background task and polling callers. A lock on _results guards
    /// both the result list and the bodies dictionary; StopRequested, Status and Message are set
    /// outside that lock.
    /// </summary>
    private sealed class UdfImportJob
    {
        private readonly List<UdfImportResultRow> _results = [];
        /// <summary>
        /// Raw SAP request and response text keyed by RowId, filled only for rows actually sent.
        /// </summary>
        private readonly Dictionary<int, (string Request, string Response)> _bodies = [];
        public string JobId { get; }
        public string SessionId { get; }
        public string FileName { get; }
        public string Status { get; set; } = "READY";
        public string Message { get; set; } = "";
        public string UserName { get; }
        public int TotalRows { get; }
        public bool StopRequested { get; set; }
        public string TargetKey { get; init; } = "";
        public string Company { get; init; } = "";
        public string Environment { get; init; } = "";
        public string StartedAt { get; init; } = "";
        public List<UdfImportParsedRow> ImportRows { get; }
        public List<UdfImportParsedRow> SkippedRows { get; }

        public UdfImportJob(string jobId, string sessionId, string fileName, string userName, List<UdfImportParsedRow> importRows, List<UdfImportParsedRow> skippedRows)
        {
            JobId = jobId;
            SessionId = sessionId;
            FileName = fileName;
            UserName = userName;
            ImportRows = importRows;
            SkippedRows = skippedRows;
            // Fixed at creation: every row of the session is either among the importable rows or
            // among the skipped ones.
            TotalRows = importRows.Count + skippedRows.Count;
        }

        public void SetBodies(int rowId, string request, string response)
        {
            lock (_results)
                _bodies[rowId] = (request, response);
        }

        /// <summary>
        /// Joins each result with its stored bodies in RowId order; rows never sent get empty
        /// bodies.
        /// </summary>
        public List<UdfImportDetailRow> Detail()
        {
            lock (_results)
                return _results.OrderBy(r => r.RowId).Select(r => new UdfImportDetailRow
                {
                    RowId = r.RowId,
                    ExcelRow = r.ExcelRow,
                    TableName = r.TableName,
                    PhysicalName = r.PhysicalName,
                    ImportStatus = r.ImportStatus,
                    ErrorCode = r.ErrorCode,
                    ErrorMessage = r.ErrorMessage,
                    ProcessedAt = r.ProcessedAt,
                    RequestBody = _bodies.TryGetValue(r.RowId, out var body) ? body.Request : "",
                    ResponseBody = _bodies.TryGetValue(r.RowId, out body) ? body.Response : ""
                }).ToList();
        }

        public void Add(UdfImportResultRow row)
        {
            lock (_results)
                _results.Add(row);
        }

        /// <summary>
        /// Returns copies, so callers can count and sort outside the lock while the background task
        /// keeps updating the originals.
        /// </summary>
        public List<UdfImportResultRow> Snapshot()
        {
            lock (_results)
                return _results.Select(r => new UdfImportResultRow
                {
                    RowId = r.RowId,
                    ExcelRow = r.ExcelRow,
                    TableName = r.TableName,
                    FieldName = r.FieldName,
                    PhysicalName = r.PhysicalName,
                    Description = r.Description,
                    ImportStatus = r.ImportStatus,
                    ErrorCode = r.ErrorCode,
                    ErrorMessage = r.ErrorMessage,
                    ProcessedAt = r.ProcessedAt
                }).ToList();
        }
    }
}
