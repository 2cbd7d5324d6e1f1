/*
 * Runs the app's browser features end to end. It drives an embedded browser view through its
 * navigate, inspect, fill, click and read ops against a page served by a local Python http.server.
 * It also reaches the extension bridge through a headless browser process and checks Bridge's
 * length-prefixed framing and reply matching directly. Every test receives the shared App through
 * its constructor, and xUnit does not run classes in the same collection in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Xunit;

namespace Lanravik.Tests {
    [Collection("app")]
    public class BrowserTests {
        readonly App app;
        public BrowserTests(App app) { this.app = app; }

        // A loopback site serving one page.
        Process Site(string html, out string url) {
            var port = App.FreePort();
            var site = Path.Combine(app.Home, "site");
            Directory.CreateDirectory(site);
            // The meta charset prefix makes the page decode as UTF-8, which the Chinese labels and
            // text in these tests depend on.
            File.WriteAllText(Path.Combine(site, "index.html"), "<meta charset=utf-8>" + html);
            // The server binds only to loopback and serves the site folder. The caller owns the
            // returned process and must Kill it, because disposing a Process does not stop it.
            var server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 -d " + site) { UseShellExecute = false, RedirectStandardError = true });
            // The URL is handed out only after the Listening check on the port has returned.
            PluginTests.Listening(port);
            url = "http://127.0.0.1:" + port + "/index.html";
            return server;
        }

        [Fact]
        public void EmbeddedBrowserReadsFillsAndClicks() {
            using (var server = Site("<input placeholder=名字><button onclick=\"document.body.append('你好 '+document.querySelector('input').value)\">问候</button>", out var url)) {
                try {
                    // The view is made visible and given bounds before any navigation, and the
                    // layout op answers true.
                    Assert.Equal(true, app.Ok("browserLayout", new { visible = "true", viewport = 800, x = 0, y = 40, width = 600, height = 400 }));
                    Assert.Equal(url, app.Ok("browser", new { op = "navigate", url }));
                    // Polls inspect up to 100 times at 100 ms, about 10 s, because the page may
                    // not have rendered when navigate returns.
                    for (var i = 0; i < 100 && !((string)app.Ok("browser", new { op = "inspect" })).Contains("问候"); i++) Thread.Sleep(100);
                    // inspect lists controls as [index, tag, label] triples, and fill and click
                    // take that index as control.
                    Assert.Equal("[[0,\"INPUT\",\"名字\"],[1,\"BUTTON\",\"问候\"]]", app.Ok("browser", new { op = "inspect" }));
                    Assert.Equal("true", app.Ok("browser", new { op = "fill", control = 0, text = "小明" }));
                    Assert.Equal("true", app.Ok("browser", new { op = "click", control = 1 }));
                    // The onclick appends the greeting plus the input's value to the body, so read
                    // shows this text only if both fill and click reached the page.
                    Assert.Contains("你好 小明", (string)app.Ok("browser", new { op = "read" }));
                    // A file URL is refused with an error instead of being loaded.
                    Assert.Equal("请输入 HTTP 或 HTTPS 地址", app.Error("browser", new { op = "navigate", url = "file:///etc/passwd" }));
                } finally { server.Kill(); }
            }
        }

        // Chromium's default profile with the bundled extension starts Lanravik.exe as its native
        // host, through the manifest and launcher chromeSetup writes there.
        [Fact]
        public void ChromeExtensionReachesTheHost() {
            // With no extension connected, an unknown op is still rejected and tabs reports that
            // the extension is not connected.
            Assert.Equal("未知浏览器动作", app.Error("chrome", new { op = "nope" }));
            Assert.StartsWith("Chrome 扩展未连接", app.Error("chrome", new { op = "tabs" }));
            // chromeSetup returns the extension folder and writes the native-messaging manifest
            // into the profile. The manifest's path field names the launcher used below.
            var extension = (string)app.Ok("chromeSetup");
            var profile = Path.Combine(app.Home, ".config", "chromium");
            var launcher = Core.S(Core.Obj(File.ReadAllText(Path.Combine(profile, "NativeMessagingHosts", "com.lanravik.chrome.json"))), "path");
            using (var server = Site("<p>扩展读到的页面</p>", out var url))
            using (var chromium = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --user-data-dir=" + profile + " --load-extension=" + extension + " " + url) { UseShellExecute = false })) {
                // The finally kills the browser and the page server, then uses pkill to end the
                // host process the extension started, which killing the browser does not reach.
                try {
                    // Polls ping up to 40 times at 300 ms, about 12 s, while the browser loads the
                    // extension and its host connects.
                    for (var i = 0; i < 40 && !(bool)app.Op("chrome", new { op = "ping" })["ok"]; i++) Thread.Sleep(300);
                    // Running the launcher with --bridge-smoke must exit with code 0 within 20000
                    // ms.
                    Assert.Equal(0, App.Exit(new ProcessStartInfo(launcher, "--bridge-smoke") { UseShellExecute = false }, 20000));
                    Assert.Contains(url, (string)app.Ok("chrome", new { op = "tabs" }));
                    Assert.Contains("扩展读到的页面", (string)app.Ok("chrome", new { op = "read" }));
                } finally { chromium.Kill(); server.Kill(); App.Run("pkill", "-f \"Lanravik.exe chrome-extension\""); }
            }
        }

        [Fact]
        public void FramesAndRepliesAreChecked() {
            // A zero length prefix is rejected, and so is one over 2 MiB (2 * 1024 * 1024 + 1 =
            // 2097153). A declared length of 2 followed by only one body byte ends the stream
            // early.
            Assert.Throws<InvalidDataException>(() => Bridge.Frame(new MemoryStream(new byte[] { 0, 0, 0, 0 })));
            Assert.Throws<InvalidDataException>(() => Bridge.Frame(new MemoryStream(BitConverter.GetBytes(2 * 1024 * 1024 + 1))));
            Assert.Throws<EndOfStreamException>(() => Bridge.Frame(new MemoryStream(new byte[] { 2, 0, 0, 0, 7 })));
            // Write enforces the same 2 MiB ceiling on outgoing bodies.
            Assert.Throws<InvalidDataException>(() => Bridge.Write(new MemoryStream(), new byte[2 * 1024 * 1024 + 1]));
            // As the host: a reply to another request, then an error reply.
            using (var host = new NamedPipeServerStream("Lanravik.Chrome." + Core.User)) {
                // On the first pass it replies with id "other" without reading the request. On the
                // second pass it reads the request frame and echoes its id together with an error.
                foreach (var error in new[] { "", "没有活动标签页" }) {
                    var request = Bridge.Request(Core.Dict("op", "read"), CancellationToken.None);
                    host.WaitForConnection();
                    var id = error == "" ? "other" : Core.S(Core.Obj(Encoding.UTF8.GetString(Bridge.Frame(host))), "id");
                    Bridge.Write(host, Encoding.UTF8.GetBytes(Core.Json(new { id, error })));
                    // The request task faults, so Wait wraps the failure in AggregateException. A
                    // wrong id gives the mismatch message, and a matching id passes the host's
                    // error text through.
                    Assert.Equal(error == "" ? "Chrome 回复不匹配。" : error, Assert.Throws<AggregateException>(() => request.Wait()).InnerException.Message);
                    // Disconnect frees the pipe so the next pass's request can connect.
                    host.Disconnect();
                }
            }
        }
    }
}
