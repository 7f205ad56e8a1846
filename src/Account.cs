/*
 * Handles sign-in and entitlement for the desktop app: browser device-code sign-in, password and
 * licence-key login, logout, a server-side trial start and device-seat calls. The UI reaches most
 * of these through Handle, which runs most of them on worker tasks. A successful server answer
 * normally goes through Save, which writes the token and account as DPAPI-protected JSON and moves
 * any signed ticket to its own file. SendState then caches an entitlement deadline in
 * entitledUntil and posts a state object to the form. MayRun and TicketNeeded later read that
 * cached deadline and the ticket expiry to gate commands. Every HTTP request goes through Call,
 * where status 0 means no HTTP answer at all.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Galteren {
  // Login identity + device seat. Sign-in happens in the website: the app opens
  // the browser and polls the server for the session token.
  internal static class Account {
    private const int OfflineDays = 7;
    /// <summary>
    /// A stored token with this prefix holds a local key hash rather than a server session, so the
    /// methods that would send it as a bearer token reject it first.
    /// </summary>
    private const string OfflinePrefix = "offline-key:";
    /// <summary>
    /// The base can be overridden only in UI-test mode. The API environment variable wins, then the
    /// first api.txt found in the store folder and then in the program folder. A blank result falls
    /// back to the default site, and a trailing slash is trimmed so that Api + path yields exactly
    /// one slash.
    /// </summary>
    private static string ApiBase() {
      string o = null;
      if (Program.UiTest) {
        o = System.Environment.GetEnvironmentVariable("GALTEREN_API");
        string[] ds = new string[] { StoreDir,
          Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) };
        // The o == null test makes the first readable file win and keeps an environment value.
        // Read errors are ignored and the next folder is tried.
        foreach (string d in ds) { try { string fp = Path.Combine(d, "api.txt");
          if (o == null && File.Exists(fp)) o = File.ReadAllText(fp).Trim(); } catch { } }
      }
      return string.IsNullOrEmpty(o) ? "https://galteren.com" : o.TrimEnd('/');
    }
    /// <summary>
    /// UI-test runs use a separate folder, so their account data never mixes with a normal store.
    /// </summary>
    private static readonly string StoreDir = Path.Combine(
      System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
      Program.UiTest ? "GALTEREN_UITEST" : "GALTEREN");
    /// <summary>
    /// This must stay declared after StoreDir, because static initializers run in textual order and
    /// ApiBase reads StoreDir.
    /// </summary>
    private static readonly string Api = ApiBase();
    private static readonly string StoreFile = Path.Combine(StoreDir, "account.dat");
    /// <summary>
    /// Extra DPAPI entropy. If this value changes, an existing account.dat no longer unprotects,
    /// Load returns null and the user appears signed out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GALTEREN-V2-account");
    /// <summary>
    /// The raised limit stops large account answers from throwing during deserialization.
    /// </summary>
    private static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Guarded by Gate: StartBrowser replaces it, the cancel op and Stop cancel it, and the
    /// attempt's finally block clears it.
    /// </summary>
    private static CancellationTokenSource flow;      // current browser sign-in attempt
    private static readonly object Gate = new object();
    /// <summary>
    /// The |= keeps whatever protocols the process already allowed. Because this runs before any
    /// member of Account is used, every request made through the class sees these flags.
    /// </summary>
    static Account() {
      // Allow TLS 1.2 and, where the OS has it, TLS 1.3.
      try { ServicePointManager.SecurityProtocol |=
            SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } catch {
        // If the runtime refuses TLS 1.3, only TLS 1.2 is added.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      }
    }
    /// <summary>
    /// Milliseconds since the Unix epoch. The "ok" stamp, entitledUntil and the ticket "exp"
    /// compared in TicketNeeded all use this scale.
    /// </summary>
    private static long Now() {
      return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }
    /// <summary>
    /// Returns "" for a null map, a missing key or a null value, so callers can test Length without
    /// null checks. Non-string values pass through Convert.ToString, so a JSON true becomes "True".
    /// </summary>
    private static string Str(Dictionary<string, object> m, string k) {
      return m != null && m.ContainsKey(k) && m[k] != null ? Convert.ToString(m[k]) : ""; }
    private static string hwCache;
    private static string Label() {
      return System.Environment.MachineName;
    }
    // Stable, non-personal hardware ID, hashed from the board UUID and serial number.
    public static string HwId() {
      // The hash is computed once per process, so later calls skip WMI entirely.
      if (hwCache != null) return hwCache;
      string u = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"),
             s = Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
      // Filler values become "". A board reporting only a serial, for example, still gives
      // "hw||serial".
      u = CleanHw(u); s = CleanHw(s);
      // Without usable board data, fall back to the trial device id.
      string ident = u.Length > 0 || s.Length > 0 ? "hw|" + u + "|" + s
                                                  : "guid|" + Trial.DeviceId();
      using (SHA256 h = SHA256.Create()) {
        // The fixed prefix plus lowercasing means values that differ only in case hash alike. The
        // output is always 64 lowercase hex characters, two per SHA-256 byte.
        byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes("galteren-seat|" + ident.ToLowerInvariant()));
        StringBuilder sb = new StringBuilder();
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        hwCache = sb.ToString();
      }
      return hwCache;
    }
    /// <summary>
    /// Returns the first non-blank value of the property among the query results, trimmed. Any WMI
    /// failure yields "", which HwId then treats the same as missing board data.
    /// </summary>
    private static string Wmi(string q, string prop) {
      try { using (ManagementObjectSearcher s = new ManagementObjectSearcher(q))
        foreach (ManagementObject mo in s.Get()) {
          string v = Convert.ToString(mo[prop]);
          if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        } } catch { }
      return "";
    }
    // Known "not an identity" SMBIOS filler values.
    private static string CleanHw(string v) {
      // The normalised copy is used only for the checks. The return keeps the original text,
      // trimmed. For example, "00000000-0000-0000-0000-000000000000" becomes all zeros, Trim('0')
      // leaves nothing, and "" is returned. Likewise "FFFF FFFF" becomes "ffffffff", which is
      // rejected.
      string s = (v ?? "").ToLowerInvariant().Replace("-", "").Replace(" ", "").Replace(".", "");
      // Values shorter than four characters are rejected. One fixed string must match exactly, and
      // the other fillers match either as a whole word or as a substring.
      if (s.Length < 4 || s.Trim('0').Length == 0 || s.Trim('f').Length == 0
        || s == "03000200040005000006000700080009" || s.Contains("tobefilled")
        || s.Contains("default") || s == "none" || s.Contains("serialnumber")
        || s == "oem" || s.Contains("notapplicable") || s.Contains("notspecified")) return "";
      return (v ?? "").Trim();
    }
    // --- device seat: server proves this PC may run under this account --------
    private static Dictionary<string, object> Seat(object account) {
      // Returns null when the account is not a dictionary, has no "seat" key, or its seat is not
      // an object. SeatState turns that into "".
      Dictionary<string, object> a = account as Dictionary<string, object>;
      object s;
      return a != null && a.TryGetValue("seat", out s) ? s as Dictionary<string, object> : null;
    }
    private static string SeatState(object account) { return Str(Seat(account), "state"); }
    // One seat call: choose which PC to keep, or move the seat to this PC.
    private static void SeatCall(MainForm f, string path, Dictionary<string, object> body) {
      // Seat calls need a real server session; an offline-key token gets the sign-in message
      // instead.
      string token = Str(Load(), "token");
      if (string.IsNullOrEmpty(token) || token.StartsWith(OfflinePrefix)) { SendError(f, "Sign in first."); return; }
      body = body ?? new Dictionary<string, object>();
      // These keys overwrite any same-named entries the caller put in body.
      body["hw"] = HwId(); body["label"] = Label();
      int st; Dictionary<string, object> res = Call(path, body, token, out st);
      // On success the new account is stored and a fresh online state is posted. A 401 wipes the
      // store and returns the UI to signed-out.
      if (st == 200 && res != null && res.ContainsKey("account")) { Save(token, res["account"]);
        SendState(f, true, res["account"], false, Now(), null); return; }
      if (st == 401) { Clear(); SendState(f, false, null, false, 0, "Your sign-in ended. Please sign in again."); return; }
      // Error text priority: the no-connection message when status is 0, then the server's own
      // "error" text, then a generic message carrying the status.
      SendError(f, st == 0 ? NoConn() : (Str(res, "error").Length > 0 ? Str(res, "error") : "Something went wrong (server answer " + st + "). Please try again."));
    }
    // Handoff into the website's offer page for this PC's seat.
    private static void SeatLink(MainForm f, string lang) {
      string token = Str(Load(), "token");
      if (string.IsNullOrEmpty(token) || token.StartsWith(OfflinePrefix)) { SendError(f, "Sign in first."); return; }
      int st;
      Dictionary<string, object> res = Call("/api/app/seat/link",
        new Dictionary<string, object>{{"hw", HwId()},{"label", Label()},{"lang", lang ?? "en"}}, token, out st);
      string u = Str(res, "url");
      // The link is opened only if it points under Api, so a URL on any other host is ignored. A
      // failing Process.Start is swallowed without posting an error.
      if (st == 200 && u.StartsWith(Api + "/")) { try { Process fp = new Process();
        fp.StartInfo = new ProcessStartInfo(u) { UseShellExecute = true }; fp.Start();
      } catch { } return; }
      SendError(f, st == 0 ? NoConn() : "Could not open the offer. Please try again.");
    }
    // Single HTML-bridge entry point for every account operation.
    public static void Handle(MainForm f, Dictionary<string, object> m) {
      // Unknown or missing ops fall through the switch and do nothing.
      switch (Str(m, "op")) {
        case "state":      Task.Run(() => Refresh(f)); break;
        case "refresh":    Task.Run(() => Refresh(f)); break;                 // explicit user refresh
        // StartBrowser itself returns at once; it runs the poll loop on its own task.
        case "browser":    StartBrowser(f); break;                            // primary: browser sign-in
        // Taking Gate keeps this cancel from racing with StartBrowser swapping or clearing flow.
        case "cancel": lock (Gate) { if (flow != null) flow.Cancel(); } break;
        // The values are copied out of m before Task.Run, so the task never reads the message
        // dictionary later.
        case "password":   { string e0 = Str(m,"email"), p0 = Str(m,"password");
                             Task.Run(() => PasswordLogin(f,e0,p0)); break; }
        case "key":        { string k0 = Str(m,"key");
                             Task.Run(() => KeyLogin(f,k0)); break; }
        case "logout":     Task.Run(() => Logout(f)); break;
        case "trial":      Task.Run(() => StartTrial(f)); break;
        case "reapply-done": Trial.ReapplyDone(); break;
        // A missing or non-numeric "steps" leaves -1, and nothing is sent. Passing -1 for
        // revertedOk makes ReportTrial omit that field.
        case "trial-report": { int st = -1; try { st = Convert.ToInt32(m["steps"]); } catch { }
                               if (st >= 0) Task.Run(() => ReportTrial(st, -1, null)); break; }
        case "notices":    Task.Run(() => Notices(f)); break;
        case "seat-choose": { string k = Str(m,"keep"); Task.Run(() => SeatCall(f,"/api/app/seat/choose",
                               new Dictionary<string,object>{{"keep",k}})); break; }
        case "seat-move": Task.Run(() => SeatCall(f,"/api/app/seat/move",null)); break;
        case "seat-link": { string ln = Str(m,"lang"); Task.Run(() => SeatLink(f, ln)); break; }
        // These ops are forwarded unchanged, op name and full message included.
        case "offer": case "aff-set": case "aff-clear": case "ev": case "claim": case "claim-stop": Free.Handle(f, Str(m,"op"), m); break;
        case "notices-read": { object ids = m.ContainsKey("ids") ? m["ids"] : null;
                               Task.Run(() => NoticesRead(ids)); break; }
      }
    }
    // Cancel any in-flight browser sign-in poll before the app exits.
    public static void Stop() { lock (Gate) { if (flow != null) flow.Cancel(); }
      Free.Stop(); }
    public static string ApiUrl { get { return Api; } }
    /// <summary>
    /// Sends the body without a bearer token and returns the raw parsed answer with its status.
    /// </summary>
    public static Dictionary<string, object> CallRaw(string path, Dictionary<string, object> body, out int status) { return Call(path, body, null, out status); }
    // A website claim delivers the token + account: hand them straight to the
    // app UI without opening a browser.
    public static void SignedInFromClaim(MainForm f, string token, object account) {
      // An empty token is ignored. Otherwise the claim is stored and posted exactly like a
      // completed online sign-in.
      if (string.IsNullOrEmpty(token)) return;
      Save(token, account);
      SendState(f, true, account, false, Now(), null);
    }
    /// <summary>
    /// Returns null for a missing file, a DPAPI failure (another user or machine, or changed
    /// entropy) or bad JSON, so every failure reads as signed out. The "account" entry is itself a
    /// JSON string and has to be parsed again by the reader.
    /// </summary>
    private static Dictionary<string, object> Load() {
      try { if (!File.Exists(StoreFile)) return null;
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(StoreFile), Entropy, DataProtectionScope.CurrentUser);
        return J.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
      } catch { return null; }
    }
    // Server-signed ticket from the account answer, kept beside the program.
    private static readonly string TicketFile = Path.Combine(Program.Dir, "ticket.txt");
    private static void WriteTicket(object account) {
      try {
        Dictionary<string, object> a = account as Dictionary<string, object>;
        string t = a != null ? Str(a, "ticket") : "";
        // This removes the ticket from the caller's own dictionary before Save serializes it. The
        // same object is then posted by SendState, so the ticket also never reaches the UI.
        if (a != null) a.Remove("ticket");               // never kept in the account store
        // A ticket is kept only if it is longer than 40 characters and has a dot after its first
        // character. An answer without one deletes any older ticket file.
        if (t.Length > 40 && t.IndexOf('.') > 0) {
          Directory.CreateDirectory(Program.Dir);
          File.WriteAllText(TicketFile, t, new UTF8Encoding(false));
        } else if (File.Exists(TicketFile)) File.Delete(TicketFile);
      } catch { }
    }
    // Expiry ("exp") read from the ticket's first part (base64url JSON); 0 if none.
    private static long TicketExp() {
      try {
        if (!File.Exists(TicketFile)) return 0;
        // The text before the first dot is converted from base64url to standard base64 by mapping
        // '-' to '+' and '_' to '/'.
        string p = File.ReadAllText(TicketFile).Trim().Split('.')[0].Replace('-', '+').Replace('_', '/');
        // Padding restores a length that is a multiple of four. A length of 10 gives 10 % 4 = 2,
        // so two '=' are added. A length of 12 gives (4 - 0) % 4 = 0, so none are added.
        p += new string('=', (4 - p.Length % 4) % 4);
        Dictionary<string, object> c = J.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(p)));
        // A missing "exp", an unreadable file or bad base64 or JSON all give 0.
        return Convert.ToInt64(c["exp"]);
      } catch { return 0; }
    }
    // A gated command needs a fresh ticket when the stored one ends within 3 days.
    public static bool TicketNeeded(string cmd, System.Collections.Generic.List<string> args) {
      cmd = (cmd ?? "").Trim().ToLowerInvariant();
      // Free, internal and off-switch commands never need a ticket.
      if (FreeCmds.Contains(cmd) || InternalCmds.Contains(cmd) || IsOffSwitch(cmd, args)) return false;
      // Any stored token counts here, an offline-key token included.
      if (string.IsNullOrEmpty(Str(Load(), "token"))) return false;
      // 259200000 ms = 3 × 24 × 3600 × 1000, three days. With no ticket, TicketExp returns 0, so
      // the difference is negative and a fresh ticket is always needed.
      return TicketExp() - Now() < 259200000L;
    }
    private static void Save(string token, object account) {
      // WriteTicket must run first so the ticket is stripped from account before it is serialized
      // below.
      WriteTicket(account);
      Directory.CreateDirectory(StoreDir);
      Dictionary<string, object> rec = new Dictionary<string, object> {
        {"token", token}, {"account", account == null ? "" : J.Serialize(account)}, {"ok", Now()} };
      // Unlike Load, this write has no try, so an I/O or DPAPI error reaches the caller.
      File.WriteAllBytes(StoreFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(J.Serialize(rec)), Entropy, DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// Sends an empty JSON object with no token.
    /// </summary>
    public static Dictionary<string, object> CallPublic(string path, out int status) { return Call(path, null, null, out status); }
    /// <summary>
    /// Text of the latest request that got no HTTP answer. CallOnce sets it and NoConn appends it.
    /// Concurrent calls share it, so the last writer wins.
    /// </summary>
    private static string lastNetError = "";
    // Commands that run without V2.
    private static readonly HashSet<string> FreeCmds = new HashSet<string>{"info","scan","undo","autoclean-status",
      "dns-current","games-list","checklist","clean-sizes","startup-list","vbs-status","measure-reset","stutter-fix",
      "pc-profile","lasso-status","lasso-live","lasso-log","gamecfg-status","gamecfg-undo","nv-status","nv-undo",
      "bb-mode","fps2-last","fps2-reset","lab-status","lab-revert","sys-report","sys-baseline","fps2-cmp",
      "conflicts","tweak-keys","tweak-audit"};
    // Internal commands (trial revert CLI etc.): never run through MayRun.
    private static readonly HashSet<string> InternalCmds = new HashSet<string>{"trial-revert","trial-task","trial-task-remove","migrate","uninstall"};
    /// <summary>
    /// Unix milliseconds, written by SendState on worker tasks and read by MayRun, hence
    /// Interlocked. A value of 0 means not entitled, and long.MaxValue means no end.
    /// </summary>
    private static long entitledUntil = 0;              // cached from the last server answer
    /// <summary>
    /// DenyMessage reads the result of the latest MayRun call.
    /// </summary>
    private static bool denyFiles = false;              // program files failed the integrity check
    // Offline keys: SHA-256 of a key that grants V2 with no internet.
    private static readonly string[] OfflineKeys = {
      "32f933b32cdce8174ad0f30b308f2b0bc077faa548e84246abf2d82f356a87dc"
    };
    /// <summary>
    /// The checks run in a fixed order: internal commands are refused, free commands (and most
    /// commands in UI-test mode) pass, off switches pass, then the file integrity check, then the
    /// cached deadline.
    /// </summary>
    public static bool MayRun(string cmd, System.Collections.Generic.List<string> args) {
      cmd = (cmd ?? "").Trim().ToLowerInvariant();
      if (InternalCmds.Contains(cmd)) return false;
      // In UI-test mode every command is allowed unless GALTEREN_GATE is exactly "1".
      if (FreeCmds.Contains(cmd) || (Program.UiTest && Environment.GetEnvironmentVariable("GALTEREN_GATE") != "1")) return true;
      if (IsOffSwitch(cmd, args)) return true;          // off/disable always allowed
      // Integrity is checked only for gated commands, and again on every call.
      denyFiles = !Integrity.Ok();
      if (denyFiles) return false;
      // entitledUntil stays 0 until the first SendState, so gated commands are refused before the
      // first state is sent. A value of long.MaxValue always passes, and a trial end passes until
      // that moment.
      if (Now() < Interlocked.Read(ref entitledUntil)) return true;
      return false;
    }
    public static string DenyMessage() {
      if (!denyFiles) return "This needs GALTEREN V2. Your free trial has ended or you are signed out.";
      return "GALTEREN files on this PC were changed or damaged. Reinstall GALTEREN from galteren.com.";
    }
    private static bool IsOffSwitch(string cmd, System.Collections.Generic.List<string> args) {
      if (args == null || args.Count == 0) return false;
      // Turning a feature OFF always stays available, entitled or not.
      if ((cmd == "bb-mode-set" || cmd == "lasso-set") && args[0] == "off") return true;
      try {
        // Otherwise the argument is base64 JSON. Only spaces are stripped, so {"enabled": false}
        // matches. Bad base64 falls to the catch and counts as not an off switch.
        if (cmd == "lasso-set") return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[0])).Replace(" ","").Contains("\"enabled\":false");
        if (cmd == "autoclean-set") return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[0])).Replace(" ","").Contains("\"enabled\":false");
      } catch { }
      return false;
    }
    // Report trial progress to the server. Non-fatal on failure.
    public static bool ReportTrial(int steps, int revertedOk, string error) {
      try {
        string token = Str(Load(), "token");
        if (string.IsNullOrEmpty(token) || token.StartsWith(OfflinePrefix)) return false;
        Dictionary<string, object> req = new Dictionary<string, object>();
        // Negative arguments mean not given, and their fields are left out of the request.
        if (steps >= 0) req["steps"] = steps;
        if (revertedOk >= 0) req["reverted_ok"] = revertedOk;
        // Error text is capped at 300 characters.
        if (!string.IsNullOrEmpty(error)) req["revert_err"] = error.Length > 300 ? error.Substring(0, 300) : error;
        int st; Call("/api/app/trial/report", req, token, out st);
        // True only for HTTP 200. Any exception also returns false.
        return st == 200;
      } catch { return false; }
    }
    // signed/account == null means "desktop logged out" (an explicit logout MUST land
    // here so the UI returns to the login screen, not stay stuck "checking").
    private static void SendState(MainForm f, bool signed, object account, bool offline, long checkedAt, string error) {
      // A cached answer older than OfflineDays counts as expired.
      bool expired = offline && (Now() - checkedAt > 604800000L);
      bool reverting = false;
      if (signed && account != null) {
        try { Trial.Sync(account); } catch { }
        // A trial revert starts only for a signed-in account without V2 when Trial reports one
        // pending, not already running and allowed.
        reverting = !Trial.HasV2(account) && Trial.Pending() && !Trial.Reverting && Trial.CanTry();
      }
      // Cache the entitlement for MayRun.
      long until = 0;
      // A signed-out or expired state leaves until at 0. V2 gives no end. Otherwise the server's
      // trial end is used, unless a revert is due, running or done, or the trial has expired.
      if (signed && account != null && !expired) {
        if (Trial.HasV2(account)) until = long.MaxValue;
        else if (!reverting && !Trial.Reverting && !Trial.Reverted() && !Trial.Expired())
          until = Trial.ServerEnds(Trial.Ent(account));
      }
      // The deadline is published before the state is posted, so MayRun already sees it when the
      // UI reacts.
      Interlocked.Exchange(ref entitledUntil, until);
      // Device seat state from the server answer.
      string seat = signed && account != null ? SeatState(account) : "";
      // A seat revert is considered only on an online answer whose seat state is "locked" or
      // "update".
      bool seatRevert = (seat == "locked" || seat == "update") && !offline && Trial.SeatNeedsRevert();
      if (seat == "ok" && Trial.SeatReverted()) Trial.SeatClear();   // user chose to keep this PC
      // Runs on a separate task, so the UI post below does not wait for it.
      if (signed && !offline) Task.Run(() => { Trial.FlushReport(); }); // retry a deferred report
      Dictionary<string, object> result = new Dictionary<string, object> {
        {"trial_ended", signed && account != null && !Trial.HasV2(account) && Trial.Expired()},
        {"trial_reverting", reverting || Trial.Reverting},
        {"trial_reverted", Trial.Reverted()},
        {"reapply", account != null ? Trial.ReapplyIds(account) : null},
        {"signed", signed}, {"account", account}, {"offline", offline},
        {"expired", expired},
        {"checked", checkedAt > 0 ? new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(checkedAt).ToString("o") : null},
        {"error", error ?? ""}, {"uitest", Program.UiTest}, {"pc", Label()},
        {"seat_reverting", seatRevert || Trial.SeatReverting}, {"seat_reverted", Trial.SeatReverted()},
        {"claim", Free.HasClaim()}, {"ver", Free.Version()}
      };
      f.PostObj(new Dictionary<string, object> { {"type", "acct"}, {"ev", "state"}, {"state", result} });
      // After the revert, the same arguments are sent again, so the UI receives flags recomputed
      // from Trial.
      if (reverting) {
        Task.Run(() => { Trial.Revert(); SendState(f, signed, account, offline, checkedAt, null); });
      } else if (seatRevert) {
        Task.Run(() => { Trial.SeatRevert(); SendState(f, signed, account, offline, checkedAt, null); });
      }
    }
    // Start the SERVER-side free trial: the server stamps the window on the account so
    // it can't be reset by reinstalling or switching PCs.
    private static void StartTrial(MainForm f) {
      Dictionary<string, object> stored = Load();
      string token = Str(stored, "token");
      if (String.IsNullOrEmpty(token) || token.StartsWith(OfflinePrefix))
        { SendError(f, "Sign in first to start your free trial."); return; }
      int st;
      // The trial call sends the trial device id rather than HwId.
      Dictionary<string, object> res = Call("/api/app/trial", new Dictionary<string, object>{{"device", Trial.DeviceId()},{"label", Label()}}, token, out st);
      if (st == 200 && res != null && res.ContainsKey("account")) {
        Save(token, res["account"]); SendState(f, true, res["account"], false, Now(), null); return;
      }
      if (st == 401) { Clear(); SendState(f, false, null, false, 0, "Your sign-in ended. Please sign in again."); return; }
      // A 409 with code "web" opens the returned page, but only if it lies under Api. The error
      // text is still posted afterwards.
      if (st == 409 && Str(res, "code") == "web") {
        string wu = Str(res, "url");
        if (wu.StartsWith(Api + "/")) { try { Process pt = new Process();
          pt.StartInfo = new ProcessStartInfo(wu) { UseShellExecute = true }; pt.Start(); } catch { } } }
      SendError(f, st == 0 ? NoConn() : (Str(res, "error").Length > 0 ? Str(res, "error") : "Could not start the trial (server answer " + st + "). Please try again."));
    }
    /// <summary>
    /// Returns the account object, or null. Unlike Refresh, it posts nothing and does not clear the
    /// store on a 401.
    /// </summary>
    public static object FetchAccount() {
      // Used before the UI exists. A stored offline key is re-checked with the
      // server first and falls back to the offline account.
      Dictionary<string, object> stored = Load();
      string token = Str(stored, "token");
      if (string.IsNullOrEmpty(token)) return null;
      // A stored offline key is first offered to the server. If that fails, a synthetic key
      // account with an empty hint is returned.
      if (token.StartsWith(OfflinePrefix)) { object up = UpgradeOfflineKey(token); return up != null ? up : OfflineAccount(""); }
      int st;
      Dictionary<string, object> res = Call("/api/app/me", new Dictionary<string, object>{{"refresh", 1}, {"hw", HwId()}, {"label", Label()}}, token, out st);
      if (st == 200 && res != null && res.ContainsKey("account")) { Save(token, res["account"]); return res["account"]; }
      return null;
    }
    private static void SendError(MainForm f, string msg) {
      f.PostObj(new Dictionary<string, object> { {"type", "acct"}, {"ev", "error"}, {"msg", msg} });
    }
    // Current sign-in state: asks the server, or falls back to the stored answer.
    private static void Refresh(MainForm f) {
      Dictionary<string, object> stored = Load();
      string token = Str(stored, "token");
      // With no stored token the state is posted as signed out, and Free.Resume still runs.
      if (string.IsNullOrEmpty(token)) { SendState(f, false, null, false, 0, null); Free.Resume(f); return; }
      if (token.StartsWith(OfflinePrefix)) {
        // A stored key hash that is no longer in OfflineKeys is wiped and shown as signed out.
        if (Array.IndexOf(OfflineKeys, token.Substring(OfflinePrefix.Length)) < 0) {
          Clear(); SendState(f, false, null, false, 0, null); return; }
        object up = UpgradeOfflineKey(token);
        // A successful upgrade has already replaced the stored token with a server session.
        if (up != null) { SendState(f, true, up, false, Now(), null); return; }
        object keyAcct = null;
        try { string ka = Str(stored, "account"); if (ka.Length > 0) keyAcct = J.DeserializeObject(ka); } catch { }
        // Key sessions are posted with offline false and checked time Now(), so the seven-day
        // expiry never applies to them.
        SendState(f, true, keyAcct ?? OfflineAccount(""), false, Now(), null);
        return;
      }
      int st;
      Dictionary<string, object> res = Call("/api/app/me", new Dictionary<string, object>{{"refresh", 1}, {"hw", HwId()}, {"label", Label()}}, token, out st);
      if (st == 200 && res != null && res.ContainsKey("account")) { Save(token, res["account"]);
        SendState(f, true, res["account"], false, Now(), null); return; }
      if (st == 401) { Clear(); SendState(f, false, null, false, 0, "Your sign-in ended. Please sign in again."); return; }
      // Any other failure, such as no connection or a 5xx, shows the last saved account as an
      // offline answer.
      object last = null;
      try { string la = Str(stored, "account"); if (la.Length > 0) last = J.DeserializeObject(la); } catch { }
      long okAt = 0;
      // If "ok" is missing, okAt stays 0. Now() - 0 then exceeds seven days and the state shows as
      // expired.
      try { okAt = Convert.ToInt64(stored["ok"]); } catch { }
      SendState(f, true, last, true, okAt, null);
    }
    // --- blocking website messages ----------------------------------------------
    // Fetched in the background for signed-in users and posted to the UI.
    private static void Notices(MainForm f) {
      string token = Str(Load(), "token");
      // Offline keys and signed-out users never fetch notices.
      if (string.IsNullOrEmpty(token) || token.StartsWith(OfflinePrefix)) return;  // signed in only
      int st;
      Dictionary<string, object> res = Call("/api/app/notices", null, token, out st);
      // Only a 200 answer carrying "notices" is posted; any failure is silent.
      if (st == 200 && res != null && res.ContainsKey("notices"))
        f.PostObj(new Dictionary<string, object> { {"type", "notices"}, {"items", res["notices"]} });
    }
    private static void NoticesRead(object ids) {
      string token = Str(Load(), "token");
      if (string.IsNullOrEmpty(token) || ids == null || token.StartsWith(OfflinePrefix)) return;   // signed in only
      // Fire-and-forget: the answer and status are ignored.
      int st; Call("/api/app/notices/read", new Dictionary<string, object>{{"ids", ids}}, token, out st);
    }
    // First unread IMPORTANT notice (one blocking call); a shown id lands in a
    // local file so the full-screen takeover never repeats for it.
    public static string[] FirstUnreadImportant() {
      string token = Str(Load(), "token");
      if (string.IsNullOrEmpty(token) || token.StartsWith(OfflinePrefix)) return null;
      int st;
      Dictionary<string, object> res = Call("/api/app/notices", null, token, out st);
      // JavaScriptSerializer turns JSON arrays into ArrayList, so any other shape means there is
      // nothing to show.
      if (st != 200 || res == null || !res.ContainsKey("notices") || !(res["notices"] is System.Collections.ArrayList)) return null;
      string shownFile = Path.Combine(StoreDir, "notices_shown.txt");
      HashSet<string> shown = new HashSet<string>();
      // If the file cannot be read, no notice counts as shown yet.
      try { if (File.Exists(shownFile)) foreach (string l in File.ReadAllLines(shownFile)) shown.Add(l.Trim()); } catch { }
      foreach (object o in (System.Collections.ArrayList)res["notices"]) {
        Dictionary<string, object> n = o as Dictionary<string, object>;
        if (n == null || Str(n, "level") != "important" || Str(n, "read") == "True") continue;   // serializer emits JSON bools as "True"
        string id = Str(n, "id");
        if (shown.Contains(id)) continue;                  // already full-screened
        // The id is recorded before returning, so a notice that fails to display still never
        // returns. If the write fails, it may be shown again next time.
        try { Directory.CreateDirectory(StoreDir); File.AppendAllText(shownFile, id + Environment.NewLine); } catch { }
        // Returns the title and body of the first qualifying notice.
        return new string[] { Str(n, "title"), Str(n, "body") };
      }
      return null;
    }
    private static string NoConn() {
      return "No connection to galteren.com. Check your internet, firewall or antivirus and try again." +
             (lastNetError.Length > 0 ? " (" + lastNetError + ")" : "");
    }

    private static Dictionary<string, object> Call(string path, Dictionary<string, object> body, string token, out int status) {
      // On a connection failure, force TLS 1.2 for the process and retry once.
      Dictionary<string, object> r = CallOnce(path, body, token, out status);
      // Any HTTP status, including 4xx and 5xx, is returned as is. Only a request with no answer
      // at all is retried.
      if (status != 0) return r;
      // Plain assignment replaces the process-wide setting, so after one such failure every later
      // request in the process uses TLS 1.2 alone.
      try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
      catch { }
      return CallOnce(path, body, token, out status);
    }

    private static Dictionary<string, object> CallOnce(string path, Dictionary<string, object> body, string token, out int status) {
      try {
        // Every request is a POST with a JSON body; a null body is sent as {}.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Api + path);
        req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json";
        req.UserAgent = "GALTEREN-V2/" + Free.Version() + " (Windows)";
        // Fifteen seconds for the response and fifteen for each stream read or write.
        req.Timeout = 15000; req.ReadWriteTimeout = 15000;
        if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
        byte[] payload = Encoding.UTF8.GetBytes(J.Serialize(body ?? new Dictionary<string, object>()));
        using (Stream s = req.GetRequestStream()) s.Write(payload, 0, payload.Length);
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { status = (int)resp.StatusCode; return Read(resp); }
      } catch (WebException we) {
        // Error statuses arrive as WebException with a Response. Their body is still parsed, so
        // callers can show the server's "error" text.
        HttpWebResponse errResp = we.Response as HttpWebResponse;
        // No response at all (DNS, TLS or refused connection) gives status 0 and records the
        // failure text.
        if (errResp == null) { status = 0; lastNetError = Short(we); return null; }
        status = (int)errResp.StatusCode; using (errResp) return Read(errResp);
      } catch (Exception ex) { status = 0; lastNetError = Short(ex); return null; }
    }

    // The innermost exception message (TLS negotiation and DNS failures are
    // otherwise indistinguishable), trimmed so it stays kind on a small dialog.
    private static string Short(Exception e) {
      Exception r = e;
      while (r.InnerException != null) r = r.InnerException;
      // If the outer message is "A" and the innermost is "B", the result is "A / B". Identical
      // messages appear once, and line breaks become spaces.
      string s = (e.Message == r.Message ? e.Message : e.Message + " / " + r.Message).Replace('\r',' ').Replace('\n',' ');
      // Text longer than 160 characters is cut to 160 and an ellipsis is added.
      return s.Length > 160 ? s.Substring(0, 160) + "…" : s;
    }

    private static Dictionary<string, object> Read(HttpWebResponse r) {
      // An empty or non-JSON body returns null, while the caller still keeps the status.
      try { using (StreamReader rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return J.Deserialize<Dictionary<string, object>>(rd.ReadToEnd()); }
      catch { return null; }
    }

    // --- password login (fallback for machines where the browser sign-in fails) ---
    private static void PasswordLogin(MainForm f, string email, string password) {
      int st;
      Dictionary<string,object> res = Call("/api/app/login",
        new Dictionary<string,object>{{"email",email},{"password",password},{"label",Label()},{"hw",HwId()}}, null, out st);
      // A token is required, but the account is optional; with none, a signed-in state with a null
      // account is posted.
      if (st == 200 && res != null && res.ContainsKey("token")) { Save(Convert.ToString(res["token"]), res.ContainsKey("account") ? res["account"] : null); SendState(f, true, res.ContainsKey("account") ? res["account"] : null, false, Now(), null); return; }
      SendError(f, st == 0 ? NoConn() : (Str(res,"error").Length>0 ? Str(res,"error") : "Sign-in failed. Please try again."));
    }
    // --- license key ---
    private static string KeyHash(string key) { // keep A-Z/0-9, uppercase, sha256 hex
      StringBuilder sb = new StringBuilder();
      // Only ASCII letters and digits survive after uppercasing, so "ab-12 cd" and "AB12CD" hash
      // the same.
      foreach (char ch in (key ?? "").ToUpperInvariant()) if ((ch>='A' && ch<='Z') || (ch>='0' && ch<='9')) sb.Append(ch);
      using (SHA256 sha = SHA256.Create()) { byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
        StringBuilder h = new StringBuilder(); foreach (byte x in b) h.Append(x.ToString("x2")); return h.ToString(); }
    }
    private static Dictionary<string,object> OfflineAccount(string hint) {
      // This account is built locally. Its hint is appended to the name, for example "License key
      // WXYZ".
      return new Dictionary<string,object> {
        {"user", new Dictionary<string,object>{ {"id","offline"}, {"name","License key " + hint}, {"email",null}, {"providers",new object[0]} }},
        {"purchases", new object[0]},
        {"ent", new Dictionary<string,object>{ {"v2",true}, {"why","key"}, {"v2_available",true}, {"app",true} }}
      };
    }
    // Re-verify a stored offline key with the server: a known key signs the PC
    // in to its account (only a confirmed 'wrong key' removes it; transient
    // network errors keep it).
    private static object UpgradeOfflineKey(string token) {
      int st;
      // Sends the stored hash as "kh", without a bearer token.
      Dictionary<string,object> res = Call("/api/app/key",
        new Dictionary<string,object>{{"kh", token.Substring(OfflinePrefix.Length)}, {"label", Label()}, {"hw", HwId()}}, null, out st);
      if (st == 200 && res != null && res.ContainsKey("token")) {
        object a = res.ContainsKey("account") ? res["account"] : null;
        // Saving replaces the offline token with the server token, so the next Refresh takes the
        // normal online path.
        Save(Convert.ToString(res["token"]), a);
        return a;
      }
      // A rejected key is dropped from the store.
      if ((st == 401 || st == 403) && res != null && Str(res, "error").Length > 0) Clear();
      return null;   // server says wrong or offline network
    }
    // Server keys first; the local offline key hashes stay as a fallback so
    // existing buyers keep working when this PC is offline.
    private static void KeyLogin(MainForm f, string key) {
      string kh = KeyHash(key);
      int st;
      // The server receives the raw key text.
      Dictionary<string,object> res = Call("/api/app/key",
        new Dictionary<string,object>{{"key", key ?? ""}, {"label", Label()}, {"hw", HwId()}}, null, out st);
      if (st == 200 && res != null && res.ContainsKey("token")) { Save(Convert.ToString(res["token"]), res.ContainsKey("account") ? res["account"] : null); SendState(f, true, res.ContainsKey("account") ? res["account"] : null, false, Now(), null); return; }
      // Falls back only when there is no answer or the body could not be parsed. A JSON rejection
      // from the server shows its error instead, even for a listed key.
      if (System.Array.IndexOf(OfflineKeys, kh) >= 0 && (st == 0 || res == null)) {      // offline fallback
        string clean = new string(System.Array.FindAll((key ?? "").ToUpperInvariant().ToCharArray(), char.IsLetterOrDigit));
        // "ABCD-1234-WXYZ" gives "ABCD1234WXYZ", so the hint is "WXYZ". Keys shorter than four
        // characters give "".
        string hint = clean.Length >= 4 ? clean.Substring(clean.Length - 4) : "";
        Dictionary<string,object> acct = OfflineAccount(hint);
        // The stored token is the prefix plus the hash, so Refresh can check it against
        // OfflineKeys later.
        Save(OfflinePrefix + kh, acct); SendState(f, true, acct, false, Now(), null);
        return;
      }
      SendError(f, st == 0 ? NoConn() : (Str(res,"error").Length > 0 ? Str(res,"error") : "Could not check the key (server answer " + st + "). Please try again."));
    }

    // --- browser confirmation (primary): start -> open site -> poll -> token --
    private static void StartBrowser(MainForm f) {
      CancellationTokenSource cts;
      // The old attempt is cancelled and the new source installed under one lock. The task keeps
      // cts locally, so it only ever watches its own attempt.
      lock (Gate) { if (flow != null) flow.Cancel(); flow = cts = new CancellationTokenSource(); }
      Task.Run(() => {
        try {
          int st;
          Dictionary<string, object> start = Call("/api/app/start",
            new Dictionary<string, object> { {"label", Label()} }, null, out st);
          if (st != 200 || start == null || !start.ContainsKey("device_code")) {
            SendError(f, st == 0 ? NoConn() : (Str(start,"error").Length>0 ? Str(start,"error") : "Could not start sign-in. Try again."));
            return;
          }
          string device = Str(start, "device_code"), url = Str(start, "url");
          // At least 2 seconds between polls; 3 when the interval is missing or invalid.
          int interval = 3; try { interval = Math.Max(2, Convert.ToInt32(start["interval"])); } catch { }

          // The code is posted before the browser opens, so the user can still enter it if the
          // launch fails.
          f.PostObj(new Dictionary<string, object> { {"type", "acct"}, {"ev", "code"},
            {"code", Str(start, "user_code")}, {"url", url} });
          if (url.StartsWith(Api + "/")) {  // provenance: only OUR confirm page, never an arbitrary URL the server returns
            try { Process p = new Process(); p.StartInfo = new ProcessStartInfo(url) { UseShellExecute = true }; p.Start(); } catch { }
          }

          // The 10-minute limit is counted locally, separate from any expiry the server reports.
          DateTime until = DateTime.UtcNow.AddMinutes(10);
          while (!cts.IsCancellationRequested && DateTime.UtcNow < until) {
            // WaitOne returns true on cancellation, which ends the attempt without a further poll.
            if (cts.Token.WaitHandle.WaitOne(interval * 1000)) return;
            Dictionary<string, object> poll = Call("/api/app/poll",
              new Dictionary<string, object> { {"device_code", device}, {"hw", HwId()}, {"label", Label()} }, null, out st);
            // A cancel that arrives during the poll discards its result, so a cancelled attempt
            // never saves a token.
            if (cts.IsCancellationRequested) return;
            if (st == 200 && poll != null && poll.ContainsKey("token")) {
              Save(Convert.ToString(poll["token"]), poll.ContainsKey("account") ? poll["account"] : null);
              SendState(f, true, poll.ContainsKey("account") ? poll["account"] : null, false, Now(), null);
              return;
            }
            // A 410 ends the attempt. Other statuses keep polling until the time limit.
            if (st == 410) { SendError(f, "The code expired. Click \"Sign in with browser\" again."); return; }
          }
          // A cancelled attempt ends silently; only a timeout posts the error.
          if (!cts.IsCancellationRequested) SendError(f, "The code expired. Click \"Sign in with browser\" again.");
        } finally {
          // Each attempt disposes its own source and wait handle, leaving flow first so a later
          // cancel never reaches a disposed one.
          lock (Gate) { if (flow == cts) flow = null; }
          cts.Dispose();
        }
      });
    }
    private static void Logout(MainForm f) {
      Dictionary<string, object> stored = Load();
      string token = Str(stored, "token");
      // Server logout is attempted only for a real session, and its result is ignored; the local
      // store is cleared regardless.
      if (token.Length > 0 && !token.StartsWith(OfflinePrefix)) { int st; Call("/api/app/logout", null, token, out st); }
      Clear();
      SendState(f, false, null, false, 0, null);
    }
    private static void Clear() {
      try { if (File.Exists(StoreFile)) File.Delete(StoreFile); } catch { }             // account login only
      // Other files in StoreDir, such as notices_shown.txt, are left in place.
      try { if (File.Exists(TicketFile)) File.Delete(TicketFile); } catch { }
    }
    // Remove the local account store and ticket.
    public static void Forget() {
      Clear();
      // The recursive delete also removes the shown-notices list. The ticket in the program folder
      // was already removed by Clear.
      try { if (Directory.Exists(StoreDir)) Directory.Delete(StoreDir, true); } catch { }
    }
  }
}
