/*
 * Builds the editor around an AnnotationCanvas that holds the captured image: a tool strip on top,
 * a scrolling viewport in the middle, a 32-colour palette on the right and a help line at the
 * bottom. The controls never draw anything themselves. They only push settings into the canvas,
 * such as the tool, line width, fill and ink. Two canvas events feed back into the editor: Changed
 * turns the undo button on or off, and ColorPicked updates the ink and returns to the last shape
 * tool. A single lastShape field lets both the eyedropper and the swatch clicks return to
 * rectangle or ellipse drawing.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SecretCapture {
internal sealed class AnnotationEditor : UserControl {
    internal readonly AnnotationCanvas Canvas;
    private readonly Panel viewport;
    private readonly Label selected;
    private readonly Button[] swatches = new Button[Palette.Length];
    private readonly Dictionary<DrawingTool, Button> toolButtons = new Dictionary<DrawingTool, Button>();
    /// <summary>
    /// True shows the image at actual size with scrollbars, false fits the canvas to the viewport;
    /// only ToggleZoom flips it.
    /// </summary>
    private bool actual;
    /// <summary>
    /// Only Rectangle or Ellipse is ever stored here, so leaving the eyedropper always lands on a
    /// drawing tool.
    /// </summary>
    private DrawingTool lastShape = DrawingTool.Rectangle;
    /// <summary>
    /// Each entry is 0xRRGGBB with no alpha; it is made opaque when the swatch colour is built.
    /// </summary>
    internal static readonly int[] Palette = {
        0x000000,0x555555,0x999999,0xDDDDDD,0xFFFFFF,0xE8EDF4,0xCBD5E1,0x64748B,0xEF4444,0xF97316,0xFACC15,0x84CC16,
        0x16A34A,0x0D9488,0x06B6D4,0x0080FF,0x1D4ED8,0x7C3AED,0xC026D3,0xF472B6,0x881337,0x713F12,0xC69C72,0xE7D3AF,
        0x172554,0xA5A4F5,0xACD8FF,0xADE8DB,0xFBC8D8,0xFED0BE,0xFEF3AD,0xCAF0B0 } ;

    internal AnnotationEditor(Bitmap source) {
        Dock = DockStyle.Fill;
        Canvas = new AnnotationCanvas(source);
        // Two columns (fluid canvas area, 176 px palette) by three rows (90 px toolbar, fluid
        // viewport, 30 px help line).
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true };
        AddTool(tools, "보기", DrawingTool.View);
        AddTool(tools, "□ 사각형", DrawingTool.Rectangle);
        AddTool(tools, "○ 타원", DrawingTool.Ellipse);
        var widthLabel = new Label { Text="선 굵기", AutoSize=true, Margin=new Padding(8,13,0,0) };
        tools.Controls.Add(widthLabel);
        var width = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Width=64, Margin=new Padding(4,9,6,0) };
        width.Items.AddRange(new object[] {1,2,3,4,6,8,12}); width.SelectedIndex=1;
        width.SelectedIndexChanged += delegate { Canvas.LineWidth=(int)width.SelectedItem; };
        tools.Controls.Add(width);
        var fill = new CheckBox { Text="채우기 없음", Checked=true, AutoSize=true, Margin=new Padding(6,12,6,0) };
        // The box starts checked and the canvas receives its inverse, so new shapes start
        // unfilled.
        fill.CheckedChanged += delegate { Canvas.Fill = !fill.Checked; };
        tools.Controls.Add(fill);
        var undo = Theme.Button("실행 취소", false); undo.Width=100; undo.Enabled=false; undo.Click += delegate { Canvas.Undo(); };
        tools.Controls.Add(undo);
        // Undo stays enabled only while the canvas holds at least one shape.
        Canvas.Changed += delegate { undo.Enabled=Canvas.Shapes.Count>0; };
        main.Controls.Add(tools,0,0); main.SetColumnSpan(tools,2);

        viewport = new Panel { Dock=DockStyle.Fill, AutoScroll=true, Margin=Padding.Empty, BackColor=Canvas.BackColor };
        viewport.Controls.Add(Canvas);
        viewport.Resize += delegate { ArrangeCanvas(); };
        main.Controls.Add(viewport,0,1);

        var colors = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, AutoScroll=true, Padding=new Padding(10,0,0,0) };
        colors.Controls.Add(Theme.Label("색상 · 32색",11,true));
        var swatchGrid = new TableLayoutPanel { Width=140, Height=280, ColumnCount=4, RowCount=8, Margin=Padding.Empty };
        for (int i=0;i<4;i++) swatchGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
        for (int i=0;i<8;i++) swatchGrid.RowStyles.Add(new RowStyle(SizeType.Percent,12.5f));
        for (int i=0;i<Palette.Length;i++) {
            // The OR sets alpha to 255, and unchecked is needed because 0xFF000000 exceeds int
            // range; for example, 0x0080FF becomes ARGB 0xFF0080FF.
            var color = Color.FromArgb(unchecked((int)0xFF000000 | Palette[i]));
            var swatch = new Button { Dock=DockStyle.Fill, BackColor=color, FlatStyle=FlatStyle.Flat, Margin=new Padding(3), AccessibleName="색상 #"+Palette[i].ToString("X6"), UseVisualStyleBackColor=false };
            // Picking a swatch while the eyedropper is active also ends eyedropping and goes back
            // to the last shape tool.
            swatch.Click += delegate { SetColor(color); if (Canvas.Tool==DrawingTool.Eyedropper) SelectTool(lastShape); };
            // Swatches fill the 4×8 grid row by row, so index 13 lands in column 1, row 3.
            swatches[i]=swatch; swatchGrid.Controls.Add(swatch,i%4,i/4);
        }
        colors.Controls.Add(swatchGrid);
        AddTool(colors,"색상 읽어오기",DrawingTool.Eyedropper);
        selected=new Label{AutoSize=true,Margin=new Padding(4,8,0,0)};
        colors.Controls.Add(selected);
        Canvas.ColorPicked += delegate(Color color){ SetColor(color); SelectTool(lastShape); };
        main.Controls.Add(colors,1,1);

        var help = new Label { Text="도형 선택 후 드래그 · Esc 취소 · Ctrl+Z 실행 취소", Dock=DockStyle.Fill, ForeColor=Theme.Muted, TextAlign=System.Drawing.ContentAlignment.MiddleLeft };
        main.Controls.Add(help,0,2); main.SetColumnSpan(help,2);
        Controls.Add(main);
        // Syncs the swatch borders and the colour label with the canvas's initial ink.
        SetColor(Canvas.Ink);
        SelectTool(DrawingTool.Rectangle);
    }
    /// <summary>
    /// Registers the button under its tool so SelectTool can highlight it; a tool added twice would
    /// make Dictionary.Add throw.
    /// </summary>
    private void AddTool(Control host, string text, DrawingTool tool){ var b=Theme.Button(text,false); b.Width=tool==DrawingTool.Eyedropper?140:90; b.Click += delegate { SelectTool(tool); }; toolButtons.Add(tool,b); host.Controls.Add(b); }
    internal void SelectTool(DrawingTool tool){
        // Drops any drag in progress before changing tool; View gets the default cursor, every
        // other tool gets a crosshair.
        Canvas.CancelDrag(); Canvas.Tool=tool; Canvas.Cursor=tool==DrawingTool.View?Cursors.Default:Cursors.Cross;
        if (tool==DrawingTool.Rectangle||tool==DrawingTool.Ellipse) lastShape=tool;
        foreach (var item in toolButtons) { item.Value.BackColor=item.Key==tool?Theme.Accent:Color.White; item.Value.ForeColor=item.Key==tool?Color.White:Theme.Ink; }
    }
    /// <summary>
    /// Colours are compared by ARGB because Color equality also compares known-colour state; a
    /// picked colour not in the palette leaves every swatch with a thin silver border. The label
    /// masks off alpha to show six hex digits.
    /// </summary>
    private void SetColor(Color color){ Canvas.Ink=color; selected.Text="선택 색상  #"+(color.ToArgb()&0xFFFFFF).ToString("X6"); foreach(var b in swatches){ b.FlatAppearance.BorderSize=b.BackColor.ToArgb()==color.ToArgb()?3:1; b.FlatAppearance.BorderColor=b.BackColor.ToArgb()==color.ToArgb()?Theme.Accent:Color.Silver; } }
    /// <summary>
    /// Cancels any drag before the canvas is resized, then returns the new zoom state.
    /// </summary>
    internal bool ToggleZoom(){ Canvas.CancelDrag(); actual=!actual; ArrangeCanvas(); return actual; }
    /// <summary>
    /// Runs before the focused child control sees the key; only exact Ctrl+Z and a bare Escape
    /// match, and returning true marks the key handled.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData){ if (keyData==(Keys.Z|Keys.Control)) { Canvas.Undo(); return true; } if (keyData==Keys.Escape) { Canvas.CancelDrag(); return true; } return base.ProcessCmdKey(ref msg,keyData); }
    /// <summary>
    /// Scrolls back to the top-left before switching layouts; actual size undocks the canvas at the
    /// image size and sets a matching scroll area, while fit mode docks it and clears the scroll
    /// area.
    /// </summary>
    private void ArrangeCanvas(){ viewport.AutoScrollPosition=Point.Empty; Canvas.Dock=actual?DockStyle.None:DockStyle.Fill; if(actual) Canvas.Size=Canvas.Source.Size; viewport.AutoScrollMinSize=actual?Canvas.Source.Size:Size.Empty; }
}
}
