/*
 * Lets the assistant see and work other windows. ScreenTool captures a top-level window (or the
 * whole screen) as a PNG the page can show, or reads its text through the OCR Files uses. Desktop
 * lists the windows, brings one to the front, clicks, types and presses keys through the system's
 * window and input calls (Native.User32).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lanravik.Native;

namespace Lanravik {
    internal static class ScreenTool {
        /// <summary>The window whose title is name, else the first whose title contains it; none throws.</summary>
        internal static TopWindow Find(string name) {
            var all = User32.Windows();
            return all.FirstOrDefault(w => w.Title == name) ?? all.FirstOrDefault(w => w.Title.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) ?? throw new Exception("未找到窗口：" + name);
        }

        public static async Task<object> Read(string window, bool ocr, CancellationToken ct) {
            var bounds = string.IsNullOrWhiteSpace(window) ? Screen.PrimaryScreen.Bounds : Find(window).Bounds;
            byte[] png;
            using (var bmp = new Bitmap(bounds.Width, bounds.Height))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream()) {
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                bmp.Save(ms, ImageFormat.Png); png = ms.ToArray();
            }
            if (!ocr) return new { window, width = bounds.Width, height = bounds.Height, image = "data:image/png;base64," + Convert.ToBase64String(png) };
            var path = Path.Combine(Path.GetTempPath(), "lanravik-screen-" + Guid.NewGuid().ToString("N") + ".png");
            try { File.WriteAllBytes(path, png); return new { window, text = (await Files.Recognize(path, ct)).Trim() }; } finally { File.Delete(path); }
        }
    }

    internal static class Desktop {
        public static object Run(Dictionary<string, object> d) {
            int At(string k) => int.TryParse(Core.S(d, k), out var v) ? v : throw new Exception("缺少坐标 " + k);
            switch (Core.S(d, "op")) {
                case "windows": return User32.Windows().Select(w => new { title = w.Title, x = w.Bounds.X, y = w.Bounds.Y, width = w.Bounds.Width, height = w.Bounds.Height }).ToArray();
                case "focus": var f = ScreenTool.Find(Core.S(d, "window")); User32.Foreground(f.Handle); return f.Title;
                case "click":
                    // With a window, x and y count from its top-left corner and it comes to the front first.
                    var origin = Point.Empty;
                    if (Core.S(d, "window") != "") { var w = ScreenTool.Find(Core.S(d, "window")); User32.Foreground(w.Handle); origin = w.Bounds.Location; }
                    User32.Click(origin.X + At("x"), origin.Y + At("y")); return true;
                case "type": if (Core.S(d, "text") == "") throw new Exception("缺少文字"); User32.Type(Core.S(d, "text")); return true;
                case "key": if (Core.S(d, "key") == "") throw new Exception("缺少按键"); User32.Key(Core.S(d, "key")); return true;
                default: throw new Exception("未知桌面操作");
            }
        }
    }
}
