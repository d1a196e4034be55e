using System;
using System.Threading;
using System.Windows.Forms;

namespace SapAddOnsLauncher
{
    static class Program
    {
        // One person per machine: the lock is machine-wide ("Global\"), so another Windows user
        // who starts the launcher meets it too.
        const string MachineLock = "Global\\SAPAddOns.Personal.Machine";

        // The event the window of this session waits on (see LauncherForm.Prepare).
        const string ShowEvent = "Local\\SAPAddOns.Personal.Show";

        [STAThread]
        static void Main(string[] args)
        {
            LaunchPaths paths = LaunchPaths.Parse(args);
            Mutex machine = TryTakeMachine();
            // The lock is held and this session has a window waiting for the signal: that window
            // comes to the front and this start ends. Without the event the lock belongs to
            // another user, and the window below shows the Blocked page.
            if (machine == null && SignalShow())
                return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(paths, machine));
        }

        /// <summary>
        /// The per-machine lock, owned by the calling thread, or null when another launcher holds
        /// it. A lock left by a launcher that ended without releasing it is taken over.
        /// </summary>
        public static Mutex TryTakeMachine()
        {
            Mutex machine;
            bool created;
            try { machine = new Mutex(true, MachineLock, out created); }
            // A lock made by another Windows user may not be opened by this one.
            catch (UnauthorizedAccessException) { return null; }
            if (created)
                return machine;
            try
            {
                if (machine.WaitOne(0))
                    return machine;
            }
            catch (AbandonedMutexException) { return machine; }
            machine.Dispose();
            return null;
        }

        // True when a window of this session was asked to come forward.
        static bool SignalShow()
        {
            EventWaitHandle show;
            try
            {
                if (!EventWaitHandle.TryOpenExisting(ShowEvent, out show))
                    return false;
            }
            catch (Exception error) when (error is UnauthorizedAccessException || error is NotSupportedException
                                           || error is System.IO.IOException)
            {
                return false;
            }
            using (show)
                show.Set();
            return true;
        }
    }
}
