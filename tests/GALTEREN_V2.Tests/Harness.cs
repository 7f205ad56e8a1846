using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Galteren.Tests
{
    // Runs the program as the README starts it: the UI-test build under Mono, from the
    // powershell stand-in folder, with its own home, data folder and registry/task state.
    class Box : IDisposable
    {
        /// <summary>
        /// Two folders above the test assembly; out/uitest and stubs are looked up under it, so the
        /// test output must keep that layout.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Box).Assembly.Location), "..", ".."));
        public static readonly JavaScriptSerializer J = new JavaScriptSerializer();
        /// <summary>
        /// A new folder per instance, so tests running side by side share no files; Dispose deletes
        /// it.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "galteren-test-" + Guid.NewGuid().ToString("N"));
        public string AppDir = Path.Combine(Root, "out", "uitest");
        /// <summary>
        /// Psi reads this field on each start, so a change made before a process starts reaches
        /// that process.
        /// </summary>
        public string Api = "http://127.0.0.1:" + FreePort();   // nothing listens unless a test starts the server
        public string Exe { get { return Path.Combine(AppDir, "GALTEREN_V2_UITEST.exe"); } }
        public string Data { get { return Path.Combine(Home, "data", "GALTEREN_UITEST"); } }
        public string WinState { get { return Path.Combine(Home, "winstate.json"); } }
        /// <summary>
        /// Creates Home and the nested data folder in one call, since CreateDirectory makes every
        /// missing parent.
        /// </summary>
        public Box() { Directory.CreateDirectory(Data); }

        /// <summary>
        /// Binding port 0 lets the OS choose an unused port, which is read and released at once;
        /// another process could still take it before the caller binds it.
        /// </summary>
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        public ProcessStartInfo Psi(string file, string args)
        {
            // Output is redirected, so every caller must drain both streams or the child can block
            // once a pipe buffer fills.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.Combine(Root, "stubs", "powershell") };
            // HOME and XDG_DATA_HOME point into Home, so per-user files the child writes land in
            // the folder Dispose removes.
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            // pwsh's cache outlives a test (spares end after it), so it stays out of Home.
            psi.EnvironmentVariables["XDG_CACHE_HOME"] = Path.Combine(Path.GetTempPath(), "galteren-test-cache");
            // Set on every start, so Cli, Engine, Reg and the window all see this test's state
            // file, API address and data folder.
            psi.EnvironmentVariables["GALTEREN_WINSTATE"] = WinState;
            psi.EnvironmentVariables["GALTEREN_GATE"] = "1";
            psi.EnvironmentVariables["GALTEREN_API"] = Api;
            psi.EnvironmentVariables["GALTEREN_DIR"] = Data;
            return psi;
        }

        // One switch of the program, run to its end.
        public int Cli(string args, int seconds = 120)
        {
            // Exe is quoted because Root may hold spaces; args pass through as given, so callers
            // quote their own values.
            using (var p = Process.Start(Psi("mono", Q(Exe) + " " + args)))
            {
                // Both streams are drained in the background and never awaited; this only keeps
                // the pipes from filling so the child can exit.
                p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
                // On timeout the process is killed before throwing, so it does not outlive the
                // test; the message carries the arguments.
                if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException(args); }
                return p.ExitCode;
            }
        }

        // The engine run directly (behind the gate); returns the exit code and fills lines.
        public int Engine(List<string> lines, string cmd, params string[] args)
        {
            // Extra arguments map by position to -Arg, -Arg2 and -Arg3, so a call passes at most
            // three; e.g. ("apply", "gamedvr,gamemode") adds -Cmd apply -Arg "gamedvr,gamemode".
            var a = new StringBuilder("-NoLogo -NoProfile -NonInteractive -File " + Q(Path.Combine(AppDir, "engine.ps1")) + " -Cmd " + cmd);
            string[] flags = { "-Arg", "-Arg2", "-Arg3" };
            for (int i = 0; i < args.Length; i++) a.Append(' ').Append(flags[i]).Append(' ').Append(Q(args[i]));
            using (var p = Process.Start(Psi("pwsh", a.ToString())))
            {
                p.StandardError.ReadToEndAsync();
                // Reads stdout until the engine closes it; a null lines still drains the pipe,
                // only discarding the text.
                string l; while ((l = p.StandardOutput.ReadLine()) != null) if (lines != null) lines.Add(l);
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Adds surrounding double quotes only; the value itself is not escaped.
        /// </summary>
        public static string Q(string s) { return "\"" + s + "\""; }
        /// <summary>
        /// Empty when no log has been written yet, so assertions can call Contains without a null
        /// check.
        /// </summary>
        public string Log { get { var f = Path.Combine(Data, "GALTEREN_activity.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

        // Registry and task stand-in state.
        public Dictionary<string, object> Win(string part)
        {
            if (!File.Exists(WinState)) return new Dictionary<string, object>();
            var d = J.Deserialize<Dictionary<string, object>>(File.ReadAllText(WinState));
            // Returns the named section only when it is a JSON object; a missing or non-object
            // entry also gives an empty dictionary.
            object o; return d.TryGetValue(part, out o) && o is Dictionary<string, object> ? (Dictionary<string, object>)o : new Dictionary<string, object>();
        }
        public string Reg(string args) { return Run("reg", args); }
        public string Run(string file, string args)
        {
            // The result is the exit code and stdout joined by a colon, e.g. "0:..." on success,
            // which tests check with StartsWith.
            using (var p = Process.Start(Psi(file, args))) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode + ":" + o; }
        }

        /// <summary>
        /// Errors while deleting are swallowed, so disposal never throws.
        /// </summary>
        public virtual void Dispose() { try { Directory.Delete(Home, true); } catch { } }
    }

    // The window, driven over the WebView2 stand-in's HTTP bridge.
    class App : Box
    {
        Process proc;
        /// <summary>
        /// Every bridge message in arrival order; it is also the lock and monitor that Listen
        /// pulses and Wait sleeps on.
        /// </summary>
        readonly List<Dictionary<string, object>> got = new List<Dictionary<string, object>>();
        int port, job, mark;   // mark: messages seen before the last post

        public App Start()
        {
            // The window gets its own bridge port through GALTEREN_WV2_PORT.
            port = FreePort();
            var psi = Psi("mono", Q(Exe));
            psi.EnvironmentVariables["GALTEREN_WV2_PORT"] = port.ToString();
            proc = Process.Start(psi);
            proc.StandardError.ReadToEndAsync();
            string l;
            // Blocks until the window prints a line containing "open http"; end of output first
            // means the window exited.
            while ((l = proc.StandardOutput.ReadLine()) != null && !l.Contains("open http")) { }
            if (l == null) throw new Exception("the window did not come up");
            // The rest of stdout is drained in the background so the window never blocks on a full
            // pipe.
            proc.StandardOutput.ReadToEndAsync();
            new Thread(Listen) { IsBackground = true }.Start();
            return this;
        }

        void Listen()
        {
            // Holds one long-lived GET on /__events and turns each "data: " line into a message;
            // Substring(6) drops that prefix.
            var rq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/__events");
            rq.Timeout = Timeout.Infinite; rq.ReadWriteTimeout = Timeout.Infinite;
            // Any failure, such as the stream closing when the window is killed, just ends the
            // thread; messages already in got stay.
            try
            {
                using (var rd = new StreamReader(rq.GetResponse().GetResponseStream(), Encoding.UTF8))
                {
                    string l;
                    while ((l = rd.ReadLine()) != null)
                        if (l.StartsWith("data: ")) lock (got) { got.Add(J.Deserialize<Dictionary<string, object>>(l.Substring(6))); Monitor.PulseAll(got); }
                }
            }
            catch { }
        }

        public void Post(object o)
        {
            // mark is set before sending, so even a reply that arrives at once falls at or after
            // mark and Wait sees it.
            lock (got) mark = got.Count;
            using (var wc = new WebClient()) wc.UploadString("http://127.0.0.1:" + port + "/__post", J.Serialize(o));
        }
        public void Op(string op, object extra = null)
        {
            var m = new Dictionary<string, object> { { "type", "acct" }, { "op", op } };
            // Properties of an anonymous object become extra keys, e.g. Op("x", new { id = 5 })
            // posts type acct, op x, id 5; a property named type or op replaces that key.
            if (extra != null) foreach (var p in extra.GetType().GetProperties()) m[p.Name] = p.GetValue(extra);
            Post(m);
        }

        // The first message since the last post (or ever, when all is set) that fits.
        public Dictionary<string, object> Wait(Func<Dictionary<string, object>, bool> fits, int seconds = 60, bool all = false)
        {
            // The deadline is fixed once, so wakeups do not extend the total wait.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            lock (got)
            {
                // With all, scanning starts from the first message; Job uses this with a filter
                // that only its own job id can match.
                int from = all ? 0 : mark;
                while (true)
                {
                    // from keeps its place across wakeups, so each message is tested once.
                    for (; from < got.Count; from++) if (fits(got[from])) return got[from];
                    var left = until - DateTime.UtcNow;
                    // The timeout message lists every message received, to show what arrived
                    // instead.
                    if (left <= TimeSpan.Zero) throw new TimeoutException("no fitting message; got: " + J.Serialize(got));
                    // Monitor.Wait releases the lock so Listen can add, and returns on a pulse or
                    // when the time left runs out.
                    Monitor.Wait(got, left);
                }
            }
        }
        public Dictionary<string, object> Ev(string ev, Func<Dictionary<string, object>, bool> fits = null, int seconds = 60)
        {
            return Wait(m => S(m, "type") == "acct" && S(m, "ev") == ev && (fits == null || fits(m)), seconds);
        }
        public Dictionary<string, object> State(Func<Dictionary<string, object>, bool> fits = null, int seconds = 60)
        {
            // Filters on the nested state object and returns only that object, e.g. State(s =>
            // (bool)s["signed"]) waits for a signed-in state.
            return (Dictionary<string, object>)Ev("state", m => fits == null || fits((Dictionary<string, object>)m["state"]), seconds)["state"];
        }

        // Runs one engine command through the window; returns every message of that job, "end" last.
        public List<Dictionary<string, object>> Job(string cmd, params string[] args)
        {
            // Interlocked keeps ids distinct even across threads; the first job is 1.
            int j = Interlocked.Increment(ref job);
            // start is taken before posting, so the collection below includes replies that arrive
            // right after the post.
            int start; lock (got) start = got.Count;
            Post(new Dictionary<string, object> { { "type", "run" }, { "job", j }, { "cmd", cmd }, { "args", args } });
            // Waits up to 120 seconds for this job's end message; Convert.ToInt32 handles whatever
            // numeric type the deserializer gives.
            Wait(m => S(m, "type") == "end" && Convert.ToInt32(m["job"]) == j, 120, true);
            lock (got) return got.Skip(start).Where(m => m.ContainsKey("job") && Convert.ToInt32(m["job"]) == j).ToList();
        }
        /// <summary>
        /// Reads the exit code from the last message of a Job result, its end message.
        /// </summary>
        public static int Code(List<Dictionary<string, object>> job) { return Convert.ToInt32(job.Last()["code"]); }
        public static IEnumerable<Dictionary<string, object>> Events(List<Dictionary<string, object>> job, string t)
        {
            // Keeps messages of type ev, unwraps their data object and filters on its t field,
            // e.g. t "item" gives the scanned entries.
            return job.Where(m => S(m, "type") == "ev").Select(m => (Dictionary<string, object>)m["data"]).Where(d => S(d, "t") == t);
        }

        /// <summary>
        /// A null map, missing key or null value all give an empty string, so filters compare
        /// without null checks.
        /// </summary>
        public static string S(Dictionary<string, object> m, string k) { object v; return m != null && m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }

        public bool Exited(int seconds) { return proc.WaitForExit(seconds * 1000); }

        public override void Dispose()
        {
            // Kill errors, e.g. the process ending meanwhile, are ignored; the home folder is
            // removed afterwards either way.
            try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
            // Spare engines are children of the window; they end once their stdin closes.
            base.Dispose();
        }
    }

    // The galteren.com API stand-in, started for one test.
    class Server : IDisposable
    {
        readonly Process proc;
        public readonly string Url;
        public Server(string dataFile = null)
        {
            int port = Box.FreePort();
            Url = "http://127.0.0.1:" + port;
            // Starts server.py with the port and a data file; data.json beside it is used when
            // none is given.
            proc = Process.Start(new ProcessStartInfo("python3", Box.Q(Path.Combine(Box.Root, "stubs", "server", "server.py")) + " " + port + " " + Box.Q(dataFile ?? Path.Combine(Box.Root, "stubs", "server", "data.json")))
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so the constructor returns only after
            // that output.
            proc.StandardOutput.ReadLine();
        }
        // A call as another PC or a test would make it, with its own bearer token if given.
        public Dictionary<string, object> Post(string path, object body, string token = null)
        {
            using (var wc = new WebClient())
            {
                wc.Headers["Content-Type"] = "application/json";
                if (token != null) wc.Headers["Authorization"] = "Bearer " + token;
                // The reply body is parsed as a JSON object; an error status makes UploadString
                // throw a WebException.
                return Box.J.Deserialize<Dictionary<string, object>>(wc.UploadString(Url + path, Box.J.Serialize(body)));
            }
        }
        /// <summary>
        /// Kill errors, e.g. the server having exited already, are swallowed.
        /// </summary>
        public void Dispose() { try { proc.Kill(); } catch { } }
    }
}
