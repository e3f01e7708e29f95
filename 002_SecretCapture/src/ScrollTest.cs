/*
 * Runs the checks in order, recording a PASS line for each and stopping at the first failure, then
 * writes the log to scroll-test-results.txt in the given folder. Offline checks stitch crops of a
 * generated page through ScrollDocument and compare them pixel by pixel with ScrollPixels. Live
 * checks show a ScrollFixture that scrolls its own bitmap on wheel messages. Timers then drive a
 * ScrollCaptureForm over its viewport while messages are pumped until the session disposes itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace SecretCapture {
static class ScrollTest {
	/// <summary>
	/// Throwing lets Run's catch record the failed text as FAIL and skip every later check.
	/// </summary>
	static void Check(bool valid, string text, List<string> log) { if (!valid) throw new Exception(text); log.Add("PASS " + text); }

/// <summary>
/// Shows a 360-row window onto a 1100-row page, so captured frames can be compared exactly with
/// PageImage.
/// </summary>
sealed class ScrollFixture : Form {
	/// <summary>
	/// Top page row shown in View, kept between 0 and 740 (1100 − 360).
	/// </summary>
	int offset;
	/// <summary>
	/// Counts every wheel message, whatever its size, as proof that input reached this window.
	/// </summary>
	internal int Wheels;
	internal readonly Bitmap PageImage = Page(420, 1100);
	internal readonly Rectangle View = new Rectangle(30, 180, 420, 360);
	internal ScrollFixture() {
		StartPosition = FormStartPosition.Manual; Location = new Point(100, 70); ClientSize = new Size(650, 600);
		DoubleBuffered = true; Text = "Secret Capture isolated scroll test";
	}
	protected override void WndProc(ref Message m) {
		if (m.Msg == 522) {
			// 522 is WM_MOUSEWHEEL; the signed high word of WParam is the delta, negative when
			// scrolling down.
			int delta = (short)(((long)m.WParam >> 16) & 0xffff);
			// Subtracting a negative delta moves down: from 0, a −120 notch gives 120, and with
			// 120-unit notches seven reach the 740 clamp, which is why the live test demands at
			// least seven.
			offset = Math.Max(0, Math.Min(PageImage.Height - View.Height, offset - delta));
			// Returning skips default wheel handling; only the viewport is repainted.
			Wheels++; Invalidate(View); return;
		}
		base.WndProc(ref m);
	}
	protected override void OnPaint(PaintEventArgs e) {
		// Copies the View-sized band at offset unscaled, so screen pixels equal page pixels.
		base.OnPaint(e); e.Graphics.DrawImage(PageImage, View, new Rectangle(0, offset, View.Width, View.Height), GraphicsUnit.Pixel);
	}
	protected override void Dispose(bool disposing) { if (disposing) PageImage.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Puts a coloured bar and numbered text every 25 rows. The fixed seed gives identical rows for
/// equal widths, and the varied rows give each scroll position distinct content.
/// </summary>
internal static Bitmap Page(int width, int height) {
	Bitmap page = new Bitmap(width, height, PixelFormat.Format24bppRgb);
	Random random = new Random(8181);
	using (Graphics g = Graphics.FromImage(page)) {
		g.Clear(Color.White);
		using (Font f = new Font("Arial", 13)) for (int y = 0; y < height; y += 25) using (Brush b = new SolidBrush(Color.FromArgb(random.Next(40, 160), random.Next(30, 140), random.Next(30, 140)))) {
			g.FillRectangle(b, 8, y, random.Next(40, width - 40), 4);
			g.DrawString("Secret Capture scroll row " + y + " / " + random.Next(10000), f, b, 18, y + 5);
		}
	}
	return page;
}

internal static void Run(string folder) {
	// The cursor position is restored in finally, which also writes the log even after a failure.
	Directory.CreateDirectory(folder); List<string> log = new List<string>(); Point originalCursor = Cursor.Position;
	try {
		using (Bitmap page = Page(420, 1600)) {
			using (Bitmap first = CaptureImage.Crop(page, new Rectangle(0, 0, 420, 360)))
			using (ScrollDocument doc = new ScrollDocument(first)) {
				// Steps of 93 to 180 rows all stay under the 360-row frame, so each frame overlaps
				// the previous one; 1240 + 360 ends exactly at row 1600.
				int[] tops = new[] { 93, 211, 330, 487, 620, 800, 970, 1150, 1240 };
				foreach (int top in tops) using (Bitmap part = CaptureImage.Crop(page, new Rectangle(0, top, 420, 360))) { string reason; Check(doc.Append(part, out reason) && reason == null, "stitch offset " + top, log); }
				using (Bitmap merged = doc.Compose()) {
					// The final 90-row step adds only its new rows.
					Check(merged.Height == 1600, "merged height includes final partial scroll", log);
					ScrollPixels expected = new ScrollPixels(page), actual = new ScrollPixels(merged);
					Check(expected.Identical(actual), "stitched image matches every original pixel", log);
					merged.Save(Path.Combine(folder, "scroll-stitched.png"), ImageFormat.Png);
				}
				// Re-appending the bottom frame must add nothing, yet leave reason null: no change
				// rather than an error.
				using (Bitmap duplicate = CaptureImage.Crop(page, new Rectangle(0, 1240, 420, 360))) { string reason; Check(!doc.Append(duplicate, out reason) && reason == null, "unchanged bottom is not duplicated", log); }
				using (Bitmap wrongSize = Page(421, 360)) { string reason; Check(!doc.Append(wrongSize, out reason) && reason != null, "reject changed viewport size", log); }
			}
			using (Bitmap first = CaptureImage.Crop(page, new Rectangle(0, 0, 420, 360)))
			using (Bitmap jump = CaptureImage.Crop(page, new Rectangle(0, 700, 420, 360)))
			using (ScrollDocument document = new ScrollDocument(first)) { string reason; Check(!document.Append(jump, out reason) && reason != null && document.Height == 360, "reject scroll jump without overlap and retain prior image", log); }
		}
		// All-white frames match at every shift, so TryShift must refuse.
		using (Bitmap blank = new Bitmap(420, 360, PixelFormat.Format24bppRgb)) { using (Graphics g = Graphics.FromImage(blank)) g.Clear(Color.White); int ignored; Check(!new ScrollPixels(blank).TryShift(new ScrollPixels(blank), out ignored), "blank regions never produce a guessed offset", log); }
		using (Bitmap stripes = new Bitmap(420, 600, PixelFormat.Format24bppRgb)) {
			// The 7-row black bands repeat every 20 rows, so a 65-row shift aligns equally well at
			// shifts differing by multiples of 20.
			using (Graphics g = Graphics.FromImage(stripes)) { g.Clear(Color.White); for (int y = 0; y < 600; y += 20) g.FillRectangle(Brushes.Black, 0, y, 420, 7); }
			using (Bitmap a = CaptureImage.Crop(stripes, new Rectangle(0, 0, 420, 360))) using (Bitmap b = CaptureImage.Crop(stripes, new Rectangle(0, 65, 420, 360))) {
				int ignored; Check(!new ScrollPixels(a).TryShift(new ScrollPixels(b), out ignored), "ambiguous repeated rows are rejected", log);
			}
		}
		// The monitor spans x from −1920 to 0; the 620 by 120 toolbar must land left of zero and
		// off the selection.
		Rectangle toolbar = ScrollCaptureForm.Place(new Rectangle(-1900, 160, 1100, 700), new Size(620, 120), new Rectangle(-1920, 0, 1920, 1080));
		Check(toolbar.Left < 0 && !toolbar.IntersectsWith(new Rectangle(-1900, 160, 1100, 700)), "toolbar outside capture on negative-origin monitor", log);
		// A selection filling the monitor leaves no outside room, so Place must throw rather than
		// cover the capture.
		bool rejected = false; try { ScrollCaptureForm.Place(new Rectangle(0, 0, 1920, 1080), new Size(620, 120), new Rectangle(0, 0, 1920, 1080)); } catch (InvalidOperationException) { rejected = true; }
		Check(rejected, "reject toolbar contamination for full-screen selection", log);
		using (Bitmap huge = new Bitmap(120, 30001)) {
			bool valid = false; try { using (ScrollDocument doc = new ScrollDocument(huge)) {} } catch (InvalidOperationException) { valid = true; } Check(valid, "reject image above resource limit", log);
		}
		using (CaptureCursor cursor = new CaptureCursor()) {
			using (Bitmap light = new Bitmap(180, 90)) {
				// The cursor is drawn once on the white half and once on the black half, and the
				// saved image shows both.
				using (Graphics g = Graphics.FromImage(light)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 90, 0, 90, 90); cursor.Cursor.Draw(g, new Rectangle(20, 20, 48, 48)); cursor.Cursor.Draw(g, new Rectangle(110, 20, 48, 48)); }
				light.Save(Path.Combine(folder, "cursor-contrast.png"), ImageFormat.Png);
				Check(cursor.Cursor.HotSpot == new Point(cursor.Cursor.Size.Width / 2, cursor.Cursor.Size.Height / 2), "high contrast cursor preserves center hotspot", log);
			}
		}
		using (HotkeyWindow s = new HotkeyWindow())
		using (HotkeyWindow d = new HotkeyWindow(Keys.D)) {
			Check(s.Register() && d.Register(), "S and D global shortcuts register independently", log);
			// While d still holds D, a second D registration must fail with
			// ERROR_HOTKEY_ALREADY_REGISTERED (1409).
			using (HotkeyWindow collision = new HotkeyWindow(Keys.D)) Check(!collision.Register() && collision.Error == 1409, "D shortcut collision detected", log);
		}
		TestLive(folder, log);
		TestManual(folder, log);
		TestInterrupted(log);
		log.Add("COMPLETE");
	} catch (Exception ex) { log.Add("FAIL " + ex); Environment.ExitCode = 1; }
	finally { Cursor.Position = originalCursor; File.WriteAllLines(Path.Combine(folder, "scroll-test-results.txt"), log.ToArray()); }
}

static void TestLive(string folder, List<string> log) {
	using (ScrollFixture fixture = new ScrollFixture()) {
		// Client point (15, 80) lies left of and above View, so the click activates the fixture
		// without touching the viewport.
		fixture.Show(); ScrollNative.ShowWindow(fixture.Handle, 9); fixture.Activate(); Application.DoEvents(); Cursor.Position = fixture.PointToScreen(new Point(15, 80)); ScrollNative.TestClick(); Application.DoEvents(); Native.SetForegroundWindow(fixture.Handle);
		Rectangle toolbarBounds = fixture.RectangleToScreen(fixture.View);
		using (ScrollCaptureForm session = new ScrollCaptureForm(toolbarBounds, fixture.Handle)) {
			using (Timer start = new Timer { Interval = 350 })
			using (Timer timeout = new Timer { Interval = 25000 }) {
				start.Tick += delegate { start.Stop(); session.StartCapture(true); };
				// A timeout finishes with a notice, which the notice check below then reports as a
				// failure.
				timeout.Tick += delegate { timeout.Stop(); session.Finish("TEST TIMEOUT"); };
				start.Start(); timeout.Start(); session.Show();
				using (Bitmap toolbar = new Bitmap(session.Width, session.Height)) { session.DrawToBitmap(toolbar, new Rectangle(Point.Empty, toolbar.Size)); toolbar.Save(Path.Combine(folder, "scroll-toolbar.png"), ImageFormat.Png); }
				// The loop pumps timers and the session, and ends only once the session has
				// disposed itself.
				while (!session.IsDisposed) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
				start.Stop(); timeout.Stop();
				using (Bitmap image = session.Result) {
					log.Add("LIVE size=" + (image == null ? "null" : image.Size.ToString()) + " wheels=" + fixture.Wheels + " target=" + fixture.Handle + " bounds=" + toolbarBounds);
					// The viewport is saved for diagnosis before the next check throws.
					if (session.Notice != null) using (Bitmap viewport = CaptureImage.Desktop(toolbarBounds)) viewport.Save(Path.Combine(folder, "scroll-failure-viewport.png"), ImageFormat.Png);
					Check(session.Notice == null, "live scroll session finishes without warning: " + session.Notice, log);
					Check(image != null && image.Height == fixture.PageImage.Height, "real desktop capture reaches bottom", log);
					Check(fixture.Wheels >= 7, "native wheel input reaches target window", log);
					Check(new ScrollPixels(fixture.PageImage).Identical(new ScrollPixels(image)), "live captured stitching matches every fixture pixel", log);
					image.Save(Path.Combine(folder, "scroll-live.png"), ImageFormat.Png);
				}
			}
		}
	}
}

static void TestManual(string folder, List<string> log) {
	using (ScrollFixture fixture = new ScrollFixture()) {
		fixture.Show(); ScrollNative.ShowWindow(fixture.Handle, 9); fixture.Activate(); Application.DoEvents(); Cursor.Position = fixture.PointToScreen(new Point(15, 80)); ScrollNative.TestClick(); Application.DoEvents();
		using (ScrollCaptureForm session = new ScrollCaptureForm(fixture.RectangleToScreen(fixture.View), fixture.Handle)) {
			using (Timer driver = new Timer { Interval = 1300 }) {
				int ticks = 0;
				driver.Tick += delegate {
					ticks++;
					// Ticks 2 to 9 send one −120 notch each inside View, eight notches or 960
					// rows, past the 740 limit; tick 10 finishes with no notice.
					if (ticks == 1) session.StartCapture(false);
					else if (ticks < 10) { Cursor.Position = fixture.PointToScreen(new Point(120, 280)); ScrollNative.Wheel(-120); }
					else { driver.Stop(); session.Finish(null); }
				};
				session.Show(); driver.Start();
				while (!session.IsDisposed) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
				driver.Stop();
				using (Bitmap image = session.Result) {
					log.Add("MANUAL size=" + (image == null ? "null" : image.Size.ToString()) + " wheels=" + fixture.Wheels + " notice=" + session.Notice);
					Check(session.Notice == null && image != null && image.Height == 1100, "manual scrolling and Finish produce full image", log);
					Check(new ScrollPixels(fixture.PageImage).Identical(new ScrollPixels(image)), "manual scrolling preserves every original pixel", log);
					image.Save(Path.Combine(folder, "scroll-manual.png"), ImageFormat.Png);
				}
			}
		}
	}
}

static void TestInterrupted(List<string> log) {
	using (ScrollFixture fixture = new ScrollFixture()) {
		fixture.Show(); ScrollNative.ShowWindow(fixture.Handle, 9); fixture.Activate(); Application.DoEvents(); Cursor.Position = fixture.PointToScreen(new Point(15, 80)); ScrollNative.TestClick(); Application.DoEvents();
		using (ScrollCaptureForm session = new ScrollCaptureForm(fixture.RectangleToScreen(fixture.View), fixture.Handle)) {
			// Closing before StartCapture must leave no result.
			session.Show(); Application.DoEvents(); session.Close(); Check(session.Result == null, "cancel before starting produces no image", log);
		}
		using (ScrollCaptureForm session = new ScrollCaptureForm(fixture.RectangleToScreen(fixture.View), fixture.Handle)) {
			using (Timer driver = new Timer { Interval = 1600 }) {
				int ticks = 0;
				driver.Tick += delegate {
					ticks++;
					// Tick 2 moves the window 20 pixels after the first frame. The check rejects
					// the tick-3 timeout text, so it passes only if the session stops on its own
					// with a notice and keeps just the first 360-row frame.
					if (ticks == 1) session.StartCapture(false);
					else if (ticks == 2) { fixture.Left += 20; } // Deliberately move the target after the first capture.
					else { driver.Stop(); session.Finish("TEST TIMEOUT"); }
				};
				session.Show(); driver.Start();
				while (!session.IsDisposed) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
				driver.Stop();
				using (Bitmap image = session.Result) Check(image != null && image.Height == 360 && session.Notice != null && session.Notice != "TEST TIMEOUT", "moving target stops and preserves prior captured image", log);
			}
		}
	}
}
}
}
