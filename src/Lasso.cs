/*
 * Runs a loop that re-reads lasso.json every three seconds and sets each running process named by
 * a rule to that rule's priority class. The loop ends once the file is missing, unreadable or not
 * enabled. A named mutex lets only one copy run, and every change or failure is appended to the
 * activity log. DumpTopo is separate: it writes the processor counts and name to a JSON file,
 * preferring WMI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Web.Script.Serialization;

namespace Galteren {
    // Lasso helper (--lasso): keeps the priority rules in lasso.json applied to running processes
    // until the rules are switched off. The engine's lasso-set writes the file and starts this.
    internal static class Lasso {
        static readonly string RuleFile = Path.Combine(Program.Dir, "lasso.json");
        static readonly JavaScriptSerializer J = new JavaScriptSerializer();
        static void Log(string s) { try { Directory.CreateDirectory(Program.Dir); File.AppendAllText(Path.Combine(Program.Dir, "GALTEREN_activity.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  LASSO " + s + Environment.NewLine); } catch { } }

        // null when the file is gone, unreadable or not "enabled":true.
        static ArrayList Rules() {
            try {
                var d = File.Exists(RuleFile) ? J.Deserialize<Dictionary<string, object>>(File.ReadAllText(RuleFile)) : null;
                object en, r;
                if (d == null || !d.TryGetValue("enabled", out en) || !(en is bool) || !(bool)en) return null;
                // A file that is enabled but has no usable "rules" array gives an empty list, so
                // the helper keeps looping without touching anything instead of stopping.
                return d.TryGetValue("rules", out r) && r is ArrayList ? (ArrayList)r : new ArrayList();
            } catch { return null; }
        }

        public static void Run() {
            bool created;
            // The UI-test run takes a session-local name, so it cannot collide with a machine-wide
            // helper.
            using (new Mutex(true, Program.UiTest ? "Local\\GALTEREN_Lasso_UITEST" : "Global\\GALTEREN_Lasso", out created)) {
                if (!created) return;   // one copy at a time
                Log("helper started");
                ArrayList rules;
                while ((rules = Rules()) != null) {
                    foreach (object o in rules) Apply(o as Dictionary<string, object>);
                    Thread.Sleep(3000);
                }
                Log("helper stopped: rules off");
            }
        }

        static void Apply(Dictionary<string, object> rule) {
            object exe, pr; ProcessPriorityClass want;
            // A rule that lacks exe or priority is skipped silently, and so is a rule whose
            // priority Enum.TryParse rejects; case is ignored, so "high" gives High.
            if (rule == null || !rule.TryGetValue("exe", out exe) || !rule.TryGetValue("priority", out pr)
                || !Enum.TryParse(Convert.ToString(pr), true, out want)) return;
            // GetProcessesByName matches names without an extension, so "lassoprobe.exe" is looked
            // up as "lassoprobe".
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Convert.ToString(exe)))) {
                // The class is written only when it differs, which keeps the log to one line per
                // real change. A process that refuses the change is logged and the loop moves on.
                try { if (p.PriorityClass != want) { p.PriorityClass = want; Log(p.ProcessName + " (" + p.Id + ") priority " + want); } }
                catch (Exception e) { Log(p.ProcessName + " (" + p.Id + ") not changed: " + e.Message); }
                finally { p.Dispose(); }
            }
        }

        // CPU topology for support: WMI where it answers, else what .NET knows.
        public static void DumpTopo(string file) {
            int logical = Environment.ProcessorCount, cores = 0, wl = 0, wc = 0;
            string name = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
            try {
                using (var s = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
                    foreach (ManagementObject mo in s.Get()) {
                        wc += Convert.ToInt32(mo["NumberOfCores"]); wl += Convert.ToInt32(mo["NumberOfLogicalProcessors"]);
                        // With several processors the name ends up as the last one WMI reports,
                        // while the counts are summed.
                        name = Convert.ToString(mo["Name"]).Trim();
                    }
            } catch { }
            // WMI counts are used only when it reported cores; otherwise physical_cores falls back
            // to the logical count, so 8 logical processors give 8 cores.
            if (wc > 0) { cores = wc; logical = wl; } else cores = logical;
            File.WriteAllText(file, J.Serialize(new Dictionary<string, object> {
                { "logical_processors", logical }, { "physical_cores", cores }, { "processor_name", name } }));
        }
    }
}
