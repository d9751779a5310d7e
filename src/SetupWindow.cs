/*
 * Window that drives setup. Run starts on Shown, on Retry and after a successful recovery. It
 * checks for a running app, then prepares the package and runtimes on a worker thread, saves the
 * shortcut, checks again and launches the installed exe. The busy flag blocks re-entry, and while
 * it is set, closing the window cancels the token. In staging mode, running-app checks, runtimes
 * and launch are skipped and setup stops after the shortcut. RunningNotice stores the processes it
 * found in blocked, and the recover button kills only those.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VehiclePe.Setup {
    internal sealed class SetupWindow : Form {
        private readonly Label status;
        private readonly ProgressBar progress;
        private readonly Button retry;
        private readonly Button close;
        private readonly Button recover;
        private readonly bool stageOnly;
        /// <summary>
        /// Set by RunningNotice and cleared at the start of each Run; while it is null, the recover
        /// button does nothing.
        /// </summary>
        private List<RunningApp> blocked;
        private CancellationTokenSource cancel;
        /// <summary>
        /// True while Run or a recovery is working. Run returns at once while it is set.
        /// </summary>
        private bool busy;
        internal SetupWindow(bool stageOnly = false) {
            this.stageOnly = stageOnly;
            Text = "VehiclePe Desktop setup";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("SetupIcon"))
                Icon = new Icon(icon);
            Controls.Add(new Label {
                Text = "VehiclePe Desktop", Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                ForeColor = Color.FromArgb(26, 70, 105), Location = new Point(28, 24), AutoSize = true
            });
            Controls.Add(new Label {
                Text = "Version 1.2.84  ·  Windows 64-bit", ForeColor = Color.DimGray,
                Location = new Point(30, 75), AutoSize = true
            });
            status = new Label { Text = "Preparing...", Location = new Point(30, 116), Size = new Size(560, 110) };
            progress = new ProgressBar { Location = new Point(30, 238), Size = new Size(560, 9), Style = ProgressBarStyle.Continuous };
            retry = new Button { Text = "Retry", Location = new Point(352, 290), Size = new Size(120, 34), Visible = false };
            close = new Button { Text = "Cancel", Location = new Point(488, 290), Size = new Size(102, 34) };
            recover = new Button {
                Text = "Close old app and open VehiclePe", Location = new Point(30, 290),
                Size = new Size(310, 34), Visible = false
            };
            Controls.AddRange(new Control[] { status, progress, retry, close, recover });
            recover.Click += async (s, e) => {
                if (busy || blocked == null) return;
                // Captures the list the user is looking at before the prompt, so a later
                // RunningNotice cannot change what is being confirmed.
                var confirmed = blocked;
                if (MessageBox.Show(this,
                    "Close the old VehiclePe background process and open the installed app?\r\n\r\nAny unfinished work in that old process will stop. Do not continue if a parking transaction is still in progress.",
                    "Recover VehiclePe", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                busy = true; recover.Enabled = false; retry.Enabled = false;
                try {
                    await Task.Run(() => RunningApps.CloseConfirmedBackground(confirmed));
                    // busy is cleared before calling Run, because Run returns immediately while
                    // busy is set.
                    busy = false; Run();
                } catch (Exception ex) {
                    busy = false; status.Text = ex.Message;
                } finally {
                    // The window may have been disposed while the kill ran on the worker thread.
                    if (!IsDisposed) { recover.Enabled = true; retry.Enabled = true; }
                }
            };
            retry.Click += delegate { Run(); };
            close.Click += delegate { Close(); };
            Shown += delegate { Run(); };
            FormClosing += (s, e) => {
                // Closing is blocked while busy and the token is cancelled instead. Run's catch
                // closes the window once the cancellation surfaces.
                if (busy) { cancel.Cancel(); status.Text = "Stopping after the current operation..."; e.Cancel = true; }
            };
        }

        private void Progress(string message, int percent) {
            if (IsDisposed) return;
            // Called from the worker thread, so the update is posted to the UI thread. The percent
            // is clamped, so 130 shows as 100 and -5 as 0.
            BeginInvoke((Action)(() => { status.Text = message; progress.Value = Math.Max(0, Math.Min(100, percent)); }));
        }

        /// <summary>
        /// Returns false when no other VehiclePe process runs. Otherwise it clears busy, shows
        /// Check again and explains what to do, returning true so the caller stops.
        /// </summary>
        private bool RunningNotice(bool updateReady) {
            var found = RunningApps.Find();
            if (found.Count == 0) return false;
            busy = false; blocked = found; close.Text = "Close"; retry.Text = "Check again";
            retry.Visible = true;
            // Recovery is offered only when every process found is recoverable.
            recover.Visible = found.All(x => x.CanRecover(DateTime.UtcNow));
            progress.Value = updateReady ? 100 : 0;
            if (found.Any(x => x.Window != IntPtr.Zero)) {
                recover.Visible = false;
                status.Text = (updateReady ? "Update installed. " : "") + "VehiclePe is already running. Use its open window. To use version 1.2.84, close that window normally, then open the desktop shortcut. No repeat download is needed.";
                // If an existing window was brought forward and nothing was just installed, setup
                // closes.
                if (RunningApps.Show(found) && !updateReady) Close();
            } else {
                status.Text = "An older VehiclePe process is running without a window. No download is needed to resolve this. " +
                    (recover.Visible
                        ? "If no transaction is in progress, use Close old app and open VehiclePe."
                        : "Wait for startup to finish, then choose Check again. If it stays hidden, close the old VehiclePe app in Task Manager.");
            }
            return true;
        }

        private async void Run() {
            if (busy) return;
            busy = true; retry.Visible = false; recover.Visible = false; blocked = null; close.Text = "Cancel";
            cancel = new CancellationTokenSource();
            try {
                if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("VehiclePe requires 64-bit Windows 10 or Windows 11.");
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VehiclePe", "Desktop");
                // First check, before any download; skipped in staging mode.
                if (!stageOnly && RunningNotice(false)) return;
                string current = await Task.Run(() => {
                    string target = Package.Prepare(root, Progress, cancel.Token);
                    // Runtimes are handled only outside staging mode and only when
                    // Launcher.ExistingApp returns false.
                    if (!stageOnly && !Launcher.ExistingApp()) Runtimes.Ensure(root, target, Progress, cancel.Token);
                    return target;
                });
                // A cancel that arrived while the worker finished still stops setup before the
                // shortcut is saved.
                cancel.Token.ThrowIfCancellationRequested();
                Launcher.SaveShortcut(root, stageOnly);
                if (stageOnly) {
                    busy = false; progress.Value = 100; close.Text = "Done";
                    status.Text = "Update installed. Finish your work and close VehiclePe normally. Version 1.2.84 opens from the desktop shortcut next time; you do not need to download it again.";
                    return;
                }
                // Second check after installation, so the message reports the update as installed,
                // with progress at 100.
                if (RunningNotice(true)) return;
                Process.Start(new ProcessStartInfo(Path.Combine(current, "Vehicle_Pe.exe")) {
                    WorkingDirectory = current, UseShellExecute = false
                });
                busy = false;
                Close();
            } catch (Exception ex) {
                busy = false;
                // Once cancellation was requested, any exception closes the window. FormClosing
                // now allows it because busy is false.
                if (cancel.IsCancellationRequested) { Close(); return; }
                // Network failures get a fixed retry message; other errors show their own message.
                status.Text = ex is WebException
                    ? "Download could not finish. Check your internet connection and click Retry."
                    : ex.Message;
                progress.Value = 0; retry.Visible = true; close.Text = "Close";
            }
        }
    }
}
