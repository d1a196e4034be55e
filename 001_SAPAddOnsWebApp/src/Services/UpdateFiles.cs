using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Tệp và thư mục của việc cập nhật: thư mục <c>updates</c> trong dữ liệu, các file JSON trạng thái, sao lưu và khôi
/// phục dữ liệu cài đặt, chép đè thư mục chương trình, trang <c>app_offline.htm</c> và log chi tiết trong web.config.
/// Dùng chung cho app đang chạy và trình cập nhật <c>--cap-nhat</c>.
/// </summary>
public static class UpdateFiles {
    /// <summary>
    /// Những mục trong thư mục dữ liệu không phải dữ liệu cài đặt nên không sao lưu và không bị khôi phục đè: bản sao
    /// lưu, gói cập nhật, nhật ký, giấy phép (khôi phục bản cũ sẽ mang giấy phép cũ về), khóa bảo vệ dữ liệu và khóa
    /// của cửa sổ SAP AddOns.
    /// </summary>
    static readonly string[] NotData = ["backups", "updates", "logs", "license", "keys", LauncherMode.KeyFile];

    /// <summary>Thư mục <c>updates</c> trong thư mục dữ liệu; tạo nếu chưa có.</summary>
    public static string UpdatesFolder(string dataDirectory) {
        var folder = Path.Combine(dataDirectory, "updates");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Phiên bản của chương trình đang chạy, bỏ phần build sau dấu <c>+</c> (ví dụ "1.4.2+a1b2" thành "1.4.2").</summary>
    public static string Version(IConfiguration configuration) =>
        typeof(UpdateFiles).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "";

    /// <summary>Đọc file JSON; không có file, không đọc được hoặc sai dạng thì <c>null</c>.</summary>
    public static T? Read<T>(string path) where T : class {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), LicenseJson.Options); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Ghi JSON ra <c>path.tmp</c> rồi đổi tên đè lên file đích, để bên đọc (app hoặc trình cập nhật) không bao giờ
    /// thấy file ghi dở. Lỗi ổ đĩa được ném ra cho bên gọi.
    /// </summary>
    public static void Write<T>(string path, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, LicenseJson.Options), new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Xóa một file hoặc cả thư mục nếu có. Chỉ để dọn dẹp: không xóa được (đang bị mở) thì để lại, lần dọn sau xóa.
    /// </summary>
    public static void Delete(string path) {
        try { DeleteStrict(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Sao lưu dữ liệu cài đặt vào <c>backups\truoc-&lt;phiên bản&gt;-&lt;thời điểm&gt;</c> trước khi đổi sang
    /// <paramref name="version"/>. Trả về thư mục sao lưu; sao lưu dở thì xóa phần dở rồi báo lỗi.
    /// </summary>
    public static string Backup(string data, string version, DateTime at) {
        var folder = Path.Combine(data, "backups",
            "truoc-" + version + "-" + at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        try {
            Directory.CreateDirectory(folder);
            foreach (var entry in Directory.EnumerateFileSystemEntries(data)) {
                var name = Path.GetFileName(entry);
                if (NotData.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                if (Directory.Exists(entry)) MirrorFolder(entry, Path.Combine(folder, name), null);
                else CopyFile(entry, Path.Combine(folder, name));
            }
        } catch {
            Delete(folder);
            throw;
        }
        return folder;
    }

    /// <summary>
    /// Trả dữ liệu cài đặt về đúng như bản sao lưu: file có trong bản sao lưu được chép đè, file bản mới tạo thêm thì
    /// bỏ. Những mục không phải dữ liệu cài đặt (bản sao lưu, gói cập nhật, nhật ký, giấy phép, khóa) giữ nguyên.
    /// </summary>
    public static void Restore(string backup, string data) {
        if (!Directory.Exists(backup))
            throw new DirectoryNotFoundException($"Không thấy bản sao lưu {backup}.");
        Mirror(backup, data, NotData);
    }

    /// <summary>
    /// Làm cho <paramref name="target"/> giống hệt <paramref name="source"/>: chép đè mọi file, xóa những gì nguồn
    /// không có. Các mục ở cấp trên cùng có tên trong <paramref name="keep"/> không bị động vào (ví dụ thư mục
    /// <c>cap-nhat</c> và <c>app_offline.htm</c> khi chép bản mới vào thư mục cài đặt). Lỗi được ném ra để bên gọi
    /// quay về bản cũ.
    /// </summary>
    public static void Mirror(string source, string target, params string[] keep) =>
        MirrorFolder(source, target, new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase));

    /// <summary>Trang <c>app_offline.htm</c> IIS trả cho mọi yêu cầu trong lúc đổi bản; tự tải lại sau vài giây.</summary>
    public static string OfflinePage(string version) {
        var v = WebUtility.HtmlEncode(version);
        return $$"""
            <!DOCTYPE html>
            <html lang="vi">
            <head>
            <meta charset="utf-8">
            <meta http-equiv="refresh" content="10">
            <title>SAP AddOns đang chuyển sang bản {{v}}</title>
            <style>body{font-family:Segoe UI,Arial,sans-serif;margin:4rem auto;max-width:36rem;color:#1f2937}</style>
            </head>
            <body>
            <h1>SAP AddOns đang chuyển sang bản {{v}}</h1>
            <p>Máy chủ đang thay chương trình, thường mất 1–3 phút. Trang tự tải lại khi xong; không cần làm gì thêm.</p>
            </body>
            </html>
            """;
    }

    /// <summary>web.config đang bật log chi tiết (stdout của ASP.NET Core Module) hay không.</summary>
    public static bool DetailedLog(string webConfig) {
        if (!File.Exists(webConfig)) return false;
        try {
            var module = XDocument.Load(webConfig).Descendants("aspNetCore").FirstOrDefault();
            return string.Equals((string?)module?.Attribute("stdoutLogEnabled"), "true", StringComparison.OrdinalIgnoreCase);
        } catch (XmlException) {
            return false;
        }
    }

    /// <summary>
    /// Đặt lại log chi tiết trong web.config sau khi chép bản mới (web.config của gói luôn tắt): bật thì log ghi vào
    /// <c>&lt;logs&gt;\stdout</c> trong thư mục dữ liệu. Không có web.config hoặc không có phần aspNetCore thì thôi.
    /// </summary>
    public static void SetDetailedLog(string webConfig, bool enabled, string logs) {
        if (!File.Exists(webConfig)) return;
        var document = XDocument.Load(webConfig, LoadOptions.PreserveWhitespace);
        var module = document.Descendants("aspNetCore").FirstOrDefault();
        if (module is null) return;
        module.SetAttributeValue("stdoutLogEnabled", enabled ? "true" : "false");
        if (enabled) {
            Directory.CreateDirectory(logs);
            module.SetAttributeValue("stdoutLogFile", Path.Combine(logs, "stdout"));
        }
        var temp = webConfig + ".tmp";
        using (var writer = XmlWriter.Create(temp, new XmlWriterSettings { Encoding = new UTF8Encoding(false) })) {
            document.Save(writer);
        }
        File.Move(temp, webConfig, overwrite: true);
    }

    static void MirrorFolder(string source, string target, HashSet<string>? keep) {
        Directory.CreateDirectory(target);
        // Xóa trước những gì nguồn không còn, kể cả chỗ nguồn là thư mục mà đích là file (hoặc ngược lại).
        foreach (var entry in Directory.EnumerateFileSystemEntries(target).ToList()) {
            var name = Path.GetFileName(entry);
            if (keep?.Contains(name) == true) continue;
            var from = Path.Combine(source, name);
            var isFolder = Directory.Exists(entry);
            if (isFolder ? !Directory.Exists(from) : !File.Exists(from)) DeleteStrict(entry);
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(source)) {
            var name = Path.GetFileName(entry);
            if (keep?.Contains(name) == true) continue;
            var to = Path.Combine(target, name);
            if (Directory.Exists(entry)) MirrorFolder(entry, to, null);
            else CopyFile(entry, to);
        }
    }

    static void CopyFile(string from, string to) {
        // File chỉ đọc ở đích làm File.Copy báo lỗi quyền, nên bỏ cờ đó trước khi chép đè.
        if (File.Exists(to) && File.GetAttributes(to).HasFlag(FileAttributes.ReadOnly))
            File.SetAttributes(to, FileAttributes.Normal);
        File.Copy(from, to, overwrite: true);
    }

    static void DeleteStrict(string path) {
        if (File.Exists(path)) {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        } else if (Directory.Exists(path)) {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(path, recursive: true);
        }
    }
}
