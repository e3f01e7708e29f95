/*
 * Copies a bitmap into a packed 24-bit byte array and compares two such frames three ways: a
 * sampled near-equality test, an exact test, and a search for how far content scrolled up between
 * consecutive screenshots. Every comparison needs both frames to have the same width and height.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SecretCapture {
 internal sealed class ScrollPixels {
  internal readonly int Width, Height; private readonly byte[] pixels;
  internal ScrollPixels(Bitmap bitmap) {
   Width=bitmap.Width; Height=bitmap.Height; pixels=new byte[Width*Height*3];
   BitmapData data=bitmap.LockBits(new Rectangle(Point.Empty,bitmap.Size),ImageLockMode.ReadOnly,PixelFormat.Format24bppRgb);
   // Rows are copied one at a time because Stride may include padding, while the packed array
   // keeps exactly Width*3 bytes per row.
   try { for(int y=0;y<Height;y++) Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),pixels,y*Width*3,Width*3); }
   finally { bitmap.UnlockBits(data); }
  }
  private int Difference(ScrollPixels other,int x,int y,int otherY) {
   int offset=(y*Width+x)*3, otherOffset=(otherY*Width+x)*3;
   return Math.Abs(pixels[offset]-other.pixels[otherOffset])+Math.Abs(pixels[offset+1]-other.pixels[otherOffset+1])+Math.Abs(pixels[offset+2]-other.pixels[otherOffset+2]);
  }
  internal bool Same(ScrollPixels other) {
   if(other==null || Width!=other.Width || Height!=other.Height) return false;
   long total=0; int samples=0;
   // Samples every fifth row and roughly 110 columns, skipping a 2-pixel border.
   for(int y=2;y<Height-2;y+=5) for(int x=2;x<Width-2;x+=Math.Max(2,Width/110)) { total+=Difference(other,x,y,y); samples++; }
   // The mean per-channel difference must stay below 0.35; for example, 1000 samples totalling 900
   // give 900/3000 = 0.3, which counts as the same screen.
   return samples>0 && total/(double)(samples*3)<0.35;
  }
  internal bool Identical(ScrollPixels other) {
   if(other==null || Width!=other.Width || Height!=other.Height) return false;
   for(int index=0;index<pixels.Length;index++) if(pixels[index]!=other.pixels[index]) return false; return true;
  }
  internal bool TryShift(ScrollPixels next,out int shift) {
   shift=0; if(Width!=next.Width || Height!=next.Height) return false;
   // The largest shift tried keeps at least max(48, Height/4) rows of overlap; for an 800-pixel
   // frame that is 800-200 = 600.
   int limit=Height-Math.Max(48,Height/4), stride=Math.Max(2,Width/85); double best=double.MaxValue, second=double.MaxValue; int bestShift=0; double[] scores=new double[Math.Max(1,limit+1)];
   for(int candidate=1;candidate<=limit;candidate++) {
    long total=0; int sampled=0, agreeing=0; int ignoredTop=Math.Max(5,Height/12);
    // Row y+candidate of this frame is compared with row y of the next, which is where content
    // lands after scrolling up by candidate rows.
    for(int y=ignoredTop;y<Height-candidate-ignoredTop;y+=5) for(int x=4;x<Width-4;x+=stride) {
     int current=((y+candidate)*Width+x)*3, below=current+Width*3;
     int gradient=Math.Abs(pixels[current]-pixels[below])+Math.Abs(pixels[current+1]-pixels[below+1])+Math.Abs(pixels[current+2]-pixels[below+2]);
     // Only pixels that differ strongly from the pixel below are scored, so flat background cannot
     // make a wrong shift look perfect.
     if(gradient<36) continue;
     int diff=Difference(next,x,y+candidate,y); total+=diff; sampled++; if(diff<72) agreeing++;
    }
    // A candidate is scored only with at least 45 samples and 72 percent of them within 72;
    // otherwise it can never win.
    double score=sampled>=45 && agreeing>=sampled*0.72 ? total/(double)(sampled*3) : double.MaxValue; scores[candidate]=score; if(score<best){best=score;bestShift=candidate;}
   }
   if(bestShift==0 || best>14) return false;
   for(int candidate=1;candidate<=limit;candidate++) if(Math.Abs(candidate-bestShift)>5) second=Math.Min(second,scores[candidate]);
   // Rejects ambiguous matches: the best score outside ±5 rows must be at least 0.6 worse, which
   // repeating patterns often fail.
   if(second<best+0.6) return false;
   shift=bestShift; return true;
  }
 }
}
