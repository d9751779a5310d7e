/*
 * Ensures the x64 Visual C++ runtime is present for the app. If neither the registry flag nor a
 * vcruntime140.dll in the target folder shows it, Ensure downloads the installer and its checksum
 * from the release address and checks the hash. It then runs the installer quietly, waits for it,
 * and checks for the runtime again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;

namespace VehiclePe.Setup {
    internal static class Runtimes {
        internal static void Ensure(string root, string target, Action<string, int> progress, CancellationToken token) {
            if (Installed(target)) return;
            string installer = Path.Combine(root, "vc_redist.x64.exe");
            progress("Downloading the Visual C++ runtime...", 0);
            using (var web = new WebClient()) {
                string sum = web.DownloadString(Release.Address + "/vc_redist.x64.exe.sha256");
                web.DownloadFile(Release.Address + "/vc_redist.x64.exe", installer);
                // The checksum file may carry more text after the hash, so only its start is
                // compared, ignoring case.
                if (!sum.StartsWith(Package.Hash(installer), StringComparison.OrdinalIgnoreCase)) {
                    File.Delete(installer);
                    throw new InvalidOperationException("The downloaded file vc_redist.x64.exe is damaged. Click Retry.");
                }
            }
            token.ThrowIfCancellationRequested();
            progress("Installing the Visual C++ runtime...", 50);
            int code;
            using (var process = Process.Start(new ProcessStartInfo(installer, "/install /quiet /norestart") { UseShellExecute = false })) {
                process.WaitForExit();
                code = process.ExitCode;
            }
            // Exit codes 0, 1638 and 3010 are accepted, but the runtime must also be detectable
            // afterwards.
            if ((code != 0 && code != 1638 && code != 3010) || !Installed(target))
                throw new InvalidOperationException("The Visual C++ runtime could not be installed (code " + code + "). Restart Windows, then click Retry.");
            progress("Visual C++ runtime installed.", 100);
        }

        private static bool Installed(string target) {
            // The 64-bit registry view is opened explicitly so the x64 key is read even from a
            // 32-bit process; the value must equal the int 1.
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                if (key != null && Equals(key.GetValue("Installed"), 1)) return true;
            return File.Exists(Path.Combine(target, "vcruntime140.dll"));
        }
    }
}
