using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Lanravik.Tests {
    [Collection("app")]
    public class BrowserTests {
        readonly App app;
        public BrowserTests(App app) { this.app = app; }

        [Fact]
        public void EmbeddedBrowserReadsFillsAndClicks() {
            var port = App.FreePort();
            var site = Path.Combine(app.Home, "site");
            Directory.CreateDirectory(site);
            File.WriteAllText(Path.Combine(site, "index.html"), "<meta charset=utf-8><input placeholder=名字><button onclick=\"document.body.append('你好 '+document.querySelector('input').value)\">问候</button>");
            using (var server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 -d " + site) { UseShellExecute = false, RedirectStandardError = true })) {
                try {
                    PluginTests.Listening(port);
                    Assert.Equal(true, app.Ok("browserLayout", new { visible = "true", viewport = 800, x = 0, y = 40, width = 600, height = 400 }));
                    var url = "http://127.0.0.1:" + port + "/index.html";
                    Assert.Equal(url, app.Ok("browser", new { op = "navigate", url }));
                    for (var i = 0; i < 100 && !((string)app.Ok("browser", new { op = "inspect" })).Contains("问候"); i++) Thread.Sleep(100);
                    Assert.Equal("[[0,\"INPUT\",\"名字\"],[1,\"BUTTON\",\"问候\"]]", app.Ok("browser", new { op = "inspect" }));
                    Assert.Equal("true", app.Ok("browser", new { op = "fill", control = 0, text = "小明" }));
                    Assert.Equal("true", app.Ok("browser", new { op = "click", control = 1 }));
                    Assert.Contains("你好 小明", (string)app.Ok("browser", new { op = "read" }));
                    Assert.Equal("请输入 HTTP 或 HTTPS 地址", app.Error("browser", new { op = "navigate", url = "file:///etc/passwd" }));
                } finally { server.Kill(); }
            }
        }
    }
}
