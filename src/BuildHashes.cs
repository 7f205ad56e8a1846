using System.Security.Cryptography;

namespace Galteren {
    /// <summary>
    /// Pairs of relative path and lowercase hex digest for bundled scripts and the UI page.
    /// </summary>
    internal static class BuildHashes {
        /// <summary>
        /// Paths use backslashes and are relative. Each digest is 64 hex characters. Changing any
        /// bundled file changes its digest, so its entry must be updated with it.
        /// </summary>
        public static readonly string[][] Files = {
            new[] { "engine.ps1", "fe1278510101f57dba91e68358e182c81015ffd6fe2808ca91a50f1cef45aac9" },
            new[] { "quabevan_audit.ps1", "e7ee85be82d6c96be4384b6d69d0c11789ac90dbab0e2a3296f8928f961434b0" },
            new[] { "quabevan_conflicts.ps1", "fb39a68d0efa0874097640be2475050773227716aeeb10d8bf642bf1fc5597a3" },
            new[] { "quabevan_debloat.ps1", "35cf1e75c1a1def56ed53bdbdb742989a891b0bf5586f80324a743eabeb53e0a" },
            new[] { "quabevan_fps.ps1", "45a163857c964523b2bd8111d9769078df7b801bef5977aa6fb6e9143444dd83" },
            new[] { "quabevan_games.ps1", "3a96aadec5164f1c630833c95e6b4b0b5f816aa271ec985bc74aafe3eff7e0d2" },
            new[] { "quabevan_hw.ps1", "9463b9262024050a4671114b1b9fd01768e496658f27ddce70bcfa5cfbb8b86b" },
            new[] { "quabevan_lab.ps1", "de67c3b94a508b6edf3a37240f6fa85fed508c3bd52d697b6694fb43574dfa5f" },
            new[] { "quabevan_lasso.ps1", "8324f3511bca084442aa8b0c734f39a095085226dec99cff50e072d929a1dd2d" },
            new[] { "quabevan_net.ps1", "0f367b86134a34b8485f4a88a3ed45f53b62d2f85be397d7ff312581e0129870" },
            new[] { "quabevan_pro.ps1", "3f8e557f7f2c0efbbca4879784822e9f08b07d536c61ad3533bcb8f6bf8f8b97" },
            new[] { "quabevan_sync.ps1", "919d155fa1b1445df664d04298d739ed02e8267f61c6dc2d26fa9316726ec2fb" },
            new[] { "quabevan_xtra.ps1", "d42e9711e44e0f769d59853561e8b90ab4ceb8e801949d755007521f39c8a8c0" },
            new[] { "ui\\index.html", "616173cf1282c2e1d981608bf6103cae458116034cadc06e772c79b4d91010db" },
        };
    }
}
