/*
 * Holds a fixed table pairing each bundled file path with a 64-character hex string, one
 * two-element array per file.
 */
using System.Security.Cryptography;

namespace Galteren {
    internal static class BuildHashes {
        public static readonly string[][] Files = {
            new[] { "engine.ps1", "529df2d09bc43bf3bae4f1a154326dad9100a6c9a3e56b93f23bc476ccf94df0" },
            new[] { "ui\\index.html", "049ea6567fcdf1906e3ff05f288d0ac029c543d160797583b600c01b2ac89a9a" },
        };
    }
}
