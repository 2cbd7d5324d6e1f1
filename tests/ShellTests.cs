/*
 * Drives shell operations through the shared App fixture: saving and loading the workspace,
 * refusing unknown operations, keeping the page on its index, taking real keystrokes, and checking
 * for updates. The update tests set app.Updates fields, and the Broken flag is restored in a
 * finally block so later tests sharing the fixture see a working feed.
 */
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
            // Save returns true, load returns the same note, and workspace.json under app.Root
            // holds it on disk.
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
            // After a navigation to another site and 1.5 s of waiting, the page must be back on
            // its index with send still defined.
            app.Eval("location.href='https://example.org/'");
            System.Threading.Thread.Sleep(1500);
            Assert.Equal("https://lanravik.local/index.html", app.Eval("location.href"));
            Assert.Equal(true, app.Eval("typeof send=='function'"));
        }

        // As a person at the window: its mirror of the page reads back, and keys typed in the data box reach it.
        [Fact]
        public void WindowShowsThePageAndTakesKeys() {
            // With the browser layout set invisible, OCR of the window titled Lanravik must find
            // that name.
            app.Ok("browserLayout", new { visible = "false" });
            Assert.Contains("Lanravik", (string)((Dictionary<string, object>)app.Ok("desktop", new { op = "ocr", window = "Lanravik" }))["text"]);
            app.Eval("data.value='{}'");
            // The click at window point 1000,180 gives focus for the keys that follow. End and two
            // BackSpaces erase the "{}" set just before, and typing then leaves {"x":1}.
            App.Click("Lanravik", 1000, 180);
            App.Run("xdotool", "key End BackSpace BackSpace");
            App.Run("xdotool", "type -- '{\"x\":1}'");
            // Polls up to 50 times at 100 ms, about 5 s, for the typed text to arrive.
            for (var i = 0; i < 50 && (string)app.Eval("data.value") != "{\"x\":1}"; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal("{\"x\":1}", app.Eval("data.value"));
        }

        [Fact]
        public void UnreadableFeedAsksToRetry() {
            app.Updates.Broken = true;
            try { Assert.Equal("暂时无法检查更新，请稍后重试。", app.Ok("checkUpdates")); } finally { app.Updates.Broken = false; }
        }

        [Fact]
        public void UpdateCheckPromptsOnlyForNewerRelease() {
            // When the feed version equals UpdateFeed.Current, the check only reports a message;
            // 9.0.0 opens a dialog, and Escape on it gives an empty result.
            app.Updates.Version = UpdateFeed.Current;
            Assert.Equal("当前已是最新版本。", app.Ok("checkUpdates"));
            app.Updates.Version = "9.0.0";
            var check = app.OpAsync("checkUpdates");
            App.Answer("Lanravik 更新", "Escape");
            Assert.Equal("", check.GetAwaiter().GetResult()["result"]);
        }
    }
}
