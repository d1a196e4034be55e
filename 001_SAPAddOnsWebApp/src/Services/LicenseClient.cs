/*
 * Calls the license server with a new `HttpClient` per call, built from the proxy settings in
 * `LicenseNetworkSettings`. Each outcome becomes a `LicenseCall`: either the HTTP status with the
 * parsed JSON body, or a failure code such as "no-server", "proxy-address", "proxy-auth", "dns",
 * "tls", "proxy", "connect", "timeout", "server" or "unexpected" with a message. `PostAsync`,
 * `HealthAsync` and `HelloAsync` share `SendAsync`. `DownloadAsync` streams a zip with its own
 * idle timer. Paths are appended directly to `ServerUrl`, which `Normalize` always ends with a
 * slash.
 */
namespace SAP_AddOns_WebApp.Services;

using SAP_AddOns_License;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>Gọi license server và phân biệt lỗi kết nối với lỗi chữ ký; mọi cuộc gọi có thời hạn riêng.</summary>
public sealed class LicenseClient
{
    /// <summary>
    /// Used as the `HttpClient.Timeout` in `Create` and as the header-phase limit in
    /// `DownloadAsync`.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    public LicenseClient(IConfiguration configuration) =>
        DefaultServerUrl = Normalize(configuration["License:ServerUrl"]);

    public string DefaultServerUrl { get; }
    public string? SavedServerUrl { get; set; }
    /// <summary>
    /// Only a null saved URL falls back to the default; an empty saved URL gives "", which
    /// `SendAsync` reports as "no-server".
    /// </summary>
    public string ServerUrl => SavedServerUrl ?? DefaultServerUrl;
    /// <summary>
    /// Authority includes a non-default port. It is empty when `ServerUrl` is not an absolute URI.
    /// </summary>
    public string ServerHost => Uri.TryCreate(ServerUrl, UriKind.Absolute, out var u) ? u.Authority : "";

    /// <summary>
    /// Trims spaces and every trailing slash, then adds one: "  srv/api//  " becomes "srv/api/".
    /// Blank input gives "".
    /// </summary>
    public static string Normalize(string? url) =>
        string.IsNullOrWhiteSpace(url) ? "" : url.Trim().TrimEnd('/') + "/";

    /// <summary>
    /// With `anyJson`, any JSON reply below status 500 counts as a server answer, not only one with
    /// the known keys.
    /// </summary>
    public Task<LicenseCall> PostAsync(string path, object body, LicenseNetworkSettings network, CancellationToken cancellationToken, bool anyJson = false) =>
        SendAsync(client => client.PostAsJsonAsync(ServerUrl + path, body, LicenseJson.Options, cancellationToken),
            health: false, network, cancellationToken, anyJson: anyJson);

