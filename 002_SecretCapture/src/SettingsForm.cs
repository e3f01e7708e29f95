/*
 * Builds the settings window. It shows whether each shortcut is registered, edits the preview
 * preference and Windows auto-start, and offers capture buttons. It neither captures nor registers
 * anything itself: the capture buttons raise CaptureRequested or ScrollRequested. The re-register
 * button calls the two callbacks it was given and redraws the status from their results. Each
 * checkbox applies its change at once and puts the box back if that fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SecretCapture
{
    sealed class SettingsForm : Form
    {
        internal event Action CaptureRequested, ScrollRequested;

        /// <summary>
        /// Shorter form for callers with no scroll shortcut: scroll is treated as registered and
        /// always ready.
        /// </summary>
        internal SettingsForm(Preferences preferences, bool registered, Func<bool> retry)
            : this(preferences, registered, retry, true, delegate { return true; }) { }

        internal SettingsForm(Preferences preferences, bool registered, Func<bool> retry, bool scrollRegistered, Func<bool> scrollReady)
        {
            Theme.Apply(this);
            ClientSize = new Size(640, 440);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            TableLayoutPanel panel = new TableLayoutPanel {
                Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 7
            };
            panel.Controls.Add(Theme.Label(Product.Name, 20f, true));
            Label subtitle = Theme.Label("필요한 영역만 빠르게 캡처하고 바로 붙여넣으세요.", 10f, false);
            subtitle.ForeColor = Theme.Muted;
            panel.Controls.Add(subtitle);
            // Two-line status, one line per shortcut; the colour is the accent only when both are
            // ready and red otherwise.
            Label status = Theme.Label((registered ? "Ctrl+Shift+S 영역 캡처 준비" : "Ctrl+Shift+S 연결 필요")
                + "\n" + (scrollRegistered ? "Ctrl+Shift+D 스크롤 캡처 준비" : "Ctrl+Shift+D 연결 필요"), 11f, true);
            status.ForeColor = registered && scrollRegistered ? Theme.Accent : Color.Firebrick;
            panel.Controls.Add(status);

            // Shared by both checkboxes: it is set while a handler puts a box back after a
            // failure, so the CheckedChanged raised by that reset neither saves nor applies again.
            bool updating = false;
            CheckBox show = new CheckBox {
                Text = "캡처 후 창 출력(미리보기)", Checked = preferences.ShowPreview,
                AutoSize = true, Margin = new Padding(0, 8, 0, 12)
            };
            show.CheckedChanged += delegate {
                if (updating) return;
                // The old value is kept so a failed Save restores the preference object as well as
                // the box.
                bool previous = preferences.ShowPreview;
                preferences.ShowPreview = show.Checked;
                try {
                    preferences.Save();
                } catch (Exception ex) {
                    preferences.ShowPreview = previous;
                    updating = true; show.Checked = previous; updating = false;
                    MessageBox.Show("설정을 저장하지 못했습니다.\n" + ex.Message, Product.Name);
                }
            };
            panel.Controls.Add(show);
            CheckBox startup = new CheckBox {
                Text = "Windows 시작 시 자동 실행", Checked = Product.AutoStart,
                AutoSize = true, Margin = new Padding(0, 0, 0, 12)
            };
            startup.CheckedChanged += delegate {
                if (updating) return;
                try { Product.SetAutoStart(startup.Checked, Application.ExecutablePath); }
                catch (Exception ex) {
                    // The box is reset by reading Product.AutoStart again, so it shows whatever
                    // state the failed call left behind.
                    updating = true; startup.Checked = Product.AutoStart; updating = false;
                    MessageBox.Show("자동 실행 설정을 변경하지 못했습니다.\n" + ex.Message, Product.Name);
                }
            };
            panel.Controls.Add(startup);
            Label note = Theme.Label("캡처 이미지는 항상 클립보드에 복사됩니다.\n창을 닫아도 트레이에서 실행됩니다.", 10f, false);
            note.ForeColor = Theme.Muted;
            panel.Controls.Add(note);

            FlowLayoutPanel buttons = new FlowLayoutPanel {
                AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty, WrapContents = false
            };
            Button capture = Theme.Button("영역 캡처", true);
            // An event with no subscriber does nothing; CaptureContext subscribes both events.
            capture.Click += delegate { if (CaptureRequested != null) CaptureRequested(); };
            buttons.Controls.Add(capture);
            Button scroll = Theme.Button("스크롤 캡처", true);
            scroll.Width = 130;
            scroll.Click += delegate { if (ScrollRequested != null) ScrollRequested(); };
            buttons.Controls.Add(scroll);
            Button retryButton = Theme.Button("단축키 재등록", false);
            retryButton.Width = 150;
            retryButton.Click += delegate {
                // retry runs first, so scrollReady reports the scroll registration made during
                // that retry rather than the one from when the form opened.
                bool registeredNow = retry();
                bool scrollNow = scrollReady();
                status.Text = (registeredNow ? "Ctrl+Shift+S 영역 캡처 준비" : "Ctrl+Shift+S 연결 필요") + "\n"
                    + (scrollNow ? "Ctrl+Shift+D 스크롤 캡처 준비" : "Ctrl+Shift+D 연결 필요");
                status.ForeColor = registeredNow && scrollNow ? Theme.Accent : Color.Firebrick;
            };
            buttons.Controls.Add(retryButton);
            Button close = Theme.Button("닫기", false);
            close.Width = 80;
            close.Click += delegate { Close(); };
            buttons.Controls.Add(close);

            panel.Controls.Add(buttons);
            Controls.Add(panel);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
