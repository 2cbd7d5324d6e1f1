/*
 * The user's files. Projects are folders the user chose or made, listed in projects.json under
 * Core.Root with an id each; every project path goes through Within, so it cannot leave its root.
 * Artifacts and downloads go to the output folder (Core.Root\output) without overwriting; imported
 * assets and screenshots are kept under Core.Root\assets by id. Attachments are read by
 * AttachmentDocument, with Recognize (the system's OCR) for scanned PDFs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lanravik {
    internal static class Files {
        static string Output => Path.Combine(Core.Root, "output");
        static string Assets => Path.Combine(Core.Root, "assets");

        static List<Dictionary<string, object>> Projects() =>
            Model.ToArray(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(Core.Load("projects.json", "[]"))).Cast<Dictionary<string, object>>().ToList();

        public static string Root(string id) {
            var project = Projects().FirstOrDefault(p => p.S("id") == id);
            if (project == null) throw new Exception("未知项目");
            return project.S("path");
        }

        /// <summary>The full path of relative inside root; one that leaves root throws.</summary>
        public static string Within(string root, string relative) {
            var full = Path.GetFullPath(Path.Combine(root, relative ?? ""));
            var top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (full != top && !full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("路径超出项目目录");
            return full;
        }

        public static string Read(string path) => File.ReadAllText(path, Encoding.UTF8);

        /// <summary>Adds a folder as a project, or answers the project that already has it.</summary>
        public static object AddRoot(string path) {
            path = Path.GetFullPath(path);
            var projects = Projects();
            var project = projects.FirstOrDefault(p => string.Equals(p.S("path"), path, StringComparison.OrdinalIgnoreCase));
            if (project == null) {
                project = Core.Dict("id", Guid.NewGuid().ToString("N").Substring(0, 12), "name", Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)), "path", path);
                projects.Add(project);
                Core.Save("projects.json", Core.Json(projects));
            }
            return project;
        }

        /// <summary>Makes a new empty folder under Core.Root\projects and adds it.</summary>
        public static object NewProject(string name) {
            name = (name ?? "").Trim();
            if (name == "" || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\')) throw new Exception("项目名称无效");
            var path = Path.Combine(Core.Root, "projects", name);
            if (Directory.Exists(path)) throw new Exception("项目已存在");
            Directory.CreateDirectory(path);
            return AddRoot(path);
        }

        /// <summary>The page's work on a project's files: list a folder, read or write a file.</summary>
        public static async Task<object> Project(Dictionary<string, object> d, CancellationToken ct) {
            var root = Root(d.S("id"));
            var path = Within(root, d.S("path"));
            switch (d.S("op")) {
                case "list":
                    return new DirectoryInfo(path).GetFileSystemInfos().Where(x => x.Name != ".git").OrderBy(x => x.Name, StringComparer.Ordinal)
                        .Select(x => new { name = x.Name, path = Relative(root, x.FullName), folder = x is DirectoryInfo, size = x is FileInfo f ? f.Length : 0 }).ToArray();
                case "read":
                    return await Task.Run(() => Read(path), ct);
                case "write":
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var w = new StreamWriter(path, false, new UTF8Encoding(false))) await w.WriteAsync(d.S("text"));
                    return Relative(root, path);
                default: throw new Exception("未知项目操作");
            }
        }

        static string Relative(string root, string path) => path.Substring(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');

        /// <summary>The files delivered to the output folder, newest first.</summary>
        public static object Delivered(Dictionary<string, object> d) {
            if (!Directory.Exists(Output)) return new object[0];
            return new DirectoryInfo(Output).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new { name = f.Name, path = f.FullName, size = f.Length, time = f.LastWriteTimeUtc.ToString("o") }).ToArray();
        }

        /// <summary>
        /// Writes the assistant's artifact: text, or a .docx from Markdown, or a .xlsx from tab-separated
        /// rows; into the project at data.path when data.project is set, else into the output folder.
        /// </summary>
        public static object SaveArtifact(Dictionary<string, object> d) {
            var name = d.S("path", d.S("name"));
            var text = d.S("text");
            var ext = Path.GetExtension(name).ToLowerInvariant();
            var bytes = ext == ".docx" ? Books.Document(Path.GetFileNameWithoutExtension(name), text)
                : ext == ".xlsx" ? Books.Workbook(text.Replace("\r", "").Split('\n').Select(r => r.Split('\t')).ToArray())
                : new UTF8Encoding(false).GetBytes(text);
            if (d.S("project") == "") return Store(name, bytes);
            var root = Root(d.S("project"));
            var path = Within(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return new { name = Path.GetFileName(path), path, size = bytes.Length };
        }

        /// <summary>Writes into the output folder, as "name (2).ext" and so on when the name is taken.</summary>
        public static object Store(string name, byte[] bytes) {
            name = Path.GetFileName(name ?? "");
            if (name == "" || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) name = "文件";
            Directory.CreateDirectory(Output);
            var stem = Path.GetFileNameWithoutExtension(name); var ext = Path.GetExtension(name);
            for (var n = 1; ; n++) {
                var path = Path.Combine(Output, n == 1 ? name : stem + " (" + n + ")" + ext);
                try {
                    using (var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) f.Write(bytes, 0, bytes.Length);
                    return new { name = Path.GetFileName(path), path, size = bytes.Length };
                } catch (IOException) when (File.Exists(path)) { }
            }
        }

        public static void OpenOutputFolder(Dictionary<string, object> d) {
            var folder = d.S("id") != "" ? Root(d.S("id")) : Output;
            Directory.CreateDirectory(folder);
            Core.Open(folder);
        }

        /// <summary>The system's OCR, shared by screenshots, scanned PDFs and ScreenTool.</summary>
        internal static Task<string> Recognize(string path, CancellationToken ct) => Windows.Media.Ocr.OcrEngine.RecognizeFile(path, ct);

        public static async Task<object> ReadAttachment(string path, CancellationToken ct) => new { name = Path.GetFileName(path), path, text = await Text(path, ct).ConfigureAwait(false) };

        static Task<string> Text(string path, CancellationToken ct) {
            if (!File.Exists(path)) throw new FileNotFoundException("找不到文件");
            if (!AttachmentDocument.Supported(path)) throw new Exception("不支持此类附件");
            return AttachmentDocument.Read(path, ct, Recognize);
        }

        /// <summary>Copies the file into the assets as the conversation's attachment and reads it.</summary>
        public static async Task<object> Attach(Dictionary<string, object> d, CancellationToken ct) {
            var source = d.S("path");
            var text = await Text(source, ct);
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Assets);
            File.Copy(source, Path.Combine(Assets, id + Path.GetExtension(source).ToLowerInvariant()));
            return new { id, name = Path.GetFileName(source), text };
        }

        static string AssetPath(string id) {
            if (!System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^[0-9a-f]{32}$") || !Directory.Exists(Assets)) throw new Exception("找不到该资源");
            return Directory.GetFiles(Assets, id + ".*").FirstOrDefault() ?? throw new Exception("找不到该资源");
        }

        /// <summary>A stored asset: an image as a data URL, anything else as its bytes in Base64.</summary>
        public static object Asset(Dictionary<string, object> d) {
            var path = AssetPath(d.S("id"));
            var ext = Path.GetExtension(path).TrimStart('.');
            var type = ext == "png" || ext == "jpg" || ext == "jpeg" || ext == "gif" || ext == "webp" ? "image/" + (ext == "jpg" ? "jpeg" : ext) : "application/octet-stream";
            return new { id = d.S("id"), url = "data:" + type + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path)) };
        }

        /// <summary>Reads the files chosen in an open dialog; null when it is cancelled.</summary>
        public static object Import(IWin32Window owner) {
            using (var f = new OpenFileDialog { Title = "导入附件", Multiselect = true }) {
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                return f.FileNames.Select(p => ReadAttachment(p, CancellationToken.None).GetAwaiter().GetResult()).ToArray();
            }
        }

        /// <summary>Saves the conversation as Markdown or Word where the user chooses; null when cancelled.</summary>
        public static object Export(IWin32Window owner, Dictionary<string, object> d) {
            var title = d.S("title", "对话");
            using (var f = new SaveFileDialog { Title = "导出对话", Filter = "Markdown|*.md|Word 文档|*.docx", FileName = title + ".md" }) {
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                var word = f.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) || f.FilterIndex == 2 && !f.FileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase);
                var path = word ? Path.ChangeExtension(f.FileName, ".docx") : f.FileName;
                File.WriteAllBytes(path, word ? Books.Document(title, d.S("markdown")) : new UTF8Encoding(false).GetBytes(d.S("markdown")));
                return path;
            }
        }

        /// <summary>Stores the image of a data URL the page sends and answers its id.</summary>
        public static object StoreScreenshot(Dictionary<string, object> d) {
            var m = System.Text.RegularExpressions.Regex.Match(d.S("data"), "^data:image/(png|jpeg|webp|gif);base64,(.+)$", System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!m.Success) throw new Exception("截图格式无效");
            var bytes = Convert.FromBase64String(m.Groups[2].Value);
            if (bytes.Length > AttachmentDocument.MaxBytes) throw new Exception("截图超过 32 MB。");
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Assets);
            File.WriteAllBytes(Path.Combine(Assets, id + "." + (m.Groups[1].Value == "jpeg" ? "jpg" : m.Groups[1].Value)), bytes);
            return new { id };
        }

        public static async Task<object> Ocr(string id, CancellationToken ct) => (await Recognize(AssetPath(id), ct)).Trim();
    }

    /// <summary>Opens a link from a reply only when it names a file or folder inside the project.</summary>
    internal static class LocalLink {
        public static object Open(string url, string project) {
            var path = Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : Uri.UnescapeDataString(url ?? "");
            path = Files.Within(Files.Root(project), path);
            if (!File.Exists(path) && !Directory.Exists(path)) throw new FileNotFoundException("找不到文件");
            Core.Open(path);
            return true;
        }
    }
}
