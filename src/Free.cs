/*
 * Runs the account-side flows the UI asks for through Handle: loading the offer, setting and
 * checking an affiliate code, sending funnel events, and a claim flow that opens a buy page and
 * then polls the panel until it returns a sign-in token. Handle starts network work on thread-pool
 * tasks, and results go back to the form as "acct" messages through Post. State is kept in three
 * files under Program.Dir: aff.json holds the accepted code record, claim.json holds the claim
 * secret and its timestamp, and iid.txt holds the install id. One poll source, guarded by Gate,
 * tracks the current claim loop. Starting a loop cancels the previous one, Resume restarts polling
 * after launch, and Stop cancels it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Galteren {
    /* Free offer, affiliate code, unlock claim.
     * Talks to /api/app on the panel. */
    internal static class Free {
        static readonly JavaScriptSerializer J = new JavaScriptSerializer();
        static CancellationTokenSource poll;
        static readonly object Gate = new object();
        /// <summary>
        /// 48 hours in milliseconds (48 × 3600 × 1000 = 172,800,000), compared against differences
        /// of Now() in ClaimSecret.
        /// </summary>
        static readonly long ClaimLife = 48L * 3600 * 1000;

        static string AffFile   { get { return Path.Combine(Program.Dir, "aff.json"); } }
        static string ClaimFile { get { return Path.Combine(Program.Dir, "claim.json"); } }
        static string IidFile   { get { return Path.Combine(Program.Dir, "iid.txt"); } }
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, stored as "ts" in aff.json and claim.json.
        /// </summary>
        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
        /// <summary>
        /// Returns "" for a null map, a missing key or a null value, so callers compare strings
        /// directly. Booleans become "True" or "False" through Convert.ToString, which is why other
        /// code tests those spellings.
        /// </summary>
        static string S(Dictionary<string, object> m, string k) { object v; return m != null && m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }

        public static string Version() {
            // ToString(3) gives major.minor.build, for example "1.4.2". Any failure yields "".
            try { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } catch { return ""; }
        }

        static Dictionary<string, object> ReadJson(string f) {
            // A missing file, an unreadable file or bad JSON all give null, which S and the
            // callers treat as absent.
            try { if (File.Exists(f)) return J.Deserialize<Dictionary<string, object>>(File.ReadAllText(f)); } catch { }
            return null;
        }
        static void WriteJson(string f, object o) {
            // Write failures are swallowed, so a lost write only means the value is missing or
            // recreated later.
            try { Directory.CreateDirectory(Program.Dir); File.WriteAllText(f, J.Serialize(o)); } catch { }
        }
        static void Del(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        // Crypto random, url-safe
        static string Rand(int bytes) {
            byte[] b = new byte[bytes];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            // URL-safe Base64 with the padding removed. 18 bytes give 24 characters and 32 bytes
            // give 43, which satisfy the length checks in Iid and ClaimSecret.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Upper-cases the input, keeps only ASCII letters and digits, and accepts 3 to 16
        /// characters. For example, " ab-12c " becomes "AB12C", while "a-b" becomes "AB" and is
        /// rejected as "".
        /// </summary>
        public static string CleanCode(string c) {
            var b = new System.Text.StringBuilder();
            string up = (c ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++) {
                char ch = up[i];
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) b.Append(ch);
            }
            string s = b.ToString();
            return (s.Length >= 3 && s.Length <= 16) ? s : "";
        }
        public static string AffCode() { return CleanCode(S(ReadJson(AffFile), "code")); }

        // Per machine install id
        static string Iid() {
            // A stored id shorter than 16 characters is replaced with a fresh 24-character one.
            try { if (File.Exists(IidFile)) { string s = File.ReadAllText(IidFile).Trim(); if (s.Length >= 16) return s; } } catch { }
            string id = Rand(18);
            // If saving fails, each call generates a new id.
            try { Directory.CreateDirectory(Program.Dir); File.WriteAllText(IidFile, id); } catch { }
            return id;
        }

        // Posts an 'acct' message to the UI
        static void Post(MainForm f, string ev, Dictionary<string, object> d) {
            var o = new Dictionary<string, object> { { "type", "acct" }, { "ev", ev } };
            // Entries from d are copied after type and ev, so a matching key in d takes
            // precedence.
            if (d != null) foreach (var kv in d) o[kv.Key] = kv.Value;
            f.PostObj(o);
        }

        // Dispatch. Network off the calling thread.
        public static void Handle(MainForm f, string op, Dictionary<string, object> m) {
            switch (op) {
                case "offer":      Task.Run(() => Offer(f)); break;
                // The code is read on the calling thread, so the task never touches m.
                case "aff-set":    { string raw = S(m, "code"); Task.Run(() => AffSet(f, raw)); break; }
                case "aff-clear":  Del(AffFile); Task.Run(() => Offer(f)); break;
                // n stays -1 when it is missing, null or not convertible, and Ev then leaves it
                // out.
                case "ev":         { string e = S(m, "e"); int n = -1; try { if (m.ContainsKey("n") && m["n"] != null) n = Convert.ToInt32(m["n"]); } catch { } Task.Run(() => Ev(e, n)); break; }
                case "claim":      { string lg = S(m, "lang"); Task.Run(() => ClaimStart(f, lg, true)); break; }
                // Runs inline because it only cancels a token.
                case "claim-stop": Stop(); break;
            }
        }

        static void Offer(MainForm f) {
            string code = AffCode();
            var b = new Dictionary<string, object>();
            if (code.Length > 0) b["code"] = code;
            int status;
            // The status is 200 on success. AffSet treats status 0 as a network failure.
            var offer = Account.CallRaw("/api/app/offer", b, out status);
            var aff = ReadJson(AffFile);
            if (status == 200 && offer != null) {
                // A code we had no longer resolves: drop it.
                var c = offer.ContainsKey("code") ? offer["code"] as Dictionary<string, object> : null;
                // "ok" is compared to "False" because S turns the deserialized boolean into a
                // string.
                if (code.Length > 0 && c != null && S(c, "ok") == "False") { Del(AffFile); aff = null; }
                Post(f, "offer", new Dictionary<string, object> { { "offer", offer }, { "aff", aff } });
            } else Post(f, "offer", new Dictionary<string, object> { { "offer", null }, { "aff", aff } });
        }

        static void AffSet(MainForm f, string raw) {
            string code = CleanCode(raw);
            if (code.Length == 0) { Post(f, "aff", new Dictionary<string, object> { { "ok", false } }); return; }
            int status;
            var res = Account.CallRaw("/api/app/aff", new Dictionary<string, object> { { "code", code } }, out status);
            if (status == 200 && res != null && S(res, "ok") == "True") {
                var rec = new Dictionary<string, object> {
                    { "code", S(res, "code") }, { "name", S(res, "name") },
                    { "pct", res.ContainsKey("pct") ? res["pct"] : 10 }, { "via", "app" }, { "ts", Now() }
                };
                WriteJson(AffFile, rec);
                Post(f, "aff", new Dictionary<string, object> { { "ok", true }, { "aff", rec }, { "res", res } });
                // Runs on this same task, after the UI has already been told.
                Ev("code_ok", -1);
            } else Post(f, "aff", new Dictionary<string, object>
                { { "ok", false }, { "net", status == 0 }, { "limit", status == 429 } });
        }

        // Fire a funnel event.
        public static void Ev(string e, int n) {
            // Skipped for an empty event name, and in UI test mode when GALTEREN_EV is "0".
            if (string.IsNullOrEmpty(e) || (Program.UiTest && Environment.GetEnvironmentVariable("GALTEREN_EV") == "0")) return;
            var b = new Dictionary<string, object> { { "e", e }, { "v", Version() }, { "iid", Iid() } };
            string code = AffCode();
            if (code.Length > 0) b["code"] = code;
            if (n >= 0) b["n"] = n;
            // The reply and status are ignored, so a failed event is simply lost.
            int st; Account.CallRaw("/api/app/ev", b, out st);
        }

        // ---- claim secret: 48h reuse instead of fresh per click ----
        static string ClaimSecret(bool make) {
            var saved = ReadJson(ClaimFile);
            // A missing file or ts leaves ts at 0, which makes the secret count as expired.
            long ts = 0; try { ts = Convert.ToInt64(saved["ts"]); } catch { }
            string t = S(saved, "t");
            // A saved secret is reused only if it has at least 40 characters and is younger than
            // 48 hours. For example, one saved 47 hours ago is reused, while one saved 49 hours
            // ago is replaced or dropped.
            if (t.Length >= 40 && Now() - ts < ClaimLife) return t;
            // With make false, an expired or malformed file is deleted and "" is returned.
            if (!make) { if (saved != null) Del(ClaimFile); return ""; }
            t = Rand(32);
            WriteJson(ClaimFile, new Dictionary<string, object> { { "t", t }, { "ts", Now() } });
            return t;
        }
        /// <summary>
        /// Calling this can delete claim.json as a side effect.
        /// </summary>
        public static bool HasClaim() { return ClaimSecret(false).Length > 0; }

        // Open the buy page with a claim, poll until done.
        static void ClaimStart(MainForm f, string lang, bool open) {
            // With open false, as in Resume, no new secret is made, so without a saved secret
            // nothing is polled.
            string claim = ClaimSecret(open);
            if (claim.Length == 0) return;
            CancellationTokenSource c;
            // Starting a poll cancels the previous one. c is kept locally so this loop watches its
            // own token, not a later one. It is set before the buy page opens, so a Stop
            // sent while that is under way still ends this poll.
            lock (Gate) { if (poll != null) poll.Cancel(); poll = c = new CancellationTokenSource(); }
            if (open) {
                string[] langs = { "en", "tr", "de", "fr", "az", "ru" };
                // An unknown or null language falls back to "en".
                string urlLang = Array.IndexOf(langs, lang) >= 0 ? lang : "en";
                string code = AffCode();
                // The claim is escaped, but the code needs no escaping because CleanCode leaves
                // only A–Z and 0–9.
                string url = Account.ApiUrl + "/" + urlLang + "/v2/?src=app&claim=" + Uri.EscapeDataString(claim)
                    + (code.Length > 0 ? "&ref=" + code : "") + "#buy";
                // A failed browser launch is ignored, and polling still goes ahead.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                Ev("claim_open", -1);
            }
            // Polling stops after 30 minutes, which is at most 360 rounds of 5-second waits.
            var end = DateTime.UtcNow.AddMinutes(30);
            bool asked = false;
            try {
                while (!c.IsCancellationRequested && DateTime.UtcNow < end) {
                    // WaitOne returns true as soon as the token is cancelled, so Stop ends the
                    // loop without waiting out the 5 seconds.
                    if (c.Token.WaitHandle.WaitOne(5000)) return;
                    int status;
                    var res = Account.CallRaw("/api/app/claim", new Dictionary<string, object> {
                        { "claim", claim }, { "label", Environment.MachineName }, { "hw", Account.HwId() }, { "lang", lang ?? "en" }
                    }, out status);
                    // Checked again after the request, so a loop cancelled meanwhile posts
                    // nothing.
                    if (c.IsCancellationRequested) return;
                    if (status == 200 && res != null && res.ContainsKey("token")) {
                        // Deleting the secret on success keeps it from being reused for another
                        // claim.
                        Del(ClaimFile);
                        Account.SignedInFromClaim(f, S(res, "token"), res.ContainsKey("account") ? res["account"] : null);
                        Post(f, "claimed", new Dictionary<string, object>
                            { { "new_user", S(res, "new_user") == "True" }, { "email_hint", S(res, "email_hint") } });
                        Ev("unlocked", -1);
                        return;
                    }
                    // asked limits the sign-in prompt to once per loop.
                    if (status == 200 && res != null && S(res, "signin") == "True" && !asked) {
                        asked = true;
                        Post(f, "claim-signin", new Dictionary<string, object> { { "email_hint", S(res, "email_hint") } });
                    }
                    // Only 400 and 410 end the claim for good. Other statuses, including network
                    // failures, keep polling. S gives "" for code if res is null.
                    if (status == 410 || status == 400) { Del(ClaimFile); Post(f, "claim-end", new Dictionary<string, object> { { "code", S(res, "code") } }); return; }
                }
            } finally {
                // Each loop disposes its own source and wait handle. One that ran its 30 min stays in
                // poll, so Resume does not restart it; any other leaves poll first, so Stop never
                // cancels a disposed source.
                lock (Gate) if (c.IsCancellationRequested || DateTime.UtcNow < end) { if (poll == c) poll = null; c.Dispose(); }
            }
        }

        public static void Resume(MainForm f) {
            // Passes "en" because no UI language is known here. With open false, it only affects
            // the request's lang field.
            if (HasClaim()) lock (Gate) { if (poll == null || poll.IsCancellationRequested) Task.Run(() => ClaimStart(f, "en", false)); }
        }
        /// <summary>
        /// Leaves poll set, and the loop's finally block clears it.
        /// </summary>
        public static void Stop() { lock (Gate) { if (poll != null) poll.Cancel(); } }
    }
}
