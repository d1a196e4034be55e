using System.Diagnostics;
using System.Text.Json;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Tự cập nhật Verimport. Hỏi máy chủ license có bản mới, tải bản đó hoặc nhận gói zip do người quản trị tải lên,
/// kiểm cỡ, SHA-256 và chữ ký bằng public key trong chương trình đang chạy. Sau đó giao việc cài cho launcher (chạy
/// cá nhân) hoặc cho tác vụ trên máy chủ qua Event Log (chạy dưới IIS). Cũng cho quay về bản trước.
/// </summary>
public sealed partial class UpdateService {
    readonly Lock _lock = new();
    readonly SemaphoreSlim _checking = new(1, 1);
    readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>Launcher coi process app kết thúc có mã này là "đang chờ đổi phiên bản".</summary>
    public const int ExitCodeInstall = 75;

    /// <summary>Nguồn Event Log dùng để báo tác vụ cập nhật trên máy chủ.</summary>
    public const string EventSource = "Verimport";
    /// <summary>Số sự kiện của yêu cầu cập nhật.</summary>
    public const int EventId = 7001;

    /// <summary>Tên file và thư mục của gói do người quản trị tải lên.</summary>
    const string UploadName = "tai-len";

    readonly IConfiguration _configuration;
    readonly string _data;
    readonly string _updates;
    readonly bool _launcher;
    readonly LicenseService _licence;
    readonly SapSessions _sessions;
    readonly IHostApplicationLifetime _lifetime;
    readonly ILogger<UpdateService> _log;
    readonly ReleaseVerifier _verifier;
    readonly TimeSpan _jitter = TimeSpan.FromMinutes(Random.Shared.Next(0, 60));

    CheckState _check;
    Job? _job;
    UpdateNotice? _notice;
    ZipReady? _zip;

    public UpdateService(
        IConfiguration configuration, string dataDirectory, bool launcher, LicenseService licence,
        SapSessions sessions, IHostApplicationLifetime lifetime, ILogger<UpdateService> log) {
        _configuration = configuration;
        _data = dataDirectory;
        _updates = UpdateFiles.UpdatesFolder(dataDirectory);
        _launcher = launcher;
        _licence = licence;
        _sessions = sessions;
        _lifetime = lifetime;
        _log = log;
        _verifier = UpdateTool.Verifier(configuration);
        Version = UpdateFiles.Version(configuration);
        _check = UpdateFiles.Read<CheckState>(Path.Combine(_updates, "trang-thai.json")) ?? new CheckState();
        var request = Path.Combine(_updates, "yeu-cau.json");
        if (File.Exists(request) && File.GetLastWriteTimeUtc(request) < DateTime.UtcNow.AddMinutes(-10)) {
            UpdateFiles.Delete(request);
        }
        UpdateFiles.Delete(Path.Combine(_updates, UploadName + ".zip"));
        UpdateFiles.Delete(Path.Combine(_updates, UploadName));
    }

    /// <summary>Phiên bản đang chạy.</summary>
    public string Version { get; }

    /// <summary>Cách chương trình đang chạy: <c>team</c> dưới IIS, <c>personal</c> qua launcher, không thì <c>dev</c>.</summary>
    public string Mode => IisHosting.Active ? "team" : _launcher ? "personal" : "dev";

    /// <summary>"file" khi license giao bằng file, "online" khi gọi được máy chủ license, ngược lại "none".</summary>
    public string Online =>
        _licence is { FileDelivered: true } ? "file"
            : _licence?.UpdateCaller() != null ? "online"
                : "none";

    // ---- kiểm tra bản mới ---------------------------------------------------

