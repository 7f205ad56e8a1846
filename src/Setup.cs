using System;
using System.IO;
using System.Windows.Forms;

namespace Galteren {
    // Uninstall: the engine puts back every setting it changed, removes its tasks and turns the
    // lasso off; then the account store is forgotten. Preview only reports what would be restored.
    internal static class Setup {
        public static bool Preview;
        static void Log(string s) { try { Directory.CreateDirectory(Program.Dir); File.AppendAllText(Path.Combine(Program.Dir, "GALTEREN_activity.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  SETUP " + s + Environment.NewLine); } catch { } }

        public static void RestoreForUninstall(bool quiet) {
            int ok = 0; string err = null;
            try { ok = Trial.RunEngine("uninstall", Preview ? "preview" : null, null, null); } catch (Exception e) { err = e.Message; }
            if (!Preview) Account.Forget();
            string what = Preview ? " settings would be restored (preview)" : " settings restored";
            Log(err == null ? "uninstall: " + ok + what : "uninstall restore failed: " + err);
            if (quiet) return;
            if (err == null) MessageBox.Show(ok + what + ".", "GALTEREN V2", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show("Some settings could not be restored:\n" + err, "GALTEREN V2", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
