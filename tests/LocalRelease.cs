/*
 * Test fixture that each test creates in a using block. It changes process-wide environment
 * variables and a machine-wide registry value, which is why parallel test runs are turned off.
 * Dispose closes the listener, restores the registry value and deletes the temporary tree.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VehiclePe.Setup.Tests {
    // A temporary user (data folder and desktop) and a loopback server holding a copy of what stubs/release laid out.
    internal sealed class LocalRelease : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The machine's Installed value from before the test, or null if none existed; Dispose
        /// writes it back or removes it.
        /// </summary>
        private readonly object runtime;
        internal readonly string Temp, Served, Root, Desktop;
        internal int Delay;

        internal LocalRelease() {
            Temp = Path.Combine(Path.GetTempPath(), "vehiclepe-" + Guid.NewGuid().ToString("N"));
            Served = Path.Combine(Temp, "served");
            Desktop = Directory.CreateDirectory(Path.Combine(Temp, "desktop")).FullName;
            Root = Path.Combine(Temp, "data", "VehiclePe", "Desktop");
            // The built release folder beside the test assembly is mirrored into Served with its
            // relative paths kept.
            string release = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release");
            foreach (string file in Directory.GetFiles(release, "*", SearchOption.AllDirectories)) {
                string to = Served + file.Substring(release.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            // Port 0 lets the system pick a free port, which is released again for HttpListener to
            // claim.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // Release.Address reads the download variable; the two XDG variables are set so the
            // tests can expect data and desktop paths under Temp.
            Environment.SetEnvironmentVariable("VEHICLEPE_DOWNLOADS", address);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            using (var key = RuntimeKey()) runtime = key.GetValue("Installed");
            listener.Prefixes.Add(address);
            Start();
        }

        internal static RegistryKey RuntimeKey() {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                return machine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
        }

        internal void Start() {
            listener.Start();
            new Thread(() => {
                // Stop or Close makes GetContext throw, which is caught to end this thread
                // quietly; Start can then run a new one.
                try {
                    while (true) {
                        var context = listener.GetContext();
                        // Delay, in milliseconds, holds back every response so a test can act
                        // while a request is still open.
                        Thread.Sleep(Delay);
                        // The URL path maps straight onto Served, and anything absent answers 404.
                        string path = Path.Combine(Served, context.Request.Url.AbsolutePath.TrimStart('/'));
                        if (File.Exists(path)) {
                            byte[] data = File.ReadAllBytes(path);
                            context.Response.OutputStream.Write(data, 0, data.Length);
                        } else context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        internal void Stop() {
            listener.Stop();
        }

        public void Dispose() {
            listener.Close();
            using (var key = RuntimeKey())
                if (runtime == null) key.DeleteValue("Installed", false); else key.SetValue("Installed", runtime);
            Directory.Delete(Temp, true);
        }
    }
}
