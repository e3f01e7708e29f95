using System;
using System.Runtime.InteropServices;
namespace SecretCapture{internal static class Native{[DllImport("user32.dll",SetLastError=true)]internal static extern bool RegisterHotKey(IntPtr hWnd,int id,uint modifiers,uint key);[DllImport("user32.dll",SetLastError=true)]internal static extern bool UnregisterHotKey(IntPtr hWnd,int id);[DllImport("user32.dll")]internal static extern bool SetForegroundWindow(IntPtr hWnd);[DllImport("dwmapi.dll")]internal static extern int DwmFlush();[DllImport("user32.dll")]internal static extern bool DestroyIcon(IntPtr handle);}}
