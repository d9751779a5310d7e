/*
 * Runs either a windowless verification mode or the single-instance setup window. With
 * "--verify-download" and a folder, it prepares the package into that folder and writes a summary
 * to verified.txt, or the exception to error.txt, returning 0 or 1. Any other arguments open the
 * window.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VehiclePe.Setup {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Needs exactly two arguments, for example "--verify-download" followed by a folder;
            // any other shape falls through to the window.
            if (args.Length == 2 && args[0] == "--verify-download") {
                try {
                    string current = Package.Prepare(args[1], (message, percent) => { }, CancellationToken.None);
                    File.WriteAllText(Path.Combine(args[1], "verified.txt"),
                        "Version=" + Release.Version + "\r\nFiles=" + Release.Files.Count +
                        "\r\nValid=" + Package.ValidInstallation(current) + "\r\n", Encoding.UTF8);
                    return 0;
                } catch (Exception ex) {
                    // The folder may not exist yet if preparation failed early, so it is created
                    // before error.txt is written.
                    Directory.CreateDirectory(args[1]);
                    File.WriteAllText(Path.Combine(args[1], "error.txt"), ex.ToString());
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool created;
            // The Local\ prefix limits the mutex to this logon session. It is held until the
            // window closes, so a second setup in the same session shows the message and exits
            // with 1.
            using (new Mutex(true, "Local\\VehiclePe.Desktop.Setup.1.2.84", out created)) {
                if (!created) {
                    MessageBox.Show("VehiclePe setup is already open.", "VehiclePe");
                    return 1;
                }
                // Staging mode is chosen only when "--stage-update" is the sole argument.
                Application.Run(new SetupWindow(args.Length == 1 && args[0] == "--stage-update"));
            }
            return 0;
        }
    }
}
