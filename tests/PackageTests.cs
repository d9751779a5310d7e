/*
 * Tests the download, shortcut and runtime steps directly and through the setup's command-line
 * entry, each against a fresh LocalRelease. They expect the served release to be 1.2.84 with two
 * files, including data/settings.ini.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Xunit;

namespace VehiclePe.Setup.Tests {
    public class PackageTests {
        /// <summary>
        /// Invokes the non-public static Program.Main by reflection and returns its exit code;
        /// params lets tests pass arguments inline.
        /// </summary>
        private static int Main(params string[] args) {
            return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void VerifyDownloadReportsTheRelease() {
            using (var site = new LocalRelease()) {
                string dir = Path.Combine(site.Temp, "check");
                Assert.Equal(0, Main("--verify-download", dir));
                Assert.Equal("Version=1.2.84\r\nFiles=2\r\nValid=True\r\n", File.ReadAllText(Path.Combine(dir, "verified.txt")));
            }
        }

        [Fact]
        public void DamagedDownloadIsNotKept() {
            using (var site = new LocalRelease()) {
                // Appending to the served copy makes its hash disagree with the manifest, so
                // verification exits 1, reports the damage in error.txt and leaves no file at that
                // path.
                File.AppendAllText(Path.Combine(site.Served, "1.2.84", "data", "settings.ini"), "damage");
                string dir = Path.Combine(site.Temp, "check");
                Assert.Equal(1, Main("--verify-download", dir));
                Assert.Contains("damaged", File.ReadAllText(Path.Combine(dir, "error.txt")));
                Assert.False(File.Exists(Path.Combine(dir, "1.2.84", "data", "settings.ini")));
            }
        }

        [Fact]
        public void ChangedFileIsFetchedAgain() {
            using (var site = new LocalRelease()) {
                string current = Package.Prepare(site.Root, (message, percent) => { }, CancellationToken.None);
                // Changing one file breaks the saved-manifest fast path, so with the server
                // stopped the next Prepare must use the network and throws.
                File.AppendAllText(Path.Combine(current, "data", "settings.ini"), "changed");
                site.Stop();
                Assert.Throws<WebException>(() => Package.Prepare(site.Root, (message, percent) => { }, CancellationToken.None));
                site.Start();
                // After the restart, Prepare fetches the changed file again and the folder
                // validates.
                Package.Prepare(site.Root, (message, percent) => { }, CancellationToken.None);
                Assert.True(Package.ValidInstallation(current));
            }
        }

        [Fact]
        public void ShortcutOpensTheLauncherCopy() {
            using (var site = new LocalRelease()) {
                string copy = Path.Combine(Directory.CreateDirectory(site.Root).FullName, "VehiclePe.exe");
                // Staging with no shortcut yet copies the exe but writes no shortcut; the unstaged
                // call then creates one pointing at the copy's file URI.
                Launcher.SaveShortcut(site.Root, true);
                Assert.True(File.Exists(copy));
                Assert.False(Launcher.ExistingApp());
                Launcher.SaveShortcut(site.Root, false);
                Assert.True(Launcher.ExistingApp());
                Assert.Contains("URL=" + new Uri(copy).AbsoluteUri + "\r\n", File.ReadAllText(Path.Combine(site.Desktop, "VehiclePe.url")));
            }
        }

        [Fact]
        public void RuntimeInstallerRunsOnlyWhenTheRuntimeIsMissing() {
            using (var site = new LocalRelease()) {
                using (var key = LocalRelease.RuntimeKey()) key.DeleteValue("Installed", false);
                string target = Directory.CreateDirectory(Path.Combine(site.Root, "1.2.84")).FullName;
                File.WriteAllText(Path.Combine(target, "vcruntime140.dll"), "");
                site.Stop();
                // With the registry flag gone, the empty vcruntime140.dll is the only sign of the
                // runtime, so Ensure must return without reaching the stopped server.
                Runtimes.Ensure(site.Root, target, (message, percent) => { }, CancellationToken.None);
                File.Delete(Path.Combine(target, "vcruntime140.dll"));
                site.Start();
                string served = Path.Combine(site.Served, "vc_redist.x64.exe");
                byte[] installer = File.ReadAllBytes(served);
                // A damaged served installer fails the hash check before anything runs, so the
                // flag stays absent.
                File.AppendAllText(served, "damage");
                Assert.Throws<InvalidOperationException>(() => Runtimes.Ensure(site.Root, target, (message, percent) => { }, CancellationToken.None));
                using (var key = LocalRelease.RuntimeKey()) Assert.Null(key.GetValue("Installed"));
                File.WriteAllBytes(served, installer);
                // With the original bytes back, the installer runs and sets the flag to 1.
                Runtimes.Ensure(site.Root, target, (message, percent) => { }, CancellationToken.None);
                using (var key = LocalRelease.RuntimeKey()) Assert.Equal(1, key.GetValue("Installed"));
            }
        }
    }
}
