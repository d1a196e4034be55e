/*
 * Drives the licence, update and DI worker jobs end to end, on a machine where nothing is
 * activated. Some tests run in process through App or Launched and the pipeline's own routes.
 * Others run the built SAP-AddOns-WebApp.dll with dotnet and read a single JSON line from its
 * standard output. SendAsync, Refusal and Notice reduce each answer to a status plus an error or
 * notice kind, so the assertions compare small tuples. Zip builds archives in memory and Snapshot
 * lists a folder for before-and-after comparison.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SAP_AddOns_License;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>Jobs W11 (licence), W12 (update, --cap-nhat) and W13 (--di-worker) on a machine with no
/// licence, and the rules they rest on. No key is made, trusted or installed.</summary>
[Collection("stand-ins")]
public class LicenceUpdateJobTests(StandIns standIns)
{
    /// <summary>
    /// Archive entries are placed under this folder name; an upload without RootFolder/release.json
    /// is reported as missing it.
    /// </summary>
    private const string RootFolder = ReleasePackage.RootFolder;

    /// <summary>
    /// RunAsync starts this file, so the web app must already be built in Debug for net10.0 before
    /// the process tests can run.
    /// </summary>
    private static readonly string WebAppDll =
        Path.Combine(StandIns.Root, "001_SAPAddOnsWebApp", "bin", "Debug", "net10.0", "SAP-AddOns-WebApp.dll");

    [Fact]
    public async Task W11_LicenceRoutes_AnswerForNoLicence_UnderTheLauncherAndAsAPlainProgram()
    {
        // Host "window": started as the launcher starts it (its key in the data folder, Launcher:Enabled, its pid).
        var launched = new Launched(standIns, ("Launcher:ParentPid", Environment.ProcessId.ToString()));
        using (var app = launched.App)
        {
            using var client = launched.Client;
            // Before the signed link is followed, the launched host answers the licence view with
            // 403. The cookie taken from the link's answer then signs every later call.
            var outside = await SendAsync(client, "GET", "/api/license");
            Assert.Equal(403, outside.Status);
            Assert.Contains("từ cửa sổ", outside.Json.GetProperty("message").GetString());
            var cookie = App.CookieOf(await SendAsync(client, "GET", launched.Link()));
            Assert.NotNull(cookie);
            await LicenceRoutesAsync(app, client, cookie, "window");
        }
        // Host "exe": the plain program, asked from this machine.
        using (var app = new App(standIns))
        using (var client = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = false }))
            await LicenceRoutesAsync(app, client, null, "exe");
    }

    /// <summary>The licence routes (public paths, ahead of the licence gate) through the app's own pipeline.</summary>
    private async Task LicenceRoutesAsync(App app, HttpClient client, string? cookie, string host)
    {
        // Local function so every call in the sequence carries the same client and cookie; the
        // cookie is null for the plain program.
        Task<App.Answer> Call(string method, string path, object? body = null) => SendAsync(client, method, path, body, cookie);
        var view = await Call("GET", "/api/license");
        // Both hosts start with no licence. "server" echoes which host answered, "window" or
        // "exe", matching the host argument.
        Assert.Equal((200, "none", host), (view.Status, view.Json.GetProperty("state").GetString(), view.Json.GetProperty("server").GetString()));

        var code = LicenseCode.Generate();
        var compact = code.Replace("-", "");
        // Makes a code one character off: the last character of the compact form is replaced by
        // the first alphabet character that differs from it, then dashes are put back. Parse
        // rejects it, so the route answers 400 "bad_code" before any host rule.
        var typo = LicenseCode.Format(compact[..^1] + LicenseCode.Alphabet.First(c => c != compact[^1]));
        Assert.Equal((400, "bad_code"), Refusal(await Call("POST", "/api/license/activate", new { code = typo })));
        // A well-formed code goes to the licence stand-in (which knows none) under the window; "exe" may not activate.
        var activated = await Call("POST", "/api/license/activate", new { code });
        // Both hosts answer 409, but for different reasons: the plain program stops at the host
        // rule, while the window asks the licence server.
        Assert.Equal((409, host == "exe" ? "wrong_host" : "code_not_found"), Refusal(activated));

        Assert.Equal((409, "wrong_host"), Refusal(await Call("POST", "/api/license/request", new { code })));
        // Text without a licence block is refused as "file_no_block" on both hosts, ahead of the
        // host rule. A well-framed file, as in the next call, gets as far as the host rule or the
        // signer check.
        Assert.Equal((409, "file_no_block"), Refusal(await Call("POST", "/api/license/import", new { text = "không phải file" })));
        var imported = await Call("POST", "/api/license/import", new { text = UntrustedLicenceFile() });
        Assert.Equal((409, host == "exe" ? "wrong_host" : "untrusted"), Refusal(imported));

        // With nothing activated, check answers 409 "not_activated", while deactivate still
        // succeeds and reports the state "none".
        Assert.Equal((409, "not_activated"), Refusal(await Call("POST", "/api/license/check")));
        var deactivated = await Call("POST", "/api/license/deactivate");
        Assert.Equal((200, "none"), (deactivated.Status, deactivated.Json.GetProperty("status").GetProperty("state").GetString()));

        // Network settings: a bad proxy address is refused by field; a proxy account is saved, read back and tried.
        var bad = await Call("PUT", "/api/license/network", new { mode = "custom", address = "proxy:80" });
        // The refusal lists the faulty fields; the first entry names "address".
        Assert.Equal((400, "address"), (bad.Status, bad.Json.GetProperty("fields")[0].GetProperty("key").GetString()));
        // A free loopback port, so nothing listens there and the proxy test below fails at
        // "connect".
        var proxy = $"http://127.0.0.1:{StandIns.FreePort()}";
        Assert.Equal(200, (await Call("PUT", "/api/license/network", new { mode = "custom", address = proxy, auth = "account", user = "px", password = "pw" })).Status);
        var saved = (await Call("GET", "/api/license/network")).Json;
        // The password is not sent back, only haveSecret true. The url stays the fixture's licence
        // address with custom false, because only the proxy was changed.
        Assert.Equal(("custom", proxy, "account", "px", true, standIns.LicenseUrl, false),
            (saved.GetProperty("mode").GetString(), saved.GetProperty("address").GetString(), saved.GetProperty("auth").GetString(),
             saved.GetProperty("user").GetString(), saved.GetProperty("haveSecret").GetBoolean(), saved.GetProperty("url").GetString(),
             saved.GetProperty("custom").GetBoolean()));
        // The blank password of the form falls back to the saved one; the proxy is not there.
        var throughProxy = (await Call("POST", "/api/license/network/test", new { mode = "custom", address = proxy, auth = "account", user = "px" })).Json;
        Assert.Equal((false, "connect"), (throughProxy.GetProperty("ok").GetBoolean(), throughProxy.GetProperty("problem").GetString()));
        Assert.Equal(200, (await Call("PUT", "/api/license/network", new { mode = "none" })).Status);
        // With proxy mode "none" the test reaches the licence server directly and reports ok.
        Assert.True((await Call("POST", "/api/license/network/test", new { mode = "none" })).Json.GetProperty("ok").GetBoolean());

        // The server address: the stand-in at its root gives no signed hello, so it is refused; clearing keeps the default.
        var moved = await Call("POST", "/api/license/server", new { url = $"http://127.0.0.1:{standIns.Port}/" });
        Assert.Equal((409, "not_ours"), Refusal(moved));
        // The message carries the HTTP status the root address answered with.
        Assert.Equal("HTTP 404: không phải câu trả lời của máy chủ license.", moved.Json.GetProperty("message").GetString());
        var cleared = await Call("DELETE", "/api/license/server");
        Assert.Equal((200, standIns.LicenseUrl, false), (cleared.Status, cleared.Json.GetProperty("serverUrl").GetString(), cleared.Json.GetProperty("custom").GetBoolean()));

        // After all these calls, no licence.json exists and LicenseService still reports "none",
        // so none of the refused or empty calls stored a licence.
        Assert.False(File.Exists(Path.Combine(app.DataDirectory, "license", "license.json")));
        Assert.Equal("none", app.Services.GetRequiredService<LicenseService>().Status().Kind);
    }

    [Fact]
    public async Task W12_UpdateRoutes_AnswerWithNothingActivated_AndRefuseAnUnsignedZip()
    {
        using var app = new App(standIns);
        // Resolved from the same app, so NextCheckDelay reflects what the check route did.
        var updates = app.Services.GetRequiredService<UpdateService>();
        var version = await app.CallAsync("GET", "/api/app/version");
        // The route's version must equal what UpdateFiles.Version returns from an empty
        // configuration.
        Assert.Equal((200, UpdateFiles.Version(new ConfigurationBuilder().Build())), (version.Status, version.Json.GetProperty("version").GetString()));

        var view = (await app.CallAsync("GET", "/api/update")).Json;
        Assert.Equal(("dev", "none", true), (view.GetProperty("mode").GetString(), view.GetProperty("online").GetString(), view.GetProperty("canAct").GetBoolean()));
        // No online activation: the check sends nothing and records nothing; the worker looks again in an hour.
        var checkedNow = await app.CallAsync("POST", "/api/update/check");
        // The check answers 200 with a null "at" and writes no trang-thai.json.
        Assert.Equal((200, JsonValueKind.Null), (checkedNow.Status, checkedNow.Json.GetProperty("check").GetProperty("at").ValueKind));
        Assert.False(File.Exists(Path.Combine(app.DataDirectory, "updates", "trang-thai.json")));
        Assert.Equal(TimeSpan.FromHours(1), updates.NextCheckDelay());

        // A body labelled application/zip that is not a zip fails at reading (notice "read"). The
        // real zip below, which has no manifest, fails at the signature step with a detail naming
        // the missing release.json.
        var notZip = await app.CallAsync("POST", "/api/update/zip?name=a.zip", new ByteArrayContent("không phải zip"u8.ToArray())
        { Headers = { ContentType = new MediaTypeHeaderValue("application/zip") } });
        Assert.Equal((400, "read"), Notice(notZip));
        var form = new MultipartFormDataContent { { new ByteArrayContent(Zip((RootFolder + "/a.txt", "a"))), "file", "release-9.9.9.zip" } };
        var unsigned = await app.CallAsync("POST", "/api/update/zip", form);
        Assert.Equal((400, "sig"), Notice(unsigned));
        Assert.Equal("Không có " + RootFolder + "/release.json", unsigned.Json.GetProperty("notice").GetProperty("detail").GetString());

        // With no accepted zip, no offered release and no earlier version, install, download and
        // revert each answer 409 with their own notice kind.
        Assert.Equal((409, "no_zip"), Notice(await app.CallAsync("POST", "/api/update/install")));
        Assert.Equal((409, "no_offer"), Notice(await app.CallAsync("POST", "/api/update/download")));
        Assert.Equal((409, "no_previous"), Notice(await app.CallAsync("POST", "/api/update/revert")));
    }

    [Fact]
    public async Task W12_CapNhatCommands_PrintOneJsonLineAndTheirExitCode()
    {
        // A fresh temp folder holds the zip, its extracted copy and a data folder; the finally
        // block deletes it.
        var dir = Directory.CreateTempSubdirectory("sapaddons-cap-nhat-").FullName;
        try
        {
            // "phien-ban" exits 0 and puts the same version string in "message".
            var (exit, answer) = await CapNhatAsync("phien-ban");
            Assert.Equal((0, true, UpdateFiles.Version(new ConfigurationBuilder().Build())), (exit, answer.GetProperty("ok").GetBoolean(), answer.GetProperty("message").GetString()));

            // The text expected for a package not signed by a known key. kiem-zip on the zip and
            // kiem-goi on its extracted folder must both exit 1 with exactly this message.
            var unsignedText = UpdateText.Package(new PackageCheck(PackageProblem.NotOurs, ""));
            var zip = Path.Combine(dir, "goi.zip");
            File.WriteAllBytes(zip, Zip((RootFolder + "/app/a.txt", "a")));
            (exit, answer) = await CapNhatAsync("kiem-zip", "--zip", zip);
            Assert.Equal((1, false, unsignedText), (exit, answer.GetProperty("ok").GetBoolean(), answer.GetProperty("message").GetString()));
            ZipFile.ExtractToDirectory(zip, Path.Combine(dir, "goi"));
            (exit, answer) = await CapNhatAsync("kiem-goi", "--goi", Path.Combine(dir, "goi"), "--phien-ban", "9.9.9");
            Assert.Equal((1, false, unsignedText), (exit, answer.GetProperty("ok").GetBoolean(), answer.GetProperty("message").GetString()));

            var data = Path.Combine(dir, "data");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "settings.db"), "cài đặt");
            (exit, answer) = await CapNhatAsync("sao-luu", "--data", data, "--phien-ban", "9.9.9");
            Assert.Equal(0, exit);
            var backup = answer.GetProperty("path").GetString()!;
            Assert.StartsWith(Path.Combine(data, "backups", "truoc-9.9.9-"), backup);
            File.WriteAllText(Path.Combine(data, "settings.db"), "bản mới");
            (exit, answer) = await CapNhatAsync("khoi-phuc", "--data", data, "--tu", backup);
            Assert.Equal((0, "cài đặt"), (exit, File.ReadAllText(Path.Combine(data, "settings.db"))));

            // iis-chay runs only from the copy an IIS install keeps in its cap-nhat folder: here it refuses.
            (exit, answer) = await CapNhatAsync("iis-chay");
            // Run without --install, the command exits 1 with the message checked here.
            Assert.Equal((1, "Thiếu --install."), (exit, answer.GetProperty("message").GetString()));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task W13_DiWorker_AnswersItsNonWindowsLine_InTheFormDiHandlerReads()
    {
        // The line SapTransport.DiHandler writes: {connection, method, endpoint, payload}.
        var command = JsonSerializer.Serialize(new
        {
            connection = new ServiceLayerConfiguration { ConnectionMethod = "DI_API", SchemaName = StandIns.Company },
            method = "POST", endpoint = "Login", payload = "{}",
        });
        // The serialized command plus a newline goes to stdin as the one line the worker reads.
        var (exit, output) = await RunAsync(command + "\n", "--di-worker");
        Assert.Equal(0, exit);
        // Exactly one non-empty output line is allowed, parsed as {status, body}.
        using var reply = JsonDocument.Parse(Assert.Single(output.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
        Assert.Equal((500, "DI API requires Windows"),
            (reply.RootElement.GetProperty("status").GetInt32(), reply.RootElement.GetProperty("body").GetString()));
        // Both the worker process and SapTransport.CreateClient in process are expected to give
        // their non-Windows answer for DI_API.
        Assert.Equal("DI API chỉ chạy trên Windows.", Assert.Throws<InvalidOperationException>(() =>
            SapTransport.CreateClient(new ServiceLayerConfiguration { ConnectionMethod = "DI_API" })).Message);
    }

    [Fact]
    public void BackupThenRestore_LeavesTheDataAsItWas_AndLeavesLicenceAndKeysAlone()
    {
        var data = Directory.CreateTempSubdirectory("sapaddons-data-").FullName;
        try
        {
            // The data folder holds a top-level file, a nested template and license/network.dat,
            // so backup, restore and the licence exclusion are all exercised.
            File.WriteAllText(Path.Combine(data, "settings.db"), "cài đặt");
            Directory.CreateDirectory(Path.Combine(data, "templates", "sub"));
            File.WriteAllText(Path.Combine(data, "templates", "sub", "mau.json"), "{}");
            Directory.CreateDirectory(Path.Combine(data, "license"));
            File.WriteAllText(Path.Combine(data, "license", "network.dat"), "cũ");
            var before = Snapshot(data);

            // The backup leaves out the license folder.
            var backup = UpdateFiles.Backup(data, "9.9.9", DateTime.Now);
            Assert.False(Directory.Exists(Path.Combine(backup, "license")));
            // After the backup: one file is changed, one is added, a subfolder is deleted, a
            // folder is added, and the licence file is changed.
            File.WriteAllText(Path.Combine(data, "settings.db"), "bản mới");
            File.WriteAllText(Path.Combine(data, "them.txt"), "bản mới thêm");
            Directory.Delete(Path.Combine(data, "templates", "sub"), true);
            Directory.CreateDirectory(Path.Combine(data, "moi"));
            File.WriteAllText(Path.Combine(data, "license", "network.dat"), "mới");

            // Restore returns everything except license to its earlier state. The comparison skips
            // license, and also backups, because the backup sits inside the data folder and did
            // not exist in the first snapshot.
            UpdateFiles.Restore(backup, data);
            var after = Snapshot(data);
            Assert.Equal(before.Where(f => !f.Path.StartsWith("license")), after.Where(f => !f.Path.StartsWith("license") && !f.Path.StartsWith("backups")));
            // The licence change made after the backup survives, and the folder added after the
            // backup is removed.
            Assert.Equal("mới", File.ReadAllText(Path.Combine(data, "license", "network.dat")));
            Assert.False(Directory.Exists(Path.Combine(data, "moi")));
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public async Task TamperedRelease_UnderTheProgramsOwnKeyId_IsRefusedByTheBackEnd()
    {
        using var app = new App(standIns);
        // A release that names the program's own release key but whose signature is not that key's.
        var files = new Dictionary<string, string> { ["app/a.txt"] = "a" };
        var manifest = new ReleaseManifest
        {
            Version = "99.0.0", Date = "2026-01-01",
            Files = files.Select(f => new ReleaseFile(f.Key, Encoding.UTF8.GetByteCount(f.Value),
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))))).ToList(),
        };
        // The key id is the first production release key and the manifest matches the zip's file,
        // but the signature is 64 random bytes. The key is found and the signature check fails.
        var tampered = new SignedRelease(UpdateKeys.Production.Keys.First(),
            Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(manifest, LicenseJson.Options)),
            Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(64)));
        var zip = Zip((RootFolder + "/app/a.txt", "a"), (RootFolder + "/release.json", ReleaseSigner.ToJson(tampered)));

        var form = new MultipartFormDataContent { { new ByteArrayContent(zip), "file", "release-99.0.0.zip" } };
        var refused = await app.CallAsync("POST", "/api/update/zip", form);
        Assert.Equal((400, "sig"), Notice(refused));
        Assert.Equal("Chữ ký: " + ReleaseVerifyError.BadSignature, refused.Json.GetProperty("notice").GetProperty("detail").GetString());
        // After the refusal no zip is recorded and the updates folder has no entries, so a refused
        // upload leaves nothing behind.
        Assert.Equal(JsonValueKind.Null, (await app.CallAsync("GET", "/api/update")).Json.GetProperty("zip").ValueKind);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(app.DataDirectory, "updates")));
    }

    /// <summary>
    /// Builds the same App.Answer that App.CallAsync returns, so Refusal and Notice work on both.
    /// Only response headers are copied, not content headers.
    /// </summary>
    private static async Task<App.Answer> SendAsync(HttpClient client, string method, string path, object? body = null, string? cookie = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body is not null) request.Content = JsonContent.Create(body);
        if (cookie is not null) request.Headers.Add("Cookie", cookie);
        using var response = await client.SendAsync(request);
        var headers = new HeaderDictionary();
        foreach (var (name, values) in response.Headers) headers[name] = values.ToArray();
        var bytes = await response.Content.ReadAsByteArrayAsync();
        return new App.Answer((int)response.StatusCode, Encoding.UTF8.GetString(bytes), headers, bytes);
    }

    /// <summary>
    /// GetProperty throws KeyNotFoundException when "error" is missing, so a wrongly shaped answer
    /// fails the test.
    /// </summary>
    private static (int, string?) Refusal(App.Answer answer) => (answer.Status, answer.Json.GetProperty("error").GetString());

    /// <summary>
    /// Reads notice.kind; it throws the same way when the notice is missing.
    /// </summary>
    private static (int, string?) Notice(App.Answer answer) => (answer.Status, answer.Json.GetProperty("notice").GetProperty("kind").GetString());

    /// <summary>A licence file in the right frame whose signer this program does not know (no key is made).</summary>
    private static string UntrustedLicenceFile()
    {
        var payload = new LicensePayload { LicenseId = "L-THU", Customer = "Khách thử", ExpiresAt = DateTimeOffset.UtcNow.AddDays(30) };
        // The key id is one no verifier in the program knows, and the signature is random bytes.
        var signed = new SignedLicense("khong-ai-ky",
            Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, LicenseJson.Options)),
            Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(64)));
        // The text is framed for this machine's name, so the file is refused for its signer, not
        // for a wrong machine.
        return LicenseFileText.WriteLicense(signed, payload, Environment.MachineName);
    }

    /// <summary>
    /// leaveOpen keeps the MemoryStream alive after the archive is disposed. The archive must be
    /// disposed before ToArray, since disposing writes the central directory.
    /// </summary>
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write(text);
        return stream.ToArray();
    }

    /// <summary>
    /// Pairs each entry's relative path with its text, with folders given a fixed marker. The
    /// ordinal sort makes the comparison independent of enumeration order.
    /// </summary>
    private static List<(string Path, string Text)> Snapshot(string folder) =>
        Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories)
            .Select(p => (Path.GetRelativePath(folder, p), File.Exists(p) ? File.ReadAllText(p) : "<thư mục>"))
            .OrderBy(f => f.Item1, StringComparer.Ordinal).ToList();

    private static async Task<(int Exit, JsonElement Answer)> CapNhatAsync(params string[] args)
    {
        // Prefixes --cap-nhat and sends empty input. Assert.Single fails unless exactly one
        // non-empty line was printed.
        var (exit, output) = await RunAsync("", ["--cap-nhat", .. args]);
        return (exit, JsonDocument.Parse(Assert.Single(output.Split('\n', StringSplitOptions.RemoveEmptyEntries))).RootElement);
    }

    /// <summary>Starts the built back end as a process (dotnet SAP-AddOns-WebApp.dll ...), input on stdin.</summary>
    private static async Task<(int Exit, string Output)> RunAsync(string input, params string[] args)
    {
        // The working directory is the dll's folder, so the process runs next to its built files.
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(WebAppDll)!,
        };
        start.ArgumentList.Add(WebAppDll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read from the start so a full error pipe cannot block the child while
        // the test waits on stdout.
        var error = process.StandardError.ReadToEndAsync();
        // The child may exit without reading its input; the IOException from writing to its closed
        // pipe is ignored.
        try { await process.StandardInput.WriteAsync(input); process.StandardInput.Close(); }
        catch (IOException) { }
        var output = await process.StandardOutput.ReadToEndAsync();
        // The test waits for exit and for the error read before reading ExitCode.
        await process.WaitForExitAsync();
        await error;
        return (process.ExitCode, output);
    }
}
