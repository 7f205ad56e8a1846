/*
 * Runs the program and its engine as separate processes, each inside its own Box data folder. The
 * tests check the registry and task state the box records, the files left in the data folder and
 * the activity log. Trialled builds the common starting point: an existing GameBar value, three
 * tweaks applied and both trial tasks. The last test instead calls Trial.Sync in this test
 * process, which relies on InProcess pointing Program.Dir, Program.Bin and GALTEREN_WINSTATE at a
 * shared temp folder first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Galteren.Tests
{
    // J11, J12, J15-J18: the program's switches, each run as a process with its own data folder.
    public class CliTests
    {
        const string GameBar = "\"HKCU\\Software\\Microsoft\\GameBar\" /v AutoGameModeEnabled";

        /// <summary>
        /// Unix milliseconds, the unit these tests write into trial.json's ends and seen.
        /// </summary>
        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
        static string F(Box box, string name) { return Path.Combine(box.Data, name); }
        static void TrialFile(Box box, long ends)
        {
            // Writes the trial record by hand, with reverted and card both false, so ends alone
            // differs between the cases.
            File.WriteAllText(F(box, "trial.json"), "{\"ends\":" + ends + ",\"seen\":" + Now() + ",\"reverted\":false,\"card\":false}");
        }
        static string Reg(Box box) { return Box.J.Serialize(box.Win("reg")); }

        // What a trial leaves behind: a value that was there before, tweaks applied, both trial tasks.
        static string Trialled(Box box)
        {
            // The value exists before the tweaks, so restoring has to bring an earlier value back
            // rather than just delete one.
            Assert.StartsWith("0:", box.Reg("add " + GameBar + " /t REG_DWORD /d 0 /f"));
            string before = Reg(box);
            Assert.Equal(0, box.Engine(null, "apply", "gamedvr,gamemode,sysresp"));
            // Both tasks are set two hours ahead, so neither fires during the test.
            string when = DateTime.UtcNow.AddHours(2).ToString("o");
            Assert.Equal(0, box.Engine(null, "trial-task", when, box.Exe));
            Assert.Equal(0, box.Engine(null, "trial-task", when, box.Exe, "remind"));
            Assert.Equal(2, box.Win("tasks").Count);
            return before;
        }

        [Fact]
        public void TrialCheckRevertsOnlyAnEndedTrial()
        {
            using (var box = new Box())
            {
                string before = Trialled(box), applied = Reg(box);
                // One hour is left, so the check must change nothing.
                TrialFile(box, Now() + 3600 * 1000);
                Assert.Equal(0, box.Cli("--trial-check"));
                Assert.Equal(applied, Reg(box));
                Assert.Equal(2, box.Win("tasks").Count);
                Assert.Contains("\"reverted\":false", File.ReadAllText(F(box, "trial.json")));

                // The trial ended a minute ago: the check must restore the snapshot, remove both
                // tasks, mark reverted and keep trial_applied.json.
                TrialFile(box, Now() - 60 * 1000);
                Assert.Equal(0, box.Cli("--trial-check"));
                Assert.Equal(before, Reg(box));
                Assert.Empty(box.Win("tasks"));
                Assert.Contains("\"reverted\":true", File.ReadAllText(F(box, "trial.json")));
                Assert.Contains("sysresp", File.ReadAllText(F(box, "trial_applied.json")));
                Assert.Contains("TRIAL trial ended, 3 settings restored", box.Log);
            }
        }

        [Fact]
        public void TrialRemindShowsOnlyWhileTheTrialRuns()
        {
            using (var box = new Box())
            {
                TrialFile(box, Now() + 2 * 3600 * 1000);
                Assert.Equal(0, box.Cli("--trial-remind"));
                Assert.Contains("TRIAL reminder shown", box.Log);
                // The log is deleted, so any "reminder" entry can only come from the second run.
                File.Delete(F(box, "GALTEREN_activity.log"));
                TrialFile(box, Now() - 60 * 1000);
                Assert.Equal(0, box.Cli("--trial-remind"));
                Assert.DoesNotContain("reminder", box.Log);
            }
        }

        [Fact]
        public void UninstallQuietPutsBackEverythingAndForgetsTheAccount()
        {
            using (var box = new Box())
            {
                string before = Trialled(box);
                // lasso-set adds a third task, which uninstall must remove along with the two
                // trial tasks.
                LassoOn(box);
                Assert.Equal(3, box.Win("tasks").Count);
                File.WriteAllText(F(box, "account.dat"), "stored account");
                Assert.Equal(0, box.Cli("--uninstall --quiet"));
                Assert.Equal(before, Reg(box));
                Assert.Empty(box.Win("tasks"));
                Assert.False(File.Exists(F(box, "account.dat")));
                // Three, because gamedvr, gamemode and sysresp were applied.
                Assert.Contains("SETUP uninstall: 3 settings restored", box.Log);
            }
        }

        [Fact]
        public void PreviewUninstallChangesNothing()
        {
            using (var box = new Box())
            {
                Trialled(box);
                File.WriteAllText(F(box, "account.dat"), "stored account");
                string state = File.ReadAllText(box.WinState);
                var files = Directory.GetFiles(box.Data).Select(Path.GetFileName).OrderBy(n => n).ToList();
                // Preview always ends in a dialog: it is closed once the result is logged.
                using (var p = Process.Start(box.Psi("mono", Box.Q(box.Exe) + " --preview-uninstall")))
                {
                    // Waits up to 60 s for the logged result, then kills the process, which is
                    // still waiting on its dialog.
                    try { Until(() => box.Log.Contains("SETUP uninstall: 3 settings would be restored (preview)"), 60); }
                    finally { if (!p.HasExited) p.Kill(); }
                }
                Assert.Equal(state, File.ReadAllText(box.WinState));
                // Only the activity log may be added to the data folder; account.dat and every
                // other file stay.
                Assert.Equal(files.Concat(new[] { "GALTEREN_activity.log" }).OrderBy(n => n), Directory.GetFiles(box.Data).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void LassoRaisesPriorityAndStopsWhenSwitchedOff()
        {
            using (var box = new Box())
            {
                // A copy of sleep under a name of its own, so no other process is touched.
                string probe = Path.Combine(box.Home, "lassoprobe");
                // The rule's "lassoprobe.exe" matches this copy once the extension is dropped.
                File.Copy("/bin/sleep", probe);
                Process target = Process.Start(new ProcessStartInfo(probe, "60") { UseShellExecute = false }), helper = null;
                try
                {
                    File.WriteAllText(F(box, "lasso.json"), "{\"enabled\":true,\"rules\":[{\"exe\":\"lassoprobe.exe\",\"priority\":\"High\"}]}");
                    helper = Process.Start(box.Psi("mono", Box.Q(box.Exe) + " --lasso"));
                    // The test reads High as a nice value below zero.
                    Until(() => Nice(target.Id) < 0, 30);
                    File.WriteAllText(F(box, "lasso.json"), "{\"enabled\":false,\"rules\":[{\"exe\":\"lassoprobe.exe\",\"priority\":\"High\"}]}");
                    // With enabled false the helper's next read returns no rules, so it exits
                    // within one 3 s pass; 15 s leaves slack.
                    Assert.True(helper.WaitForExit(15000));
                    Assert.Contains("LASSO helper stopped", box.Log);
                }
                finally
                {
                    target.Kill();
                    if (helper != null && !helper.HasExited) helper.Kill();
                }
            }
        }

        [Fact]
        public void TopoWritesTheProcessorCounts()
        {
            using (var box = new Box())
            {
                string file = Path.Combine(box.Home, "topo.json");
                Assert.Equal(0, box.Cli("--topo " + Box.Q(file)));
                var d = Box.J.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                // Without WMI the logical count stays Environment.ProcessorCount and
                // physical_cores falls back to it, so both checks still hold.
                Assert.Equal(Environment.ProcessorCount, Convert.ToInt32(d["logical_processors"]));
                Assert.True(Convert.ToInt32(d["physical_cores"]) > 0);
            }
        }

        [Fact]
        public void TrialTasksAreScheduledAndRemoved()
        {
            using (var box = new Box())
            {
                var at = DateTime.Now.AddDays(1).AddSeconds(30);
                Assert.Equal(0, box.Engine(null, "trial-task", at.ToUniversalTime().ToString("o"), box.Exe, "remind"));
                var t = (Dictionary<string, object>)box.Win("tasks")["\\GALTEREN\\TrialRemind"];
                Assert.Equal(Box.Q(box.Exe) + " --trial-remind", t["command"]);
                // The recorded start is the given local time plus one minute, split into date sd
                // and time st; 14:20:30 given expects 14:21.
                Assert.Equal(at.AddMinutes(1).ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture), t["sd"] + " " + t["st"]);
                // A second call without "remind" adds the end task; trial-task-remove then takes
                // both away.
                Assert.Equal(0, box.Engine(null, "trial-task", at.ToUniversalTime().ToString("o"), box.Exe));
                Assert.Equal(0, box.Engine(null, "trial-task-remove"));
                Assert.Empty(box.Win("tasks"));
            }
        }

        // Trial.Sync in this process, behind the gate: a trial account schedules both tasks.
        [Fact]
        public void SyncSchedulesBothTrialTasks()
        {
            // Touching InProcess runs its static constructor, which has to happen before Trial is
            // used.
            InProcess.Ready();
            long ends = Now() + 5 * 3600 * 1000;
            // v2 false together with a trial ends_ms is what this test treats as a trial account.
            var account = new Dictionary<string, object> { { "ent", new Dictionary<string, object> {
                { "v2", false }, { "trial", new Dictionary<string, object> { { "ends_ms", ends } } } } } };
            Galteren.Trial.Sync(account);
            var tasks = Box.J.Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(InProcess.WinState))["tasks"];
            Assert.Contains("\\GALTEREN\\TrialEnd", tasks.Keys);
            Assert.Contains("\\GALTEREN\\TrialRemind", tasks.Keys);
            Assert.Contains("\"ends\":" + ends, File.ReadAllText(Path.Combine(InProcess.Dir, "trial.json")));
        }

        static void LassoOn(Box box)
        {
            // lasso-set takes the rules JSON as base64.
            string cfg = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"enabled\":true,\"rules\":[{\"exe\":\"lassoprobe.exe\",\"priority\":\"High\"}]}"));
            Assert.Equal(0, box.Engine(null, "lasso-set", cfg));
        }

        // Field 19 of /proc/PID/stat, counted after the command name.
        static int Nice(int pid) { return int.Parse(File.ReadAllText("/proc/" + pid + "/stat").Split(')').Last().Split(' ')[17]); }

        static void Until(Func<bool> ok, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 200 ms and fails the test once the deadline has passed.
            while (!ok()) { Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(200); }
        }
    }

    // In-process tests share one data folder and state file: Program.Dir and Program.Bin must be
    // set before anything touches Trial (its paths are read once); the engine child finds the
    // registry/task state through the environment.
    static class InProcess
    {
        /// <summary>
        /// A new GUID gives each run its own folder, which is deleted when the AppDomain unloads.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "galteren-inproc-" + Guid.NewGuid().ToString("N"));
        public static readonly string WinState = Path.Combine(Dir, "winstate.json");
        static InProcess()
        {
            Directory.CreateDirectory(Dir);
            AppDomain.CurrentDomain.DomainUnload += delegate { try { Directory.Delete(Dir, true); } catch { } };
            Galteren.Program.Dir = Dir;
            // The engine binaries come from the out/uitest build.
            Galteren.Program.Bin = Path.Combine(Box.Root, "out", "uitest");
            Environment.SetEnvironmentVariable("GALTEREN_WINSTATE", WinState);
            // xunit runs in the test folder; Trial finds the powershell.exe stand-in from here.
            Environment.CurrentDirectory = Path.Combine(Box.Root, "stubs", "powershell");
        }
        /// <summary>
        /// Calling it forces the static constructor to run first.
        /// </summary>
        public static void Ready() { }
    }
}
