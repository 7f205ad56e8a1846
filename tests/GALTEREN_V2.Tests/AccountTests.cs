/*
 * Drives the window's account operations against a local test Server and checks the messages it
 * posts and the files it leaves in its data folder. Each test points an App at the server's Url,
 * sends operations with Op, then waits for a fitting message with Ev, State or Wait. Ev and Wait
 * throw TimeoutException when nothing fits in time, which several tests use to prove that nothing
 * was posted. The helpers at the end pair an op with its reply, turn a notices list into
 * id-to-read pairs and walk nested dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Galteren.Tests
{
    // J3–J9, J13, J14: the account jobs through the window as it runs, against the server stand-in.
    public class AccountTests
    {
        /// <summary>
        /// Query target for the Game DVR value that the gamedvr tweak sets. The tests look only at
        /// the prefix of Reg's answer: "0:" while the tweak is applied and "1:" once it is put
        /// back.
        /// </summary>
        const string Dvr = "\"HKCU\\System\\GameConfigStore\" /v GameDVR_Enabled";

        [Fact]
        public void BrowserSignInSignsInOnConfirmAndCancelStopsIt()
        {
            using (var server = new Server())
            using (var app = new App { Api = server.Url }.Start())
            {
                // The first sign-in is cancelled before its confirm page is opened, so confirming
                // it afterwards must not sign this window in.
                var first = Ev(app, "browser", null, "code");
                // The returned url must be the server's confirm page carrying the same code.
                Assert.EndsWith("/app/confirm?code=" + App.S(first, "code"), App.S(first, "url"));
                app.Op("cancel");
                Assert.Contains("Signed in as", Get(App.S(first, "url")));
                // If polling had survived the cancel, the confirmed code would have signed the
                // window in during this wait.
                Thread.Sleep(5000);   // more than two poll intervals
                Assert.False((bool)St(app, "state")["signed"]);

                // A fresh code confirmed without a cancel is picked up by polling within 20
                // seconds.
                var code = Ev(app, "browser", null, "code");
                Assert.Contains("Signed in as", Get(App.S(code, "url")));
                var s = app.State(x => (bool)x["signed"], 20);
                Assert.Equal("demo@example.com", At(s, "account", "user", "email"));
            }
        }

        [Fact]
        public void PasswordKeyAndTrialGetTheServersAnswers()
        {
            using (var server = new Server())
            using (var app = new App { Api = server.Url }.Start())
            {
                // Both refusals come back as error events carrying the server's own text, and they
                // leave the window signed out.
                Assert.Equal("Wrong email or password.", App.S(Ev(app, "password", new { email = "demo@example.com", password = "wrong" }, "error"), "msg"));
                Assert.Equal("This licence key is not valid.", App.S(Ev(app, "key", new { key = "ABCD-EFGH-IJKL-MNOP" }, "error"), "msg"));
                Assert.False((bool)St(app, "state")["signed"]);

                var s = SignIn(app);
                Assert.Equal("Demo User", At(s, "account", "user", "name"));
                // The server refuses a trial to the demo account; only the pass-through of its
                // message is checked.
                Assert.Equal("The free trial is not available for this account.", App.S(Ev(app, "trial", null, "error"), "msg"));
            }
        }

        [Fact]
        public void RefreshOfflineShowsTheStoredAccountAndLogoutSignsOut()
        {
            using (var app = new App())
            {
                // The server is disposed right after sign-in, so the refresh below cannot reach it
                // and must fall back to the stored account.
                using (var server = new Server()) { app.Api = server.Url; app.Start(); SignIn(app); }
                Thread.Sleep(500);   // the server is gone
                var s = St(app, "refresh");
                Assert.True((bool)s["signed"]);
                Assert.True((bool)s["offline"]);
                Assert.False((bool)s["expired"]);
                Assert.Equal("Demo User", At(s, "account", "user", "name"));

                // Logout must remove the stored copy too, or the state below would still report an
                // offline account.
                Assert.False((bool)St(app, "logout")["signed"]);
                s = St(app, "state");   // nothing stored any more: not even an offline account
                Assert.False((bool)s["signed"]);
                Assert.False((bool)s["offline"]);
            }
        }

        [Fact]
        public void SeatMovedToAnotherPcLocksThisOneAndPutsTheSettingsBack()
        {
            using (var server = new Server())
            using (var app = new App { Api = server.Url })
            {
                // Applying gamedvr before start gives the seat revert something to put back.
                Assert.Equal(0, app.Engine(null, "apply", "gamedvr"));
                Assert.StartsWith("0:", app.Reg("query " + Dvr));
                app.Start();
                Assert.Equal("ok", At(SignIn(app), "account", "seat", "state"));

                // Signs the same account in from a second hardware id and moves the seat there
                // with that session's token, talking to the server directly.
                var other = server.Post("/api/app/login", new { email = "demo@example.com", password = "demo1234", hw = "other-pc", label = "Other" });
                server.Post("/api/app/seat/move", new { hw = "other-pc", label = "Other" }, (string)other["token"]);
                // Refreshes until the answer has seat_reverted set; by then the tweak must be gone
                // and yedek.json removed.
                var s = St(app, "refresh", null, x => (bool)x["seat_reverted"]);
                Assert.Equal("locked", At(s, "account", "seat", "state"));
                Assert.StartsWith("1:", app.Reg("query " + Dvr));
                Assert.False(File.Exists(Path.Combine(app.Data, "yedek.json")));
            }
        }

        [Fact]
        public void NoticesAreListedAndMarkedRead()
        {
            using (var server = new Server())
            using (var app = new App { Api = server.Url }.Start())
            {
                SignIn(app);
                var items = Notices(app);
                // The server's demo data holds exactly two notices, n1 and n2, both unread at
                // first.
                Assert.Equal(new[] { "n1", "n2" }, items.Keys.OrderBy(k => k));
                Assert.DoesNotContain(true, items.Values);

                app.Op("notices-read", new { ids = new[] { "n1" } });
                // The read mark gets no direct reply, so the list is fetched again up to 20 times,
                // 300 ms apart (about 6 s), until n1 shows as read.
                for (int i = 0; i < 20 && !items["n1"]; i++) { Thread.Sleep(300); items = Notices(app); }
                Assert.True(items["n1"]);
                Assert.False(items["n2"]);
            }
        }

        [Fact]
        public void OfferTakesAKnownCodeRefusesAnUnknownOneAndClears()
        {
            using (var server = new Server())
            using (var app = new App { Api = server.Url }.Start())
            {
                // The server refuses an unknown code itself, with net false as well as ok false.
                var aff = Ev(app, "aff-set", new { code = "nope-123" }, "aff");
                Assert.False((bool)aff["ok"]);
                Assert.False((bool)aff["net"]);

                aff = Ev(app, "aff-set", new { code = "friend-10" }, "aff");
                Assert.True((bool)aff["ok"]);
                // The stored code comes back in its server form: "friend-10" becomes "FRIEND10".
                Assert.Equal("FRIEND10", At(aff, "aff", "code"));
                var offer = Ev(app, "offer", null, "offer");
                Assert.True((bool)At(offer, "offer", "code", "ok"));
                Assert.Equal("$2.25/month", At(offer, "offer", "price_with_code"));

                offer = Ev(app, "aff-clear", null, "offer");
                // Clearing removes both the stored aff and the code entry from the offer.
                Assert.Null(offer["aff"]);
                Assert.False(((Dictionary<string, object>)offer["offer"]).ContainsKey("code"));
            }
        }

        [Fact]
        public void PaidClaimSignsInWithV2AfterAStoppedOneDidNot()
        {
            using (var server = new Server())
            using (var app = new App { Api = server.Url })
            {
                string applied = Path.Combine(app.Data, "trial_applied.json"), claimFile = Path.Combine(app.Data, "claim.json");
                // trial_applied.json lists tweaks a past trial applied. After a paid claim they
                // come back in reapply, and the file goes once reapply-done is sent.
                File.WriteAllText(applied, "[\"gamedvr\"]");
                app.Start();
                app.Op("claim", new { lang = "en" });
                // Waits up to 10 s (100 × 100 ms) for claim.json, whose t field is the claim the
                // test server is then told is paid.
                for (int i = 0; i < 100 && !File.Exists(claimFile); i++) Thread.Sleep(100);
                string claim = (string)Box.J.Deserialize<Dictionary<string, object>>(File.ReadAllText(claimFile))["t"];
                app.Op("claim-stop");
                server.Post("/test/paid", new { claim });
                // The claim was stopped before the payment, so no state may arrive in 8 s, longer
                // than one poll interval.
                Assert.Throws<TimeoutException>(() => app.Ev("state", null, 8));   // the poll runs every 5 s

                // Starting the claim again polls the same stored claim, which the server now
                // reports as paid.
                var s = St(app, "claim", new { lang = "en" }, x => (bool)x["signed"], 20);   // the same claim, polled again
                Assert.True((bool)At(s, "account", "ent", "v2"));
                Assert.Equal(new[] { "gamedvr" }, ((ArrayList)s["reapply"]).Cast<object>().Select(Convert.ToString));
                Assert.False(File.Exists(claimFile));

                Assert.Equal(0, App.Code(app.Job("apply", "gamedvr")));
                Assert.StartsWith("0:", app.Reg("query " + Dvr));
                app.Op("reapply-done");
                for (int i = 0; i < 50 && File.Exists(applied); i++) Thread.Sleep(100);
                Assert.False(File.Exists(applied));
            }
        }

        [Fact]
        public void UpdateCheckPostsNothingWithoutAnUpdateAndRejectsABadSignature()
        {
            using (var server = new Server())
            using (var app = new App { Api = server.Url }.Start())
            {
                // Waits for an offer reply to be sure the window has reached the server, then
                // checks that no upd message follows.
                Ev(app, "offer", null, "offer");   // the window talks to the server
                Assert.Throws<TimeoutException>(() => app.Wait(m => App.S(m, "type") == "upd", 3, true));
                Assert.DoesNotContain("UPDATE", app.Log);
            }
            using (var app = new App())
            {
                // Copies the server's demo data and adds an update whose signature is 256 zero
                // bytes. The window must log a bad signature and post no upd.
                string data = Path.Combine(app.Home, "update.json");
                var d = Box.J.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Box.Root, "stubs", "server", "data.json")));
                d["update"] = new Dictionary<string, object> {
                    { "manifest", Box.J.Serialize(new { version = "9.9.9", url = "https://galteren.com/GALTEREN_V2_Setup.exe", sha256 = new string('a', 64), notes = "x" }) },
                    { "sig", Convert.ToBase64String(new byte[256]) } };
                File.WriteAllText(data, Box.J.Serialize(d));
                using (var server = new Server(data))
                {
                    app.Api = server.Url;
                    app.Start();
                    for (int i = 0; i < 100 && !app.Log.Contains("rejected: bad signature"); i++) Thread.Sleep(100);
                    Assert.Contains("UPDATE rejected: bad signature", app.Log);
                    Assert.Throws<TimeoutException>(() => app.Wait(m => App.S(m, "type") == "upd", 1, true));
                }
            }
        }

        [Fact]
        public void DownloadRefusesAFileWhoseChecksumDiffers()
        {
            string src = Path.GetTempFileName(), dir = Path.Combine(Path.GetTempPath(), "galteren-test-" + Guid.NewGuid().ToString("N"));
            string keep = Galteren.Program.Dir;
            // Program.Dir is static, so the finally block puts it back for the other tests in this
            // process.
            Galteren.Program.Dir = dir;   // the activity log goes here, not to the machine's folder
            try
            {
                File.WriteAllText(src, "not the installer");
                var ex = Assert.ThrowsAny<Exception>(() => Galteren.Updater.Download(new Galteren.Updater.Info
                    { Version = "9.9.9", Url = new Uri(src).AbsoluteUri, Sha256 = new string('0', 64) }, null));
                Assert.Contains("did not match", ex.Message);
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "GALTEREN_update", "GALTEREN_V2_Setup_9.9.9.exe")));
                Assert.Contains("rejected: checksum mismatch", File.ReadAllText(Path.Combine(dir, "GALTEREN_activity.log")));
            }
            finally { Galteren.Program.Dir = keep; File.Delete(src); try { Directory.Delete(dir, true); } catch { } }
        }

        [Fact]
        public void AutoUpdateWithoutAnUpdateShowsTheImportantNoticeOnce()
        {
            using (var server = new Server())
            using (var app = new App { Api = server.Url }.Start())
            {
                SignIn(app);
                // The window is closed first, so --auto-update runs on its own with the stored
                // sign-in.
                app.Post(new Dictionary<string, object> { { "type", "close" } });
                Assert.True(app.Exited(30));

                string shown = Path.Combine(app.Data, "notices_shown.txt");
                // Run twice: n1 must be recorded once and stay once, so a second run adds nothing
                // to notices_shown.txt.
                Assert.Equal(0, app.Cli("--auto-update"));
                Assert.Equal(new[] { "n1" }, File.ReadAllLines(shown));
                Assert.Equal(0, app.Cli("--auto-update"));
                Assert.Equal(new[] { "n1" }, File.ReadAllLines(shown));
            }
        }

        [Fact]
        public void UpdatedNotesAreShownAndTheWindowPostsThemOnce()
        {
            using (var app = new App())
            {
                string notes = Path.Combine(app.Data, "update_notes.txt");
                // The first line is the version and the rest the notes. --updated leaves the file
                // for the window, which posts the notes and then deletes it.
                File.WriteAllText(notes, "2.9.8\nnotes");
                Assert.Equal(0, app.Cli("--updated"));
                Assert.True(File.Exists(notes));

                app.Start();
                var m = app.Wait(x => App.S(x, "type") == "upd" && App.S(x, "ev") == "updated", 30, true);
                Assert.Equal("notes", App.S(m, "notes"));
                Assert.False(File.Exists(notes));
                // Any further upd message within 2 s would mean the notes were posted twice.
                Assert.Throws<TimeoutException>(() => app.Wait(x => App.S(x, "type") == "upd" && !ReferenceEquals(x, m), 2, true));
            }
        }

        static Dictionary<string, object> SignIn(App app)
        {
            // Uses the server's demo credentials and waits until a state reports signed.
            return St(app, "password", new { email = "demo@example.com", password = "demo1234" }, s => (bool)s["signed"]);
        }

        // Sends an op and returns the first acct message of that kind (or state) that came after it.
        static Dictionary<string, object> Ev(App app, string op, object extra, string ev)
        {
            app.Op(op, extra);
            return app.Ev(ev);
        }
        static Dictionary<string, object> St(App app, string op, object extra = null, Func<Dictionary<string, object>, bool> fits = null, int seconds = 60)
        {
            app.Op(op, extra);
            return app.State(fits, seconds);
        }

        // id -> read, from a fresh notices list.
        static Dictionary<string, bool> Notices(App app)
        {
            app.Op("notices");
            var m = app.Wait(x => App.S(x, "type") == "notices");
            // Each item needs a string id and a bool read; a duplicate id would make ToDictionary
            // throw.
            return ((ArrayList)m["items"]).Cast<Dictionary<string, object>>().ToDictionary(n => (string)n["id"], n => (bool)n["read"]);
        }

        static object At(object o, params string[] keys)
        {
            // Casts at every step, so a missing key throws KeyNotFoundException and a value that
            // is not a dictionary throws InvalidCastException.
            foreach (var k in keys) o = ((Dictionary<string, object>)o)[k];
            return o;
        }

        /// <summary>
        /// Opens the confirm page as a browser would; WebClient throws on an error status.
        /// </summary>
        static string Get(string url) { using (var wc = new WebClient()) return wc.DownloadString(url); }
    }
}
