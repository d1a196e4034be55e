using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SapAddOnsLauncher
{
    sealed class LaunchPaths
    {
        // The server lives in the "app" folder beside this launcher.
        public const string WebAppExe = "SAP-AddOns-WebApp.exe";
        const string AppDirName = "app";

        // Where the server is. Beside this launcher normally; an unusual
        // layout uses --app instead.
        public string AppFolder { get; private set; } = "";

        // LocalApplicationData\SAP AddOns unless --data moves it.
        public string DataFolder { get; private set; } = "";
        public bool CustomData { get; private set; }
        public string DesktopFolder { get; private set; }
            = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        public bool NoBrowser { get; private set; }

        // The process id given with --sau-cap-nhat after an update.
        public int AfterUpdateOf { get; private set; }

        // True when the launcher runs from an archive that was opened without
        // being extracted first.
        public bool RunFromZip()
        {
            // Lowered once so every check below matches regardless of how the path is cased.
            string folder = LauncherFolder.ToLowerInvariant();
            return folder.Contains("\\appdata\\local\\temp\\") // extracted under %TEMP%
                && (folder.Contains(".zip") || folder.Contains("\\temp1_")
                    || folder.Contains("\\7z") || folder.Contains("\\rar$"));
        }

        // The server's product version without build metadata after "+"; the
        // launcher's own when the server is missing.
        public string Version()
        {
            string path = File.Exists(WebAppPath) ? WebAppPath
                                                  : Process.GetCurrentProcess().MainModule.FileName;
            string full = FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "";
            int plus = full.IndexOf('+');
            // For example "1.4.2+a1b2c3" gives "1.4.2". A "+" at index 0 keeps the whole string
            // rather than returning an empty one.
            return plus > 0 ? full.Substring(0, plus) : full;
        }

        // The recognised options, in the order they were given.
        public string PassThrough() { return string.Join(" ", _given); }

        /// <summary>
        /// BaseDirectory ends with a backslash. It is trimmed so the folder can be combined and
        /// searched as a plain path.
        /// </summary>
        public string LauncherFolder { get; } =
            AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

        public string WebAppPath  { get { return Path.Combine(AppFolder, WebAppExe); } }
        public string KeyPath     { get { return Path.Combine(DataFolder, "launcher.key"); } }
        public string SettingsPath{ get { return Path.Combine(DataFolder, "launcher.ini"); } }
        public string LogPath     { get { return Path.Combine(DataFolder, "logs", "Quametec.log"); } }
        public string ShortcutPath{ get { return Path.Combine(DesktopFolder, "Quametec.lnk"); } }

        readonly List<string> _given = new List<string>();

        /// <summary>
        /// Defaults are set before the loop so any option overrides them. When an option repeats,
        /// the last value wins, but every occurrence stays in PassThrough.
        /// </summary>
        public static LaunchPaths Parse(string[] args)
        {
            var p = new LaunchPaths();
            p.AppFolder = Path.Combine(p.LauncherFolder, AppDirName);
            p.DataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAP AddOns");

            for (int i = 0; i < args.Length; i++)
            {
                // Consumes the following argument, strips its quotes and makes it absolute. It
                // returns "" when the option is the last argument.
                string Next()
                {
                    if (i + 1 >= args.Length) return "";
                    string path = Path.GetFullPath(args[++i].Trim('"'));
                    return path;
                }
                // Unknown arguments are skipped and not passed through. --sau-cap-nhat is never
                // added to _given, so PassThrough never repeats it.
                switch (args[i])
                {
                    case "--app":          p.AppFolder = Next(); p._given.Add("--app \"" + p.AppFolder + "\""); break;
                    case "--data":         p.DataFolder = Next(); p.CustomData = true; p._given.Add("--data \"" + p.DataFolder + "\""); break;
                    case "--desktop":      p.DesktopFolder = Next(); p._given.Add("--desktop \"" + p.DesktopFolder + "\""); break;
                    case "--no-browser":   p.NoBrowser = true; p._given.Add("--no-browser"); break;
                    // A missing or non-numeric value leaves 0. A non-numeric value is still
                    // consumed, so it is not read as an option.
                    case "--sau-cap-nhat": { int n; p.AfterUpdateOf = args.Length > i + 1 && int.TryParse(args[++i], out n) ? n : 0; break; }
                }
            }
            return p;
        }
    }
}
