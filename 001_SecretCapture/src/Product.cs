using System;
using System.IO;
using Microsoft.Win32;

namespace SecretCapture
{
    /// <summary>
    /// Per-user locations and registry paths shared by setup, update and removal. All paths sit
    /// under HKCU and LocalApplicationData, so every write stays inside the current user's profile.
    /// </summary>
    internal static class Product
    {
        internal const string Name = "시크릿 캡쳐 v2.2.1";
        internal const string Version = "2.2.1.0";
        internal const string MutexName = @"Local\SecretCapture.v1";
        internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SecretCapture";

        internal static string InstallDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SecretCapture"); }
        }
        internal static string SettingsDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecretCapture"); }
        }
        internal static string ExePath
        {
            get { return Path.Combine(InstallDirectory, "SecretCapture.exe"); }
        }
        /// <summary>
        /// True whenever the Run value exists; its content is not compared with ExePath.
        /// </summary>
        internal static bool AutoStart
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue("SecretCapture") != null;
            }
        }
        internal static void SetAutoStart(bool enabled, string exe)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is quoted so a profile folder with spaces still parses, and
                // --background is what starts at logon.
                if (enabled) key.SetValue("SecretCapture", "\"" + exe + "\" --background");
                else key.DeleteValue("SecretCapture", false);
            }
        }
    }
}
