using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Galteren
{
    // Borderless optimizer window: the WebView2 UI fills it and draws its own header
    // (drag, minimize, close). The UI talks to the engine over WebView2's JSON message bridge;
    // every engine run is a hidden powershell child process, gated by the account checks.
    // Each run streams the engine's output line by line: @@-prefixed lines are event JSON,
    // everything else plain text. Every job ends with an "end" message carrying a code.
    internal class MainForm : Form
    {
        private const int BaseW = 1200, BaseH = 760;   // design size
        private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
        private Microsoft.Web.WebView2.WinForms.WebView2 web;
        private readonly JavaScriptSerializer json;
        private readonly Dictionary<int, Process> jobs;  // job id -> live powershell child
        private const int SpareCount = 2;                // keep this many engines pre-loaded & idle
        private bool updChecked;

        // Zoom applied to the WebView2 when the design size had to be shrunk to fit the working area.
        private double fit = 1.0;

        public MainForm()
        {
            Text = "GALTEREN V2";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(8, 9, 11);
            AutoScaleMode = AutoScaleMode.None;
            MaximizeBox = false;
            // Engine payloads can be several MB - raise the 2 MB default well past any real payload.
            json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            jobs = new Dictionary<int, Process>();
            try { byte[] ico = Program.Res("app.ico"); if (ico != null) Icon = new Icon(new MemoryStream(ico)); } catch { }
            // Size the UI to the system display scaling first (100% -> 1200x760; 200% -> 2400x1520),
            // then shrink it to fit the working area if needed; the WebView2 zoom follows (fit).
            float dpiScale = 1f;
            // Where GetDpiForSystem is not available, the catch keeps the scale at 100%.
            try { dpiScale = GetDpiForSystem() / 96f; } catch { }
            ClientSize = new Size((int)(BaseW * dpiScale), (int)(BaseH * dpiScale));
            var wa = Screen.PrimaryScreen.WorkingArea;
            if (ClientSize.Width > wa.Width || ClientSize.Height > wa.Height)
            {
                // Example at 200% on a 1920x1040 working area: 2400x1520 is scaled by min(0.8,
                // 0.684) x 0.96 = 0.657, giving 1576x998 and a zoom of 0.657.
                float shrink = Math.Min((float)wa.Width / ClientSize.Width, (float)wa.Height / ClientSize.Height) * 0.96f;
                ClientSize = new Size((int)(ClientSize.Width * shrink), (int)(ClientSize.Height * shrink));
                fit = shrink;
            }
            web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(8, 9, 11) };
            Controls.Add(web);
            Load += async delegate
            {
                FillSpares();   // pre-load the engines now, while WebView2 is still spinning up
                await InitWeb();
            };
            FormClosing += delegate { Account.Stop(); KillAll(); };
        }

        // Drop shadow (CS_DROPSHADOW) and taskbar minimize (WS_MINIMIZEBOX) for the borderless window.
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; cp.Style |= 0x00020000; return cp; }
        }

        // Round corners (Windows 11) and a dark frame via DWM; ignored where unsupported.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { int pref = 2; DwmSetWindowAttribute(Handle, 33, ref pref, 4); } catch { }   // DWMWCP_ROUND
            try { int dark = 1; DwmSetWindowAttribute(Handle, 20 /* dark title bar */, ref dark, 4); } catch { }
        }

        private async Task InitWeb()
        {
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(Program.LoaderDir);
                string cdp = Program.UiTest ? Environment.GetEnvironmentVariable("GALTEREN_CDP") : null;  // UI-test harness: automation endpoint
                var opts = new CoreWebView2EnvironmentOptions(
                    "--disable-features=msSmartScreenProtection --force-color-profile=srgb --autoplay-policy=no-user-gesture-required" +
                    ((!string.IsNullOrEmpty(cdp) && Regex.IsMatch(cdp, "^[0-9]{4,5}$")) ? " --remote-debugging-port=" + cdp : ""));
                // The WebView2 profile data lives under the app folder.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Dir, "webview2"), opts);
                await web.EnsureCoreWebView2Async(env);
                // Zoom is only changed when the window had to shrink, so at full size WebView2
                // keeps its own DPI handling.
                if (fit < 0.999) web.ZoomFactor = fit;
            }
            catch (Exception ex)
            {
                if (MessageBox.Show("GALTEREN V2 needs Microsoft Edge WebView2, which is missing or broken on this PC.\n\nClick OK to open the free download page from Microsoft, install it, then open the app again.\n\n(" + ex.Message + ")",
                        "GALTEREN V2", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    Shell("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            }
            var core = web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = Program.UiTest && Environment.GetEnvironmentVariable("GALTEREN_DEVTOOLS") == "1";
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.SetVirtualHostNameToFolderMapping("app.galteren", Program.Ui, CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += OnMessage;
            core.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
                Shell(e.Uri);   // external links always go to the system browser
            };
            core.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // The trailing slash makes this match the virtual host exactly, not a longer host
                // name that starts with it.
                if (!e.Uri.StartsWith("https://app.galteren/")) { e.Cancel = true; Shell(e.Uri); }
            };
            core.NavigationCompleted += delegate (object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // The update check runs once, after the first page load, so the UI is there to
                // receive what it posts.
                if (!updChecked) { updChecked = true; Updater.StartCheck(this); }
            };
            core.Navigate("https://app.galteren/index.html");
        }

        // Bridge calls arrive on the UI thread: BeginInvoke forwards posts from background
        // threads (the ready/error messages, and all output) onto it.
        public void PostObj(object o) { Post(json.Serialize(o)); }
        private void Post(string raw)
        {
            // After disposal BeginInvoke would throw. The catch covers the window closing between
            // this check and the call.
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    // Before CoreWebView2 exists, posts are dropped.
                    try { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(raw); } catch { }
                }));
            }
            catch { }
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            try { m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            string type = Str(m, "type");
            switch (type)
            {
                case "run":
                    int job = Convert.ToInt32(m["job"]);
                    var args = new List<string>();
                    object a;
                    if (m.TryGetValue("args", out a) && a is ArrayList)
                        foreach (object o in (ArrayList)a) args.Add(Convert.ToString(o));
                    string rc = Str(m, "cmd");
                    if (!Account.MayRun(rc, args))
                    {
                        // A denied run still gets an error and an "end" with code 1, so the UI can
                        // close the job.
                        Post("{\"type\":\"ev\",\"job\":" + job + ",\"data\":{\"t\":\"error\",\"msg\":" + json.Serialize(Account.DenyMessage()) + "}}");
                        Post("{\"type\":\"end\",\"job\":" + job + ",\"code\":1}");
                        break;
                    }
                    if (Account.TicketNeeded(rc, args))
                    {
                        // Refresh the account off the UI thread, then start the run back on it.
                        Task.Run(new Action(delegate
                        {
                            try { Account.FetchAccount(); } catch { }
                            // The run starts even if the refresh throws. It goes back to the UI
                            // thread because RunEngine and the job bookkeeping start there.
                            try { BeginInvoke(new Action(delegate { RunEngine(job, rc, args); })); } catch { }
                        }));
                        break;
                    }
                    RunEngine(job, rc, args);
                    break;
                case "acct": Account.Handle(this, m); break;   // auth / activate ops (Account.cs)
                case "upd": Updater.Handle(this, m); break;    // update.check / update.install (Updater.cs)
                case "drag":
                    // The web view holds the mouse capture. Releasing it and sending a caption
                    // click lets Windows run a native window drag.
                    ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                    break;
                case "min": WindowState = FormWindowState.Minimized; break;
                case "close": Close(); break;
                case "url":
                    string u = Str(m, "url");
                    // Only https links are handed to the shell.
                    if (u.StartsWith("https://")) Shell(u);
                    break;
                case "open":
                    string p = Str(m, "path");
                    if (File.Exists(p)) Shell(p);   // engine-created artifact only
                    break;
                case "copy":
                    try { Clipboard.SetText(Str(m, "text")); } catch { }
                    break;
                case "beep":
                    try { SystemSounds.Asterisk.Play(); } catch { }
                    break;
                case "restart":
                    // Short countdown rather than an instant reboot.
                    try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5 /c \"GALTEREN V2: restarting to finish optimization\"") { CreateNoWindow = true, UseShellExecute = false }); }
                    catch { }
                    break;
            }
        }

        private static string Str(Dictionary<string, object> m, string k)
        {
            object o; return (m.TryGetValue(k, out o) && o != null) ? Convert.ToString(o) : "";
        }

        private static void Shell(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
        }

        // ---------- engine process(es) ----------
        // Each engine run is its own child of this app so jobs can overlap.
        // Arguments are quoted per the CreateProcess command-line rules (backslash and quote escaping).
        private static string Q(string a)
        {
            // Plain arguments pass unchanged. An empty string is quoted to "" so it still counts
            // as an argument. Example: say "hi" becomes "say \"hi\"".
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int bs = 0;
            foreach (char c in a)
            {
                // Backslashes are held back, because they are only doubled before a quote.
                // Example: a\b stays a\b, but a\"b becomes a\\\"b inside the quotes.
                if (c == '\\') { bs++; continue; }
                if (c == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); bs = 0; continue; }
                sb.Append('\\', bs); bs = 0; sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. Example: C:\x
            // y\ becomes "C:\x y\\".
            sb.Append('\\', bs * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // Full path to Windows PowerShell, not a bare "powershell.exe" resolved through PATH.
        private static string PsExe
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"); }
        }

        // Prepares a child process (not yet started) to run the engine with the given RunEngine
        // argument string (" -Cmd ... -Arg ...") or, if stdin is set, in spare mode (the command is
        // then fed as a hex-encoded line). UseShellExecute=false + CreateNoWindow is
        // what keeps the console window from ever appearing.
        private static ProcessStartInfo EnginePsi(string argline, bool stdin)
        {
            var psi = new ProcessStartInfo(PsExe,
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File " + Q(Path.Combine(Program.Bin, "engine.ps1")) + argline) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = stdin,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Program.Bin
            };
            // The engine gets the app folder through this environment variable, not through its
            // arguments.
            psi.EnvironmentVariables["GALTEREN_DIR"] = Program.Dir;
            return psi;
        }

        // Keeps SpareCount engines sitting idle (started at below-normal priority) so an
        // optimization starts straight away instead of waiting on a cold powershell.exe;
        // dead spares are dropped and replaced on every call.
        public void FillSpares()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    lock (spares)
                    {
                        // A spare whose state cannot be read is dropped along with the exited
                        // ones.
                        spares.RemoveAll(delegate(Process x) { try { if (x.HasExited) { x.Dispose(); return true; } } catch { return true; } return false; });
                        // Stops refilling once the form is disposed. The lock serialises this with
                        // TakeSpare and KillAll.
                        while (spares.Count < SpareCount && !IsDisposed)
                        {
                            var p = new Process { StartInfo = EnginePsi(" -Cmd __spare", true) };
                            p.Start();
                            // Idle spares run below normal so they do not compete with running
                            // jobs.
                            try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                            spares.Add(p);
                        }
                    }
                }
                catch { }
            });
        }

        private readonly List<Process> spares = new List<Process>();

        private Process TakeSpare()
        {
            lock (spares)
                while (spares.Count > 0)
                {
                    // Spares are handed out oldest first. Dead ones are disposed and skipped until
                    // a live one turns up or the list is empty.
                    Process p = spares[0]; spares.RemoveAt(0);
                    // A spare is raised back to Normal priority once it becomes a real job.
                    try { if (!p.HasExited) { try { p.PriorityClass = ProcessPriorityClass.Normal; } catch { } return p; } }
                    catch { }
                    try { p.Dispose(); } catch { }
                }
            return null;
        }

        private static string Hex(string x)
        {
            // Hex output holds only 0-9a-f, so tabs or newlines inside an argument cannot break
            // the tab/newline framing. null counts as empty. Example: "ab" becomes "6162".
            var b = Encoding.UTF8.GetBytes(x ?? "");
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte c in b) sb.Append(c.ToString("x2"));
            return sb.ToString();
        }

        // Runs one engine command; forwards each engine line to the UI tagged with the job id,
        // then the job's final "end" (or an "error" + "end" pair on failure).
        private void RunEngine(int job, string cmd, List<string> args)
        {
            var argline = new StringBuilder(" -Cmd ").Append(Q(cmd));
            string[] flags = { "-Arg", "-Arg2", "-Arg3" };
            for (int i = 0; i < args.Count && i < 3; i++)
                argline.Append(' ').Append(flags[i]).Append(' ').Append(Q(args[i].Length == 0 ? " " : args[i]));
            int plen = 0;
            foreach (string s in args) plen += s.Length;
            // The total counts every argument, including any past the third. Anything over 300
            // characters gets a fresh process with the arguments on its command line.
            Process p = (plen <= 300) ? TakeSpare() : null;  // short argument sets go to a pre-loaded spare
            bool useSpare = p != null;
            if (!useSpare) p = new Process { StartInfo = EnginePsi(argline.ToString(), false) };
            // Without this, the Exited handler never runs and the job never gets its "end".
            p.EnableRaisingEvents = true;
            var err = new StringBuilder();
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;   // the final null is the pipe-closed marker,
                string t = e.Data;            // not a real line
                // The text after @@ goes in unescaped as the data value, so the engine must write
                // it as a single JSON value on one line.
                if (t.StartsWith("@@")) Post("{\"type\":\"ev\",\"job\":" + job + ",\"data\":" + t.Substring(2) + "}");
                else if (t.Trim().Length > 0) Post("{\"type\":\"line\",\"job\":" + job + ",\"text\":" + json.Serialize(t) + "}");
            };
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                // The check runs before each append, so the last line kept can take the buffer a
                // little past 4000 characters.
                if (e.Data != null && err.Length < 4000) err.AppendLine(e.Data);
            };
            p.Exited += delegate
            {
                int code = 0;
                // Parameterless WaitForExit also waits for the redirected output to finish, so
                // every line and ev post for this job goes out before its "end".
                try { p.WaitForExit(); code = p.ExitCode; } catch { }
                lock (jobs) { jobs.Remove(job); }
                if (code != 0 && err.Length > 0)
                    Post("{\"type\":\"ev\",\"job\":" + job + ",\"data\":{\"t\":\"error\",\"msg\":" +
                        json.Serialize(err.ToString().Trim().Split('\n').FirstOrDefault(x => x.Trim().Length > 0) ?? "Engine error") + "}}");
                Post("{\"type\":\"end\",\"job\":" + job + ",\"code\":" + code + "}");
                p.Dispose();
            };
            try
            {
                // A new process is added to jobs before it starts, under the same lock Exited uses
                // to remove it, so KillAll always sees it and the removal cannot come before the
                // add. A spare is already running.
                lock (jobs) { jobs[job] = p; if (!useSpare) p.Start(); }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (useSpare)
                {
                    // The idle spare gets the real command fed over its stdin as one line:
                    // the hex-encoded command and three hex-encoded arguments, tab-separated.
                    var hex = new StringBuilder(Hex(cmd));
                    // A missing argument becomes an empty field, so the line always has four
                    // tab-separated fields.
                    for (int i = 0; i < 3; i++) hex.Append('\t').Append(Hex(i < args.Count ? (args[i].Length == 0 ? " " : args[i]) : ""));
                    hex.Append('\n');
                    // ASCII is enough because the line is only hex digits, tabs and a newline.
                    var b = Encoding.ASCII.GetBytes(hex.ToString());
                    p.StandardInput.BaseStream.Write(b, 0, b.Length);
                    p.StandardInput.BaseStream.Flush();
                    p.StandardInput.Close();   // if the spare has already died, end the job here
                    if (p.HasExited)           // unless its Exited handler did so first
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            Thread.Sleep(300);  // give the Exited handler time to run first
                            bool still; lock (jobs) { still = jobs.ContainsKey(job); }
                            // The fallback posts an "end" only if the Exited handler has not
                            // already taken the job out of jobs.
                            if (still) { lock (jobs) { jobs.Remove(job); } Post("{\"type\":\"end\",\"job\":" + job + ",\"code\":0}"); }
                        });
                }
                // Runs after every job, whether or not it used a spare, to top the pool back up.
                FillSpares();  // this job (or a retired spare) needs replacing
            }
            catch (Exception ex)
            {
                lock (jobs) { jobs.Remove(job); }
                Post("{\"type\":\"ev\",\"job\":" + job + ",\"data\":{\"t\":\"error\",\"msg\":" +
                    json.Serialize("Could not start PowerShell: " + ex.Message) + "}}");
                Post("{\"type\":\"end\",\"job\":" + job + ",\"code\":1}");
            }
        }

        private void KillAll()
        {
            lock (spares)
            {
                foreach (Process p in spares)
                    try { if (!p.HasExited) p.Kill(); } catch { }
                spares.Clear();
            }
            lock (jobs)
                foreach (Process p in jobs.Values)
                    try
                    {
                        if (!p.HasExited)  // kill the running job with its whole process tree
                            Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + p.Id + " /T /F") { CreateNoWindow = true, UseShellExecute = false });
                    }
                    catch { }
        }

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
    }
}
