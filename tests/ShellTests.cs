using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Lanravik.Tests {
    [Collection("app")]
    public class ShellTests {
        readonly App app;
        public ShellTests(App app) { this.app = app; }

        [Fact]
        public void SavedWorkspaceLoadsBack() {
            Assert.Equal(true, app.Ok("save", new { perm = "ask", note = "工作区" }));
            var loaded = (Dictionary<string, object>)app.Ok("load");
            Assert.Equal("工作区", loaded["note"]);
            Assert.Contains("工作区", File.ReadAllText(Path.Combine(app.Root, "workspace.json")));
        }

        [Fact]
        public void UnknownOpIsRefused() {
            Assert.Equal("未知操作", app.Error("nothing"));
        }

        [Fact]
        public void PageStaysOnItsIndex() {
            app.Eval("location.href='https://example.org/'");
            System.Threading.Thread.Sleep(1500);
            Assert.Equal("https://lanravik.local/index.html", app.Eval("location.href"));
            Assert.Equal(true, app.Eval("typeof send=='function'"));
        }

        [Fact]
        public void UnreadableFeedAsksToRetry() {
            app.Updates.Broken = true;
            try { Assert.Equal("暂时无法检查更新，请稍后重试。", app.Ok("checkUpdates")); } finally { app.Updates.Broken = false; }
        }

        [Fact]
        public void UpdateCheckPromptsOnlyForNewerRelease() {
            app.Updates.Version = UpdateFeed.Current;
            Assert.Equal("当前已是最新版本。", app.Ok("checkUpdates"));
            app.Updates.Version = "9.0.0";
            var check = app.OpAsync("checkUpdates");
            App.Answer("Lanravik 更新", "Escape");
            Assert.Equal("", check.GetAwaiter().GetResult()["result"]);
        }
    }
}
