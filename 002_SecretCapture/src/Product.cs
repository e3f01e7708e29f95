/*
 * Holds the app's fixed identity values, its per-user install and settings folders, and the
 * Run-key autostart switch. It also has a few shared styling helpers that give forms, buttons and
 * labels one look. Settings and autostart live in the current user's profile and registry hive, so
 * changing them needs no elevated rights.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
namespace SecretCapture {
 internal static class Product {
  internal const string Name="시크릿 캡쳐 v2.2.1", Version="2.2.1.0", MutexName=@"Local\SecretCapture.v1";
  internal const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";
  internal const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SecretCapture";
  internal static string InstallDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","SecretCapture");
  internal static string SettingsDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SecretCapture");
  internal static string ExePath=>Path.Combine(InstallDirectory,"SecretCapture.exe");
  /// <summary>
  /// Autostart counts as on whenever the Run key holds a SecretCapture value, whatever its text. A
  /// missing key reads as off.
  /// </summary>
  internal static bool AutoStart{get{using(var k=Registry.CurrentUser.OpenSubKey(RunKey))return k!=null&&k.GetValue("SecretCapture")!=null;}}
  /// <summary>
  /// Enabling quotes the executable path so spaces in it survive, and adds --background. Disabling
  /// passes false so that deleting an absent value does not throw.
  /// </summary>
  internal static void SetAutoStart(bool enabled,string exe){using(var k=Registry.CurrentUser.CreateSubKey(RunKey)){if(enabled)k.SetValue("SecretCapture","\""+exe+"\" --background");else k.DeleteValue("SecretCapture",false);}}
 }
 internal static class Theme{
  internal static readonly Color Accent=Color.FromArgb(38,104,231),Ink=Color.FromArgb(29,40,57),Muted=Color.FromArgb(91,106,128);
  internal static void Apply(Form form){form.SuspendLayout();form.Text=Product.Name;form.Font=new Font("Malgun Gothic",10F);form.BackColor=Color.FromArgb(247,249,252);form.ForeColor=Ink;form.AutoScaleMode=AutoScaleMode.Dpi;form.AutoScaleDimensions=new SizeF(96F,96F);form.StartPosition=FormStartPosition.CenterScreen;form.Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}
  /// <summary>
  /// Primary buttons get the accent fill with white text. Others are white with a grey border and
  /// ink text.
  /// </summary>
  internal static Button Button(string text,bool primary){var b=new Button{Text=text,Height=40,Width=120,Margin=new Padding(6),FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};b.FlatAppearance.BorderColor=primary?Accent:Color.FromArgb(207,216,229);b.BackColor=primary?Accent:Color.White;b.ForeColor=primary?Color.White:Ink;return b;}
  internal static Label Label(string text,float size,bool bold)=>new Label{Text=text,AutoSize=true,Font=new Font("Malgun Gothic",size,bold?FontStyle.Bold:FontStyle.Regular),Margin=new Padding(0,0,0,12)};
 }
}
