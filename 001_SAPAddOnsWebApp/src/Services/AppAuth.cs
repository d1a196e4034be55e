/*
 * Builds the cookie-authentication principal for a sign-in and shapes the company and sign-in data
 * sent back to the browser. Principal puts a name claim, an optional session claim, company name
 * and level claims when a SAP login is given, and a "1" marker claim for window sign-ins into one
 * identity. Only window sign-ins get a persistent cookie. FromWindow reads that marker back, and
 * OnThisMachine relies on it when running under the launcher. The connection filters pick which
 * stored configurations appear in the sign-in picker.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public static class AppAuth
{
    public const string Session = "sapaddons.session";
    public const string Window = "sapaddons.window";

    /// <summary>
    /// Matches only the exact value "1", which Principal adds only when its window flag is true.
    /// </summary>
    public static bool FromWindow(ClaimsPrincipal user) => user.HasClaim(Window, "1");

    public static ClaimsPrincipal WindowOnly() => Principal(Environment.UserDomainName + "\\" + Environment.UserName, null, true);

    /// <summary>
    /// The session claim takes login.Id. IsPersistent follows the window flag, so other sign-ins
    /// get a non-persistent cookie.
    /// </summary>
    public static Task SignInAsync(HttpContext http, SapLogin login, bool window)
        => http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, Principal(login.UserName, login.Id, window, login), new() { IsPersistent = window });

    public static Task SignInWindowAsync(HttpContext http)
        => http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, WindowOnly(), new() { IsPersistent = true });

    private static ClaimsPrincipal Principal(string name, string? session, bool window, SapLogin? login = null)
    {
        List<Claim> claims = [new Claim(ClaimTypes.Name, name)];
        if (session is not null) claims.Add(new Claim(Session, session));
        // A SAP sign-in also names its company and level (a client sign-in or a Service Layer one).
        if (login is not null) claims.Add(new Claim(SapSignInService.ClaimCompanyName, login.Company.Name));
        // Only a company Method of exactly "CLIENT" gets SapClientSignIn.Level. Any other value,
        // including a Service Layer company, gets LevelControl.
        if (login is not null) claims.Add(new Claim(SapSignInService.ClaimLevel, login.Company.Method == "CLIENT" ? SapClientSignIn.Level : SapSignInService.LevelControl));
        if (window) claims.Add(new Claim(Window, "1"));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme));
    }

    /// <summary>Every Service Layer connection and every SAP Client company — sign-in's picker.</summary>
    public static List<ServiceLayerConfiguration> SignInConnections(DbConfigurationService configurations, bool secrets = false)
        => configurations.GetServiceLayers(secrets).Where(c => c.ConnectionMethod == "SERVICE_LAYER" ? c.Url.Length > 0 : IsClient(c)).ToList();

    /// <summary>
    /// Both tests must pass. A DI API connection with any other login mode is not a client, so
    /// SignInConnections drops it.
    /// </summary>
    public static bool IsClient(ServiceLayerConfiguration connection) => connection.ConnectionMethod == "DI_API" && connection.DiApi.LoginMode == "SAP_CLIENT";

    public static List<ServiceLayerConfiguration> ServiceLayerConnections(DbConfigurationService configurations)
        => configurations.GetServiceLayers().Where(c => c.ConnectionMethod == "SERVICE_LAYER" && c.Url.Length > 0).ToList();

    /// <summary>The admin areas follow the machine: anywhere under the launcher, local only on a plain install.</summary>
    public static bool OnThisMachine(HttpContext http, bool launcher) => launcher ? FromWindow(http.User) : LauncherMode.IsLocalRequest(http);

    /// <summary>How a company connects, as the user reads it.</summary>
    private static string MethodText(string method) => method == "CLIENT" ? "SAP đang mở trên máy này" : "Service Layer";

    public static object CompanyView(ServiceLayerConfiguration connection, Dictionary<(string Enterprise, string Company), string> names)
    {
        string method = IsClient(connection) ? "CLIENT" : "SERVICE_LAYER";
        // The lookup key is lowercased, so the dictionary must be keyed in lowercase. For example,
        // Host "SRV01" with schema "SBODEMO" looks up ("srv01", "sbodemo"), and a miss gives "".
        return new { id = connection.Id, environment = connection.Environment, enterprise = connection.Host, company = connection.SchemaName, name = names.GetValueOrDefault((connection.Host.ToLowerInvariant(), connection.SchemaName.ToLowerInvariant())) ?? "", method, methodName = MethodText(method) };
    }

    public static object CompanyView(SapLoginCompany company)
        => new { id = company.ConnectionId, environment = company.Environment, enterprise = company.Host, company = company.SchemaName, name = company.Name, method = company.Method, methodName = MethodText(company.Method) };

    /// <summary>
    /// The company part comes from the login's own company record, not from the stored
    /// configuration.
    /// </summary>
    public static object SignedIn(SapLogin login, LicenseService licence, object? admin, bool added = false)
        => new { user = login.UserName, company = CompanyView(login.Company), added, license = LicenseEndpoints.View(licence, licence.Status(), false), instance = AppRun.Id, administrator = admin };
}
