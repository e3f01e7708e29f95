/*
 * Shows a borderless, topmost control bar beside a selected screen rectangle and runs a timer loop
 * that screenshots that rectangle of one target window. Each frame must stop changing before it is
 * handed to a ScrollDocument, which builds the tall image. In automatic mode, each seeded,
 * appended or repeated frame is followed by a wheel scroll; in manual mode the loop only captures.
 * Tick does nothing but poll Escape until OnShown starts the timer and StartCapture arms it. Every
 * stop goes through Finish or Fail, which set Notice and DialogResult, set Result when frames
 * exist, and close the form.
 */
namespace SecretCapture;
using System; using System.Drawing;
using System.Runtime.InteropServices; using System.Windows.Forms;

internal sealed class ScrollCaptureForm : Form {
  private readonly Rectangle area;
  private readonly IntPtr target;
  /// <summary>
  /// Snapshot taken by StartCapture; any later difference ends the capture in Tick.
  /// </summary>
  private Rectangle targetBounds;
  private readonly Label status; private readonly Button automatic, manual, done;
  private readonly System.Windows.Forms.Timer timer = new() { Interval = 140 };
  /// <summary>
  /// candidate is the frame being watched for stability; it is reset to null after each scroll so
  /// the next frame starts a new stability window.
  /// </summary>
  private ScrollDocument document; private ScrollPixels candidate;
  /// <summary>
  /// waitStarted marks the last scroll or the start, stableSince marks when the current candidate
  /// first appeared, and sessionStarted anchors the four-minute limit.
  /// </summary>
  private DateTime waitStarted, stableSince, sessionStarted;
  /// <summary>
  /// busy stops Tick from re-entering, finished makes Finish run once, and unchanged counts
  /// consecutive automatic ticks whose settled frame matches the document.
  /// </summary>
  private bool started, auto, busy, finished; private int unchanged; private readonly Point oldCursor;
  internal Bitmap Result { get; private set; } internal string Notice { get; private set; }

