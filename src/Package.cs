/*
 * Makes a version folder under the data root match the release's SHA-256 manifest and returns the
 * folder's path. A manifest saved by an earlier complete run is tried first; if every listed file
 * still hashes right, the network is not used. Otherwise the fresh manifest is loaded into
 * Release.Files, and each missing or mismatched file is fetched.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace VehiclePe.Setup {
    internal static class Package {
        internal static string Prepare(string root, Action<string, int> progress, CancellationToken token) {
            string current = Path.Combine(root, Release.Version);
            string saved = Path.Combine(current, "SHA256SUMS");
            if (File.Exists(saved)) {
                Release.Load(File.ReadAllText(saved));
                if (ValidInstallation(current)) return current;
            }
            progress("Checking the download...", 0);
            string from = Release.Address + "/" + Release.Version + "/";
            using (var web = new WebClient()) {
                string manifest = web.DownloadString(from + "SHA256SUMS");
                Release.Load(manifest);
                int done = 0;
                foreach (var file in Release.Files) {
                    token.ThrowIfCancellationRequested();
                    // Percent counts the files started: with two files it reports 0, then 50; 100
                    // comes only after the loop.
                    progress("Downloading " + file.Key + "...", done++ * 100 / Release.Files.Count);
                    string path = Path.Combine(current, file.Key);
                    if (Hash(path) == file.Value) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Downloading to a .part file means a failed or damaged transfer never
                    // replaces the existing copy.
                    string part = path + ".part";
                    web.DownloadFile(from + file.Key, part);
                    if (Hash(part) != file.Value) {
                        File.Delete(part);
                        throw new InvalidOperationException("The downloaded file " + file.Key + " is damaged. Click Retry.");
                    }
                    File.Delete(path);
                    File.Move(part, path);
                }
                token.ThrowIfCancellationRequested();
                // The manifest is saved only after every file has verified and no cancel has
                // arrived, because its presence enables the fast path at the top.
                File.WriteAllText(saved, manifest);
            }
            progress("Download complete.", 100);
            return current;
        }

        internal static bool ValidInstallation(string current) {
            // An empty file list counts as invalid, so an empty or unparsable manifest never
            // passes.
            return Release.Files.Count > 0 && Release.Files.All(x => Hash(Path.Combine(current, x.Key)) == x.Value);
        }

        internal static string Hash(string path) {
            if (!File.Exists(path)) return null;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
