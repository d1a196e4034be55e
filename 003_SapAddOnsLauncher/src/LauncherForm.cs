/*
 * Runs a small fixed-size window that starts, stops, updates and removes a locally hosted web app,
 * and redraws itself after every change from a state value plus a list of keyed notes. Begin
 * either picks a state that needs the user to act (run from a zip, missing executable, lock not
 * held) or goes on to Prepare and Start. Prepare builds the WebAppHost once and wires its crash
 * and update events back onto the UI thread with BeginInvoke. Each action sets _state, removes
 * stale notes by key through Drop, adds its own Note, may name a control in _focus, then calls
 * Render, which discards all controls and rebuilds the page. An update does its file work on pool
 * threads and releases the lock and show-event so a new window can take them. It then either
 * closes this window or rolls back and quietly restarts the current version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SapAddOnsLauncher
{
    // The window users see: Verimport in a normal window that says whether it is running. "Run" starts
    // the web app on this machine and shows its address; "Stop" stops everything. A signal from another
    // launch brings the window already running to the front.
    sealed class LauncherForm: Form
    {
        readonly LaunchPaths _paths;
        readonly string _version;
        /// <summary>
        /// Lock handed in by the caller. Null means it isn't held, which shows the Blocked page.
        /// ReleaseMachine and OnFormClosed release and dispose it.
        /// </summary>
        Mutex _machine;
        /// <summary>
        /// Named auto-reset event that another launch signals; the wait registered on it brings
        /// this window forward.
        /// </summary>
        EventWaitHandle _show;
        RegisteredWaitHandle _showWait;
        /// <summary>
        /// Created once in Prepare and null before that, so Render shows an empty address on the
        /// pages that stop before Prepare.
        /// </summary>
        WebAppHost _host;
        State _state;
        /// <summary>
        /// Key into the focusable map that Render builds. Render focuses that control if it exists
        /// and is enabled, then clears the key, so a key affects only one redraw.
        /// </summary>
        string _focus;
        /// <summary>
        /// Set just before a Close that the code itself wants, so OnFormClosing lets it through
        /// instead of cancelling and asking again.
        /// </summary>
        bool _closing;
        PersonalUpdate _update;
        /// <summary>
        /// Makes the after-update notice run once per process, even if Start runs again later.
        /// </summary>
        bool _afterUpdateTold;
        /// <summary>
        /// Set by UpdateFailed so the restart that follows puts focus on the support link instead
        /// of opening a browser tab; Start clears it after one use.
        /// </summary>
        bool _quietStart;
        /// <summary>
        /// Messages shown below the buttons, in insertion order. Keys act as slots: actions Drop
        /// the keys they replace before adding their own note, so a key normally appears at most
        /// once.
        /// </summary>
        readonly List<Note> _notes = new List<Note>();
        /// <summary>
        /// Text put on the clipboard by the support link; only UpdateFailed fills it.
        /// </summary>
        string _supportText = "";

        public LauncherForm(LaunchPaths paths, Mutex machine)
        {
            _paths = paths;
            _machine = machine;
            _version = paths.Version();

            Text = "Verimport";
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Automatic form scaling is off; every size in the layout code goes through Px
            // instead.
            AutoScaleMode = AutoScaleMode.None;
            // With GrowAndShrink the form takes the size of whatever page Render adds, growing and
            // shrinking with it.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = HighContrast ? SystemColors.Control : Color.FromArgb(249, 250, 251);
            // Uses the icon embedded in the running executable. An ArgumentException leaves the
            // default icon in place.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            // Work starts only once the window is shown, so the handle exists before any event
            // handler calls BeginInvoke, and the first Render appears on screen.
            Shown += delegate { Begin(); };
        }

        /// <summary>
        /// Read on each use, so a theme change is picked up at the next Render.
        /// </summary>
        static bool HighContrast { get { return SystemInformation.HighContrast; } }
        /// <summary>
        /// Passes a design size through Dpi.Scale for this form. Every padding, width and minimum
        /// size below uses it, and WndProc re-renders so these values are recomputed.
        /// </summary>
        int Px(int value) { return Dpi.Scale(this, value); }
        bool Running { get { return _state == State.Running; } }

        /// <summary>
        /// The checks run in a fixed order: a copy still inside a zip, then a missing web-app
        /// executable, then the lock not held. The first match sets its state and renders without
        /// creating the host. The Blocked page still offers Run, which retries the lock. Only when
        /// all checks pass are old-name leftovers cleaned, the host prepared and the app started.
        /// </summary>
        void Begin()
        {
            if(_paths.RunFromZip())
            {
                _state = State.FromZip;
                Render();
                return;
            }
            if(!File.Exists(_paths.WebAppPath))
            {
                _state = State.Missing;
                Render();
                return;
            }
            if(_machine == null)
            {
                _state = State.Blocked;
                Render();
                return;
            }
            CleanOldName();
            Prepare();
            Start();
        }

        void CleanOldName()
        {
            // A null result means there was nothing to clean, and no note is added.
            OldName.Result cleaned = OldName.Clean(_paths, Application.ExecutablePath);
            if(cleaned == null)
                return;
            string text = "Kết nối, license và dữ liệu vẫn giữ nguyên.";
            if(cleaned.IconMade)
                text += " Biểu tượng trên màn hình đã đổi thành Verimport.";
            // If the old executable could not be deleted, the note becomes a warning that names
            // the folder (when known) and the error. Otherwise, when a folder is known, the note
            // reports the deletion.
            if(cleaned.Error.Length > 0)
                text = text + " Chưa xóa được SAP AddOns.exe của bản cũ" + (cleaned.OldFolder.Length > 0 ? " ở " + cleaned.OldFolder : "") +
                    ": " + cleaned.Error + " Đừng mở file đó nữa; xóa khi tiện.";
            else if(cleaned.OldFolder.Length > 0)
                text = text + " Đã xóa SAP AddOns.exe của bản cũ ở " + cleaned.OldFolder + ". Thư mục đó không còn dùng, có thể xóa.";
            _notes.Add(new Note("renamed", cleaned.Error.Length > 0 ? Kind.Warn : Kind.Ok, "SAP AddOns nay có tên Verimport", text));
        }

        /// <summary>
        /// Setup that is safe to repeat, split by two guards. The show-event and its wait are
        /// created only once, and everything else runs only while _host is null. Start calls this
        /// again after taking the lock late, so both parts check before creating anything.
        /// </summary>
        void Prepare()
        {
            if(_show == null)
            {
                // AutoReset means each signal releases one pass of the registered wait and then
                // resets by itself.
                _show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SAPAddOns.Personal.Show");
                // An infinite timeout (-1) and executeOnlyOnce false keep the callback firing on
                // every signal until it is unregistered. The callback runs on a pool thread and
                // moves to the UI thread with BeginInvoke.
                _showWait = ThreadPool.RegisterWaitForSingleObject(_show,
                    (state, timedOut) => BeginInvoke(new Action(BringForward)), null, -1, false);
            }
            if(_host != null)
                return;
            // Created before a port is chosen; CreateDirectory does nothing when the folder
            // already exists.
            Directory.CreateDirectory(_paths.DataFolder);
            PortChoice choice = PortChoice.Choose(_paths);
            // FirstRun adds an info note with the chosen port. OldPort above zero means a saved
            // port was in use and a different one was picked. For example, if old port 5000 is
            // taken and 5001 is chosen, a warning names both ports and the new localhost address.
            if(choice.FirstRun)
                _notes.Add(new Note("first", Kind.Info, "",
                    string.Format("Lần đầu mở: đã chọn cổng {0} và lưu lại cho các lần sau.", choice.Port)));
            if(choice.OldPort > 0)
                _notes.Add(new Note("port", Kind.Warn, string.Format("Đã đổi sang cổng {0}", choice.Port),
                    string.Format("Cổng {0} đang bị chương trình khác dùng. Địa chỉ mới: http://localhost:{1}. Địa chỉ cũ đã lưu trên trình duyệt không dùng được nữa; các lựa chọn đã lưu (giao diện sáng / tối, menu thu gọn) về mặc định.",
                        choice.OldPort, choice.Port)));
            _host = new WebAppHost(_paths, choice.Port);
            // The crash handler is marshalled to the UI thread before it touches state or
            // controls. It clears notes about the running app, adds the log path and exit code,
            // and moves focus to Run.
            _host.Crashed += code => BeginInvoke(new Action(() =>
            {
                _state = State.Stopped;
                Drop("opened", "copied", "stopped");
                _notes.Add(new Note("crashed", Kind.Error, "Verimport dừng bất thường",
                    string.Format("Bấm Chạy để chạy lại. Nếu lặp lại, gửi file nhật ký cho bộ phận hỗ trợ: {0} (mã {1}).", _paths.LogPath, code)));
                _focus = "start";
                Render();
            }));
            // A request from the web app to update hands control to InstallUpdate on the UI
            // thread.
            _host.UpdateRequested += () => BeginInvoke(new Action(InstallUpdate));
        }

        /// <summary>
        /// Runs for each show signal from another launch. A minimized window is restored first so
        /// the activation can be seen.
        /// </summary>
        void BringForward()
        {
            if(WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Button handler that is also called directly; code after each await resumes on the UI
        /// thread. If the lock isn't held it tries again; on success it drops the blocked note and
        /// calls Prepare so the host and show-event exist. After a successful start, one follow-up
        /// is chosen in this order: the one-time after-update notice, then the quiet restart after
        /// a failed update, and otherwise opening the browser.
        /// </summary>
        async void Start()
        {
            if(_machine == null)
            {
                // The Blocked page's "Run" asks again.
                _machine = Program.TryTakeMachine();
                if(_machine == null)
                {
                    _state = State.Blocked;
                    _focus = "start";
                    Render();
                    return;
                }
                Drop("blocked");
                Prepare();
            }
            // Starting disables Run in Render, so a second click can't start the app again while
            // the await is pending.
            _state = State.Starting;
            Drop("opened", "copied", "stopped", "crashed", "failed");
            Render();
            // A non-null result is a text giving the reason for the failure; null means the app is
            // up.
            string why = await _host.StartAsync();
            if(why != null)
            {
                _state = State.Stopped;
                _notes.Add(new Note("failed", Kind.Error, "Không chạy được Verimport",
                    why + " Thử bấm Chạy lại. Nếu lặp lại, gửi file nhật ký cho bộ phận hỗ trợ: " + _paths.LogPath + "."));
                _focus = "start";
                Render();
                return;
            }
            _state = State.Running;
            // AfterUpdateOf holds the previous process id when an update opened this launch. The
            // notice runs once and replaces opening the browser.
            if(_paths.AfterUpdateOf > 0 && !_afterUpdateTold)
            {
                await AfterUpdate();
                return;
            }
            if(_quietStart)
            {
                _quietStart = false;
                _focus = "support";
                Render();
                return;
            }
            OpenBrowser();
        }

        /// <summary>
        /// Steps run in a fixed order: take the pending request, check it (skipped for a revert),
        /// back up the settings data, swap the program files, restore saved data for a revert,
        /// record success, release the lock, launch the new window, then wait up to two minutes for
        /// it to report it has opened. File work runs in Task.Run so the window keeps painting
        /// while the Updating state blocks closing. If the launch fails or the new window doesn't
        /// answer, the swap is undone and the backup restored before UpdateFailed restarts the
        /// current version.
        /// </summary>
        async void InstallUpdate()
        {
            Process window;
            // Created on first use and kept in the field, because UpdateFailed reads _update
            // later.
            if(_update == null)
                _update = new PersonalUpdate(_paths);
            PersonalUpdate update = _update;
            PersonalUpdate.Request request = update.TakeRequest();
            Drop("opened", "copied", "stopped", "crashed", "failed", "updated", "update-failed", "updating");
            // A null request means nothing was queued, yet the app has already stopped, so the
            // window shows Stopped along with the log path.
            if(request == null)
            {
                _state = State.Stopped;
                _notes.Add(new Note("failed", Kind.Error, "Verimport đã dừng",
                    "Ứng dụng dừng để cập nhật nhưng không thấy yêu cầu cập nhật. Bấm Chạy để chạy lại. Nếu lặp lại, gửi file nhật ký cho bộ phận hỗ trợ: " + update.LogPath + "."));
                _focus = "start";
                Render();
                return;
            }
            _state = State.Updating;
            bool revert = request.Kind == "revert";
            _notes.Add(new Note("updating", Kind.Info,
                revert ? "Đang quay về Verimport " + request.Version : "Đang cài Verimport " + request.Version,
                "Sao lưu dữ liệu cài đặt, thay chương trình rồi mở lại. Thường mất 1–3 phút. Không đóng cửa sổ này; cửa sổ tự mở lại khi xong."));
            Render();
            update.Log("Bắt đầu " + (revert ? "quay về" : "cập nhật") + ": " + request.From + " → " + request.Version + ".");
            // Set inside the pool task only after a successful backup. It stays null when the
            // check or the backup fails, and the undo steps then skip the restore.
            string backup = null;
            string failure = await Task.Run(() =>
            {
                if(!revert)
                {
                    string problem = update.Check(request);
                    if(problem != null)
                        return problem;
                }
                (string folder, string error) = update.Backup(request);
                if(error != null)
                    return "Không sao lưu được dữ liệu cài đặt: " + error;
                backup = folder;
                string swapped = update.Swap(request);
                if(swapped != null)
                    return swapped;
                // A revert that carries a saved data folder restores it. If that fails, the swap
                // is undone and the fresh backup is put back before the error is returned.
                if(revert && request.Restore.Length > 0)
                {
                    string restored = update.Restore(request.Restore);
                    if(restored != null)
                    {
                        update.Undo(request);
                        if(backup != null)
                            update.Restore(backup);
                        return "Không khôi phục được dữ liệu cài đặt của bản trước: " + restored;
                    }
                }
                return null;
            });
            if(failure != null)
            {
                UpdateFailed(request, failure, false, backup);
                return;
            }
            // The success result is written before the lock is released and the new window is
            // launched.
            update.WriteResult(request, true, false, "", backup, null);
            // Frees the lock and the show-event before the new window starts, so the new process
            // can create or take them. From here on, this window holds neither.
            ReleaseMachine();
            try
            {
                window = update.StartNewWindow();
            }
            catch(Exception error) when(error is Win32Exception || error is InvalidOperationException)
            {
                // A launch failure rolls back on a pool thread and is then reported with
                // rolledBack true.
                await Task.Run(() =>
                {
                    update.Undo(request);
                    if(backup != null)
                        update.Restore(backup);
                });
                UpdateFailed(request, "Không mở được cửa sổ Verimport mới: " + error.Message, true, backup);
                return;
            }
            // Waits on a pool thread for up to two minutes. True means the new window reported
            // this version as opened, so this window cleans up and closes itself, with _closing
            // set so OnFormClosing lets the close through.
            if(await Task.Run(() => update.WaitOpened(window, request.Version, TimeSpan.FromMinutes(2))))
            {
                update.Log("Bản mới đã trả lời: cửa sổ cũ đóng.");
                update.Cleanup(request);
                _closing = true;
                Close();
                return;
            }
            // No answer in time: the new window is ended first, then the swap is undone and the
            // backup restored.
            await Task.Run(() =>
            {
                update.EndNewWindow(window);
                update.Undo(request);
                if(backup != null)
                    update.Restore(backup);
            });
            UpdateFailed(request, revert
                ? "Bản " + request.Version + " không mở được trên máy này."
                : "Bản " + request.Version + " không mở được trên máy này (không trả lời sau 2 phút).", true, backup);
        }

        /// <summary>
        /// Records the failure, replaces the updating note with an error note, fills the support
        /// text and restarts the previous version, which is still installed. The title depends on
        /// the kind: a revert always reads as a failed revert; otherwise rolledBack selects the
        /// text saying it went back to request.From. _quietStart makes the restart focus the
        /// support link instead of opening a tab. After ReleaseMachine, _machine is null, so Start
        /// retakes the lock through its retry path and Prepare; if another process holds the lock,
        /// the page turns Blocked.
        /// </summary>
        void UpdateFailed(PersonalUpdate.Request request, string why, bool rolledBack, string backup)
        {
            PersonalUpdate update = _update;
            update.WriteResult(request, false, rolledBack, why, backup, null);
            update.Log("Không xong: " + why);
            Drop("updating");
            string title = request.Kind == "revert"
                ? "Chưa quay về được " + request.Version
                : rolledBack
                    ? "Chưa cập nhật được lên " + request.Version + " — đã quay về " + request.From
                    : "Chưa cập nhật được lên " + request.Version;
            _supportText = "Verimport " + request.From + " · bản cá nhân\n" + title + "\nLỗi: " + why + "\nNhật ký: " + update.LogPath;
            _notes.Add(new Note("update-failed", Kind.Error, title,
                why + " Bạn dùng tiếp bản " + request.From + " như trước. Báo nhà cung cấp, gửi kèm thông tin hỗ trợ."));
            _state = State.Stopped;
            _quietStart = true;
            Start();
        }

        /// <summary>
        /// Unregisters the wait before disposing the event, so no callback runs on a disposed
        /// handle. The fields are set to null, so OnFormClosed and Start see that nothing is held.
        /// ReleaseMutex throws ApplicationException when this thread doesn't own the mutex; that is
        /// ignored and the handle is disposed anyway.
        /// </summary>
        void ReleaseMachine()
        {
            _showWait?.Unregister(null);
            _showWait = null;
            _show?.Dispose();
            _show = null;
            if(_machine != null)
            {
                try { _machine.ReleaseMutex(); }
                catch(ApplicationException) { }
                _machine.Dispose();
                _machine = null;
            }
        }

        /// <summary>
        /// Runs once in the new window after its host has started. It asks the host for its
        /// version, falling back to the launcher's own, and records it with WriteOpened. In the
        /// background it then waits up to 180000 ms (three minutes) for the previous process to
        /// exit, pauses one second and removes the old files.
        /// </summary>
        async Task AfterUpdate()
        {
            _afterUpdateTold = true;
            string running = await _host.RunningVersionAsync() ?? _version;
            PersonalUpdate.WriteOpened(_paths, running);
            int old = _paths.AfterUpdateOf;
            // Not awaited, so the cleanup runs while the UI carries on. GetProcessById throws
            // ArgumentException when the process has already ended, and that path still reaches
            // RemoveOld.
            Task.Run(() =>
            {
                try
                {
                    using(Process previous = Process.GetProcessById(old))
                        previous.WaitForExit(180000);
                }
                catch(ArgumentException) { }
                catch(InvalidOperationException) { }
                Thread.Sleep(1000);
                PersonalUpdate.RemoveOld(_paths);
            });
            Drop("opened", "copied", "stopped", "first");
            _notes.Add(new Note("updated", Kind.Ok, "Verimport " + running + " đã mở lại",
                "Trang Verimport trên trình duyệt tự tải lại. Lỡ đóng trình duyệt: bấm \"Mở trình duyệt\"."));
            _focus = "open";
            Render();
        }

        /// <summary>
        /// An ExternalException from the clipboard is ignored; the copied note is shown either way.
        /// </summary>
        void CopySupport()
        {
            try { Clipboard.SetText(_supportText); }
            catch(ExternalException) { }
            Drop("copied");
            _notes.Add(new Note("copied", Kind.Ok, "Đã sao chép thông tin hỗ trợ", "Dán vào email hoặc form hỗ trợ gửi nhà cung cấp."));
            Render();
        }

        /// <summary>
        /// Asks the host for a new link each time. With NoBrowser set, the link is written to
        /// last-link.txt in the data folder instead of being opened with the shell.
        /// </summary>
        void OpenBrowser()
        {
            string link = _host.NewLink();
            if(_paths.NoBrowser)
                File.WriteAllText(Path.Combine(_paths.DataFolder, "last-link.txt"), link);
            else
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            Drop("opened", "copied", "stopped");
            _notes.Add(new Note("opened", Kind.Ok, "",
                "Đã mở Verimport trên trình duyệt mặc định. Lỡ đóng tab: bấm \"Mở trình duyệt\". Dùng trình duyệt khác: bấm \"Sao chép liên kết\"."));
            _focus = "open";
            Render();
        }

        /// <summary>
        /// Gets a fresh link, as OpenBrowser does. The note tells the user that each link works
        /// once and only within two minutes.
        /// </summary>
        void CopyLink()
        {
            Clipboard.SetText(_host.NewLink());
            Drop("opened", "copied");
            _notes.Add(new Note("copied", Kind.Ok, "Đã sao chép liên kết",
                "Dán vào thanh địa chỉ của trình duyệt khác trên máy này, trong 2 phút. Liên kết dùng được một lần; cần nữa thì bấm \"Sao chép liên kết\" lại."));
            _focus = "copy";
            Render();
        }

        /// <summary>
        /// Stopping disables the buttons. A non-empty list from StopAsync names writes in progress;
        /// the state then returns to Running and the user is told to wait rather than stop.
        /// </summary>
        async void Stop()
        {
            _state = State.Stopping;
            Render();
            List<string> writing = await _host.StopAsync();
            if(writing.Count > 0)
            {
                _state = State.Running;
                Render();
                ShowWriting("Dừng", writing);
                return;
            }
            _state = State.Stopped;
            Drop("opened", "copied", "first");
            _notes.Add(new Note("stopped", Kind.Info, "",
                "Đã dừng. Trang Verimport trên trình duyệt không dùng được cho tới khi bấm Chạy."));
            _focus = "start";
            Render();
        }

        /// <summary>
        /// Joins the write descriptions with semicolons and puts the action name (stop, remove or
        /// close) into a dialog with one OK button.
        /// </summary>
        void ShowWriting(string what, List<string> writing)
        {
            AskDialog.Ask(this, "Verimport", "Đang có lần ghi vào SAP",
                string.Join("; ", writing) + ".\n\n" + what + " lúc này sẽ cắt ngang lần ghi. Chờ lần ghi xong (xem tiến độ ở màn import) rồi thử lại.",
                "ok", new[] { ("OK", "ok") });
        }

        /// <summary>
        /// Any exception from creating the shortcut is shown with its message and a manual
        /// alternative. Either way the page is redrawn, so the footer switches to the tick label
        /// once the shortcut file exists.
        /// </summary>
        void CreateIcon()
        {
            try
            {
                ShellLink.Create(_paths.ShortcutPath, Application.ExecutablePath, _paths.LauncherFolder, "Verimport");
            }
            catch(Exception error)
            {
                AskDialog.Ask(this, "Verimport", "Chưa tạo được biểu tượng", error.Message +
                    "\n\nCó thể kéo file Verimport.exe ra màn hình (giữ Alt) để tạo biểu tượng.", "ok", new[] { ("OK", "ok") });
            }
            _focus = "remove";
            Render();
        }

        /// <summary>
        /// Does nothing while updating. When the app is running, writes are checked before asking,
        /// and again through StopAsync after the user confirms, because a write could begin while
        /// the dialog is open.
        /// </summary>
        async void Remove()
        {
            if(_state == State.Updating)
                return;
            if(Running)
            {
                // A null list is treated the same as no writes.
                List<string> running = await _host.WritingAsync();
                if(running != null && running.Count > 0)
                {
                    ShowWriting("Gỡ", running);
                    return;
                }
            }
            string answer = AskDialog.Ask(this, "Verimport", "Gỡ Verimport khỏi máy này?",
                "Xóa toàn bộ dữ liệu Verimport của bạn trên máy này:\n" +
                "• kết nối công ty SAP, máy chủ database và mật khẩu đã lưu\n" +
                "• file mẫu đã lưu, kết quả các lần import\n" +
                "• biểu tượng trên màn hình\n\n" +
                "Không khôi phục lại được. Không đụng tới dữ liệu trong SAP. Ứng dụng đang chạy sẽ dừng.\n\n" +
                "License vẫn gắn với máy này. Muốn dùng ở máy khác: hủy kích hoạt ở màn License trước khi gỡ.",
                "cancel", new[] { ("Hủy", "cancel"), ("Gỡ và xóa dữ liệu", "yes") });
            if(answer != "yes")
                return;
            if(Running)
            {
                List<string> stopped = await _host.StopAsync();
                if(stopped.Count > 0)
                {
                    ShowWriting("Gỡ", stopped);
                    return;
                }
            }

            // Deletes only when the data folder is custom or its last path segment matches the
            // expected name, ignoring case. Any other folder returns without deleting anything or
            // showing a message.
            if(!_paths.CustomData
                && !string.Equals(Path.GetFileName(_paths.DataFolder), "SAP AddOns", StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                // The folder is deleted recursively. An IO or access error can leave part of it
                // behind, and a note asks the user to close programs using the folder and try
                // again.
                if(Directory.Exists(_paths.DataFolder))
                    Directory.Delete(_paths.DataFolder, true);
                if(File.Exists(_paths.ShortcutPath))
                    File.Delete(_paths.ShortcutPath);
            }
            catch(Exception error) when(error is IOException || error is UnauthorizedAccessException)
            {
                _state = State.Stopped;
                Drop("opened", "copied", "stopped");
                _notes.Add(new Note("failed", Kind.Error, "Chưa xóa được hết dữ liệu",
                    error.Message + " Đóng các chương trình đang mở file trong " + _paths.DataFolder +
                    " rồi bấm \"Gỡ khỏi máy này\" lại."));
                Render();
                return;
            }
            // The Removed page shows only its own note, so all earlier notes are cleared.
            _state = State.Removed;
            _notes.Clear();
            Render();
        }

        /// <summary>
        /// Only closes by the user are intercepted; other close reasons pass through. During an
        /// update the close is cancelled with an explanation. While running, starting or stopping,
        /// it is cancelled and AskClose runs later through BeginInvoke, because e.Cancel must be
        /// decided before this handler returns.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if(!_closing && _state == State.Updating && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                BeginInvoke(new Action(() =>
                    AskDialog.Ask(this, "Verimport", "Đang cập nhật Verimport",
                        "Chờ cập nhật xong, thường 1–3 phút. Cửa sổ này tự đóng khi bản mới đã mở; bản mới không mở được thì Verimport tự quay về bản cũ.",
                        "ok", new[] { ("OK", "ok") })));
                return;
            }
            if(!_closing && (Running || _state == State.Stopping || _state == State.Starting)
                && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                BeginInvoke(new Action(AskClose));
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Returns at once if the app isn't running, so a close made during Starting or Stopping is
        /// simply dropped. It offers minimize, stop-and-close or cancel, with cancel as the
        /// default. Only after StopAsync reports no writes does it set _closing and close.
        /// </summary>
        async void AskClose()
        {
            if(!Running)
                return;
            List<string> writing = await _host.WritingAsync();
            if(writing != null && writing.Count > 0)
            {
                ShowWriting("Đóng cửa sổ", writing);
                return;
            }
            string answer = AskDialog.Ask(this, "Verimport", "Đóng cửa sổ sẽ dừng Verimport.",
                "Trang Verimport trên trình duyệt sẽ không dùng được cho tới khi mở lại. Muốn ứng dụng vẫn chạy: bấm \"Thu nhỏ\".",
                "cancel", new[] { ("Thu nhỏ", "min"), ("Dừng và đóng", "close"), ("Hủy", "cancel") });
            if(answer == "min")
            {
                WindowState = FormWindowState.Minimized;
                return;
            }
            if(answer != "close")
                return;
            List<string> stopped = await _host.StopAsync();
            if(stopped.Count > 0)
            {
                ShowWriting("Đóng cửa sổ", stopped);
                return;
            }
            _closing = true;
            Close();
        }

        /// <summary>
        /// Releases whatever ReleaseMachine hasn't already released. After an update those fields
        /// are null, so nothing is released twice.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _showWait?.Unregister(null);
            _show?.Dispose();
            if(_machine != null)
            {
                try { _machine.ReleaseMutex(); }
                catch(ApplicationException) { }
                _machine.Dispose();
            }
            base.OnFormClosed(e);
        }

        // WM_DPICHANGED: the base handling runs OnDpiChanged; Mono, which has neither, never sends it.
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // On that message the page is rebuilt, so every Px size uses the new DPI.
            if(m.Msg == 0x02E0)
                Render();
        }

        /// <summary>
        /// Removes every note whose key is in the list; keys with no matching note are ignored.
        /// </summary>
        void Drop(params string[] keys)
        {
            _notes.RemoveAll(n => keys.Contains(n.Key));
        }

        /// <summary>
        /// Rebuilds the whole page on every call from _state, _notes, _host and whether the
        /// shortcut file exists. Old controls are disposed, then a one-column auto-sized table is
        /// filled top to bottom and added. The zip, missing and removed states show only their
        /// note; all other states show the status pill, address, buttons, notes and footer.
        /// Controls that can take focus are recorded by key, so _focus can be applied after layout.
        /// </summary>
        void Render()
        {
            int width = Px(460);
            SuspendLayout();
            // ToList takes a copy first, because disposing a control removes it from Controls
            // during the loop.
            foreach(Control old in Controls.Cast<Control>().ToList())
                old.Dispose();
            var page = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(Px(20), Px(16), Px(20), Px(14)), Location = Point.Empty
            };
            var focusable = new Dictionary<string, Control>();
            if(_state == State.FromZip)
            {
                page.Controls.Add(NoteBox(new Note("zip", Kind.Error, "Chưa giải nén",
                    "Verimport đang chạy từ bên trong file zip nên không chạy được."), width));
                page.Controls.Add(Paragraph(width,
                    "1. Đóng cửa sổ này.\n2. Bấm chuột phải vào file zip Verimport đã tải về → Extract All… (Giải nén tất cả), chọn thư mục, ví dụ C:\\Verimport.\n3. Mở Verimport trong thư mục vừa giải nén.",
                    Px(10)));
            }
            else if(_state == State.Missing)
            {
                page.Controls.Add(NoteBox(new Note("missing", Kind.Error, "Thiếu thư mục app",
                    "Không thấy SAP-AddOns-WebApp.exe trong " + _paths.AppFolder + ". Giải nén lại toàn bộ file zip Verimport rồi mở lại."), width));
            }
            else if(_state == State.Removed)
            {
                page.Controls.Add(NoteBox(new Note("removed", Kind.Ok, "Đã gỡ Verimport khỏi máy này",
                    "Đã xóa dữ liệu và biểu tượng trên màn hình. Đóng cửa sổ này rồi xóa thư mục " + _paths.LauncherFolder + "."), width));
            }
            else
            {
                var header = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, Px(12)) };
                header.Controls.Add(Pill());
                header.Controls.Add(new Label
                {
                    Text = "Bản cá nhân · phiên bản " + _version, AutoSize = true, ForeColor = Muted,
                    Margin = new Padding(Px(10), Px(5), 0, 0)
                });
                page.Controls.Add(header);
                page.Controls.Add(new Label
                {
                    Text = "Địa chỉ", AutoSize = true, Font = new Font(this.Font, FontStyle.Bold),
                    Margin = new Padding(0, 0, 0, Px(4))
                });
                var address = new TextBox
                {
                    Text = _host?.Address ?? "", ReadOnly = true, Width = width,
                    Font = new Font("Consolas", 10f), AccessibleName = "Địa chỉ"
                };
                if(!HighContrast)
                    address.BackColor = Color.White;
                page.Controls.Add(address);
                page.Controls.Add(new Label
                {
                    Text = "Chỉ mở được trên máy này.", AutoSize = true, ForeColor = Muted,
                    Margin = new Padding(0, Px(4), 0, Px(12))
                });

                var buttons = new FlowLayoutPanel
                {
                    AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, Px(12)),
                    MaximumSize = new Size(width, 0)
                };
                // Running, Stopping and Updating show the three running buttons, all disabled
                // while stopping or updating. Every other state shows Run, disabled only while
                // starting.
                if(Running || _state == State.Stopping || _state == State.Updating)
                {
                    bool busy = _state == State.Stopping || _state == State.Updating;
                    // Each Add call stores the control in focusable under its key and adds it in
                    // the same step.
                    buttons.Controls.Add(focusable["open"] = Button("Mở trình duyệt", true, OpenBrowser, busy));
                    buttons.Controls.Add(focusable["copy"] = Button("Sao chép liên kết", false, CopyLink, busy));
                    buttons.Controls.Add(focusable["stop"] = Button(busy ? "Đang dừng…" : "Dừng", false, Stop, busy));
                }
                else
                    buttons.Controls.Add(focusable["start"] = Button("Chạy", true, Start, _state == State.Starting));
                page.Controls.Add(buttons);

                // The Blocked note is built here rather than kept in _notes, so it follows the
                // state and disappears as soon as the state changes.
                if(_state == State.Blocked)
                    page.Controls.Add(NoteBox(new Note("blocked", Kind.Warn,
                        "Verimport đang được một người dùng Windows khác trên máy này sử dụng",
                        "Bản cá nhân dùng cho một người trên một máy. Nhờ người đó bấm Dừng trong cửa sổ Verimport hoặc đăng xuất Windows, rồi bấm Chạy lại. Cần nhiều người cùng dùng: liên hệ để chuyển sang bản dùng chung."),
                        width));
                foreach(Note note in _notes)
                    page.Controls.Add(NoteBox(note, width));
                // The support link appears only while an update-failed note is present.
                if(_notes.Any(n => n.Key == "update-failed"))
                    page.Controls.Add(focusable["support"] = Link("Sao chép thông tin hỗ trợ", false, CopySupport));

                // A one-pixel-high label serves as the divider line.
                page.Controls.Add(new Label
                {
                    AutoSize = false, Height = 1, Width = width,
                    BackColor = HighContrast ? SystemColors.ControlDark : Color.FromArgb(229, 231, 235),
                    Margin = new Padding(0, Px(4), 0, Px(8))
                });
                // Two equal columns: shortcut status on the left and the remove link anchored to
                // the right.
                var footer = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Width = width, Margin = Padding.Empty };
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                if(File.Exists(_paths.ShortcutPath))
                    footer.Controls.Add(new Label
                    {
                        Text = "✓ Đã có biểu tượng trên màn hình", AutoSize = true,
                        ForeColor = HighContrast ? SystemColors.ControlText : Color.FromArgb(22, 101, 52)
                    }, 0, 0);
                else
                    footer.Controls.Add(focusable["icon"] = Link("Tạo biểu tượng trên màn hình", false, CreateIcon), 0, 0);
                LinkLabel remove = Link("Gỡ khỏi máy này…", true, Remove);
                remove.Anchor = AnchorStyles.Right;
                footer.Controls.Add(focusable["remove"] = remove, 1, 0);
                footer.MinimumSize = new Size(width, 0);
                page.Controls.Add(footer);
            }
            Controls.Add(page);
            ResumeLayout(true);
            // Mono's layout may leave a new AutoSize page at its default size; on Windows it already has this size.
            page.Size = page.PreferredSize;
            Control target;
            // Focus is applied after layout. A disabled target, such as Run while starting, is
            // skipped.
            if(_focus != null && focusable.TryGetValue(_focus, out target) && target.Enabled)
                target.Focus();
            _focus = null;
        }

        Color Muted
        {
            get { return HighContrast ? SystemColors.GrayText : Color.FromArgb(107, 114, 128); }
        }

        /// <summary>
        /// Maps the state to a text and a green or grey look. States without a case, such as
        /// Stopped, FromZip, Missing and Removed, use the stopped text. The accessible name strips
        /// the leading dot symbols and spaces.
        /// </summary>
        Label Pill()
        {
            (string text, bool on) look;
            switch(_state)
            {
                case State.Running:
                    look = ("● Đang chạy", true);
                    break;
                case State.Starting:
                    look = ("Đang khởi động…", false);
                    break;
                case State.Stopping:
                    look = ("Đang dừng…", false);
                    break;
                case State.Updating:
                    look = ("Đang cập nhật…", false);
                    break;
                case State.Blocked:
                    look = ("○ Không chạy được", false);
                    break;
                default:
                    look = ("○ Đã dừng", false);
                    break;
            }
            var pill = new Label
            {
                Text = look.text,
                AutoSize = true,
                Font = new Font(this.Font, FontStyle.Bold),
                Padding = new Padding(Px(10), Px(3), Px(10), Px(3)),
                AccessibleName = "Trạng thái: " + look.text.TrimStart('●', '○', ' ')
            };
            if(!HighContrast)
            {
                pill.BackColor = look.on ? Color.FromArgb(220, 252, 231) : Color.FromArgb(243, 244, 246);
                pill.ForeColor = look.on ? Color.FromArgb(22, 101, 52) : Color.FromArgb(75, 85, 99);
            }
            return pill;
        }

        /// <summary>
        /// Primary buttons get a flat blue style unless high contrast is on, and grey colors when
        /// disabled. An enabled primary button becomes the AcceptButton, so Enter triggers it. Each
        /// render creates at most one primary button.
        /// </summary>
        Button Button(string text, bool primary, Action click, bool disabled)
        {
            var button = new Button
            {
                Text = text, AutoSize = true, MinimumSize = new Size(Px(118), Px(34)),
                Padding = new Padding(Px(8), 0, Px(8), 0), Margin = new Padding(0, 0, Px(8), Px(4)),
                Enabled = !disabled
            };
            if(primary && !HighContrast)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = Color.FromArgb(0, 103, 192);
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = Color.FromArgb(0, 103, 192);
                button.Font = new Font(this.Font, FontStyle.Bold);
                if(disabled)
                {
                    button.BackColor = Color.FromArgb(229, 231, 235);
                    button.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
                }
            }
            button.Click += delegate { click(); };
            if(primary && !disabled)
                AcceptButton = button;
            return button;
        }

        /// <summary>
        /// Danger links are red and others blue; under high contrast the system colors are kept.
        /// ActiveLinkColor matches LinkColor, so clicking doesn't change the color.
        /// </summary>
        LinkLabel Link(string text, bool danger, Action click)
        {
            var link = new LinkLabel { Text = text, AutoSize = true, Margin = Padding.Empty };
            if(danger && !HighContrast)
            {
                link.LinkColor = Color.FromArgb(185, 28, 28);
                link.ActiveLinkColor = link.LinkColor;
            }
            else if(!HighContrast)
            {
                link.LinkColor = Color.FromArgb(0, 103, 192);
                link.ActiveLinkColor = link.LinkColor;
            }
            link.LinkClicked += delegate { click(); };
            return link;
        }

        /// <summary>
        /// A maximum width with zero height lets the auto-sized label wrap at that width and grow
        /// downward.
        /// </summary>
        Label Paragraph(int width, string text, int top)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(width, 0), Margin = new Padding(0, top, 0, 0) };
        }

        /// <summary>
        /// The background comes from the note's kind. The inner width subtracts the box padding on
        /// both sides, width minus Px(20). The title label is left out when the title is empty, as
        /// it is for the opened and stopped notes.
        /// </summary>
        Control NoteBox(Note note, int width)
        {
            var box = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, Padding = new Padding(Px(10)), Margin = new Padding(0, 0, 0, Px(8)),
                MinimumSize = new Size(width, 0), MaximumSize = new Size(width, 0)
            };
            if(!HighContrast)
            {
                switch(note.Kind)
                {
                    case Kind.Ok:
                        box.BackColor = Color.FromArgb(240, 253, 244);
                        break;
                    case Kind.Warn:
                        box.BackColor = Color.FromArgb(255, 251, 235);
                        break;
                    case Kind.Error:
                        box.BackColor = Color.FromArgb(254, 242, 242);
                        break;
                    default:
                        box.BackColor = Color.FromArgb(239, 246, 255);
                        break;
                }
            }
            int inner = width - Px(20);
            if(note.Title.Length > 0)
                box.Controls.Add(new Label
                {
                    Text = note.Title, AutoSize = true, MaximumSize = new Size(inner, 0),
                    Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, Px(2))
                });
            box.Controls.Add(new Label { Text = note.Text, AutoSize = true, MaximumSize = new Size(inner, 0), Margin = Padding.Empty });
            return box;
        }

        /// <summary>
        /// Immutable record; Key is the value that Drop matches against.
        /// </summary>
        sealed class Note
        {
            public Note(string key, Kind kind, string title, string text)
            {
                Key = key;
                Kind = kind;
                Title = title;
                Text = text;
            }

            public string Key { get; }
            public Kind Kind { get; }
            public string Title { get; }
            public string Text { get; }
        }

        /// <summary>
        /// Selects the note background; Info falls to the default branch.
        /// </summary>
        enum Kind
        {
            Info,
            Ok,
            Warn,
            Error,
        }

        /// <summary>
        /// Stopped is the default value, so _state reads Stopped until Begin sets something else.
        /// </summary>
        enum State
        {
            Stopped,
            Starting,
            Running,
            Stopping,
            Blocked,
            FromZip,
            Missing,
            Removed,
            Updating,
        }
    }
}
