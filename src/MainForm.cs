/*
 * Runs a small updater window that, on load, reads a local version number from conf.ini beside the
 * executable, fetches a JSON version record from the URL in the versionUrl app setting, and
 * compares the two. When the remote number is higher and the user accepts the prompt, it downloads
 * the named zip to a randomly named file with a progress bar, ends running autoshow processes,
 * extracts over the install folder and writes the new number back to conf.ini. Once the executable
 * is found, every outcome then launches it and exits, including failures caught along the way.
 * Status text goes through ShowStatus, which marshals to the UI thread.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace auto
{
    /// <summary>
    /// The whole update flow lives in this form; its controls are built in code and its path fields
    /// are only filled in by MainForm_Load, so methods that read them depend on that handler having
    /// run first.
    /// </summary>
    public class MainForm : Form
    {
        private Label statusLabel;
        private ProgressBar downloadProgress;
        private Label progressLabel;

        /// <summary>
        /// Set from Application.StartupPath at load; the update zip is extracted into this folder,
        /// so new files land next to the updater itself.
        /// </summary>
        private string currentDir;
        private string iniPath;
        private string exePath;
        /// <summary>
        /// Kept as a bare file name: KillProcess strips the extension to get a process name, while
        /// exePath joins it to currentDir for the existence check and the launch.
        /// </summary>
        private string exeName = "autoshow.exe";

        private IContainer components = null;

        public MainForm()
        {
            InitializeComponent();
            // The flow starts on Load rather than in the constructor, so the window and its
            // controls have handles before the Invoke calls made during the download.
            this.Load += MainForm_Load;
        }

        private void InitializeComponent()
        {
            this.statusLabel = new Label();
            this.downloadProgress = new ProgressBar();
            this.progressLabel = new Label();
            this.SuspendLayout();

            this.statusLabel.AutoSize = true;
            this.statusLabel.Location = new System.Drawing.Point(30, 30);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(200, 15);
            this.statusLabel.TabIndex = 0;
            this.statusLabel.Text = "初始化...";

            this.downloadProgress.Location = new System.Drawing.Point(30, 70);
            this.downloadProgress.Name = "downloadProgress";
            this.downloadProgress.Size = new System.Drawing.Size(340, 23);
            this.downloadProgress.TabIndex = 1;
            this.downloadProgress.Style = ProgressBarStyle.Continuous;
            this.downloadProgress.Visible = false;

            this.progressLabel.AutoSize = true;
            this.progressLabel.Location = new System.Drawing.Point(30, 100);
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Size = new System.Drawing.Size(50, 15);
            this.progressLabel.TabIndex = 2;
            this.progressLabel.Text = "0%";
            this.progressLabel.Visible = false;

            this.ClientSize = new System.Drawing.Size(400, 130);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.downloadProgress);
            this.Controls.Add(this.progressLabel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "自动更新";

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// As an async void event handler nothing awaits it, so all failures are caught inside;
        /// WinForms' synchronization context brings each await back to the UI thread.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            currentDir = Application.StartupPath;
            iniPath = Path.Combine(currentDir, "conf.ini");
            exePath = Path.Combine(currentDir, exeName);

            // Without the target executable there is nothing to launch, so the form stays open
            // showing a red message instead of exiting.
            if (!File.Exists(exePath))
            {
                ShowStatus($"未找到 {exeName}", true);
                return;
            }

            try
            {
                // Throws when conf.ini, its version key or a numeric value is missing; the catch
                // below then still starts the installed program.
                double localVersion = ReadLocalVersion();
                ShowStatus($"本地版本: {localVersion}", false);

                ShowStatus("检查服务器版本...", false);
                string json = await DownloadStringAsync(ConfigurationManager.AppSettings["versionUrl"]);
                // The record's v is the number compared below, url the zip to fetch and remark the
                // text shown in the prompt.
                var remoteInfo = JsonConvert.DeserializeObject<VersionInfo>(json);
                double remoteVersion = remoteInfo.v;
                ShowStatus($"远程版本: {remoteVersion}", false);

                // Strict greater-than: a remote 1.2 against a local 1.2 takes the up-to-date
                // branch and no download happens.
                if (remoteVersion > localVersion)
                {
                    bool userWantsUpdate = ShowUpdatePrompt(remoteInfo.remark);
                    if (userWantsUpdate)
                    {
                        ShowStatus("用户选择更新，开始下载...", false);
                        // A GUID file name keeps the temporary zip from colliding with files
                        // already in the install folder.
                        string tempZip = Path.Combine(Application.StartupPath, Guid.NewGuid().ToString() + ".zip");

                        // 下载更新压缩包
                        await DownloadFileWithProgressAsync(remoteInfo.url, tempZip);
                        // 隐藏进度条
                        this.Invoke(new Action(() => {
                            downloadProgress.Visible = false;
                            progressLabel.Visible = false;
                        }));

                        // With the default three retries the download call returns true or throws,
                        // so arriving here without the file raises an error that the catch turns
                        // into a launch of the installed program.
                        if (!File.Exists(tempZip))
                        {
                            throw new Exception("下载文件不存在，下载失败");
                        }

                        // 下载完成后，先关闭进程、解压，最后启动新程序
                        ShowStatus("关闭旧程序进程...", false);
                        KillProcess(exeName);

                        ShowStatus("正在解压更新文件...", false);
                        ExtractZip(tempZip, currentDir, true);
                        // The new number is written only after extraction and deletion succeed, so
                        // a failure earlier leaves the old number and the update is offered again
                        // on the next run.
                        File.Delete(tempZip);
                        UpdateLocalVersion(remoteVersion);
                        ShowStatus("更新完成，启动新版本...", false);
                    }
                    else
                    {
                        ShowStatus("用户选择跳过更新，启动原程序...", false);
                        // Even when the update is skipped, running instances are ended before the
                        // launch below.
                        KillProcess(exeName);
                    }
                }
                else
                {
                    ShowStatus("已是最新版本，准备启动程序...", false);
                    KillProcess(exeName);
                }

                // 启动主程序
                StartProcess(exePath);
                // Blocks the UI thread for 1.5 seconds, leaving the final status visible before
                // the application exits.
                Thread.Sleep(1500);
                Application.Exit();
            }
            catch (Exception ex)
            {
                ShowStatus($"错误: {ex.Message}", true);
                // Falls back to starting whatever is installed, whether the failure came from the
                // config file, the network, the JSON or the extraction.
                if (File.Exists(exePath))
                {
                    StartProcess(exePath);
                }
                this.Invoke(new Action(() => {
                    downloadProgress.Visible = false;
                    progressLabel.Visible = false;
                }));
                Application.Exit();
            }
        }

        /// <summary>
        /// 下载文件并显示进度，支持重试
        /// </summary>
        private async Task<bool> DownloadFileWithProgressAsync(string url, string savePath, int maxRetries = 3)
        {
            // Invoke runs synchronously on the UI thread, so the bar is reset and visible before
            // the first chunk is read.
            this.Invoke(new Action(() => {
                downloadProgress.Visible = true;
                progressLabel.Visible = true;
                downloadProgress.Value = 0;
                progressLabel.Text = "0%";
            }));

            // retryCount counts failures: with maxRetries 3 there are at most three attempts with
            // two 2-second waits between them, and the third failure rethrows to the caller.
            int retryCount = 0;
            while (retryCount < maxRetries)
            {
                try
                {
                    // A new client is created and disposed for each attempt, with a 30-second
                    // timeout.
                    using (var httpClient = new HttpClient(new HttpClientHandler()))
                    {
                        httpClient.Timeout = TimeSpan.FromSeconds(30);
                        // ResponseHeadersRead returns once headers arrive, so the body is streamed
                        // to disk in 8 KB chunks instead of being buffered in memory first.
                        using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();
                            // -1 marks an unknown length; the bar then stays at 0 until the forced
                            // 100% after the loop.
                            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                            using (var contentStream = await response.Content.ReadAsStreamAsync())
                            using (var fileStream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                            {
                                var buffer = new byte[8192];
                                long totalRead = 0;
                                int bytesRead;
                                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                                    totalRead += bytesRead;
                                    if (totalBytes > 0)
                                    {
                                        // Multiplying before dividing keeps integer precision:
                                        // 3,000,000 of 12,000,000 bytes gives 300,000,000 /
                                        // 12,000,000 = 25.
                                        int progress = (int)((totalRead * 100) / totalBytes);
                                        // progress is a fresh local per chunk and Invoke waits for
                                        // the lambda to finish, so the captured totalRead cannot
                                        // move on before the labels show it.
                                        this.Invoke(new Action(() => {
                                            downloadProgress.Value = progress;
                                            progressLabel.Text = $"{progress}% ({FormatFileSize(totalRead)}/{FormatFileSize(totalBytes)})";
                                            ShowStatus($"正在下载: {FormatFileSize(totalRead)}/{FormatFileSize(totalBytes)}", false);
                                        }));
                                    }
                                }
                            }
                        }
                    }
                    // Reached only after the stream ends, so the bar is set to 100 even when no
                    // length header was sent.
                    this.Invoke(new Action(() => {
                        downloadProgress.Value = 100;
                        progressLabel.Text = "100% 下载完成";
                        ShowStatus("下载完成，准备解压...", false);
                    }));
                    return true;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    ShowStatus($"下载失败（第{retryCount}次）：{ex.Message}", true);
                    // Each failed attempt deletes its partial file, so after the final rethrow no
                    // incomplete zip is left behind.
                    if (File.Exists(savePath)) File.Delete(savePath);
                    if (retryCount >= maxRetries) throw;
                    await Task.Delay(2000);
                }
            }
            // Reached only when maxRetries is zero or less, since otherwise the loop either
            // returns true or rethrows.
            return false;
        }

        /// <summary>
        /// Sends a HEAD request with a 10-second timeout and returns Content-Length only when it is
        /// positive; any error, or a missing or zero length, yields null.
        /// </summary>
        private async Task<long?> GetFileSizeAsync(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 10000;
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    if (response.ContentLength > 0)
                        return response.ContentLength;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Opens the archive and enumerates its entry list; any exception while opening or
        /// enumerating makes the result false.
        /// </summary>
        private bool IsValidZipFile(string zipPath)
        {
            try
            {
                using (var fs = File.OpenRead(zipPath))
                using (var zip = new ZipFile(fs))
                {
                    foreach (ZipEntry entry in zip) { }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Thresholds are powers of 1024: 1536 bytes gives 1.50 KB and 5,242,880 gives 5.00 MB,
        /// while anything under 1024 is shown as a plain byte count.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:0.00} KB";
            if (bytes < 1073741824) return $"{bytes / 1048576.0:0.00} MB";
            return $"{bytes / 1073741824.0:0.00} GB";
        }

        /// <summary>
        /// Builds a modal dialog in code: the buttons' DialogResult values close it, Enter and
        /// Escape map to update and skip through AcceptButton and CancelButton, and closing it from
        /// the title bar returns Cancel, which counts as skip.
        /// </summary>
        private bool ShowUpdatePrompt(string remark)
        {
            using (Form promptForm = new Form())
            {
                promptForm.Text = "发现新版本";
                promptForm.Size = new Size(450, 200);
                promptForm.StartPosition = FormStartPosition.CenterParent;
                promptForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                promptForm.MaximizeBox = false;
                promptForm.MinimizeBox = false;

                Label lblRemark = new Label()
                {
                    Text = remark,
                    AutoSize = false,
                    Dock = DockStyle.Top,
                    Height = 100,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Padding = new Padding(10)
                };

                Panel panel = new Panel() { Height = 50, Dock = DockStyle.Bottom };
                Button btnUpdate = new Button()
                {
                    Text = "更新",
                    DialogResult = DialogResult.OK,
                    Size = new Size(100, 30),
                    Location = new System.Drawing.Point(100, 10)
                };
                Button btnCancel = new Button()
                {
                    Text = "跳过",
                    DialogResult = DialogResult.Cancel,
                    Size = new Size(100, 30),
                    Location = new System.Drawing.Point(230, 10)
                };

                panel.Controls.Add(btnUpdate);
                panel.Controls.Add(btnCancel);
                promptForm.Controls.Add(lblRemark);
                promptForm.Controls.Add(panel);
                promptForm.AcceptButton = btnUpdate;
                promptForm.CancelButton = btnCancel;

                return promptForm.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>
        /// Reads conf.ini in the system default code page, tracking the current section from each
        /// bracketed header; only the first vesion= key inside the matched section is used, keys
        /// under other sections are ignored, and a missing file, key or numeric value throws.
        /// </summary>
        private double ReadLocalVersion()
        {
            if (!File.Exists(iniPath)) throw new FileNotFoundException("未找到 conf.ini 文件");
            string[] lines = File.ReadAllLines(iniPath, Encoding.Default);
            bool inDouyinSection = false;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inDouyinSection = line.Equals("[douyin]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (inDouyinSection && line.StartsWith("vesion=", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(7) drops the seven-character key prefix, so "vesion= 2.5" yields
                    // 2.5; parsing uses the current culture, so the decimal separator follows the
                    // machine's settings.
                    if (double.TryParse(line.Substring(7).Trim(), out double ver))
                        return ver;
                    else
                        throw new FormatException("版本号格式错误，应为数字");
                }
            }
            throw new Exception("未在 conf.ini 中找到版本号配置");
        }

        /// <summary>
        /// Finds the same key that ReadLocalVersion reads and keeps everything up to the first '='
        /// of the untrimmed line, so "  VESION=1.0" becomes "  VESION=2" for version 2; a missing
        /// file is skipped silently.
        /// </summary>
        private void UpdateLocalVersion(double newVersion)
        {
            if (!File.Exists(iniPath)) return;
            string[] lines = File.ReadAllLines(iniPath, Encoding.Default);
            bool inDouyinSection = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string trimmed = line.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    inDouyinSection = trimmed.Equals("[douyin]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (inDouyinSection && trimmed.StartsWith("vesion=", StringComparison.OrdinalIgnoreCase))
                {
                    int eqIndex = line.IndexOf('=');
                    if (eqIndex >= 0)
                    {
                        string prefix = line.Substring(0, eqIndex + 1);
                        lines[i] = prefix + newVersion.ToString();
                    }
                    else
                    {
                        lines[i] = "vesion=" + newVersion.ToString();
                    }
                    break;
                }
            }
            // The whole file is written back in the same default code page it was read with; when
            // no key matched, the lines go back unchanged.
            File.WriteAllLines(iniPath, lines, Encoding.Default);
        }

        /// <summary>
        /// Fetches the version record as one string; the client is disposed once the awaited
        /// download completes.
        /// </summary>
        private async Task<string> DownloadStringAsync(string url)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return await client.DownloadStringTaskAsync(url);
            }
        }

        /// <summary>
        /// Matches on the name without extension, so "autoshow.exe" finds every process named
        /// autoshow; each one is killed and waited on for up to 3 seconds, and any failure for a
        /// single process is ignored.
        /// </summary>
        private void KillProcess(string processName)
        {
            processName = Path.GetFileNameWithoutExtension(processName);
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (var proc in processes)
            {
                try
                {
                    proc.Kill();
                    proc.WaitForExit(3000);
                }
                catch { }
            }
        }

        /// <summary>
        /// Launch errors are shown in the status label but not rethrown, so the callers'
        /// Application.Exit still runs.
        /// </summary>
        private void StartProcess(string filePath)
        {
            try
            {
                Process.Start(filePath);
            }
            catch (Exception ex)
            {
                ShowStatus($"启动失败: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Reads entries one after another from the stream; directory entries are skipped because
        /// each file creates its own parent folders.
        /// </summary>
        private void ExtractZip(string zipPath, string targetDir, bool overwrite)
        {
            // The trailing separator makes the prefix test exact: without it, a base of C:\app
            // would also accept C:\app2\x.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(targetDir) ? "." : targetDir);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            using (FileStream fs = File.OpenRead(zipPath))
            using (ZipInputStream zipStream = new ZipInputStream(fs))
            {
                ZipEntry entry;
                while ((entry = zipStream.GetNextEntry()) != null)
                {
                    if (entry.IsDirectory) continue;
                    string fullPath = Path.GetFullPath(Path.Combine(baseDir, entry.Name));
                    // GetFullPath collapses ".." segments, and any entry whose resolved path lands
                    // outside the target folder is skipped without error.
                    if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                    string dir = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // With overwrite false, existing files are left as they are; the load handler
                    // passes true.
                    if (File.Exists(fullPath) && !overwrite) continue;
                    using (FileStream fileWriter = File.Create(fullPath))
                    {
                        byte[] buffer = new byte[4096];
                        StreamUtils.Copy(zipStream, fileWriter, buffer);
                    }
                    // Sets the file's modification time to the one stored in the archive rather
                    // than the time of extraction.
                    File.SetLastWriteTime(fullPath, entry.DateTime);
                }
            }
        }

        /// <summary>
        /// Calls from other threads re-invoke this method on the UI thread; the colour is set on
        /// every call, so a red error does not carry over to later messages.
        /// </summary>
        private void ShowStatus(string message, bool isError = false)
        {
            if (statusLabel.InvokeRequired)
            {
                statusLabel.Invoke(new Action<string, bool>(ShowStatus), message, isError);
            }
            else
            {
                statusLabel.Text = message;
                if (isError) statusLabel.ForeColor = System.Drawing.Color.Red;
                else statusLabel.ForeColor = System.Drawing.Color.Black;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Target type for the JSON version record; MainForm_Load reads v as the remote number, url as
    /// the zip location and remark as the prompt text.
    /// </summary>
    public class VersionInfo
    {
        public double v { get; set; }
        public string url { get; set; }
        public string remark { get; set; }
    }
}
