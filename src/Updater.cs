/*
 * Checks for, downloads and installs newer releases. Check fetches a manifest string and signature
 * from the update endpoint and verifies them against the embedded RSA public key before parsing.
 * It then accepts only a version above 2.9.8 with an expected https URL prefix and a 64-character
 * SHA-256. Download saves the installer to the temp folder and deletes it if its hash differs. In
 * the app, Handle downloads, stores the path and closes the form so RunPendingInstaller can launch
 * it; AutoRun installs unattended unless the app's mutex shows it running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Management;
using System.Net;
using System.Security;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Galteren {

// Update: fetch a signed manifest from the site, check the signature, download the installer,
// check the checksum, and install it.
internal static class Updater {
    // Matches the private key on the server; the signature on each manifest proves it was
    // released by us and not tampered with on its way through.
    const string PublicKey = "<RSAKeyValue><Modulus>v6P0xdA3aAW9FGk08QU2j/Z2ctFsvPL4+PyG+T/o8dy8eqmAoqzDNctA20EQt7azjfhaesv92LlbxfHDGTd84hdaxbPADlH0V12s2qM9UqhOgyxOJlAe0YyievudRiHxWU1XeYjCfYdjjJSbUoJMHDPO5sfQbHAEjdkqC9pzaM92NsvAA/88pcUNPU09e/mXcUcPay/AzWDUioyG6TjTqMxr2SAWelZ+LSudhYdNhhcc1nqtuJRS5icaIG1jnN7Jml2SaN4eTaO6zQpi5Uilw3RUKdKm67oI9YjKBP61bX39mNJ8Y0T85WMiqwuZzEItX+O6moFVS9s6jo39c+EBfQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Notes are kept under LocalApplicationData, in a separate folder for the UI test build.
    /// </summary>
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.UiTest ? "GALTEREN_UITEST" : "GALTEREN");
    static readonly string NotesFile = Path.Combine(Dir, "update_notes.txt");

    /// <summary>
    /// Fields of a verified manifest; Sha256 is lowercased so it compares directly with the
    /// computed hash.
    /// </summary>
    public class Info { public string Version, Url, Sha256, Notes; }

    static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    static void Log(string s) { try { Directory.CreateDirectory(Program.Dir); File.AppendAllText(Path.Combine(Program.Dir, "GALTEREN_activity.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  UPDATE " + s + Environment.NewLine); } catch { } }

    /// <summary>
    /// Missing or null values read as an empty string, so an incomplete manifest fails the later
    /// checks instead of throwing.
    /// </summary>
    static string S(Dictionary<string, object> m, string k) { object v; return m != null && m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }

    // Valid signature over the exact string the server sent.
    public static bool Verify(string manifest, string sig) {
        // Verifies an RSA SHA-256 signature over the UTF-8 bytes of the manifest text as received,
        // before any parsing. Bad base64, a malformed key or any other exception gives false.
        try {
            using (var rsa = new RSACryptoServiceProvider()) {
                // The key is used for this check only and is not kept in the key store.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PublicKey);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(manifest), "SHA256", Convert.FromBase64String(sig));
            }
        } catch { return false; }
    }

    // Reports a signature problem as an error rather than as "no update".
    public static Info Check(out string error) {
        error = null;
        int code;
        var r = Account.CallPublic("/api/app/update", out code);
        // A null response is reported as "offline", which is the only error AutoRun retries on.
        if (r == null) { error = "offline"; return null; }
        // Any response carrying a none key means no update, whatever its value.
        if (r.ContainsKey("none")) return null;
        string manifest = S(r, "manifest"), sig = S(r, "sig");
        if (!Verify(manifest, sig)) { error = "The update did not pass the signature check."; Log("rejected: bad signature"); return null; }
        Dictionary<string, object> m;
        try { m = J.Deserialize<Dictionary<string, object>>(manifest); } catch { error = "bad manifest"; return null; }
        var info = new Info { Version = S(m, "version"), Url = S(m, "url"), Sha256 = S(m, "sha256").ToLowerInvariant(), Notes = S(m, "notes") };
        Version v; Version cur = new Version("2.9.8");
        // An unparsable version, or one not newer than 2.9.8, is no update rather than an error.
        // Version compares components numerically, so 2.10.0 passes and 2.9.8 does not.
        if (!Version.TryParse(info.Version, out v) || v <= cur) return null;
        // These checks run after the version comparison, so a bad URL on an older version is
        // ignored silently.
        if (!info.Url.StartsWith("https://galteren.com/", StringComparison.OrdinalIgnoreCase) || info.Sha256.Length != 64) { error = "bad manifest"; return null; }
        return info;
    }

    // Downloads the installer and refuses unless the checksum matches what we asked for.
    public static string Download(Info i, Action<int> progress) {
        string tmp = Path.Combine(Path.GetTempPath(), "GALTEREN_update");
        Directory.CreateDirectory(tmp);
        string path = Path.Combine(tmp, "GALTEREN_V2_Setup_" + i.Version + ".exe");
        using (var wc = new WebClient()) {
            wc.Headers["User-Agent"] = "GALTEREN-V2-updater/2.9.8";
            if (progress != null) wc.DownloadProgressChanged += (s, e) => progress(e.ProgressPercentage);
            // Wait blocks the calling thread; a failed download surfaces as an AggregateException,
            // whose inner message Handle reports.
            wc.DownloadFileTaskAsync(new Uri(i.Url), path).Wait();
        }
        string got;
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var f = File.OpenRead(path)) got = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        if (got != i.Sha256) {
            try { File.Delete(path); } catch { }
            Log("rejected: checksum mismatch");
            throw new Exception("The download did not match the signed checksum, so it was deleted.");
        }
        // Remember what is being installed, so the first run after can say what changed.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(NotesFile, i.Version + "\n" + (i.Notes ?? ""), Encoding.UTF8); } catch { }
        return path;
    }

    // The in-app install waits for GALTEREN to close.
    static string pendingFile;
    public static void RunPendingInstaller() {
        // Cleared before use so the installer is started at most once.
        string f = pendingFile; pendingFile = null;
        if (f == null || !File.Exists(f)) return;
        try { RunInstaller(f, "/RELAUNCH=1"); } catch (Exception e) { Log("could not start the installer: " + e.Message); }
    }
    static Process RunInstaller(string f, string flag) {
        Log("installing " + Path.GetFileName(f) + " " + flag);
        string log = Path.Combine(Path.GetTempPath(), "GALTEREN_update_setup.log");
        // The caller's flag is appended after the fixed silent-install options and a log path in
        // the temp folder. The process is returned without waiting for it.
        return Process.Start(new ProcessStartInfo(f, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /LOG=\"" + log + "\" " + flag) { UseShellExecute = false });
    }

    static Info pending;
    /// <summary>
    /// Checks on a worker thread and posts an event only when an update exists; errors are dropped.
    /// On the calling thread, a notes file naming 2.9.8 is deleted and an updated event posted, so
    /// that notice appears once.
    /// </summary>
    public static void StartCheck(MainForm f) {
        System.Threading.Tasks.Task.Run(() => {
            string err;
            var i = Check(out err);
            if (i == null) return;
            pending = i;
            f.PostObj(new Dictionary<string, object> { { "type", "upd" }, { "ev", "available" }, { "version", i.Version }, { "notes", i.Notes ?? "" } });
        });
        // Once per version: say it did it, and what changed.
        try {
            if (File.Exists(NotesFile)) {
                var p = File.ReadAllText(NotesFile, Encoding.UTF8).Split(new[] { '\n' }, 2);
                if (p[0].Trim() == "2.9.8") { File.Delete(NotesFile); f.PostObj(new Dictionary<string, object> { { "type", "upd" }, { "ev", "updated" }, { "version", "2.9.8" }, { "notes", p.Length > 1 ? p[1] : "" } }); }
            }
        } catch { }
    }
    static int busy;
    public static void Handle(MainForm f, Dictionary<string, object> m) {
        // Interlocked.Exchange lets only one install start. busy stays 1 after a successful
        // download because the form closes, and is reset only on failure.
        if (S(m, "op") != "install" || pending == null || Interlocked.Exchange(ref busy, 1) == 1) return;
        var i = pending;
        System.Threading.Tasks.Task.Run(() => {
            try {
                int last = -1;
                // Progress is posted only when the percentage changes.
                string installer = Download(i, p => { if (p != last) { last = p; f.PostObj(new Dictionary<string, object> { { "type", "upd" }, { "ev", "progress" }, { "pct", p } }); } });
                f.PostObj(new Dictionary<string, object> { { "type", "upd" }, { "ev", "installing" } });
                pendingFile = installer;
                // Posted events get 600 ms before the form is closed through BeginInvoke on its
                // own thread.
                System.Threading.Thread.Sleep(600);
                f.BeginInvoke(new Action(() => { f.Close(); }));
            } catch (Exception e) {
                Interlocked.Exchange(ref busy, 0);
                Log("in-app update failed: " + e.Message);
                f.PostObj(new Dictionary<string, object> { { "type", "upd" }, { "ev", "error" }, { "msg", e.InnerException != null ? e.InnerException.Message : e.Message } });
            }
        });
    }

    // ---- Automatic update ----
    public static void AutoRun() {
        string alertTitle = null, alertBody = null;
        try {
            // Give the network a moment right after boot / logon.
            Info i = null; string err = null;
            // Up to four checks 20 seconds apart, and only while the result is offline; a
            // signature or manifest error stops at once.
            for (int tries = 0; tries < 4; tries++) { i = Check(out err); if (i != null || err != "offline") break; Thread.Sleep(20000); }
            // Never install underneath a running GALTEREN.
            bool running = false;
            // An existing named mutex means the app is running, and being denied access to it also
            // counts as running.
            try { System.Threading.Mutex m; if (System.Threading.Mutex.TryOpenExisting("Global\\GALTEREN_Optimizer_v2", out m)) { running = true; m.Dispose(); } } catch (UnauthorizedAccessException) { running = true; } catch { }
            if (i != null && !running) {
                string f = Download(i, null);
                // The installer is not waited for, and returning skips the message alert.
                RunInstaller(f, "/NOTIFY=1");
                return;
            }
            // No update to install: still surface any important message.
            var msg = Account.FirstUnreadImportant();
            if (msg != null) { alertTitle = msg[0]; alertBody = msg[1]; }
        } catch (Exception e) { Log("auto update failed: " + e.Message); }
        // Shown outside the try, after any failure has been logged.
        if (alertTitle != null) Balloon(alertTitle, alertBody);
    }

    // Shows the notice after an update.
    public static void ShowUpdated() {
        string notes = "";
        // Reads the notes without deleting the file.
        try { if (File.Exists(NotesFile)) { var p = File.ReadAllText(NotesFile, Encoding.UTF8).Split(new[] { '\n' }, 2); if (p.Length > 1) notes = p[1]; } } catch { }
        Balloon("GALTEREN V2 updated to 2.9.8", string.IsNullOrWhiteSpace(notes) ? "Open the app to see what's new." : notes);
    }

    /// <summary>
    /// Shows a tray balloon and runs a message loop on the calling thread until it is clicked,
    /// closed or 14 seconds pass; a click launches the app. The title is cut to 60 characters, the
    /// body to 250 with an ellipsis, and an empty body becomes a space.
    /// </summary>
    internal static void Balloon(string title, string body) {
        try {
            Icon ico = null;
            try { byte[] b = Program.Res("app.ico"); if (b != null) ico = new Icon(new MemoryStream(b)); } catch { }
            var ni = new NotifyIcon { Icon = ico ?? SystemIcons.Information, Visible = true, Text = "GALTEREN V2" };
            using (ni) {
                var done = new System.Threading.ManualResetEvent(false);
                ni.BalloonTipClicked += (s, e) => { try { Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true }); } catch { } done.Set(); };
                ni.BalloonTipClosed += (s, e) => done.Set();
                string text = (body ?? "").Trim();
                if (text.Length > 250) text = text.Substring(0, 247) + "...";
                ni.ShowBalloonTip(10000, title.Length > 60 ? title.Substring(0, 60) : title, text.Length == 0 ? " " : text, ToolTipIcon.Info);
                var t = new System.Windows.Forms.Timer { Interval = 300 };
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The timer polls every 300 ms; ExitThread ends the Application.Run loop below.
                t.Tick += (s, e) => { if (done.WaitOne(0) || sw.Elapsed.TotalSeconds > 14) Application.ExitThread(); };
                t.Start();
                Application.Run();
                ni.Visible = false;
            }
        } catch { }
    }
}
}
