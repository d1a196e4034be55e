using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Trạng thái license của máy này — đầu mối duy nhất cho tính năng (chặn nút, chặn ghi), giao diện
/// và lịch tự kiểm tra.
///
/// Máy tự hỏi máy chủ bản license mới (có chữ ký) theo lịch; license nhận bằng file thì không kiểm tra online.
/// </summary>
public sealed class LicenseService
{
    private readonly LicenseFiles _files;
    private readonly LicenseClient _client;
    private readonly LicenseVerifier _verifier;
    private readonly DeviceIds _device;
    private readonly TimeProvider _time;
    private readonly ILogger<LicenseService> _log;
    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _calls = new(1, 1);
    private readonly SemaphoreSlim _wake = new(initialCount: 0, maxCount: 1);
    private readonly TimeSpan _jitter = TimeSpan.FromMinutes(Random.Shared.Next(0, 60));
    private Installed _installed;
    private LicenseLocalState _state;
    private readonly bool _loopbackHttp;

    public string Version { get; } = typeof(LicenseService).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
        .Split('+')[0] ?? "";

    public LicenseService(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IHostEnvironment environment,
        string dataDirectory, bool window,
        IDataProtectionProvider protection,
        TimeProvider time,
        ILogger<LicenseService> log)
    {
        _files = new LicenseFiles(dataDirectory, protection);
        _client = new LicenseClient(configuration);
        var customServer = _files.ReadServer();
        _client.SavedServerUrl = customServer is { Length: > 0 } ? LicenseClient.Normalize(customServer) : null;
        _loopbackHttp = environment.IsDevelopment();
        _verifier = new LicenseVerifier(LicenseKeys.Trusted(configuration, environment.ContentRootPath));
        _device = DeviceIdentity.Read(configuration);
        Links = configuration.GetSection("License:Links").GetChildren()
            .Where(x => Uri.TryCreate(x.Value, UriKind.Absolute, out var link) && link.Scheme is "https" or "http")
            .ToDictionary(x => x.Key.ToLowerInvariant(), x => x.Value!);
        _time = time;
        _log = log;
        Host = window ? "window" : IisHosting.Active ? "iis" : "exe";
        _state = _files.ReadState();
        _installed = Load();
    }

    /// <summary>Cách chạy của tiến trình này: window / iis / exe.</summary>
    public string Host { get; }

    /// <summary>Máy chủ license đang dùng (host, có thể show ra giao diện).</summary>
    public string ServerHost => _client.ServerHost;

    /// <summary>Địa chỉ máy chủ license đang dùng.</summary>
    public string ServerUrl => _client.ServerUrl;

    /// <summary>Địa chỉ mặc định đóng sẵn trong ứng dụng — để nút "về mặc định".</summary>
    public string DefaultServerUrl => _client.DefaultServerUrl;

    /// <summary>Máy này đã đổi sang máy chủ khác (khác mặc định).</summary>
    public bool CustomServer => _client.SavedServerUrl is not null;

    /// <summary>Đường dẫn tiếp nhận các bên (từ License:Links).</summary>
    public IReadOnlyDictionary<string, string> Links { get; }

    /// <summary>Có địa chỉ máy chủ để thử kích hoạt không.</summary>
    public bool ServerConfigured => _client.ServerUrl.Length > 0;

    /// <summary>Tên máy và dãy thu gọn, để hiện ngay trên màn hình trước khi kích hoạt.</summary>
    public string MachineName => _device.MachineName;
    /// <summary>
    /// MachineKey must be at least 8 characters, otherwise the range slice throws.
    /// </summary>
    public string MachineShort => (_device.MachineKey[..4] + "-" + _device.MachineKey[4..8]).ToUpperInvariant();

    /// <summary>Giờ máy này ở UTC.</summary>
    public DateTimeOffset LocalNow => _time.GetUtcNow();

    /// <summary>Trạng thái hiện thời, tính theo một mốc giờ duy nhất của lần gọi này.</summary>
    public LicenseStatus Status()
    {
        Installed installed;
        LicenseLocalState state;
        lock (_lock) { installed = _installed; state = _state; }
        var local = _time.GetUtcNow();
        var licence = installed.Licence;
        if (licence is null)
            return new LicenseStatus("none", installed.Problem, null, null, local, state);
        var (now, suspicious) = TrustedNow(state, local);
        var evaluation = LicenseRules.Evaluate(licence, now, suspicious);
        return new LicenseStatus(evaluation.Blocked ? "blocked" : "active", null, licence, evaluation, now, state);
    }

