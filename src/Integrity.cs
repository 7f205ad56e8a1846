/*
 * Computes the SHA-256 of each file listed in BuildHashes.Files and compares its lowercase hex
 * digest with the recorded one. A missing file, a mismatch or any exception makes Ok return false.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Galteren {
    // Bundled scripts and the UI page must still match the digests recorded in BuildHashes.
    internal static class Integrity {
        public static bool Ok() {
            try {
                foreach (string[] f in BuildHashes.Files) {
                    // Backslashes in the recorded path become the local separator before the path
                    // is joined to Program.AppDir.
                    string p = Path.Combine(Program.AppDir, f[0].Replace('\\', Path.DirectorySeparatorChar));
                    if (!File.Exists(p)) return false;
                    using (var sha = SHA256.Create()) using (var s = File.OpenRead(p))
                        if (BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant() != f[1]) return false;
                }
                return true;
            } catch { return false; }
        }
    }
}
