/*
 * Win32 interop for scroll capture: locating windows and their screen bounds, reading live key
 * state, and injecting synthetic mouse input through SendInput. Input and MouseInput mirror the
 * native INPUT layout for mouse events, so the marshalled size passed to SendInput must match what
 * the system expects.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SecretCapture {
 internal static class ScrollNative {
  [StructLayout(LayoutKind.Sequential)] internal struct Rect { internal int Left,Top,Right,Bottom; }
  [StructLayout(LayoutKind.Sequential)] private struct MouseInput { internal int X,Y; internal uint Data,Flags,Time; internal UIntPtr Extra; }
  [StructLayout(LayoutKind.Sequential)] private struct Input { internal uint Type; internal MouseInput Mouse; }
  [DllImport("user32.dll")] internal static extern IntPtr WindowFromPoint(System.Drawing.Point point);
  [DllImport("user32.dll")] internal static extern IntPtr GetAncestor(IntPtr window,uint flags);
  [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr window,out Rect rect);
  [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr window);
  [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr window,int command);
  [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll",SetLastError=true)] private static extern uint SendInput(uint count,Input[] input,int size);
  internal static bool Wheel(int delta) {
   // Type 0 marks mouse input, and flag 0x0800 is the wheel event; the signed delta travels in
   // Data as raw unsigned bits, with negative values scrolling down.
   Input wheel=new Input{Type=0,Mouse=new MouseInput{Data=unchecked((uint)delta),Flags=0x0800}};
   return SendInput(1,new[]{wheel},Marshal.SizeOf(typeof(Input)))==1;
  }
  internal static bool TestClick() {
   // Left-button down (0x0002) then up (0x0004) at the current cursor position; true only if the
   // system accepted both events.
   Input[] clicks=new[]{new Input{Mouse=new MouseInput{Flags=0x0002}},new Input{Mouse=new MouseInput{Flags=0x0004}}};
   return SendInput(2,clicks,Marshal.SizeOf(typeof(Input)))==2;
  }
  /// <summary>
  /// The high bit of GetAsyncKeyState is set while the key is physically down.
  /// </summary>
  internal static bool Down(Keys key) { return (GetAsyncKeyState((int)key)&0x8000)!=0; }
  /// <summary>
  /// Returns Rectangle.Empty when GetWindowRect fails, for example when the window no longer
  /// exists.
  /// </summary>
  internal static Rectangle Bounds(IntPtr window) { Rect rect; return GetWindowRect(window,out rect)?Rectangle.FromLTRB(rect.Left,rect.Top,rect.Right,rect.Bottom):Rectangle.Empty; }
 }
}
