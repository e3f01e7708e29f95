using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SecretCapture
{
    /// <summary>
    /// Install and Remove both take the app mutex, so neither runs while the program or another
    /// setup holds it.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// Reads an embedded resource by exact name. A missing one throws rather than writing an
        /// empty file.
        /// </summary>
        internal static byte[] Resource(string name)
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (input == null) throw new InvalidOperationException("설치 리소스가 누락되었습니다: " + name);
                using (MemoryStream output = new MemoryStream()) { input.CopyTo(output); return output.ToArray(); }
            }
        }

        /// <summary>
        /// Requests initial ownership; created is false when another process already has the mutex.
        /// The caller owns and disposes the returned mutex.
        /// </summary>
        private static Mutex AcquireAppLock()
        {
            bool created;
            Mutex mutex = new Mutex(true, Product.MutexName, out created);
            if (!created) { mutex.Dispose(); throw new InvalidOperationException("프로그램이 실행 중입니다. 트레이 아이콘의 ‘종료’를 선택한 뒤 다시 시도해 주세요."); }
            return mutex;
        }

        /// <summary>
        /// Refuses when the path or any existing ancestor is a reparse point (junction or symbolic
        /// link). The walk stops at the first folder that does not exist.
        /// </summary>
        private static void CheckDirectory(string path)
        {
            for (DirectoryInfo d = new DirectoryInfo(Path.GetFullPath(path)); d != null && d.Exists; d = d.Parent)
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("연결된 폴더에는 설치하거나 제거할 수 없습니다: " + d.FullName);
        }

        /// <summary>
        /// Creates or overwrites a .lnk through late-bound WScript.Shell COM. Both COM objects are
        /// released in finally even if Save throws.
        /// </summary>
        internal static void Shortcut(string path, string exe)
        {
            object shell = null, link = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                Type t = link.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { Product.Name });
                // ",0" selects the first icon resource in the exe.
                t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { exe + ",0" });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Reads the target stored in an existing shortcut, so only links pointing at this install
        /// get deleted.
        /// </summary>
        internal static string ShortcutTarget(string path)
        {
            object shell = null, link = null;
            try
            {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                return (string)link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null);
            }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Order matters: snapshot files, the uninstall key and the Run value first, then write.
        /// Any failure puts the snapshot back and throws one IOException naming the cause and any
        /// rollback errors.
        /// </summary>
        internal static void Install(InstallPlan plan, bool autoStart, bool desktop)
        {
            using (AcquireAppLock())
            {
                CheckDirectory(plan.DirectoryPath);
                string[] targets = { plan.Exe, plan.Exe + ".config", Path.Combine(plan.DirectoryPath, "Uninstall.exe"), plan.StartShortcut, plan.DesktopShortcut };
                Dictionary<string, byte[]> backup = new Dictionary<string, byte[]>();
                // Whole file contents are kept in memory. Null marks a file that did not exist,
                // which rollback deletes.
                foreach (string p in targets) backup[p] = File.Exists(p) ? File.ReadAllBytes(p) : null;
                RegistrySnapshot uninstall = new RegistrySnapshot(plan.UninstallKey);
                object oldRun = null;
                RegistryValueKind oldRunKind = RegistryValueKind.String;
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(plan.RunKey))
                {
                    // The raw unexpanded string and its kind are kept, so an ExpandString value
                    // comes back unchanged.
                    oldRun = run.GetValue(plan.RunName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (oldRun != null) oldRunKind = run.GetValueKind(plan.RunName);
                }
                // Rollback may remove only a folder this call created.
                bool existedBefore = Directory.Exists(plan.DirectoryPath);
                try
                {
                    Directory.CreateDirectory(plan.DirectoryPath);
                    File.WriteAllBytes(plan.Exe, Resource("SecretCapture.exe"));
                    File.WriteAllBytes(plan.Exe + ".config", Resource("SecretCapture.exe.config"));
                    // The running setup exe becomes Uninstall.exe, which UninstallString calls
                    // with /uninstall.
                    File.Copy(Application.ExecutablePath, Path.Combine(plan.DirectoryPath, "Uninstall.exe"), true);
                    Shortcut(plan.StartShortcut, plan.Exe);
                    if (desktop) Shortcut(plan.DesktopShortcut, plan.Exe);
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(plan.UninstallKey))
                    {
                        key.SetValue("DisplayName", Product.Name);
                        key.SetValue("DisplayVersion", "2.2.1");
                        key.SetValue("InstallLocation", plan.DirectoryPath);
                        key.SetValue("DisplayIcon", plan.Exe + ",0");
                        key.SetValue("UninstallString", "\"" + Path.Combine(plan.DirectoryPath, "Uninstall.exe") + "\" /uninstall");
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                        // Size in KB, rounded up over the exe and Uninstall.exe only. Example:
                        // 300,000 + 200,000 bytes gives (500,000 + 1023) / 1024 = 489.
                        key.SetValue("EstimatedSize", (int)((new FileInfo(plan.Exe).Length + new FileInfo(Path.Combine(plan.DirectoryPath, "Uninstall.exe")).Length + 1023) / 1024), RegistryValueKind.DWord);
                    }
                    using (RegistryKey run = Registry.CurrentUser.CreateSubKey(plan.RunKey))
                        if (autoStart) run.SetValue(plan.RunName, "\"" + plan.Exe + "\" --background");
                        else run.DeleteValue(plan.RunName, false);
                    // Runs last, and its per-file errors are swallowed, so it never triggers
                    // rollback.
                    RemoveLegacyShortcuts(plan);
                }
                catch (Exception ex)
                {
                    List<string> rollbackErrors = new List<string>();
                    // Each file is restored on its own so one failure doesn't stop the rest;
                    // messages are collected.
                    foreach (KeyValuePair<string, byte[]> item in backup)
                        try { if (item.Value == null) { if (File.Exists(item.Key)) File.Delete(item.Key); } else File.WriteAllBytes(item.Key, item.Value); }
                        catch (Exception rollbackError) { rollbackErrors.Add(rollbackError.Message); }
                    try
                    {
                        uninstall.Restore();
                        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(plan.RunKey))
                            if (oldRun == null) run.DeleteValue(plan.RunName, false); else run.SetValue(plan.RunName, oldRun, oldRunKind);
                    }
                    catch (Exception registryError) { rollbackErrors.Add(registryError.Message); }
                    // Deleted only when setup created it and it is now empty.
                    try { if (!existedBefore && Directory.Exists(plan.DirectoryPath) && Directory.GetFileSystemEntries(plan.DirectoryPath).Length == 0) Directory.Delete(plan.DirectoryPath); }
                    catch (Exception deleteError) { rollbackErrors.Add(deleteError.Message); }
                    throw new IOException("설치하지 못했습니다. " + ex.Message + (rollbackErrors.Count == 0 ? "\n변경 사항을 복구했습니다." : "\n일부 복구 실패: " + string.Join("; ", rollbackErrors.ToArray())), ex);
                }
            }
        }

        /// <summary>
        /// Removes program files, own shortcuts, the Run value and the uninstall key.
        /// SettingsDirectory is never touched here.
        /// </summary>
        internal static void Remove(InstallPlan plan)
        {
            using (AcquireAppLock())
            {
                CheckDirectory(plan.DirectoryPath);
                foreach (string path in new[] { plan.Exe, plan.Exe + ".config", Path.Combine(plan.DirectoryPath, "Uninstall.exe") })
                    if (File.Exists(path)) File.Delete(path);
                // A shortcut is deleted only while it still targets this exe, compared
                // case-insensitively like Windows paths.
                foreach (string shortcut in new[] { plan.StartShortcut, plan.DesktopShortcut })
                    if (File.Exists(shortcut) && string.Equals(ShortcutTarget(shortcut), plan.Exe, StringComparison.OrdinalIgnoreCase))
                        File.Delete(shortcut);
                RemoveLegacyShortcuts(plan);
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(plan.RunKey))
                    run.DeleteValue(plan.RunName, false);
                Registry.CurrentUser.DeleteSubKeyTree(plan.UninstallKey, false);
                // Only an empty folder is deleted, so files the user added keep it in place.
                if (Directory.Exists(plan.DirectoryPath) && Directory.GetFileSystemEntries(plan.DirectoryPath).Length == 0)
                    Directory.Delete(plan.DirectoryPath);
            }
        }

        /// <summary>
        /// Clears "v1.0" and "v2.0" named shortcuts in both folders, only when they target the
        /// current exe. Errors are ignored per shortcut.
        /// </summary>
        private static void RemoveLegacyShortcuts(InstallPlan plan)
        {
            foreach (string folder in new[] { Path.GetDirectoryName(plan.StartShortcut), Path.GetDirectoryName(plan.DesktopShortcut) })
                foreach (string version in new[] { "v1.0", "v2.0" })
                {
                    string shortcut = Path.Combine(folder, "시크릿 캡쳐 " + version + ".lnk");
                    try { if (File.Exists(shortcut) && string.Equals(ShortcutTarget(shortcut), plan.Exe, StringComparison.OrdinalIgnoreCase)) File.Delete(shortcut); }
                    catch { }
                }
        }
    }

    /// <summary>
    /// Records every value and its kind in an HKCU key, including whether the key existed, so
    /// Restore can bring back that state.
    /// </summary>
    internal sealed class RegistrySnapshot
    {
        private readonly string path;
        private readonly bool existed;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, RegistryValueKind> kinds = new Dictionary<string, RegistryValueKind>();

        internal RegistrySnapshot(string keyPath)
        {
            path = keyPath;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                existed = key != null;
                if (key == null) return;
                foreach (string name in key.GetValueNames())
                {
                    values[name] = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    kinds[name] = key.GetValueKind(name);
                }
            }
        }

        internal void Restore()
        {
            // A key that did not exist before is deleted together with its subkeys.
            if (!existed) { Registry.CurrentUser.DeleteSubKeyTree(path, false); return; }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                // Values added since the snapshot are cleared before the saved ones are written
                // back. Subkeys are not restored.
                foreach (string name in key.GetValueNames()) key.DeleteValue(name, false);
                foreach (KeyValuePair<string, object> item in values) key.SetValue(item.Key, item.Value, kinds[item.Key]);
            }
        }
    }
}
