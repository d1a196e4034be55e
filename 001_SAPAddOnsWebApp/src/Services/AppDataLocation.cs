using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Where the settings file and the other data (keys, licence, updates, logs) live:
/// <c>Settings:DataDirectory</c> when given (the launcher passes its own folder), otherwise
/// %ProgramData%\SAP AddOns on Windows and the account's local application data elsewhere.
/// </summary>
public static class AppDataLocation
{
    private const string FolderName = "SAP AddOns";
    private const string FileName = "settings.db";

    /// <summary>Full path of the SQLite settings file.</summary>
    public static string SettingsPath(IConfiguration configuration, IHostEnvironment environment)
        => Path.Combine(Folder(configuration, environment), FileName);

    private static string Folder(IConfiguration configuration, IHostEnvironment environment)
    {
        var configured = configuration["Settings:DataDirectory"];
        if (!string.IsNullOrWhiteSpace(configured))
            return Path.GetFullPath(configured.Trim(), environment.ContentRootPath);
        return DefaultFolder();
    }

    private static string DefaultFolder() => Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
        ? Environment.SpecialFolder.CommonApplicationData
        : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), FolderName);

    /// <summary>Data of older versions: the local application data of the account the process runs as.</summary>
    private static string LegacyFolder() => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), FolderName);

    /// <summary>
    /// Copies the data of an older version once, when the process uses the default folder, that
    /// folder holds nothing yet and the old folder holds a settings file. Returns the folder copied
    /// from, or null when nothing was copied. The old folder is left as it is.
    /// </summary>
    public static string? CopyFromLegacy(IConfiguration configuration, IHostEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(configuration["Settings:DataDirectory"])) return null;
        var target = DefaultFolder();
        var legacy = LegacyFolder();
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(legacy), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            return null;
        if (!File.Exists(Path.Combine(legacy, FileName))) return null;
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) return null;
        CopyFolder(legacy, target);
        return legacy;
    }

    private static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: false);
        foreach (var folder in Directory.EnumerateDirectories(source))
            CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
    }

    /// <summary>
    /// Creates the data folder of a shared (IIS) install so that only the account the process runs
    /// as (with the machine's administrators and the system account) can open it: inherited rights
    /// such as Users read/write are removed.
    /// </summary>
    public static void CreateTeamFolder(string folder)
    {
        var directory = Directory.CreateDirectory(folder);
        if (OperatingSystem.IsWindows())
            Restrict(directory);
        else
            File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [SupportedOSPlatform("windows")]
    private static void Restrict(DirectoryInfo directory)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        IdentityReference[] owners =
        [
            WindowsIdentity.GetCurrent().User!,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        ];
        foreach (var owner in owners)
            security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        directory.SetAccessControl(security);
    }
}
