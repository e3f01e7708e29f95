/*
 * Starts the tray application. Test switches each run one harness and return. Otherwise a named
 * mutex allows one instance per session, the startup update step may end the launch, and the
 * capture context runs the message loop until exit.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;
using System.Threading;
namespace SecretCapture {
 internal static class Program{
  [STAThread]static void Main(string[] args){if(args.Length>0&&(args[0]=="--self-test"||args[0]=="--precision-test"))Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   if(args.Length==2&&args[0]=="--feature-test"){FeatureTest.Run(args[1]);return;}
   if(args.Length==2&&args[0]=="--scroll-test"){ScrollTest.Run(args[1]);return;}
   if(args.Length==2&&args[0]=="--self-test"){SelfTest.Run(args[1]);return;}
   if(args.Length==2&&args[0]=="--precision-test"){SelfTest.RunPrecision(args[1]);return;}
   // The using block holds the mutex for the whole message loop. A second launch sees created as
   // false, shows the notice and returns.
   bool created;using(var mutex=new Mutex(true,Product.MutexName,out created)){if(!created){MessageBox.Show("이미 실행 중입니다. 작업표시줄 오른쪽 트레이 아이콘에서 설정을 열어 주세요.",Product.Name,MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
    // Returning true from StartupUpdate.Run ends this launch before any tray context is created.
    if(!args.Contains("--skip-update-once")&&StartupUpdate.Run(args.Contains("--background")))return;
    Application.ThreadException+=(sender,e)=>MessageBox.Show("작업을 완료하지 못했습니다. 다시 시도해 주세요.\n\n"+e.Exception.Message,Product.Name,MessageBoxButtons.OK,MessageBoxIcon.Error);using(var context=new CaptureContext(args.Contains("--background")))Application.Run(context);}
  }
 }
}
