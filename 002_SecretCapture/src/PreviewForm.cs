/*
 * Shows one finished capture for markup, copying again and saving. The form takes ownership of the
 * bitmap it is given and disposes it with itself. An AnnotationEditor is built over that bitmap,
 * and every copy or save uses a fresh bitmap from the canvas's Export. The status line reports the
 * size and whether the current state is copied, edited or saved. On first showing, the window is
 * shrunk and moved to fit the working area of its screen.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SecretCapture
{
    sealed class PreviewForm : Form
    {
        /// <summary>
        /// Owned by this form from the constructor on and released in Dispose.
        /// </summary>
        readonly Bitmap image;

        internal PreviewForm(Bitmap capture, Preferences preferences, bool copied)
        {
            image = capture;
            Theme.Apply(this);
            ClientSize = new Size(1060, 760);
            MinimumSize = new Size(760, 620);

            var panel = new TableLayoutPanel {
                Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 3
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            panel.Controls.Add(Theme.Label("캡처 미리보기", 17f, true), 0, 0);
            AnnotationEditor editor = new AnnotationEditor(image);
            panel.Controls.Add(editor, 0, 1);

            var bottom = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // copied comes from the caller; false makes the status ask the user to copy again.
            Label status = Theme.Label(image.Width + " × " + image.Height + " px\n"
                + (copied ? "클립보드에 복사됨" : "복사를 다시 시도해 주세요"), 9f, false);
            status.ForeColor = Theme.Muted;
            status.Anchor = AnchorStyles.Left;
            bottom.Controls.Add(status, 0, 0);
            var buttons = new FlowLayoutPanel {
                AutoSize = true, Anchor = AnchorStyles.Right, WrapContents = false, Margin = Padding.Empty
            };
            // The size shown stays that of the captured bitmap; any canvas change switches the
            // status to an edited message until the next copy or save.
            editor.Canvas.Changed += delegate { status.Text = image.Width + " × " + image.Height + " px\n수정됨 · 복사 또는 저장해 주세요"; };
            Button zoom = Theme.Button("100% 보기", false); zoom.Width = 100;
            // The label follows ToggleZoom's result: true shows the fit-view text and false the
            // 100% text.
            zoom.Click += delegate { zoom.Text = editor.ToggleZoom() ? "맞춤 보기" : "100% 보기"; };
            buttons.Controls.Add(zoom);

            Button copy = Theme.Button("복사", false);
            copy.Width = 80;
            copy.Click += delegate {
                try {
                    // Export's bitmap is disposed right after copying; on failure the status keeps
                    // its old text and a message is shown.
                    using (Bitmap exported = editor.Canvas.Export()) CaptureImage.Copy(exported);
                    status.Text = image.Width + " × " + image.Height + " px\n클립보드에 복사됨";
                } catch (Exception ex) {
                    MessageBox.Show("클립보드 복사에 실패했습니다. 다시 시도해 주세요.\n" + ex.Message,
                        Product.Name);
                }
            };
            buttons.Controls.Add(copy);
            Button save = Theme.Button("저장", true);
            save.Width = 80;
            save.Click += delegate {
                // The dialog opens in the last folder saved to, or in Pictures when that folder
                // was never set or no longer exists, with a timestamped .jpg name.
                using (SaveFileDialog dialog = new SaveFileDialog {
                    Title = "캡처 이미지 저장",
                    Filter = "JPG 이미지 (*.jpg)|*.jpg|PNG 이미지 (*.png)|*.png",
                    DefaultExt = "jpg", AddExtension = true, OverwritePrompt = true,
                    FileName = "캡처_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg",
                    InitialDirectory = Directory.Exists(preferences.LastSaveDirectory)
                        ? preferences.LastSaveDirectory
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    try {
                        string extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                        // Only .jpg, .jpeg and .png are accepted, case-insensitively. Example:
                        // "shot.JPEG" lowers to ".jpeg" and is saved with the PNG flag false,
                        // while "shot.bmp" gets a warning and nothing is written.
                        if (extension != ".jpg" && extension != ".jpeg" && extension != ".png") {
                            MessageBox.Show("파일 확장자를 .jpg, .jpeg 또는 .png로 지정해 주세요.",
                                Product.Name);
                            return;
                        }
                        using (Bitmap exported = editor.Canvas.Export())
                            CaptureImage.Save(exported, dialog.FileName, extension == ".png");
                        status.Text = "이미지를 저장했습니다.";
                        // The folder is remembered only after the image was written.
                        preferences.LastSaveDirectory = Path.GetDirectoryName(dialog.FileName);
                        try { preferences.Save(); }
                        catch { /* The image is already saved; keep the convenience setting best-effort. */ }
                    } catch (Exception ex) {
                        MessageBox.Show("이미지를 저장하지 못했습니다.\n" + ex.Message,
                            Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
            buttons.Controls.Add(save);
            Button close = Theme.Button("닫기", false);
            close.Width = 80;
            close.Click += delegate { Close(); };
            buttons.Controls.Add(close);
            bottom.Controls.Add(buttons, 1, 0);
            panel.Controls.Add(bottom, 0, 2);
            Controls.Add(panel);
            ResumeLayout(false);
            PerformLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Keep every action usable on small notebook panels.
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // MinimumSize is lowered first because a Size below it would be raised back. Example:
            // on a working area 600 pixels high, the minimum height 620 drops to 600 and the
            // window height is cut to 600. The location is then clamped so the whole window lies
            // inside the area.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width), Math.Min(MinimumSize.Height, work.Height));
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            Location = new Point(
                Math.Max(work.Left, Math.Min(Left, work.Right - Width)),
                Math.Max(work.Top, Math.Min(Top, work.Bottom - Height)));
        }

        protected override void Dispose(bool disposing)
        {
            // The image is released only after the base call has disposed the controls, including
            // the editor built over it.
            base.Dispose(disposing);
            if (disposing) image.Dispose();
        }
    }
}
