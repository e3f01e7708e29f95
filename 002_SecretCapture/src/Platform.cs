/*
 * Provides the global hotkey listener, screen grabbing, cropping, clipboard and file output, and
 * the full-screen overlay where a region is chosen. The overlay takes a desktop snapshot and draws
 * bright and dimmed copies of it once. It then repaints only the rectangles that change as the
 * drag grows. Mouse moves and arrow-key nudges both go through UpdatePosition, which moves the
 * selection's end point and keeps the magnifier in step. Closing with OK leaves the rectangle in
 * Selected, in snapshot pixels, for the caller to crop.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;
namespace SecretCapture {
 internal sealed class HotkeyWindow:NativeWindow,IDisposable{
  internal event Action Pressed;private readonly Keys key;
  internal HotkeyWindow():this(Keys.S){}
  internal HotkeyWindow(Keys shortcut){key=shortcut;CreateHandle(new CreateParams{Caption="SecretCapture.Hotkey"});}
  /// <summary>
  /// Once registered, further calls return true at once. On failure the Win32 error code stays in
  /// Error for the caller to report.
  /// </summary>
  internal bool Register(){if(Registered)return true;Registered=Native.RegisterHotKey(Handle,1,0x4006,(uint)key);Error=Registered?0:Marshal.GetLastWin32Error();return Registered;}
  internal bool Registered{get;private set;}internal int Error{get;private set;}
  /// <summary>
  /// Only hotkey messages carrying id 1 raise Pressed. Every message still reaches the base
  /// handler.
  /// </summary>
  protected override void WndProc(ref Message m){const int HOTKEY=786;if(m.Msg==HOTKEY&&m.WParam.ToInt32()==1&&Pressed!=null)Pressed();base.WndProc(ref m);}
  public void Dispose(){if(Registered)Native.UnregisterHotKey(Handle,1);Registered=false;ReleaseHandle();}
 }
 internal static class CaptureImage{
  /// <summary>
  /// Normalises two corners given in either drag direction and clips the result to the image. For
  /// example, a=(50,40), b=(10,90) and limit 100×60 give left 10, top 40, right 50, bottom 60, a
  /// 40×20 rectangle. Equal coordinates give an empty rectangle.
  /// </summary>
  internal static Rectangle Selection(Point a,Point b,Size limit){var r=Rectangle.FromLTRB(Math.Min(a.X,b.X),Math.Min(a.Y,b.Y),Math.Max(a.X,b.X),Math.Max(a.Y,b.Y));return Rectangle.Intersect(r,new Rectangle(Point.Empty,limit));}
  /// <summary>
  /// The caller owns the returned bitmap. If the screen copy throws, the bitmap is disposed before
  /// the exception is rethrown.
  /// </summary>
  internal static Bitmap Desktop(Rectangle bounds){var image=new Bitmap(bounds.Width,bounds.Height,PixelFormat.Format24bppRgb);try{using(var graphics=Graphics.FromImage(image))graphics.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size,CopyPixelOperation.SourceCopy);return image;}catch{image.Dispose();throw;}}
  internal static Bitmap Crop(Bitmap source,Rectangle selection)=>source.Clone(selection,PixelFormat.Format24bppRgb);
  /// <summary>
  /// The true argument keeps the data on the clipboard after exit. Setting it is retried up to 12
  /// times, 75 ms apart, while another process holds the clipboard.
  /// </summary>
  internal static void Copy(Bitmap image){var data=new DataObject();data.SetData(DataFormats.Bitmap,true,image.Clone());Clipboard.SetDataObject(data,true,12,75);}
  /// <summary>
  /// Encodes into a uniquely named temp file in the target folder, so the final Replace or Move
  /// stays on one volume. An existing file is only swapped once a complete image exists. The
  /// finally block removes the temp file if encoding or the swap failed. JPEG is written at quality
  /// 92.
  /// </summary>
  internal static void Save(Bitmap image,string path,bool png){var temp=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),".secretcapture-"+Guid.NewGuid().ToString("N")+".tmp");try{if(png)image.Save(temp,ImageFormat.Png);else{var encoder=ImageCodecInfo.GetImageEncoders().First(c=>c.FormatID==ImageFormat.Jpeg.Guid);using(var parameters=new EncoderParameters(1)){parameters.Param[0]=new EncoderParameter(Encoder.Quality,92L);image.Save(temp,encoder,parameters);}}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
 }
 internal sealed class SelectionOverlay:Form{
  /// <summary>
  /// bright and dimmed are premultiplied-ARGB copies made once in the constructor, so painting only
  /// copies rectangles and never redoes the dimming.
  /// </summary>
  private readonly Bitmap desktop,bright,dimmed;
  private readonly Font hintFont=new Font("Malgun Gothic",11F);
  private readonly Pen border=new Pen(Color.FromArgb(83,158,255),2F);
  private readonly Brush hintBrush=new SolidBrush(Color.FromArgb(25,36,52));
  private string hintText="드래그하여 영역 선택 · 방향키 1px 조정 · Esc / 오른쪽 클릭 취소";
  /// <summary>
  /// The hint of the overlay's mode, shown again after a click without a drag.
  /// </summary>
  private readonly string idleHint;
  private readonly CaptureCursor captureCursor=new CaptureCursor();
  [DllImport("gdi32.dll")]private static extern IntPtr CreateRectRgn(int left,int top,int right,int bottom);
  [DllImport("gdi32.dll")]private static extern bool DeleteObject(IntPtr handle);
  [DllImport("user32.dll")]private static extern int GetUpdateRgn(IntPtr hwnd,IntPtr region,bool erase);
  /// <summary>
  /// Set only during one paint message, so OnPaint can redraw the exact update region rather than
  /// its bounding box.
  /// </summary>
  private Region paintDamage;
  private Rectangle hintBounds;
  internal Rectangle Selected{get;private set;}
  /// <summary>
  /// keyboardAdjusted stays true after the first arrow nudge, from then on mouse handlers read the
  /// real cursor position.
  /// </summary>
  private Point start,current;private bool dragging,keyboardAdjusted;
  private readonly Magnifier magnifier;
  internal SelectionOverlay(Bitmap image,Rectangle bounds):this(image,bounds,false){}
  /// <summary>
  /// Auto-scaling is off and Bounds equals the snapshot's screen rectangle, so client coordinates
  /// are snapshot pixels. The Opaque style together with the empty OnPaintBackground leaves every
  /// pixel to Render.
  /// </summary>
  internal SelectionOverlay(Bitmap image,Rectangle bounds,bool scrolling){if(scrolling)hintText="스크롤할 내용 영역 선택 · 고정 메뉴 / 스크롤 막대 제외 · Esc 취소";idleHint=hintText;desktop=image;magnifier=new Magnifier(image,bounds);Controls.Add(magnifier);AutoScaleMode=AutoScaleMode.None;FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.Manual;Bounds=bounds;ShowInTaskbar=false;TopMost=true;Cursor=captureCursor.Cursor;KeyPreview=true;DoubleBuffered=true;SetStyle(ControlStyles.Opaque|ControlStyles.AllPaintingInWmPaint,true);
   bright=new Bitmap(image.Width,image.Height,PixelFormat.Format32bppPArgb);using(var g=Graphics.FromImage(bright))g.DrawImageUnscaled(image,0,0);dimmed=new Bitmap(image.Width,image.Height,PixelFormat.Format32bppPArgb);using(var g=Graphics.FromImage(dimmed)){g.DrawImageUnscaled(bright,0,0);using(Brush dim=new SolidBrush(Color.FromArgb(64,9,17,31)))g.FillRectangle(dim,new Rectangle(Point.Empty,image.Size));}
   {var local=Screen.FromPoint(Cursor.Position).Bounds;local.Offset(-bounds.X,-bounds.Y);var textSize=TextRenderer.MeasureText(hintText,hintFont);var hintWidth=Math.Min(textSize.Width+28,local.Width-24);hintBounds=new Rectangle(local.Left+(local.Width-hintWidth)/2,local.Top+20,hintWidth,textSize.Height+16);}}
  /// <summary>
  /// Forces the overlay to the foreground so arrow keys and Esc reach it. Starts the magnifier at
  /// the clamped cursor before any drag.
  /// </summary>
  protected override void OnShown(EventArgs e){base.OnShown(e);Activate();Native.SetForegroundWindow(Handle);current=Clamp(PointToClient(Cursor.Position));magnifier.Track(current,false,Size.Empty);magnifier.Show();}
  /// <summary>
  /// Keeps a point on a real pixel. For example, (-5, 2000) on a 1920×1080 snapshot becomes (0,
  /// 1079).
  /// </summary>
  private Point Clamp(Point point)=>new Point(Math.Max(0,Math.Min(desktop.Width-1,point.X)),Math.Max(0,Math.Min(desktop.Height-1,point.Y)));
  protected override bool IsInputKey(Keys keyData){switch(keyData&Keys.KeyCode){case Keys.Left:case Keys.Right:case Keys.Up:case Keys.Down:return true;default:return base.IsInputKey(keyData);}}
  /// <summary>
  /// Steps one pixel from the clamped real cursor. The step is dropped if the new screen point lies
  /// on no monitor. Moving the cursor also raises a mouse move, which OnMouseMove accepts only if
  /// it matches the cursor.
  /// </summary>
  internal void Nudge(Keys key){var point=Clamp(PointToClient(Cursor.Position));if(key==Keys.Left)point.X-=1;else if(key==Keys.Right)point.X+=1;else if(key==Keys.Up)point.Y-=1;else if(key==Keys.Down)point.Y+=1;else return;point=Clamp(point);var screen=PointToScreen(point);if(!Screen.AllScreens.Any(s=>s.Bounds.Contains(screen)))return;keyboardAdjusted=true;Cursor.Position=screen;UpdatePosition(point);}
  private void UpdatePosition(Point position){if(dragging)MoveSelection(position);else current=position;magnifier.Track(current,dragging,CaptureImage.Selection(start,current,desktop.Size).Size);}
  protected override void OnPaintBackground(PaintEventArgs e){}
  /// <summary>
  /// The pending update region must be read before the base handler starts painting and validates
  /// it. The native region is always deleted, and the managed copy is disposed after painting.
  /// </summary>
  protected override void WndProc(ref Message message){const int paint=15;
   if(message.Msg!=paint){base.WndProc(ref message);return;}
   var raw=CreateRectRgn(0,0,0,0);
   try{if(GetUpdateRgn(Handle,raw,false)>1)paintDamage=Region.FromHrgn(raw);base.WndProc(ref message);}
   finally{if(paintDamage!=null){paintDamage.Dispose();paintDamage=null;}DeleteObject(raw);}
  }
  protected override void OnPaint(PaintEventArgs e){if(paintDamage==null)Render(e.Graphics,e.ClipRectangle);else RenderDamage(e.Graphics,paintDamage);}
  /// <summary>
  /// Repaints each scan rectangle with its own clip, so an L-shaped change does not redraw the
  /// whole box that bounds it.
  /// </summary>
  internal void RenderDamage(Graphics graphics,Region damage){using(var matrix=new System.Drawing.Drawing2D.Matrix())foreach(var scan in damage.GetRegionScans(matrix)){var state=graphics.Save();try{var rect=Rectangle.Ceiling(scan);graphics.SetClip(rect,System.Drawing.Drawing2D.CombineMode.Intersect);Render(graphics,rect);}finally{graphics.Restore(state);}}}
  internal void Render(Graphics graphics,Rectangle clip){
   // Every pass starts from the dimmed image. Areas outside the snapshot are skipped.
   clip=Rectangle.Intersect(clip,new Rectangle(Point.Empty,desktop.Size));if(clip.IsEmpty)return;graphics.DrawImage(dimmed,clip,clip,GraphicsUnit.Pixel);
   var selection=CaptureImage.Selection(start,current,desktop.Size);
   // The border is drawn one pixel in from the right and bottom edges. A 40×20 selection therefore
   // outlines exactly its own 40×20 pixels.
   if(dragging&&selection.Width>0&&selection.Height>0){var visible=Rectangle.Intersect(selection,clip);if(visible.Width>0&&visible.Height>0)graphics.DrawImage(bright,visible,visible,GraphicsUnit.Pixel);graphics.DrawRectangle(border,selection.X,selection.Y,Math.Max(0,selection.Width-1),Math.Max(0,selection.Height-1));}
   if(hintBounds.IntersectsWith(clip)){graphics.FillRectangle(hintBrush,hintBounds);TextRenderer.DrawText(graphics,hintText,hintFont,hintBounds,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.PreserveGraphicsClipping);}
  }
  /// <summary>
  /// Returns the symmetric difference of the two areas plus a band around each outline. The 2-pixel
  /// pen straddles the edges, so the band is needed to erase the old outline and draw the new one.
  /// </summary>
  internal static Region ChangedArea(Rectangle before,Rectangle after){var dirty=new Region(before);dirty.Xor(after);AddBorder(dirty,before);AddBorder(dirty,after);return dirty;}
  private static void AddBorder(Region dirty,Rectangle rect){if(rect.Width<=0||rect.Height<=0)return;dirty.Union(new Rectangle(rect.Left-2,rect.Top-2,rect.Width+4,4));dirty.Union(new Rectangle(rect.Left-2,rect.Bottom-3,rect.Width+4,5));dirty.Union(new Rectangle(rect.Left-2,rect.Top-2,4,rect.Height+4));dirty.Union(new Rectangle(rect.Right-3,rect.Top-2,5,rect.Height+4));}
  private void MoveSelection(Point position){
   // previous is computed before current changes. If the clipped rectangle is unchanged, for
   // example while the cursor is outside the snapshot, nothing is repainted.
   var previous=CaptureImage.Selection(start,current,desktop.Size);current=position;var selection=CaptureImage.Selection(start,current,desktop.Size);
   if(previous==selection)return;
   hintText=selection.Width+" × "+selection.Height+" px   ·   Esc 취소";
   // The hint box is added because its size text changes with every move.
   using(var changed=ChangedArea(previous,selection)){changed.Union(hintBounds);Invalidate(changed);}
  }
  protected override void OnMouseDown(MouseEventArgs e){
   base.OnMouseDown(e);
   // After nudging, the start point comes from the real cursor, not e.Location. Capture keeps
   // mouse events arriving if the cursor leaves the form.
   if(e.Button==MouseButtons.Left){start=current=keyboardAdjusted?Clamp(PointToClient(Cursor.Position)):e.Location;dragging=true;Capture=true;hintText="0 × 0 px   ·   방향키 1px 조정 · Esc 취소";magnifier.Track(current,true,Size.Empty);Invalidate(hintBounds);}
  }
  /// <summary>
  /// After nudging, mouse events at any point other than the real cursor are ignored, so they
  /// cannot undo a one-pixel step.
  /// </summary>
  protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(keyboardAdjusted&&e.Location!=PointToClient(Cursor.Position))return;UpdatePosition(e.Location);}
  protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);
   if(e.Button==MouseButtons.Right){DialogResult=DialogResult.Cancel;Close();return;}
   if(e.Button!=MouseButtons.Left||!dragging)return;
   UpdatePosition(keyboardAdjusted?Clamp(PointToClient(Cursor.Position)):e.Location);
   Selected=CaptureImage.Selection(start,current,desktop.Size);
   dragging=false;Capture=false;
   // A click without movement gives a zero-size selection. The overlay stays open and restores the
   // idle hint.
   if(Selected.Width>0&&Selected.Height>0){DialogResult=DialogResult.OK;Close();}
   else{hintText=idleHint;Invalidate(hintBounds);}
  }
  protected override void OnKeyDown(KeyEventArgs e){
   if(e.KeyCode==Keys.Escape){e.Handled=true;DialogResult=DialogResult.Cancel;Close();}
   else if(e.KeyCode==Keys.Left||e.KeyCode==Keys.Right||e.KeyCode==Keys.Up||e.KeyCode==Keys.Down){Nudge(e.KeyCode);e.Handled=true;e.SuppressKeyPress=true;}
   base.OnKeyDown(e);
  }
  protected override void OnFormClosed(FormClosedEventArgs e){magnifier.Close();base.OnFormClosed(e);}
  /// <summary>
  /// The cursor is reset before captureCursor is disposed, because the form still refers to its
  /// cursor.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing){magnifier.Dispose();bright.Dispose();dimmed.Dispose();hintFont.Dispose();border.Dispose();hintBrush.Dispose();Cursor=Cursors.Default;captureCursor.Dispose();}base.Dispose(disposing);}
 }
}
