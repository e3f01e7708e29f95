/*
 * Runs --self-test and --precision-test on an X display through the Win32 stand-in, in FeatureTest's form:
 * each check throws on failure, and the log is written to the folder whatever happens. The self-test drives a
 * CaptureContext made as Program makes it: key chords reach the display through xdotool, the mouse through
 * SendInput and Cursor.Position, and a timer answers message boxes and the save dialog; the clipboard is read
 * where Mono keeps it. The precision test drags over a SelectionOverlay showing a known bitmap smaller than the
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;
namespace SecretCapture {
 internal static class SelfTest {
  const BindingFlags Any=BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance|BindingFlags.Static;
  [StructLayout(LayoutKind.Sequential)] struct Mouse { internal int X,Y; internal uint Data,Flags,Time; internal UIntPtr Extra; }
  [StructLayout(LayoutKind.Sequential)] struct Input { internal uint Type; internal Mouse M; }
  [DllImport("user32.dll")] static extern uint SendInput(uint count,Input[] input,int size);
  /// <summary>
  /// Texts of the message boxes the answering timer closed, in order; saveAs is the name it gives the next save
  /// dialog, after a second open, because closing Mono's dialog while it still makes thumbnails deadlocks. The
  /// timer also closes any scroll control bar, which no check here expects to open.
  /// </summary>
  static readonly List<string> boxes=new List<string>(); static string saveAs; static int shown;
  static void Wait(int ms) { for(var end=DateTime.Now.AddMilliseconds(ms);DateTime.Now<end;Thread.Sleep(10)) Application.DoEvents(); }
  static bool Until(Func<bool> done) { for(var end=DateTime.Now.AddSeconds(15);!done();Wait(50)) if(DateTime.Now>end) return false; return true; }
  /// <summary>
  /// Runs act once from a timer tick as soon as ready holds, so it also runs inside modal loops.
  /// </summary>
  static void When(Func<bool> ready,Action act) { var t=new Timer{Interval=100}; t.Tick+=delegate{ if(!ready()) return; t.Dispose(); act(); }; t.Start(); }
  static void Press(uint flags) { SendInput(1,new[]{new Input{M=new Mouse{Flags=flags}}},Marshal.SizeOf(typeof(Input))); Wait(150); }
  static void MoveTo(Point p) { Cursor.Position=p; Wait(150); }
  static void Drag(Point a,Point b) { MoveTo(a); Press(2); MoveTo(new Point((a.X+b.X)/2,(a.Y+b.Y)/2)); MoveTo(b); Press(4); }
  static void Click(Control c) { MoveTo(c.PointToScreen(new Point(c.Width/2,c.Height/2))); Press(2); Press(4); }
  static void Xdotool(string command) { using(var p=Process.Start(new ProcessStartInfo("xdotool",command){UseShellExecute=false})) p.WaitForExit(); }
  static void Key(string keys) { Xdotool("key "+keys); }
  static T Open<T>() where T:Form { return Application.OpenForms.OfType<T>().FirstOrDefault(f=>f.Visible); }
  static T Find<T>(Control parent,string text) where T:Control {
   foreach(Control child in parent.Controls) { var t=child as T; if(t!=null&&(text==null||t.Text.StartsWith(text))) return t; t=Find<T>(child,text); if(t!=null) return t; } return null;
  }
  /// <summary>
  /// Red is x, green y and blue the high bits of both, so every pixel of up to 1024×1024 differs from its
  /// neighbours.
  /// </summary>
  static Bitmap Pattern(int width,int height) { var b=new Bitmap(width,height,PixelFormat.Format24bppRgb); for(int y=0;y<height;y++) for(int x=0;x<width;x++) b.SetPixel(x,y,Color.FromArgb(x&255,y&255,(x>>8)*16+(y>>8)*64+40)); return b; }
  /// <summary>
  /// Mean difference per channel between a and the area r of b; 1e9 when the sizes differ.
  /// </summary>
  static double Diff(Bitmap a,Bitmap b,Rectangle r) {
   if(a.Size!=r.Size) return 1e9; long total=0;
   for(int y=0;y<r.Height;y++) for(int x=0;x<r.Width;x++) { Color c=a.GetPixel(x,y),d=b.GetPixel(r.X+x,r.Y+y); total+=Math.Abs(c.R-d.R)+Math.Abs(c.G-d.G)+Math.Abs(c.B-d.B); }
   return total/(3.0*r.Width*r.Height);
  }
  static double Diff(Bitmap a,Bitmap b) { return Diff(a,b,new Rectangle(Point.Empty,b.Size)); }
  /// <summary>
  /// The image Mono's X11 clipboard holds: the stored object itself, not a copy. Clipboard.GetImage returns null
  /// for it, because DataFormats.Bitmap is the X atom BITMAP, which Mono does not convert back.
  /// </summary>
  static Bitmap Held() { var c=typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Clipboard",Any).GetValue(null); return (Bitmap)c.GetType().GetMethod("GetImage",Any).Invoke(c,null); }
  static void Answer(object sender,EventArgs e) {
   foreach(Form f in Application.OpenForms.Cast<Form>().ToArray())
    if(f.GetType().Name=="MessageBoxForm") { boxes.Add((string)f.GetType().GetField("msgbox_text",Any).GetValue(f)); f.Close(); }
    else if(f is ScrollCaptureForm) f.Close();
    else if(f.GetType().Name=="DialogForm"&&saveAs!=null&&++shown>10) { shown=0; Find<ComboBox>(f,"캡처_").Text=saveAs; saveAs=null; ((Button)f.AcceptButton).PerformClick(); }
  }
  /// <summary>
  /// True when the action is refused with InvalidDataException, the error Download raises for a refusal.
  /// </summary>
  static bool Fails(Action action) { try { action(); return false; } catch(InvalidDataException) { return true; } }
  internal static void Run(string folder) {
   folder=Path.GetFullPath(folder); Directory.CreateDirectory(folder); var log=new List<string>();
   Action<bool,string> check=delegate(bool ok,string name) { if(!ok) throw new Exception(name); log.Add("PASS "+name); };
   var answer=new Timer{Interval=100}; answer.Tick+=Answer; answer.Start();
   try {
    var clock=Stopwatch.StartNew();
    check(!StartupUpdate.Run(false)&&clock.ElapsedMilliseconds<1000&&boxes.Count==0,"update skipped at once outside the install folder");
    int port; { var free=new TcpListener(IPAddress.Loopback,0); free.Start(); port=((IPEndPoint)free.LocalEndpoint).Port; free.Stop(); }
    byte[] body=Enumerable.Range(0,70000).Select(i=>(byte)(i*7)).ToArray();
    using(var http=new HttpListener()) {
     http.Prefixes.Add("http://localhost:"+port+"/"); http.Start();
     // /moved answers 302, /chunked sends the body without a length, anything else sends it with one.
     new Thread(delegate(){ for(;;) { HttpListenerContext c; try { c=http.GetContext(); } catch { return; } string path=c.Request.Url.AbsolutePath;
      if(path=="/moved") { c.Response.StatusCode=302; c.Response.RedirectLocation="/"; } if(path=="/chunked") c.Response.SendChunked=true; else c.Response.ContentLength64=body.Length;
      try { c.Response.OutputStream.Write(body,0,body.Length); c.Response.Close(); } catch {} } }){IsBackground=true}.Start();
     Action<string,long,Stream> get=(path,limit,to)=>StartupUpdate.Download(new Uri("http://localhost:"+port+path),to,limit,CancellationToken.None,null);
     var whole=new MemoryStream(); get("/",body.Length,whole); check(whole.ToArray().SequenceEqual(body),"download delivers the whole body");
     // A declared length over the limit is refused before any byte is written.
     var declared=new MemoryStream(); check(Fails(()=>get("/",body.Length-1,declared))&&declared.Length==0&&Fails(()=>get("/chunked",body.Length-1,Stream.Null)),"download refuses a body over its limit, declared or not");
     check(Fails(()=>get("/moved",body.Length,Stream.Null)),"download refuses an answer other than 200");
    }
    using(var pattern=Pattern(256,256))
    using(var target=new Form{FormBorderStyle=FormBorderStyle.None,StartPosition=FormStartPosition.Manual,Location=new Point(40,40),ClientSize=pattern.Size,BackgroundImage=pattern,ShowInTaskbar=false}) {
     target.Show(); Wait(300);
     using(new CaptureContext(true)) { Wait(800); check(Open<SettingsForm>()==null&&boxes.Count==0,"background start opens no window"); }
     var blocker=new HotkeyWindow(); blocker.Register();
     using(new CaptureContext(true)) {
      check(Until(()=>Open<SettingsForm>()!=null&&boxes.Count==1)&&boxes[0].Contains("재등록")&&Find<Label>(Open<SettingsForm>(),"Ctrl+Shift+S").Text.StartsWith("Ctrl+Shift+S 연결 필요"),"taken Ctrl+Shift+S opens settings with its warning and 연결 필요");
      blocker.Dispose(); var s=Open<SettingsForm>(); Click(Find<Button>(s,"단축키 재등록"));
      check(Find<Label>(s,"Ctrl+Shift+S").Text.StartsWith("Ctrl+Shift+S 영역 캡처 준비"),"단축키 재등록 takes the freed shortcut");
     }
     boxes.Clear(); var context=new CaptureContext(false);
     check(Until(()=>Open<SettingsForm>()!=null)&&Find<Label>(Open<SettingsForm>(),"Ctrl+Shift+S").Text=="Ctrl+Shift+S 영역 캡처 준비\nCtrl+Shift+D 스크롤 캡처 준비","start opens settings with both shortcuts 준비");
     var settings=Open<SettingsForm>();
     Func<object> run=delegate { using(var k=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return k==null?null:k.GetValue("SecretCapture"); };
     Click(Find<CheckBox>(settings,"Windows 시작")); var written=run(); Click(Find<CheckBox>(settings,"Windows 시작"));
     check((string)written=="\""+Application.ExecutablePath+"\" --background"&&run()==null,"자동 실행 writes the Run value and unchecking deletes it");
     bool hidden=false; When(()=>Open<SelectionOverlay>()!=null,()=>{ hidden=!settings.Visible; Key("Escape"); });
     Key("ctrl+shift+s"); check(Until(()=>hidden&&settings.Visible&&Open<SelectionOverlay>()==null)&&Held()==null,"Esc cancels the capture and settings come back");
     When(()=>Open<SelectionOverlay>()!=null,()=>Drag(new Point(60,60),new Point(260,160)));
     Click(Find<Button>(settings,"스크롤 캡처"));
     check(Until(()=>boxes.Count==1&&settings.Visible)&&boxes[0].Contains("120px")&&Held()==null&&Open<PreviewForm>()==null,"스크롤 캡처 refuses an area under 120×160 and captures nothing");
     Click(Find<CheckBox>(settings,"캡처 후 창 출력")); check(!Preferences.Load().ShowPreview,"unchecked 캡처 후 창 출력 is saved to settings.xml");
     When(()=>Open<SelectionOverlay>()!=null,()=>Drag(new Point(190,170),new Point(70,90)));
     Key("ctrl+shift+s"); bool copied=Until(()=>Held()!=null); Wait(500); check(copied&&Open<PreviewForm>()==null,"with 캡처 후 창 출력 off a capture opens no preview");
     Find<CheckBox>(settings,"캡처 후 창 출력").Checked=true; var before=Held();
     // The click is given where no window of the program lies once the overlay is gone.
     bool opened=false; When(()=>Open<SelectionOverlay>()!=null,()=>{ opened=true; Xdotool("mousemove 1270 1010 click 3"); });
     Key("ctrl+shift+s"); check(Until(()=>opened&&Open<SelectionOverlay>()==null)&&Held()==before&&Open<PreviewForm>()==null,"a right click cancels the capture");
     // An overlay the drag leaves open is closed, so the check fails instead of waiting on it.
     When(()=>Open<SelectionOverlay>()!=null,()=>{ Drag(new Point(70,90),new Point(190,170)); Open<SelectionOverlay>()?.Close(); });
     Key("ctrl+shift+s"); check(Until(()=>Open<PreviewForm>()!=null&&Held()!=before),"after a right-click cancel, Ctrl+Shift+S and a drag open the preview");
     var preview=Open<PreviewForm>(); var canvas=Find<AnnotationEditor>(preview,null).Canvas; var crop=new Rectangle(30,50,120,80);
     check(Diff(Held(),pattern,crop)==0&&Diff(canvas.Source,pattern,crop)==0,"the clipboard and the preview hold exactly the dragged pixels");
     var b=canvas.ImageBounds; Drag(canvas.PointToScreen(Point.Round(new PointF(b.X+b.Width/5,b.Y+b.Height/4))),canvas.PointToScreen(Point.Round(new PointF(b.X+b.Width*3/5,b.Y+b.Height*3/4))));
     Click(Find<Button>(preview,"복사"));
     using(var edited=canvas.Export()) {
      check(Diff(Held(),edited)==0&&Diff(edited,canvas.Source)>0,"복사 puts the edited image with its drawn shape on the clipboard");
      string saved=Path.Combine(folder,"saved"); if(Directory.Exists(saved)) Directory.Delete(saved,true); Directory.CreateDirectory(saved);
      foreach(string name in new[]{"shot.jpg","shot.png","shot.bmp"}) { saveAs=Path.Combine(saved,name); Click(Find<Button>(preview,"저장")); Until(()=>saveAs==null); Wait(300); }
      using(var jpg=new Bitmap(Path.Combine(saved,"shot.jpg"))) using(var png=new Bitmap(Path.Combine(saved,"shot.png")))
       check(jpg.RawFormat.Guid==ImageFormat.Jpeg.Guid&&Diff(jpg,edited)<3&&png.RawFormat.Guid==ImageFormat.Png.Guid&&Diff(png,edited)==0&&Preferences.Load().LastSaveDirectory==saved,"저장 writes a JPG and a PNG of the edited image and remembers the folder");
      check(boxes.Count==2&&boxes[1].Contains(".jpg, .jpeg 또는 .png")&&Directory.GetFiles(saved).Length==2,"저장 refuses a .bmp name and writes nothing");
     }
     var tray=(NotifyIcon)typeof(CaptureContext).GetField("tray",Any).GetValue(context); bool during=false,after=false;
     When(()=>true,()=>Key("ctrl+shift+s"));
     When(()=>Open<SelectionOverlay>()!=null,()=>{ context.ExitThread(); during=tray.Visible; Key("Escape");
      var exit=new Timer{Interval=200}; exit.Tick+=delegate{ if(Open<SelectionOverlay>()!=null) return; after=true; context.ExitThread(); }; exit.Start(); });
     Application.Run(context); context.Dispose();
     check(during&&after&&!tray.Visible,"exit is ignored during a capture, then ends the loop and hides the tray icon");
    }
    log.Add("COMPLETE");
   } catch(Exception ex) { log.Add("FAIL "+ex); Environment.ExitCode=1; }
   answer.Dispose(); File.WriteAllLines(Path.Combine(folder,"self-test-results.txt"),log.ToArray());
  }
  /// <summary>
  /// Shows an overlay over desktop placed at bounds, runs act from a timer once it shows, and returns what it
  /// selected; an overlay act leaves open is closed, giving Rectangle.Empty.
  /// </summary>
  static Rectangle Select(Bitmap desktop,Rectangle bounds,Action<SelectionOverlay> act) {
   using(var overlay=new SelectionOverlay(desktop,bounds)) { When(()=>overlay.Visible,()=>{ Wait(200); act(overlay); if(overlay.Visible) overlay.Close(); }); return overlay.ShowDialog()==DialogResult.OK?overlay.Selected:Rectangle.Empty; }
  }
  internal static void RunPrecision(string folder) {
   Directory.CreateDirectory(folder); var log=new List<string>();
   Action<bool,string> check=delegate(bool ok,string name) { if(!ok) throw new Exception(name); log.Add("PASS "+name); };
   try {
    // The overlay covers 400×300 pixels of the screen from (200,150), so screen edges never stop a step at its edges.
    var bounds=new Rectangle(200,150,400,300); Func<int,int,Point> at=(x,y)=>new Point(bounds.X+x,bounds.Y+y);
    Point p=new Point(40,30),q=new Point(170,120); var between=Rectangle.FromLTRB(40,30,170,120);
    using(var desktop=Pattern(400,300)) {
     Func<Point,Point,Action<SelectionOverlay>> drag=(a,b)=>o=>Drag(at(a.X,a.Y),at(b.X,b.Y));
     check(Select(desktop,bounds,drag(p,q))==between&&Select(desktop,bounds,drag(q,p))==between&&Select(desktop,bounds,drag(new Point(p.X,q.Y),new Point(q.X,p.Y)))==between&&Select(desktop,bounds,drag(new Point(q.X,p.Y),new Point(p.X,q.Y)))==between,"a drag selects exactly the pixels between its ends, whichever way it goes");
     // Drags from p to end, presses the keys, and keeps where the cursor ended before releasing.
     Point last=Point.Empty; Func<Point,string,Rectangle> keys=(end,names)=>Select(desktop,bounds,o=>{ MoveTo(at(p.X,p.Y)); Press(2); MoveTo(at(end.X,end.Y)); Key(names); Wait(400); last=Cursor.Position; Press(4); });
     check(keys(q,"Right Right Right Left Down Down Down Down Up")==Rectangle.FromLTRB(40,30,172,123)&&last==at(172,123),"each arrow key moves the end point one pixel");
     check(keys(new Point(399,299),"Right Down")==Rectangle.FromLTRB(40,30,399,299)&&last==at(399,299)&&keys(Point.Empty,"Left Up")==Rectangle.FromLTRB(0,0,40,30)&&last==at(0,0),"at an edge the arrow keys stay on the last pixel");
     // Mid-drag render of the selection between p and q: the 2-pixel pen straddles the outline, which runs on the
     // outermost pixels, so the pixel inside the left or top one is bright and the one beyond the right or bottom
     // one is dimmed; further out everything is dimmed, further in bright.
     var shot=new Bitmap(400,300); int l=between.Left,r=between.Right-1,t=between.Top,b=between.Bottom-1,mx=100,my=75;
     Select(desktop,bounds,o=>{ MoveTo(at(p.X,p.Y)); Press(2); MoveTo(at(q.X,q.Y)); using(var g=Graphics.FromImage(shot)) o.Render(g,new Rectangle(0,0,400,300)); Press(4); });
     Func<int,int,int,bool> seen=delegate(int x,int y,int kind) { Color c=shot.GetPixel(x,y),d=desktop.GetPixel(x,y);
      return kind==0?c.ToArgb()==Color.FromArgb(83,158,255).ToArgb():kind==1?c.ToArgb()==d.ToArgb():Math.Abs(c.R-(d.R+(9-d.R)*64/255))<3&&Math.Abs(c.G-(d.G+(17-d.G)*64/255))<3&&Math.Abs(c.B-(d.B+(31-d.B)*64/255))<3; };
     int[] probes={l,my,0, r,my,0, mx,t,0, mx,b,0, l+1,my,1, r-2,my,1, mx,t+1,1, mx,b-2,1, l-2,my,2, r+1,my,2, mx,t-2,2, mx,b+1,2, 5,5,2, 395,295,2};
     check(Enumerable.Range(0,probes.Length/3).All(n=>seen(probes[3*n],probes[3*n+1],probes[3*n+2])),"the border lies on the selection's outermost pixels, bright inside and dimmed outside");
     // Centre cell of the 25×25 grid at 8× from (16,42): 112..119 by 138..145, crossed by red at 116 and 142.
     // libgdiplus blends the magnified pixels instead of keeping them whole, so the point read lies by the centre.
     Color centre=Color.Empty; Point under=new Point(123,77);
     Select(desktop,bounds,o=>{ MoveTo(at(under.X,under.Y)); var m=o.Controls.OfType<Magnifier>().First(); using(var grid=new Bitmap(m.Width,m.Height)) { m.DrawToBitmap(grid,new Rectangle(Point.Empty,grid.Size)); float scale=m.ClientSize.Width/232F; centre=grid.GetPixel((int)(117*scale),(int)(143*scale)); } });
     check(centre.ToArgb()==desktop.GetPixel(under.X,under.Y).ToArgb(),"the magnifier's centre cell shows the pixel under the cursor");
     // The worked example, a flip 4 px inside the bottom margin, a popup larger than its monitor, and a monitor left of the primary.
     Size popup=new Size(232,332); var full=new Rectangle(0,0,1920,1080);
     check(Magnifier.Place(new Point(1800,500),popup,full)==new Point(1544,524)&&Magnifier.Place(new Point(100,720),popup,full)==new Point(124,364)&&Magnifier.Place(new Point(100,100),popup,new Rectangle(0,0,200,300))==new Point(8,8)&&Magnifier.Place(new Point(-120,50),popup,new Rectangle(-1920,0,1920,1080))==new Point(-376,74),"Magnifier.Place flips and clamps at a monitor's edges");
    }
    log.Add("COMPLETE");
   } catch(Exception ex) { log.Add("FAIL "+ex); Environment.ExitCode=1; }
   File.WriteAllLines(Path.Combine(folder,"precision-test-results.txt"),log.ToArray());
  }
 }
}
