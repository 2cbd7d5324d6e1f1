/*
 * STAND-IN for the Microsoft Edge WebView2 SDK (Microsoft.Web.WebView2.Core and .WinForms), which
 * needs Windows. It is not a renderer: it hands each control's page to Debian's Chromium, started
 * headless with a DevTools port on 127.0.0.1 and the user-data folder given to
 * CoreWebView2Environment.CreateAsync, and speaks the DevTools protocol to one page target per
 * control. Only the members Lanravik calls exist. Virtual host mappings are served through request
 * interception, window.chrome.webview is injected into every document, and events are raised on the
 * thread that created the control. The page is mirrored into the control through a screencast, and
 * WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS (for example --remote-debugging-port=9222) is passed on, so
 * a person or a check can open the page in DevTools and click it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    /// <summary>
    /// The stub reads only IsWebMessageEnabled, and only for messages coming from the page. The
    /// other three switches change nothing here, whereas WebView2 uses them to turn DevTools, host
    /// objects and the default context menu on and off.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// These arguments carry no IsNewDocument, unlike WebView2's SourceChanged arguments, which
    /// tell whether the change brought a new document.
    /// </summary>
    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    /// <summary>A file handed along with a web message; Chromium gives pages no disk paths, so none arrive here.</summary>
    public class CoreWebView2File { public string Path { get; internal set; } }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
        public IReadOnlyList<object> AdditionalObjects { get; internal set; } = new object[0];
    }

    public class CoreWebView2Environment {
        internal string UserDataFolder, BrowserFolder;
        static readonly Dictionary<string, Chromium> browsers = new Dictionary<string, Chromium>();

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
            var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2"));
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = folder, BrowserFolder = browserExecutableFolder });
        }

        /// <summary>One Chromium process per user-data folder, as WebView2 shares one browser process per folder.</summary>
        internal Task<Chromium> Browser() {
            lock (browsers) {
                if (!browsers.TryGetValue(UserDataFolder, out var b) || b.Exited) browsers[UserDataFolder] = b = new Chromium(this, browsers.Count == 0);
                return b.Started;
            }
        }
    }

    /// <summary>A headless Chromium process and the DevTools port it listens on.</summary>
    internal sealed class Chromium {
        readonly Process process;
        internal readonly Task<Chromium> Started;
        internal int Port;
        internal bool Exited => process.HasExited;

        internal Chromium(CoreWebView2Environment env, bool first) {
            Directory.CreateDirectory(env.UserDataFolder);
            var extra = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
            var port = Regex.Match(extra, @"--remote-debugging-port=(\d+)");
            // Only the first browser can take a fixed port; later ones let Chromium choose.
            if (port.Success && !first) extra = extra.Replace(port.Value, "");
            var portFile = Path.Combine(env.UserDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            // When a browser folder is given, this stub starts a file named chromium from that
            // folder, whereas WebView2 looks there for its Edge WebView2 runtime. Without a folder
            // it starts LANRAVIK_CHROMIUM or /usr/bin/chromium.
            var exe = env.BrowserFolder == null ? Environment.GetEnvironmentVariable("LANRAVIK_CHROMIUM") ?? "/usr/bin/chromium" : Path.Combine(env.BrowserFolder, "chromium");
            var args = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --window-size=1200,800"
                + " --remote-debugging-address=127.0.0.1 " + (port.Success && first ? "" : "--remote-debugging-port=0 ") + extra + " \"--user-data-dir=" + env.UserDataFolder + "\" about:blank";
            process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { if (!process.HasExited) process.Kill(); } catch { } };
            var fixedPort = port.Success && first;
            if (fixedPort) Port = int.Parse(port.Groups[1].Value);
            Started = Task.Run(async () => {
                for (var i = 0; i < 300 && !process.HasExited; i++) {
                    // Chromium writes DevToolsActivePort only when it chose the port itself.
                    try {
                        if (!fixedPort) { var lines = File.ReadAllLines(portFile); if (lines.Length > 0 && int.TryParse(lines[0], out Port)) return this; }
                        else using (var probe = new System.Net.Sockets.TcpClient()) { probe.Connect("127.0.0.1", Port); return this; }
                    } catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException) { }
                    await Task.Delay(100);
                }
                throw new Exception("Chromium 未能启动：" + exe);
            });
        }

        /// <summary>Opens a new page target and connects to it.</summary>
        internal async Task<DevTools> NewPage() {
            using (var http = new HttpClient()) {
                var res = await http.PutAsync("http://127.0.0.1:" + Port + "/json/new?about:blank", new StringContent(""));
                var target = DevTools.Parse(await res.Content.ReadAsStringAsync());
                var tools = new DevTools((string)target["id"]);
                await tools.Connect((string)target["webSocketDebuggerUrl"]);
                return tools;
            }
        }
    }

    /// <summary>One DevTools protocol connection: numbered calls, and events in order on one worker thread.</summary>
    internal sealed class DevTools {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly BlockingCollection<Dictionary<string, object>> events = new BlockingCollection<Dictionary<string, object>>();
        readonly object sendLock = new object();
        Task sending = Task.FromResult(0);
        int seq;
        internal readonly string TargetId;
        internal Action<string, Dictionary<string, object>> OnEvent = (m, p) => { };

        internal DevTools(string targetId) { TargetId = targetId; }
        internal static Dictionary<string, object> Parse(string s) => json.Deserialize<Dictionary<string, object>>(s);
        internal static string Json(object o) => json.Serialize(o);

        internal async Task Connect(string url) {
            socket.Options.KeepAliveInterval = TimeSpan.Zero;
            await socket.ConnectAsync(new Uri(url), CancellationToken.None);
            new Thread(Receive) { IsBackground = true }.Start();
            new Thread(() => { foreach (var e in events.GetConsumingEnumerable()) { try { OnEvent((string)e["method"], e.ContainsKey("params") ? e["params"] as Dictionary<string, object> : null); } catch (Exception ex) { Trace.WriteLine(ex); } } }) { IsBackground = true }.Start();
        }

        void Receive() {
            var buffer = new byte[1 << 16];
            try {
                while (socket.State == WebSocketState.Open) {
                    using (var ms = new MemoryStream()) {
                        WebSocketReceiveResult r;
                        do { r = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult(); ms.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        var m = Parse(Encoding.UTF8.GetString(ms.ToArray()));
                        if (m.ContainsKey("id")) { if (calls.TryRemove(Convert.ToInt32(m["id"]), out var call)) call.TrySetResult(m); }
                        else events.Add(m);
                    }
                }
            } catch (Exception) { }
            foreach (var call in calls.Values) call.TrySetException(new IOException("Chromium 连接已断开"));
            events.CompleteAdding();
        }

        /// <summary>Sends in call order; the result is the reply's result member, and an error reply throws.</summary>
        internal Task<Dictionary<string, object>> Call(string method, object parameters = null) {
            var id = Interlocked.Increment(ref seq);
            var done = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            calls[id] = done;
            var bytes = Encoding.UTF8.GetBytes(Json(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } }));
            lock (sendLock) sending = sending.ContinueWith(_ => socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait()).ContinueWith(t => { if (t.IsFaulted) done.TrySetException(t.Exception.GetBaseException()); });
            return done.Task.ContinueWith(t => {
                var m = t.GetAwaiter().GetResult();
                if (m.ContainsKey("error")) throw new Exception(method + ": " + Convert.ToString((m["error"] as Dictionary<string, object>)?["message"]));
                return m.ContainsKey("result") ? m["result"] as Dictionary<string, object> : new Dictionary<string, object>();
            }, TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    public class CoreWebView2 {
        const string Binding = "__lanravikPost";
        const string Bridge = "(()=>{const ls=[];const c=window.chrome=window.chrome||{};c.webview={postMessage:m=>window." + Binding + "(JSON.stringify(m)),"
            + "addEventListener:(t,f)=>{if(t==='message')ls.push(f)},removeEventListener:(t,f)=>{const i=ls.indexOf(f);if(i>=0)ls.splice(i,1)}};"
            + "Object.defineProperty(window,'__lanravikDeliver',{value:d=>ls.slice().forEach(f=>f({data:d}))});})()";
        readonly DevTools tools;
        readonly SynchronizationContext ui;
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> frames = new Dictionary<string, string>();
        readonly Dictionary<string, string> contexts = new Dictionary<string, string>();
        internal Action SourceChangedInternal = () => { };
        internal Action<System.Drawing.Image> Frame = i => { };

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        CoreWebView2(DevTools tools, SynchronizationContext ui) { this.tools = tools; this.ui = ui; tools.OnEvent = OnEvent; }

        internal static async Task<CoreWebView2> Create(CoreWebView2Environment env, SynchronizationContext ui) {
            var browser = await env.Browser().ConfigureAwait(false);
            var view = new CoreWebView2(await browser.NewPage().ConfigureAwait(false), ui);
            var t = view.tools;
            await Task.WhenAll(t.Call("Page.enable"), t.Call("Runtime.enable"), t.Call("Runtime.addBinding", new { name = Binding }),
                t.Call("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge }),
                t.Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", requestStage = "Request" } } })).ConfigureAwait(false);
            return view;
        }

        /// <summary>Runs a handler on the control's thread and waits for it, so a handler's Cancel or Handled is seen.</summary>
        void OnUi(Action a) { if (ui == null) a(); else ui.Send(_ => a(), null); }

        void OnEvent(string method, Dictionary<string, object> p) {
            switch (method) {
                case "Fetch.requestPaused": Paused(p); break;
                case "Page.frameNavigated": {
                    var frame = (Dictionary<string, object>)p["frame"];
                    var url = (string)frame["url"] + (frame.ContainsKey("urlFragment") ? (string)frame["urlFragment"] : "");
                    lock (frames) frames[(string)frame["id"]] = url;
                    if (!frame.ContainsKey("parentId")) { Source = url; OnUi(SourceChangedInternal); }
                    break;
                }
                case "Page.navigatedWithinDocument":
                    lock (frames) frames[(string)p["frameId"]] = (string)p["url"];
                    if ((string)p["frameId"] == tools.TargetId) { Source = (string)p["url"]; OnUi(SourceChangedInternal); }
                    break;
                case "Runtime.executionContextCreated": {
                    var c = (Dictionary<string, object>)p["context"];
                    if (c["auxData"] is Dictionary<string, object> aux && aux.ContainsKey("frameId")) lock (frames) contexts[Convert.ToString(c["id"])] = (string)aux["frameId"];
                    break;
                }
                case "Runtime.bindingCalled": {
                    if ((string)p["name"] != Binding || !Settings.IsWebMessageEnabled) break;
                    string source;
                    lock (frames) source = contexts.TryGetValue(Convert.ToString(p["executionContextId"]), out var f) && frames.TryGetValue(f, out var u) ? u : Source;
                    var args = new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = (string)p["payload"] };
                    OnUi(() => WebMessageReceived?.Invoke(this, args));
                    break;
                }
                case "Page.windowOpen": {
                    // Handled is never read after the handlers run, so no window opens whether or
                    // not a handler sets it. WebView2 opens a popup window when the event is left
                    // unhandled.
                    var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)p["url"] };
                    OnUi(() => NewWindowRequested?.Invoke(this, args));
                    break;
                }
                case "Page.screencastFrame":
                    _ = tools.Call("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
                    using (var ms = new MemoryStream(Convert.FromBase64String((string)p["data"]))) { var image = System.Drawing.Image.FromStream(ms); OnUi(() => Frame(image)); }
                    break;
            }
        }

        /// <summary>
        /// Every request stops here: main-frame documents first pass NavigationStarting, mapped
        /// virtual hosts are answered from their folders, and the rest go on to the network.
        /// </summary>
        void Paused(Dictionary<string, object> p) {
            var id = p["requestId"];
            var url = (string)((Dictionary<string, object>)p["request"])["url"];
            if ((string)p["resourceType"] == "Document" && (string)p["frameId"] == tools.TargetId) {
                var args = new CoreWebView2NavigationStartingEventArgs { Uri = url };
                OnUi(() => NavigationStarting?.Invoke(this, args));
                if (args.Cancel) { _ = tools.Call("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }); return; }
            }
            var u = new Uri(url);
            string folder;
            lock (hosts) if (!hosts.TryGetValue(u.Host, out folder)) folder = null;
            if (folder == null) { _ = tools.Call("Fetch.continueRequest", new { requestId = id }); return; }
            var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
            var found = path.StartsWith(Path.GetFullPath(folder).TrimEnd('/') + "/") && File.Exists(path);
            var types = new Dictionary<string, string> { { ".html", "text/html; charset=utf-8" }, { ".js", "text/javascript; charset=utf-8" }, { ".css", "text/css; charset=utf-8" }, { ".json", "application/json" }, { ".png", "image/png" }, { ".svg", "image/svg+xml" } };
            _ = tools.Call("Fetch.fulfillRequest", new {
                requestId = id, responseCode = found ? 200 : 404,
                responseHeaders = new[] { new { name = "Content-Type", value = found && types.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out var t) ? t : "application/octet-stream" } },
                body = found ? Convert.ToBase64String(File.ReadAllBytes(path)) : ""
            });
        }

        /// <summary>
        /// accessKind is ignored, so every request to the host is answered from the folder whatever
        /// it says. WebView2 uses it to decide whether pages of other origins may load resources
        /// from the host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { lock (hosts) hosts[hostName] = Path.GetFullPath(folderPath); }
        public void Navigate(string uri) { _ = tools.Call("Page.navigate", new { url = uri }); }
        public void PostWebMessageAsJson(string webMessageAsJson) { _ = tools.Call("Runtime.evaluate", new { expression = "window.__lanravikDeliver&&window.__lanravikDeliver(" + webMessageAsJson + ")" }); }

        /// <summary>The script's value as JSON ("null" for undefined); a thrown error becomes an exception with its text.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript) {
            // awaitPromise makes a script that ends in a Promise give its settled value here.
            // WebView2's ExecuteScriptAsync does not wait on a promise and gives it back
            // serialized as an empty object.
            var r = await tools.Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = true }).ConfigureAwait(false);
            if (r.ContainsKey("exceptionDetails")) {
                var d = (Dictionary<string, object>)r["exceptionDetails"];
                var ex = d.ContainsKey("exception") ? d["exception"] as Dictionary<string, object> : null;
                var text = ex != null && ex.ContainsKey("description") ? (string)ex["description"] : (string)d["text"];
                throw new Exception(Regex.Replace(text.Split('\n')[0], "^(Uncaught )?Error: ", ""));
            }
            var result = (Dictionary<string, object>)r["result"];
            return result.ContainsKey("value") ? DevTools.Json(result["value"]) : "null";
        }

        Dictionary<string, object> History() => tools.Call("Page.getNavigationHistory").GetAwaiter().GetResult();
        int Step(int by) {
            var h = History();
            var i = Convert.ToInt32(h["currentIndex"]) + by;
            var entries = (System.Collections.ArrayList)h["entries"];
            return i >= 0 && i < entries.Count ? Convert.ToInt32(((Dictionary<string, object>)entries[i])["id"]) : -1;
        }
        internal bool CanGo(int by) => Step(by) >= 0;
        internal void Go(int by) { var id = Step(by); if (id >= 0) _ = tools.Call("Page.navigateToHistoryEntry", new { entryId = id }); }
        internal void Reload() { _ = tools.Call("Page.reload"); }

        /// <summary>Lays the page out at the control's size and mirrors it there.</summary>
        internal void Resize(int width, int height) {
            if (width < 1 || height < 1) return;
            _ = tools.Call("Emulation.setDeviceMetricsOverride", new { width, height, deviceScaleFactor = 1, mobile = false });
            _ = tools.Call("Page.startScreencast", new { format = "png", maxWidth = width, maxHeight = height });
        }
        internal void Click(int x, int y) {
            foreach (var type in new[] { "mousePressed", "mouseReleased" }) _ = tools.Call("Input.dispatchMouseEvent", new { type, x, y, button = "left", clickCount = 1 });
        }
        /// <summary>A key going down or up, as the control's key events give it; typed text follows as Char.</summary>
        internal void Key(string type, System.Windows.Forms.Keys code) {
            var key = code == System.Windows.Forms.Keys.Back ? "Backspace" : code == System.Windows.Forms.Keys.Return ? "Enter" : code >= System.Windows.Forms.Keys.Left && code <= System.Windows.Forms.Keys.Down ? "Arrow" + code : code.ToString();
            _ = tools.Call("Input.dispatchKeyEvent", new { type, windowsVirtualKeyCode = (int)code, key });
        }
        internal void Char(char c) { _ = tools.Call("Input.dispatchKeyEvent", new { type = "char", text = c.ToString() }); }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : System.Windows.Forms.Control {
        System.Drawing.Image frame;
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        /// <summary>
        /// Here Source can only be read. WebView2's Source can also be set, and setting it
        /// navigates.
        /// </summary>
        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);
        public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGo(-1);
        public bool CanGoForward => CoreWebView2 != null && CoreWebView2.CanGo(1);
        public void GoBack() => CoreWebView2?.Go(-1);
        public void GoForward() => CoreWebView2?.Go(1);
        public void Reload() => CoreWebView2?.Reload();

        // Not double-buffered: under Mono a double-buffered control's painting never reaches the
        // screen. The background is painted only until the first frame, so frames do not flicker.
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e) { if (frame == null) base.OnPaintBackground(e); }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 != null) return;
            var view = await CoreWebView2.Create(environment ?? await CoreWebView2Environment.CreateAsync(), SynchronizationContext.Current);
            view.SourceChangedInternal = () => SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            view.Frame = image => { frame?.Dispose(); frame = image; Invalidate(); };
            CoreWebView2 = view;
            view.Resize(ClientSize.Width, ClientSize.Height);
        }

        public Task<string> ExecuteScriptAsync(string script) => CoreWebView2.ExecuteScriptAsync(script);

        protected override void OnResize(EventArgs e) { base.OnResize(e); CoreWebView2?.Resize(ClientSize.Width, ClientSize.Height); }
        protected override void OnMouseClick(System.Windows.Forms.MouseEventArgs e) { base.OnMouseClick(e); Focus(); CoreWebView2?.Click(e.X, e.Y); }
        // Every key goes to the page, Tab and the arrows included; control characters other than Enter are not typed.
        protected override bool IsInputKey(System.Windows.Forms.Keys keyData) => true;
        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e) { base.OnKeyDown(e); CoreWebView2?.Key("rawKeyDown", e.KeyCode); }
        protected override void OnKeyUp(System.Windows.Forms.KeyEventArgs e) { base.OnKeyUp(e); CoreWebView2?.Key("keyUp", e.KeyCode); }
        protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e) { base.OnKeyPress(e); if (e.KeyChar >= ' ' || e.KeyChar == '\r') CoreWebView2?.Char(e.KeyChar); }
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            base.OnPaint(e);
            if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
        }
    }
}
