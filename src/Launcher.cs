/*
 * Copies the running setup executable into the data root as VehiclePe.exe and writes a desktop
 * Internet shortcut to that copy. ExistingApp then reports the shortcut's presence as an earlier
 * install.
 */
using System;
using System.IO;
using System.Reflection;

namespace VehiclePe.Setup {
    internal static class Launcher {
        private static string Shortcut {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VehiclePe.url"); }
        }

        internal static bool ExistingApp() {
            return File.Exists(Shortcut);
        }

        internal static void SaveShortcut(string root, bool stageOnly) {
            string copy = Path.GetFullPath(Path.Combine(root, "VehiclePe.exe"));
            string self = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            if (!string.Equals(self, copy, StringComparison.OrdinalIgnoreCase)) File.Copy(self, copy, true);
            // Staging refreshes the copy but only rewrites a shortcut that already exists, so it
            // never adds a new desktop icon.
            if (stageOnly && !ExistingApp()) return;
            File.WriteAllText(Shortcut, "[InternetShortcut]\r\nURL=" + new Uri(copy).AbsoluteUri + "\r\nIconFile=" + copy + "\r\nIconIndex=0\r\n");
        }
    }
}
