using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Dell.Services.PHome.CustomInstallActions
{
    /// <summary>
    /// Finds the earlier tools DSET and Lasso in Windows' list of installed programs, and removes them
    /// by running the UninstallString of their entry.
    /// </summary>
    public static class CustomInstallActions
    {
        private const string UNINSTALL_ROOT = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static bool CheckforDset()
        {
            return FindUninstallString("DSET") != null;
        }
        public static bool CheckForLasso()
        {
            return FindUninstallString("Lasso") != null;
        }
        public static bool UninstallDsetBuild(bool silent)
        {
            return Uninstall("DSET", silent);
        }
        public static bool UninstallLassoBuild(bool silent)
        {
            return Uninstall("Lasso", silent);
        }
        /// <summary>
        /// The UninstallString of the first entry whose DisplayName contains the name, case ignored
        /// ("" when the entry has none), or null when no entry has it.
        /// </summary>
        private static string FindUninstallString(string name)
        {
            RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(UNINSTALL_ROOT);
            if (uninstallKey == null)
            {
                return null;
            }
            foreach (string entryName in uninstallKey.GetSubKeyNames())
            {
                RegistryKey entry = uninstallKey.OpenSubKey(entryName);
                if (Convert.ToString(entry.GetValue("DisplayName")).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Convert.ToString(entry.GetValue("UninstallString"));
                }
            }
            return null;
        }
        /// <summary>
        /// Runs the entry's UninstallString, its quoted first part or first word as the program and
        /// the rest as arguments, with the quiet switch /qn when silent. True only when it exits 0.
        /// </summary>
        private static bool Uninstall(string name, bool silent)
        {
            try
            {
                string uninstallString = FindUninstallString(name);
                if (string.IsNullOrEmpty(uninstallString))
                {
                    return false;
                }
                Match parts = Regex.Match(uninstallString.Trim(), @"^(?:""([^""]*)""|(\S+))\s*(.*)$");
                string arguments = parts.Groups[3].Value;
                if (silent)
                {
                    arguments = (arguments + " /qn").Trim();
                }
                ProcessStartInfo startInfo = new ProcessStartInfo(parts.Groups[1].Value + parts.Groups[2].Value, arguments);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                using (Process uninstaller = Process.Start(startInfo))
                {
                    uninstaller.WaitForExit();
                    return uninstaller.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
