using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SapAddOnsLauncher
{
    /// <summary>
    /// Installs an update that the web app has staged, once it has exited with code 75. The web app
    /// writes the request to updates\yeu-cau.json in the data folder (the package already unzipped
    /// and checked in updates\&lt;version&gt;) and reads the outcome back from updates\ket-qua.json.
    /// The running program folder "app" is kept beside it as "app-&lt;old version&gt;", which is
    /// where the web app looks for the version to revert to. The launcher's own files (the top
    /// level of the package) are kept in "app-&lt;old version&gt;-launcher". Backing up, restoring and
    /// checking the package are left to the web app's own update tool (--cap-nhat).
    /// </summary>
    sealed class PersonalUpdate
    {
        const string RequestFile = "yeu-cau.json";
        const string ResultFile = "ket-qua.json";
        const string OpenedFile = "da-mo.txt";
        const string PackageRoot = "Verimport";

        readonly LaunchPaths _paths;
        readonly object _logGate = new object();
        Request _taken;

        public PersonalUpdate(LaunchPaths paths) { _paths = paths; }

        public string LogPath { get { return Path.Combine(_paths.DataFolder, "logs", "cap-nhat.log"); } }

        public sealed class Request
        {
            public Request(string kind, string version, string from, string zip, string folder, string restore)
            {
                Kind = kind;
                Version = version;
                From = from;
                Zip = zip;
                Folder = folder;
                Restore = restore;
            }

            // "update" or "revert".
            public string Kind { get; }
            // The version to install.
            public string Version { get; }
            // The version that was running.
            public string From { get; }
            // The downloaded zip's file name in the updates folder, "" for a revert.
            public string Zip { get; }
            // The unzipped, checked package, "" for a revert.
            public string Folder { get; }
            // For a revert, the data backup taken before the update away from that version, or "".
            public string Restore { get; }
        }

        /// <summary>
        /// The request the web app left, or null when there is none that can be read. The file is
        /// deleted before the request is acted on, so it is never carried out twice.
        /// </summary>
        public Request TakeRequest()
        {
            string path = Path.Combine(UpdatesFolder(_paths), RequestFile);
            if (!File.Exists(path))
            {
                Log("Không thấy yêu cầu cập nhật " + path + ".");
                return null;
            }
            Dictionary<string, object> body = ReadJson(path);
            TryDelete(path);
            string kind = Text(body, "kind");
            if (body == null || (kind != "update" && kind != "revert") || Text(body, "version").Length == 0)
            {
                Log("Yêu cầu cập nhật không đọc được.");
                return null;
            }
            _taken = new Request(kind, Text(body, "version"), Text(body, "from"), Text(body, "zip"),
                                 Text(body, "folder"), Text(body, "restore"));
            return _taken;
        }

        // Null when the staged package is there, complete and signed for this version.
        public string Check(Request request)
        {
            if (request.Folder.Length == 0 || !Directory.Exists(request.Folder))
                return "Không thấy bản " + request.Version + " đã tải về (" + request.Folder + ").";
            if (!File.Exists(Path.Combine(Package(request), "app", LaunchPaths.WebAppExe)))
                return "Gói cập nhật " + request.Version + " không có thư mục app.";
            // The signature is checked by the version still installed, with the key it trusts.
            var (ok, message, _) = Tool("kiem-goi --goi " + Quote(request.Folder) + " --phien-ban " + Quote(request.Version));
            if (!ok)
                return "Gói cập nhật " + request.Version + " không dùng được: " + message;
            Log("Gói " + request.Version + ": " + message);
            return null;
        }

        // The data backup taken before anything changes: its folder, or the error.
        public (string Folder, string Error) Backup(Request request)
        {
            var (ok, message, folder) = Tool("sao-luu --data " + Quote(_paths.DataFolder) + " --phien-ban " + Quote(request.Version));
            if (!ok || string.IsNullOrEmpty(folder))
                return (null, message);
            Log("Đã sao lưu dữ liệu cài đặt vào " + folder + ".");
            return (folder, null);
        }

        // Puts a data backup back; null once done, otherwise the error.
        public string Restore(string backup)
        {
            var (ok, message, _) = Tool("khoi-phuc --data " + Quote(_paths.DataFolder) + " --tu " + Quote(backup));
            Log(ok ? "Đã khôi phục dữ liệu cài đặt từ " + backup + "." : "Không khôi phục được dữ liệu từ " + backup + ": " + message);
            return ok ? null : message;
        }

        /// <summary>
        /// Keeps the running "app" folder as app-&lt;From&gt; and puts the new one in its place: a copy of
        /// the package's app folder, or for a revert the kept app-&lt;Version&gt;. Null once done;
        /// after an error whatever was changed is put back.
        /// </summary>
        public string Swap(Request request)
        {
            bool revert = request.Kind == "revert";
            string incoming = revert ? Kept(request.Version) : Path.Combine(Package(request), "app");
            if (!File.Exists(Path.Combine(incoming, LaunchPaths.WebAppExe)))
                return revert ? "Máy này không còn giữ bản " + request.Version + " để quay về."
                              : "Gói cập nhật " + request.Version + " không có thư mục app.";
            string busy = WaitAppFree(TimeSpan.FromSeconds(30));
            if (busy != null)
                return busy;
            string outgoing = Kept(request.From);
            bool moved = false;
            try
            {
                // What an earlier attempt left under the same names goes first.
                RemoveFolder(outgoing);
                RemoveFolder(KeptLauncher(request.From));
                if (File.Exists(Journal(request.From)))
                    File.Delete(Journal(request.From));
                Directory.Move(_paths.AppFolder, outgoing);
                moved = true;
                if (revert)
                    Directory.Move(incoming, _paths.AppFolder);
                else
                    CopyFolder(incoming, _paths.AppFolder);
                PlaceLauncherFiles(request);
                Log("Đã thay chương trình: " + request.From + " giữ ở " + outgoing + ", " + request.Version + " ở " + _paths.AppFolder + ".");
                return null;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Log("Không thay được chương trình: " + error.Message);
                if (moved)
                    Undo(request);
                return "Không thay được chương trình: " + error.Message;
            }
        }

        /// <summary>
        /// Undoes Swap: the launcher's own files and app-&lt;From&gt; go back in place. The folder
        /// that was put in is deleted, or for a revert kept again as app-&lt;Version&gt;.
        /// </summary>
        public void Undo(Request request)
        {
            string outgoing = Kept(request.From);
            try
            {
                PutBackLauncherFiles(request.From);
                if (Directory.Exists(outgoing))
                {
                    if (Directory.Exists(_paths.AppFolder))
                    {
                        if (request.Kind == "revert" && !Directory.Exists(Kept(request.Version)))
                            Directory.Move(_paths.AppFolder, Kept(request.Version));
                        else
                            RemoveFolder(_paths.AppFolder);
                    }
                    Directory.Move(outgoing, _paths.AppFolder);
                }
                Log("Đã đặt lại bản " + request.From + ".");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Log("Không đặt lại được bản " + request.From + ": " + error.Message);
            }
        }

        /// <summary>
        /// Writes the outcome where the web app reads it (updates\ket-qua.json), in the shape of
        /// its update result; an entry without a value is left out.
        /// </summary>
        public void WriteResult(Request request, bool ok, bool rolledBack, string message, string backup, string detail)
        {
            var result = new Dictionary<string, object>
            {
                ["kind"] = request.Kind,
                ["ok"] = ok,
                ["rolledBack"] = rolledBack,
                ["from"] = request.From,
                ["to"] = request.Version,
                ["at"] = DateTimeOffset.Now.ToString("o"),
                ["message"] = message ?? "",
            };
            if (detail != null)
                result["detail"] = detail;
            if (backup != null)
                result["backup"] = backup;
            try { WriteText(Path.Combine(UpdatesFolder(_paths), ResultFile), new JavaScriptSerializer().Serialize(result)); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Log("Không ghi được kết quả cập nhật: " + error.Message);
            }
        }

        /// <summary>
        /// Starts the launcher now in place with --sau-cap-nhat and this process's id, and the
        /// options this one was given. Throws Win32Exception when it cannot be started.
        /// </summary>
        public Process StartNewWindow()
        {
            TryDelete(Path.Combine(UpdatesFolder(_paths), OpenedFile));
            string exe = NewLauncher();
            var info = new ProcessStartInfo(exe, ("--sau-cap-nhat " + Process.GetCurrentProcess().Id + " " + _paths.PassThrough()).Trim())
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            Log("Mở cửa sổ mới: " + exe + " " + info.Arguments);
            Process window = Process.Start(info);
            if (window == null)
                throw new InvalidOperationException("Không mở được " + exe + ".");
            return window;
        }

        /// <summary>
        /// True once the new window reports (WriteOpened) that it runs this version. False when it
        /// reports another one, when it ends first, or when the time runs out.
        /// </summary>
        public bool WaitOpened(Process window, string version, TimeSpan timeout)
        {
            string path = Path.Combine(UpdatesFolder(_paths), OpenedFile);
            DateTime until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                string opened = ReadOpened(path);
                if (opened != null)
                {
                    if (opened == version)
                        return true;
                    Log("Cửa sổ mới báo đang chạy bản " + opened + ", không phải " + version + ".");
                    return false;
                }
                if (HasExited(window))
                {
                    Log("Cửa sổ mới đã thoát trước khi trả lời.");
                    return false;
                }
                Thread.Sleep(500);
            }
            Log("Cửa sổ mới không trả lời sau " + (int)timeout.TotalSeconds + " giây.");
            return false;
        }

        // Ends the new window and waits until its web app has let go of the program files.
        public void EndNewWindow(Process window)
        {
            try
            {
                if (!window.HasExited)
                {
                    window.Kill();
                    window.WaitForExit(10000);
                }
            }
            catch (Exception error) when (error is InvalidOperationException || error is Win32Exception)
            {
                Log("Không đóng được cửa sổ mới: " + error.Message);
            }
            // The web app watches its launcher and stops on its own when it is gone.
            string busy = WaitAppFree(TimeSpan.FromSeconds(30));
            if (busy != null)
                Log(busy);
        }

        // After success: the staged package is no longer needed.
        public void Cleanup(Request request)
        {
            string updates = UpdatesFolder(_paths);
            if (request.Kind == "revert")
            {
                TryRemoveFolder(KeptLauncher(request.Version));
                TryDelete(Journal(request.Version));
            }
            else
            {
                TryRemoveFolder(request.Folder);
                // Only a bare file name is taken from the request, so nothing outside the updates
                // folder is deleted.
                if (request.Zip.Length > 0 && Path.GetFileName(request.Zip) == request.Zip)
                    TryDelete(Path.Combine(updates, request.Zip));
            }
            Log("Đã dọn gói " + request.Version + ".");
        }

        public void Log(string text)
        {
            lock (_logGate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine,
                                       new UTF8Encoding(false));
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Debug.WriteLine(error.Message); }
            }
        }

        /// <summary>
        /// Written by the new window once its web app answers: the version it runs. The old window
        /// waits for it in WaitOpened.
        /// </summary>
        public static void WriteOpened(LaunchPaths paths, string version)
        {
            try { WriteText(Path.Combine(UpdatesFolder(paths), OpenedFile), version); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Debug.WriteLine(error.Message); }
        }

        /// <summary>
        /// Run by the new window once the old one has ended: removes the kept program folders that
        /// are no longer needed. After a successful update the one it came from stays, so the web
        /// app can offer to go back to it.
        /// </summary>
        public static void RemoveOld(LaunchPaths paths)
        {
            string program = ProgramFolder(paths);
            Dictionary<string, object> result = ReadJson(Path.Combine(UpdatesFolder(paths), ResultFile));
            string keep = result != null && Text(result, "kind") == "update" && Flag(result, "ok") && Text(result, "from").Length > 0
                ? "app-" + Text(result, "from") : null;
            try
            {
                foreach (string folder in Directory.GetDirectories(program, "app-*"))
                {
                    string name = Path.GetFileName(folder);
                    if (keep != null && (name.Equals(keep, StringComparison.OrdinalIgnoreCase)
                                         || name.Equals(keep + "-launcher", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // Only folders this class makes: a kept program, or kept launcher files.
                    if (File.Exists(Path.Combine(folder, LaunchPaths.WebAppExe)) || name.EndsWith("-launcher", StringComparison.OrdinalIgnoreCase))
                        Directory.Delete(folder, true);
                }
                foreach (string journal in Directory.GetFiles(program, "app-*-launcher.txt"))
                    if (keep == null || !Path.GetFileName(journal).Equals(keep + "-launcher.txt", StringComparison.OrdinalIgnoreCase))
                        File.Delete(journal);
                string opened = Path.Combine(UpdatesFolder(paths), OpenedFile);
                if (File.Exists(opened))
                    File.Delete(opened);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                new PersonalUpdate(paths).Log("Chưa xóa được bản cũ: " + error.Message);
            }
        }

        // ---- files ----------------------------------------------------------

        static string UpdatesFolder(LaunchPaths paths) { return Path.Combine(paths.DataFolder, "updates"); }

        // The folder that holds "app": the launcher's folder unless --app moved it.
        static string ProgramFolder(LaunchPaths paths)
        {
            return Path.GetDirectoryName(paths.AppFolder.TrimEnd('\\', '/'));
        }

        string Kept(string version) { return Path.Combine(ProgramFolder(_paths), "app-" + version); }

        // The launcher's own files of that version, kept while another version runs.
        string KeptLauncher(string version) { return Kept(version) + "-launcher"; }

        // The launcher files that version's successor added and that it did not have.
        string Journal(string version) { return Kept(version) + "-launcher.txt"; }

        string Package(Request request) { return Path.Combine(request.Folder, PackageRoot); }

        // The launcher's own files that the version being installed brings.
        string[] LauncherSources(Request request)
        {
            if (request.Kind == "revert")
                return Directory.Exists(KeptLauncher(request.Version)) ? Directory.GetFiles(KeptLauncher(request.Version)) : new string[0];
            return Directory.Exists(Package(request)) ? Directory.GetFiles(Package(request)) : new string[0];
        }

        /// <summary>
        /// Puts the launcher files of the new version beside the launcher. A file already there is
        /// moved into app-&lt;From&gt;-launcher (a running program file can be moved, not replaced);
        /// the name of a file that was not there is written to the journal, so Undo can remove it.
        /// A revert also moves away the files that the later version added.
        /// </summary>
        void PlaceLauncherFiles(Request request)
        {
            string keep = KeptLauncher(request.From);
            Directory.CreateDirectory(keep);
            if (request.Kind == "revert")
                foreach (string name in ReadJournal(request.Version))
                {
                    string target = Path.Combine(_paths.LauncherFolder, name);
                    if (File.Exists(target))
                        File.Move(target, Path.Combine(keep, name));
                }
            foreach (string source in LauncherSources(request))
            {
                string name = Path.GetFileName(source);
                string target = Path.Combine(_paths.LauncherFolder, name);
                if (File.Exists(target))
                    File.Move(target, Path.Combine(keep, name));
                else
                    File.AppendAllText(Journal(request.From), name + Environment.NewLine, new UTF8Encoding(false));
                File.Copy(source, target);
            }
        }

        void PutBackLauncherFiles(string version)
        {
            foreach (string name in ReadJournal(version))
            {
                string added = Path.Combine(_paths.LauncherFolder, name);
                if (File.Exists(added))
                    File.Delete(added);
            }
            if (Directory.Exists(KeptLauncher(version)))
            {
                foreach (string file in Directory.GetFiles(KeptLauncher(version)))
                {
                    string target = Path.Combine(_paths.LauncherFolder, Path.GetFileName(file));
                    if (File.Exists(target))
                        File.Delete(target);
                    File.Move(file, target);
                }
                Directory.Delete(KeptLauncher(version), true);
            }
            if (File.Exists(Journal(version)))
                File.Delete(Journal(version));
        }

        IEnumerable<string> ReadJournal(string version)
        {
            return File.Exists(Journal(version))
                ? File.ReadAllLines(Journal(version)).Select(l => l.Trim()).Where(l => l.Length > 0 && Path.GetFileName(l) == l).ToList()
                : new List<string>();
        }

        // The launcher to start after the swap: the one the new version brings, else this one's file.
        string NewLauncher()
        {
            string running = Application.ExecutablePath;
            if (_taken != null)
            {
                string[] brought = LauncherSources(_taken).Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (brought.Length == 1)
                {
                    string path = Path.Combine(_paths.LauncherFolder, Path.GetFileName(brought[0]));
                    if (File.Exists(path))
                        return path;
                }
            }
            return running;
        }

        /// <summary>
        /// Null once no web app runs from the app folder, otherwise, after the wait, what still
        /// runs. Program files in use can be neither moved nor replaced.
        /// </summary>
        string WaitAppFree(TimeSpan wait)
        {
            DateTime until = DateTime.UtcNow + wait;
            while (true)
            {
                int running = RunningFromApp();
                if (running == 0)
                    return null;
                if (DateTime.UtcNow >= until)
                    return "SAP AddOns vẫn đang chạy từ " + _paths.AppFolder + " (" + running + " tiến trình). Đóng hẳn rồi thử lại.";
                Thread.Sleep(1000);
            }
        }

        int RunningFromApp()
        {
            string folder = _paths.AppFolder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            int count = 0;
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LaunchPaths.WebAppExe)))
            {
                using (process)
                {
                    try
                    {
                        string path = process.MainModule?.FileName;
                        if (path != null && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && !process.HasExited)
                            count++;
                    }
                    // Processes of other accounts, or already ending, cannot be read: not ours.
                    catch (Exception error) when (error is Win32Exception || error is InvalidOperationException || error is NotSupportedException) { }
                }
            }
            return count;
        }

        // ---- the web app's update tool ---------------------------------------

        /// <summary>
        /// Runs the installed web app as its update tool (--cap-nhat). It answers with one JSON
        /// line {ok, message, path} and exit code 0 when ok.
        /// </summary>
        (bool Ok, string Message, string Path) Tool(string arguments)
        {
            var info = new ProcessStartInfo(_paths.WebAppPath, "--cap-nhat " + arguments)
            {
                WorkingDirectory = _paths.AppFolder,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            try
            {
                using (Process process = Process.Start(info))
                {
                    // Both streams are drained so a full pipe cannot stall the tool.
                    Task<string> errors = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    string line = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("{"));
                    Dictionary<string, object> answer = line == null ? null : ParseJson(line);
                    if (answer == null)
                    {
                        string why = "Trình cập nhật không trả lời (mã " + process.ExitCode + "). " + errors.Result.Trim();
                        Log(why);
                        return (false, why.Trim(), null);
                    }
                    bool ok = process.ExitCode == 0 && Flag(answer, "ok");
                    string path = Text(answer, "path");
                    return (ok, Text(answer, "message"), path.Length > 0 ? path : null);
                }
            }
            catch (Exception error) when (error is Win32Exception || error is InvalidOperationException)
            {
                Log("Không chạy được trình cập nhật: " + error.Message);
                return (false, error.Message, null);
            }
        }

        // A trailing backslash would escape the closing quote.
        static string Quote(string value)
        {
            return "\"" + (value.EndsWith("\\") ? value + "\\" : value) + "\"";
        }

        // ---- small helpers ----------------------------------------------------

        static Dictionary<string, object> ReadJson(string path)
        {
            try { return File.Exists(path) ? ParseJson(File.ReadAllText(path)) : null; }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return null; }
        }

        // The web app writes camelCase names; they are matched without regard to case.
        static Dictionary<string, object> ParseJson(string json)
        {
            try
            {
                var body = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                return body == null ? null : new Dictionary<string, object>(body, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { return null; }
        }

        static string Text(Dictionary<string, object> body, string name)
        {
            object value;
            return body != null && body.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : "";
        }

        static bool Flag(Dictionary<string, object> body, string name)
        {
            object value;
            return body != null && body.TryGetValue(name, out value) && value is bool flag && flag;
        }

        static string ReadOpened(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return null; }
        }

        // Written beside and then moved in place, so a reader never sees half a file.
        static void WriteText(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string part = path + ".tmp";
            File.WriteAllText(part, text, new UTF8Encoding(false));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(part, path);
        }

        static bool HasExited(Process process)
        {
            try { return process.HasExited; }
            catch (InvalidOperationException) { return true; }
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        static void RemoveFolder(string folder)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        void TryRemoveFolder(string folder)
        {
            try { RemoveFolder(folder); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Log("Chưa xóa được " + folder + ": " + error.Message);
            }
        }

        void TryDelete(string file)
        {
            try
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Log("Chưa xóa được " + file + ": " + error.Message);
            }
        }
    }
}
