using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SecretCapture
{
    /// <summary>
    /// One-page setup window; after a successful install the install button launches the program.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        internal SetupForm()
        {
            Theme.Apply(this);
            ClientSize = new Size(570, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(30), ColumnCount = 1, RowCount = 7 };
            root.Controls.Add(Theme.Label(Product.Name, 22, true));
            root.Controls.Add(Theme.Label("가볍고 빠른 영역 캡처", 12, true));
            Label info = Theme.Label("Ctrl + Shift + S로 캡처하고, Ctrl + V로 붙여넣으세요.\n현재 사용자 계정에 설치합니다.", 10, false);
            info.ForeColor = Theme.Muted; root.Controls.Add(info);
            // A fresh install defaults to autostart on. A reinstall mirrors the current Run value.
            CheckBox startup = new CheckBox { Text = "Windows 시작 시 자동 실행", Checked = File.Exists(Product.ExePath) ? Product.AutoStart : true, AutoSize = true, Margin = new Padding(0, 8, 0, 8) };
            root.Controls.Add(startup);
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Pre-checked when either the current desktop shortcut or the v1.0 one exists.
            CheckBox desktop = new CheckBox { Text = "바탕 화면 바로가기 만들기", Checked = File.Exists(Path.Combine(desktopDir, "시크릿 캡쳐.lnk")) || File.Exists(Path.Combine(desktopDir, "시크릿 캡쳐 v1.0.lnk")), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
            root.Controls.Add(desktop);
            Label path = Theme.Label("설치 위치\n" + Product.InstallDirectory, 9, false);
            path.MaximumSize = new Size(505, 0); path.ForeColor = Theme.Muted; root.Controls.Add(path);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            Button install = Theme.Button("설치", true), cancel = Theme.Button("취소", false);
            cancel.Click += delegate { Close(); };
            buttons.Controls.Add(install); buttons.Controls.Add(cancel);
            bool done = false;
            // The first click installs; once done is set, the same button starts the program and
            // closes the window.
            install.Click += delegate {
                if (done)
                {
                    try { Process.Start(new ProcessStartInfo(Product.ExePath) { UseShellExecute = true }); Close(); }
                    catch (Exception ex) { MessageBox.Show("실행하지 못했습니다.\n" + ex.Message, Product.Name); }
                    return;
                }
                // Install runs on the UI thread. Disabling both buttons blocks a second click
                // until it returns.
                install.Enabled = false; cancel.Enabled = false; Cursor = Cursors.WaitCursor;
                try
                {
                    Installer.Install(InstallPlan.Production(), startup.Checked, desktop.Checked);
                    // Options are locked after success because changing them now would have no
                    // effect.
                    done = true; install.Text = "실행"; cancel.Text = "닫기"; startup.Enabled = false; desktop.Enabled = false;
                    info.Text = "설치가 완료되었습니다.\n‘실행’을 누르면 설정 화면과 트레이 아이콘이 나타납니다.";
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { install.Enabled = true; cancel.Enabled = true; Cursor = Cursors.Default; }
            };
            root.Controls.Add(buttons); Controls.Add(root);
            // Pairs with the SuspendLayout in Theme.Apply.
            ResumeLayout(false); PerformLayout();
            AcceptButton = install; CancelButton = cancel;
        }
    }
}
