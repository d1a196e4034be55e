using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Quản trị (Setting, license, cập nhật): trên chính máy chạy ứng dụng, hoặc với bản dùng chung (Team)
/// là superuser SAP của công ty đang đăng nhập.
/// </summary>
public static class SapAdmin
{
    /// <summary>
    /// True on this machine, or on a Team licence for a signed-in SAP superuser. The login given
    /// (a sign-in just made) is used, else the request's session.
    /// </summary>
    public static bool Allowed(HttpContext http, LicenseService licence, bool launcher, SapLogin? login = null)
        => AppAuth.OnThisMachine(http, launcher) || licence.Team && (login ?? Current(http))?.Superuser == true;

    /// <summary>What the page needs to show or hide the admin areas.</summary>
    public static object View(HttpContext http, LicenseService licence, bool launcher, SapLogin? login = null)
    {
        var user = login ?? Current(http);
        return new
        {
            allowed = Allowed(http, licence, launcher, user),
            machine = AppAuth.OnThisMachine(http, launcher),
            team = licence.Team,
            superuser = user?.Superuser == true,
        };
    }

    /// <summary>
    /// Reads whether the signed-in user is a SAP superuser of the company, through the read sources
    /// of the company and as that user. When it cannot be read the flag stays unknown (null), which
    /// grants nothing.
    /// </summary>
    public static async Task ReadSuperuserAsync(SapLogin login, SapReadService reads, CancellationToken cancellationToken)
    {
        var target = new UdfSapTargetRow
        {
            Environment = login.Company.Environment,
            HOST = login.Company.Host,
            Name = login.Company.SchemaName,
            ConnectionMethod = login.Company.Method == "CLIENT" ? "DI_API" : "SERVICE_LAYER",
        };
        // The read resolves the Service Layer account from the ambient session, so it runs as the
        // user who has just signed in and the previous value is put back afterwards.
        var previous = SapSessionContext.Current;
        SapSessionContext.Current = login;
        try
        {
            await using var session = reads.Open(target);
            var result = await session.ReadAsync("SapUsers", SapReadArgs.List("codes", [login.UserName]), cancellationToken);
            var row = result.Rows.FirstOrDefault(r => string.Equals(Convert.ToString(r.GetValueOrDefault("UserCode")), login.UserName, StringComparison.OrdinalIgnoreCase));
            login.Superuser = row is not null && Convert.ToString(row.GetValueOrDefault("Superuser")) == "tYES";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            login.Superuser = null;
        }
        finally
        {
            SapSessionContext.Current = previous;
        }
    }

    private static SapLogin? Current(HttpContext http)
        => SapSessionContext.Current
           ?? http.RequestServices.GetService<SapSessions>()?.Get(http.User.FindFirst(SapSessions.ClaimSession)?.Value);
}