    /// <summary>
    /// Hỏi máy chủ license có bản mới và lưu lại bất kể kết quả. Chỉ nhận bản có chữ ký kiểm được trên máy này.
    /// </summary>
    public async Task CheckAsync(CancellationToken cancellationToken) {
        var caller = _licence?.UpdateCaller();
        if (caller == null) return;
        await _checking.WaitAsync(cancellationToken);
        try {
            var now = DateTimeOffset.UtcNow;
            var call = await _licence!.UpdatePostAsync("api/v1/update/check",
                new UpdateCheckRequest(caller.ActivationId, caller.Secret, caller.MachineKey, caller.InstallId, Version), cancellationToken);

            if (call.Problem is { } problem) {
                SaveCheck(_check with { At = now, Error = problem.Kind, Detail = problem.Detail });
                return;
            }
            if (call.Status != 200) {
                var error = call.Body is { } error0 && error0.TryGetProperty("error", out var code) ? code.GetString() : ("http-" + call.Status);
                SaveCheck(_check with { At = now, Error = error, Detail = "HTTP " + call.Status });
                return;
            }

            var response = JsonSerializer.Deserialize<UpdateCheckResponse>(call.Body!.Value, LicenseJson.Options);
            UpdateOffer? offer = null;
            if (response?.Update is { } previewed) {
                // Bộ kiểm tra vẫn là của chương trình đang chạy.
                var v = _verifier.Verify(previewed.Release);
                if (!v.Ok || v.Manifest.Version != previewed.Version) {
                    _log.LogWarning("Bản cập nhật {Version} máy chủ license gửi không kiểm được chữ ký: {Error}", previewed.Version, v.Error);
                    SaveCheck(_check with { At = now, Error = "untrusted", Detail = $"Chữ ký của bản {previewed.Version}: {v.Error}" });
                    return;
                }
                if (AppVersion.Compare(previewed.Version, Version) > 0) offer = previewed;
            }

            SaveCheck(new CheckState { At = now, OkAt = now, Offer = offer, Newest = response?.Newest });
            if (offer != null) _log.LogInformation("Có bản mới của Verimport: {Version}.", offer.Version);
        } finally {
            _checking.Release();
        }
    }

    void SaveCheck(CheckState state) {
        lock (_lock) {
            _check = state;
            try { UpdateFiles.Write(Path.Combine(_updates, "trang-thai.json"), state); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _log.LogWarning("Không ghi được {File}: {Error}", "trang-thai.json", ex.Message); }
        }
    }

    /// <summary>Lịch: thành công → 24 giờ + chênh ngẫu nhiên 0‒60 phút; lần gần nhất lỗi → 1 giờ; offline → mỗi giờ thử xem đã lên mạng chưa.</summary>
    public TimeSpan NextCheckDelay() {
        if (Online != "online") return TimeSpan.FromHours(1);
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset Past(DateTimeOffset? at) => at is { } t && t <= now ? t : now - TimeSpan.FromDays(30);
        var state = _check;
        var next = state.Error == null
            ? Past(state.OkAt) + TimeSpan.FromHours(24) + _jitter
            : Past(state.At) + TimeSpan.FromHours(1);
        return next <= now ? TimeSpan.Zero : next - now;
    }

