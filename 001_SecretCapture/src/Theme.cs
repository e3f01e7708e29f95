using System.Drawing;
using System.Windows.Forms;

namespace SecretCapture
{
    /// <summary>
    /// Shared look for the setup window; colors are plain RGB triples.
    /// </summary>
    internal static class Theme
    {
        internal static readonly Color Accent = Color.FromArgb(38, 104, 231);
        internal static readonly Color Ink = Color.FromArgb(29, 40, 57);
        internal static readonly Color Muted = Color.FromArgb(91, 106, 128);

        internal static void Apply(Form form)
        {
            // The caller must resume layout; SetupForm does this at the end of its constructor, so
            // Apply has to run first.
            form.SuspendLayout();
            form.Text = Product.Name;
            form.Font = new Font("Malgun Gothic", 10F);
            form.BackColor = Color.FromArgb(247, 249, 252);
            form.ForeColor = Ink;
            // Dpi scaling against a 96 DPI baseline: at 144 DPI every control grows by 1.5.
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.AutoScaleDimensions = new SizeF(96F, 96F);
            form.StartPosition = FormStartPosition.CenterScreen;
            // The window icon is whatever is embedded in the running executable.
            form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        internal static Button Button(string text, bool primary)
        {
            Button b = new Button { Text = text, Height = 40, Width = 120,
                Margin = new Padding(6), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(207, 216, 229);
            b.BackColor = primary ? Accent : Color.White;
            b.ForeColor = primary ? Color.White : Ink;
            return b;
        }

        /// <summary>
        /// The bottom margin of 12 spaces labels stacked in layout rows.
        /// </summary>
        internal static Label Label(string text, float size, bool bold)
        {
            return new Label { Text = text, AutoSize = true,
                Font = new Font("Malgun Gothic", size, bold ? FontStyle.Bold : FontStyle.Regular),
                Margin = new Padding(0, 0, 0, 12) };
        }
    }
}
