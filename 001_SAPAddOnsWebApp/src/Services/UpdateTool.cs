/*
 * Runs as a separate command-line process whose task is the argument after --cap-nhat: a version
 * query, package and zip signature checks, data backup and restore, or a full in-place install.
 * Run builds configuration from appsettings.json beside the executable plus environment variables,
 * and each command's answer, or the message of an exception it throws, goes through Done, which
 * prints one JSON Answer and turns Ok into the exit code. IisInstall drives the install. It reads
 * and deletes a request file, prepares and verifies the target build, and puts up app_offline.htm.
 * It then waits for old processes to exit, backs up data, mirrors the new files and polls the
 * version endpoint, falling back to the runner's own build on failure. Phases and the final
 * outcome are written as JSON files in the updates folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Configuration;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Trình cập nhật, chạy như một tiến trình riêng: <c>--cap-nhat &lt;lệnh&gt;</c>.
/// </summary>
public static class UpdateTool {
    /// <summary>
    /// Run takes the argument right after the first occurrence of this flag as the command name.
    /// </summary>
    public const string Flag = "--cap-nhat";
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so updaters started from
    /// different sessions still exclude each other.
    /// </summary>
    private const string MutexName = @"Global\SAPAddOns.IisUpdate";

    /// <summary>
    /// Returns 0 or 1 as the process exit code; an exception thrown by a command becomes a failed
    /// Answer rather than a crash, while configuration building sits outside the try.
    /// </summary>
    public static int Run(string[] args) {
        // UTF-8 without a byte-order mark keeps the Vietnamese messages intact and leaves no BOM
        // in front of the JSON line.
        Console.OutputEncoding = new UTF8Encoding(false);
        // Example: {"--cap-nhat", "kiem-zip", "--zip", "a.zip"} gives "kiem-zip"; with the flag
        // missing or last, command is empty and falls to the default arm.
        string command = args.SkipWhile(a => a != Flag).Skip(1).FirstOrDefault() ?? "";
        // Base path is the executable's folder, not the working directory, so a runner copy reads
        // the appsettings.json beside it; the file may be absent, and environment variables
        // override it.
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        try {
            // The IisInstall constructor can throw (no --install, wrong location); that is
            // reported through the catch like any other command failure.
            return Done(command switch {
                "phien-ban" => new Answer(true, UpdateFiles.Version(configuration)),
                "kiem-goi" => CheckPackage(Value(args, "--goi"), Value(args, "--phien-ban"), configuration),
                "kiem-zip" => CheckZip(Value(args, "--zip"), configuration),
                "sao-luu" => BackupData(Value(args, "--data"), Value(args, "--phien-ban")),
                "khoi-phuc" => RestoreData(Value(args, "--data"), Value(args, "--tu")),
                "iis-chay" => new IisInstall(args, configuration).Run(),
                _ => new Answer(false, "Lệnh cập nhật không đúng: " + command),
            });
        } catch (Exception error) {
            // Only the exception message is reported; no stack trace reaches the output.
            return Done(new Answer(false, error.Message));
        }
    }

    /// <summary>
    /// Path carries an extra value for some commands: the backup folder for sao-luu and khoi-phuc,
    /// the package version for kiem-zip.
    /// </summary>
    public sealed record Answer(bool Ok, string Message, string? Path = null);

    private static int Done(Answer answer) {
        // One JSON object per call, serialized with LicenseJson.Options; exit code 0 means Ok, 1
        // means failure.
        Console.WriteLine(JsonSerializer.Serialize(answer, LicenseJson.Options));
        return answer.Ok ? 0 : 1;
    }

    /// <summary>
    /// Uses the first exact match of name and returns the argument after it. Example: a trailing
    /// "--zip" with nothing after it gives null, and a flag given twice yields its first value.
    /// </summary>
    internal static string? Value(string[] args, string name) {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// <summary>Khóa tin cậy lấy từ cấu hình, đúng những gì bản Verimport này đọc khi khởi động.</summary>
    public static ReleaseVerifier Verifier(IConfiguration configuration) =>
        new(UpdateKeys.Trusted(configuration));

    /// <summary>
    /// Checks an already unpacked folder, then requires the manifest version to equal --phien-ban
    /// as a plain string, so "1.2" and "1.2.0" do not match.
    /// </summary>
    private static Answer CheckPackage(string? folder, string? version, IConfiguration configuration) {
        if (folder is null || version is null) {
            return new Answer(false, "Thiếu --goi hoặc --phien-ban.");
        }
        PackageCheck check = ReleasePackage.Check(folder, Verifier(configuration));
        if (!check.Ok) {
            return new Answer(false, UpdateText.Package(check));
        }
        // A passing check is relied on to carry a Manifest, hence the null-forgiving operator.
        if (check.Manifest!.Version != version) {
            return new Answer(false, $"Gói là bản {check.Manifest.Version}, không phải {version}.");
        }
        return new Answer(true, $"Gói {version} đúng chữ ký, đủ {check.Manifest.Files.Count} file.");
    }

    /// <summary>
    /// Unpacks the zip into a fresh temp folder, verifies it there, and returns the manifest
    /// version in Answer.Path.
    /// </summary>
    private static Answer CheckZip(string? zip, IConfiguration configuration) {
        if (zip is null || !File.Exists(zip)) {
            return new Answer(false, "Thiếu --zip hoặc không thấy file.");
        }
        // The first 8 hex digits of a new GUID give each call its own folder.
        string folder = Path.Combine(Path.GetTempPath(), "sapaddons-kiem-" + Guid.NewGuid().ToString("N")[..8]);
        try {
            PackageProblem opened = ReleasePackage.Extract(zip, folder);
            // An extraction problem is wrapped in a PackageCheck with empty detail so
            // UpdateText.Package words both kinds of failure.
            PackageCheck check = opened != PackageProblem.None
                ? new PackageCheck(opened, "")
                : ReleasePackage.Check(folder, Verifier(configuration));
            return check.Ok
                ? new Answer(true, $"Gói Verimport {check.Manifest!.Version} đúng chữ ký (kid {check.Signed!.Kid}), đủ {check.Manifest.Files.Count} file.", check.Manifest.Version)
                : new Answer(false, UpdateText.Package(check));
        } finally {
            // The finally removes the extracted copy after success, failure or an exception.
            UpdateFiles.Delete(folder);
        }
    }

    /// <summary>
    /// A data folder that does not exist gets the same message as a missing argument.
    /// </summary>
    private static Answer BackupData(string? data, string? version) {
        if (data is null || version is null || !Directory.Exists(data)) {
            return new Answer(false, "Thiếu --data hoặc --phien-ban.");
        }
        // The version and current local time are handed to UpdateFiles.Backup; the path it returns
        // goes back in Answer.Path.
        string backup = UpdateFiles.Backup(data, version, DateTime.Now);
        return new Answer(true, "Đã sao lưu dữ liệu cài đặt.", backup);
    }

    /// <summary>
    /// Folder existence is left to UpdateFiles.Restore; whatever it throws turns into a failed
    /// Answer through Run.
    /// </summary>
    private static Answer RestoreData(string? data, string? backup) {
        if (data is null || backup is null) {
            return new Answer(false, "Thiếu --data hoặc --tu.");
        }
        UpdateFiles.Restore(backup, data);
        return new Answer(true, "Đã khôi phục dữ liệu cài đặt.", backup);
    }

    /// <summary>
    /// Thực thi yêu cầu cập nhật trên IIS: đặt app_offline.htm, chờ tiến trình Verimport
    /// của thư mục cài đặt dừng, sao lưu dữ liệu, chép đè bản mới, rồi chờ trang trả lời
    /// đúng bản. Bản mới không lên được thì quay về bản đang chạy trình cập nhật.
    /// </summary>
    private sealed class IisInstall {
        /// <summary>
        /// Full path with no trailing separator, so appending one gives a clean prefix for the
        /// StartsWith tests.
        /// </summary>
        private readonly string _install;
        /// <summary>
        /// Data lives under the common application data folder, outside the install folder that
        /// gets overwritten.
        /// </summary>
        private readonly string _data;
        private readonly string _updates;
        /// <summary>
        /// cap-nhat inside the install holds the runner copies, the copied zip (tai-ve.zip) and the
        /// unpacked package (moi).
        /// </summary>
        private readonly string _work;
        /// <summary>
        /// The folder this process runs from; Rollback mirrors it back into the install, and
        /// Cleanup never deletes it.
        /// </summary>
        private readonly string _runner;
        /// <summary>
        /// Version read from this runner's configuration, treated as the installed version for
        /// comparisons and rollback.
        /// </summary>
        private readonly string _from;
        /// <summary>
        /// --http switches the health check from https to http.
        /// </summary>
        private readonly bool _http;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Three minutes for old processes to exit, two minutes for the site to report the expected
        /// version.
        /// </summary>
        private readonly TimeSpan _stopTime = TimeSpan.FromMinutes(3);
        private readonly TimeSpan _startTime = TimeSpan.FromMinutes(2);

        public IisInstall(string[] args, IConfiguration configuration) {
            _configuration = configuration;
            // Throws when --install is missing; the trim makes "C:\site\" and "C:\site" compare
            // equal.
            _install = Path.GetFullPath(Value(args, "--install") ?? throw new ArgumentException("Thiếu --install.")).TrimEnd(Path.DirectorySeparatorChar);
            _data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SAP AddOns");
            _updates = UpdateFiles.UpdatesFolder(_data);
            _work = Path.Combine(_install, "cap-nhat");
            _runner = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            _from = UpdateFiles.Version(configuration);
            _http = args.Contains("--http");
            // Example: with _work = C:\site\cap-nhat, a runner in C:\site\cap-nhat\ban-1.2 passes,
            // while one in C:\site is rejected.
            if (!_runner.StartsWith(_work + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                // Thư mục cài đặt sẽ bị chép đè, nên trình cập nhật chỉ chạy từ bản chép trong thư mục cập nhật.
                throw new InvalidOperationException($"Trình cập nhật phải chạy từ bản chép trong {_work}.");
            }
        }

        /// <summary>
        /// The request file is read and deleted before any work, so a failed or interrupted run is
        /// not picked up again; once a request exists, every return goes through Finish so a result
        /// file is written.
        /// </summary>
        public Answer Run() {
            // With initiallyOwned true, acquired tells whether this process got the mutex; a
            // second updater leaves the request file untouched.
            using var mutex = new Mutex(true, MutexName, out bool acquired);
            if (!acquired) {
                return new Answer(false, "Đang có một lần cập nhật khác chạy trên máy chủ.");
            }
            UpdateRequest? request = UpdateFiles.Read<UpdateRequest>(Path.Combine(_updates, "yeu-cau.json"));
            UpdateFiles.Delete(Path.Combine(_updates, "yeu-cau.json"));
            if (request is null) {
                return new Answer(true, "Không có yêu cầu cập nhật.");
            }
            string to = request.Version;
            Progress("started", to);
            string code;
            try {
                code = Prepare(request);
            } catch (Exception error) {
                return Finish(Result(request, false, false, error.Message));
            }
            // Port falls back to 443 when missing or outside 1..65535; example: 0 or 70000 gives
            // 443, 8443 stays 8443.
            int port = request.Port is > 0 and < 65536 ? request.Port.Value : 443;

            Progress("stopping", to);
            // Writing app_offline.htm makes the hosting module shut the app down, so its files can
            // be replaced.
            File.WriteAllText(Path.Combine(_install, "app_offline.htm"), UpdateFiles.OfflinePage(to), new UTF8Encoding(false));
            // On timeout the offline page is removed again and nothing else has changed, so the
            // current build keeps serving.
            if (!WaitStopped()) {
                UpdateFiles.Delete(Path.Combine(_install, "app_offline.htm"));
                return Finish(Result(request, false, false,
                    "Verimport trên máy chủ chưa dừng sau 3 phút (có thể đang chờ lần ghi vào SAP). Chưa thay đổi gì; thử lại sau."));
            }

            // Stays null until the backup succeeds, so a rollback from an earlier step skips
            // restoring data.
            string? backup = null;
            // The detailed-log setting is read before the copy and applied again to the web.config
            // the copy leaves behind.
            bool detailed = UpdateFiles.DetailedLog(Path.Combine(_install, "web.config"));
            try {
                Progress("backup", to);
                backup = UpdateFiles.Backup(_data, to, DateTime.Now);

                Progress("copy", to);
                UpdateFiles.Mirror(code, _install, "cap-nhat", "app_offline.htm");
                UpdateFiles.SetDetailedLog(Path.Combine(_install, "web.config"), detailed, Path.Combine(_data, "logs"));
                // The package's release.json is copied next to the app only for update requests,
                // and only when the package has it.
                string package = Path.Combine(_work, "moi", "Verimport", "release.json");
                if (request.Kind == "update" && File.Exists(package)) {
                    File.Copy(package, Path.Combine(_install, "release.json"), true);
                }
                // request.Restore is honoured only when KeptBackup accepts it; otherwise the
                // revert goes on with the data as is.
                if (request.Kind == "revert" && KeptBackup(request.Restore) is { } previous) {
                    // Quay về bản cũ thì trả lại dữ liệu lúc bản cũ chạy, nếu không bản cũ
                    // lại gặp bảng nó không hiểu mà upgrade vừa tạo.
                    UpdateFiles.Restore(previous, _data);
                }
                // Removing the offline page lets the module start the copied build when
                // WaitVersion sends its first request.
                UpdateFiles.Delete(Path.Combine(_install, "app_offline.htm"));

                Progress("starting", to);
                // A non-null result means the site never reported version to; throwing sends it
                // down the same rollback path as copy errors.
                string? trouble = WaitVersion(port, to, _startTime);
                if (trouble is not null) {
                    throw new InvalidOperationException(trouble);
                }
            } catch (Exception error) {
                return Finish(Rollback(request, backup, port, detailed, error.Message));
            }
            // Cleanup runs only after success; a rolled-back run keeps the unpacked package and
            // zip copy.
            Cleanup(request);
            return Finish(Result(request, true, false, "", backup));
        }

        /// <summary>Chuẩn bị thư mục chạy của bản cần về. Bản mới kiểm chữ ký ở đây, cùng một khóa như khi khởi động.</summary>
        private string Prepare(UpdateRequest request) {
            // Returns the folder to mirror into the install: a kept ban-<version> folder for a
            // revert, or the app folder of a verified package for an update.
            Directory.CreateDirectory(_work);
            if (request.Kind == "revert") {
                // A revert must go strictly down: asking for the installed version or a newer one
                // throws.
                if (AppVersion.Compare(request.Version, _from) >= 0) {
                    throw new InvalidOperationException($"Bản {request.Version} không cũ hơn bản đang cài ({_from}).");
                }
                string folder = Path.Combine(_work, "ban-" + request.Version);
                // A kept build counts only while its executable is still there.
                if (!File.Exists(Path.Combine(folder, "SAP-AddOns-WebApp.exe"))) {
                    throw new InvalidOperationException($"Máy chủ không còn giữ bản {request.Version} để quay về.");
                }
                return folder;
            }
            string zip = request.Zip ?? "";
            // The zip must be a bare file name ending in .zip, so it stays inside the updates
            // folder. Example: "v2.zip" passes; "..\v2.zip" fails because GetFileName returns only
            // "v2.zip".
            if (zip.Length == 0 || Path.GetFileName(zip) != zip || !zip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("Yêu cầu cập nhật không đúng (tên file).");
            }
            string source = Path.Combine(_updates, zip);
            if (!File.Exists(source)) {
                throw new InvalidOperationException($"Không thấy file bản cập nhật {zip} trong thư mục dữ liệu.");
            }
            Progress("verify", request.Version);
            string copy = Path.Combine(_work, "tai-ve.zip");
            string folder2 = Path.Combine(_work, "moi");
            // The zip is copied into the work folder and extracted from that copy into moi,
            // overwriting any earlier copy.
            File.Copy(source, copy, true);
            PackageProblem opened = ReleasePackage.Extract(copy, folder2);
            if (opened != PackageProblem.None) {
                throw new InvalidOperationException(UpdateText.Package(new PackageCheck(opened, "")));
            }
            PackageCheck check = ReleasePackage.Check(folder2, UpdateTool.Verifier(_configuration));
            if (!check.Ok) {
                throw new InvalidOperationException(UpdateText.Package(check));
            }
            // Version must equal the request exactly and be strictly newer than _from, so an
            // update cannot reinstall the same version or go down.
            if (check.Manifest!.Version != request.Version) {
                throw new InvalidOperationException($"Gói là bản {check.Manifest.Version}, không phải {request.Version}.");
            }
            if (AppVersion.Compare(check.Manifest.Version, _from) <= 0) {
                throw new InvalidOperationException($"Gói là bản {check.Manifest.Version}, không mới hơn bản đang cài ({_from}).");
            }
            // Only the app subfolder is returned, not the whole unpacked tree.
            string app = Path.Combine(folder2, "Verimport", "app");
            if (!File.Exists(Path.Combine(app, "SAP-AddOns-WebApp.exe"))) {
                throw new InvalidOperationException("Gói không có thư mục app.");
            }
            return app;
        }

        /// <summary>Bản mới không lên được: chép lại bản đang chạy trình cập nhật, trả dữ liệu đã sao lưu và chờ bản cũ trả lời.</summary>
        private UpdateResult Rollback(UpdateRequest request, string? backup, int port, bool detailed, string why) {
            // Mirrors the runner's own folder back into the install, restores the data backup if
            // one was taken, then waits for _from to answer.
            Progress("rollback", request.Version);
            try {
                File.WriteAllText(Path.Combine(_install, "app_offline.htm"), UpdateFiles.OfflinePage(_from), new UTF8Encoding(false));
                // Bounded by the same three minutes; the copy proceeds after it in either case.
                WaitStopped();
                UpdateFiles.Mirror(_runner, _install, "cap-nhat", "app_offline.htm");
                UpdateFiles.SetDetailedLog(Path.Combine(_install, "web.config"), detailed, Path.Combine(_data, "logs"));
                if (backup is not null) {
                    UpdateFiles.Restore(backup, _data);
                }
                UpdateFiles.Delete(Path.Combine(_install, "app_offline.htm"));
                string? trouble = WaitVersion(port, _from, _startTime);
                // Ok stays false; rolledBack is true only when the old version answers again, and
                // any trouble goes into the detail.
                return Result(request, false, trouble is null, why, backup, trouble);
            } catch (Exception again) {
                // If the rollback itself throws, the offline page is still removed.
                UpdateFiles.Delete(Path.Combine(_install, "app_offline.htm"));
                return Result(request, false, false, why, backup, "Quay về bản cũ cũng lỗi: " + again.Message);
            }
        }

        /// <summary>Đường dẫn từ yêu cầu chỉ được nhận khi nó nằm ngay trong thư mục backups và có tên bắt đầu bằng truoc-.</summary>
        private string? KeptBackup(string? path) {
            // Example: with kept = D\backups\, D\backups\truoc-1.2 passes, D\backups\x\truoc-1.2
            // fails the parent check, and D\backups\other fails the name check.
            if (string.IsNullOrEmpty(path)) {
                return null;
            }
            // GetFullPath resolves .. segments before the prefix test, so a path that climbs out
            // of backups fails it.
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            string kept = Path.Combine(_data, "backups") + Path.DirectorySeparatorChar;
            return full.StartsWith(kept, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(full).StartsWith("truoc-", StringComparison.OrdinalIgnoreCase)
                && Path.GetDirectoryName(full) + Path.DirectorySeparatorChar == kept
                && Directory.Exists(full)
                    ? full : null;
        }

        /// <summary>
        /// Removes the unpacked package, the zip copy, the uploaded zip (only when it is a bare
        /// file name) and the updates entry named after the version, then every ban-* folder except
        /// the runner's own.
        /// </summary>
        private void Cleanup(UpdateRequest request) {
            UpdateFiles.Delete(Path.Combine(_work, "moi"));
            UpdateFiles.Delete(Path.Combine(_work, "tai-ve.zip"));
            if (request.Zip is { Length: > 0 } zip && Path.GetFileName(zip) == zip) {
                UpdateFiles.Delete(Path.Combine(_updates, zip));
            }
            UpdateFiles.Delete(Path.Combine(_updates, request.Version));
            foreach (string folder in Directory.GetDirectories(_work, "ban-*")) {
                if (!string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), _runner, StringComparison.OrdinalIgnoreCase)) {
                    UpdateFiles.Delete(folder);
                }
            }
        }

        /// <summary>
        /// Timestamp is taken when the result is built, not when the run started.
        /// </summary>
        private UpdateResult Result(UpdateRequest request, bool ok, bool rolledBack, string message, string? backup = null, string? detail = null)
            => new(request.Kind, ok, rolledBack, _from, request.Version, DateTimeOffset.Now, message, detail, backup);

        /// <summary>
        /// ket-qua.json is written before tien-trinh.json is removed, so the result exists by the
        /// time progress disappears.
        /// </summary>
        private Answer Finish(UpdateResult result) {
            UpdateFiles.Write(Path.Combine(_updates, "ket-qua.json"), result);
            UpdateFiles.Delete(Path.Combine(_updates, "tien-trinh.json"));
            return new Answer(result.Ok, result.Ok ? $"Đã cập nhật lên {result.To}." : result.Message);
        }

        /// <summary>
        /// Overwrites tien-trinh.json, so only the latest phase and its time are kept.
        /// </summary>
        private void Progress(string phase, string version) {
            UpdateFiles.Write(Path.Combine(_updates, "tien-trinh.json"), new UpdateProgress(phase, DateTimeOffset.Now, version));
        }

        /// <summary>Chờ hết tiến trình Verimport của thư mục này. Tiến trình trong thư mục cập nhật là bản sắp dùng, không động vào.</summary>
        private bool WaitStopped() {
            // Polls once per second against a UTC deadline, so local clock shifts do not stretch
            // the wait; true as soon as no matching process is left.
            var until = DateTime.UtcNow + _stopTime;
            while (DateTime.UtcNow < until) {
                if (Running().Count == 0) {
                    return true;
                }
                Thread.Sleep(1000);
            }
            return false;
        }

        private List<int> Running() {
            var found = new List<int>();
            // GetFileNameWithoutExtension turns the executable name into the process name
            // GetProcessesByName expects.
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("SAP-AddOns-WebApp.exe"))) {
                using (process) {
                    string? path;
                    try {
                        path = process.MainModule?.FileName;
                    } catch (Exception error) when (error is Win32Exception or InvalidOperationException) {
                        continue;
                    }
                    if (path is null || process.Id == Environment.ProcessId) {
                        continue;
                    }
                    // Counts only processes started from inside the install but outside cap-nhat;
                    // runner copies and this process itself never block the wait.
                    if (path.StartsWith(_install + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && !path.StartsWith(_work + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                        found.Add(process.Id);
                    }
                }
            }
            return found;
        }

        /// <summary>Chờ trang trả lời đúng bản. Chỉ bỏ qua kiểm chứng chỉ với địa chỉ loopback.</summary>
        private string? WaitVersion(int port, string version, TimeSpan time) {
            // Any certificate is accepted for loopback URIs and rejected otherwise; the address
            // below is localhost.
            using var handler = new HttpClientHandler {
                ServerCertificateCustomValidationCallback = (request, _, _, _) => request.RequestUri is { IsLoopback: true },
            };
            // Each request gives up after 30 seconds, leaving room for further attempts within the
            // overall window.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            string scheme = _http ? "http" : "https";
            string address = $"{scheme}://localhost:{port}/api/app/version";
            // Keeps the most recent failure so the timeout message says what was seen last.
            string last = "không trả lời";
            var until = DateTime.UtcNow + time;
            while (DateTime.UtcNow < until) {
                try {
                    using HttpResponseMessage response = client.GetAsync(address).GetAwaiter().GetResult();
                    if (response.IsSuccessStatusCode) {
                        JsonElement body = response.Content.ReadFromJsonAsync<JsonElement>().GetAwaiter().GetResult();
                        // A body without a version property counts as the wrong version.
                        string? running = body.TryGetProperty("version", out JsonElement v) ? v.GetString() : null;
                        if (running == version) {
                            return null;
                        }
                        last = $"đang chạy bản {running}";
                    } else {
                        last = "HTTP " + (int)response.StatusCode;
                    }
                } catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException) {
                    last = error.Message;
                }
                // Two-second pause between attempts; with a two-minute window and quick failures
                // that is about 60 attempts.
                Thread.Sleep(2000);
            }
            // Example: two minutes gives "2 phút", 45 seconds gives "45 giây".
            string span = time.TotalSeconds >= 60 ? $"{(int)time.TotalMinutes} phút" : $"{(int)time.TotalSeconds} giây";
            return $"Verimport {version} không trả lời ở cổng {port} sau {span} ({last}).";
        }
    }
}

/// <summary>
/// Turns a PackageCheck into the user-facing message; the NewerFormat arm must stay above the
/// general NotOurs arm because switch arms are tried in order, and other problems give an empty
/// string.
/// </summary>
public static class UpdateText {
    public static string Package(PackageCheck check) => check.Problem switch {
        // Chữ ký dùng định dạng mới hơn bản này hiểu: nói rõ cần nâng bản này trước.
        PackageProblem.NotOurs when check.VerifyError == ReleaseVerifyError.NewerFormat => "Gói dùng định dạng mới hơn bản Verimport này. Cập nhật lên bản trung gian trước, hoặc nâng cấp bằng file zip theo hướng dẫn.",
        PackageProblem.NotOurs => "Không có chữ ký của nhà cung cấp trong gói (không phải gói Verimport, hoặc đã bị giải nén rồi nén lại).",
        PackageProblem.Unreadable => "File không đọc được như file zip (hỏng, chép chưa xong, hoặc không phải file zip).",
        PackageProblem.TooLarge => "File zip lớn bất thường, không phải gói Verimport.",
        PackageProblem.Broken => "Có file trong gói không khớp chữ ký của nhà cung cấp (" + check.Detail + ").",
        _ => "",
    };
}
