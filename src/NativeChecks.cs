/*
 * The self-test's last step: the native pieces that the jobs call and Program's own checks do not
 * reach. A short known word is drawn into a bitmap under the throwaway data root and read back
 * through the system's text recognition (Files.Recognize, as screenshots and scanned PDFs are), and
 * the window list behind the desktop op (Native.User32) is read. A piece that fails throws with its
 * name, so the self-test returns 1.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lanravik.Native;

namespace Lanravik {
    internal static class NativeChecks {
        const string Word = "LANRAVIK";

        public static async Task Run() {
            var path = Path.Combine(Core.Root, "ocr-check.png");
            using (var bmp = new Bitmap(480, 120))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 40)) {
                g.Clear(Color.White);
                g.DrawString(Word, font, Brushes.Black, 20, 20);
                bmp.Save(path, ImageFormat.Png);
            }
            string text;
            try { text = (await Files.Recognize(path, CancellationToken.None)).Trim(); } catch (Exception e) { throw new Exception("文字识别不可用：" + e.Message); }
            if (text != Word) throw new Exception("文字识别不可用：读到 " + text);
            try { User32.Windows(); } catch (Exception e) { throw new Exception("窗口列表不可用：" + e.Message); }
        }
    }
}
