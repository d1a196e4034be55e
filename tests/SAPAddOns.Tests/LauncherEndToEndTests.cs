/*
 * Runs the built launcher under Mono inside xvfb-run and checks the whole start-to-stop path on
 * Linux. The test polls the data folder for the one-time link and the chosen port, finds the back
 * end among the launcher's child processes by reading /proc, opens the link with one HTTP client
 * and replays it with another, then sends a stop signed with the launcher's key and waits for the
 * back end to end. Small /proc helpers find descendants, read command lines and tell a finished
 * process from a zombie. The finally block always tears down the process tree and the temporary
 * folders, whether the test passed or not.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>Launcher jobs L1-L3 end to end: the real launcher (net48, under Mono and Xvfb) starts the built back end,
/// writes the signed one-time link (--no-browser), and the launcher's signed stop ends the back end.</summary>
public class LauncherEndToEndTests
{
    /// <summary>
    /// The test needs mono, xvfb-run and xauth on PATH and both builds present, and fails with a
    /// hint when any is missing.
    /// </summary>
    [Fact]
    public async Task Launcher_StartsBackEnd_WritesOneTimeLink_AndItsStopEndsIt()
    {
        var root = StandIns.Root;
        var launcherExe = Path.Combine(root, "003_SapAddOnsLauncher", "bin", "Debug", "net48", "SapAddOnsLauncher.exe");
        var apphost = Path.Combine(root, "001_SAPAddOnsWebApp", "bin", "Debug", "net10.0", "SAP-AddOns-WebApp");
        foreach (var tool in new[] { "mono", "xvfb-run", "xauth" })
            if (OnPath(tool) is null)
                Assert.Fail($"'{tool}' is not on PATH: install mono-devel, xvfb and xauth (as .ci/run does) to run the launcher.");
        Assert.True(File.Exists(launcherExe), $"Build the launcher first: dotnet build 003_SapAddOnsLauncher/SapAddOnsLauncher.csproj ({launcherExe}).");
        Assert.True(File.Exists(apphost), $"Build the solution first ({apphost}).");

        // The launcher starts <app>/SAP-AddOns-WebApp.exe: a link to the build output's apphost, which finds its dll beside its target.
        var app = Directory.CreateTempSubdirectory("launcher-app-").FullName;
        // The data folder sits one level down in its own temp folder, so cleanup deletes that
        // parent.
        var data = Path.Combine(Directory.CreateTempSubdirectory("launcher-data-").FullName, "data");
        // The symbolic link keeps the apphost's real location, so it still finds its dll in the
        // build output.
        File.CreateSymbolicLink(Path.Combine(app, "SAP-AddOns-WebApp.exe"), apphost);
        var output = new StringBuilder();
        // Both output streams are collected into one buffer for failure messages; the lock is
        // needed because the two events arrive on different threads.
        using var xvfb = new Process
        {
            StartInfo = new ProcessStartInfo("xvfb-run",
                $"-a mono \"{launcherExe}\" --app \"{app}\" --data \"{data}\" --no-browser")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false },
        };
        xvfb.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        xvfb.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        // Zero means the back end was not found yet, and cleanup skips it.
        var backEnd = 0;
        var started = false;
        try
        {
            started = xvfb.Start();
            xvfb.BeginOutputReadLine();
            xvfb.BeginErrorReadLine();

            // L1 + L2: the link is written once the back end answered /api/auth/me on the chosen port.
            var linkFile = Path.Combine(data, "last-link.txt");
            // Polls every 300 ms for up to 60 s until the link file exists and is non-empty,
            // stopping early if the launcher exits.
            for (var until = DateTime.UtcNow.AddSeconds(60); new FileInfo(linkFile) is not { Exists: true, Length: > 0 } && DateTime.UtcNow < until;)
            {
                if (xvfb.HasExited) break;
                await Task.Delay(300);
            }
            Assert.True(File.Exists(linkFile), "The launcher wrote no last-link.txt within 60 s.\n" + Said(output, data));
            var link = File.ReadAllText(linkFile).Trim();
            // The port is the text after "port=" in launcher.ini, and it must fall in the
            // 5361–5399 range.
            var port = int.Parse(File.ReadAllLines(Path.Combine(data, "launcher.ini")).Single(l => l.StartsWith("port=")).Substring(5));
            Assert.InRange(port, 5361, 5399);
            var address = $"http://localhost:{port}";
            Assert.StartsWith(address + "/mo?t=", link);
            // Exactly one descendant of xvfb-run must be the back end, and it must have been
            // started on the same address.
            backEnd = Descendants(xvfb.Id).Single(p => CommandLine(p).Contains("SAP-AddOns-WebApp.exe"));
            Assert.Contains($"--urls {address}", CommandLine(backEnd));

            // Redirects are not followed so the redirect itself can be checked, and the cookie
            // container keeps the session the link sets.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });
            Assert.False(Json(await browser.GetStringAsync(address + "/api/auth/me")).GetProperty("authenticated").GetBoolean());
            var opened = await browser.GetAsync(link);
            Assert.Equal(HttpStatusCode.Redirect, opened.StatusCode);
            Assert.Equal("/", opened.Headers.Location?.OriginalString);
            Assert.True(Json(await browser.GetStringAsync(address + "/api/auth/me")).GetProperty("authenticated").GetBoolean());
            // A second client without cookies replays the used link: it must be sent to the
            // expired page and get no cookie.
            using var other = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            var replay = await other.GetAsync(link);
            Assert.Equal("/?mo=het-han", replay.Headers.Location?.OriginalString);
            Assert.False(replay.Headers.Contains("Set-Cookie"));

            // L3: the stop the launcher sends (WebAppHost.StopAsync), signed "control" with its key in the data folder.
            var key = Convert.FromBase64String(File.ReadAllText(Path.Combine(data, "launcher.key")).Trim());
            // The signature is HMAC-SHA256 over "control|time|nonce", sent as base64url without
            // padding in the header "time.nonce.signature".
            var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var n = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            var s = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"control|{t}|{n}")))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            using var stop = new HttpRequestMessage(HttpMethod.Post, address + "/api/launcher/stop");
            stop.Headers.Add("X-Launcher-Auth", $"{t}.{n}.{s}");
            var stopped = await other.SendAsync(stop);
            Assert.Equal(HttpStatusCode.OK, stopped.StatusCode);
            Assert.True(Json(await stopped.Content.ReadAsStringAsync()).GetProperty("allowed").GetBoolean());
            // Waits up to 30 s, checking every 300 ms, for the back end to be gone or a zombie.
            for (var until = DateTime.UtcNow.AddSeconds(30); !Gone(backEnd) && DateTime.UtcNow < until;)
                await Task.Delay(300);
            Assert.True(Gone(backEnd), "The back end still runs 30 s after the stop.\n" + Said(output, data));
            // Once the back end has stopped, the port refuses connections and the request throws.
            await Assert.ThrowsAsync<HttpRequestException>(() => other.GetAsync(address + "/api/auth/me"));
        }
        finally
        {
            // The launcher and the back end first, so xvfb-run ends its Xvfb and clears its own files; then whatever is left.
            var left = (started ? Descendants(xvfb.Id) : []).Append(backEnd).Where(p => p > 0).ToList();
            // Xvfb is spared in this first pass so xvfb-run can close it itself.
            foreach (var pid in left.Where(p => !CommandLine(p).StartsWith("Xvfb")))
                Kill(pid);
            // If xvfb-run has not ended within 10 s, its whole tree is killed.
            if (started && !xvfb.WaitForExit(10_000))
                xvfb.Kill(entireProcessTree: true);
            // The second pass kills whatever is left, Xvfb included; Kill ignores processes that
            // are already gone.
            foreach (var pid in left)
                Kill(pid);
            // A folder that cannot be removed is left in place instead of failing the test.
            try { Directory.Delete(app, true); Directory.Delete(Path.GetDirectoryName(data)!, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// The parsed document is not disposed; it only lives for one assertion.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Returns the first PATH directory entry that holds a file with that name, or null.
    /// </summary>
    private static string? OnPath(string tool) => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
        .Select(dir => Path.Combine(dir, tool)).FirstOrDefault(File.Exists);

    /// <summary>What the launcher and the back end said, for a failure message.</summary>
    private static string Said(StringBuilder output, string data)
    {
        // The back end's log is appended when present, so failures show both sides.
        var log = Path.Combine(data, "logs", "Quametec.log");
        lock (output)
            return output + (File.Exists(log) ? File.ReadAllText(log) : "(no back-end log)");
    }

    /// <summary>Every process below <paramref name="root"/>, read from /proc (parent id is the 4th field of stat).</summary>
    private static List<int> Descendants(int root)
    {
        // Maps every numeric /proc entry to its parent id; a process that ends while being read is
        // skipped.
        var parents = new Dictionary<int, int>();
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                // The name in stat is in parentheses and may hold spaces, so the text after the
                // last ")" plus a space is "state ppid ...", and field 1 of it is the parent.
                parents[pid] = int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
            }
            catch (IOException) { }
        }
        var found = new List<int> { root };
        // Breadth-first walk: found grows as children are appended, so grandchildren are reached
        // too.
        for (var i = 0; i < found.Count; i++)
            found.AddRange(parents.Where(p => p.Value == found[i]).Select(p => p.Key));
        // The root itself is dropped from the result.
        return found.Skip(1).ToList();
    }

    private static string CommandLine(int pid)
    {
        // The arguments in cmdline are NUL-separated; they are joined with spaces, and an ended
        // process gives "".
        try { return File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' '); }
        catch (IOException) { return ""; }
    }

    /// <summary>Ended: no such process, or only its exit status is left (zombie).</summary>
    private static bool Gone(int pid)
    {
        // The character after ") " is the state; "Z" means only the exit status is left, and a
        // missing file throws an IOException, which counts as gone.
        try { return File.ReadAllText($"/proc/{pid}/stat") is var stat && stat[(stat.LastIndexOf(')') + 2)] == 'Z'; }
        catch (IOException) { return true; }
    }

    private static void Kill(int pid)
    {
        // A process that already ended or cannot be reached is ignored, so cleanup can call this
        // on any id.
        try { using var process = Process.GetProcessById(pid); process.Kill(); }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
}
