// Stand-in for Microsoft's Visual C++ 2015-2022 runtime installer (vc_redist.x64.exe): on /install it
// records the runtime as installed where the setup looks, and exits 0; otherwise it exits 1.
using System;
using Microsoft.Win32;

static class VcRedist {
    static int Main(string[] args) {
        if (Array.IndexOf(args, "/install") < 0) return 1;
        // Copies no DLLs, unlike Microsoft's installer.
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = machine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            key.SetValue("Installed", 1, RegistryValueKind.DWord);
        return 0;
    }
}
