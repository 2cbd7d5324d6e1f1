/*
 * STAND-IN for the text recognition Windows offers (Windows.Media.Ocr, with Windows.Data.Pdf to
 * render a PDF's pages). Here an image goes to Debian's tesseract-ocr with its Simplified Chinese
 * and English data; a PDF is first rendered to PNG pages by poppler's pdftoppm.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Media.Ocr {
    public static class OcrEngine {
        public static async Task<string> RecognizeFile(string path, CancellationToken ct) {
            if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return await Run("tesseract", "\"" + path + "\" stdout -l chi_sim+eng", ct);
            var pages = Path.Combine(Path.GetTempPath(), "lanravik-ocr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pages);
            try {
                await Run("pdftoppm", "-r 150 -png \"" + path + "\" \"" + Path.Combine(pages, "page") + "\"", ct);
                var text = new StringBuilder();
                foreach (var page in Directory.GetFiles(pages, "*.png").OrderBy(x => x, StringComparer.Ordinal)) text.AppendLine(await RecognizeFile(page, ct));
                return text.ToString();
            } finally { Directory.Delete(pages, true); }
        }

        static async Task<string> Run(string file, string args, CancellationToken ct) {
            var start = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var p = Process.Start(start))
            using (ct.Register(() => { try { p.Kill(); } catch (InvalidOperationException) { } })) {
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                await Task.Run(() => p.WaitForExit()).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (p.ExitCode != 0) throw new IOException("文字识别失败：" + (await error).Trim());
                return await output;
            }
        }
    }
}
