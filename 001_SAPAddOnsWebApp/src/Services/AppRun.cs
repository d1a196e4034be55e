using System.Security.Cryptography;

namespace SAP_AddOns_WebApp.Services;

// A fresh identifier for each run of the app, changed on every restart.
public static class AppRun
{
    /// <summary>
    /// Six random bytes give 12 lowercase hex characters. The value is never stored, so it changes
    /// on every restart.
    /// </summary>
    public static readonly string Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));
}
