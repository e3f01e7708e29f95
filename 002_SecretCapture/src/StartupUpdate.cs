/*
 * Checks for a newer release, then downloads and verifies its installer. Prepare downloads a
 * size-capped feed over HTTPS and checks its RSA signature in VerifyManifest, which then parses
 * the signed release description. If that release is newer than the running version, Prepare
 * downloads the installer into a fresh temporary directory and checks its size, SHA-256 hash and
 * file version against the release. UpdateProgressForm runs Prepare on a BackgroundWorker and
 * turns cancellation into a failure. Once the dialog closes, Run reads InstallerPath and Failure
 * and launches the installer with the current process id.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace SecretCapture {
/// <summary>
/// All values come from the signed payload and are range-checked in VerifyManifest before use.
/// </summary>
internal sealed class UpdateRelease {
    internal Version Version;
    internal Uri Download;
    internal string Sha256;
    internal long Size;
}

internal static class StartupUpdate {
    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes.
    /// </summary>
    internal const long MaximumInstallerSize = 64L * 1024 * 1024;

    internal static XmlDocument ReadXml(byte[] data) {
        // DTDs are refused, external resources are never resolved, and input is capped at 131,072
        // characters.
        var settings = new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=128L*1024 };
        var document = new XmlDocument { XmlResolver=null };
        using (var source = new MemoryStream(data))
        using (var reader = XmlReader.Create(source, settings)) document.Load(reader);
        return document;
    }

    internal static Uri Https(string address) {
        Uri uri;
        // Rejects relative or non-HTTPS addresses and any address carrying user info or a
        // fragment.
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("업데이트 주소는 HTTPS 주소여야 합니다.");
        return uri;
    }

    /// <summary>
    /// The envelope root must be signedUpdate, with base64 payload and signature children; the
    /// signature covers the raw payload bytes, so the payload is parsed as XML only after it
    /// verifies.
    /// </summary>
    internal static UpdateRelease VerifyManifest(byte[] envelope, string publicKey) {
        var document = ReadXml(envelope);
        if (document.DocumentElement == null || document.DocumentElement.Name != "signedUpdate") throw new InvalidDataException("업데이트 안내 형식이 올바르지 않습니다.");
        byte[] payload = Convert.FromBase64String(document.DocumentElement["payload"].InnerText);
        byte[] signature = Convert.FromBase64String(document.DocumentElement["signature"].InnerText);
        using (var key = new RSACryptoServiceProvider()) {
            // Keeps the imported public key out of any persisted key container.
            key.PersistKeyInCsp = false; key.FromXmlString(publicKey);
            // Keys under 2048 bits are rejected even when the signature is valid.
            if (key.KeySize < 2048 || !key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException("업데이트 서명을 확인하지 못했습니다.");
        }
        var release = ReadXml(payload).DocumentElement;
        if (release == null || release.Name != "release") throw new InvalidDataException("업데이트 정보가 올바르지 않습니다.");
        var result = new UpdateRelease { Version=new Version(release.GetAttribute("version")), Download=Https(release.GetAttribute("url")), Sha256=release.GetAttribute("sha256"), Size=Int64.Parse(release.GetAttribute("size"), CultureInfo.InvariantCulture) };
        // A SHA-256 digest is 32 bytes, which is 64 hex characters.
        if (result.Size<=0 || result.Size>MaximumInstallerSize || result.Sha256.Length!=64) throw new InvalidDataException("업데이트 파일 크기 또는 해시가 올바르지 않습니다.");
        foreach (char c in result.Sha256) if (!Uri.IsHexDigit(c)) throw new InvalidDataException("업데이트 해시가 올바르지 않습니다.");
        return result;
    }

    internal static void VerifyInstaller(string file, UpdateRelease release) {
        // The cheap size check runs before hashing the whole file.
        if (new FileInfo(file).Length!=release.Size) throw new InvalidDataException("업데이트 파일 크기가 일치하지 않습니다.");
        using (Stream stream=File.OpenRead(file))
        using (SHA256 hasher=SHA256.Create()) {
            // BitConverter yields uppercase pairs such as "AB-CD"; removing the dashes gives
            // "ABCD", compared without regard to case.
            string hash=BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-","");
            if (!String.Equals(hash,release.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("업데이트 파일이 손상되었습니다.");
        }
        var fileVersion=new Version(FileVersionInfo.GetVersionInfo(file).FileVersion);
        // Version equality is per component, so a file version of 2.3 does not equal a release of
        // 2.3.0.0.
        if (fileVersion!=release.Version) throw new InvalidDataException("업데이트 파일 버전이 안내와 일치하지 않습니다.");
    }

    internal static void Download(Uri uri, Stream destination, long limit, CancellationToken cancel, Action<long> progress) {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);
        // Redirects are not followed, so a 3xx response fails the OK status check below; both
        // timeouts are 15 seconds.
        request.AllowAutoRedirect=false; request.Timeout=15000; request.ReadWriteTimeout=15000;
        request.UserAgent="SecretCapture/"+Product.Version;
        // Aborting the request on cancellation unblocks a pending GetResponse or Read.
        using (cancel.Register(request.Abort))
        using (WebResponse rawResponse=request.GetResponse()) {
            var response=(HttpWebResponse)rawResponse;
            // An unknown length (-1) passes this header check, so the loop below enforces the
            // limit byte by byte.
            if (response.StatusCode!=HttpStatusCode.OK || response.ContentLength>limit) throw new InvalidDataException("업데이트 서버 응답이 올바르지 않습니다.");
            using (Stream source=response.GetResponseStream()) {
                var buffer=new byte[32768]; long total=0; int read;
                while ((read=source.Read(buffer,0,buffer.Length))>0) {
                    cancel.ThrowIfCancellationRequested();
                    total+=read; if (total>limit) throw new InvalidDataException("업데이트 파일이 허용 크기를 초과했습니다.");
                    destination.Write(buffer,0,read);
                    // Reports the running total, not the chunk size.
                    if (progress!=null) progress(total);
                }
            }
        }
    }

    internal static string Prepare(CancellationToken cancel, Action<string> progress) {
        // Adds TLS 1.2 to the already enabled protocols rather than replacing them.
        ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
        progress("최신 버전을 확인하고 있습니다…");
        UpdateRelease release;
        using (var memory=new MemoryStream()) {
            // The feed itself is capped at 128 KiB.
            Download(Https(UpdateChannel.FeedUrl),memory,128*1024,cancel,null);
            release=VerifyManifest(memory.ToArray(),UpdateChannel.PublicKey);
        }
        // Returns null when the release is not newer than the running version.
        if (release.Version<=new Version(Product.Version)) return null;
        string directory=Path.Combine(Path.GetTempPath(),"SecretCapture-update-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string installer=Path.Combine(directory,"Setup.exe");
        try {
            // CreateNew in a freshly named directory fails rather than reuse an existing file.
            using (FileStream stream=new FileStream(installer,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                Download(release.Download,stream,release.Size,cancel,bytes=>progress("새 버전 다운로드 중… "+(bytes*100/release.Size)+"%"));
            // Catches a cancellation that arrived after the last read, before verification starts.
            cancel.ThrowIfCancellationRequested();
            progress("업데이트 파일을 검증하고 있습니다…");
            VerifyInstaller(installer,release);
            return installer;
        } catch {
            // The file goes first because Directory.Delete without recursion needs an empty
            // directory; the original exception is then rethrown.
            if (File.Exists(installer)) File.Delete(installer);
            Directory.Delete(directory);
            throw;
        }
    }

    /// <summary>
    /// Returns true only after the installer process has been started.
    /// </summary>
    internal static bool Run(bool background) {
        if (String.IsNullOrEmpty(UpdateChannel.FeedUrl)) return false;
        // Updates run only when this process is the executable at Product.ExePath, comparing full
        // paths case-insensitively.
        if (!String.Equals(Path.GetFullPath(Application.ExecutablePath),Path.GetFullPath(Product.ExePath),StringComparison.OrdinalIgnoreCase)) return false;
        using (var progress=new UpdateProgressForm()) {
            progress.ShowDialog();
            if (progress.Failure!=null) {
                MessageBox.Show("자동 업데이트를 완료하지 못했습니다. 기존 버전을 사용합니다.\n다음 실행 때 다시 확인합니다.\n\n"+progress.Failure.Message, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Cancellation always sets Failure, so a null path here means no newer release.
            if (progress.InstallerPath==null) return false;
            try {
                // Passes "/update", this process id and the background or normal mode.
                var start=new ProcessStartInfo(progress.InstallerPath,"/update "+Process.GetCurrentProcess().Id+" "+(background?"background":"normal"));
                start.UseShellExecute=false; Process.Start(start); return true;
            } catch (Exception error) {
                MessageBox.Show("업데이트 설치를 시작하지 못했습니다. 기존 버전을 사용합니다.\n"+error.Message, Product.Name);
                return false;
            }
        }
    }
}

/// <summary>
/// Blocks closing until the worker finishes, turning a close attempt into a cancellation request.
/// </summary>
internal sealed class UpdateProgressForm : Form {
    internal string InstallerPath; internal Exception Failure;
    private bool finished;
    private readonly CancellationTokenSource cancellation=new CancellationTokenSource();
    internal UpdateProgressForm() {
        Theme.Apply(this); ClientSize=new Size(470,170); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false;
        var status=new Label{Dock=DockStyle.Top,Height=70,Padding=new Padding(20),Text="최신 버전을 확인하고 있습니다…"};
        var bar=new ProgressBar{Dock=DockStyle.Top,Height=12,Style=ProgressBarStyle.Marquee};
        var cancel=Theme.Button("취소 후 계속", false);
        cancel.Width=150; cancel.Dock=DockStyle.Bottom;
        cancel.Click += delegate { cancellation.Cancel(); cancel.Enabled=false; status.Text="취소 중…"; };
        Controls.Add(bar); Controls.Add(status); Controls.Add(cancel);
        var worker=new BackgroundWorker{ WorkerReportsProgress=true };
        // Exceptions thrown by Prepare arrive in RunWorkerCompleted as e.Error.
        worker.DoWork += delegate(object sender, DoWorkEventArgs e){ e.Result=StartupUpdate.Prepare(cancellation.Token,text=>worker.ReportProgress(0,text)); };
        worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e){ status.Text=(string)e.UserState; };
        // A cancel that raced a successful download still deletes the installer and its directory,
        // ignoring IO errors, and reports an OperationCanceledException. Setting finished before
        // Close lets FormClosing allow the close.
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e){ Failure=e.Error; if (Failure==null) InstallerPath=(string)e.Result; if (cancellation.IsCancellationRequested) { if (InstallerPath!=null) { try { File.Delete(InstallerPath); Directory.Delete(Path.GetDirectoryName(InstallerPath)); } catch (IOException) {} InstallerPath=null; } Failure=new OperationCanceledException("업데이트 확인을 취소했습니다."); } finished=true; worker.Dispose(); Close(); };
        // Starting on Shown makes the dialog visible first; progress and completion events are
        // then raised on the UI thread.
        Shown += delegate { worker.RunWorkerAsync(); };
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!finished) { e.Cancel=true; cancellation.Cancel(); status.Text="취소 중…"; } };
        ResumeLayout(false);
    }
    protected override void Dispose(bool disposing) { if (disposing) cancellation.Dispose(); base.Dispose(disposing); }
}
}