  protected override bool ShowWithoutActivation => true;
  protected override CreateParams CreateParams { get { var p=base.CreateParams; p.ExStyle|=Magnifier.WS_EX_NOACTIVATE|Magnifier.WS_EX_TOOLWINDOW; return p; } }
  protected override void WndProc(ref Message m){ if(m.Msg==Magnifier.WM_MOUSEACTIVATE){m.Result=(IntPtr)Magnifier.MA_NOACTIVATE;return;} base.WndProc(ref m);}
  /// <summary>
  /// Tries the screen's top-left, bottom-left, top-right and bottom-right corners, each inset 8 px,
  /// and takes the first that fits on screen without touching the area grown by 3 px. Example:
  /// screen 1920×1080, bar 680×72, area (0,0,1000,500): top-left hits it, bottom-left (8,1000) is
  /// clear.
  /// </summary>
  internal static Rectangle Place(Rectangle area,Size size,Rectangle screen){
    var topLeft=new Rectangle(screen.Left+8,screen.Top+8,size.Width,size.Height); var bottomLeft=new Rectangle(screen.Left+8,screen.Bottom-size.Height-8,size.Width,size.Height); var topRight=new Rectangle(screen.Right-size.Width-8,screen.Top+8,size.Width,size.Height); var bottomRight=new Rectangle(screen.Right-size.Width-8,screen.Bottom-size.Height-8,size.Width,size.Height);
    foreach(var candidate in new[]{topLeft,bottomLeft,topRight,bottomRight}) if(screen.Contains(candidate)&&!candidate.IntersectsWith(Rectangle.Inflate(area,3,3))) return candidate;
    throw new InvalidOperationException("캡처 영역 밖에 조작창을 놓을 공간이 필요합니다. 크롬 주소 표시줄과 상단 메뉴를 제외하고 내용 영역만 선택해 주세요.");
  }
  internal ScrollCaptureForm(Rectangle selected,IntPtr window){
    area=selected;target=window; oldCursor=Cursor.Position; Theme.Apply(this); AutoScaleMode=AutoScaleMode.None; FormBorderStyle=FormBorderStyle.None; ControlBox=false; ShowInTaskbar=false; TopMost=true; ClientSize=new Size(680,72); StartPosition=FormStartPosition.Manual;
    status=Theme.Label("현재 위치부터 캡처 · 전체 페이지는 먼저 맨 위로 이동해 주세요.",9f,false); status.AutoSize=false; status.AutoEllipsis=true; status.SetBounds(10,5,660,22); Controls.Add(status);
    automatic=Theme.Button("자동 시작",true); automatic.SetBounds(8,30,115,34); manual=Theme.Button("직접 스크롤",false); manual.SetBounds(130,30,150,34); done=Theme.Button("완료",true); done.SetBounds(287,30,95,34); done.Enabled=false; var cancel=Theme.Button("취소 (Esc)",false); cancel.SetBounds(389,30,145,34); Controls.AddRange(new Control[]{automatic,manual,done,cancel});
    automatic.Click+=(_,__)=>StartCapture(true); manual.Click+=(_,__)=>StartCapture(false); done.Click+=(_,__)=>Finish(null); cancel.Click+=(_,__)=>{DialogResult=DialogResult.Cancel;Close();}; timer.Tick+=Tick;
    // Size equals ClientSize here because the form has no border.
    Location=Place(area,Size,Screen.FromRectangle(area).Bounds).Location;
    // Pairs with the SuspendLayout in Theme.Apply.
    ResumeLayout(false);
  }
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using(var pen=new Pen(Theme.Accent,2)) e.Graphics.DrawRectangle(pen,1,1,Width-3,Height-3);}
  protected override void OnShown(EventArgs e){base.OnShown(e);timer.Start();}
  /// <summary>
  /// Runs once; the target must still exist and accept foreground, otherwise the form closes
  /// cancelled with no Result.
  /// </summary>
  internal void StartCapture(bool automaticMode){
    if(started) return; if(!ScrollNative.IsWindow(target)){Fail("캡처할 창이 닫혔습니다.");return;}
    Native.SetForegroundWindow(target); if(ScrollNative.GetForegroundWindow()!=target){Fail("캡처할 창을 활성화할 수 없습니다. 크롬을 클릭한 뒤 다시 시작해 주세요.");return;}
    targetBounds=ScrollNative.Bounds(target); auto=automaticMode; started=true; sessionStarted=DateTime.UtcNow; automatic.Enabled=manual.Enabled=false; done.Enabled=true; waitStarted=stableSince=DateTime.UtcNow;
    status.Text=auto?"화면 준비 중… Esc: 취소 / 완료: 현재까지 저장":"직접 휠을 천천히 내려 주세요. 끝나면 ‘완료’를 누르세요.";
  }
  private void SendScroll(){
    // A held modifier would change what the wheel does, so the scroll is skipped for this round.
    if(ScrollNative.Down(Keys.ControlKey)||ScrollNative.Down(Keys.ShiftKey)||ScrollNative.Down(Keys.Menu)) return;
    Cursor.Position=new Point(area.Left+area.Width/2,area.Top+area.Height/2);
    if(ScrollNative.GetAncestor(ScrollNative.WindowFromPoint(Cursor.Position),2)!=target){Finish("다른 창이 캡처 영역을 가려 중단했습니다.");return;}
    // Areas under 500 px tall scroll -120 and taller ones -240, so a 480 px area moves one notch
    // per step.
    if(!ScrollNative.Wheel(area.Height<500?-120:-240)){Finish("자동 스크롤을 전달하지 못했습니다. 직접 스크롤 모드를 사용해 주세요.");return;}
    candidate=null; waitStarted=stableSince=DateTime.UtcNow;
  }
  private void Tick(object sender,EventArgs args){
    // Escape is polled every tick, even before capture starts.
    if(busy||finished) return; if(ScrollNative.Down(Keys.Escape)){DialogResult=DialogResult.Cancel;Close();return;} if(!started) return;
    if(auto&&(ScrollNative.Down(Keys.ControlKey)||ScrollNative.Down(Keys.ShiftKey)||ScrollNative.Down(Keys.Menu))) return; busy=true;
    try{
      if(ScrollNative.GetForegroundWindow()!=target||ScrollNative.Bounds(target)!=targetBounds){Finish("다른 창으로 전환되거나 창 위치가 바뀌어 여기까지 캡처했습니다.");return;}
      if(DateTime.UtcNow-sessionStarted>TimeSpan.FromMinutes(4)){Finish("최대 캡처 시간에 도달해 여기까지 캡처했습니다.");return;}
      var probes=new[]{new Point(area.Left+4,area.Top+4),new Point(area.Right-5,area.Bottom-5),new Point(area.Left+area.Width/2,area.Top+area.Height/2)};
      foreach(var probe in probes) if(ScrollNative.GetAncestor(ScrollNative.WindowFromPoint(probe),2)!=target){Finish("다른 창이 캡처 영역을 가려 중단했습니다.");return;}
      Native.DwmFlush();
      using var screenshot=CaptureImage.Desktop(area); var pixels=new ScrollPixels(screenshot); var now=DateTime.UtcNow;
      // A frame counts as settled once Same has held for 280 ms, which takes about three ticks at
      // the 140 ms interval.
      if(candidate==null||!candidate.Same(pixels)){candidate=pixels;stableSince=now;}
      if(now-stableSince<TimeSpan.FromMilliseconds(280)){if(auto&&now-waitStarted>TimeSpan.FromSeconds(5))Finish("화면 움직임이 멈추지 않아 중단했습니다. 동영상이나 움직이는 광고를 제외하고 선택해 주세요.");return;}
      // Waits at least 700 ms after the start or the last scroll before using a settled frame.
      if(now-waitStarted<TimeSpan.FromMilliseconds(700)) return;
      if(document==null){document=new ScrollDocument(screenshot);UpdateStatus();if(auto)SendScroll();return;}
      // In automatic mode, the first repeat scrolls again and the second consecutive repeat ends
      // successfully; manual mode ignores repeats.
      if(document.Same(pixels)){if(auto){unchanged++;if(unchanged>=2)Finish(null);else SendScroll();}return;}
      // If Append returns false without a notice, nothing changes and later ticks try again.
      string notice;var appended=document.Append(screenshot,out notice); if(notice!=null){Finish(notice);return;} if(appended){unchanged=0;UpdateStatus();if(auto)SendScroll();}
    }catch(Exception ex){Finish("캡처를 중단했습니다: "+ex.Message);}finally{busy=false;}
  }
  private void UpdateStatus(){status.Text=(auto?"자동 캡처 중":"직접 스크롤 중")+" · "+document.Width+" × "+document.Height+" px · "+document.Frames+"장 연결 · 완료 / Esc 취소";}
  private void Fail(string text){Notice=text;DialogResult=DialogResult.Cancel;Close();}
  /// <summary>
  /// Composes whatever frames exist and returns OK even when a notice is given; a compose failure
  /// replaces the notice and cancels.
  /// </summary>
  internal void Finish(string notice){
    if(finished)return;finished=true;timer.Stop();Notice=notice;
    if(document!=null){try{Result=document.Compose();DialogResult=DialogResult.OK;}catch(Exception ex){Notice="이미지를 합치지 못했습니다: "+ex.Message;DialogResult=DialogResult.Cancel;}}
    else{Notice=notice??"첫 화면을 준비 중입니다. 다시 시작한 뒤 잠시 기다려 주세요.";DialogResult=DialogResult.Cancel;}
    Close();
  }
  /// <summary>
  /// Only automatic mode moves the pointer, so only then is it restored.
  /// </summary>
  protected override void OnFormClosed(FormClosedEventArgs e){timer.Stop();if(started&&auto)Cursor.Position=oldCursor;base.OnFormClosed(e);}
  protected override void Dispose(bool disposing){if(disposing){timer.Dispose();if(document!=null)document.Dispose();}base.Dispose(disposing);}
}
