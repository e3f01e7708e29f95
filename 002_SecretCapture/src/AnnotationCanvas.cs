/*
 * Manages a markup layer over a captured bitmap. Shapes are stored in image-pixel coordinates,
 * drawn on a scaled, letterboxed view, and rendered unscaled for export and colour sampling.
 * Mouse-down starts a pending shape and moves resize it. Mouse-up commits the shape to Shapes only
 * if it spans at least one pixel each way. Escape cancels a drag and Ctrl+Z removes the last
 * shape. Changed fires after each commit or undo, and ColorPicked fires after the eyedropper sets
 * Ink.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SecretCapture {
    internal sealed class Annotation {
        internal RectangleF Bounds;
        internal Color Color;
        internal float Width;
        internal bool Fill;
        internal DrawingTool Tool;
        /// <summary>
        /// The fill is drawn before the outline so the stroke stays visible; both use the same
        /// colour.
        /// </summary>
        internal void Draw(Graphics g) {
            using (Pen pen = new Pen(Color, Width))
            using (Brush brush = new SolidBrush(Color)) {
                if (Tool == DrawingTool.Ellipse) { if (Fill) g.FillEllipse(brush, Bounds); g.DrawEllipse(pen, Bounds); }
                else { if (Fill) g.FillRectangle(brush, Bounds); g.DrawRectangle(pen, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height); }
            }
        }
    }

    internal sealed class AnnotationCanvas : Control {
        internal readonly Bitmap Source;
        /// <summary>
        /// Kept in drawing order; Undo removes the last one.
        /// </summary>
        internal readonly List<Annotation> Shapes = new List<Annotation>();
        private PointF start;
        private Annotation pending;
        /// <summary>
        /// Tool, Ink, LineWidth and Fill are copied into each new shape at mouse-down, so later
        /// changes leave existing shapes untouched.
        /// </summary>
        internal DrawingTool Tool = DrawingTool.Rectangle;
        internal Color Ink = Color.FromArgb(239, 68, 68);
        internal float LineWidth = 2F;
        internal bool Fill;
        internal event Action Changed;
        internal event Action<Color> ColorPicked;

        internal AnnotationCanvas(Bitmap source) {
            Source = source; TabStop = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(229, 234, 242); Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Fits the bitmap inside the client area, keeping its aspect ratio, and centres it.
        /// Example: client 800 × 400, source 1600 × 600 gives ratio min(0.5, 0.667) = 0.5, size 800
        /// × 300, at (0, 50).
        /// </summary>
        internal RectangleF ImageBounds {
            get {
                float ratio = Math.Min((float)ClientSize.Width / Source.Width, (float)ClientSize.Height / Source.Height);
                return new RectangleF((ClientSize.Width - Source.Width * ratio) / 2F, (ClientSize.Height - Source.Height * ratio) / 2F, Source.Width * ratio, Source.Height * ratio);
            }
        }

        /// <summary>
        /// Converts a client point to image pixels. With clamp false, points outside the image
        /// return false; with clamp true, they are pinned to 0…Width−1 and 0…Height−1. An empty
        /// view always returns false.
        /// </summary>
        internal bool ImagePoint(Point p, bool clamp, out PointF mapped) {
            RectangleF bounds = ImageBounds; mapped = PointF.Empty;
            if (bounds.Width <= 0 || bounds.Height <= 0 || (!clamp && !bounds.Contains(p))) return false;
            mapped = new PointF(Math.Max(0F, Math.Min(Source.Width - 1F, (p.X - bounds.X) * Source.Width / bounds.Width)),
                Math.Max(0F, Math.Min(Source.Height - 1F, (p.Y - bounds.Y) * Source.Height / bounds.Height)));
            return true;
        }

        /// <summary>
        /// Normalises the corners, so dragging up or left still gives a positive size.
        /// </summary>
        internal static RectangleF DragBounds(PointF a, PointF b) {
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        /// <summary>
        /// Draws at 1:1 in image pixels; each caller sets its own transform first.
        /// </summary>
        internal void Render(Graphics g) {
            g.DrawImageUnscaled(Source, 0, 0); g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (Annotation shape in Shapes) shape.Draw(g);
        }

        /// <summary>
        /// If rendering throws, the bitmap is disposed; on success the caller owns it.
        /// </summary>
        internal Bitmap Export() { Bitmap result = new Bitmap(Source.Width, Source.Height); try { using (Graphics g = Graphics.FromImage(result)) Render(g); return result; } catch { result.Dispose(); throw; } }
        internal Color Sample(PointF p) {
            using (Bitmap pixel = new Bitmap(1, 1)) using (Graphics g = Graphics.FromImage(pixel)) {
                // Shifting by the truncated point puts that one pixel at the origin of the 1 × 1
                // bitmap, so the sampled colour includes any annotations over it.
                g.TranslateTransform(-(int)p.X, -(int)p.Y); Render(g);
                return pixel.GetPixel(0, 0);
            }
        }

        /// <summary>
        /// Releasing Capture also triggers OnMouseCaptureChanged, which finds pending already
        /// cleared.
        /// </summary>
        internal void CancelDrag() { pending = null; Capture = false; Invalidate(); }
        /// <summary>
        /// Cancels any drag first so a half-drawn shape cannot outlive the undo.
        /// </summary>
        internal void Undo() { CancelDrag(); if (Shapes.Count == 0) return; Shapes.RemoveAt(Shapes.Count - 1); Invalidate(); if (Changed != null) Changed(); }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); RectangleF bounds = ImageBounds;
            // The width is zero or less when the client area has no size.
            if (bounds.Width <= 0) return;
            // The clip keeps strokes out of the letterbox, and the transform maps Render's pixel
            // coordinates onto the scaled view.
            GraphicsState state = e.Graphics.Save(); e.Graphics.SetClip(bounds); e.Graphics.TranslateTransform(bounds.X, bounds.Y);
            e.Graphics.ScaleTransform(bounds.Width / Source.Width, bounds.Height / Source.Height); Render(e.Graphics); if (pending != null) pending.Draw(e.Graphics);
            e.Graphics.Restore(state);
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            // Taking focus lets ProcessCmdKey receive Escape and Ctrl+Z.
            base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Focus(); PointF p;
            // Clicks in the letterbox outside the image are ignored.
            if (!ImagePoint(e.Location, false, out p)) return;
            if (Tool == DrawingTool.Eyedropper) { Ink = Sample(p); if (ColorPicked != null) ColorPicked(Ink); return; }
            if (Tool == DrawingTool.View) return;
            start = p;
            pending = new Annotation { Tool = Tool, Color = Ink, Width = LineWidth, Fill = Fill };
            // Capturing the mouse keeps move and up events arriving when the pointer leaves the
            // control.
            pending.Bounds = new RectangleF(p, SizeF.Empty); Capture = true;
        }
        /// <summary>
        /// Clamped, so a shape dragged past the edge stops at the image border.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (pending == null) return; PointF p; if (ImagePoint(e.Location, true, out p)) { pending.Bounds = DragBounds(start, p); Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e); if (e.Button != MouseButtons.Left || pending == null) return; PointF p;
            ImagePoint(e.Location, true, out p);
            pending.Bounds = DragBounds(start, p);
            Annotation result = pending; pending = null; Capture = false;
            // A click without a drag gives a shape under one pixel wide or tall, which is dropped
            // without raising Changed.
            if (result.Bounds.Width >= 1 && result.Bounds.Height >= 1) { Shapes.Add(result); if (Changed != null) Changed(); }
            Invalidate();
        }
        /// <summary>
        /// If another window takes the mouse mid-drag, the pending shape is discarded.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture && pending != null) { pending = null; Invalidate(); } }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { if (keyData == Keys.Escape) { CancelDrag(); return true; } if (keyData == (Keys.Control | Keys.Z)) { Undo(); return true; } return base.ProcessCmdKey(ref msg, keyData); }
    }
}
