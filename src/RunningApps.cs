/*
 * Finds other Vehicle_Pe processes in the current session and records each one's id, start time,
 * path, main window, owner and product name. Setup uses the list to bring an open window forward,
 * or to kill windowless processes the user has confirmed. Before killing anything,
 * CloseConfirmedBackground scans again and checks each process's identity, owner and window state.
 * This keeps a process that started, changed or opened a window after the confirmation from being
 * killed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace VehiclePe.Setup {
    /// <summary>
    /// Snapshot of one process. Started holds UTC ticks and stays 0 if the start time could not be
    /// read.
    /// </summary>
    internal sealed class RunningApp {
        internal int Id;
        internal long Started;
        internal string Path;
        internal IntPtr Window;
        internal bool Owned;
        internal bool Recognized;
        /// <summary>
        /// True only for a windowless, same-user, recognized process that has run for at least 30
        /// seconds. One that started 29 seconds ago gives false; at 30 seconds it gives true.
        /// </summary>
        internal bool CanRecover(DateTime now) {
            return Owned && Recognized && !string.IsNullOrEmpty(Path) && Window == IntPtr.Zero &&
                Started > 0 && now.Ticks - Started >= TimeSpan.FromSeconds(30).Ticks;
        }
    }

    internal static class RunningApps {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr window, int command);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

        private static bool OwnUser(Process process) {
            IntPtr token;
            // If the process token cannot be opened, the process counts as not owned by this user.
            if (!OpenProcessToken(process.Handle, 8, out token)) return false;
            try {
                using (var owner = new WindowsIdentity(token))
                using (var current = WindowsIdentity.GetCurrent())
                    return owner.User == current.User;
            } finally { CloseHandle(token); }
        }

        internal static List<RunningApp> Find() {
            var found = new List<RunningApp>();
            using (var current = Process.GetCurrentProcess())
            foreach (var process in Process.GetProcessesByName("Vehicle_Pe")) using (process) {
                try {
                    // Skips this setup process itself, processes in other sessions and processes
                    // that have already exited.
                    if (process.Id == current.Id || process.SessionId != current.SessionId || process.HasExited) continue;
                    var app = new RunningApp { Id = process.Id };
                    // If reading fails partway, the remaining fields keep their defaults (Owned
                    // false, Started 0, Path null). The entry is still reported as running, but it
                    // can never be shown or recovered.
                    try {
                        app.Owned = OwnUser(process);
                        app.Started = process.StartTime.ToUniversalTime().Ticks;
                        app.Path = System.IO.Path.GetFullPath(process.MainModule.FileName);
                        // Refresh clears cached process data so MainWindowHandle reflects the
                        // window as it is now.
                        process.Refresh();
                        app.Window = process.MainWindowHandle;
                        string product = process.MainModule.FileVersionInfo.ProductName ?? "";
                        // Matches "Vehicle_Pe" exactly, or any product name beginning with
                        // "VehiclePe", ignoring case.
                        app.Recognized = string.Equals(product, "Vehicle_Pe", StringComparison.OrdinalIgnoreCase) ||
                            product.StartsWith("VehiclePe", StringComparison.OrdinalIgnoreCase);
                    } catch { }
                    if (!process.HasExited) found.Add(app);
                } catch (InvalidOperationException) {
                } catch (Win32Exception) { }
            }
            return found;
        }

        internal static bool SameIdentity(RunningApp before, RunningApp now) {
            // Requires the same start time as well as the same id, so a reused process id is not
            // mistaken for the old process. Started > 0 keeps two unread start times from
            // matching.
            return before.Id == now.Id && before.Started == now.Started && before.Started > 0 &&
                string.Equals(before.Path, now.Path, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Show(List<RunningApp> apps) {
            foreach (var app in apps.Where(x => x.Owned && x.Recognized && x.Window != IntPtr.Zero)) {
                uint owner;
                GetWindowThreadProcessId(app.Window, out owner);
                // Acts only if the window still belongs to the recorded process id.
                if (owner == (uint)app.Id) {
                    if (IsIconic(app.Window)) ShowWindowAsync(app.Window, 9); // SW_RESTORE
                    // Stops at the first window brought to the foreground. Returns false if no
                    // window could be brought forward.
                    if (SetForegroundWindow(app.Window)) return true;
                }
            }
            return false;
        }

        internal static void CloseConfirmedBackground(List<RunningApp> confirmed) {
            var found = Find();
            // Refuses everything if any process now running is not recoverable or was not in the
            // confirmed list, for example one started after the warning appeared.
            if (found.Any(x => !x.CanRecover(DateTime.UtcNow) || !confirmed.Any(y => SameIdentity(y, x))))
                throw new InvalidOperationException("VehiclePe changed while this message was open. Check the running app and try again.");
            foreach (var item in found) {
                // Each process is looked up again just before it is killed. One that has already
                // exited is skipped.
                var app = Find().SingleOrDefault(x => x.Id == item.Id);
                if (app == null) continue;
                if (!SameIdentity(item, app) || !app.CanRecover(DateTime.UtcNow))
                    throw new InvalidOperationException("A VehiclePe window opened. Close it normally before trying again.");
                using (var kill = Process.GetProcessById(item.Id)) {
                    // Start time and owner are checked again on the handle that is about to be
                    // killed.
                    if (kill.StartTime.ToUniversalTime().Ticks != item.Started || !OwnUser(kill))
                        throw new InvalidOperationException("The running process changed. Please check again.");
                    kill.Refresh();
                    if (kill.MainWindowHandle != IntPtr.Zero)
                        throw new InvalidOperationException("A VehiclePe window is now open. Close it normally.");
                    kill.Kill();
                    // Waits up to five seconds for the process to exit before reporting failure.
                    if (!kill.WaitForExit(5000)) throw new InvalidOperationException("The old app has not closed yet. Wait, then choose Check again.");
                }
            }
        }
    }
}
