/*
 * Covers project folders and the files around them. It chooses a folder through a dialog, then
 * writes, lists and reads project files. It checks that paths leaving a project are refused. It
 * saves documents and sheets, stores files without overwriting, reads attachments of several
 * formats as text and runs OCR on an imported screenshot. Ops that open dialogs are started with
 * OpAsync and answered from outside through App.Click or App.Answer before their result is
 * awaited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Lanravik.Tests {
    [Collection("app")]
    public class FilesTests {
        readonly App app;
        public FilesTests(App app) { this.app = app; }

        /// <summary>
        /// Keeps only the id from the newProject result for later project ops.
        /// </summary>
        string NewProject(string name) => Core.S((Dictionary<string, object>)app.Ok("newProject", new { name }), "id");

        [Fact]
        public void ChosenFolderBecomesProject() {
            // The op is started first because it does not finish until the folder dialog is
            // closed.
            var choose = app.OpAsync("chooseProject");
            App.Click("Browse For Folder", 100, 86, 175, 295); // "Personal" (the home folder), then OK
            var project = (Dictionary<string, object>)choose.GetAwaiter().GetResult()["result"];
            // Trailing slashes are trimmed on both sides so the paths compare equal whatever form
            // the chosen folder comes back in.
            Assert.Equal(Path.GetFullPath(app.Home).TrimEnd('/'), Core.S(project, "path").TrimEnd('/'));
            var listed = Model.ToArray(app.Ok("project", new { id = project["id"], op = "list", path = "" })).Cast<Dictionary<string, object>>();
            // The listing must include open.sh, a file the test expects in the home folder.
            Assert.Contains(listed, x => (string)x["name"] == "open.sh");
        }

        [Fact]
        public void ProjectFilesStayInsideTheirFolder() {
            var id = NewProject("文件项目");
            // Project names are unique, so a second create with the same name fails.
            Assert.Equal("项目已存在", app.Error("newProject", new { name = "文件项目" }));
            // Writing into docs/ creates the subfolder and returns the relative path.
            Assert.Equal("docs/AGENTS.md", app.Ok("project", new { id, op = "write", path = "docs/AGENTS.md", text = "子目录" }));
            app.Ok("project", new { id, op = "write", path = "AGENTS.md", text = "  用中文回答。\n" });
            var listed = Model.ToArray(app.Ok("project", new { id, op = "list", path = "" })).Cast<Dictionary<string, object>>().ToList();
            // The listing returns AGENTS.md before docs, and docs carries the folder flag.
            Assert.Equal(new[] { "AGENTS.md", "docs" }, listed.Select(x => (string)x["name"]));
            Assert.Equal(true, listed[1]["folder"]);
            Assert.Equal("子目录", app.Ok("project", new { id, op = "read", path = "docs/AGENTS.md" }));
            // A relative path that climbs out of the project is refused.
            Assert.Equal("路径超出项目目录", app.Error("project", new { id, op = "read", path = "../../workspace.json" }));
            Assert.Equal("未知项目", app.Error("project", new { id = "nobody", op = "list", path = "" }));
            // rules returns exactly one entry, the top-level AGENTS.md rather than docs/AGENTS.md,
            // with its surrounding spaces and newline trimmed.
            var rules = Model.ToArray(app.Ok("rules", new { id })).Cast<Dictionary<string, object>>().Single();
            Assert.Equal("AGENTS.md", rules["path"]);
            Assert.Equal("用中文回答。", rules["text"]);
        }

        [Fact]
        public void LinksOpenOnlyInsideTheProject() {
            var id = NewProject("链接项目");
            app.Ok("project", new { id, op = "write", path = "说明.md", text = "x" });
            // Builds the expected absolute path of the written file to pass as a file URL.
            var file = Path.Combine(app.Root, "projects", "链接项目", "说明.md");
            Assert.Equal(true, app.Ok("link", new { url = new Uri(file).AbsoluteUri, project = id }));
            // Polls up to 5 s until app.Opened exists and contains the file's path.
            for (var i = 0; i < 50 && !(File.Exists(app.Opened) && File.ReadAllText(app.Opened).Contains(file)); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains(file, File.ReadAllText(app.Opened));
            // A file URL outside the project is refused even with a valid project id.
            Assert.Equal("路径超出项目目录", app.Error("link", new { url = "file:///etc/passwd", project = id }));
        }

        [Fact]
        public void ArtifactSavesOnlyWhenAllowed() {
            var save = app.OpAsync("saveArtifact", new { name = "报告.docx", text = "# 季度报告\n收入增长。" });
            // Return accepts the save dialog, and the .docx body must contain the text.
            App.Answer("保存文件", "Return");
            var saved = (Dictionary<string, object>)save.GetAwaiter().GetResult()["result"];
            Assert.Contains("收入增长。", Word((string)saved["path"]));
            var declined = app.OpAsync("saveArtifact", new { name = "拒绝.txt", text = "x" });
            // Escape cancels the dialog, so the op reports stopped and nothing is written under
            // Root/output.
            App.Answer("保存文件", "Escape");
            Assert.Equal("已停止", declined.GetAwaiter().GetResult()["error"]);
            Assert.False(File.Exists(Path.Combine(app.Root, "output", "拒绝.txt")));
            // sheet turns tab-separated rows into an .xlsx, checked by finding the workbook part
            // inside the zip.
            var sheet = (Dictionary<string, object>)app.Ok("sheet", new { name = "数据", text = "名称\t数量\n苹果\t3" });
            using (var zip = ZipFile.OpenRead(Core.S(sheet, "path"))) Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
            // delivered lists both the saved document and the sheet by file name.
            var delivered = Model.ToArray(app.Ok("delivered")).Cast<Dictionary<string, object>>().Select(x => (string)x["name"]).ToList();
            Assert.Contains("报告.docx", delivered);
            Assert.Contains(Path.GetFileName(Core.S(sheet, "path")), delivered);
        }

        [Fact]
        public void StoreNeverOverwrites() {
            // The GUID suffix keeps the name unused by earlier runs, so the first Store keeps the
            // plain name.
            var name = "同名-" + Guid.NewGuid().ToString("N");
            // Store's result goes through Json and Obj so its path can be read as a dictionary
            // field.
            var first = Core.S(Core.Obj(Core.Json(Files.Store(name + ".txt", new byte[] { 1 }))), "path");
            var second = Core.S(Core.Obj(Core.Json(Files.Store(name + ".txt", new byte[] { 2 }))), "path");
            // The second Store under the same name gets " (2)" before the extension, and the first
            // file still holds byte 1.
            Assert.Equal(name + " (2).txt", Path.GetFileName(second));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(first));
            File.Delete(first); File.Delete(second);
        }

        [Fact]
        public void WithinRefusesSiblingFolders() {
            var root = Path.Combine(Path.GetTempPath(), "proj");
            // Within resolves .. segments before checking, so a/../b stays inside and maps to
            // root/b.
            Assert.Equal(Path.Combine(root, "b"), Files.Within(root, "a/../b"));
            // ../proj2/x begins with the same characters as root, yet it is refused.
            Assert.Equal("路径超出项目目录", Assert.Throws<Exception>(() => Files.Within(root, "../proj2/x")).Message);
            Assert.Equal("路径超出项目目录", Assert.Throws<Exception>(() => Files.Within(root, "/etc")).Message);
        }

        [Fact]
        public void AttachmentsAreReadAsText() {
            var dir = Path.Combine(app.Home, "附件");
            Directory.CreateDirectory(dir);
            string Made(string name, byte[] bytes) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, bytes); return p; }
            string Read(string path) => Core.S((Dictionary<string, object>)app.Ok("readAttachment", new { path }), "text");
            // A leading UTF-8 byte order mark is dropped from the returned text.
            Assert.Equal("纯文本", Read(Made("a.txt", Encoding.UTF8.GetBytes("\uFEFF纯文本"))));
            Assert.Contains("文档正文", Read(Made("a.docx", Books.Document("标题", "文档正文"))));
            Assert.Contains("单元格", Read(Made("a.xlsx", Books.Workbook(new[] { new[] { "单元格", "2" } }))));
            // A minimal hand-built PDF with one text object is enough for extraction to find its
            // string.
            Assert.Contains("Hello PDF", Read(Made("a.pdf", Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj << /Length 44 >>\nstream\nBT /F1 12 Tf 72 712 Td (Hello PDF) Tj ET\nendstream\nendobj\n%%EOF"))));
            // 1024 * 1024 + 1 bytes is one byte over the 1 MB text limit.
            Assert.Equal("文本附件上限为 1 MB。", app.Error("readAttachment", new { path = Made("big.txt", new byte[1024 * 1024 + 1]) }));
            // UTF-16 bytes are refused with the message asking for UTF-8.
            Assert.Equal("请选择 UTF-8 文本。", app.Error("readAttachment", new { path = Made("u16.txt", Encoding.Unicode.GetBytes("ab")) }));
            Assert.Equal("不支持此类附件", app.Error("readAttachment", new { path = Made("a.exe", new byte[1]) }));
            // attach reads the same file and returns the same text.
            var attached = (Dictionary<string, object>)app.Ok("asset", new { op = "attach", path = Path.Combine(dir, "a.txt") });
            Assert.Equal("纯文本", attached["text"]);
        }

        [Fact]
        public void ScreenshotTextIsRecognized() {
            string url;
            using (var image = new Bitmap(420, 90))
            using (var g = Graphics.FromImage(image))
            using (var png = new MemoryStream()) {
                // Black text on white at 30 points gives OCR clean input, and the result is
                // encoded as a PNG data URL.
                g.Clear(Color.White);
                g.DrawString("Invoice 4711", new Font(FontFamily.GenericSansSerif, 30), Brushes.Black, 10, 15);
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                url = "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
            }
            var id = Core.S((Dictionary<string, object>)app.Ok("screenshotImport", new { data = url }), "id");
            // asset returns the stored image as the identical data URL.
            Assert.Equal(url, Core.S((Dictionary<string, object>)app.Ok("asset", new { id }), "url"));
            Assert.Contains("Invoice 4711", (string)app.Ok("screenshotOCR", new { id }));
            // A data URL with a non-image type is refused.
            Assert.Equal("截图格式无效", app.Error("screenshotImport", new { data = "data:text/html;base64,PGI+" }));
        }

        /// <summary>
        /// Returns the raw XML of the document's main part, so callers check text by substring.
        /// </summary>
        static string Word(string path) {
            using (var zip = ZipFile.OpenRead(path))
            using (var r = new StreamReader(zip.GetEntry("word/document.xml").Open())) return r.ReadToEnd();
        }
    }
}
