namespace SAP_AddOns_WebApp.Services;

using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Chế độ mở bằng cửa sổ Verimport: yêu cầu từ cửa sổ được ký HMAC bằng khóa
/// chung, có thời hạn và mỗi nonce chỉ dùng một lần.
/// </summary>
public sealed class LauncherMode
{
    public const string KeyFile = "launcher.key";
    /// <summary>
    /// Both the peer address and the Host header must be loopback; the Host check turns away
    /// requests that reach loopback under some other name.
    /// </summary>
    public static bool IsLocalRequest(HttpContext context)
    {
        var ip = context.Connection.RemoteIpAddress;
        if (ip is null || !IPAddress.IsLoopback(ip)) return false;
        var h = context.Request.Host.Host;
        return h == "localhost" || h == "127.0.0.1" || h == "[::1]" || h == "::1";
    }

    // Hợp lệ trong một cửa sổ này. Chữ ký gắn thời điểm, nonce chống dùng
    // lại — nên nghe trộm rồi phát lại (replay) không thực hiện được.
    private static readonly TimeSpan Validity = TimeSpan.FromMinutes(2);
    private readonly byte[] _key;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _used = new();

    private LauncherMode(byte[] key, int parentProcessId)
    {
        _key = key;
        ParentProcessId = parentProcessId;
    }

    public int ParentProcessId { get; }

    /// <summary>Bật chế độ bằng cửa sổ Verimport nếu được cấu hình; thiếu khóa thì không khởi động.</summary>
    public static LauncherMode? Create(IConfiguration configuration, string dataDirectory)
    {
        if (!configuration.GetValue<bool>("Launcher:Enabled")) return null;
        var path = Path.Combine(dataDirectory, KeyFile);
        if (!File.Exists(path))
            throw new InvalidOperationException(
                $"Không thấy khóa của cửa sổ Verimport ({path}). Mở Verimport bằng cửa sổ Verimport.");
        var key = Convert.FromBase64String(File.ReadAllText(path).Trim());
        if (key.Length < 32) throw new InvalidOperationException("Khóa của cửa sổ Verimport không hợp lệ.");
        return new LauncherMode(key, configuration.GetValue<int>("Launcher:ParentPid"));
    }

    public bool Verify(string purpose, string time, string nonce, string signature)
    {
        if (!long.TryParse(time, out var unix) || string.IsNullOrEmpty(nonce) || nonce.Length > 64
            || string.IsNullOrEmpty(signature)) return false;
        var now = DateTimeOffset.UtcNow;
        // Duration makes the window symmetric, so a timestamp up to 2 minutes in the future is
        // accepted too, allowing for clock skew.
        if ((now - DateTimeOffset.FromUnixTimeSeconds(unix)).Duration() > Validity) return false;
        var expected = Sign(purpose, time, nonce);
        // The signature is checked before the nonce is recorded, so unsigned requests cannot fill
        // or use up the nonce set.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)))
            return false;
        // Entries are kept for twice the validity, longer than any timestamp could still pass, so
        // pruning never frees a nonce that is still replayable.
        foreach (var key in _used.Where(x => now - x.Value > Validity * 2).Select(x => x.Key).ToList())
            _used.TryRemove(key, out _);
        // TryAdd fails on a repeat, so each purpose and nonce pair is accepted once, even under
        // concurrent requests.
        return _used.TryAdd(purpose + "|" + nonce, now);
    }

    /// <summary>Dạng "{t}.{nonce}.{sig}" — kiểm tra luôn một lần dùng.</summary>
    public bool VerifyHeader(string purpose, string? header)
    {
        var parts = (header ?? "").Split('.');
        return parts.Length == 3 && Verify(purpose, parts[0], parts[1], parts[2]);
    }

    private string Sign(string purpose, string time, string nonce)
    {
        using var hmac = new HMACSHA256(_key);
        // Base64url without padding, so the signature fits in a header or query string and
        // contains no '.' to break VerifyHeader's split.
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{purpose}|{time}|{nonce}")))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
