/*
 * Runs the web server as a hidden child process bound to localhost on the chosen port, copying its
 * output and error lines into a fresh log file. It polls the server until it answers, then reports
 * the process's exit as an update request (code 75) or a crash, unless StopAsync asked for the
 * exit. Control requests and browser links are signed with an HMAC key kept in the key file, so
 * the constructor reads or creates that key before anything else. StartAsync must run before
 * StopAsync can stop anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SapAddOnsLauncher
{
    sealed class WebAppHost
    {
        public event Action<int> Crashed;
        public event Action UpdateRequested;
        /// <summary>
        /// One client is shared by every request with a 5 second timeout. A timeout surfaces as
        /// TaskCanceledException, which each caller below catches.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        readonly LaunchPaths _paths;
        readonly byte[] _key;
        Process _process;
        StreamWriter _log;
        /// <summary>
        /// The output, error and exit callbacks run on other threads, so every use of _log goes
        /// through this lock.
        /// </summary>
        readonly object _logGate = new object();
        /// <summary>
        /// Set by StopAsync so the exit handler raises neither event for a stop it requested.
        /// </summary>
        bool _stopping;
        public WebAppHost(LaunchPaths paths, int port) { _paths = paths; Port = port; _key = ReadOrCreateKey(paths.KeyPath); }
        public int Port { get; }
        public string Address { get { return "http://localhost:" + Port; } }
        public bool Running { get { return _process != null && !_process.HasExited; } }

        /// <summary>
        /// An existing file's Base64 text is trimmed and decoded with its length unchecked.
        /// Otherwise 32 random bytes are stored as Base64 and returned.
        /// </summary>
        static byte[] ReadOrCreateKey(string path)
        {
            if (File.Exists(path))
                return Convert.FromBase64String(File.ReadAllText(path).Trim());
            var key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            File.WriteAllText(path, Convert.ToBase64String(key));
            return key;
        }

        // Null once the server answers. Otherwise a message saying that it
        // stopped right away or did not answer in time.
        public async Task<string> StartAsync()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_paths.LogPath));
            // Each start overwrites the previous log, written as UTF-8 without a BOM. AutoFlush
            // puts every line on disk as it arrives.
            lock (_logGate) _log = new StreamWriter(_paths.LogPath, false, new UTF8Encoding(false)) { AutoFlush = true };

            // A trailing backslash would escape the closing quote.
            string dataFolder = _paths.DataFolder.EndsWith("\\") ? _paths.DataFolder + "\\" : _paths.DataFolder;
            // Example: a data folder ending in "\" gets a second one, so the argument ends in two
            // backslashes and a quote, which Windows argument parsing reads as one backslash
            // followed by a closing quote.
            var info = new ProcessStartInfo(_paths.WebAppPath)
            {
                // --urls takes precedence over the URLs/PORT variables and over
                // appsettings, so no configuration file is written.
                Arguments = string.Format("--urls {0} --Launcher:Enabled=true --Launcher:ParentPid={1} \"--Settings:DataDirectory={2}\"",
                                          Address, Process.GetCurrentProcess().Id, dataFolder),
                WorkingDirectory = _paths.AppFolder,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // This variable is set only in the child's environment, not in the launcher's.
            info.EnvironmentVariables["ASPNETCORE_ENVIRONMENT"] = "Production";

            // Cleared here so a stop requested for an earlier process does not silence this one's
            // exit.
            _stopping = false;
            // EnableRaisingEvents is needed for Exited to fire at all.
            var process = new Process { StartInfo = info, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) => Log(e.Data);
            process.ErrorDataReceived += (_, e) => Log(e.Data);
            process.Exited += (_, __) =>
            {
                // Exit code 75 asks for an update.
                int exitCode = SafeExitCode(process);
                // The log is closed before the events are raised. Later output lines are dropped
                // because _log is then null.
                CloseLog();
                if (_stopping) return;
                if (exitCode == 75) UpdateRequested?.Invoke();
                else Crashed?.Invoke(exitCode);
            };

            // The asynchronous reads can begin only after Start.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _process = process;

            // Each round checks for an early exit, tries one GET, then waits 300 ms. A GET can
            // take up to 5 seconds, so the last round may end a little after 90 seconds.
            DateTime until = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < until)
            {
                // The exit handler still runs for this exit and, with _stopping false, also raises
                // Crashed or UpdateRequested.
                if (process.HasExited)
                {
                    return string.Format(
                        "Ứng dụng dừng ngay khi chạy (mã {0}).",
                        SafeExitCode(process));
                }
                // A failed status, a refused connection or a timeout all lead to another try after
                // the delay.
                try
                {
                    // HttpResponseMessage is IDisposable.
                    using (HttpResponseMessage response = await Http.GetAsync(Address + "/api/auth/me"))
                    {
                        // A success means the server is up.
                        if (response.IsSuccessStatusCode) return null;
                    }
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) { }
                await Task.Delay(300);
            }
            // The process is not stopped here; it keeps running after this message.
            return "Ứng dụng không trả lời sau 90 giây.";
        }

        // The build actually running, or null if nothing answers as this
        // application — which covers both "nothing on the port" and "something
        // else is".
        public async Task<string> RunningVersionAsync()
        {
            // A failed status, an unreachable port, a timeout or a body that is not valid JSON all
            // give null. A number in "version" is turned into its text.
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(Address + "/api/app/version"))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    var json = new JavaScriptSerializer();
                    Dictionary<string, object> body = json.Deserialize<Dictionary<string, object>>(
                        await response.Content.ReadAsStringAsync());
                    object v;
                    return body != null && body.TryGetValue("version", out v) ? Convert.ToString(v) : null;
                }
            }
            catch (HttpRequestException) { return null; }
            catch (TaskCanceledException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Each call signs a new time and nonce under the "open" purpose, so each link differs. All
        /// three values contain only digits, hex or URL-safe Base64 characters, so they need no
        /// escaping.
        /// </summary>
        public string NewLink()
        {
            var (t, n, s) = Sign("open");
            return Address + "/mo?t=" + t + "&n=" + n + "&s=" + s;
        }

        // What the server reports it is still writing, or null if it cannot
        // be reached.
        public async Task<List<string>> WritingAsync()
        {
            try
            {
                // The request is signed with the "control" purpose. A failed status gives null; a
                // success is parsed by Writing.
                using (HttpRequestMessage request = Control(HttpMethod.Get, "/api/launcher/status"))
                using (HttpResponseMessage response = await Http.SendAsync(request))
                    return response.IsSuccessStatusCode ? Writing(await response.Content.ReadAsStringAsync()) : null;
            }
            catch (HttpRequestException) { return null; }
            catch (TaskCanceledException) { return null; }
        }

        // Empty once the server has stopped or when it was not running. When
        // the server refuses to stop, what it is still writing.
        public async Task<List<string>> StopAsync()
        {
            // A local copy is used so the wait below always concerns the process that was running
            // when the stop began.
            Process process = _process;
            if (process == null || process.HasExited) return new List<string>();
            // A 409 Conflict means the server refused to stop. _stopping is reset so a later exit
            // is reported again, and the process is left running.
            _stopping = true;
            try
            {
                using (HttpRequestMessage request = Control(HttpMethod.Post, "/api/launcher/stop"))
                using (HttpResponseMessage response = await Http.SendAsync(request))
                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        _stopping = false;
                        return Writing(await response.Content.ReadAsStringAsync());
                    }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            // Any other reply, or none, leads here. WaitForExit blocks, so it runs on a worker
            // thread; after 15 seconds the process is killed. InvalidOperationException covers a
            // process that exited in the meantime.
            await Task.Run(() => { if (!process.WaitForExit(15000)) { try { process.Kill(); } catch (InvalidOperationException) { } } });
            return new List<string>();
        }

        // A control request carrying time, nonce and signature in one header.
        HttpRequestMessage Control(HttpMethod method, string path)
        {
            (string t, string n, string s) = Sign("control");
            var request = new HttpRequestMessage(method, Address + path);
            // Header value format: seconds, then a dot, 32 hex characters, another dot, and the
            // signature.
            request.Headers.Add("X-Launcher-Auth", t + "." + n + "." + s);
            return request;
        }

        (string t, string n, string s) Sign(string purpose)
        {
            // Unix time in whole seconds, written as decimal digits.
            string when = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // 16 random bytes become a 32-character lowercase hex nonce.
            var bytes = new byte[16];
            string nonce;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            nonce = string.Concat(bytes.Select(b => b.ToString("x2")));
            string sign;
            // HMAC-SHA256 over "purpose|seconds|nonce". The 32-byte hash is 44 Base64 characters
            // with one "="; trimming it and swapping "+" and "/" gives a 43-character URL-safe
            // signature. Because the purpose is part of the signed text, "open" and "control"
            // signatures over the same time and nonce differ.
            using (var hmac = new HMACSHA256(_key))
                sign = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose + "|" + when + "|" + nonce)))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return (when, nonce, sign);
        }

        /// <summary>
        /// Only a JSON array under "writing" yields items, and null items become "". A missing key
        /// or a non-list value gives an empty list. A string value is also enumerable, so it is
        /// excluded explicitly rather than split into characters.
        /// </summary>
        static List<string> Writing(string json)
        {
            Dictionary<string, object> body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            object writing = null;
            var items = body != null && body.TryGetValue("writing", out writing) ? writing as System.Collections.IEnumerable : null;
            return items == null || writing is string ? new List<string>() : items.Cast<object>().Select(x => x?.ToString() ?? "").ToList();
        }

        /// <summary>
        /// Null marks the end of a stream and is ignored.
        /// </summary>
        void Log(string line) { if (line == null) return; lock (_logGate) if (_log != null) _log.WriteLine(line); }

        /// <summary>
        /// A second call does nothing, because _log is already null.
        /// </summary>
        void CloseLog() { lock (_logGate) { if (_log != null) _log.Dispose(); _log = null; } }

        /// <summary>
        /// Gives -1 when the exit code cannot be read.
        /// </summary>
        static int SafeExitCode(Process process)
        {
            // Reading ExitCode can throw when the process is not available.
            try { return process.ExitCode; }
            catch (InvalidOperationException) { return -1; }
        }
    }
}
