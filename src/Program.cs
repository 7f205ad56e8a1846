using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace Galteren {
    // The main window hosts a WebView2 control that shows the UI from ui/index.html.
    internal static class Program {
        // "UITEST" in the exe name = ui-test build: separate folder,
        // separate mutex, no admin requirement.
        public static bool UiTest = Path.GetFileNameWithoutExtension(Application.ExecutablePath)
                                        .ToUpperInvariant().Contains("UITEST");
        // Data folder: the real one is all-users; the UI-test build stays per-user.
        public static string Dir = UiTest
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALTEREN_UITEST")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GALTEREN");
        public static string AppDir = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
        public static string Bin = AppDir;        // engine.ps1
        public static string Ui  = Path.Combine(AppDir, "ui"); // UI files

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        
        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);

        // Per-monitor DPI awareness (v2) where available, otherwise system DPI awareness.
        private static void SetDpiAwareness() { try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { } SetProcessDPIAware(); }

        // Folder of the WebView2 native loader for the current architecture.
        public static string LoaderDir {
            get {
                // ARM64 is chosen by the OS architecture. Otherwise process bitness decides, so a
                // 32-bit process on x64 Windows loads x86.
                string a=(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")??"").ToUpperInvariant();
                return Path.Combine(AppDir,"wv2",(a=="ARM64")?"arm64":(Environment.Is64BitProcess?"x64":"x86"));
            }
        }

        [STAThread]
        static void Main(string[] args) {
            // This must run before any window is created to take effect.
            try { SetDpiAwareness(); } catch {}
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only the uninstall-restore branch reads this flag.
            bool quiet = args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));
            // --preview-uninstall is UI-test only: runs the restore path in preview mode.
            if (UiTest && args.Any(a => a == "--preview-uninstall")) {
                Setup.Preview = true;
                Setup.RestoreForUninstall(false);
                return;
            }
            if (args.Any(a => a.Equals("--uninstall-restore", StringComparison.OrdinalIgnoreCase) ||
                              a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))) {
                Setup.RestoreForUninstall(quiet);
                return;
            }

            // Trial mode: background trial check and reminder.
            if (args.Any(a => a.Equals("--trial-check", StringComparison.OrdinalIgnoreCase))) { Trial.CheckBackground(); return; }
            if (args.Any(a => a.Equals("--trial-remind", StringComparison.OrdinalIgnoreCase))) { Trial.Remind(); return; }
            // --lasso: the helper mode that applies tweaks.
            if (args.Any(a => a.Equals("--lasso", StringComparison.OrdinalIgnoreCase))) { Lasso.Run(); return; }
            // --topo <outfile>: dump of the device topology to the requested file.
            { int ti = Array.FindIndex(args, a => a.Equals("--topo", StringComparison.OrdinalIgnoreCase));
              // If --topo has no path after it, startup carries on to the normal window. Dump
              // errors are swallowed.
              if (ti >= 0 && ti + 1 < args.Length) { try { Lasso.DumpTopo(args[ti + 1]); } catch { } return; } }
            // --auto-update: the background upgrade channel.
            if (args.Any(a => a.Equals("--auto-update", StringComparison.OrdinalIgnoreCase))) { Trial.CheckBackground(); Updater.AutoRun(); return; }
            // --updated: launched after an upgrade to show a notice.
            if (args.Any(a => a.Equals("--updated", StringComparison.OrdinalIgnoreCase))) { Updater.ShowUpdated(); return; }

            // The mutex is held until Application.Run returns, so a second copy is refused for the
            // whole life of the window. Global\ spans all user sessions; the ui-test Local\ name
            // covers only the current session.
            bool created; using (new Mutex(true, UiTest ? "Local\\GALTEREN_UITEST" : "Global\\GALTEREN_Optimizer_v2", out created)) {
                if (!created) { BringExisting(); return; }
                Application.ThreadException += (s, e) => Fatal(e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Fatal(e.ExceptionObject as Exception);

                if (!UiTest && !IsAdmin()) {
                    MessageBox.Show("GALTEREN V2 needs administrator rights to change Windows settings.\n\n"+
                        "Right-click GALTEREN_V2.exe and choose \"Run as administrator\".",
                        "GALTEREN V2", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                try { Directory.CreateDirectory(Dir); } catch { }
                // fail fast with a clear message if the install is incomplete
                string missing = MissingFile();
                if (missing != null) {
                    MessageBox.Show("A program file is missing:\n" + missing + "\n\nPlease reinstall GALTEREN V2 from your account on vendor.example.",
                        "GALTEREN V2", MessageBoxButtons.OK, MessageBoxIcon.Error); return;
                }
                // This blocks until the main form closes. Only this path reaches the
                // pending-installer step, and it does so after the mutex has been released. Every
                // early return skips it.
                Application.Run(new MainForm());
            }
            // Start an installer queued during this session, if any.
            Updater.RunPendingInstaller();
        }

        static void Fatal(Exception ex) {
            // The log write is guarded so the message box still shows when Dir cannot be written.
            try { File.AppendAllText(Path.Combine(Dir, "GALTEREN_activity.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  APP ERROR " + ex + Environment.NewLine); } catch { }
            // ex is null when the unhandled object is not an Exception.
            MessageBox.Show("Something went wrong:\n\n" + (ex == null ? "unknown error" : ex.Message) +
                "\n\nSend a screenshot of this message to support@vendor.example.", "GALTEREN V2", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static bool IsAdmin() {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { return false; }
        }

        public static byte[] Res(string name) {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                // This returns null when no resource has that name.
                if (s == null) return null;
                var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
            }
        }

        private static string MissingFile() {
            string[] need = new[] {
                Path.Combine(Bin, "engine.ps1"),
                Path.Combine(Ui, "index.html"),
                Path.Combine(LoaderDir, "WebView2Loader.dll"),
                Path.Combine(AppDir, "Microsoft.Web.WebView2.Core.dll"),
                Path.Combine(AppDir, "Microsoft.Web.WebView2.WinForms.dll")
            };
            // Only the first missing file in list order is reported.
            foreach (string f in need) if (!File.Exists(f)) return f;
            return null;
        }

        private static void BringExisting() {
            // The lookup is by exact window title, so the existing window is only found while its
            // title is "GALTEREN V2". 9 restores a minimized window before bringing it forward.
            IntPtr h = FindWindow(null, "GALTEREN V2");
            if (h != IntPtr.Zero) { ShowWindow(h, 9); SetForegroundWindow(h); }
        }
    }
}
