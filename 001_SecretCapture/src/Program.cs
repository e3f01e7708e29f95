using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace SecretCapture
{
    /// <summary>
    /// Main dispatches on its arguments: self-test, update, extract, uninstall hand-off and remove.
    /// Anything else opens the setup window.
    /// </summary>
    internal static class SetupProgram
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                if (args.Length == 2 && args[0] == "--self-test") { InstallerTest.Run(args[1]); return; }
                if (args.Length == 3 && args[0] == "/update") { RunUpdate(args[1], args[2] == "background"); return; }
                if (args.Length == 2 && args[0] == "--extract")
                {
                    Directory.CreateDirectory(args[1]);
                    File.WriteAllBytes(Path.Combine(args[1], "SecretCapture.exe"), Installer.Resource("SecretCapture.exe"));
                    File.WriteAllBytes(Path.Combine(args[1], "SecretCapture.exe.config"), Installer.Resource("SecretCapture.exe.config"));
                    return;
                }
                // Uninstall.exe runs from the install folder, so it copies itself to a uniquely
                // named temp file and exits, letting the copy delete it. The helper gets this
                // process id to wait on.
                if (args.Length > 0 && args[0] == "/uninstall")
                {
                    string helper = Path.Combine(Path.GetTempPath(), "SecretCapture-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(Application.ExecutablePath, helper);
                    Process.Start(new ProcessStartInfo(helper, "/remove " + Process.GetCurrentProcess().Id) { UseShellExecute = true });
                    return;
                }
                int parentId;
                if (args.Length == 2 && args[0] == "/remove")
                {
                    // Waits up to 5 seconds for the launching copy to exit. ArgumentException
                    // means it is already gone; a non-numeric id skips the wait.
                    if (int.TryParse(args[1], out parentId))
                    {
                        try { Process.GetProcessById(parentId).WaitForExit(5000); }
                        catch (ArgumentException) { }
                    }
                    // Any answer but Yes leaves everything untouched.
                    if (MessageBox.Show("시크릿 캡쳐 v2.2.1을 제거하시겠습니까?\n저장한 이미지와 미리보기 설정은 유지됩니다.",
                            Product.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    Installer.Remove(InstallPlan.Production());
                    MessageBox.Show("제거가 완료되었습니다.", Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.Run(new SetupForm());
            }
            catch (Exception ex)
            {
                // Every failure ends in one message box and exit code 1.
                MessageBox.Show("작업을 완료하지 못했습니다.\n\n" + ex.Message, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Expects "/update &lt;pid&gt; background|other". The old process must exit before its
        /// files are overwritten.
        /// </summary>
        private static void RunUpdate(string parentId, bool background)
        {
            int id;
            if (!int.TryParse(parentId, out id) || id <= 0)
                throw new ArgumentException("업데이트 실행 정보가 올바르지 않습니다.");
            // ArgumentException means the process has already exited. A 30-second timeout throws,
            // so Main reports it and nothing is installed.
            try
            {
                using (Process parent = Process.GetProcessById(id))
                    if (!parent.WaitForExit(30000))
                        throw new IOException("기존 프로그램 종료를 기다리는 시간이 초과되었습니다.");
            }
            catch (ArgumentException) { }

            InstallPlan plan = InstallPlan.Production();
            bool updated = false;
            try
            {
                // Keeps the current autostart and desktop-shortcut choices instead of resetting
                // them.
                Installer.Install(plan, Product.AutoStart, File.Exists(plan.DesktopShortcut));
                updated = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("업데이트 설치를 완료하지 못했습니다.\n" + ex.Message + "\n기존 버전 실행을 시도합니다.",
                    Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Relaunches whether or not the update worked. A failed update adds
            // --skip-update-once, giving "--background --skip-update-once" in background mode.
            if (File.Exists(plan.Exe))
                Process.Start(new ProcessStartInfo(plan.Exe,
                    (background ? "--background " : "") + (updated ? "" : "--skip-update-once"))
                    { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Every path and registry name one install touches, gathered in one place.
    /// </summary>
    internal sealed class InstallPlan
    {
        internal string DirectoryPath;
        internal string StartShortcut;
        internal string DesktopShortcut;
        internal string UninstallKey;
        internal string RunKey;
        internal string RunName;
        internal string Exe { get { return Path.Combine(DirectoryPath, "SecretCapture.exe"); } }

        /// <summary>
        /// Both shortcuts go to per-user folders: the Start menu Programs folder and the user's
        /// desktop.
        /// </summary>
        internal static InstallPlan Production()
        {
            return new InstallPlan
            {
                DirectoryPath = Product.InstallDirectory,
                StartShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "시크릿 캡쳐.lnk"),
                DesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "시크릿 캡쳐.lnk"),
                UninstallKey = Product.UninstallKey, RunKey = Product.RunKey, RunName = "SecretCapture"
            };
        }
    }
}
