using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// The company a SAP sign-in is bound to: the saved connection (Id, Environment, Host, SchemaName),
/// the company name shown to the user and how it connects ("SERVICE_LAYER", or "CLIENT" for the SAP
/// Business One client open on this machine).
/// </summary>
public sealed record SapLoginCompany(string ConnectionId, string Environment, string Host, string SchemaName, string Name, string Method);

/// <summary>
/// One signed-in SAP user at one company. The password is held protected in memory and only given
/// out by <see cref="Password"/>, so it never travels with the object when it is serialized.
/// </summary>
public sealed class SapLogin
{
    private readonly IDataProtector _protector;
    private readonly string _password;

    internal SapLogin(string id, string userName, string password, SapLoginCompany company, IDataProtector protector)
    {
        _protector = protector;
        Id = id;
        UserName = userName;
        Company = company;
        // An empty password (a client sign-in) stays empty, so Password() can tell it apart.
        _password = password.Length == 0 ? "" : protector.Protect(password);
        Created = DateTime.UtcNow;
        LastSeen = Created;
    }

    /// <summary>Session id carried by the cookie claim; empty for a one-try login that is never stored.</summary>
    public string Id { get; }
    public string UserName { get; }
    public SapLoginCompany Company { get; }
    public DateTime Created { get; }
    /// <summary>Last request made with this session (UTC).</summary>
    public DateTime LastSeen { get; internal set; }
    /// <summary>SAP superuser flag of the user at the company; null until it has been read.</summary>
    public bool? Superuser { get; set; }

    /// <summary>The SAP password typed at sign-in; empty for a sign-in through the open SAP client.</summary>
    public string Password() => _password.Length == 0 ? "" : _protector.Unprotect(_password);
}

/// <summary>The SAP sign-in of the request being served (set per request from the cookie's session claim).</summary>
public static class SapSessionContext
{
    private static readonly AsyncLocal<SapLogin?> Login = new();

    public static SapLogin? Current
    {
        get => Login.Value;
        set => Login.Value = value;
    }
}

/// <summary>
/// Sign-ins to SAP kept in memory, one per browser cookie: the cookie carries only the session id
/// (claim <see cref="ClaimSession"/>), the SAP user, password and company stay here. A session not
/// used for <see cref="SapAuthentication.IdleTimeout"/> is dropped, and all are lost on restart.
/// </summary>
public sealed class SapSessions
{
    /// <summary>Claim type of the session id in the sign-in cookie.</summary>
    public const string ClaimSession = AppAuth.Session;

    private readonly ConcurrentDictionary<string, SapLogin> _sessions = new(StringComparer.Ordinal);
    private readonly IDataProtector _protector;

    public SapSessions(IDataProtectionProvider protection)
    {
        _protector = protection.CreateProtector("SAPAddOns.SapSessions.v1");
    }

    /// <summary>Starts a session for a user who has just signed in to SAP and returns it.</summary>
    public SapLogin Create(string userName, string password, SapLoginCompany company)
    {
        DropIdle();
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var login = new SapLogin(id, userName, password, company, _protector);
        _sessions[id] = login;
        return login;
    }

    /// <summary>
    /// The live session with this id, or null when there is none or it has been idle too long.
    /// Finding it counts as a use.
    /// </summary>
    public SapLogin? Get(string? id)
    {
        if (string.IsNullOrEmpty(id) || !_sessions.TryGetValue(id, out var login)) return null;
        var now = DateTime.UtcNow;
        if (now - login.LastSeen > SapAuthentication.IdleTimeout)
        {
            _sessions.TryRemove(id, out _);
            return null;
        }
        login.LastSeen = now;
        return login;
    }

    /// <summary>Ends the session (sign-out or a new sign-in in the same browser); an unknown id is ignored.</summary>
    public void Remove(string? id)
    {
        if (!string.IsNullOrEmpty(id)) _sessions.TryRemove(id, out _);
    }

    /// <summary>
    /// A login for one call only (testing typed credentials): it is never stored, so no cookie can
    /// point at it.
    /// </summary>
    public SapLogin ForOneTry(string userName, string password, SapLoginCompany company)
        => new("", userName, password, company, _protector);

    /// <summary>Distinct SAP users with a session used within the last <paramref name="within"/>.</summary>
    public int ActiveUsers(TimeSpan within)
    {
        DropIdle();
        var since = DateTime.UtcNow - within;
        return _sessions.Values.Where(s => s.LastSeen >= since)
            .Select(s => s.UserName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    private void DropIdle()
    {
        var limit = DateTime.UtcNow - SapAuthentication.IdleTimeout;
        foreach (var (id, login) in _sessions)
            if (login.LastSeen < limit) _sessions.TryRemove(id, out _);
    }
}
