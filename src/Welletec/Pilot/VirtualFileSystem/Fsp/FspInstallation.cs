/*
 * Reports whether WinFsp is installed by reading InstallDir under SOFTWARE\WinFsp in the 32-bit
 * HKLM view. It returns true only if that value is non-empty and its bin subfolder exists.
 */
using System.IO;
using Microsoft.Win32;

namespace Welletec.Pilot.VirtualFileSystem.Fsp
{
    public static class FspInstallation
    {
        public static bool IsInstalled()
        {
            // установка WinFsp регистрируется в 32-битном разделе реестра
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var winFsp = hklm.OpenSubKey(@"SOFTWARE\WinFsp"))
            {
                var installDir = winFsp?.GetValue("InstallDir") as string;
                return !string.IsNullOrEmpty(installDir) && Directory.Exists(Path.Combine(installDir, "bin"));
            }
        }
    }
}
