/*
 * Runs the tray application. The icon, its menu, two global shortcuts and the settings buttons all
 * lead into Capture or CaptureScroll. Each of these hides any open settings or preview window,
 * freezes the virtual screen into a bitmap and lets the user pick an area on it. It then copies
 * the result to the clipboard and hands it to a PreviewForm when needed. The capturing flag is
 * shared by both paths and by shutdown, so only one capture runs at a time and an exit request
 * made during one is ignored.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SecretCapture
{
    sealed class CaptureContext : ApplicationContext
    {
        readonly NotifyIcon tray;
        readonly ContextMenuStrip menu;
        /// <summary>
        /// The same instance is passed to SettingsForm and to each PreviewForm, and ShowPreview is
        /// read again at every capture.
        /// </summary>
        readonly Preferences preferences = Preferences.Load();
        readonly HotkeyWindow hotkey = new HotkeyWindow();
        readonly HotkeyWindow scrollHotkey = new HotkeyWindow(Keys.D);
        /// <summary>
        /// One-shot timer: its Tick stops it first, so the startup checks run once, 250 ms after
        /// construction, when the message loop is running.
        /// </summary>
        readonly System.Windows.Forms.Timer firstRun = new System.Windows.Forms.Timer { Interval = 250 };
        SettingsForm settings;
        PreviewForm preview;
        /// <summary>
        /// Guard held for the whole of Capture and CaptureScroll; a hotkey press, tray double-click
        /// or settings button while the overlay or scroll dialog is open returns at once.
        /// </summary>
        bool capturing;

        /// <summary>
        /// When background is false the settings window opens on start; when true it opens only if
        /// a shortcut failed to register.
        /// </summary>
        internal CaptureContext(bool background)
        {
            menu = new ContextMenuStrip();
            menu.Items.Add("영역 캡처    Ctrl+Shift+S", null, delegate { Capture(); });
            menu.Items.Add("스크롤 캡처    Ctrl+Shift+D", null, delegate { CaptureScroll(); });
            menu.Items.Add("설정", null, delegate { ShowSettings(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("종료", null, delegate { ExitThread(); });

            tray = new NotifyIcon
            {
                Text = Product.Name,
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += delegate { Capture(); };

            hotkey.Pressed += Capture;
            // A failed Register is reported later by the firstRun tick, and the menu entries keep
            // working either way.
            hotkey.Register();
            scrollHotkey.Pressed += CaptureScroll;
            scrollHotkey.Register();

            firstRun.Tick += delegate {
                firstRun.Stop();
                if (!background || !hotkey.Registered || !scrollHotkey.Registered) ShowSettings();
                if (!hotkey.Registered) ShowHotkeyError();
                if (!scrollHotkey.Registered) ShowScrollHotkeyError();
            };
            firstRun.Start();
        }

        void ShowScrollHotkeyError()
        {
            MessageBox.Show("Ctrl+Shift+D 스크롤 캡처 단축키를 등록하지 못했습니다. 다른 프로그램에서 사용 중일 수 있습니다.\n오류 코드: " + scrollHotkey.Error + "\n트레이의 ‘스크롤 캡처’ 메뉴는 사용할 수 있습니다.",
                Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void ShowHotkeyError()
        {
            // Error 1409 gets a message that another program holds the shortcut, with a pointer to
            // the re-register button; any other code is shown as a number.
            string reason = hotkey.Error == 1409
                ? "Ctrl+Shift+S 단축키를 다른 프로그램에서 사용 중입니다.\n해당 프로그램을 종료하거나 단축키를 해제한 뒤 ‘단축키 재등록’을 눌러 주세요."
                : "Ctrl+Shift+S 전역 단축키를 등록하지 못했습니다. 다른 프로그램에서 사용 중일 수 있습니다.\n오류 코드: " + hotkey.Error;
            MessageBox.Show(reason, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void ShowSettings()
        {
            // A closed modeless form is disposed, so a new one is built then; otherwise the same
            // window is restored from minimized and activated.
            if (settings == null || settings.IsDisposed) {
                settings = new SettingsForm(preferences, hotkey.Registered,
                    delegate {
                        var registeredKeyboard = hotkey.Register();
                        var registeredScroll = scrollHotkey.Register();
                        if (!registeredKeyboard) ShowHotkeyError();
                        if (!registeredScroll) ShowScrollHotkeyError();
                        return registeredKeyboard;
                    }, scrollHotkey.Registered, delegate { return scrollHotkey.Registered; });
                settings.CaptureRequested += Capture;
                settings.ScrollRequested += CaptureScroll;
            }
            settings.Show();
            settings.WindowState = FormWindowState.Normal;
            settings.Activate();
        }

        internal void Capture()
        {
            if (capturing) return;
            capturing = true;
            // Visible windows are remembered so they can be hidden from the screenshot and shown
            // again if no new capture is delivered.
            bool reopenSettings = settings != null && !settings.IsDisposed && settings.Visible;
            bool reopenPreview = preview != null && !preview.IsDisposed && preview.Visible;
            bool shown = false;
            try {
                menu.Close();
                if (reopenSettings) settings.Hide();
                if (reopenPreview) preview.Hide();
                // Flushing composition and waiting 120 ms gives the hidden windows and the closing
                // menu time to leave the screen before the desktop is grabbed.
                Native.DwmFlush();
                Thread.Sleep(120);

                var bounds = SystemInformation.VirtualScreen;
                // The desktop is grabbed once, before the overlay opens, so the user selects on a
                // frozen image and the crop comes from that same bitmap.
                using (Bitmap desktop = CaptureImage.Desktop(bounds))
                using (SelectionOverlay selector = new SelectionOverlay(desktop, bounds)) {
                    // Cancelling returns through the finally blocks with shown still false, so
                    // hidden windows reappear.
                    if (selector.ShowDialog() != DialogResult.OK) return;
                    Bitmap capture = CaptureImage.Crop(desktop, selector.Selected);
                    try {
                        bool copied = false;
                        try {
                            // A clipboard failure is not fatal: copied stays false and forces the
                            // preview open below, so the image is kept for a later copy.
                            CaptureImage.Copy(capture);
                            copied = true;
                        } catch (System.Runtime.InteropServices.ExternalException) {
                            MessageBox.Show("다른 프로그램이 클립보드를 사용하고 있어 복사하지 못했습니다.\n캡처는 미리보기에 보관됩니다. ‘복사’를 다시 눌러 주세요.",
                                Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        if (preview != null && !preview.IsDisposed) preview.Close();
                        if (preferences.ShowPreview || !copied) {
                            preview = new PreviewForm(capture, preferences, copied);
                            // The preview now owns and disposes the bitmap; nulling the local
                            // stops the finally from disposing it too, which it does only when no
                            // preview was opened.
                            capture = null;
                            preview.Show();
                            preview.Activate();
                        }
                        // From here on the hidden settings and old preview stay hidden, because a
                        // new result was delivered.
                        shown = true;
                    } finally {
                        if (capture != null) capture.Dispose();
                    }
                }
            } catch (Exception ex) {
                MessageBox.Show("화면 캡처를 완료하지 못했습니다.\n\n" + ex.Message,
                    Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                if (!shown) {
                    // An exception after the old preview was closed leaves it disposed, hence the
                    // IsDisposed check before showing it again.
                    if (reopenSettings && !settings.IsDisposed) settings.Show();
                    if (reopenPreview && !preview.IsDisposed) preview.Show();
                }
                capturing = false;
            }
        }

        /// <summary>
        /// Same guard and hide-and-restore flow as Capture, but the selection becomes screen
        /// coordinates for ScrollCaptureForm, which produces the image; a Notice from it forces the
        /// preview open.
        /// </summary>
        internal void CaptureScroll()
        {
            if (capturing) return;
            capturing = true;
            bool reopenSettings = settings != null && !settings.IsDisposed && settings.Visible;
            bool reopenPreview = preview != null && !preview.IsDisposed && preview.Visible;
            bool shown = false;
            try {
                menu.Close(); if (reopenSettings) settings.Hide(); if (reopenPreview) preview.Hide();
                Native.DwmFlush(); Thread.Sleep(150);
                Rectangle virtualBounds = SystemInformation.VirtualScreen, area = Rectangle.Empty;
                using (Bitmap desktop = CaptureImage.Desktop(virtualBounds))
                using (SelectionOverlay selector = new SelectionOverlay(desktop, virtualBounds, true)) {
                    if (selector.ShowDialog() != DialogResult.OK) return;
                    // Selected is relative to the desktop bitmap, whose origin is the virtual
                    // screen's top-left. Example: with a monitor left of the primary the virtual
                    // screen starts at (-1920, 0), so a selection at (100, 50) becomes (-1820,
                    // 50).
                    area = selector.Selected; area.Offset(virtualBounds.Location);
                }
                // These checks throw so their text reaches the user through the catch below with
                // windows restored; an area crossing a monitor edge fits inside no single screen's
                // bounds.
                if (area.Width < 120 || area.Height < 160) throw new InvalidOperationException("스크롤할 내용 영역을 가로 120px, 세로 160px 이상으로 선택해 주세요.");
                if (!Screen.AllScreens.Any(s => s.Bounds.Contains(area)))
                    throw new InvalidOperationException("스크롤 캡처 영역은 한 모니터 안에서 선택해 주세요.");
                Native.DwmFlush(); Thread.Sleep(120);
                // The window under the centre of the area, passed through GetAncestor with flag 2,
                // is the target handed to ScrollCaptureForm.
                IntPtr root = ScrollNative.GetAncestor(ScrollNative.WindowFromPoint(new Point(area.Left + area.Width / 2, area.Top + area.Height / 2)), 2);
                using (ScrollCaptureForm scroll = new ScrollCaptureForm(area, root)) {
                    // The dialog result is not checked; a null Result means nothing is delivered
                    // and shown stays false.
                    scroll.ShowDialog();
                    Bitmap capture = scroll.Result;
                    if (capture != null) try {
                        bool copied = false;
                        try { CaptureImage.Copy(capture); copied = true; }
                        catch (System.Runtime.InteropServices.ExternalException) { MessageBox.Show("클립보드 복사가 지연되어 미리보기에 보관합니다. ‘복사’를 다시 눌러 주세요.", Product.Name); }
                        if (preview != null && !preview.IsDisposed) preview.Close();
                        if (preferences.ShowPreview || !copied || scroll.Notice != null) {
                            preview = new PreviewForm(capture, preferences, copied); capture = null; preview.Show(); preview.Activate();
                        }
                        shown = true;
                    } finally { if (capture != null) capture.Dispose(); }
                    if (scroll.Notice != null)
                        MessageBox.Show(scroll.Notice, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } catch (Exception ex) {
                MessageBox.Show("스크롤 캡처를 완료하지 못했습니다.\n\n" + ex.Message, Product.Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                if (!shown) {
                    if (reopenSettings && !settings.IsDisposed) settings.Show();
                    if (reopenPreview && !preview.IsDisposed) preview.Show();
                }
                capturing = false;
            }
        }
        /// <summary>
        /// Forms are closed and the tray icon hidden before the base call, so the icon leaves the
        /// notification area when the loop ends.
        /// </summary>
        protected override void ExitThreadCore()
        {
            if (capturing) return;
            if (settings != null) settings.Close();
            if (preview != null) preview.Close();
            tray.Visible = false;
            base.ExitThreadCore();
        }

        /// <summary>
        /// Settings and preview may already be disposed by closing; they are disposed again here
        /// along with everything else the context created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                firstRun.Dispose();
                tray.Dispose();
                menu.Dispose();
                hotkey.Dispose();
                scrollHotkey.Dispose();
                if (settings != null) settings.Dispose();
                if (preview != null) preview.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
