/*
 * Holds the release version, the download base address and the name-to-hash map that Package uses;
 * Load replaces the map whole rather than merging.
 */
using System;
using System.Collections.Generic;

namespace VehiclePe.Setup {
    internal static class Release {
        internal const string Version = "1.2.84";
        private const string Site = "https://downloads.vehiclepe.com/desktop";
        internal static Dictionary<string, string> Files = new Dictionary<string, string>();

        internal static string Address {
            get { return (Environment.GetEnvironmentVariable("VEHICLEPE_DOWNLOADS") ?? Site).TrimEnd('/'); }
        }

        internal static void Load(string manifest) {
            var files = new Dictionary<string, string>();
            foreach (string line in manifest.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (line.Length > 66) files[line.Substring(64).TrimStart(' ', '*')] = line.Substring(0, 64).ToLowerInvariant();
            Files = files;
        }
    }
}
