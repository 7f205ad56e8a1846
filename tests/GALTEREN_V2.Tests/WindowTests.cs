using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Galteren.Tests
{
    // J1, J2, J10: the window as it runs, driven over the WebView2 stand-in.
    public class WindowTests
    {
        [Fact]
        public void WindowComesUpAndAnswersState()
        {
            using (var app = new App().Start())
            {
                app.Op("state");
                var s = app.State();
                Assert.False((bool)s["signed"]);
                Assert.True((bool)s["uitest"]);
                Assert.Equal("2.9.8", s["ver"]);
            }
        }

        [Fact]
        public void ScanThroughASpareListsTheTweaks()
        {
            using (var app = new App().Start())
            {
                var job = app.Job("scan");
                Assert.Equal(0, App.Code(job));
                Assert.Contains(App.Events(job, "item"), i => App.S(i, "id") == "gamedvr" && !(bool)i["applied"]);
                Assert.True(App.Events(job, "item").Count() >= 3);
            }
        }

        [Fact]
        public void GateRefusesApplySignedOutButLetsOffSwitchesThrough()
        {
            using (var app = new App().Start())
            {
                var job = app.Job("apply", "gamedvr");
                Assert.Equal(1, App.Code(job));
                Assert.StartsWith("This needs GALTEREN V2", App.S(App.Events(job, "error").Single(), "msg"));
                // The reg section of the state file is still empty, so the refusal came before any
                // change.
                Assert.Empty(app.Win("reg"));
                Assert.Equal(0, App.Code(app.Job("lasso-set", "off")));
            }
        }

        [Fact]
        public void ChangedEngineGetsTheDamagedFilesMessage()
        {
            using (var app = new App())
            {
                // A copy of the build whose engine.ps1 was changed after it was built.
                string copy = Path.Combine(app.Home, "app");
                // Copies every file with its relative path; the Substring drops AppDir and its
                // separator.
                foreach (string f in Directory.GetFiles(app.AppDir, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(copy, f.Substring(app.AppDir.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to);
                }
                File.AppendAllText(Path.Combine(copy, "engine.ps1"), "\n# changed\n");
                // Set before Start, since Exe and engine.ps1 are both located from AppDir.
                app.AppDir = copy;
                app.Start();
                var job = app.Job("apply", "gamedvr");
                Assert.Equal(1, App.Code(job));
                Assert.Contains("changed or damaged", App.S(App.Events(job, "error").Single(), "msg"));
            }
        }

        [Fact]
        public void LongArgumentsRunInAFreshProcess()
        {
            using (var app = new App().Start())
            {
                // One argument of 301 characters; the job must still succeed and list items.
                var job = app.Job("scan", new string('x', 301));
                Assert.Equal(0, App.Code(job));
                Assert.NotEmpty(App.Events(job, "item"));
            }
        }

        [Fact]
        public void CloseEndsTheWindow()
        {
            using (var app = new App().Start())
            {
                app.Post(new Dictionary<string, object> { { "type", "close" } });
                // Exited waits up to 30 seconds for the window process to end.
                Assert.True(app.Exited(30));
            }
        }
    }

    // The engine run directly, behind the gate.
    public class EngineTests
    {
        /// <summary>
        /// Quoted key paths for reg command lines; Dvr also carries its /v value name.
        /// </summary>
        const string GameBar = "\"HKCU\\Software\\Microsoft\\GameBar\"", Dvr = "\"HKCU\\System\\GameConfigStore\" /v GameDVR_Enabled";

        [Fact]
        public void ApplyThenUndoPutsEveryValueBackExactly()
        {
            using (var box = new Box())
            {
                // Seeds one value first so undo has an existing value to restore, then snapshots
                // the state file.
                Assert.StartsWith("0:", box.Reg("add " + GameBar + " /v AutoGameModeEnabled /t REG_DWORD /d 0 /f"));
                string before = File.ReadAllText(box.WinState);
                var lines = new List<string>();
                Assert.Equal(0, box.Engine(lines, "apply", "gamedvr,gamemode"));
                // Two step lines with ok true, one per tweak given to apply.
                Assert.Equal(2, lines.Count(l => l.Contains("\"t\":\"step\"") && l.Contains("\"ok\":true")));
                Assert.Contains("0x1", box.Reg("query " + GameBar + " /v AutoGameModeEnabled"));
                Assert.StartsWith("0:", box.Reg("query " + Dvr));
                Assert.Equal(0, box.Engine(null, "undo"));
                Assert.Contains("0x0", box.Reg("query " + GameBar + " /v AutoGameModeEnabled"));
                // The query fails with exit code 1 after undo, so the value is gone again.
                Assert.StartsWith("1:", box.Reg("query " + Dvr));
                // The state file must match the snapshot exactly, character for character.
                Assert.Equal(before, File.ReadAllText(box.WinState));
                Assert.False(File.Exists(Path.Combine(box.Data, "yedek.json")));
                Assert.False(File.Exists(Path.Combine(box.Data, "applied.json")));
            }
        }

        [Fact]
        public void UnknownCommandEndsWithCodeOneAndItsError()
        {
            using (var box = new Box())
            {
                var lines = new List<string>();
                Assert.Equal(1, box.Engine(lines, "no-such-command"));
                // Error lines start with @@ followed by the JSON object.
                Assert.Contains(lines, l => l.StartsWith("@@{\"t\":\"error\"") && l.Contains("no-such-command"));
            }
        }
    }
}
