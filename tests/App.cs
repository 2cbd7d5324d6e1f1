// Starts Lanravik.exe as a user would, with its own home folder, and drives its page over
// Chromium's DevTools port: each Op sends one request from the page and waits for its final reply.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Lanravik.Tests {
    public sealed class App : IDisposable {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Home = Path.Combine(Path.GetTempPath(), "lanravik-home-" + Guid.NewGuid().ToString("N"));
        public string Root => Path.Combine(Home, "data", "Lanravik", "Windows");
        public string Opened => Path.Combine(Home, "opened.txt");
        public Process Process;
        public readonly Feed Updates = new Feed();
        DevTools page;

        public App() => Start();

        /// <summary>Starts Lanravik and waits until its page is ready.</summary>
        public void Start() {
            var port = FreePort();
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Lanravik.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            start.EnvironmentVariables["WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"] = "--remote-debugging-port=" + port;
            start.EnvironmentVariables["LANRAVIK_UPDATE_FEED"] = Updates.Url;
            start.EnvironmentVariables["LANRAVIK_SPEECH_WAV"] = Path.Combine(Home, "speech.wav");
            // The stand-in CLIs (stubs/cli) come first on PATH.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/cli")) + ":" + Environment.GetEnvironmentVariable("PATH");
            // xdg-open hands what Core.Open opens to $BROWSER: here a script that notes it in Opened.
            Directory.CreateDirectory(Home);
            File.WriteAllText(Path.Combine(Home, "open.sh"), "#!/bin/sh\necho \"$1\" >> \"" + Opened + "\"\n");
            Run("chmod", "+x \"" + Path.Combine(Home, "open.sh") + "\"");
            start.EnvironmentVariables["BROWSER"] = Path.Combine(Home, "open.sh");
            // Under the X display xdg-open gives web addresses to the default http handler: open.sh too.
            Directory.CreateDirectory(Path.Combine(Home, "data", "applications"));
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            File.WriteAllText(Path.Combine(Home, "data", "applications", "open.desktop"), "[Desktop Entry]\nType=Application\nName=Open\nExec=" + Path.Combine(Home, "open.sh") + " %u\n");
            File.WriteAllText(Path.Combine(Home, ".config", "mimeapps.list"), "[Default Applications]\nx-scheme-handler/http=open.desktop\n");
            Process = Process.Start(start);
            page = Connect(port).GetAwaiter().GetResult();
        }

        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        static async Task<DevTools> Connect(int port) {
            using (var http = new System.Net.Http.HttpClient()) {
                for (var i = 0; i < 300; i++) {
                    try {
                        var pages = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(await http.GetStringAsync("http://127.0.0.1:" + port + "/json/list"));
                        var main = pages.FirstOrDefault(x => (string)x["url"] == "https://lanravik.local/index.html");
                        if (main != null) {
                            var tools = new DevTools((string)main["id"]);
                            await tools.Connect((string)main["webSocketDebuggerUrl"]);
                            // The page is usable once its script has sent ready and load.
                            await tools.Call("Runtime.evaluate", new { expression = "new Promise(ok=>{const t=setInterval(()=>{if(runs.r2&&runs.r2.reply){clearInterval(t);ok()}},30)})", awaitPromise = true });
                            return tools;
                        }
                    } catch (Exception) { }
                    await Task.Delay(100);
                }
            }
            throw new Exception("Lanravik's page did not open");
        }

        /// <summary>The final reply, with the streamed delta, reasoning and draft text the page showed.</summary>
        public Dictionary<string, object> Op(string op, object data = null) => OpAsync(op, data).GetAwaiter().GetResult();

        public async Task<Dictionary<string, object>> OpAsync(string op, object data = null) {
            var script = "new Promise(ok=>{const id=send(" + DevTools.Json(op) + "," + DevTools.Json(data ?? new { }) + ");const t=setInterval(()=>{const b=runs[id];if(b.reply){clearInterval(t);"
                + "ok(Object.assign({id,delta:b.querySelector('.delta').textContent,reasoning:b.querySelector('.reasoning').textContent,draft:b.querySelector('.draft').textContent},b.reply))}},30)})";
            var r = await page.Call("Runtime.evaluate", new { expression = script, awaitPromise = true, returnByValue = true });
            return (Dictionary<string, object>)((Dictionary<string, object>)r["result"])["value"];
        }

        /// <summary>Evaluates a script in the page and answers its value.</summary>
        public object Eval(string expression) {
            var r = page.Call("Runtime.evaluate", new { expression, awaitPromise = true, returnByValue = true }).GetAwaiter().GetResult();
            return ((Dictionary<string, object>)r["result"]).TryGetValue("value", out var v) ? v : null;
        }

        /// <summary>The result of a reply that must have succeeded.</summary>
        public object Ok(string op, object data = null) {
            var r = Op(op, data);
            Assert.True((bool)r["ok"], op + ": " + Core.S(r, "error"));
            return r.ContainsKey("result") ? r["result"] : null;
        }

        public string Error(string op, object data = null) {
            var r = Op(op, data);
            Assert.False((bool)r["ok"], op + " should fail");
            return (string)r["error"];
        }

        /// <summary>Waits for a top-level window with this title and sends it keys, as a person answering a dialog.</summary>
        public static void Answer(string title, string keys) => Window(title, id => Run("xdotool", "windowfocus --sync " + id + " key --window " + id + " " + keys));

        /// <summary>Clicks the window with this title at each x, y pair in turn.</summary>
        public static void Click(string title, params int[] xy) => Window(title, id => {
            for (var i = 0; i < xy.Length; i += 2) { Run("xdotool", "mousemove --window " + id + " " + xy[i] + " " + xy[i + 1] + " click 1"); Thread.Sleep(500); }
        });

        static void Window(string title, Action<string> act) {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30;) {
                var id = Run("xdotool", "search --name .").Split('\n').FirstOrDefault(x => x != "" && Run("xdotool", "getwindowname " + x).Trim() == title);
                if (id != null) { Thread.Sleep(300); act(id); return; }
                Thread.Sleep(100);
            }
            throw new Exception("no window " + title + ": " + string.Join(",", Run("xdotool", "search --name .").Split((char)10).Select(x => x == "" ? "" : Run("xdotool", "getwindowname " + x).Trim()).Distinct()));
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] e);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        /// <summary>Closes the window as its close button would (WM_DELETE_WINDOW) and waits for the program to end.</summary>
        public void Close() {
            Window("Lanravik", id => {
                var display = XOpenDisplay(null);
                var e = new long[24]; // an XClientMessageEvent: type, serial, send_event, display, window, message_type, format, data
                e[0] = 33; e[4] = long.Parse(id); e[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false); e[6] = 32; e[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
                XSendEvent(display, (IntPtr)e[4], false, IntPtr.Zero, e);
                XCloseDisplay(display);
            });
            Assert.True(Process.WaitForExit(20000), "Lanravik did not close");
        }

        /// <summary>The exit code of a Lanravik.exe run. Mono now and then hangs on its way out after Main has returned: such a run is killed and run again.</summary>
        public static int Exit(ProcessStartInfo start, int ms) {
            for (var run = 0; ; run++)
                using (var p = Process.Start(start)) {
                    if (p.WaitForExit(ms)) return p.ExitCode;
                    p.Kill();
                    Assert.Equal(0, run);
                }
        }

        public static string Run(string file, string args, string dir = null) {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir ?? Path.GetTempPath() });
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        public void Dispose() {
            try { if (!Process.HasExited) { Process.Kill(); Process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            Updates.Dispose();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }

        /// <summary>A loopback release feed whose version a test sets.</summary>
        public sealed class Feed : IDisposable {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            public string Version = "0.0.1";
            public bool Broken;
            public Feed() {
                Url = "http://127.0.0.1:" + FreePort() + "/feed/";
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(async () => {
                    while (listener.IsListening) {
                        var c = await listener.GetContextAsync();
                        var body = System.Text.Encoding.UTF8.GetBytes(Broken ? "<html>" : DevTools.Json(new { version = Version, notes = "修复若干问题" }));
                        c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                });
            }
            public void Dispose() => listener.Close();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App> { }
}
