/*
 * Tracks a time-limited trial on this machine in a JSON state file and, once the trial has ended,
 * runs a PowerShell engine command that restores the changed settings. Sync reads the account's
 * entitlement data and writes or refreshes the state file under a shared lock. It also schedules
 * engine tasks for one minute after the end time and for a reminder three hours earlier. Revert
 * and SeatRevert share a named mutex so only one restore runs at a time, and both record the
 * outcome on disk. CheckBackground is the periodic entry point: it waits out a trial ending within
 * ten minutes, rechecks the account, then reverts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Galteren {
// Trial: when it ends on this PC the engine restores every setting.
// Backstops: scheduled task and a background check.
internal static class Trial {
    /// <summary>
    /// State file holding ends, seen, reverted and card, plus reverted_at, reverted_ok and reported
    /// after a restore.
    /// </summary>
    static readonly string FilePath = Path.Combine(Program.Dir, "trial.json");
    static readonly string AppliedCopy = Path.Combine(Program.Dir, "trial_applied.json");
    /// <summary>
    /// Only the presence of this file matters to SeatNeedsRevert and SeatReverted; its content just
    /// records the time, count and error of a seat restore.
    /// </summary>
    static readonly string SeatFile = Path.Combine(Program.Dir, "seat_revert.json");
    static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    /// <summary>
    /// Serialises every read-modify-write of the trial file within this process. Exclusion between
    /// processes during a restore comes from the named mutex instead.
    /// </summary>
    static readonly object Lock = new object();
    static volatile bool reverting; public static bool Reverting { get { return reverting; } }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, the same unit as the server's ends_ms.
    /// </summary>
    static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
    static void Log(string s) { try { Directory.CreateDirectory(Program.Dir); File.AppendAllText(Path.Combine(Program.Dir, "GALTEREN_activity.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  TRIAL " + s + Environment.NewLine); } catch { } }

    /// <summary>
    /// Reads MachineGuid through the 64-bit registry view, falling back to the machine name. The
    /// value is trimmed, lowercased, prefixed with a fixed tag and hashed with SHA-256 into 64
    /// lowercase hex characters.
    /// </summary>
    public static string DeviceId() {
        string raw = ""; try { using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) { if (k != null) raw = Convert.ToString(k.GetValue("MachineGuid")); } } catch { }
        if (string.IsNullOrEmpty(raw)) raw = Environment.MachineName;
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("galteren-trial|" + raw.Trim().ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Returns null both for a missing file and for one that cannot be read or parsed, so a corrupt
    /// file counts as no trial.
    /// </summary>
    static Dictionary<string, object> Load() { try { if (File.Exists(FilePath)) return J.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath)); } catch { } return null; }
    static void Save(Dictionary<string, object> d) { try { Directory.CreateDirectory(Program.Dir); File.WriteAllText(FilePath, J.Serialize(d)); } catch (Exception e) { Log("save failed: " + e.Message); } }
    /// <summary>
    /// A null dictionary, missing key or unconvertible value gives 0, which Expired then treats as
    /// an end time already passed.
    /// </summary>
    static long L(Dictionary<string, object> d, string k) { try { return d != null && d.ContainsKey(k) ? Convert.ToInt64(d[k]) : 0L; } catch { return 0L; } }
    /// <summary>
    /// True only for a real boolean true; a string "true" or the number 1 counts as false.
    /// </summary>
    static bool B(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }
    public static Dictionary<string, object> Ent(object account) { var a = account as Dictionary<string, object>; object e; return a != null && a.TryGetValue("ent", out e) ? e as Dictionary<string, object> : null; }
    public static bool HasV2(object account) { return B(Ent(account), "v2"); }
    /// <summary>
    /// Reads ent.trial.ends_ms; 0 means no end time is known.
    /// </summary>
    static long TrialEnds(Dictionary<string, object> e) { object t; return e != null && e.TryGetValue("trial", out t) ? L(t as Dictionary<string, object>, "ends_ms") : 0L; }

    /// <summary>
    /// With v2 set, the local trial file is deleted and the scheduled task removed. Otherwise a new
    /// or changed end time rewrites the state with reverted reset to false, while an unchanged one
    /// only moves seen forward, never back.
    /// </summary>
    public static void Sync(object account) {
        var e = Ent(account); if (e == null) return;
        bool removeTask = false; long taskAt = 0;
        lock (Lock) {
            var d = Load();
            if (B(e, "v2")) {
                if (d != null) { try { File.Delete(FilePath); } catch { } removeTask = true; Log("V2 is active, trial file removed"); }
            } else {
                long ends = TrialEnds(e);
                if (ends > 0) {
                    // A changed end time, such as an extension, starts a fresh record, which also
                    // clears an earlier reverted flag.
                    if (d == null || L(d, "ends") != ends) {
                        d = new Dictionary<string, object> { { "ends", ends }, { "seen", Now() }, { "reverted", false }, { "card", IsCard(e) } };
                        Save(d);
                        // Only a future end gets a scheduled task; an end already past is left for
                        // CheckBackground.
                        if (ends > Now()) taskAt = ends;
                        Log("trial ends " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ends).ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    } else if (Now() > L(d, "seen")) { d["seen"] = Now(); Save(d); }
                }
            }
        }
        // The decisions are captured inside the lock but acted on after it, because RunEngine
        // starts a process that can take minutes.
        if (removeTask) RemoveTask();
        // Outside the lock, never before the file exists
        if (taskAt > 0) { DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The end task fires one minute after the end, so Expired is already true when it
            // runs; for example, ends at 12:00:00 UTC schedules 12:01:00.
            try { RunEngine("trial-task", dt.AddMilliseconds(taskAt + 60000).ToString("o"), Application.ExecutablePath, null); } catch (Exception x) { Log("could not schedule the end task: " + x.Message); }
            // The reminder goes three hours before the end, only if that is still more than a
            // minute away; a trial with two hours left gets none.
            long rem = taskAt - 3L * 3600 * 1000; if (rem > Now() + 60000) { try { RunEngine("trial-task", dt.AddMilliseconds(rem).ToString("o"), Application.ExecutablePath, "remind"); } catch (Exception x) { Log("could not schedule the reminder: " + x.Message); } } }
    }
    /// <summary>
    /// Returns 0 unless the server marks the trial active.
    /// </summary>
    public static long ServerEnds(Dictionary<string, object> e) { return B(e, "trial_active") ? TrialEnds(e) : 0L; }

    // Reported after the account is up. Idempotent: reported only flips on a confirmed success.
    public static void FlushReport() {
        try {
            Dictionary<string, object> d; lock (Lock) d = Load();
            if (d == null || !B(d, "reverted") || B(d, "reported")) return;
            // The reported flag is set on a freshly loaded copy, so fields written between the two
            // loads are kept. It stays false if the report call returns false.
            if (Account.ReportTrial(-1, (int)L(d, "reverted_ok"), null)) lock (Lock) { var cur = Load(); if (cur != null) { cur["reported"] = true; Save(cur); } }
        } catch { }
    }

    static bool IsCard(Dictionary<string, object> e) { object t; return e != null && e.TryGetValue("trial", out t) && B(t as Dictionary<string, object>, "card"); }

    public static bool Expired() {
        var d = Load(); if (d == null) return false;
        long now = Now();
        // Ended when now reaches ends, or when now is more than ten minutes before the last seen
        // time, which catches a clock turned back. For example, seen at 10:00 and now 09:45 counts
        // as expired.
        return now >= L(d, "ends") || now < L(d, "seen") - 10 * 60 * 1000;
    }
    /// <summary>
    /// A restore is still owed when a state file exists, is not marked reverted, and the trial has
    /// expired.
    /// </summary>
    public static bool Pending() { var d = Load(); return d != null && !B(d, "reverted") && Expired(); }
    public static bool Reverted() { var d = Load(); return d != null && B(d, "reverted"); }
    static bool tried;
    /// <summary>
    /// tried is set by the first Revert call in this process and never cleared.
    /// </summary>
    public static bool CanTry() { return !tried; }

    public static object ReapplyIds(object account) {
        // The saved copy of applied ids is returned only for accounts with v2; ReapplyDone deletes
        // it afterwards.
        if (!HasV2(account) || !File.Exists(AppliedCopy)) return null;
        try { return J.DeserializeObject(File.ReadAllText(AppliedCopy)); } catch { return null; }
    }
    public static void ReapplyDone() { try { if (File.Exists(AppliedCopy)) File.Delete(AppliedCopy); } catch { } }

    // Restores every setting once the trial has ended.
    public static int Revert() {
        // Waits up to six minutes for the shared mutex, a little longer than RunEngine's
        // five-minute limit, and an abandoned mutex does not stop the run. Returns 0 without
        // running the engine when nothing is pending, for example after another process already
        // reverted.
        tried = true;
        // The UI test build uses a session-local name so it does not contend with the global one.
        using (var guard = new System.Threading.Mutex(false, Program.UiTest ? "Local\\GALTEREN_TrialRevert_UITEST" : "Global\\GALTEREN_TrialRevert")) {
            try { guard.WaitOne(TimeSpan.FromMinutes(6)); } catch (AbandonedMutexException) { }
            try {
                if (!Pending()) return 0;
                // Reverting reads true while the engine runs and is cleared in finally, even when
                // the engine throws.
                reverting = true;
                int ok = 0; string err = null;
                try { ok = RunEngine("trial-revert", null, null, null); } catch (Exception e) { err = e.Message; }
                if (err == null) {
                    // Only an error-free run marks the trial reverted. On failure the file stays
                    // unreverted, so Pending stays true and a later check retries.
                    lock (Lock) { var c = Load() ?? new Dictionary<string, object>(); c["reverted"] = true; c["reverted_at"] = Now(); c["reverted_ok"] = ok; c["reported"] = false; Save(c); }
                    RemoveTask();
                    Log("trial ended, " + ok + " settings restored");
                    FlushReport();
                } else { Log("trial revert failed: " + err); Account.ReportTrial(-1, -1, err); }
                return ok;
            } finally { reverting = false; try { guard.ReleaseMutex(); } catch { } }
        }
    }
    static void RemoveTask() { try { RunEngine("trial-task-remove", null, null, null); } catch { } }

    static volatile bool seatReverting;
    public static bool SeatReverting { get { return seatReverting; } }
    public static bool SeatReverted() { return File.Exists(SeatFile); }
    public static void SeatClear() { try { if (File.Exists(SeatFile)) File.Delete(SeatFile); } catch { } }
    /// <summary>
    /// A seat restore is owed when a backup or applied-settings file exists and no seat restore has
    /// run or is running.
    /// </summary>
    public static bool SeatNeedsRevert() {
        if (seatReverting || File.Exists(SeatFile)) return false;
        return File.Exists(Path.Combine(Program.Dir, "yedek.json")) || File.Exists(Path.Combine(Program.Dir, "applied.json"));
    }
    public static int SeatRevert() {
        using (var guard = new System.Threading.Mutex(false, Program.UiTest ? "Local\\GALTEREN_TrialRevert_UITEST" : "Global\\GALTEREN_TrialRevert")) {
            try { guard.WaitOne(TimeSpan.FromMinutes(6)); } catch (AbandonedMutexException) { }
            try {
                if (!SeatNeedsRevert()) return 0;
                seatReverting = true;
                int ok = 0; string err = null;
                try { ok = RunEngine("trial-revert", null, null, null); } catch (Exception e) { err = e.Message; }
                // The marker is written even when the engine failed, so a failed seat restore is
                // not retried until SeatClear removes it.
                try { File.WriteAllText(SeatFile, J.Serialize(new Dictionary<string, object> { { "at", Now() }, { "ok", ok }, { "err", err ?? "" } })); } catch { }
                Log(err == null ? "PC lost its place on the account, " + ok + " settings restored" : "seat revert failed: " + err);
                return ok;
            } finally { seatReverting = false; try { guard.ReleaseMutex(); } catch { } }
        }
    }

    public static void Remind() {
        try {
            // No reminder once the trial is reverted or already expired.
            var d = Load(); if (d == null || B(d, "reverted") || Expired()) return;
            long end = L(d, "ends");
            string at = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(end).ToLocalTime().ToString("HH:mm");
            // Whole minutes left, rounded down and never negative; 125 minutes shows as 2h 5m, 45
            // as 45 min.
            long mins = Math.Max(0, (end - Now()) / 60000);
            Updater.Balloon("Your GALTEREN V2 trial ends in " + (mins >= 60 ? (mins / 60) + "h " + (mins % 60) + "m" : mins + " min"),
                B(d, "card") ? "Your plan starts at " + at + ". Don't want it? Cancel in your profile on galteren.com before then and every change is undone."
                             : "Keep it from $2.50/month, or do nothing: at " + at + " every change is undone automatically.");
            Log("reminder shown");
        } catch (Exception e) { Log("reminder failed: " + e.Message); }
    }

    /// <summary>
    /// Runs one engine.ps1 command in Windows PowerShell with no window, passing -Arg, -Arg2 and
    /// -Arg3 only when non-null. It returns the count of stdout lines starting with @@ that report
    /// a step with ok true. An @@ error line, or on a non-zero exit the first stderr line, becomes
    /// an exception, and a run over five minutes is killed.
    /// </summary>
    internal static int RunEngine(string cmd, string a1, string a2, string a3) {
        int ok = 0; string err = null;
        string engine = Path.Combine(Program.Bin, "engine.ps1");
        if (!File.Exists(engine)) throw new Exception("engine.ps1 is missing.");
        string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        var args = new StringBuilder("-NoLogo -NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File \"" + engine + "\" -Cmd " + cmd);
        if (a1 != null) args.Append(" -Arg \"").Append(a1).Append('"'); if (a2 != null) args.Append(" -Arg2 \"").Append(a2).Append('"'); if (a3 != null) args.Append(" -Arg3 \"").Append(a3).Append('"');
        var psi = new ProcessStartInfo(ps, args.ToString()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Program.Bin };
        // The engine is given the data directory through this environment variable.
        psi.EnvironmentVariables["GALTEREN_DIR"] = Program.Dir;
        using (var p = Process.Start(psi)) {
            var errBuf = new StringBuilder();
            // Stderr is drained asynchronously while stdout is read on this thread, so neither
            // pipe can fill and stall the process. Capture stops growing once it passes about 2000
            // characters.
            p.ErrorDataReceived += (s, e) => { if (e.Data != null && errBuf.Length < 2000) errBuf.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            string ln;
            while ((ln = p.StandardOutput.ReadLine()) != null) {
                if (!ln.StartsWith("@@")) continue;
                // Matching is by substring on the raw line, so the fields must appear with exactly
                // this spelling and no spaces.
                if (ln.Contains("\"t\":\"step\"")) { if (ln.Contains("\"ok\":true")) ok++; }
                else if (ln.Contains("\"t\":\"error\"")) err = ln.Substring(2);
            }
            if (!p.WaitForExit(300000)) { try { p.Kill(); } catch { } throw new Exception("took too long"); }
            // Stderr is used only when the exit code is non-zero and no @@ error was seen.
            if (err == null && p.ExitCode != 0 && errBuf.Length > 0) err = errBuf.ToString().Trim().Split('\n')[0];
        }
        if (err != null) throw new Exception(err);
        return ok;
    }

    public static void CheckBackground() {
        try {
            var d = Load();
            // The log line states which branch applies: no file, already undone, ended, or seconds
            // left.
            Log("check: " + (d == null ? "no trial file at " + FilePath : B(d, "reverted") ? "already undone" : Expired() ? "trial ended" : "ends in " + (L(d, "ends") - Now()) / 1000 + " s"));
            if (d != null && !B(d, "reverted") && !Expired()) {
                long left = L(d, "ends") - Now();
                // A trial ending within ten minutes is waited out here plus two seconds, so the
                // revert happens in this run; 90 s left sleeps 92 s.
                if (left > 0 && left < 10 * 60 * 1000) Thread.Sleep((int)left + 2000);
            }
            if (!Pending()) return;
            var acct = Account.FetchAccount();
            // The account is refreshed first, so a trial that became v2 or was extended is synced
            // rather than reverted.
            if (acct != null) { Sync(acct); if (HasV2(acct)) return; }
            if (!Pending()) return;          // the task got there first
            Revert();
            // The notice depends on the state file recording a completed restore, not on the count
            // Revert returned.
            if (Reverted()) Updater.Balloon("Your GALTEREN V2 trial has ended", "Every setting GALTEREN changed was put back. Get V2 to turn them back on in one click.");
        } catch (Exception e) { Log("background check failed: " + e.Message); }
    }
}
}
