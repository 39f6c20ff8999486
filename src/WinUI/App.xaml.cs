using Microsoft.UI.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.ApplicationModel;

namespace GarmeTo.POS.WinUI
{
    /// <summary>
    /// Application class hosting the MAUI pipeline on Windows.
    /// Enforces a single POS instance — a second launch just brings the running window to the
    /// front (e.g. double-clicking the desktop icon again) instead of opening a duplicate terminal.
    /// </summary>
    public partial class App : MauiWinUIApplication
    {
        // Held for the process lifetime; the OS releases it when we exit.
        private static Mutex? _instanceLock;
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(nint hWnd);

        /// <summary>
        /// Instance check runs first so a duplicate launch exits before touching the WebView2
        /// profile or building any UI.
        /// </summary>
        public App()
        {
            if (!ClaimSingleInstance())
            {
                Log("already running; bringing the existing window to the front and exiting");
                ActivateRunningInstance();
                // Exits the process directly, so no MAUI startup or window creation happens for a
                // second launch.
                Environment.Exit(0);
            }

            // Keep the WebView2 profile out of a read-only install folder.
            UseWritableWebViewProfile();

            // Runs only after the profile variable is set, since WebView2 reads it when it first
            // creates its environment.
            this.InitializeComponent();
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

        /// <summary>
        /// Points WebView2's profile at %LocalAppData% when the app folder is read-only
        /// (i.e. installed under Program Files). A launcher-supplied
        /// WEBVIEW2_USER_DATA_FOLDER is always respected.
        /// </summary>
        private static void UseWritableWebViewProfile()
        {
            // A folder already set by the launcher is kept unchanged.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
                return;

            // Probes by writing an actual file, because a folder's attributes do not show whether
            // this user may write there.
            if (CanWrite(AppContext.BaseDirectory))
                return;

            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarmeTo POS", "WebView2");

            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", fallback);
            Log($"app folder is read-only; WebView2 profile in {fallback}");
        }

        private static bool CanWrite(string dir)
        {
            try
            {
                // Process id in the file name keeps two launches from colliding on the same probe
                // file.
                var probe = Path.Combine(dir, $".write-probe-{Environment.ProcessId}");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        private static bool ClaimSingleInstance()
        {
            // A relaunch can arrive while the old process still holds the mutex, so wait
            // briefly for it to exit before deciding the instance is a duplicate.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    // The Global\ prefix makes the lock cover every session on the machine, not
                    // just the current desktop.
                    _instanceLock = new Mutex(initiallyOwned: true, @"Global\GarmeToPOS.SingleInstance", out var owned);
                    if (owned)
                        return true;

                    // Not owned: drop this handle so a later try asks again instead of reusing a
                    // copy that was never owned.
                    _instanceLock.Dispose();
                    _instanceLock = null;
                }
                catch (AbandonedMutexException)
                {
                    // The previous owner died without releasing it — we own it now.
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    // Mutex held by another user with no query rights — respect the
                    // existing instance rather than stack another terminal.
                    return false;
                }

                // Someone holds the lock; a live instance with a window is a real duplicate, while
                // one without a window is taken to be still exiting.
                if (RunningInstance() != null)
                    return false;          // a real duplicate — hand over to it

                Thread.Sleep(500);          // stale instance still exiting; retry
            }

            Log("gave up waiting for the previous instance to release the lock");
            return false;
        }

        /// <summary>The running POS instance, if any (matched on executable name).</summary>
        private static Process? RunningInstance()
        {
            var self = Process.GetCurrentProcess();
            // Matched on process name only, so any process with the same executable name counts as
            // an instance.
            foreach (var candidate in Process.GetProcessesByName(self.ProcessName))
            {
                if (candidate.Id == self.Id) continue;

                try
                {
                    // A process with no main window yet is skipped, so an instance still starting
                    // up is not picked.
                    if (!candidate.HasExited && candidate.MainWindowHandle != IntPtr.Zero)
                        return candidate;
                }
                catch { /* process exited between scan and query */ }
            }
            return null;
        }

        /// <summary>
        /// Startup breadcrumb in the temp folder, written before the app's own logging is
        /// available so that a failure in the mutex claim or WebView2 profile setup leaves a trace.
        /// </summary>
        private static void Log(string line)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "GarmeToPOS-start.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch { /* never let a log write abort startup */ }
        }

        /// <summary>
        /// Brings the running instance's window to the foreground via Win32.
        /// </summary>
        private static void ActivateRunningInstance()
        {
            var first = RunningInstance();
            if (first == null)
                return;         // it exited in the meantime; nothing to focus

            var window = first.MainWindowHandle;
            // A minimised window must be restored first, otherwise it would stay minimised on the
            // taskbar.
            if (IsIconic(window))
                ShowWindow(window, SW_RESTORE);

            SetForegroundWindow(window);
        }
    }
}
