/*
 * Hosts the main WebView2 page and brokers its requests. The page posts JSON messages carrying an
 * id, an op and data. OnMessage checks the sender, registers a cancellation source under the id
 * and awaits Dispatch, which routes the op to static helpers or to this form's own dialogs,
 * embedded browser and speech. Post returns every reply tagged with the same id: streamed delta,
 * reasoning or draft pieces first, then a final ok/result or error. The first "ready" message
 * starts update checks every six hours, and closing the form cancels every running request and the
 * update work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Lanravik {
    internal class Shell : Form {
        /// <summary>
        /// Set by the first "ready" message; while it is false, StartUpdates runs, so the update
        /// timer handler is attached once.
        /// </summary>
        public bool Ready;
        /// <summary>
        /// Test mode: the window closes once the page reports ready or after 25 seconds, and skips
        /// update checks and the startup error dialog.
        /// </summary>
        bool smoke;
        readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Request id to cancellation source, present only while that request's Dispatch is
        /// running; the "cancel" op looks ids up here.
        /// </summary>
        readonly Dictionary<string, System.Threading.CancellationTokenSource> runs = new Dictionary<string, System.Threading.CancellationTokenSource>();
        PageBrowser browser;
        System.Speech.Synthesis.SpeechSynthesizer voice;
        /// <summary>
        /// Cancelled when the form closes, so an update fetch still in progress stops and its
        /// result is ignored.
        /// </summary>
        readonly System.Threading.CancellationTokenSource updateLifetime = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Six hours is 21,600,000 ms, which fits in the int Interval.
        /// </summary>
        readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds };
        const string ReminderFile = "update-reminder.txt";
        const string DownloadPage = "https://downloads.example/#downloads";
        bool checkingUpdates;
        /// <summary>
        /// Reminder text last written by the update check. It is loaded lazily from ReminderFile on
        /// the first check and handed to the feed to decide whether to prompt again.
        /// </summary>
        string lastReminder;

        public Shell(bool test) {
            smoke = test;
            Text = "Lanravik";
            Width = 1220;
            Height = 820;
            MinimumSize = new System.Drawing.Size(740, 500);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Controls.Add(web);
            Shown += async (s, e) => await Start();
            FormClosing += (s, e) => {
                updateTimer.Dispose();
                updateLifetime.Cancel();
                updateLifetime.Dispose();
                // Iterates a copy, so requests that finish and remove themselves cannot disturb
                // the loop.
                foreach (var item in runs.Values.ToArray()) item.Cancel();
                Terminals.CloseAll();
                voice?.Dispose();
            };
        }

        /// <summary>
        /// Creates the embedded browser on demand as a borderless child control of this form, and
        /// makes a new one if the previous one was disposed.
        /// </summary>
        PageBrowser Browser() {
            if (browser == null || browser.IsDisposed) { browser = new PageBrowser { TopLevel = false, FormBorderStyle = FormBorderStyle.None }; Controls.Add(browser); }
            return browser;
        }

        async System.Threading.Tasks.Task Start() {
            try {
                Directory.CreateDirectory(Core.Root);
                // Keeps the page's profile data in its own folder under Core.Root, apart from the
                // embedded browser's "Browser" folder.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(Core.Root, "WebView"));
                await web.EnsureCoreWebView2Async(env);
                var view = web.CoreWebView2;
                view.Settings.AreDevToolsEnabled = false;
                view.Settings.AreHostObjectsAllowed = false;
                view.Settings.AreDefaultContextMenusEnabled = false;
                // Serves the ui folder under the virtual host name; Deny keeps pages from other
                // origins from loading these files.
                view.SetVirtualHostNameToFolderMapping("lanravik.local", Path.Combine(Core.App, "ui"), Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);
                // Only the index page may load; every other navigation, including links clicked
                // inside it, is cancelled.
                view.NavigationStarting += (s, e) => { if (e.Uri != "https://lanravik.local/index.html") e.Cancel = true; };
                view.NewWindowRequested += (s, e) => e.Handled = true;
                view.WebMessageReceived += OnMessage;
                view.Navigate("https://lanravik.local/index.html");
                // In test mode this is the fallback close if the page never sends "ready".
                if (smoke) { await System.Threading.Tasks.Task.Delay(25000); if (!IsDisposed) Close(); }
            } catch (Exception ex) {
                // Any startup failure is reported as a possibly missing WebView2 runtime, with an
                // offer to open its download page; the window then closes either way.
                if (!smoke && MessageBox.Show("窗口启动失败。请确认已安装 Microsoft Edge WebView2 Runtime。\n" + ex.Message + "\n打开微软官方下载页？", "Lanravik", MessageBoxButtons.YesNo) == DialogResult.Yes) Core.Open("https://developer.microsoft.com/microsoft-edge/webview2/");
                Close();
            }
        }

        void Post(object data) {
            // Drops messages once the form is disposed or before WebView2 exists, so results that
            // arrive late from a closed window are discarded.
            if (IsDisposed || web.CoreWebView2 == null) return;
            web.CoreWebView2.PostWebMessageAsJson(Core.Json(data));
        }

        async void OnMessage(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e) {
            // Ignores messages from any document other than the index page.
            if (e.Source != "https://lanravik.local/index.html") return;
            string id = "";
            try {
                var m = Core.Obj(e.WebMessageAsJson);
                id = Core.S(m, "id");
                // An empty id, or one longer than 90 characters, is dropped without any reply.
                if (id.Length > 90 || id == "") return;
                var op = Core.S(m, "op");
                // Missing or non-object data becomes an empty dictionary, so handlers can read
                // keys without null checks.
                var d = (m.ContainsKey("data") ? m["data"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
                if (op == "readAttachment") {
                    // For attachments, the first file object sent with the message replaces "path"
                    // with that file's real disk path.
                    var file = e.AdditionalObjects?.OfType<Microsoft.Web.WebView2.Core.CoreWebView2File>().FirstOrDefault();
                    if (file != null) d["path"] = file.Path;
                }
                // Cancels the request named by data.id and always answers ok, even for an unknown
                // id. The cancelled request then sends its own stopped error.
                if (op == "cancel") { if (runs.TryGetValue(Core.S(d, "id"), out var x)) x.Cancel(); Post(new { id, ok = true }); return; }
                using (var cts = new System.Threading.CancellationTokenSource()) {
                    // Registering before Dispatch lets a later "cancel" find this request. Reusing
                    // an id that is still running makes Add throw, and that failure is sent back
                    // as an error under the same id.
                    runs.Add(id, cts);
                    try {
                        // The three callbacks stream partial output under the same id: delta text,
                        // reasoning text, and draft pieces as index, name and fragment.
                        var value = await Dispatch(op, d, cts.Token, t => Post(new { id, delta = t }), t => Post(new { id, reasoning = t }), (index, name, fragment) => Post(new { id, draft = new { index, name, fragment } }));
                        // The finally block removes the id on success, failure or cancel. The
                        // catch below turns OperationCanceledException into the fixed stopped
                        // message and any other exception into its base exception's message.
                        Post(new { id, ok = true, result = value });
                    } finally { runs.Remove(id); }
                }
            } catch (Exception ex) { Post(new { id, ok = false, error = ex is OperationCanceledException ? "已停止" : ex.GetBaseException().Message }); }
        }

        async System.Threading.Tasks.Task<object> Dispatch(string op, Dictionary<string, object> d, System.Threading.CancellationToken ct, Action<string> delta, Action<string> reasoning, Action<int, string, string> draft) {
            // Only browserLayout uses scale and Px. They map page coordinates to form pixels: with
            // a client width of 1200 and a viewport of 800, scale is 1.5, so x = 100 becomes 150.
            double scale = 0;
            int Px(string k) => (int)Math.Round(Convert.ToDouble(d[k]) * scale);
            switch (op) {
                case "checkUpdates":
                    return await CheckForUpdates(true);
                case "ready":
                    if (!Ready && !smoke) StartUpdates();
                    Ready = true;
                    if (smoke) BeginInvoke(new Action(Close));
                    return true;
                case "load": return Core.Obj(Core.Load("workspace.json", "{}"));
                case "save": Core.Save("workspace.json", Core.Json(d)); return true;
                case "engines": return await OfficialCli.Discover(ct);
                case "engineAction": return OfficialCli.Launch(d);
                case "config": return Model.Config();
                // The fetchModels and testConnection sub-ops query models with the final flag
                // true; every other sub-op stores configuration.
                case "configure": return Core.S(d, "op") == "fetchModels" || Core.S(d, "op") == "testConnection" ? await Model.Models(d, ct, true) : Model.Configure(d);
                case "usage": return await Model.Usage(ct);
                case "models": return await Model.Models(d, ct, false);
                case "chat": return await Model.Chat(d, ct, delta, reasoning, draft);
                case "generateImage": return await Model.Image(d, ct);
                case "worktree": return await Worktrees.Run(d, ct);
                case "remoteDiff": return await RemoteReview.Fetch(Core.S(d, "url"), ct);
                case "rules": return ProjectRules.Get(d);
                case "hunks": return await GitReview.Run(d, ct);
                case "terminal": return Terminals.Run(d);
                // Returns null when the folder dialog is cancelled.
                case "chooseProject":
                    using (var f = new FolderBrowserDialog { Description = "选择项目的工作目录" })
                        return f.ShowDialog(this) == DialogResult.OK ? Files.AddRoot(f.SelectedPath) : null;
                case "newProject":
                    return Files.NewProject(Core.S(d, "name"));
                case "delivered":
                    return Files.Delivered(d);
                case "saveArtifact":
                    // Asks before saving only when the artifact has no project, the request's
                    // permission is not "full", approvedOnce is not "true" (case-insensitive) and
                    // the saved workspace "perm" is not "full". Declining throws
                    // OperationCanceledException, which the page sees as the stopped error.
                    if (Core.S(d, "project") == "" && Core.S(d, "permission") != "full" && !string.Equals(Core.S(d, "approvedOnce"), "true", StringComparison.OrdinalIgnoreCase) && Core.S(Core.Obj(Core.Load("workspace.json", "{}")), "perm") != "full" && MessageBox.Show(this, "保存到输出目录？\n" + Core.S(d, "path", Core.S(d, "name")), "保存文件", MessageBoxButtons.OKCancel) != DialogResult.OK) throw new OperationCanceledException();
                    return Files.SaveArtifact(d);
                case "project": return await Files.Project(d, ct);
                case "readAttachment": return await Files.ReadAttachment(Core.S(d, "path"), ct);
                case "import": return Files.Import(this);
                case "export": return Files.Export(this, d);
                case "screenshotImport": return Files.StoreScreenshot(d);
                case "screenshotOCR": return await Files.Ocr(Core.S(d, "id"), ct);
                case "asset": return Core.S(d, "op") == "attach" ? await Files.Attach(d, ct) : Files.Asset(d);
                // Only absolute http or https addresses without user info are opened; new Uri
                // throws on relative or malformed input.
                case "openURL": var u = new Uri(Core.S(d, "url")); if (!new[] { "https", "http" }.Contains(u.Scheme) || u.UserInfo != "") throw new Exception("无效网页地址"); Core.Open(u.AbsoluteUri); return true;
                case "clipboard": Clipboard.SetText(Core.S(d, "text")); return true;
                // Creates the synthesizer on first use and cancels any speech in progress, so only
                // the latest text is spoken.
                case "speak": if (voice == null) voice = new System.Speech.Synthesis.SpeechSynthesizer(); voice.SpeakAsyncCancelAll(); voice.SpeakAsync(Core.S(d, "text")); return true;
                case "link": return LocalLink.Open(Core.S(d, "url"), Core.S(d, "project"));
                case "outputFolder": Files.OpenOutputFolder(d); return true;
                case "browserLayout":
                    // Any value of "visible" other than "true" (case-insensitive) hides the
                    // browser but keeps it for later.
                    if (!string.Equals(Core.S(d, "visible"), "true", StringComparison.OrdinalIgnoreCase)) { browser?.Hide(); return true; }
                    // The viewport divisor is kept at 1 or more, and width and height are kept at
                    // 1 or more, so a zero-sized layout still gives valid bounds.
                    var b = Browser(); scale = web.ClientSize.Width / Math.Max(1, Convert.ToDouble(d["viewport"])); b.SetBounds(Px("x"), Px("y"), Math.Max(1, Px("width")), Math.Max(1, Px("height"))); b.Show(); b.BringToFront();
                    // The "show" op forces the browser's WebView2 to initialize on its first
                    // layout.
                    return await b.Action(Core.Dict("op", "show"));
                case "browser": return await Browser().Action(d);
                case "chromeSetup":
                    Bridge.Register();
                    Core.Open(Path.Combine(Core.App, "ChromeExtension"));
                    return Path.Combine(Core.App, "ChromeExtension");
                case "chrome":
                    // Only these extension ops are passed to the bridge; any other op fails before
                    // a request is made.
                    if (!new[] { "tabs", "switchTab", "ping", "status", "read", "inspect", "click", "fill", "pressKey", "select", "screenshot", "scroll", "navigate", "panelSync", "detach" }.Contains(Core.S(d, "op"))) throw new Exception("未知浏览器动作");
                    return await Bridge.Request(d, ct);
                case "sheet": return Books.Sheet(Core.S(d, "name"), Core.S(d, "text"));
                case "stdioChoose": return StdioPlugin.Choose(this);
                // Plugin ids starting with "stdio:" go to the stdio plugin runner; all others go
                // to Plugins.
                case "plugin": return Core.S(d, "id").StartsWith("stdio:") ? await StdioPlugin.Run(d, ct) : await Plugins.Run(d, ct);
                // The "ocr" and "screenshot" sub-ops read a window through ScreenTool, with the
                // OCR flag set only for "ocr". Every other desktop op runs Desktop.Run on the
                // thread pool.
                case "desktop": if (Core.S(d, "op") == "ocr" || Core.S(d, "op") == "screenshot") return await ScreenTool.Read(Core.S(d, "window"), Core.S(d, "op") == "ocr", ct); else return await System.Threading.Tasks.Task.Run<object>(() => Desktop.Run(d), ct);
                default: throw new Exception("未知操作");
            }
        }

        /// <summary>
        /// Attaches the timer handler, starts the timer and runs one check at once without awaiting
        /// it; its result is discarded.
        /// </summary>
        void StartUpdates() {
            updateTimer.Tick += async (_, __) => await CheckForUpdates(false);
            updateTimer.Start();
            _ = CheckForUpdates(false);
        }

        async System.Threading.Tasks.Task<string> CheckForUpdates(bool manual) {
            // The flag is checked and set before the first await, so a tick or page request that
            // arrives while a check is pending gets the busy message.
            if (checkingUpdates) return "正在检查更新，请稍候。";
            checkingUpdates = true;
            var ct = updateLifetime.Token;
            try {
                var feed = await System.Threading.Tasks.Task.Run(() => UpdateFeed.Fetch(ct, null), ct);
                // If the form closed during the fetch, the check returns an empty result and shows
                // no dialog.
                if (ct.IsCancellationRequested || IsDisposed) return "";
                // A failed read leaves lastReminder null, so the next check tries the file again.
                if (lastReminder == null) { try { lastReminder = Core.Load(ReminderFile, ""); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { } }
                var now = DateTime.UtcNow;
                // The feed decides from the current version, the manual flag, the last reminder
                // and the UTC time. If it says no, the up-to-date text is returned, which only a
                // manual check shows.
                if (!feed.ShouldPrompt(new Version(UpdateFeed.Current), manual, lastReminder, now)) return "当前已是最新版本。";
                // The reminder is stored before the dialog opens, so it counts whichever button is
                // chosen.
                lastReminder = feed.Reminder(now);
                try { Core.Save(ReminderFile, lastReminder); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                if (ConfirmDownload(feed)) {
                    // If the default browser cannot be opened, the download page address is shown
                    // in a message box.
                    try { Core.Open(DownloadPage); } catch (Exception) { MessageBox.Show(this, "无法打开默认浏览器，请访问\n" + DownloadPage, "Lanravik 更新"); }
                }
                return "";
            } catch (Exception) {
                // Any other failure, including the fetch, becomes the retry-later text; finally
                // always clears the busy flag.
                return "暂时无法检查更新，请稍后重试。";
            } finally { checkingUpdates = false; }
        }

        /// <summary>
        /// Builds a modal, auto-sized dialog from the feed's release number and notes. It returns
        /// true only when the download button closes it.
        /// </summary>
        bool ConfirmDownload(UpdateFeed feed) {
            using (var form = new Form {
                Text = "Lanravik 更新", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ShowIcon = false, AutoScaleMode = AutoScaleMode.Dpi,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(18), Font = System.Drawing.SystemFonts.MessageBoxFont
            }) using (var bold = new System.Drawing.Font(form.Font, System.Drawing.FontStyle.Bold)) {
                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                var title = new Label { AutoSize = true, Font = bold, Text = "发现新版本 Lanravik " + feed.Release.ToString(3) };
                // A maximum width of 390 with height 0 makes the label wrap and grow downward;
                // UseMnemonic false shows any "&" in the notes literally.
                var body = new Label { MaximumSize = new System.Drawing.Size(390, 0), AutoSize = true, UseMnemonic = false, Margin = new Padding(3, 10, 3, 15), Text = "当前版本 " + UpdateFeed.Current + (feed.Notes == "" ? "" : "\n\n" + feed.Notes) + "\n\n将使用默认浏览器打开官网下载页。选择稍后提醒，24 小时内不再提示此版本。" };
                var later = new Button { Text = "稍后提醒", AutoSize = true, DialogResult = DialogResult.Cancel };
                var open = new Button { Text = "前往下载页", AutoSize = true, DialogResult = DialogResult.OK };
                var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right };
                actions.Controls.AddRange(new Control[] { later, open });
                panel.Controls.AddRange(new Control[] { title, body, actions });
                form.Controls.Add(panel);
                // Escape and Enter both close the dialog as the later button, so only clicking the
                // download button returns OK.
                form.CancelButton = later; form.AcceptButton = later;
                return form.ShowDialog(this) == DialogResult.OK;
            }
        }
    }
}
