/*
 * Lets the user tick apps in a grid of toggle buttons, downloads each selected installer into the
 * user's Downloads folder and can launch it afterwards, and on startup checks a remote JSON file
 * for a newer version of itself that it can swap in. BtnInstall_Click limits concurrent downloads
 * with a semaphore and runs each app on a pool thread. Every label and progress-bar change from
 * those threads goes through UI, which hands the work to the form's thread. The install path and
 * the self-update path both call DownloadFileAsyncFast, which probes the server with HEAD and a
 * one-byte ranged GET, then either streams the file once or fetches byte ranges in parallel into a
 * memory-mapped file. The cts field belongs to one install run: it is created, cancelled by
 * BtnCancel_Click and disposed inside that run, while _updateCts belongs to the update check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace WinIn
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Endpoint read by TryFetchUpdateInfoAsync; the JSON it returns must carry non-empty
        /// version and url fields, or the check is dropped without any message.
        /// </summary>
        private const string UPDATE_INFO_URL = "https://download.talmeza.example/main/update.json";

        // Parallel tuning
        private const int MIN_PART_SIZE_MB = 4;
        /// <summary>
        /// DownloadFileAsyncFast computes length / 4 MB capped at MAX_PARTS, then raises any
        /// smaller result to this value, so a ranged download always uses between 8 and 16 parts.
        /// </summary>
        private const int DEFAULT_PARTS = 8;
        /// <summary>
        /// Reached once a file is 64 MB or larger, since 64 MB / 4 MB = 16.
        /// </summary>
        private const int MAX_PARTS = 16;
        /// <summary>
        /// Size of every read buffer and FileStream buffer; each part task allocates its own, so 16
        /// parts hold 16 MB of buffers at once.
        /// </summary>
        private const int IO_BUFFER_BYTES = 1024 * 1024; // 1 MB
        /// <summary>
        /// Slot count for the semaphore BtnInstall_Click waits on, so at most three apps download
        /// at a time; each of them may open up to MAX_PARTS ranged requests.
        /// </summary>
        private const int MAX_PARALLEL_FILES = 3;        // bạn đang đặt 3 khi chạy nhiều app. Giữ nguyên.
        // UI grid
        private const int COLUMNS = 3;

        /// <summary>
        /// Token source of the install run in progress; it is null between runs, which makes
        /// BtnCancel_Click do nothing then.
        /// </summary>
        private CancellationTokenSource? cts;
        /// <summary>
        /// Token source of the pending update check; StartUpdateCheck cancels the previous one
        /// before replacing it, and FormClosed cancels it.
        /// </summary>
        private CancellationTokenSource? _updateCts;

        // --- App model ---

        private readonly List<AppSpec> APPS = new()
        {
            new AppSpec("evkey",      "EVKey",             "https://download.talmeza.example/EVKey.exe",                    "",        ""),
            new AppSpec("chrome",     "Google Chrome",     "https://download.talmeza.example/ChromeSetup.exe",             "",        ""),
            new AppSpec("brave",      "Brave",             "https://download.talmeza.example/BraveBrowserSetup.exe",        "",        ""),
            new AppSpec("ultraview",  "Ultra view",        "https://download.talmeza.example/UltraViewer_setup.exe",        "",        ""),
            new AppSpec("zalo",       "Zalo PC",           "https://download.talmeza.example/ZaloSetup.exe",               "",        ""),
            new AppSpec("foxit",      "Foxit Reader",      "https://download.talmeza.example/foxit_reader.exe",            "",        "")
        };

        /// <summary>
        /// The button grid is built right after InitializeComponent, so flowApps already has its
        /// designer size when ApplyButtonWidths divides it into columns.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            this.Text = $"Trình cài đặt phần mềm - {GetCurrentVersion().ToString(3)}";
            // Tăng limit số kết nối + tối ưu pipeline
            ServicePointManager.DefaultConnectionLimit = 256;
            // Turning off Nagle and the Expect: 100-continue handshake matches what
            // DownloadFileAsyncFast sets again on each download host's service point.
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;

            // Build sau WinForms khởi tạo xong để có Width hợp lệ
            BuildAppButtons();
            // Widths are set once here and again on each SizeChanged of flowApps.
            ApplyButtonWidths();
            lblStatus.Text = "Trạng thái: Sẵn sàng cài đặt";
            // Kiểm tra update bằng async, KHÔNG đụng UI trực tiếp từ thread
            this.Shown += (s, e) => StartUpdateCheck();
            // Cancelling makes the update task's Delay or HTTP call throw
            // OperationCanceledException, which that task catches and ignores.
            this.FormClosed += (s, e) =>
            {
                _updateCts?.Cancel();
            };
        }

        // =======================
        // UI: build grid + helpers
        // =======================
        private void BuildAppButtons()
        {
            // Layout is suspended so adding the buttons does not reflow the panel once per button;
            // Clear lets the grid be rebuilt from scratch.
            flowApps.SuspendLayout();
            flowApps.Controls.Clear();

            // Tránh trùng Id
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var spec in APPS)
            {
                if (spec == null) continue;
                // Entries are deduplicated on Id, falling back to Title when Id is blank, compared
                // case-insensitively: Ids "chrome" and "Chrome" give one button, and an entry with
                // both blank is skipped.
                var key = string.IsNullOrWhiteSpace(spec.Id) ? spec.Title : spec.Id;
                if (string.IsNullOrWhiteSpace(key) || !seen.Add(key))
                    continue; // bỏ qua phần tử rỗng hoặc trùng

                // Each entry is a CheckBox drawn as a toggle button; Checked is the selection
                // BtnInstall_Click reads, and Tag carries the AppSpec so the handler reaches the
                // URL without a lookup.
                var btn = new CheckBox
                {
                    Appearance = Appearance.Button,
                    AutoSize = false,                // Width set lại qua ApplyButtonWidths()
                    Margin = new Padding(6),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Text = "  " + spec.Title,
                    Tag = spec,
                    Height = 32,
                    FlatStyle = FlatStyle.System
                };
                flowApps.Controls.Add(btn);
            }

            flowApps.ResumeLayout();
            flowApps.SizeChanged += flowApps_SizeChanged;
        }

        /// <summary>
        /// Divides the panel width into COLUMNS equal widths so the flow panel wraps after every
        /// third button.
        /// </summary>
        private void ApplyButtonWidths()
        {
            var padding = flowApps.Padding.Left + flowApps.Padding.Right;
            // Each button has a 6 px margin on both sides, so 12 px per column is held back.
            int extraMargin = COLUMNS * 12; // 6px mỗi bên
            // The floor of 100 keeps the width positive while the panel is tiny or not laid out
            // yet; after the margins it can still drop to 64.
            int availableWidth = Math.Max(100, flowApps.ClientSize.Width - padding) - extraMargin;
            // Worked case: 754 wide minus 12 padding is 742, minus 36 is 706, so w = 235; three
            // buttons take 3 × (235 + 12) = 741, which fits.
            int w = availableWidth / COLUMNS;

            foreach (Control c in flowApps.Controls)
            {
                if (c is CheckBox btn)
                {
                    // The 120 px minimum means a narrow panel shows fewer than three columns
                    // rather than squeezing the titles.
                    btn.Width = Math.Max(120, w);
                }
            }
        }

        private void flowApps_SizeChanged(object sender, EventArgs e) => ApplyButtonWidths();

        /// <summary>
        /// Being an event handler it is async void; errors from the download loop are caught below
        /// and shown rather than passed to the message loop.
        /// </summary>
        private async void BtnInstall_Click(object sender, EventArgs e)
        {
            var selected = new List<AppSpec>();
            // Selection is read from Checked and the AppSpec in Tag, in panel order, which is also
            // the order the downloads are started in.
            foreach (Control c in flowApps.Controls)
            {
                if (c is CheckBox btn && btn.Checked)
                {
                    if (btn.Tag is AppSpec spec)
                        selected.Add(spec);
                }
            }

            // With nothing selected it returns before the UI is disabled or a token source is
            // made.
            if (selected.Count == 0)
            {
                MessageBox.Show("Vui lòng chọn ít nhất một phần mềm.", "Chưa chọn", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // TẮT UI trước khi khởi động
            ToggleUi(false);

            // CancellationTokenSource của lần chạy hiện tại (đã là field thì chỉ gán)
            cts = new CancellationTokenSource();
            // Declared outside try so the cancellation branch can still wait for the apps that
            // already started.
            var tasks = new List<Task>();

            try
            {
                // Slot giới hạn đồng thời
                var gate = new SemaphoreSlim(MAX_PARALLEL_FILES);
                // Shared count of finished apps, incremented with Interlocked from pool threads;
                // after the second of five apps ends, whether it worked or failed, the status
                // reads 2/5.
                int finished = 0;

                foreach (var spec in selected)
                {
                    // Waits for a free slot, so the fourth app waits here until one of the first
                    // three releases; cancelling while waiting throws straight to the catch below
                    // and later apps are never started.
                    await gate.WaitAsync(cts.Token);

                    // Each app runs on the thread pool so the download work stays off the form's
                    // thread; all control access inside goes through UI.
                    var t = Task.Run(async () =>
                    {
                        try
                        {
                            // Status khi bắt đầu từng app
                            UI(() =>
                            {
                                lblStatus.Text = "Đang tải: " + spec.Title;
                                // All apps share one progress bar, so with several downloads
                                // running it shows whichever app reported last.
                                progressBar.Value = 0;
                            });

                            // Đường dẫn đích luôn là Downloads
                            var dest = GetDownloadsFilePath(spec);

                            // Tải file (chiến lược trong DownloadFileAsyncFast)
                             await DownloadFileAsyncFast(
             spec.Url,
             dest,
             new Progress<int>(p =>
             {
                 // The Progress is built on a pool thread with no synchronization context, so its
                 // callback also runs on the pool and still has to go through UI.
                 UI(() =>
                 {
                     // Clamped because ProgressBar.Value throws ArgumentOutOfRangeException
                     // outside 0 to 100.
                     progressBar.Value = Math.Max(0, Math.Min(100, p));
                 });
             }),
             cts.Token
         );


                            // The path shown is the one EnsureUniquePath picked, e.g. ChromeSetup
                            // (1).exe when ChromeSetup.exe already exists.
                            UI(() => lblStatus.Text = "Đã tải xong: " + spec.Title + " → " + dest);

                            // Chạy sau khi tải xong (nếu tick)
                            if (chkRunAfter.Checked)
                            {
                                try
                                {
                                    // UseShellExecute opens the file through its Windows
                                    // association; SilentArgs is empty in every entry of APPS, so
                                    // installers start with no arguments.
                                    Process.Start(new ProcessStartInfo
                                    {
                                        FileName = dest,
                                        UseShellExecute = true,
                                        Arguments = string.IsNullOrWhiteSpace(spec.SilentArgs) ? "" : spec.SilentArgs
                                    });
                                }
                                catch (Exception exRun)
                                {
                                    // A launch failure is only reported; the task still completes
                                    // normally and the app counts as done.
                                    UI(() => MessageBox.Show(
                                        $"Không thể chạy {spec.Title}.\n{exRun.Message}",
                                        "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error));
                                }
                            }
                        }
                        finally
                        {
                            // Runs once the app's body has started, on success, failure or
                            // cancellation alike, so the slot is freed and the counter moves on.
                            int done = Interlocked.Increment(ref finished);
                            UI(() => lblStatus.Text = "Đã xong " + done + "/" + selected.Count);
                            gate.Release();
                        }
                    }, cts.Token);

                    tasks.Add(t);
                }

                // WhenAll waits for every app and then rethrows the first error, which lands in
                // one of the catches below.
                await Task.WhenAll(tasks);
                UI(() => lblStatus.Text = "Hoàn tất tất cả.");
            }
            catch (OperationCanceledException)
            {
                // Hủy lúc còn app chờ slot: đợi các app đang tải dừng hẳn (status của chúng hiện trước) rồi mới bật lại UI / dispose cts
                try { await Task.WhenAll(tasks); } catch { }
                await Task.Yield();
                UI(() => lblStatus.Text = "Đã hủy.");
            }
            catch (Exception ex)
            {
                // Reached when a download fails with an HTTP or IO error; by now the handler is
                // back on the form's thread, so UI runs this directly.
                UI(() =>
                {
                    MessageBox.Show("Lỗi: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "Có lỗi trong quá trình cài đặt.";
                });
            }
            finally
            {
                // Re-enables the grid and disposes this run's token source; setting it to null
                // makes a later Cancel click do nothing.
                ToggleUi(true);
                cts?.Dispose();
                cts = null;
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e) => cts?.Cancel();

        private void ToggleUi(bool enable)
        {
            btnInstall.Enabled = enable;
            btnCancel.Enabled = !enable;
            flowApps.Enabled = enable;
        }

        /// <summary>
        /// Runs act on the form's thread: directly when already there, otherwise queued with
        /// BeginInvoke without waiting. Before the window handle exists the action is dropped.
        /// </summary>
        private void UI(Action act)
        {
            if (!this.IsHandleCreated) return;
            if (this.InvokeRequired) this.BeginInvoke(act);
            else act();
        }

        /// <summary>
        /// Built from the user profile folder, e.g. a profile at C:\Users\name gives
        /// C:\Users\name\Downloads.
        /// </summary>
        private static string GetDownloadsFolder()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return System.IO.Path.Combine(home, "Downloads");
        }

        /// <summary>
        /// Uses spec.FileName when set; every entry in APPS leaves it empty, so the name is the
        /// last URL segment, e.g. ChromeSetup.exe.
        /// </summary>
        private static string GetDownloadsFilePath(AppSpec spec)
        {
            var folder = GetDownloadsFolder();
            var name = spec.FileName;

            // If the URL does not parse, new Uri throws and the title is used instead, e.g. Foxit
            // Reader becomes Foxit_Reader.exe.
            if (string.IsNullOrWhiteSpace(name))
            {
                // Suy ra từ URL nếu không khai thêm
                try { name = System.IO.Path.GetFileName(new Uri(spec.Url).AbsolutePath); }
                catch { name = spec.Title.Replace(" ", "_") + ".exe"; }
            }

            var path = System.IO.Path.Combine(folder, name);
            // The returned path is free only as of this check; nothing is created here.
            return EnsureUniquePath(path);
        }

        /// <summary>
        /// Appends a counter before the extension until no file exists: EVKey.exe, then EVKey
        /// (1).exe, EVKey (2).exe and so on.
        /// </summary>
        private static string EnsureUniquePath(string path)
        {
            if (!System.IO.File.Exists(path)) return path;
            var dir = System.IO.Path.GetDirectoryName(path) ?? "";
            var nameNoExt = System.IO.Path.GetFileNameWithoutExtension(path);
            var ext = System.IO.Path.GetExtension(path);
            int i = 1;
            string candidate;
            do
            {
                candidate = System.IO.Path.Combine(dir, $"{nameNoExt} ({i}){ext}");
                i++;
            } while (System.IO.File.Exists(candidate));
            return candidate;
        }

        /// <summary>
        /// Called from Shown; the whole check runs on the pool and touches the form only through
        /// UI.
        /// </summary>
        private void StartUpdateCheck()
        {
            // Hủy lần trước nếu có
            try { _updateCts?.Cancel(); } catch { }
            _updateCts = new CancellationTokenSource();

            Task.Run(async () =>
            {
                try
                {
                    // Cancellation during this one-second wait ends the task through the
                    // OperationCanceledException catch, with nothing logged.
                    await Task.Delay(1000, _updateCts.Token); // delay 1s sau Shown

                    var info = await TryFetchUpdateInfoAsync(_updateCts.Token);
                    if (info == null) return; // tắt Wi-Fi/chặn mạng => bỏ qua, không show

                    var curr = GetCurrentVersion();

                    if (!Version.TryParse(NormalizeVersion(info.version), out var latest))
                    {
                        LogUpdate("Parse version FAIL: " + info.version);
                        return;
                    }

                    LogUpdate($"Current={curr}, Latest={latest}, URL={info.url}");

                    if (latest <= curr) return; // không cần update

                    // ⬇️ Quay về UI thread TRƯỚC khi show dialog
                    UI(() =>
                    {
                        string msg = $"Đã có phiên bản mới: {latest.ToString(3)}\n" +
                                     $"Bản hiện tại: {curr.ToString(3)}\n";
                        if (!string.IsNullOrWhiteSpace(info.notes)) msg += "\n" + info.notes + "\n";

                        // The prompt is modal to the form, and any answer other than OK closes the
                        // form, so the update cannot be declined and the app kept open.
                        var ans = MessageBox.Show(this,
                            msg + "\nBạn cần cập nhật để tiếp tục.\n\nNhấn OK để cập nhật, Cancel để thoát.",
                            "Yêu cầu cập nhật",
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Information);

                        if (ans != DialogResult.OK)
                        {
                            Close();
                            return;
                        }

                        // Bắt đầu self-update trên UI thread (trong đó lại đẩy nặng xuống task)
                        DoSelfUpdateAsync(info.url);
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { LogUpdate("StartUpdateCheck EX: " + ex); }
            });
        }







        // Lấy JSON update với timeout + UA
        private async Task<UpdateInfo?> TryFetchUpdateInfoAsync(CancellationToken token)
        {
            // Network errors, timeouts, non-success status, empty or malformed JSON and a missing
            // version or url are all logged and turned into null, which the caller treats as no
            // update.
            try
            {
                // Gzip and deflate are accepted here because the payload is small JSON, unlike the
                // binary downloads.
                var handler = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                             System.Net.DecompressionMethods.Deflate
                };
                // The handler is passed with the default disposeHandler of true, so disposing the
                // client disposes it too; the 10-second timeout ends up in the catch below.
                using var http = new System.Net.Http.HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("WinIn/UpdateCheck");
                http.DefaultRequestHeaders.Accept.ParseAdd("application/json");

                using var resp = await http.GetAsync(UPDATE_INFO_URL, token);
                if (!resp.IsSuccessStatusCode)
                {
                    LogUpdate($"HTTP {(int)resp.StatusCode} for {UPDATE_INFO_URL}");
                    return null;
                }

                var json = await resp.Content.ReadAsStringAsync(token);
                if (string.IsNullOrWhiteSpace(json)) { LogUpdate("Empty JSON"); return null; }

                // Case-insensitive matching lets the JSON keys be Version or version for the
                // lower-case property names.
                var info = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (info == null) { LogUpdate("Deserialize FAIL"); return null; }

                // Trimming first means a value of only spaces counts as missing in the next check.
                info.version = info.version?.Trim();
                info.url = info.url?.Trim();

                if (string.IsNullOrWhiteSpace(info.version) || string.IsNullOrWhiteSpace(info.url))
                {
                    LogUpdate("Missing fields: version/url");
                    return null;
                }

                return info;
            }
            catch (Exception ex)
            {  LogUpdate("TryFetchUpdateInfoAsync EX: " + ex.GetType().Name + " - " + ex.Message);
                return null;
            }
        }

        // Lấy version hiện tại: ưu tiên FileVersion của EXE; fallback AssemblyVersion
        private static Version GetCurrentVersion()
        {
            try
            {
                var fvi = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
                if (!string.IsNullOrEmpty(fvi.FileVersion))
                    return new Version(NormalizeVersion(fvi.FileVersion));
            }
            catch { }

            try
            {
                var av = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (av != null) return av;
            }
            catch { }

            // Last fallback, so callers always get a value they can compare and format.
            return new Version(1, 0, 0, 0);
        }

        // Chuẩn hóa chuỗi version về dạng Major.Minor(.Build(.Revision))
        private static string NormalizeVersion(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return "0.0.0.0";
            v = v.Trim();

            var parts = v.Split('.');
            var norm = new string[4];
            for (int i = 0; i < 4; i++)
            {
                if (i < parts.Length && !string.IsNullOrWhiteSpace(parts[i]))
                {
                    // int.TryParse accepts surrounding spaces and a sign, so " 5" stays 5 while
                    // "-1" and "x" become 0.
                    if (int.TryParse(parts[i], out var n) && n >= 0)
                        norm[i] = n.ToString();
                    else
                        norm[i] = "0";
                }
                else norm[i] = "0";
            }
            return string.Join(".", norm);
        }

        // Tự cập nhật EXE: tải bản mới xuống .new và dùng .bat để hoán đổi
        private async Task DoSelfUpdateAsync(string? downloadUrl)
        {
            try
            {
                // Called from the UI delegate in StartUpdateCheck, so these direct control writes
                // already run on the form's thread.
                ToggleUi(false);
                progressBar.Value = 0;
                lblStatus.Text = "Đang tải bản cập nhật...";
                var exePath = Application.ExecutablePath;
                // The new build goes next to the running EXE, e.g. WinIn.exe.new, since the EXE
                // itself is in use while the process runs.
                var newPath = exePath + ".new";

                // Sử dụng hàm tải mới nhất: Multi-part + random access
                await DownloadFileAsyncFast(downloadUrl!, newPath, new Progress<int>(p =>
                {
                    // CancellationToken.None means the Cancel button does not stop an update
                    // download.
                    UI(() => progressBar.Value = Math.Max(0, Math.Min(100, p)));
                }), CancellationToken.None);


                // Script .bat: chờ -> copy đè -> restart -> tự xóa
                var bat = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exePath) ?? "", "winin_update.bat");
                var content = BuildUpdaterBat(exePath, newPath);
                // The script sits beside the EXE and deletes itself once it has finished.
                System.IO.File.WriteAllText(bat, content);

                // cmd /c runs the script hidden; it retries the copy until this process has exited
                // and the EXE can be overwritten.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + bat + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);

                // Exiting lets the script's copy succeed; the script then deletes the .new file
                // and starts the updated EXE.
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cập nhật thất bại: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ToggleUi(true);
            }
        }

        /// <summary>
        /// Returns CRLF batch text; ping with -n 2 waits about a second per try, copy /Y overwrites
        /// the target, and errorlevel 1 from a failed copy loops back to :wait. Paths are quoted
        /// inside the variables, and %~f0 is the script's own full path.
        /// </summary>
        private static string BuildUpdaterBat(string targetExe, string newFile)
        {
            // Ngắn và an toàn: chờ target bị giải phóng → copy đè từ newFile → start lại → xóa bat
            return
    "@echo off\r\n" +
    "setlocal\r\n" +
    $"set TARGET=\"{targetExe}\"\r\n" +
    $"set NEWFILE=\"{newFile}\"\r\n" +
    ":wait\r\n" +
    "ping 127.0.0.1 -n 2 >nul\r\n" +
    "copy /Y %NEWFILE% %TARGET% >nul\r\n" +
    "if errorlevel 1 goto wait\r\n" +
    "del /f /q %NEWFILE%\r\n" +
    "start \"\" %TARGET%\r\n" +
    "del /f /q \"%~f0\"\r\n" +
    "endlocal\r\n" +
    "exit /b 0\r\n";
        }

        /// <summary>
        /// Appends a timestamped line to winin_update_log.txt in the temp folder; every error is
        /// swallowed so logging cannot break the update check.
        /// </summary>
        private static void LogUpdate(string msg)
        {
            try
            {
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "winin_update_log.txt");
                System.IO.File.AppendAllText(path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }



        /// <summary>
        /// Returns the destination path once the whole file is written, choosing one stream or
        /// parallel ranges from what the server reports.
        /// </summary>
        private static async Task<string> DownloadFileAsyncFast(
    string url,
    string destinationPath,
    IProgress<int>? progress,
    CancellationToken cancellationToken)
        {
            // ---- 0) Tối ưu ServicePoint & kết nối ----
            var sp = ServicePointManager.FindServicePoint(new Uri(url));
            if (sp != null)
            {
                // The limit is only raised, never lowered, so a higher existing value stays.
                if (sp.ConnectionLimit < 256) sp.ConnectionLimit = 256;
                sp.UseNagleAlgorithm = false;   // Giảm latency/handshake overhead
                sp.Expect100Continue = false;
            }

            // Compression stays off so Content-Length and byte ranges refer to the stored bytes,
            // which the part offsets and progress percentages rely on.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.None // IMPORTANT: không auto-decompress cho file nhị phân lớn
            };

            // One client and handler serve the probes and every part task, and both are disposed
            // when this method returns.
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WinInDownloader/1.0");

            // ---- 1) Lấy Content-Length & kiểm tra Range ----
            long? total = null;
            bool rangeSupported = false;

            try
            {
                using var headReq = new HttpRequestMessage(HttpMethod.Head, url);
                using var headResp = await http.SendAsync(headReq, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                // A response without Content-Length leaves total null, which forces the ranged
                // probe below.
                total = headResp.Content?.Headers.ContentLength;
                if (headResp.Headers.AcceptRanges != null)
                {
                    foreach (var rv in headResp.Headers.AcceptRanges)
                    {
                        // Only the bytes unit counts, so Accept-Ranges: none leaves rangeSupported
                        // false.
                        if (string.Equals(rv, "bytes", StringComparison.OrdinalIgnoreCase))
                        {
                            rangeSupported = true;
                            break;
                        }
                    }
                }
            }
            catch { /* bỏ qua nếu server không hỗ trợ HEAD (405/501) */ }

            // Nếu HEAD không báo rõ, thử GET byte=0-0. Một số server không ghi Accept-Ranges trên HEAD nhưng vẫn hỗ trợ.
            if (!rangeSupported || total == null)
            {
                try
                {
                    using var probe = new HttpRequestMessage(HttpMethod.Get, url);
                    // Asks for byte 0 only; a 206 reply proves ranges work, and its Content-Range,
                    // e.g. bytes 0-0/73400320, carries the full size.
                    probe.Headers.Range = new RangeHeaderValue(0, 0);
                    using var pr = await http.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    // A 200 reply means the range was ignored; the response is disposed after only
                    // its headers were read.
                    if (pr.StatusCode == System.Net.HttpStatusCode.PartialContent)
                    {
                        rangeSupported = true;
                        // Cập nhật total nếu Content-Range có tổng kích thước
                        var cr = pr.Content.Headers.ContentRange;
                        if (total == null && cr != null && cr.Length != null)
                            total = cr.Length.Value;
                    }
                }
                catch { }
            }

            // An unknown size, no range support, or anything under 5 MB goes through
            // SingleStreamDownload with the same client.
            if (total == null || !rangeSupported || total.Value < 5 * 1024 * 1024) // <5MB -> tải 1 luồng
                return await SingleStreamDownload(http, url, destinationPath, progress, cancellationToken);

            // ---- 2) Chuẩn bị file đích & số phần ----
            long length = total.Value;
            // mặc định 8 phần, không quá 16
            int parts = DEFAULT_PARTS;
            const long MinPartSize = MIN_PART_SIZE_MB * 1024L * 1024; // 4MB
            // 100 MB / 4 MB = 25 is capped to 16, 40 MB gives 10, and 20 MB gives 5, which the
            // next line raises to 8.
            parts = (int)Math.Min(MAX_PARTS, Math.Max(1, length / MinPartSize));
            // ép tối thiểu 8 phần
            if (parts < DEFAULT_PARTS) parts = DEFAULT_PARTS;

            // Đảm bảo thư mục đích tồn tại
            var dir = System.IO.Path.GetDirectoryName(destinationPath);
            // Creates missing parent folders, e.g. a Downloads folder that does not exist yet.
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

            // Tạo file sẵn với kích thước cuối cùng
            using (var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, IO_BUFFER_BYTES, FileOptions.RandomAccess))
            {
                // Pre-sizing to the full length lets each part write at its own offset;
                // FileMode.Create first truncates any file already at this path.
                fs.SetLength(length);
            }

            // ---- 3) Map file để ghi độc lập cho từng part ko can thread sync----
            using var mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(
                destinationPath, FileMode.Open, null, length);

            // ---- 4) Chạy song song các part ----
            long partSize = length / parts;
            // Each part gets length / parts bytes and the last also takes the remainder:
            // 10,000,003 bytes in 8 parts gives seven parts of 1,250,000 and a last one of
            // 1,250,003.
            var tasks = new Task[parts];
            // Byte total across all parts, advanced with Interlocked.Add; progress is derived from
            // it.
            long downloaded = 0;

            for (int i = 0; i < parts; i++)
            {
                long start = i * partSize;
                long end = (i == parts - 1) ? (length - 1) : (start + partSize - 1);
                long viewSize = end - start + 1;

                tasks[i] = Task.Run(async () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Range = new RangeHeaderValue(start, end);

                    using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    // Any non-2xx reply fails this part, and WhenAll then carries the error to the
                    // caller.
                    resp.EnsureSuccessStatusCode();

                    // The view covers only this part's range, so pos is relative to start and
                    // writes from different parts never overlap.
                    using var accessor = mmf.CreateViewAccessor(start, viewSize, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Write);
                    using var input = await resp.Content.ReadAsStreamAsync(cancellationToken);

                    // Every part owns its buffer, so concurrent reads share no memory.
                    byte[] buffer = new byte[IO_BUFFER_BYTES];
                    long pos = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        accessor.WriteArray(pos, buffer, 0, read);
                        pos += read;
                        Interlocked.Add(ref downloaded, read);

                        if (progress != null && length > 0)
                        {
                            // Percent of all parts together, e.g. 30,000,000 of 60,000,000 bytes
                            // gives 50; reports from different parts may arrive out of order.
                            int p = (int)((Interlocked.Read(ref downloaded) * 100L) / length);
                            progress.Report(p); // UI thread sẽ xử lý đổ giá trị
                        }
                    }
                }, cancellationToken);
            }

            // Waits for all parts; the first failure is rethrown after the others end.
            await Task.WhenAll(tasks);
            // A final 100 is always sent, even if integer division already reached it.
            progress?.Report(100);
            return destinationPath;
        }

        // Fallback: tải 1 luồng (vẫn tối ưu bằng buffer lớn & ResponseHeadersRead)
        private static async Task<string> SingleStreamDownload(
            HttpClient http, string url, string destinationPath, IProgress<int>? progress, CancellationToken cancellationToken)
        {
            // Completing at headers lets the body stream straight to disk instead of being
            // buffered in memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;

            using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            // useAsync opens the file for overlapped IO to match the WriteAsync calls below;
            // FileShare.None keeps others from opening it until the download ends.
            using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write,
                FileShare.None, IO_BUFFER_BYTES, /*useAsync*/ true); // buffer 1 MB

            byte[] buffer = new byte[IO_BUFFER_BYTES]; // 1 MB
            long read = 0;
            int bytesRead;
            int lastPercent = -1; // để tránh spam progress lặp lại cùng %

            while ((bytesRead = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                read += bytesRead;

                // Without a positive Content-Length no percentages are sent until the final 100.
                if (total.HasValue && total.Value > 0 && progress != null)
                {
                    int percent = (int)((read * 100L) / total.Value);
                    // Only changes are reported, so a file of any size produces at most 101
                    // reports.
                    if (percent != lastPercent)
                    {
                        progress.Report(percent);   // UI thread xử lý trong Report
                        lastPercent = percent;
                    }
                }
            }

            progress?.Report(100);
            return destinationPath;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One installable entry: Id, or Title when Id is blank, deduplicates the grid, Url is
        /// downloaded, an empty FileName takes the name from the URL, and SilentArgs are passed at
        /// launch.
        /// </summary>
        private sealed class AppSpec
        {
            public string Id;
            public string Title;
            public string Url;
            public string FileName;
            public string SilentArgs;

            public AppSpec(string id, string title, string url, string fileName, string silentArgs)
            {
                Id = id;
                Title = title;
                Url = url;
                FileName = fileName;
                SilentArgs = silentArgs;
            }
        }

        /// <summary>
        /// Shape of the update JSON; lower-case names match its keys through case-insensitive
        /// deserialization, and version and url must be non-blank after trimming.
        /// </summary>
        private sealed class UpdateInfo
        {
            public string? version { get; set; }
            public string? url { get; set; }
            public bool mandatory { get; set; }
            public string? notes { get; set; }
        }
    }
}