    /// <summary>Có license Team không.</summary>
    public bool Team => Status().Licence?.Edition == "team";

    /// <summary>Giờ tin được, tính từ mốc máy chủ và mốc máy của lần kiểm tra gần nhất; không tính được thì
    /// dùng giờ máy và đánh dấu đáng ngờ.</summary>
    private static (DateTimeOffset Now, bool Suspicious) TrustedNow(LicenseLocalState state, DateTimeOffset local)
    {
        // A TrustedNow result combines the last server time with local time elapsed since it was
        // recorded; when it cannot produce one, local time is used and the status is flagged
        // suspicious so the rules can react to a moved clock.
        if (state?.ServerAt is { } serverAt && state.LocalAt is { } localAt)
            return LicenseRules.TrustedNow(serverAt, localAt, local) is { } fallback ? (fallback, false) : (local, true);
        // Without both server and local stamps there is nothing to compare against, so local time
        // is used and is not flagged.
        return (local, false);
    }

    /// <summary>Mở file license hiện có: đủ thì có tính năng, không kiểm được thì lý do (lỗi đọc ổ đĩa thì
    /// làm như chưa kích hoạt).</summary>
    private Installed Load()
    {
        string block;
        // A disk read error is treated the same as having no licence file, so a locked or
        // unreadable file shows as not activated rather than throwing.
        try { block = _files.ReadLicense(); }
        catch (IOException) { block = null; }
        if (block is null) return new Installed(null, null);

        var result = _verifier.Verify(block);
        if (!result.Ok)
            return new Installed(null, result.Error switch
            {
                LicenseVerifyError.UnknownKey => "untrusted",
                LicenseVerifyError.NewerVersion => "newer",
                _ => "broken",
            });

        var licence = result.Payload!;
        if (licence.MachineKey != _device.MachineKey) return new Installed(null, "foreign");
        // A stored licence older than the newest one already seen is refused, which stops an older
        // file being copied back over a newer one. The one-second margin keeps the licence that
        // recorded that stamp from failing against its own value.
        if (_state?.LatestCheckedAt is { } latest && licence.CheckedAt < latest - TimeSpan.FromSeconds(1))
            return new Installed(null, "old");
        // A licence valid for another hosting mode is kept on disk but not honoured, so switching
        // between window, IIS and exe changes the status to "host" without deleting anything.
        if (!EditionFits(licence.Edition)) return new Installed(null, "host");
        return new Installed(licence, null);
    }

    /// <summary>Bản dev dùng được mọi loại; cách chạy khác chỉ nhận đúng loại của nó.</summary>
    private bool EditionFits(string edition)
        => Host == "dev" || LicenseHosts.EditionFor(Host) == edition;

