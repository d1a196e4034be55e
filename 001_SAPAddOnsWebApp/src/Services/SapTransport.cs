/*
 * Carries SAP requests over one of two transports chosen by the connection method: plain HTTP to
 * the Service Layer, or a DI API bridge run as a child copy of this executable and spoken to in
 * one JSON line per command over its standard streams. CreateClient builds either kind of client,
 * and DI clients are recorded so that ShareDiApi can put their handler into an async-local scope
 * that later CreateClient calls for the same company reuse. Each bridge handles one request at a
 * time and holds a per-company lease from its first request until it is disposed and its process
 * has exited. A command that was written but whose outcome was lost marks the bridge broken, so
 * every later request on it is refused before reaching SAP.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public static class SapTransport
{
    /// <summary>
    /// Settable so the host can supply its logger; the default discards everything, including the
    /// DI API timing lines.
    /// </summary>
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>
    /// Replaces the message of any HTTP failure whose inner exception is an
    /// AuthenticationException.
    /// </summary>
    public const string CertificateMessage = "Service Layer dùng chứng chỉ SSL mà máy chạy ứng dụng không tin cậy (thường là chứng chỉ tự ký khi cài SAP). Nếu đúng là máy chủ SAP của công ty: ở Setting → Kết nối công ty SAP, bấm Sửa trên kết nối của công ty này và tích \"Máy chủ dùng chứng chỉ tự ký\", hoặc cài chứng chỉ của Service Layer vào máy chạy ứng dụng.";
    /// <summary>
    /// Maps each DI client to its handler without keeping the client alive, so DiShare.Use can find
    /// the bridge behind a client.
    /// </summary>
    static readonly ConditionalWeakTable<HttpClient, DiHandler> DiClients = new();

    public static HttpClient CreateClient(ServiceLayerConfiguration configuration)
    {
        if (configuration.ConnectionMethod != "DI_API")
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            if (configuration.TrustServerCertificate)
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            return new HttpClient(new CertificateMessageHandler(handler)) { BaseAddress = new Uri(configuration.Url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(5) };
        }
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("DI API chỉ chạy trên Windows.");
        }
        // Reuse happens only inside a DiShare scope whose bridge is still usable and opens the
        // same host and schema; passing false keeps disposal of the new client from closing the
        // shared bridge.
        var shared = Shared.Value?.Handler;
        if (shared is { IsBroken: false } && shared.Company == CompanyOf(configuration))
        {
            // The host is a placeholder; DiHandler reads only the path and query of each request.
            return new HttpClient(shared, false) { BaseAddress = new Uri("http://di-api.local/"), Timeout = TimeSpan.FromMinutes(5) };
        }
        var diHandler = new DiHandler(configuration);
        var client = new HttpClient(diHandler) { BaseAddress = new Uri("http://di-api.local/"), Timeout = TimeSpan.FromMinutes(5) };
        DiClients.AddOrUpdate(client, diHandler);
        return client;
    }

    /// <summary>
    /// Host and schema joined by a NUL and upper-cased, so "sap01" and "SBODemo" give
    /// "SAP01\0SBODEMO", and case differences name the same company.
    /// </summary>
    static string CompanyOf(ServiceLayerConfiguration configuration) => (configuration.Host + "\0" + configuration.SchemaName).ToUpperInvariant();

    /// <summary>
    /// Scopes are nested: the new share remembers the current one and its Dispose restores it, so a
    /// using block around a flow limits the reuse to that flow and its async children.
    /// </summary>
    public static DiShare ShareDiApi(HttpClient client)
    {
        var share = new DiShare(Shared.Value);
        share.Use(client);
        Shared.Value = share;
        return share;
    }

    // One DI API bridge, opening one SAP client, never does two things at once. An import
    // and the background reconciliation both need it, and a second login while one is in
    // flight only confuses SAP Client and the Windows message filtering. Every user reads
    // the same company, so the lock is taken per company, for the whole login-and-command
    // exchange.
    static readonly ConcurrentDictionary<string, SemaphoreSlim> CompanyGates = new();

    // The DI API handler shared by the current flow, so that clients created inside it
    // for the same company reuse one bridge.
    static readonly AsyncLocal<DiShare?> Shared = new();

    /// <summary>
    /// Handle on an async-local scope; disposing it puts back whatever scope was active when it was
    /// created.
    /// </summary>
    public sealed class DiShare : IDisposable
    {
        readonly DiShare? _previous;

        internal DiShare(DiShare? previous)
        {
            _previous = previous;
        }

        internal DiHandler? Handler { get; private set; }
        /// <summary>
        /// A client not created through the DI path leaves Handler null, so CreateClient then
        /// builds a new bridge.
        /// </summary>
        public void Use(HttpClient client) => Handler = DiClients.TryGetValue(client, out var handler) ? handler : null;
        public void Dispose() => Shared.Value = _previous;
    }

    // Thrown when a command is refused before reaching SAP, because an earlier command on
    // the same bridge ended without a known outcome.
    public sealed class RequestNotSentException(string message) : InvalidOperationException(message);

    /// <summary>
    /// Wraps every Service Layer handler so certificate failures surface with CertificateMessage,
    /// keeping the original exception as the inner one.
    /// </summary>
    sealed class CertificateMessageHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException exception) when (exception.InnerException is AuthenticationException)
            {
                throw new HttpRequestException(CertificateMessage, exception);
            }
        }
    }

    /// <summary>
    /// One instance owns at most one worker process at a time; requests are serialized by _gate,
    /// and the company lease in _companyGate is taken on the first request and returned only after
    /// the worker exits.
    /// </summary>
    internal sealed class DiHandler : HttpMessageHandler
    {
        /// <summary>
        /// Sent as "connection" with every command, so the worker receives the full settings each
        /// time.
        /// </summary>
        ServiceLayerConfiguration configuration;
        Process? _process;
        readonly SemaphoreSlim _gate;
        /// <summary>
        /// Shared by every handler of the same company through CompanyGates, so a second bridge's
        /// first request waits until the first bridge has closed.
        /// </summary>
        readonly SemaphoreSlim _companyGate;
        public DiHandler(ServiceLayerConfiguration configuration)
        {
            this.configuration = configuration;
            _gate = new SemaphoreSlim(1, 1);
            _companyGate = CompanyGates.GetOrAdd(CompanyOf(this.configuration), _ => new SemaphoreSlim(1, 1));
            Company = CompanyOf(this.configuration);
        }

        internal string Company { get; }

        /// <summary>
        /// True while this handler holds the company lease; cleared before each release so the
        /// lease is returned once.
        /// </summary>
        bool _ownsLease;

        /// <summary>
        /// Set once a command has been written and then failed; it is never cleared, so the handler
        /// refuses all later requests.
        /// </summary>
        bool _broken;
        internal bool IsBroken => _broken;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken);
            var commandWritten = false;
            var watch = Stopwatch.StartNew();
            long waited = 0;
            var first = false;
            try
            {
                if (_broken)
                {
                    throw new RequestNotSentException("Chưa gửi thao tác này tới SAP: DI API bridge đã ngừng nhận lệnh vì thao tác trước chưa xác định được kết quả. Kiểm tra SAP rồi import lại các dòng chưa gửi.");
                }
                // The lease is taken before the worker starts; waited records how long that took
                // for the timing log.
                if (_process == null)
                {
                    await _companyGate.WaitAsync(cancellationToken);
                    waited = watch.ElapsedMilliseconds;
                    first = true;
                    _ownsLease = true;
                    var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WorkingDirectory = AppContext.BaseDirectory
                    };
                    // When running under the dotnet host, ProcessPath is the host itself, so the
                    // application assembly has to be passed as the first argument.
                    if (Path.GetFileNameWithoutExtension(Environment.ProcessPath)!.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                    {
                        startInfo.ArgumentList.Add(typeof(SapTransport).Assembly.Location);
                    }
                    startInfo.ArgumentList.Add("--di-worker");
                    _process = Process.Start(startInfo) ?? throw new InvalidOperationException("Không khởi động được DI API bridge.");
                    // Reads standard error in the background so the worker cannot stall on a full
                    // error pipe.
                    _process.StandardError.ReadToEndAsync();
                }
                var payload = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
                var command = new
                {
                    connection = configuration,
                    method = request.Method.Method,
                    endpoint = request.RequestUri!.PathAndQuery.TrimStart('/'),
                    payload,
                };
                var line = JsonSerializer.Serialize(command);
                // Set before the write, so a write that fails partway also counts as sent and
                // marks the bridge broken.
                commandWritten = true;
                await _process.StandardInput.WriteLineAsync(line.AsMemory(), cancellationToken);
                await _process.StandardInput.FlushAsync(cancellationToken);
                var stage = "Khởi động DI API bridge";
                // Only a timed-out Login kills the worker; other commands may already have changed
                // SAP, so their timeout reports an unknown outcome instead.
                var loginOnly = request.RequestUri!.AbsolutePath.Trim('/') == "Login";
                string? responseLine;
                try
                {
                    // The worker sends zero or more {"progress": ...} lines before its reply; each
                    // updates the stage named in a timeout message, and the first line without
                    // "progress" is taken as the reply.
                    while ((responseLine = await _process.StandardOutput.ReadLineAsync(cancellationToken)) != null)
                    {
                        using var progress = JsonDocument.Parse(responseLine);
                        if (progress.RootElement.TryGetProperty("progress", out var note))
                        {
                            stage = note.GetString() ?? stage;
                            continue;
                        }
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    if (loginOnly)
                    {
                        try { _process.Kill(entireProcessTree: true); } catch { }
                        throw new InvalidOperationException("Hết thời gian kết nối DI API tại bước: " + stage + ". Chưa thực hiện import. Kiểm tra SAP Client và webapp chạy cùng phiên Windows, cùng mức quyền; kiểm tra thông báo đang chờ trong SAP Client.");
                    }
                    throw new InvalidOperationException("DI API chưa trả kết quả. Trạng thái thao tác có thể chưa xác định; kiểm tra SAP trước khi import lại.");
                }
                // A null line means the worker's output ended before it replied.
                if (responseLine == null)
                {
                    throw new InvalidOperationException("DI API bridge đã dừng. Kiểm tra SAP trước khi thực hiện lại thao tác ghi.");
                }
                using var response = JsonDocument.Parse(responseLine);
                LogCommand(request, payload, response.RootElement, watch.ElapsedMilliseconds, waited, first);

                // The reply must hold an integer "status" and a "body"; contentType defaults to
                // JSON when absent.
                var reply = new HttpResponseMessage((HttpStatusCode)response.RootElement.GetProperty("status").GetInt32());
                reply.Content = new StringContent(
                    response.RootElement.GetProperty("body").GetString() ?? "",
                    Encoding.UTF8,
                    response.RootElement.TryGetProperty("contentType", out var type) ? type.GetString() : "application/json");
                return reply;
            }
            catch
            {
                // A company the login never started holds no connection, so its lease goes
                // straight back; one that did connect keeps it until the bridge closes.
                if (_process == null && _ownsLease)
                {
                    _ownsLease = false;
                    _companyGate.Release();
                }
                if (commandWritten)
                {
                    _broken = true;
                }
                throw;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Swallows every failure so that logging never changes the result of a request.
        /// </summary>
        void LogCommand(HttpRequestMessage request, string payload, JsonElement reply, long elapsed, long waited, bool first)
        {
            try { WriteLog(request, payload, reply, elapsed, waited, first); }
            catch { }
        }

        void WriteLog(HttpRequestMessage request, string payload, JsonElement reply, long elapsed, long waited, bool first)
        {
            // The worker reports where its time went; missing figures read as zero.
            long Part(string name) => reply.TryGetProperty("timing", out var timing) && timing.TryGetProperty(name, out var part) ? part.GetInt64() : 0;
            if (!Logger.IsEnabled(LogLevel.Information))
            {
                return;
            }
            var endpoint = request.RequestUri!.AbsolutePath.Trim('/');
            // SELECT carries the SQL in the body; the statement names what is being
            // read, and the rows and bytes in the line say whether it is the bottleneck.
            if (endpoint == "SqlRead")
            {
                try
                {
                    using var query = JsonDocument.Parse(payload);
                    // Appends the SQL, giving "SqlRead:<query>"; a payload that does not parse
                    // leaves the plain endpoint.
                    endpoint = $"{endpoint}:{query.RootElement.GetProperty("query").GetString()}";
                }
                catch { }
            }
            var total = Part("total");
            var bodyLength = reply.TryGetProperty("body", out var body) ? body.GetString()?.Length ?? 0 : 0;
            // Bridge start is counted only on the first request: elapsed 9000, waited 2000, worker
            // total 5000 gives 2000 ms. Other is total less connect, query and read: 5000 − 3000 −
            // 1200 − 500 = 300, never below zero.
            Logger.LogInformation(
                "DI API {Method} {Endpoint} for {Company}: HTTP {Status} in {Elapsed} ms (waited {Waited} ms for the company's bridge, bridge start {Start} ms, login {Login} ms, {Queries} queries {Query} ms, reading {Rows} rows / {Cells} cells {Read} ms, other {Other} ms, {Bytes} characters)",
                request.Method.Method, endpoint, configuration.SchemaName, reply.GetProperty("status").GetInt32(), elapsed, waited, first ? Math.Max(0, elapsed - waited - total) : 0,
                Part("connect"), Part("queries"), Part("query"), Part("rows"), Part("cells"), Part("read"),
                Math.Max(0, total - Part("connect") - Part("query") - Part("read")), bodyLength);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _process != null)
            {
                // Closing standard input ends the stream of commands the worker reads.
                try { _process.StandardInput.Close(); }
                catch { }
                var process = _process;
                // The lease flag is copied and cleared here so the background release below
                // happens once and the else branch cannot release it again.
                var ownsLease = _ownsLease;
                _ownsLease = false;
                // Draining the worker's output keeps it from blocking on a full pipe while it
                // shuts down.
                try { process.StandardOutput.ReadToEndAsync(); }
                catch { }
                var closing = Stopwatch.StartNew();
                var company = configuration.SchemaName;
                // Waits off the caller's thread, so Dispose returns at once while the lease stays
                // held until the process has exited.
                Task.Run(() =>
                {
                    try
                    {
                        process.WaitForExit();
                    }
                    finally
                    {
                        process.Dispose();
                        // The SAP connection closes with the bridge, and only then may
                        // the company's next connection start.
                        if (ownsLease)
                        {
                            _companyGate.Release();
                        }
                        Logger.LogInformation("DI API bridge for {Company} closed in {Elapsed} ms; the next DI API connection of the company could start", company, closing.ElapsedMilliseconds);
                    }
                });
                _process = null;
            }
            else if (disposing && _ownsLease)
            {
                _ownsLease = false;
                _companyGate.Release();
            }
            base.Dispose(disposing);
        }
    }
}
