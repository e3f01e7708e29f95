/*
 * Declares the drawing tool modes and the user32 and dwmapi entry points used for global hotkeys,
 * foreground activation, compositor flushing and icon release.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SecretCapture {
internal enum DrawingTool { View, Rectangle, Ellipse, Eyedropper }
internal static class Native {
	/// <summary>
	/// SetLastError keeps the Win32 error code, readable through Marshal.GetLastWin32Error after a
	/// failed registration or unregistration.
	/// </summary>
	[DllImport("user32.dll", SetLastError=true)]
	internal static extern bool RegisterHotKey(System.IntPtr hWnd, int id, uint modifiers, uint key);
	[DllImport("user32.dll", SetLastError=true)]
	internal static extern bool UnregisterHotKey(System.IntPtr hWnd, int id);
	[DllImport("user32.dll")]
	internal static extern bool SetForegroundWindow(System.IntPtr hWnd);
	[DllImport("dwmapi.dll")]
	internal static extern int DwmFlush();
	[DllImport("user32.dll")]
	internal static extern bool DestroyIcon(System.IntPtr handle);
}
}
