using System.Security.Cryptography;
using System.Text;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Băm có khoá cho các dấu vết đăng nhập (địa chỉ, trình duyệt, user): cùng một giá trị cho ra cùng một mã
/// trong suốt lần chạy, nên đếm được số lần đăng nhập sai mà không giữ lại chính các giá trị đó.
/// </summary>
public interface IDataProtectionKeys
{
    /// <summary>Mã hex của giá trị, băm HMAC-SHA256 bằng khoá riêng của lần chạy này.</summary>
    string Protect(string value);
}

/// <summary>Khoá ngẫu nhiên tạo lúc khởi động; mất khi dừng, cùng với các lượt đếm trong bộ nhớ.</summary>
public sealed class DataProtectionKeys : IDataProtectionKeys
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public string Protect(string value)
        => Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(value ?? "")));
}
