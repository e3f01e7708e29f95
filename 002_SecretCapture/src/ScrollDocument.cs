/*
 * Builds one tall image from successive screenshots of a scrolling region. The first frame is kept
 * whole; each later frame adds only the rows that TryShift finds newly scrolled in at its bottom,
 * and Compose stacks the strips top to bottom. Height, total pixels and frame count are capped,
 * and Dispose frees the strips but not the composed bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace SecretCapture {
 internal sealed class ScrollDocument : IDisposable {
  internal const int MaxHeight=30000; internal const long MaxPixels=40000000;
  private readonly List<Bitmap> strips=new List<Bitmap>(); private ScrollPixels previous;
  internal int Width { get; private set; } internal int Height { get; private set; } internal int Frames { get; private set; }
  internal ScrollDocument(Bitmap first) { Width=first.Width; Height=first.Height;
   if((long)Width*Height>MaxPixels || Height>MaxHeight) throw new InvalidOperationException("선택 영역이 너무 큽니다.");
   previous=new ScrollPixels(first); strips.Add((Bitmap)first.Clone()); Frames=1;
  }
  internal bool Same(ScrollPixels next) { return previous.Same(next); }
  internal bool Append(Bitmap next,out string error) {
   // An unchanged screen returns false with a null error, meaning nothing new yet rather than a
   // failure.
   ScrollPixels nextPixels=new ScrollPixels(next); error=null; if(previous.Same(nextPixels)) return false;
   int shift; if(!previous.TryShift(nextPixels,out shift)) { error="화면을 정확히 연결할 수 없어 여기까지 캡처했습니다. 고정 메뉴와 스크롤 막대를 제외하고 다시 선택하거나, 직접 스크롤 모드에서 천천히 내려 주세요."; return false; }
   if(Height+shift>MaxHeight || (long)Width*(Height+shift)>MaxPixels || Frames>=150) { error="긴 이미지의 최대 크기에 도달해 여기까지 캡처했습니다."; return false; }
   // With 600-row frames and a shift of 120, rows 480 to 599 are appended and Height grows by 120;
   // the next frame is then compared with this newest one.
   strips.Add(next.Clone(new Rectangle(0,next.Height-shift,Width,shift),PixelFormat.Format24bppRgb)); Height+=shift; previous=nextPixels; Frames++; return true;
  }
  internal Bitmap Compose() {
   Bitmap output=new Bitmap(Width,Height,PixelFormat.Format24bppRgb);
   // If drawing fails, the partly built output is disposed before the exception propagates.
   try { using(Graphics graphics=Graphics.FromImage(output)) { int y=0; foreach(Bitmap strip in strips) { graphics.DrawImageUnscaled(strip,0,y); y+=strip.Height; } }
    return output; } catch { output.Dispose(); throw; }
  }
  public void Dispose() { foreach(Bitmap strip in strips) strip.Dispose(); strips.Clear(); }
 }
}
