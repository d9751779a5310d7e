/*
 * Drives the setup window end to end against LocalRelease. Each test shows a window and pumps
 * messages until an expected state is reached. It then checks the window's controls, read by
 * private field name, and the files and processes left behind. The pkill check also stops each
 * process it finds, so a launched app does not outlive its test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VehiclePe.Setup.Tests {
    public class WindowTests {
        /// <summary>
        /// Pumps Application.DoEvents every 20 ms so the window's events run on the test thread,
        /// and fails after 60 seconds; a disposed window is not shown again.
        /// </summary>
        private static void ShowUntil(SetupWindow window, Func<bool> done) {
            if (!window.Visible && !window.IsDisposed) window.Show();
            var limit = DateTime.UtcNow.AddSeconds(60);
            while (!done()) {
                Assert.True(DateTime.UtcNow < limit, "The window did not reach its end state.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Reads a SetupWindow private field by name; if the field is renamed, GetField returns
        /// null and the test throws.
        /// </summary>
        private static Control Part(SetupWindow window, string name) {
            return (Control)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        /// <summary>
        /// pkill -f matches the full command line and exits 0 only when some process matched, so
        /// this both reports and stops a running program.
        /// </summary>
        private static bool Ended(string program) {
            using (var pkill = Process.Start("pkill", "-f " + program)) {
                pkill.WaitForExit();
                return pkill.ExitCode == 0;
            }
        }

        [Fact]
        public void StageUpdateInstallsWithoutOpening() {
            using (var site = new LocalRelease())
            using (var window = new SetupWindow(true)) {
                ShowUntil(window, () => Part(window, "status").Text.StartsWith("Update installed. "));
                Assert.Equal("Done", Part(window, "close").Text);
                Assert.True(File.Exists(Path.Combine(site.Root, "VehiclePe.exe")));
                // Staging must not launch the app, so nothing matching its path may be running.
                Assert.False(Ended(Path.Combine(site.Root, "1.2.84", "Vehicle_Pe.exe")));
            }
        }

        [Fact]
        public void FirstInstallOpensTheAppAndAgainWithoutDownload() {
            using (var site = new LocalRelease()) {
                string app = Path.Combine(site.Root, "1.2.84", "Vehicle_Pe.exe");
                var window = new SetupWindow();
                ShowUntil(window, () => window.IsDisposed);
                Assert.True(Ended(app));
                // With the server stopped, the second run can succeed only from the files already
                // downloaded and verified.
                site.Stop();
                window = new SetupWindow();
                ShowUntil(window, () => window.IsDisposed);
                Assert.True(Ended(app));
            }
        }

        [Fact]
        public void FailedDownloadOffersRetry() {
            using (var site = new LocalRelease())
            using (var window = new SetupWindow()) {
                site.Stop();
                ShowUntil(window, () => Part(window, "retry").Visible);
                Assert.Equal("Download could not finish. Check your internet connection and click Retry.", Part(window, "status").Text);
            }
        }

        [Fact]
        public void RunningAppIsNoticedUntilCheckAgain() {
            using (var site = new LocalRelease()) {
                // A copy of sleep named Vehicle_Pe.exe runs for 60 seconds without a window.
                string running = Path.Combine(site.Temp, "Vehicle_Pe.exe");
                File.Copy("/bin/sleep", running);
                Process.Start(new ProcessStartInfo("chmod", "+x " + running)).WaitForExit();
                Process.Start(running, "60").Dispose();
                var window = new SetupWindow();
                ShowUntil(window, () => Part(window, "retry").Visible);
                Assert.StartsWith("An older VehiclePe process is running without a window.", Part(window, "status").Text);
                Assert.Equal("Check again", Part(window, "retry").Text);
                // Setup must wait without creating the data root; Ended then stops the process so
                // that Check again can go on to install and launch.
                Assert.False(Directory.Exists(site.Root));
                Assert.True(Ended(running));
                ((Button)Part(window, "retry")).PerformClick();
                ShowUntil(window, () => window.IsDisposed);
                Assert.True(Ended(Path.Combine(site.Root, "1.2.84", "Vehicle_Pe.exe")));
            }
        }

        [Fact]
        public void CancelWhileBusyStopsAndCloses() {
            using (var site = new LocalRelease()) {
                // A one-second delay on each response keeps the first request open long enough to
                // press close.
                site.Delay = 1000;
                var window = new SetupWindow();
                ShowUntil(window, () => Part(window, "status").Text == "Checking the download...");
                ((Button)Part(window, "close")).PerformClick();
                Assert.Equal("Stopping after the current operation...", Part(window, "status").Text);
                ShowUntil(window, () => window.IsDisposed);
                // Stopping before the manifest is saved leaves no SHA256SUMS, so no later run
                // treats the partial folder as complete.
                Assert.False(File.Exists(Path.Combine(site.Root, "1.2.84", "SHA256SUMS")));
            }
        }
    }
}