    /// <summary>Chờ đến lần kiểm tra kế, tối đa 1 giờ mỗi lần chờ.</summary>
    public async Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) {
        try { await _wake.WaitAsync(delay < TimeSpan.FromHours(1) ? delay : TimeSpan.FromHours(1), cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
    }

    // ---- cài đặt ------------------------------------------------------------

    /// <summary>Thư mục chứa VERSION của đời đang chạy: <c>app\</c> của launcher, không thì cạnh file thực thi.</summary>
    public string ProgramFolder {
        get {
            var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            return _launcher && Path.GetFileName(dir).Equals("app", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(dir)! : dir;
        }
    }

    /// <summary>Thư mục đời đang chạy. Máy chủ giữ đời cũ nằm cạnh đời hiện hành trong <c>cap-nhat\</c>.</summary>
    string TeamProgram => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Cập nhật: <c>zip</c> lấy gói vừa tải lên, không thì tải bản đã kiểm từ máy chủ license. <c>null</c> khi đã khởi
    /// động — kết quả của việc chạy nền thì ở <see cref="View(bool)"/>.
    /// </summary>
    public UpdateNotice? Start(bool zip, int? port, string by) {
        lock (_lock) {
            UpdateNotice? wrong;
            ZipReady? ready = null;
            // A zip install skips the download phase, so the job starts in "install" with the
            // whole size already counted as received.
            if (zip) {
                if (_zip is not { } a) return new UpdateNotice("no_zip", "Chọn lại file zip: file đã đọc không còn.");
                if ((wrong = Preflight(a.Size)) != null) return wrong;
                ready = a;
            } else {
                if (_check.Offer is not { } offer) return new UpdateNotice("no_offer", "Chưa có bản mới để cập nhật. Bấm Kiểm tra bản mới.");
                if ((wrong = Preflight(offer.Size)) != null) return wrong;
                var job = new Job("net", offer.Version, offer.Size);
                _job = job;
                _notice = null;
                _zip = null;
                // The download runs in the background under the lock-set job; the caller learns
                // the outcome only through View, since Start returns null once started.
                Task.Run(() => DownloadAsync(job, offer, port, by));
                return null;
            }
            var folder = ready!;
            var started = new Job("zip", folder.Version, folder.Size) { Phase = "install", Got = folder.Size, FileName = folder.FileName };
            _job = started;
            _notice = null;
            Task.Run(() => InstallZip(started, folder, port, by));
            return null;
        }
    }

    /// <summary>Dừng giữa chừng việc tải. Phần đã tải dở bị xóa.</summary>
    public bool Stop() {
        // Only a job still in "download" can be stopped; verify and install phases ignore the
        // request and return false.
        var job = _job;
        if (job is not { Phase: "download" }) return false;
        job.Cancel.Cancel();
        return true;
    }

    /// <summary>
    /// Kiểm tra trước mỗi lệnh cập nhật (tải, nhận gói, cài, quay về): không có lệnh khác đang chạy, không có lần ghi vào
    /// SAP đang chạy, và ổ đĩa của thư mục update còn đủ chỗ cho gói <paramref name="size"/> byte (gói, bản dỡ ra và
    /// bản sao lưu). <c>null</c> khi được làm.
    /// </summary>
    UpdateNotice? Preflight(long size) {
        // A job waiting in "ready" is the uploaded package itself; installing it is the next step,
        // and a second upload reports it on its own.
        if (_job is { Phase: not "ready" } running)
            return new UpdateNotice("busy", "Máy đang làm một lệnh khác. Làm xong rồi kiểm tra lại.") { Version = running.Version };
        if (UpdateGate.What is { } what)
            return new UpdateNotice("busy", "SAP AddOns đang " + what + ". Chờ xong rồi kiểm tra lại.");
        var writing = SapWriteActivity.Current;
        if (writing.Count > 0)
            return new UpdateNotice("writing", "Đang có lần ghi vào SAP. Chờ lần ghi xong rồi cập nhật.") { Writing = writing.ToList() };
        long need = size * 3 + 100L * 1024 * 1024;
        long free;
        try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_updates))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return null; }
        return free < need
            ? new UpdateNotice("space", "Ổ đĩa chứa thư mục cập nhật không đủ chỗ trống.") { Folder = _updates, Free = free, Need = need }
            : null;
    }

    /// <summary>
    /// Tải bản máy chủ license đã báo về thư mục update, kiểm cỡ và SHA-256, dỡ gói và kiểm chữ ký rồi mới cài.
    /// Phần đang tải nằm trong file <c>.part</c> cạnh file đích.
    /// </summary>
    async Task DownloadAsync(Job job, UpdateOffer offer, int? port, string by) {
        var zipName = "Verimport-" + offer.Version + ".zip";
        var part = Path.Combine(_updates, zipName + ".part");
        var zip = Path.Combine(_updates, zipName);
        try {
            // Any leftover .part file from an earlier interrupted download is removed before a new
            // one begins, so at most one partial file stays in the update folder.
            foreach (var stale in Directory.GetFiles(_updates, "*.part")) UpdateFiles.Delete(stale);

            var caller = _licence?.UpdateCaller();
            if (caller == null) {
                Fail(job, new UpdateNotice("not_activated", "Máy này chưa kích hoạt online nên không tải được bản mới."));
                return;
            }

            var download = new UpdateDownloadRequest(caller.ActivationId, caller.Secret, caller.MachineKey, caller.InstallId, offer.Version);
            LicenseCall call;
            // The file stream is closed before the status is inspected, so the .part file can be
            // deleted or moved afterwards without a sharing conflict.
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous)) {
                call = await _licence!.UpdateDownloadAsync(download, file,
                    (got, total) => { job.Got = got; job.Total = total ?? offer.Size; }, job.Cancel.Token);
            }

            if (call.Problem is { } problem) {
                UpdateFiles.Delete(part);
                Fail(job, new UpdateNotice("net", problem.Detail) { Network = problem.Kind, Got = job.Got, Total = job.Total });
                return;
            }
            if (call.Status != 200) {
                UpdateFiles.Delete(part); // câu trả lời 4xx là JSON — không còn là gói
                var error = call.Body is { } error0 && error0.TryGetProperty("error", out var code) ? code.GetString() : "http-" + call.Status;
                Fail(job, new UpdateNotice("service", "Máy chủ license trả lời " + error + ".") { Detail = error });
                return;
            }

            job.Phase = "verify";
            var size = new FileInfo(part).Length;
            var hash = ReleasePackage.Hash(part);
            // Size and hash must both match the signed offer; the hash is compared ignoring case
            // because hex digests may come in either case.
            if (size != offer.Size || !string.Equals(hash, offer.Sha256, StringComparison.OrdinalIgnoreCase)) {
                UpdateFiles.Delete(part);
                Fail(job, new UpdateNotice("sig", "File tải về khác file nhà cung cấp phát hành.") { Detail = $"{size} byte, SHA-256 {hash[..12]}…" });
                return;
            }

            // The .part file becomes the final zip only after size and hash pass, so a file
            // without the .part suffix has always matched the offer.
            File.Move(part, zip, overwrite: true);
            var folder = Path.Combine(_updates, offer.Version);
            var checkedPackage = Unzip(zip, folder);
            // Phải là cùng một bản phát hành đã ký.
            if (!checkedPackage.Ok || checkedPackage.Signed.Payload != offer.Release.Payload) {
                UpdateFiles.Delete(zip);
                UpdateFiles.Delete(folder);
                Fail(job, new UpdateNotice("sig", checkedPackage.Ok ? "Gói khác bản máy chủ license báo." : UpdateText.Package(checkedPackage)) { Detail = checkedPackage.Detail });
                return;
            }
            Install(job, new UpdateRequest("update", offer.Version, Version, zipName, folder, port, DateTimeOffset.Now, by));
        } catch (OperationCanceledException) when (job.Cancel.IsCancellationRequested) {
            UpdateFiles.Delete(part);
            Fail(job, new UpdateNotice("stopped", "Đã dừng tải."));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
            UpdateFiles.Delete(part);
            Fail(job, new UpdateNotice("error", ex.Message));
        }
    }

    /// <summary>Chuyển gói đã tải lên và thư mục đã dỡ vào <c>updates\&lt;phiên bản&gt;</c> rồi cài.</summary>
    void InstallZip(Job job, ZipReady ready, int? port, string by) {
        try {
            var zipName = "Verimport-" + ready.Version + ".zip";
            var folder = Path.Combine(_updates, ready.Version);
            // Any earlier folder for the same version is removed first, because Directory.Move
            // fails when the target already exists.
            UpdateFiles.Delete(folder);
            File.Move(ready.Zip, Path.Combine(_updates, zipName), overwrite: true);
            Directory.Move(ready.Folder, folder);
            // The uploaded package is cleared only after both moves succeed; if a move throws,
            // _zip still points at the upload.
            lock (_lock) _zip = null;
            Install(job, new UpdateRequest("update", ready.Version, Version, zipName, folder, port, DateTimeOffset.Now, by));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Fail(job, new UpdateNotice("error", ex.Message));
        }
    }

    /// <summary>Nhận gói zip người quản trị tải lên, dỡ và kiểm chữ ký; gói phải mới hơn bản đang chạy.</summary>
    public async Task<(ZipReady? Ready, UpdateNotice? Notice)> ReadZipAsync(Stream body, string fileName, long? length, CancellationToken cancellationToken) {
        long size;
        try {
            // A declared length wins; otherwise the rest of a seekable stream is used. With
            // neither, the upload is refused before anything is written, because Preflight needs
            // the size up front.
            size = length is > 0 ? length.Value : body.CanSeek ? body.Length - body.Position : throw new InvalidOperationException("unknown-length");
        } catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or IOException or ObjectDisposedException) {
            return (null, new UpdateNotice("read", "Máy chủ không đọc được dung lượng gói đã tải lên.") { Network = ex.Message });
        }
        var wrong = Preflight(size);
        if (wrong != null) return (null, wrong);

        var id = Guid.NewGuid().ToString("N");
        var zip = Path.Combine(_updates, UploadName + "-" + id + ".zip");
        // Each upload saves and unpacks into its own GUID-named zip and folder, so a concurrent
        // upload cannot overwrite this one.
        var folder = Path.Combine(_updates, UploadName + "-" + id);
        // This placeholder job marks the upload as in progress; the version stays "?" until the
        // manifest has been read.
        var failed = new Job("upload", "?", size);
        lock (_lock) _job = failed;
        try {
            UpdateFiles.Delete(zip);
            UpdateFiles.Delete(folder);
            await using (var saved = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous)) {
                var buffer = new byte[65536];
                var total = 0L;
                // Reading stops at the declared size, so extra bytes in the body are ignored and a
                // short body is reported as cut off.
                while (total < size) {
                    var count = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, size - total)), cancellationToken);
                    if (count == 0) return Fail(failed, new UpdateNotice("read", "Gói tải lên bị cắt trước khi máy chủ nhận xong."));
                    await saved.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                    total += count;
                }
            }
            var packageCheck = Unzip(zip, folder);
            // A zip that cannot be opened or is oversized is shown as a read problem; everything
            // else counts as a signature problem.
            if (!packageCheck.Ok) return Fail(failed, new UpdateNotice(packageCheck.Problem is PackageProblem.Unreadable or PackageProblem.TooLarge ? "read" : "sig", UpdateText.Package(packageCheck)) { Detail = packageCheck.Detail });
            var manifest = packageCheck.Manifest!;
            // An equal version is refused too; going back to an older version goes only through
            // Revert.
            if (AppVersion.Compare(manifest.Version, Version) <= 0) return Fail(failed, new UpdateNotice("downgrade", "Gói tải lên là bản " + manifest.Version + ", máy này đã dùng bản " + Version + ". Hạ cấp không qua khung này."));
            lock (_lock) {
                var stored = _job;
                // If another command replaced the job while this upload was being read, this
                // upload is dropped so it cannot overwrite the other command's state.
                if (!ReferenceEquals(stored, failed)) {
                    Cleanup();
                    return (null, stored is { Phase: "ready" } other ? new UpdateNotice("busy", "Đã có gói cập nhật sẵn sàng cho bản " + other.Version + ". Khởi động để máy chủ dùng bản đó, không thì loại bỏ rồi tải lại gói cần thiết.") : new UpdateNotice("busy", "Máy đang làm một lệnh khác. Làm xong rồi kiểm tra lại."));
                }
                failed.Version = manifest.Version;
                failed.Phase = "ready";
                _zip = new ZipReady(manifest.Version, manifest.Date, size, fileName, zip, folder, NotesAfter(manifest, Version));
                _notice = null;
            }
            return (new ZipReady(manifest.Version, manifest.Date, size, fileName, zip, folder, NotesAfter(manifest, Version)), null);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) {
            UpdateFiles.Delete(zip);
            UpdateFiles.Delete(folder);
            // On an exception the job is cleared only if it is still this upload's, so a job
            // another command has since started is left alone.
            lock (_lock) if (ReferenceEquals(_job, failed)) _job = null;
            throw;
        }

        void Cleanup() {
            UpdateFiles.Delete(zip);
            UpdateFiles.Delete(folder);
        }

        (ZipReady? Ready, UpdateNotice? Notice) Fail(Job job, UpdateNotice notice) {
            Cleanup();
            lock (_lock) {
                if (ReferenceEquals(_job, job)) _job = null;
            }
            return (null, notice);
        }
    }

    /// <summary>Bỏ gói đã tải lên mà chưa cài.</summary>
    public void DropZip() {
        lock (_lock) {
            if (_zip is { } ready) {
                UpdateFiles.Delete(ready.Zip);
                UpdateFiles.Delete(ready.Folder);
            }
            _zip = null;
            if (_job is { Phase: "ready" }) _job = null;
        }
    }

    PackageCheck Unzip(string zip, string folder) {
        var problem = ReleasePackage.Extract(zip, folder);
        // A package that fails to extract is never checked for a signature; its problem is
        // returned with an empty detail.
        return problem == PackageProblem.None
            ? ReleasePackage.Check(folder, _verifier)
            : new PackageCheck(problem, "");
    }

    /// <summary><c>(phiên bản trước, thư mục sao lưu, lúc tạo sao lưu)</c> — chỉ khi bản trước còn đủ để quay lại.</summary>
    public (string From, string Folder, DateTimeOffset At)? Previous() {
        var result = Result();
        // Revert is offered only right after a successful update to the running version from a
        // lower version, and only when a backup was recorded.
        if (result is not { Kind: "update", Ok: true } || result.To != Version || AppVersion.Compare(result.From, Version) >= 0 || string.IsNullOrWhiteSpace(result.Backup)) return null;
        // Chỉ quay lại được khi đời cũ còn file thực thi.
        var mode = Mode;
        var back = mode == "team" ? Path.Combine(TeamProgram, "cap-nhat", "ban-" + result.From) : Path.Combine(ProgramFolder, "app-" + result.From);
        // Both the backup folder and the old program's executable must still exist; if either is
        // missing, no revert is offered.
        if (!Directory.Exists(result.Backup) || !File.Exists(Path.Combine(back, "SAP-AddOns-WebApp.exe"))) return null;
        return (result.From, result.Backup, Directory.GetCreationTime(result.Backup));
    }

    /// <summary>Quay về bản trước, cùng đường cài như khi cập nhật.</summary>
    public UpdateNotice? Revert(int? port, string by) {
        Job job;
        (string From, string Folder, DateTimeOffset At) previous;
        lock (_lock) {
            if (Previous() is not { } back) return new UpdateNotice("no_previous", "Không còn bản trước để quay về.");
            // Revert downloads nothing, so the size check runs with zero bytes.
            var wrong = Preflight(0);
            if (wrong != null) return wrong;
            previous = back;
            job = new Job("revert", back.From, 0) { Phase = "install" };
            _job = job;
            _notice = null;
        }
        // Install runs outside the lock; the job set above already marks the service as busy.
        Install(job, new UpdateRequest("revert", previous.From, Version, null, null, port, DateTimeOffset.Now, by, previous.Folder));
        return null;
    }

    void Install(Job job, UpdateRequest request) {
        job.Phase = "install";
        UpdateGate.Begin(request.Kind == "revert" ? "quay về " + request.Version : "cập nhật lên " + request.Version);
        var requestPath = Path.Combine(_updates, "yeu-cau.json");
        // The progress file from the last run is removed before the new request is written; the
        // wait loop below treats its appearance as the task having taken the request.
        UpdateFiles.Delete(Path.Combine(_updates, "tien-trinh.json")); // tiến trình của lần trước
        UpdateFiles.Write(requestPath, request);
        _log.LogInformation("Yêu cầu {Kind} {Version} (đang dùng {From}), người bấm: {By}.", request.Kind, request.Version, request.From, request.By);

        if (Mode == "personal") {
            // Thoát với mã ExitCodeInstall để launcher cài; chờ các lệnh ghi đang chạy xong trước.
            _ = Task.Run(async () => {
                await Task.Delay(1500); // cho trang đang mở nhận câu trả lời của lệnh
                while (SapWriteActivity.Current.Count > 0) await Task.Delay(1000);
                // The exit code must be set before StopApplication, because the launcher reads it
                // when the process ends.
                Environment.ExitCode = ExitCodeInstall;
                _lifetime.StopApplication();
            });
            return;
        }

        var wrong = Trigger();
        if (wrong != null) {
            // If the Event Log entry cannot be written, the request file is removed so a later
            // task run will not act on it.
            UpdateFiles.Delete(requestPath);
            UpdateGate.End();
            Fail(job, new UpdateNotice("task", wrong));
            return;
        }
        var wait = 90;
        _ = Task.Run(async () => {
            var until = DateTime.UtcNow.AddSeconds(wait);
            while (DateTime.UtcNow < until && !_lifetime.ApplicationStopping.IsCancellationRequested) {
                if (!File.Exists(Path.Combine(_updates, "tien-trinh.json"))) {
                    var done = UpdateFiles.Read<UpdateResult>(Path.Combine(_updates, "ket-qua.json"));
                    // A result counts only if it is dated at or after this request; an older
                    // ket-qua.json from an earlier run does not end the wait.
                    if (done is null || !(done.At >= request.At)) { // tác vụ chưa nhận yêu cầu
                        await Task.Delay(1000);
                        continue;
                    }
                }
                return; // tác vụ đã nhận yêu cầu hoặc đã làm xong
            }
            // When the app is shutting down, the task has most likely started the install, so no
            // failure is recorded.
            if (_lifetime.ApplicationStopping.IsCancellationRequested) return;
            // After 90 seconds with no response, the request is withdrawn and the gate reopened,
            // so a late task finds nothing to do.
            UpdateFiles.Delete(requestPath);
            UpdateGate.End();
            Fail(job, new UpdateNotice("task", $"Tác vụ \"Verimport - cap nhat\" trên máy chủ chưa chạy sau {wait} giây."));
        });
    }

    string? Trigger() {
        if (!OperatingSystem.IsWindows()) return "Cập nhật trên máy chủ chỉ chạy trên Windows.";
        try {
            EventLog.WriteEntry(EventSource, "Verimport: yêu cầu cập nhật (Setting → Cập nhật).", EventLogEntryType.Information, EventId);
            return null;
        } catch (Exception ex) when (ex is InvalidOperationException or System.Security.SecurityException or System.ComponentModel.Win32Exception or ArgumentException) {
            _log.LogWarning("Không ghi được sự kiện cập nhật vào Event Log: {Error}", ex.Message);
            return "Máy chủ chưa có tác vụ cập nhật (Event Log: " + ex.Message + ").";
        }
    }

    void Fail(Job job, UpdateNotice notice) {
        lock (_lock) {
            if (ReferenceEquals(_job, job)) _job = null;
            // A notice that carries no version takes the job's version, so the page always names
            // the version that failed.
            _notice = notice with { Version = notice.Version ?? job.Version };
        }
        if (notice.Kind != "stopped") _log.LogWarning("Chưa cập nhật được lên {Version}: {Kind} {Message}", job.Version, notice.Kind, notice.Message);
    }

    // ---- trạng thái hiển thị ------------------------------------------------

    public UpdateResult? Result() => UpdateFiles.Read<UpdateResult>(Path.Combine(_updates, "ket-qua.json"));

    /// <summary>Manifest đã ký của bản đang chạy, đọc từ release.json; <c>null</c> khi không kiểm được chữ ký.</summary>
    ReleaseManifest? Installed() {
        // The program folder is tried before the base directory; the first release.json whose
        // signature checks out is used.
        foreach (var path in new[] { Path.Combine(ProgramFolder, "release.json"), Path.Combine(AppContext.BaseDirectory, "release.json") })
            if (File.Exists(path))
                if (_verifier.Verify(File.ReadAllText(path)) is { Ok: true } value) return value.Manifest;
        return null;
    }

    static List<ReleaseNote> NotesAfter(ReleaseManifest manifest, string current) =>
        manifest.Notes.Where(n => AppVersion.Compare(n.Version, current) > 0 && AppVersion.Compare(n.Version, manifest.Version) <= 0).ToList();

    /// <summary>Trạng thái cập nhật để hiển thị; <c>canAct</c> quyết định hiện nút.</summary>
    public object View(bool canAct) {
        CheckState state;
        Job? job;
        UpdateNotice? notice;
        ZipReady? zip;
        lock (_lock) { state = _check; job = _job; notice = _notice; zip = _zip; }
        var result = Result();

        // Chỉ hiện bản đã báo khi còn mới hơn bản đang chạy và chữ ký vẫn kiểm được.
        UpdateManifestView? offered = null;
        var manifestOffer = state.Offer;
        // The stored offer is checked again each time it is shown, so an offer that no longer
        // verifies with the running program's key, or is no longer newer, stays hidden.
        if (manifestOffer != null && AppVersion.Compare(manifestOffer.Version, Version) > 0 && _verifier.Verify(manifestOffer.Release) is { Ok: true } valid)
            offered = new UpdateManifestView(manifestOffer.Version, valid.Manifest.Date, manifestOffer.Size, NotesAfter(valid.Manifest, Version));

        var previous = Previous();
        var progress = Mode == "team" ? UpdateFiles.Read<UpdateProgress>(Path.Combine(_updates, "tien-trinh.json")) : null;
        return new {
            version = Version, mode = Mode, online = Online, canAct,
            machine = Mode == "team" ? Environment.MachineName : null,
            check = new { state.At, state.OkAt, error = state.Error, detail = state.Detail, server = _licence.ServerHost },
            offered,
            revert = offered != null && result is { Kind: "revert", Ok: true } && result.From == offered.Version,
            installed = Installed() is { } inst
                ? new { version = inst.Version, date = inst.Date, notes = inst.Notes.FirstOrDefault(n => n.Version == inst.Version)?.Items ?? [] }
                : null,
            job = job == null ? null : new { source = job.Source, phase = job.Phase, version = job.Version, got = job.Got, total = job.Total, fileName = job.FileName, launchPhase = progress?.Phase },
            notice,
            zip = zip == null ? null : new { version = zip.Version, date = zip.Date, size = zip.Size, fileName = zip.FileName, notes = zip.Notes },
            result,
            previous = previous == null ? null : new
            {
                version = previous.Value.From,
                created = previous.Value.At,
            },
            busy = SapWriteActivity.Current,
            users = Mode == "team" ? _sessions.ActiveUsers(TimeSpan.FromMinutes(15)) : (int?)null,
            program = ProgramFolder,
        };
    }

    /// <summary>Phần tóm gọn cho dòng chữ trang sau khi xong việc và gợi ý trên trang chủ.</summary>
    public object Summary() {
        var state = _check;
        var result = Result();
        // A version the user just reverted away from is not suggested again as new.
        string? offered = state.Offer is { } o && AppVersion.Compare(o.Version, Version) > 0
                          && !(result is { Kind: "revert", Ok: true } && result.From == o.Version) ? o.Version : null;
        // A result older than 24 hours is left out of the summary.
        return new { version = Version, offered, result = result is { At: var at } && at > DateTimeOffset.Now.AddHours(-24) ? result : null };
    }

    sealed class Job {
        public Job(string source, string version, long total) {
            Source = source;
            Version = version;
            Phase = "download";
            Total = total;
            Cancel = new CancellationTokenSource();
        }

        public string Source { get; }
        /// <summary>
        /// The version is settable because an upload only learns it from the manifest.
        /// </summary>
        public string Version { get; set; }
        public string Phase { get; set; }
        public long Got { get; set; }
        public long? Total { get; set; }
        /// <summary>
        /// Set only for uploaded zips, to show the uploaded file name.
        /// </summary>
        public string? FileName { get; init; }
        /// <summary>
        /// Only DownloadAsync observes this token; the other job kinds ignore it.
        /// </summary>
        public CancellationTokenSource Cancel { get; }
    }

    /// <summary>Lần kiểm tra gần nhất: <c>At</c> là lần thử, <c>OkAt</c> là lần thành công.</summary>
    sealed record CheckState {
        public DateTimeOffset? At { get; init; }
        public DateTimeOffset? OkAt { get; init; }
        public string? Error { get; init; }
        public string? Detail { get; init; }
        public UpdateOffer? Offer { get; init; }
        public string? Newest { get; init; }
    }
}
