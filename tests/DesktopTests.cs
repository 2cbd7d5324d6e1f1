/*
 * Drives the desktop ops against a WinForms window the test builds itself: screenshot, window
 * listing, OCR, focus and typing. It then checks speech output, the clipboard and URL opening. It
 * also checks the errors for missing windows and bad arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Lanravik.Tests {
    [Collection("app")]
    public class DesktopTests {
        readonly App app;
        public DesktopTests(App app) { this.app = app; }

        /// <summary>
        /// Casts an op result that comes back as a JSON object.
        /// </summary>
        Dictionary<string, object> Desktop(object data) => (Dictionary<string, object>)app.Ok("desktop", data);

        [Fact]
        public void WindowsAreCapturedReadListedAndWorked() {
            // The app's own window, titled Lanravik, is captured as a PNG data URL.
            Assert.StartsWith("data:image/png;base64,", (string)Desktop(new { op = "screenshot", window = "Lanravik" })["image"]);
            TextBox box = null; Form form = null; var shown = new ManualResetEventSlim();
            // The form runs its own message loop on a separate STA thread, so the test thread
            // stays free to send ops. shown is set once the window is on screen and is waited on
            // for up to 10 s.
            var ui = new Thread(() => { form = new Form { Text = "输入测试", Width = 700, Height = 260 }; box = new TextBox { Width = 200 }; form.Controls.Add(box);
                // The large 30-point label gives OCR legible text to find.
                form.Controls.Add(new Label { Text = "HELLO DESKTOP 2026", Font = new System.Drawing.Font("DejaVu Sans", 30), Top = 80, AutoSize = true }); form.Shown += (s, e) => shown.Set(); Application.Run(form); });
            ui.SetApartmentState(ApartmentState.STA); ui.Start(); shown.Wait(10000);
            // The finally closes the form through Invoke, which ends Application.Run and lets the
            // UI thread exit.
            try {
                var windows = Model.ToArray(app.Ok("desktop", new { op = "windows" })).Cast<Dictionary<string, object>>().Select(w => (string)w["title"]).ToList();
                Assert.Contains("输入测试", windows);
                Assert.Contains("HELLO DESKTOP 2026", (string)Desktop(new { op = "ocr", window = "输入测试" })["text"]);
                Assert.Equal("输入测试", app.Ok("desktop", new { op = "focus", window = "输入测试" }));
                // type sends keys to whichever window has focus, so focus must come first. The
                // half-second sleep lets the keys arrive before the box is read.
                app.Ok("desktop", new { op = "type", text = "typed 123" });
                Thread.Sleep(500);
                // The box is read through Invoke because only its UI thread may touch it.
                Assert.Equal("typed 123", (string)form.Invoke(new Func<string>(() => box.Text)));
            } finally { form.Invoke(new Action(form.Close)); }
        }

        [Fact]
        public void SpeechClipboardAndLinksRunFromThePage() {
            app.Ok("speak", new { text = "你好" });
            var wav = Path.Combine(app.Home, "speech.wav");
            // Polls up to 10 s until speech.wav in Home grows past 1000 bytes, which is taken as
            // audio having been written.
            for (var i = 0; i < 100 && !(File.Exists(wav) && new FileInfo(wav).Length > 1000); i++) Thread.Sleep(100);
            Assert.True(new FileInfo(wav).Length > 1000);
            app.Ok("clipboard", new { text = "剪贴 42" });
            // xclip reads the clipboard back under timeout 5, so a hung read cannot stall the run.
            Assert.Equal("剪贴 42", App.Run("timeout", "5 xclip -o -selection clipboard"));
            Assert.Equal("无效网页地址", app.Error("openURL", new { url = "file:///etc/passwd" }));
        }

        [Fact]
        public void DesktopOpsRefuseMissingWindowsAndBadInput() {
            Assert.Equal("未找到窗口：没有这个窗口", app.Error("desktop", new { op = "focus", window = "没有这个窗口" }));
            Assert.Equal("未找到窗口：没有这个窗口", app.Error("desktop", new { op = "screenshot", window = "没有这个窗口" }));
            // click needs both coordinates, and with only x the error names the missing y.
            Assert.Equal("缺少坐标 y", app.Error("desktop", new { op = "click", x = 3 }));
            Assert.Equal("缺少文字", app.Error("desktop", new { op = "type" }));
            Assert.Equal("未知桌面操作", app.Error("desktop", new { op = "drag" }));
        }
    }
}
