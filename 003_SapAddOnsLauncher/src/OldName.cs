using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SapAddOnsLauncher
{
    // The launcher used to be "SAP AddOns.exe" with a desktop icon "SAP AddOns.lnk". The data
    // folder kept its name, so only the old program file and the old icon are left to clear.
    static class OldName
    {
        const string OldExe = "SAP AddOns.exe";
        const string OldLink = "SAP AddOns.lnk";

        public sealed class Result
        {
            // A new desktop icon was made in place of the old one.
            public bool IconMade { get; set; }
            // Why the old program file could not be deleted, or "".
            public string Error { get; set; } = "";
            // The old program's folder when it is not this launcher's folder, or "".
            public string OldFolder { get; set; } = "";
        }

        /// <summary>
        /// Null when nothing of the old name is left. Otherwise the old icon is replaced by one for
        /// this launcher and the old program file is deleted, both beside this launcher and where
        /// the old icon pointed.
        /// </summary>
        public static Result Clean(LaunchPaths paths, string exePath)
        {
            string here = Path.GetDirectoryName(Path.GetFullPath(exePath));
            string link = Path.Combine(paths.DesktopFolder ?? "", OldLink);
            bool hadLink = paths.DesktopFolder != null && File.Exists(link);

            var old = new List<string>();
            string beside = Path.Combine(here, OldExe);
            if (File.Exists(beside) && !Same(beside, exePath))
                old.Add(beside);
            if (hadLink)
            {
                string target = Target(link);
                // Only a target that still carries the old name is the old launcher.
                if (target.Length > 0 && string.Equals(Path.GetFileName(target), OldExe, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(target) && !Same(target, exePath) && !old.Any(o => Same(o, target)))
                    old.Add(target);
            }
            if (!hadLink && old.Count == 0)
                return null;

            var result = new Result();
            if (hadLink)
            {
                if (!File.Exists(paths.ShortcutPath))
                {
                    try
                    {
                        ShellLink.Create(paths.ShortcutPath, exePath, here, "Verimport");
                        result.IconMade = true;
                    }
                    // Without the shell's link object the new icon is left to the "create icon"
                    // link of the window.
                    catch (Exception) { }
                }
                // The old icon goes either way: it points at a file that is deleted below.
                try { File.Delete(link); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
            }
            foreach (string file in old)
            {
                string folder = Path.GetDirectoryName(file);
                bool elsewhere = !string.Equals(folder.TrimEnd('\\', '/'), here.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                try
                {
                    File.Delete(file);
                    if (elsewhere && result.Error.Length == 0)
                        result.OldFolder = folder;
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    result.Error = error.Message;
                    result.OldFolder = elsewhere ? folder : "";
                }
            }
            return result;
        }

        // The old icon's target, or "" when the shell cannot read it.
        static string Target(string link)
        {
            try { return ShellLink.Target(link); }
            catch (Exception) { return ""; }
        }

        static bool Same(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