    /// <summary>Kích hoạt online bằng mã license.</summary>
    public async Task<LicenseResult> ActivateAsync(string code, bool replace, CancellationToken cancellationToken)
    {
        var parsed = LicenseCode.Parse(code);
        if (!parsed.Ok) return LicenseResult.Refused("bad_code", LicenseCode.Describe(parsed));
        if (Host == "exe")
            return LicenseResult.Refused("wrong_host", "Mở Verimport bằng cửa sổ Verimport (bản cá nhân) hoặc cài trên IIS theo hướng dẫn (bản dùng chung).");
        // The SAP-write guard sits outside the call semaphore so a refusal comes back at once
        // instead of waiting behind another licence call.
        if (replace && Status().Licence is not null)
        {
            // Đang ghi vào SAP thì không đổi giấy phép.
            var writing = WhileWriting("đổi mã license");
            if (writing != null) return writing;
        }
        await _calls.WaitAsync(cancellationToken);
        try
        {
            // The server seat is released before the new code is activated, and a failed release
            // stops the replacement. Licences delivered by file have no online activation to
            // release, so they are skipped.
            if (replace && Status().Licence is { } previous && !LicenseDeliveries.IsFile(previous))
            {
                var cleared = await DeactivateCoreAsync(cancellationToken);
                if (!cleared.Ok) return cleared;
            }
            // The install id is reused once it exists, so reactivating on the same install counts
            // as the same installation on the server.
            var installId = _state?.InstallId is { Length: > 0 } saved ? saved : "inst-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
            var call = await _client.PostAsync("api/v1/activate", new ActivateRequest(
                parsed.Code, _device.MachineKey, _device.HardwareKey, installId, _device.MachineName,
                Host, Version, RuntimeInformation.OSDescription), _files.ReadNetwork(), cancellationToken, false);
            if (call.Problem is { } problem) return LicenseResult.Network(problem);
            if (call.Status != 200) return LicenseResult.FromService(call);

            var activated = JsonSerializer.Deserialize<ActivateResponse>(call.Body!.Value.GetRawText(), LicenseJson.Options);
            var verified = _verifier.Verify(activated?.License);
            if (activated is null || !verified.Ok)
                return LicenseResult.Refused("untrusted", "Máy chủ license trả về giấy phép mà bản Verimport này không kiểm được chữ ký. Tải bản Verimport mới nhất rồi kích hoạt lại.");
            var licence = verified.Payload!;
            // A correctly signed licence can still belong to another machine or install, so both
            // keys are matched against this request before anything is saved.
            if (licence.MachineKey != _device.MachineKey || licence.InstallId != installId)
                return LicenseResult.Refused("untrusted", "Giấy phép nhận về không phải của máy này. Thử kích hoạt lại.");
            if (!EditionFits(licence.Edition))
                return LicenseResult.Refused("wrong_host", "Giấy phép không dùng được với cách chạy này.", licence.Edition);

            var local = _time.GetUtcNow();
            Save(activated.License!, licence, new LicenseLocalState
            {
                InstallId = installId,
                ActivationId = licence.ActivationId,
                Secret = activated.ActivationSecret,
                ServerAt = licence.CheckedAt,
                LocalAt = local,
                LatestCheckedAt = licence.CheckedAt,
                LastAttemptAt = local,
                Companies = _state?.Companies ?? new Dictionary<string, DateTimeOffset>(),
            });
            // Any pending file request is dropped once online activation succeeds, because its
            // install id has been superseded by the saved state.
            _files.RemovePending();
            _log.LogInformation("Đã kích hoạt license {LicenseId} (…{Hint}) trên {Machine}.",
                licence.LicenseId, licence.CodeHint, _device.MachineName);
            // The scheduling loop is woken so the next-check delay is recalculated from the new
            // state.
            Wake();
            return LicenseResult.Done();
        }
        finally { _calls.Release(); }
    }

    /// <summary>Kiểm tra và lấy bản mới nhất từ máy chủ (online).</summary>
    public async Task<LicenseResult> CheckAsync(CancellationToken cancellationToken)
    {
        await _calls.WaitAsync(cancellationToken);
        try
        {
            var state = _state;
            var licence = Status().Licence;
            if (licence is null) return LicenseResult.Refused("not_activated", "Verimport chưa kích hoạt trên máy này.");
            if (LicenseDeliveries.IsFile(licence)) return LicenseResult.Refused("file", "License nhận bằng file không kiểm tra online. Gia hạn bằng file giấy phép mới; máy chủ đã ra được Internet thì dùng \"Chuyển sang kiểm tra online\".");
            // Online checks need the activation id and the secret. State written by a file import
            // stores no secret, so such a machine can only recover by activating again.
            if (state?.ActivationId is null || state.Secret is null)
                return LicenseResult.Refused("reactivate", "Máy này thiếu thông tin kích hoạt nên không kiểm tra được license. Bấm \"Dùng mã license khác…\" và nhập lại mã license của bạn (cùng máy, không tính đổi máy).");
            var now = _time.GetUtcNow();
            var usage = new LicenseUsage(null, CompaniesIn30Days(state, now));
            var call = await _client.PostAsync("api/v1/check", new CheckRequest(
                state.ActivationId, state.Secret, _device.MachineKey, _device.HardwareKey, state.InstallId, Version, usage),
                _files.ReadNetwork(), cancellationToken, false);
            if (call.Problem is { } problem)
            {
                // Transport failures and non-200 replies both raise FailedChecks, which drives the
                // back-off in NextCheckDelay.
                Failed(now, problem.Kind);
                return LicenseResult.Network(problem);
            }
            if (call.Status != 200)
            {
                Failed(now, Error(call));
                return LicenseResult.FromService(call);
            }
            var answer = JsonSerializer.Deserialize<LicenseResponse>(call.Body!.Value.GetRawText(), LicenseJson.Options);
            var verified = _verifier.Verify(answer?.License);
            if (answer is null || !verified.Ok || verified.Payload!.MachineKey != _device.MachineKey || verified.Payload.InstallId != state.InstallId)
            {
                Failed(now, "untrusted");
                return LicenseResult.Refused("untrusted", "Máy chủ license trả về giấy phép không kiểm được. Thử lại sau; vẫn lỗi thì gửi thông tin hỗ trợ.");
            }
            var licence2 = verified.Payload!;
            // Giấy phép nhận về cũ hơn giấy đã có thì từ chối.
            if (state.LatestCheckedAt is { } latest && licence2.CheckedAt < latest)
            {
                Failed(now, "old");
                return LicenseResult.Refused("untrusted", "Giấy phép nhận về cũ hơn giấy phép đang có.");
            }
            // A successful check resets the failure count and re-anchors the server/local pair
            // used by TrustedNow.
            Save(answer.License!, licence2, state with
            {
                ServerAt = licence2.CheckedAt,
                LocalAt = now,
                LatestCheckedAt = licence2.CheckedAt,
                LastAttemptAt = now,
                LastError = null,
                FailedChecks = 0,
            });
            return LicenseResult.Done();
        }
        finally { _calls.Release(); }
    }

