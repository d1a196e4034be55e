/*
 * Keeps the licence files on disk in a license folder under the data directory. The signed licence
 * is stored as plain JSON. Local state, proxy settings, a saved server URL and a pending request
 * are each serialized to JSON and encrypted under one data-protection purpose. Every write goes
 * through WriteAtomic. Every encrypted read goes through ReadProtected, which turns a missing,
 * undecryptable or malformed file into null.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

// What sits in data/license/: the public licence, this app's protected memory and its network settings.
public sealed class LicenseFiles
{
    private readonly IDataProtector _protector;

    public LicenseFiles(string dataDirectory, IDataProtectionProvider protection)
    {
        // Only a protector with this same purpose string can decrypt the .dat files, so changing
        // it makes every existing file read back as null.
        _protector = protection.CreateProtector("SAPAddOns.License.v1");
        Folder = Path.Combine(dataDirectory, "license");
    }

    public string Folder { get; }

    /// <summary>
    /// Unlike the .dat files this one is not encrypted, and ReadLicense hands back the raw text for
    /// the caller to parse.
    /// </summary>
    private string LicensePath => Path.Combine(Folder, "license.json");

    private string StatePath => Path.Combine(Folder, "state.dat");

    private string NetworkPath => Path.Combine(Folder, "network.dat");

    private string ServerPath => Path.Combine(Folder, "server.dat");

    private string PendingPath => Path.Combine(Folder, "request.dat");

    public string? ReadLicense() =>
        File.Exists(LicensePath) ? File.ReadAllText(LicensePath) : null;

    public void WriteLicense(SignedLicense licence) =>
        WriteAtomic(LicensePath, JsonSerializer.Serialize(licence, LicenseJson.Options));

    public LicenseLocalState? ReadState() => ReadProtected<LicenseLocalState>(StatePath);

    public void WriteState(LicenseLocalState state) =>
        WriteAtomic(StatePath, _protector.Protect(JsonSerializer.Serialize(state, LicenseJson.Options)));

    /// <summary>
    /// An absent or unreadable network.dat yields the record's defaults, the system proxy with no
    /// account, rather than null.
    /// </summary>
    public LicenseNetworkSettings ReadNetwork() =>
        ReadProtected<LicenseNetworkSettings>(NetworkPath) ?? new LicenseNetworkSettings();

    public void WriteNetwork(LicenseNetworkSettings settings) =>
        WriteAtomic(NetworkPath, _protector.Protect(JsonSerializer.Serialize(settings, LicenseJson.Options)));

    public string? ReadServer() => ReadProtected<SavedServer>(ServerPath)?.Url;

    public void WriteServer(string url) =>
        WriteAtomic(ServerPath, _protector.Protect(JsonSerializer.Serialize(new SavedServer(url), LicenseJson.Options)));

    public void RemoveServer()
    {
        if (File.Exists(ServerPath))
            File.Delete(ServerPath);
    }

    public LicensePendingRequest? ReadPending() =>
        ReadProtected<LicensePendingRequest>(PendingPath);

    public void WritePending(LicensePendingRequest pending) =>
        WriteAtomic(PendingPath, _protector.Protect(JsonSerializer.Serialize(pending, LicenseJson.Options)));

    public void RemovePending()
    {
        if (File.Exists(PendingPath))
            File.Delete(PendingPath);
    }

    /// <summary>
    /// The licence and its state are deleted together, while the network, server and pending files
    /// stay.
    /// </summary>
    public void RemoveLicense()
    {
        if (File.Exists(LicensePath))
            File.Delete(LicensePath);
        if (File.Exists(StatePath))
            File.Delete(StatePath);
    }

    /// <summary>
    /// Only decryption, JSON and format errors become null; other failures, such as IO errors,
    /// still propagate to the caller.
    /// </summary>
    private T? ReadProtected<T>(string path) where T : class
    {
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(_protector.Unprotect(File.ReadAllText(path)), LicenseJson.Options);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writing a .tmp file and then moving it over the target stops a crash mid-write from leaving
    /// a half-written file. The folder is created first because it may not exist yet.
    /// </summary>
    private void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Folder);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }

    private sealed record SavedServer(string Url);
}
