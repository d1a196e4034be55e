using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// The sign-in cookie and the paths the sign-in rules refer to. The cookie holds the user name, the
/// SAP session id and the window mark (see <see cref="AppAuth"/>); the SAP side of a session lives in
/// <see cref="SapSessions"/>.
/// </summary>
public static class SapAuthentication
{
    public const string CookieName = "sapaddons.auth";

    /// <summary>A sign-in unused this long ends: the cookie (sliding) and the SAP session alike.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromHours(8);

    public static readonly PathString LoginPath = "/login";
    /// <summary>Account administration pages and their API.</summary>
    public static readonly PathString AdminPath = "/admin";
    public static readonly PathString AdminApi = "/api/admin";
    /// <summary>Connection settings API (database profiles, SAP connections).</summary>
    public static readonly PathString SettingsPath = "/api/settings";
    public static readonly PathString ServiceLayerSettingsApi = "/api/settings/service-layer";

    /// <summary>Trả cho đăng nhập bằng SAP đang mở khi phiên trên máy này đã thuộc user có quyền cao hơn.</summary>
    public const string Card400Detail = "Máy này đang có phiên đăng nhập SAP với quyền cao hơn SAP đang mở. Đăng nhập bằng user và mật khẩu SAP, hoặc đăng xuất phiên kia trước.";

    // Paths served whatever the licence or update state: the licence and update screens with their
    // API, who-am-I, the launcher hand-over and the static files these pages load.
    private static readonly PathString[] Public =
    [
        "/api/license", "/license", "/api/update", "/update", "/api/app/version", "/api/auth/me",
        "/api/launcher", "/mo",
    ];

    private static readonly string[] StaticFiles = [".css", ".js", ".map", ".png", ".svg", ".ico", ".jpg", ".gif", ".woff", ".woff2", ".ttf"];

    public static bool PublicPath(PathString path)
        => Public.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase) || PageExact(p + ".html", path))
           || StaticFiles.Any(e => (path.Value ?? "").EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The page itself, with or without its ".html" ending, compared without case
    /// ("/settings.html" matches "/settings" and "/Settings.html").
    /// </summary>
    public static bool PageExact(string page, PathString path)
    {
        var value = path.Value ?? "";
        var bare = page.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? page[..^5] : page;
        return string.Equals(value, page, StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, bare, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The route itself, its ".html" page, or anything below it.</summary>
    public static bool Matches(this PathString route, PathString path)
        => path.StartsWithSegments(route, StringComparison.OrdinalIgnoreCase) || PageExact(route.Value + ".html", path);

    /// <summary>
    /// Cookie check on every request: a cookie whose SAP session still lives (or that carries none)
    /// passes. One pointing at a lost session keeps only its window identity when it was issued to the
    /// launcher window; any other is rejected and cleared, so the user signs in again.
    /// </summary>
    public static async Task ValidateAsync(CookieValidatePrincipalContext context, SapSessions sessions)
    {
        var id = context.Principal?.FindFirst(SapSessions.ClaimSession)?.Value;
        if (id == null || sessions.Get(id) != null)
            return;
        if (context.Principal != null && AppAuth.FromWindow(context.Principal))
        {
            context.ReplacePrincipal(AppAuth.WindowOnly());
            context.ShouldRenew = true;
            return;
        }
        context.RejectPrincipal();
        await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    }
}
