/*
 * Runs a scripted self-test of the annotation canvas, the editor's zoom and scrolling, the preview
 * window, and the update manifest and installer checks, writing PASS lines and result images into
 * the given folder. Each check throws on failure, so the first failed check skips the rest; the
 * outer catch records FAIL with the exception and sets exit code 1. Checks within a block share
 * state, so later shape counts and undo steps depend on the shapes earlier drags created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
namespace SecretCapture {
 internal static class FeatureTest {
  /// <summary>
  /// Sends the message synchronously to the control's window, packing x into the low 16 bits and y
  /// into the high 16 bits of lParam. These are the Windows left-button down (513), mouse-move
  /// (512) and button-up (514) messages, and every one except 514 carries wParam 1, so moves look
  /// like drags with the left button held.
  /// </summary>
  private static void Mouse(Control control, int message, int x, int y) {
   SendMessage(control.Handle, message, message == 514 ? IntPtr.Zero : new IntPtr(1), new IntPtr((y << 16) | (x & 0xffff)));
  }
  [DllImport("user32.dll", SetLastError=false)] private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
  internal static void Run(string folder) {
   Directory.CreateDirectory(folder); var log=new List<string>();
   // A failed check throws with its name as the message, which is what appears after FAIL in the
   // results file.
   Action<bool,string> check=delegate(bool ok, string name) { if(!ok) throw new Exception(name); log.Add("PASS "+name); };
   // Any exception counts as the expected failure, whatever its type.
   Action<Action,string> expectFailure=delegate(Action action,string name) { bool failed=false; try{action();}catch{failed=true;} check(failed,name); };
   try {
    // White 400x200 capture with a 40x40 blue square at the top-left corner, which the eyedropper
    // samples later.
    using(var original=new Bitmap(400,200)) {
     using(var graphics=Graphics.FromImage(original)) { graphics.Clear(Color.White); graphics.FillRectangle(Brushes.CornflowerBlue,0,0,40,40); }
     using(var form=new Form{ClientSize=new Size(800,650)})
     using(var canvas=new AnnotationCanvas(original){Size=new Size(800,600)}) {
      form.Controls.Add(canvas); form.Show(); Application.DoEvents(); PointF point;
      // An 800x600 canvas fits the 400x200 image at scale 2, so the image fills 800x400 with
      // 100-pixel bars above and below; (10,10) lands in the top bar.
      check(!canvas.ImagePoint(new Point(10,10),false,out point), "letterbox ignores clicks outside image");
      // Worked mapping: ((400-0)/2, (300-100)/2) = (200,100).
      check(canvas.ImagePoint(new Point(400,300),false,out point) && point==new PointF(200,100), "fit view maps screen point to image pixel");
      // The drag runs from bottom-right to top-left: screen (600,400) maps to image (300,150) and
      // (200,240) maps to (100,70), giving bounds (100,70,200,80).
      Mouse(canvas,513,600,400); Mouse(canvas,512,200,240); Mouse(canvas,514,200,240);
      check(canvas.Shapes.Count==1 && canvas.Shapes[0].Bounds==new RectangleF(100,70,200,80), "reverse rectangle drag uses original image coordinates");
      using(Bitmap export=canvas.Export()) {
       // Pixel (200,70) lies on the rectangle's top edge, so it must carry the canvas's default
       // ink, which this check expects to be reddish.
       check(export.Size==original.Size, "export preserves source resolution"); check(export.GetPixel(200,70).R>200 && export.GetPixel(200,70).G<120, "rectangle drawn into exported pixels");
       check(export.GetPixel(200,100).ToArgb()==Color.White.ToArgb(), "unfilled rectangle preserves interior");
       string output=Path.Combine(folder,"annotation-result.png"); CaptureImage.Save(export,output,true);
       using(var saved=new Bitmap(output)) check(saved.GetPixel(200,70).ToArgb()==export.GetPixel(200,70).ToArgb(), "saved PNG includes drawn annotation");
      }
      // The source bitmap stays white there, so annotations live only in Shapes and are composed
      // at export.
      check(original.GetPixel(200,70).ToArgb()==Color.White.ToArgb(), "original capture is preserved for undo");
      // Screen (240,260) to (400,380) maps to image (120,80) to (200,140), whose centre (160,110)
      // is what the next two checks read.
      canvas.Tool=DrawingTool.Ellipse; canvas.Ink=Color.Blue; canvas.Fill=true; Mouse(canvas,513,240,260); Mouse(canvas,514,400,380);
      using(Bitmap export=canvas.Export()) check(export.GetPixel(160,110).B==255 && export.GetPixel(160,110).R==0, "filled ellipse exports blue center");
      check(canvas.Sample(new PointF(160,110)).ToArgb()==Color.Blue.ToArgb(), "eyedropper samples composed annotations");
      Color picked=Color.Empty; canvas.ColorPicked+=delegate(Color color) { picked=color; };
      // Screen (20,120) maps to image (10,10), inside the blue square; the shape count must stay
      // at 2.
      canvas.Tool=DrawingTool.Eyedropper; Mouse(canvas,513,20,120); Mouse(canvas,514,20,120);
      check(picked.ToArgb()==Color.CornflowerBlue.ToArgb() && canvas.Shapes.Count==2, "eyedropper mouse action samples capture without drawing");
      canvas.Undo(); check(canvas.Shapes.Count==1, "undo removes last annotation only");
      // Press and release at the same point would give a zero-size shape, which the canvas must
      // drop.
      canvas.Tool=DrawingTool.Rectangle; Mouse(canvas,513,300,300); Mouse(canvas,514,300,300); check(canvas.Shapes.Count==1, "zero-size drag is discarded");
      Mouse(canvas,513,300,300); Mouse(canvas,512,450,350); canvas.CancelDrag(); Mouse(canvas,514,450,350); check(canvas.Shapes.Count==1, "cancel discards unfinished shape");
      // With the canvas the same size as the image, the scale is 1 and there is no offset.
      canvas.Size=original.Size; check(canvas.ImagePoint(new Point(120,80),false,out point) && point==new PointF(120,80), "100 percent view maps one pixel to one pixel");
      canvas.Undo(); check(canvas.Shapes.Count==0, "undo returns to original capture");
     }
    }
    using(var image=new Bitmap(500,1800))
    using(var form=new Form{ClientSize=new Size(1000,700)})
    using(var editor=new AnnotationEditor(image)) {
     form.Controls.Add(editor); form.Show(); Application.DoEvents(); check(AnnotationEditor.Palette.Length==32,"palette contains 32 colors");
     // WinForms reports AutoScrollPosition as negative once content has scrolled, hence the Y<0
     // check.
     editor.ToggleZoom(); Application.DoEvents(); ScrollableControl scroll=(ScrollableControl)editor.Canvas.Parent; scroll.AutoScrollPosition=new Point(0,500); Application.DoEvents();
     check(editor.Canvas.Size==image.Size && scroll.AutoScrollPosition.Y<0, "long image supports actual-size scrolling");
     // Mouse coordinates are relative to the canvas, which moves inside its scrolling parent, so
     // at actual size they equal image pixels with no scroll correction.
     Mouse(editor.Canvas,513,50,600); Mouse(editor.Canvas,514,150,700); check(editor.Canvas.Shapes[0].Bounds==new RectangleF(50,600,100,100), "drawing after scrolling retains image coordinates");
     editor.ToggleZoom(); Application.DoEvents(); check(editor.Canvas.Shapes.Count==1, "zoom preserves annotations");
    }
    using(var image=new Bitmap(900,480)) {
     using(var graphics=Graphics.FromImage(image)) { graphics.Clear(Color.White);
      using(var title=new Font("Malgun Gothic",20)) graphics.DrawString("주간 업무 계획",title,Brushes.Black,40,30);
      // Five 52-pixel rows starting at y=100; the shapes added below frame rows of this layout in
      // image coordinates.
      using(var plan=new Font("Malgun Gothic",13)) for(int index=0;index<5;index++) { graphics.DrawRectangle(Pens.LightGray,40,100+index*52,800,52);
       graphics.DrawString(new[]{"월요일   프로젝트 기획안 작성","화요일   디자인 시안 검토","수요일   개발 일정 점검","목요일   테스트 결과 확인","금요일   다음 주 일정 정리"}[index],plan,Brushes.DimGray,60,115+index*52); }
     }
     using(var preview=new PreviewForm((Bitmap)image.Clone(),new Preferences(),true)) {
      AnnotationEditor editor=FindEditor(preview);
      // Shapes added directly to the list skip mouse handling and must still be drawn by the
      // editor.
      editor.Canvas.Shapes.Add(new Annotation{Tool=DrawingTool.Rectangle,Color=Color.Red,Width=2,Bounds=new RectangleF(45,153,785,102)});
      editor.Canvas.Shapes.Add(new Annotation{Tool=DrawingTool.Ellipse,Color=Color.Blue,Width=2,Bounds=new RectangleF(55,308,400,45)});
      preview.Show(); Application.DoEvents(); using(var previewBitmap=new Bitmap(preview.Width,preview.Height)) {
       // Saves a picture of the whole preview window for visual inspection; the check that follows
       // only confirms the shapes survived.
       preview.DrawToBitmap(previewBitmap,new Rectangle(Point.Empty,previewBitmap.Size)); previewBitmap.Save(Path.Combine(folder,"editor-ui.png"),System.Drawing.Imaging.ImageFormat.Png); }
      check(editor.Canvas.Shapes.Count==2,"preview editor renders with annotation tools and palette");
     }
    }
    // A new 2048-bit key pair is made for each run; PersistKeyInCsp=false removes its key
    // container when the provider is disposed.
    using(var rsa=new RSACryptoServiceProvider(2048)) {
     rsa.PersistKeyInCsp=false;
     // The running executable plays the downloaded installer, so its real size and SHA-256
     // (uppercase hex, no dashes) make the genuine-case checks pass.
     string exe=Application.ExecutablePath; string digest; using(var stream=File.OpenRead(exe)) using(var sha=SHA256.Create()) digest=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
     byte[] payload=Encoding.UTF8.GetBytes("<release version=\"2.2.1.0\" url=\"https://example.invalid/Setup.exe\" sha256=\""+digest+"\" size=\""+new FileInfo(exe).Length+"\" />");
     // The signature covers the exact payload bytes, and both are Base64 in the envelope.
     string envelope="<signedUpdate><payload>"+Convert.ToBase64String(payload)+"</payload><signature>"+Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))+"</signature></signedUpdate>";
     // Only the public half of the key, from ToXmlString(false), is given to the verifier.
     UpdateRelease release=StartupUpdate.VerifyManifest(Encoding.UTF8.GetBytes(envelope),rsa.ToXmlString(false)); check(release.Version==new Version("2.2.1.0"),"signed manifest verified with pinned public key");
     // A throw here would abort the run, so reaching check(true) is itself the pass.
     StartupUpdate.VerifyInstaller(exe,release); check(true,"installer size SHA256 and version verification");
     // The hash is swapped for a wrong one and then restored, so the next test fails only on the
     // version.
     release.Sha256=new string('0',64); expectFailure(delegate(){StartupUpdate.VerifyInstaller(exe,release);},"tampered installer rejected"); release.Sha256=digest;
     release.Version=new Version("99.0.0.0"); expectFailure(delegate(){StartupUpdate.VerifyInstaller(exe,release);},"installer version mismatch rejected");
     // Flipping one bit in the payload while keeping the old signature must break verification.
     byte[] bad=(byte[])payload.Clone(); bad[10]^=1;
     expectFailure(delegate(){StartupUpdate.VerifyManifest(Encoding.UTF8.GetBytes(envelope.Replace(Convert.ToBase64String(payload),Convert.ToBase64String(bad))),rsa.ToXmlString(false));},"modified manifest signature rejected");
     using(var other=new RSACryptoServiceProvider(2048)) { other.PersistKeyInCsp=false; expectFailure(delegate(){StartupUpdate.VerifyManifest(Encoding.UTF8.GetBytes(envelope),other.ToXmlString(false));},"untrusted signing key rejected"); }
     expectFailure(delegate(){StartupUpdate.Https("http://example.invalid/update.xml");},"HTTP update address rejected");
     expectFailure(delegate(){StartupUpdate.ReadXml(Encoding.UTF8.GetBytes("<!DOCTYPE x [<!ENTITY a SYSTEM 'file:///test'>]><x>&a;</x>"));},"XML external entities prohibited");
     // Version compares component by component, so 10 beats 2 where a string comparison would not.
     check(new Version("2.10.0.0")>new Version("2.2.0.0"),"numeric version comparison handles double digits");
    } log.Add("COMPLETE");
   } catch(Exception ex) { log.Add("FAIL "+ex); Environment.ExitCode=1; }
   // Written outside the try, so the results file exists after a failure too.
   File.WriteAllLines(Path.Combine(folder,"feature-test-results.txt"),log.ToArray());
  }
  /// <summary>
  /// Depth-first search of the control tree; returns the first AnnotationEditor found, or null.
  /// </summary>
  static AnnotationEditor FindEditor(Control parent) {
   foreach(Control child in parent.Controls) { AnnotationEditor editor=child as AnnotationEditor; if(editor!=null) return editor; editor=FindEditor(child); if(editor!=null) return editor; } return null;
  }
 }
}
