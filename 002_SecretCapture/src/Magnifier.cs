/*
 * Provides two parts of the capture overlay. The first is a click-through popup that never takes
 * focus and shows an 8× grid of the captured desktop bitmap's pixels around a point. The second is
 * a crosshair cursor built from a drawn bitmap through the Win32 icon API. The caller keeps the
 * bitmap and the desktop bounds. Each Track call passes a new point in bitmap coordinates, which
 * the popup turns into screen coordinates to pick a monitor and a position before repainting.
 * CaptureCursor holds a native cursor handle until Dispose releases it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace SecretCapture {
    /// <summary>
    /// A non-top-level, disabled child window, so its Location is expressed relative to the
    /// desktopBounds origin and it never handles input itself.
    /// </summary>
    internal sealed class Magnifier : Form {
        internal const int Zoom = 8;
        /// <summary>
        /// An odd count puts one pixel, index 12, exactly in the middle; the grid is 25 × 8 = 200
        /// design pixels square.
        /// </summary>
        internal const int Samples = 25;
        /// <summary>
        /// Design size in 96-DPI units; the constructor and OnPaint both multiply by scale.
        /// </summary>
        private const int PopupWidth = 232;
        private const int PopupHeight = 332;
        private const int WS_EX_TRANSPARENT = 0x20;
        internal const int WS_EX_TOOLWINDOW = 0x80;
        internal const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WM_NCHITTEST = 0x84;
        internal const int WM_MOUSEACTIVATE = 0x21;
        private const int HTTRANSPARENT = -1;
        internal const int MA_NOACTIVATE = 3;
        private readonly Bitmap source;
        private readonly Rectangle desktopBounds;
        /// <summary>
        /// Never below 1, so low-DPI screens get the design size; at 144 DPI scale is 1.5 and the
        /// client area becomes 348 × 498.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Cursor position in source-bitmap pixels; adding desktopBounds.X/Y gives screen
        /// coordinates.
        /// </summary>
        private Point point;
        private bool dragging;
        private Size selection;
        private readonly Font titleFont = new Font("Malgun Gothic", 15F, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font smallFont = new Font("Malgun Gothic", 12F, FontStyle.Regular, GraphicsUnit.Pixel);

        internal Magnifier(Bitmap image, Rectangle bounds) {
            source = image;
            desktopBounds = bounds;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopLevel = false;
            Enabled = false;
            // A Graphics for the null window handle reads the screen's DPI.
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) {
                scale = Math.Max(1F, graphics.DpiX / 96F);
            }
            ClientSize = new Size((int)(PopupWidth * scale), (int)(PopupHeight * scale));
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            get {
                CreateParams parameters = base.CreateParams;
                // These styles stop the popup from taking clicks, activation or a taskbar button
                // while it follows the pointer.
                parameters.ExStyle |= WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return parameters;
            }
        }

        protected override void WndProc(ref Message message) {
            // HTTRANSPARENT sends hit tests to the window underneath, so the selection surface
            // keeps receiving mouse input even when the popup lies under the pointer.
            if (message.Msg == WM_NCHITTEST) { message.Result = new IntPtr(HTTRANSPARENT); return; }
            if (message.Msg == WM_MOUSEACTIVATE) { message.Result = new IntPtr(MA_NOACTIVATE); return; }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Prefers 24 px right of and below the cursor, flips to the opposite side when that would
        /// cross the monitor's 8 px margin, then clamps. Example: monitor 0–1920, width 232, cursor
        /// X 1800: 1824 + 232 &gt; 1912, so X = 1800 − 232 − 24 = 1544. With a popup larger than
        /// the monitor, the Max keeps the left/top margin.
        /// </summary>
        internal static Point Place(Point cursor, Size popup, Rectangle monitor) {
            int x = cursor.X + 24, y = cursor.Y + 24;
            if (x + popup.Width > monitor.Right - 8) x = cursor.X - popup.Width - 24;
            if (y + popup.Height > monitor.Bottom - 8) y = cursor.Y - popup.Height - 24;
            return new Point(Math.Max(monitor.Left + 8, Math.Min(x, monitor.Right - popup.Width - 8)),
                Math.Max(monitor.Top + 8, Math.Min(y, monitor.Bottom - popup.Height - 8)));
        }

        internal void Track(Point position, bool selecting, Size size) {
            point = position; dragging = selecting; selection = size;
            // Screen coordinates are needed so Screen.FromPoint picks the monitor actually under
            // the cursor on multi-monitor desktops.
            Point screen = new Point(position.X + desktopBounds.X, position.Y + desktopBounds.Y);
            Point placed = Place(screen, Size, Screen.FromPoint(screen).Bounds);
            // Converts the chosen screen position back to coordinates relative to desktopBounds.
            Location = new Point(placed.X - desktopBounds.X, placed.Y - desktopBounds.Y);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Everything below is drawn in 96-DPI design units.
            g.ScaleTransform(scale, scale);
            using (Pen border = new Pen(Color.FromArgb(204, 213, 226))) g.DrawRectangle(border, 0, 0, PopupWidth - 1, PopupHeight - 1);
            g.DrawString("미세 조정", titleFont, Brushes.Black, 14F, 10F);
            g.DrawString("8×", smallFont, Brushes.SlateGray, 194F, 12F);
            Rectangle graph = new Rectangle(16, 42, Samples * Zoom, Samples * Zoom);
            g.FillRectangle(Brushes.Gainsboro, graph);
            // A 25 × 25 block centred on point; near bitmap edges part of it falls outside the
            // image.
            Rectangle wanted = new Rectangle(point.X - Samples / 2, point.Y - Samples / 2, Samples, Samples);
            Rectangle available = Rectangle.Intersect(wanted, new Rectangle(Point.Empty, source.Size));
            if (available.Width > 0 && available.Height > 0) {
                // Shifts the drawn part by however much Intersect cut off, so the centre pixel
                // stays under the red marker. For example, at point.X 3, wanted.X is −9,
                // available.X is 0, and the image starts 72 px in, leaving grey on the left.
                Rectangle destination = new Rectangle(graph.X + (available.X - wanted.X) * Zoom, graph.Y + (available.Y - wanted.Y) * Zoom, available.Width * Zoom, available.Height * Zoom);
                // Nearest-neighbour sampling with half-pixel offset turns each source pixel into a
                // sharp 8 × 8 block aligned to the grid; the state is restored so text keeps
                // normal rendering.
                GraphicsState state = g.Save(); g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(source, destination, available, GraphicsUnit.Pixel); g.Restore(state);
            }
            // 26 lines each way, because the outer edges are included (offsets 0 to 200).
            using (Pen grid = new Pen(Color.FromArgb(38, 100, 116, 139))) for (int offset = 0; offset <= Samples; offset++) {
                int position = offset * Zoom;
                g.DrawLine(grid, graph.X + position, graph.Top, graph.X + position, graph.Bottom);
                g.DrawLine(grid, graph.Left, graph.Y + position, graph.Right, graph.Y + position);
            }
            // The centre cell starts 12 × 8 = 96 px in; the red lines pass through its middle at
            // 100, and the square outlines it.
            int centerLeft = graph.X + (Samples / 2) * Zoom, centerTop = graph.Y + (Samples / 2) * Zoom;
            using (Pen red = new Pen(Color.FromArgb(240, 62, 72))) { g.DrawLine(red, centerLeft + Zoom / 2, graph.Top, centerLeft + Zoom / 2, graph.Bottom); g.DrawLine(red, graph.Left, centerTop + Zoom / 2, graph.Right, centerTop + Zoom / 2); g.DrawRectangle(red, centerLeft, centerTop, Zoom, Zoom); }
            // Shows screen coordinates, not bitmap coordinates.
            g.DrawString("X " + (point.X + desktopBounds.X) + "   ·   Y " + (point.Y + desktopBounds.Y), smallFont, Brushes.SlateGray, 14F, 250F);
            g.DrawString("← ↑ ↓ →  방향키로 1px 이동", smallFont, Brushes.Black, 14F, 276F);
            // The selection size appears only while a drag is in progress.
            string hint = dragging ? selection.Width + " × " + selection.Height + " px · 놓으면 캡처" : "드래그하여 영역 선택";
            using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center }) g.DrawString(hint, smallFont, Brushes.RoyalBlue, new RectangleF(8F, 304F, PopupWidth - 16F, 24F), centered);
        }

        /// <summary>
        /// Only the fonts are released here; the source bitmap is left to its owner.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { titleFont.Dispose(); smallFont.Dispose(); } base.Dispose(disposing); }
    }
    internal sealed class CaptureCursor : IDisposable {
        /// <summary>
        /// Mirrors the Win32 ICONINFO layout: Icon false makes a cursor, and X/Y are its hotspot.
        /// </summary>
        private struct IconInfo { [MarshalAs(UnmanagedType.Bool)] internal bool Icon; internal uint X, Y; internal IntPtr Mask, Color; }
        [DllImport("user32.dll", SetLastError=true)] private static extern IntPtr CreateIconIndirect(ref IconInfo info);
        [DllImport("user32.dll")] private static extern bool DestroyCursor(IntPtr handle);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
        private IntPtr handle;
        internal Cursor Cursor { get; private set; }

        internal CaptureCursor() {
            // At least 32 px, or larger if the system cursor size is larger.
            int size = Math.Max(32, SystemInformation.CursorSize.Width);
            using (Bitmap color = new Bitmap(size, size), mask = new Bitmap(size, size)) {
                using (Graphics graphics = Graphics.FromImage(color)) {
                    graphics.Clear(Color.Transparent); graphics.SmoothingMode = SmoothingMode.None;
                    // size / 2 is integer division before the float conversion; for 32 it gives
                    // 16.
                    float center = size / 2;
                    // The 3 px black strokes are drawn first and the 1 px yellow ones on top,
                    // giving yellow arms outlined in black, 8 px each side of centre.
                    using (Pen black = new Pen(Color.Black, 3F), yellow = new Pen(Color.FromArgb(255, 224, 0), 1)) foreach (Pen pen in new[] { black, yellow }) { graphics.DrawLine(pen, center, center - 8, center, center + 8); graphics.DrawLine(pen, center - 8, center, center + 8, center); }
                    graphics.FillRectangle(Brushes.Black, center - 1, center - 1, 3, 3);
                    // A single white pixel inside a black 3 × 3 block marks the exact hotspot.
                    graphics.FillRectangle(Brushes.White, center, center, 1, 1);
                }
                IntPtr colorHandle = color.GetHbitmap(Color.FromArgb(0));
                IntPtr maskHandle = mask.GetHbitmap();
                try {
                    // The hotspot is the same centre the crosshair was drawn around.
                    IconInfo info = new IconInfo { Icon = false, X = (uint)(size / 2), Y = (uint)(size / 2), Mask = maskHandle, Color = colorHandle };
                    handle = CreateIconIndirect(ref info);
                    // Win32Exception without arguments reads the last Win32 error, which
                    // SetLastError = true preserves.
                    if (handle == IntPtr.Zero) throw new Win32Exception();
                    Cursor = new Cursor(handle);
                } finally { DeleteObject(colorHandle); DeleteObject(maskHandle); }
            }
        }

        /// <summary>
        /// Resets each field after releasing it, so a second call does nothing.
        /// </summary>
        public void Dispose() { if (Cursor != null) { Cursor.Dispose(); Cursor = null; } if (handle != IntPtr.Zero) { DestroyCursor(handle); handle = IntPtr.Zero; } }
    }
}