    /// <summary>
    /// Tải tệp nhiều MB, không dùng thời hạn chung của <see cref="Timeout"/> (kết
    /// nối chậm vẫn phải kéo được cả gói). Thời hạn ở đây là quãng lặng: quá một
    /// phút không nhận thêm dữ liệu thì hủy, dù vẫn còn đang nhận.
    /// </summary>
    public async Task<LicenseCall> DownloadAsync(string path, object body, LicenseNetworkSettings network, Stream output,
        Action<long, long?> progress, CancellationToken cancellationToken)
    {
        if (ServerUrl.Length == 0) return LicenseCall.Failed("no-server", "License:ServerUrl chưa được đặt.");
        HttpClient client;
        try { client = Create(network); }
        catch (UriFormatException ex) { return LicenseCall.Failed("proxy-address", ex.Message); }
        // Turns off the 20 s total limit so a slow download is not cut short. The idle token below
        // does the timing instead.
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        using (client)
        using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            try
            {
                // The reply headers must arrive within 20 s.
                idle.CancelAfter(Timeout);
                using var request = new HttpRequestMessage(HttpMethod.Post, ServerUrl + path)
                { Content = JsonContent.Create(body, options: LicenseJson.Options) };
                // `ResponseHeadersRead` returns once the headers arrive, so the zip is streamed,
                // not buffered.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token);
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    return LicenseCall.Failed("proxy-auth", "HTTP 407 Proxy Authentication Required");
                // Any reply that is not a zip takes the error path, even one with status 200.
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "application/zip")
                {
                    var text = await response.Content.ReadAsStringAsync(idle.Token);
                    JsonElement? json = null;
                    try { if (text.TrimStart().StartsWith('{')) json = JsonDocument.Parse(text).RootElement.Clone(); }
                    catch (JsonException) { }
                    // A JSON body with "error" goes back with its status for the caller to read.
                    // Other bodies become "server" at status 500 or above, otherwise "unexpected".
                    return json is { } j && j.TryGetProperty("error", out _)
                        ? new LicenseCall((int)response.StatusCode, json, null)
                        : LicenseCall.Failed((int)response.StatusCode >= 500 ? "server" : "unexpected",
                            $"HTTP {(int)response.StatusCode} {Short(text)}");
                }
                // Null when the server sends no Content-Length, so `progress` receives null as the
                // total.
                var total = response.Content.Headers.ContentLength;
                await using var input = await response.Content.ReadAsStreamAsync(idle.Token);
                var buffer = new byte[64 * 1024];
                long got = 0;
                progress(0, total);
                while (true)
                {
                    // Restarts the one-minute timer before every read, so only a gap of one minute
                    // between chunks cancels, not the overall time.
                    idle.CancelAfter(TimeSpan.FromMinutes(1));
                    var read = await input.ReadAsync(buffer, idle.Token);
                    if (read == 0) break;
                    // Writing uses the caller's token, so the idle timer never cancels a write.
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    got += read;
                    progress(got, total);
                }
                // A successful download carries no JSON body.
                return new LicenseCall((int)response.StatusCode, null, null);
            }
            catch (HttpRequestException ex)
            {
                var reason = ex.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "dns",
                    HttpRequestError.SecureConnectionError => "tls",
                    HttpRequestError.ProxyTunnelError => "proxy",
                    _ => "connect",
                };
                // The reason code comes from `HttpRequestError`; the message joins the whole chain
                // of inner exceptions.
                return LicenseCall.Failed(reason, Flatten(ex));
            }
            catch (IOException ex) { return LicenseCall.Failed("connect", Flatten(ex)); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the idle token fired. Cancellation by the caller still
                // propagates.
                return LicenseCall.Failed("timeout", "Không nhận thêm dữ liệu sau 1 phút.");
            }
        }
    }

    public Task<LicenseCall> HealthAsync(LicenseNetworkSettings network, CancellationToken cancellationToken) =>
        SendAsync(client => client.GetAsync(ServerUrl + "api/v1/health", cancellationToken), health: true, network, cancellationToken);

    /// <summary>
    /// Gọi /api/v1/hello tới một địa chỉ server bất kỳ, kể cả khi chưa có địa chỉ đã lưu.
    /// </summary>
    public Task<LicenseCall> HelloAsync(string serverUrl, string nonce, LicenseNetworkSettings network, CancellationToken cancellationToken) =>
        SendAsync(client => client.PostAsJsonAsync(serverUrl + "api/v1/hello", new HelloRequest(nonce), LicenseJson.Options, cancellationToken),
            health: false, network, cancellationToken, anyServer: true);

    private async Task<LicenseCall> SendAsync(Func<HttpClient, Task<HttpResponseMessage>> send, bool health,
        LicenseNetworkSettings network, CancellationToken cancellationToken, bool anyServer = false, bool anyJson = false)
    {
        // `HelloAsync` passes its own URL, so `anyServer` skips the check for a configured
        // address.
        if (!anyServer && ServerUrl.Length == 0) return LicenseCall.Failed("no-server", "License:ServerUrl chưa được đặt.");
        HttpClient client;
        try { client = Create(network); }
        catch (UriFormatException ex) { return LicenseCall.Failed("proxy-address", ex.Message); }
        using (client)
        {
            try
            {
                using var response = await send(client);
                // The body is read before the status is looked at, so error text can go into the
                // message.
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    return LicenseCall.Failed("proxy-auth", "HTTP 407 Proxy Authentication Required");
                JsonElement? json = null;
                // Only text starting with '{' is parsed, and invalid JSON is ignored. `Clone`
                // gives an element that does not depend on the document.
                try
                { if (text.TrimStart().StartsWith('{')) json = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) { }
                // True when the body is a recognised answer: JSON with "error", "license",
                // "released" or "sig", or any JSON below 500 when `anyJson` is set. For example,
                // `anyJson` with status 404 and {"x":1} is returned as an answer, but the same
                // body at 503 becomes "server".
                var error = json is { } j
                    && ((anyJson && (int)response.StatusCode < 500)
                        || j.TryGetProperty("error", out _) || j.TryGetProperty("license", out _) || j.TryGetProperty("released", out _) || j.TryGetProperty("sig", out _));
                // A health check passes only on a success status with a body of exactly "ok" once
                // trimmed.
                if (health)
                    return response.IsSuccessStatusCode && text.Trim() == "ok"
                        ? new LicenseCall((int)response.StatusCode, null, null)
                        : LicenseCall.Failed((int)response.StatusCode >= 500 ? "server" : "unexpected", $"HTTP {(int)response.StatusCode} {Short(text)}");
                if ((int)response.StatusCode >= 500 && !error)
                    return LicenseCall.Failed("server", $"HTTP {(int)response.StatusCode} {Short(text)}");
                if (!error) return LicenseCall.Failed("unexpected", $"HTTP {(int)response.StatusCode} {Short(text)}");
                return new LicenseCall((int)response.StatusCode, json, null);
            }
            catch (HttpRequestException ex)
            {
                // A 407 carried on the exception, for example from the proxy tunnel, also maps to
                // "proxy-auth".
                var reason = ex.StatusCode == HttpStatusCode.ProxyAuthenticationRequired ? "proxy-auth" : ex.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "dns",
                    HttpRequestError.SecureConnectionError => "tls",
                    HttpRequestError.ProxyTunnelError => "proxy",
                    _ => "connect",
                };
                return LicenseCall.Failed(reason, Flatten(ex));
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The caller's token is not cancelled here, so the 20 s `HttpClient.Timeout` ran
                // out.
                return LicenseCall.Failed("timeout", $"Không có trả lời sau {(int)Timeout.TotalSeconds} giây.");
            }
        }
    }

    private static HttpClient Create(LicenseNetworkSettings network)
    {
        // Connecting gets 15 s of the 20 s overall limit.
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
        switch (network.Mode)
        {
            // "none" bypasses all proxies. "custom" uses the given address. Any other mode uses
            // the system proxy with the current Windows credentials.
            case "none":
                handler.UseProxy = false;
                break;
            case "custom":
                handler.UseProxy = true;
                // A malformed address throws `UriFormatException`, which the callers report as
                // "proxy-address".
                handler.Proxy = new WebProxy(new Uri(network.Address.Trim()))
                {
                    // "windows" sends the process credentials and "account" sends the stored user
                    // and password. Any other value sends none.
                    Credentials = network.Auth switch
                    {
                        "windows" => CredentialCache.DefaultCredentials,
                        "account" => new NetworkCredential(network.User, network.Password),
                        _ => null,
                    },
                };
                break;
            default:
                handler.UseProxy = true;
                handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
                break;
        }
        // The handler belongs to the client, and callers dispose of both through `using (client)`.
        return new HttpClient(handler) { Timeout = Timeout };
    }

    private static string Flatten(Exception ex)
    {
        var messages = new List<string>();
        // Repeated messages are dropped, e.g. outer "A", inner "B" gives "A → B".
        for (Exception? item = ex; item is not null; item = item.InnerException) messages.Add(item.Message);
        return string.Join(" → ", messages.Distinct());
    }

    private static string Short(string text)
    {
        var clean = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces. Text over 160 characters is cut and ends with "…".
        return clean.Length <= 160 ? clean : clean[..160] + "…";
    }
}