    /// <summary>Hủy kích hoạt: giải phóng chỗ trên máy chủ và xóa license trên máy.</summary>
    public async Task<LicenseResult> DeactivateAsync(CancellationToken cancellationToken)
    {
        var writing = WhileWriting("hủy kích hoạt");
        if (writing != null) return writing;
        await _calls.WaitAsync(cancellationToken);
        try { return await DeactivateCoreAsync(cancellationToken); }
        finally { _calls.Release(); }
    }

    public bool FileAllowed => Host is "iis" or "dev";
    public LicensePendingRequest Pending => _files.ReadPending();

    /// <summary>Tạo file yêu cầu kích hoạt bằng file. Không gửi mạng — file do máy có mạng gửi qua máy chủ license.</summary>
    public LicenseResult CreateRequest(string code, out LicenseFileOut file)
    {
        file = null;
        var parsed = LicenseCode.Parse(code);
        if (!parsed.Ok) return LicenseResult.Refused("bad_code", LicenseCode.Describe(parsed));
        if (!FileAllowed) return LicenseResult.Refused("wrong_host", "Kích hoạt bằng file chỉ dành cho Verimport cài trên IIS của máy chủ (license dùng chung). Bản cá nhân kích hoạt online.");
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            // Repeated request files reuse the saved install id or the pending one, so a licence
            // file made from any earlier request still matches this install.
            var installId = _state?.InstallId is { Length: > 0 } saved
                ? saved
                : _files.ReadPending()?.InstallId is { Length: > 0 } retry
                    ? retry
                    : "inst-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
            var request = new LicenseFileRequest
            {
                Code = parsed.Code,
                MachineKey = _device.MachineKey,
                HardwareKey = _device.HardwareKey,
                InstallId = installId,
                MachineName = _device.MachineName,
                Host = Host,
                AppVersion = Version,
                Os = RuntimeInformation.OSDescription,
                CreatedAt = now,
            };
            // The pending record is what ImportFileAsync later matches against when no state
            // exists yet.
            _files.WritePending(new LicensePendingRequest(installId, now, LicenseCode.Hint(parsed.Code)));
            file = new LicenseFileOut(LicenseFileText.RequestFileName(_device.MachineName, now), LicenseFileText.WriteRequest(request));
        }
        _log.LogInformation("Đã tạo file yêu cầu kích hoạt bằng file trên {Machine}.", _device.MachineName);
        return LicenseResult.Done();
    }

    /// <summary>Nhập file giấy phép nhận bằng file.</summary>
    public async Task<LicenseResult> ImportFileAsync(string text, CancellationToken cancellationToken)
    {
        var read = LicenseFileText.Read(text);
        if (!read.Ok)
            return LicenseResult.Refused("file_" + read.Error, read.Error switch
            {
                "empty" => "Chọn file giấy phép hoặc dán nội dung.",
                "no_block" => "Đây không phải file giấy phép Verimport.",
                _ => "File giấy phép bị sửa hoặc không đầy đủ.",
            });
        if (read.Kind == LicenseFileKind.Request)
            return LicenseResult.Refused("file_request", "Đây là file yêu cầu, không phải file giấy phép.");
        if (Host == "exe")
            return LicenseResult.Refused("wrong_host", "Mở Verimport bằng cửa sổ Verimport (bản cá nhân) hoặc cài trên IIS theo hướng dẫn (bản dùng chung).");
        var verified = _verifier.Verify(read.License!);
        if (!verified.Ok)
            return LicenseResult.Refused(verified.Error == LicenseVerifyError.UnknownKey ? "untrusted"
                : verified.Error == LicenseVerifyError.NewerVersion ? "newer" : "file_broken",
                verified.Error == LicenseVerifyError.UnknownKey ? "Bản Verimport này không kiểm được chữ ký của file giấy phép."
                : verified.Error == LicenseVerifyError.NewerVersion ? "File giấy phép dùng định dạng mới hơn bản Verimport này." : "File giấy phép bị sửa hoặc không đầy đủ.");
        var licence = verified.Payload!;
        // The machine name is only read from the visible text to help explain a mismatch. The
        // check itself relies solely on the signed MachineKey.
        var countedMachine = System.Text.RegularExpressions.Regex.Match(text, @"Máy:\s*([^·\r\n]+?)\s*·");
        var gotMachineName = countedMachine.Success ? countedMachine.Groups[1].Value.Trim() : null;
        // A correctly signed licence that was issued for online delivery is refused here, so
        // online licences can't be imported as files.
        if (!LicenseDeliveries.IsFile(licence)) return LicenseResult.Refused("file_broken", "File giấy phép bị sửa hoặc không đầy đủ.");
        if (licence.MachineKey != _device.MachineKey) return LicenseResult.Refused("file_machine", "File giấy phép này tạo cho máy khác.") with { Data = new { wantedMachine = gotMachineName, thisMachine = _device.MachineName } };
        if (!EditionFits(licence.Edition)) return LicenseResult.Refused("wrong_host", "Giấy phép không dùng được với cách chạy này.", licence.Edition);
        await _calls.WaitAsync(cancellationToken);
        try
        {
            var state = _state;
            var waiting = _files.ReadPending();
            // The file may answer either the saved install or a request still pending, for example
            // after the state was cleared.
            var matchesRequest = licence.InstallId == state?.InstallId || licence.InstallId == waiting?.InstallId;
            if (!matchesRequest) return LicenseResult.Refused("file_install", "File giấy phép tạo cho lần cài Verimport khác trên máy này.");
            var local = _time.GetUtcNow();
            if (local > licence.ExpiresAt) return LicenseResult.Refused("file_expired", "File giấy phép đã hết hạn.") with { Data = new { expiresAt = licence.ExpiresAt } };
            if (state?.LatestCheckedAt is { } latest && licence.CheckedAt < latest) return LicenseResult.Refused("file_older", "File này cũ hơn giấy phép đang dùng.") with { Data = new { wanted = licence.CheckedAt, have = latest } };
            // The issue time minus ClockTolerance is the lower bound for the local clock; a clock
            // further behind than that is refused rather than trusted.
            if (local < licence.CheckedAt - LicenseRules.ClockTolerance) return LicenseResult.Refused("file_clock", "Ngày giờ máy đang sớm hơn lúc tạo file giấy phép.") with { Data = new { issuedAt = licence.CheckedAt, now = local } };
            // The server anchor is never set earlier than the issue time. For example, if the file
            // was issued at 10:00 and the local clock reads 09:58 within tolerance, 10:00 is
            // stored.
            var fileServerAt = licence.CheckedAt > local ? licence.CheckedAt : local;
            Save(read.License!, licence, new LicenseLocalState
            {
                InstallId = licence.InstallId,
                ActivationId = licence.ActivationId,
                Secret = null,
                ServerAt = fileServerAt,
                LocalAt = local,
                LatestCheckedAt = licence.CheckedAt,
                LastAttemptAt = local,
                Companies = state?.Companies ?? new Dictionary<string, DateTimeOffset>(),
            });
            _files.RemovePending();
            _log.LogInformation("Đã nhập file giấy phép {LicenseId} (…{Hint}) trên {Machine}, hết hạn {ExpiresAt:yyyy-MM-dd}.",
                licence.LicenseId, licence.CodeHint, _device.MachineName, licence.ExpiresAt);
            return LicenseResult.Done();
        }
        finally { _calls.Release(); }
    }

    /// <summary>Đang có lần ghi vào SAP thì từ chối ("writing") kèm tên các lần ghi ({then}: việc định làm);
    /// không thì null.</summary>
    private static LicenseResult WhileWriting(string then)
    {
        var busy = SapWriteActivity.Current;
        return busy is { Count: > 0 } ? LicenseResult.Refused("writing", $"Đang có lần ghi vào SAP: {string.Join("; ", busy)}. Chờ lần ghi xong rồi {then}.") : null;
    }

    /// <summary>Báo máy chủ giải phóng kích hoạt (nếu có) rồi xóa license trên máy.</summary>
    private async Task<LicenseResult> DeactivateCoreAsync(CancellationToken cancellationToken)
    {
        var state = _state;
        if (state?.ActivationId is not null && state.Secret is not null)
        {
            var call = await _client.PostAsync("api/v1/deactivate", new DeactivateRequest(state.ActivationId, state.Secret),
                _files.ReadNetwork(), cancellationToken, false);
            if (call.Problem is { } problem) return LicenseResult.Network(problem);
            // A 401 means the server no longer recognises the activation, so local removal still
            // goes ahead. Any other non-200 reply keeps the local licence.
            if (call.Status is not (200 or 401)) return LicenseResult.FromService(call);
        }
        lock (_lock)
        {
            // This removes only the licence and the in-memory state; the install id is lost with
            // the state, so the next activation creates a new one.
            _files.RemoveLicense();
            _state = null;
            _installed = new Installed(null, null);
        }
        _log.LogInformation("Đã hủy kích hoạt license trên {Machine}.", _device.MachineName);
        return LicenseResult.Done();
    }

    private void Save(SignedLicense signed, LicensePayload licence, LicenseLocalState state)
    {
        lock (_lock)
        {
            // State is written before the licence file. Load compares the licence against
            // LatestCheckedAt in the state, so this order avoids leaving a newer state next to an
            // older licence the other way round.
            _files.WriteState(state);
            _files.WriteLicense(signed);
            _state = state;
            _installed = EditionFits(licence.Edition) ? new Installed(licence, null) : new Installed(null, "host");
        }
    }

    private void Failed(DateTimeOffset now, string error)
    {
        lock (_lock)
        {
            if (_state is null) return;
            // This is skipped when no state exists, so failures before activation never create a
            // state file.
            _state = _state with { LastAttemptAt = now, LastError = error, FailedChecks = _state.FailedChecks + 1 };
            _files.WriteState(_state);
        }
    }

    private static string Error(LicenseCall call)
        => call.Body is { } body && body.TryGetProperty("error", out var error) && error.GetString() is { } text
            ? text
            : "http-" + call.Status;

    /// <summary>Thông tin người gọi cho máy chủ cập nhật; null khi không có kích hoạt online.</summary>
    public UpdateCaller UpdateCaller()
    {
        var status = Status();
        var state = status.State;
        var licence = status.Licence;
        return licence is null || LicenseDeliveries.IsFile(licence) || state?.ActivationId is null || state.Secret is null || state.InstallId is null
            ? null
            : new UpdateCaller(state.ActivationId, state.Secret, state.InstallId, _device.MachineKey);
    }

    /// <summary>Giấy phép đang dùng nhận bằng file.</summary>
    public bool FileDelivered
    {
        get { var licence = Status().Licence; return licence is not null && LicenseDeliveries.IsFile(licence); }
    }

    /// <summary>Gọi máy chủ cập nhật qua kênh của máy chủ license.</summary>
    public Task<LicenseCall> UpdatePostAsync(string path, object body, CancellationToken cancellationToken)
        => _client.PostAsync(path, body, _files.ReadNetwork(), cancellationToken, true);

    /// <summary>Tải gói cập nhật ghi thẳng ra dòng, có báo tiến độ.</summary>
    public Task<LicenseCall> UpdateDownloadAsync(object body, Stream output, Action<long, long?> progress, CancellationToken cancellationToken)
        => _client.DownloadAsync("api/v1/update/download", body, _files.ReadNetwork(), output, progress, cancellationToken);

    /// <summary>Cấu hình mạng đang lưu.</summary>
    public LicenseNetworkSettings Network() => _files.ReadNetwork();

    public void SaveNetwork(LicenseNetworkSettings settings)
    {
        var current = _files.ReadNetwork();
        _files.WriteNetwork(settings with
        {
            Password = settings.Auth == "account" && settings.Password.Length == 0 ? current.Password
                : settings.Auth == "account" ? settings.Password : "",
        });
    }

    /// <summary>Thử cấu hình mạng bằng cách gọi /health của máy chủ license.</summary>
    public Task<LicenseCall> TestNetworkAsync(LicenseNetworkSettings settings, CancellationToken cancellationToken)
    {
        var current = _files.ReadNetwork();
        if (settings.Auth == "account" && settings.Password.Length == 0) settings = settings with { Password = current.Password };
        return _client.HealthAsync(settings, cancellationToken);
    }

    /// <summary>Đổi máy chủ license: chỉ khi máy chủ mới chứng minh được bằng chữ ký cho truy vấn xác minh
    /// vừa gửi. Sau khi lưu thì kiểm tra lại ngay.</summary>
    public async Task<LicenseServerChange> ChangeServerAsync(string input, CancellationToken cancellationToken)
    {
        var (url, problem) = ReadServerUrl(input);
        if (problem is not null) return LicenseServerChange.Invalid(problem);
        // The comparison ignores case so the same address with different capitalisation is not
        // sent through proof again.
        if (string.Equals(url, _client.ServerUrl, StringComparison.OrdinalIgnoreCase)) return LicenseServerChange.Invalid("Đây là địa chỉ đang dùng.");

        var proof = await ProveAsync(url, cancellationToken);
        if (proof is not null) return proof;

        var isDefault = string.Equals(url, _client.DefaultServerUrl, StringComparison.OrdinalIgnoreCase);
        lock (_lock)
        {
            // Choosing the default address removes the saved file rather than storing it, so
            // CustomServer stays false.
            if (isDefault) _files.RemoveServer(); else _files.WriteServer(url);
            _client.SavedServerUrl = isDefault ? null : url;
        }
        _log.LogInformation("Địa chỉ máy chủ license đổi sang {Url}.", url);
        return await AfterServerChangeAsync(cancellationToken);
    }

    /// <summary>Về địa chỉ mặc định đóng sẵn trong ứng dụng, cũng qua kiểm chứng chữ ký. Không có mặc định
    /// thì không về được; đã là mặc định thì không có gì để làm.</summary>
    public async Task<LicenseServerChange> ResetServerAsync(CancellationToken cancellationToken)
    {
        if (_client.SavedServerUrl is null) return LicenseServerChange.Done(null);
        if (_client.DefaultServerUrl.Length == 0) return LicenseServerChange.Invalid("Bản Verimport này không có địa chỉ máy chủ mặc định.");

        var proof = await ProveAsync(_client.DefaultServerUrl, cancellationToken);
        if (proof is not null) return proof;

        lock (_lock) { _files.RemoveServer(); _client.SavedServerUrl = null; }
        _log.LogInformation("Địa chỉ máy chủ license về mặc định {Url}.", _client.DefaultServerUrl);
        return await AfterServerChangeAsync(cancellationToken);
    }

    /// <summary>Chỉ nhận https:// (http:// chỉ cho máy cục bộ ở bản phát triển), tên miền phải nhìn được là
    /// tên miền, không kèm đường dẫn hay tham số.</summary>
    private (string Url, string Problem) ReadServerUrl(string input)
    {
        var text = (input ?? "").Trim();
        if (text.Length == 0) return (null, "Nhập địa chỉ máy chủ license.");
        // The host must contain a dot unless it is loopback, so single-label names are rejected.
        // The 300-character cap bounds the input before it is parsed.
        if (text.Length > 300 || !Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || uri.Host.Length == 0 || (!uri.Host.Contains('.') && !uri.IsLoopback))
            return (null, "Địa chỉ chưa đúng dạng. Ví dụ: https://license.ten-mien-moi.vn/");
        if (uri.Scheme != "https" && !(_loopbackHttp && uri.IsLoopback)) return (null, "Chỉ nhận địa chỉ bắt đầu bằng https:// (kết nối mã hóa).");
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath is not ("/" or ""))
            return (null, "Chỉ nhập địa chỉ máy chủ, không kèm đường dẫn hay tham số. Ví dụ: https://license.ten-mien-moi.vn/");
        return (uri.GetLeftPart(UriPartial.Authority) + "/", null);
    }

    /// <summary>Xin máy chủ ký một chuỗi ngẫu nhiên kèm tên miền của nó; thiếu hay sai chữ ký thì không đổi.</summary>
    private async Task<LicenseServerChange> ProveAsync(string url, CancellationToken cancellationToken)
    {
        // 32 random bytes in base64url without padding make a 43-character nonce. It is fresh for
        // every attempt, so an old signed reply can't be replayed.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var call = await _client.HelloAsync(url, nonce, _files.ReadNetwork(), cancellationToken);
        // An "unexpected" transport problem is reported as not-our-server rather than as a network
        // error.
        if (call.Problem is { } transport && transport.Kind == "unexpected") return LicenseServerChange.NotOurs(transport.Detail);
        if (call.Problem is { } problem) return LicenseServerChange.Network(problem);

        HelloResponse hello = null;
        try { if (call.Status == 200) hello = JsonSerializer.Deserialize<HelloResponse>(call.Body!.Value.GetRawText(), LicenseJson.Options); }
        catch (JsonException) { }
        var host = new Uri(url).Host;
        // The signature covers the host taken from the URL the user entered, so a valid reply
        // relayed from a different domain fails.
        if (hello is null || !string.Equals(hello.Host, host, StringComparison.OrdinalIgnoreCase) || !_verifier.VerifyHello(hello.Kid, host, nonce, hello.Sig))
            return LicenseServerChange.NotOurs(hello is null ? $"HTTP {call.Status}: không phải câu trả lời của máy chủ license." : $"Chữ ký không đúng (kid {hello.Kid}, tên miền {hello.Host}).");
        return null;
    }

    private async Task<LicenseServerChange> AfterServerChangeAsync(CancellationToken cancellationToken)
    {
        Wake();
        // Without a licence there is nothing to check, so only the wake is sent.
        var check = Status().Licence is null ? null : await CheckAsync(cancellationToken);
        return LicenseServerChange.Done(check);
    }

    /// <summary>Ghi nhận công ty vừa dùng (khóa là băm SHA-256 của host|schema).</summary>
    public void NoteCompany(string host, string schema)
    {
        // Only the first 16 hex characters (64 bits) of the SHA-256 are kept. Host and schema are
        // trimmed and lowercased first, so differences in case or spacing map to one key.
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{host.Trim().ToLowerInvariant()}|{schema.Trim().ToLowerInvariant()}"))).Substring(0, 16);
        lock (_lock)
        {
            if (_state is null) return;
            // The dictionary is copied rather than changed in place, because Status() snapshots
            // can still hold the previous state.
            var companies = new Dictionary<string, DateTimeOffset>(_state.Companies) { [key] = _time.GetUtcNow() };
            _state = _state with { Companies = companies };
            _files.WriteState(_state);
        }
    }

    /// <summary>Số công ty dùng trong 30 ngày gần nhất (cửa sổ trượt).</summary>
    private static int CompaniesIn30Days(LicenseLocalState state, DateTimeOffset now)
        => state.Companies.Count(c => c.Value > now - TimeSpan.FromDays(30));

    /// <summary>Thời gian tới lần tự kiểm tra kế tiếp: lỗi liên tiếp thì thử lại sau 15 phút, 1 giờ, rồi 3 giờ;
    /// đang bị chặn thì mỗi giờ; bình thường 24 giờ sau lần kiểm tra thành công, cộng độ lệch ngẫu nhiên.</summary>
    public TimeSpan NextCheckDelay()
    {
        var status = Status();
        var state = status.State;
        // With no licence, no secret or no server, the loop just polls hourly.
        if (status.Licence is null || state?.Secret is null || !ServerConfigured) return TimeSpan.FromHours(1);
        var local = _time.GetUtcNow();

        // Mốc thiếu hoặc ở tương lai (đồng hồ lùi) thì coi như đã quá hạn.
        DateTimeOffset Past(DateTimeOffset? at) => at is { } t && t <= local ? t : local - TimeSpan.FromDays(30);

        DateTimeOffset due;
        // The back-off grows with consecutive failures: the first waits 15 minutes, the second 1
        // hour, and three or more wait 3 hours, all counted from the last attempt.
        if (state.FailedChecks > 0) due = Past(state.LastAttemptAt) + (state.FailedChecks switch { 1 => TimeSpan.FromMinutes(15), 2 => TimeSpan.FromHours(1), _ => TimeSpan.FromHours(3)});
        else if (status.Evaluation.Blocked) due = Past(state.LastAttemptAt) + TimeSpan.FromHours(1);
        else due = Past(state.LocalAt) + TimeSpan.FromHours(24) + _jitter;
        return due > local ? due - local : TimeSpan.Zero;
    }

    /// <summary>Khi nào hệ thống tự đối chiếu lại giấy phép (ước tính, để hiện cho người dùng).</summary>
    public DateTimeOffset? NextCheckAt()
        => Status().Licence is null ? null : _time.GetUtcNow() + NextCheckDelay();

    public async Task WaitForNextCheckAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // The wait is capped at one hour, so a clock change or a new state is noticed within that
        // time even without a wake.
        try { await _wake.WaitAsync(delay < TimeSpan.FromHours(1) ? delay : TimeSpan.FromHours(1), cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
    }

    /// <summary>Đánh thức vòng chờ để kiểm tra ngay.</summary>
    public void Wake()
    {
        // Wake releases only when the count is zero, so several wakes collapse into one; the catch
        // covers a race between two callers.
        try { if (_wake.CurrentCount == 0) _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    private sealed record Installed(LicensePayload Licence, string Problem);
}
