/*
 * A project's git work: its worktrees, the hunks of its uncommitted changes (staged or reverted one
 * at a time), and remote diffs read into the same files-and-hunks form by the same parser. git runs
 * as a process in the project's folder, cancellable, and its error text is what the page sees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lanravik {
    internal static class Worktrees {
        /// <summary>list, add (a new branch in a folder under Core.Root\worktrees) or remove; answers the worktrees.</summary>
        public static async Task<object> Run(Dictionary<string, object> d, CancellationToken ct) {
            var root = Files.Root(d.S("id"));
            switch (d.S("op", "list")) {
                case "list": break;
                case "add":
                    var branch = (await GitReview.Git(root, ct, null, "check-ref-format", "--branch", d.S("branch"))).Trim();
                    await GitReview.Git(root, ct, null, "worktree", "add", "-b", branch, System.IO.Path.Combine(Core.Root, "worktrees", d.S("id"), branch.Replace('/', '-')));
                    break;
                case "remove": await GitReview.Git(root, ct, null, "worktree", "remove", d.S("path")); break;
                default: throw new Exception("未知工作树操作");
            }
            return (await GitReview.Git(root, ct, null, "worktree", "list", "--porcelain")).Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(block => block.Split('\n').Where(l => l != "").ToDictionary(l => l.Split(' ')[0], l => (object)(l.Contains(' ') ? l.Substring(l.IndexOf(' ') + 1) : "")))
                .Select(w => new { path = w.S("worktree"), head = w.S("HEAD"), branch = w.S("branch").Replace("refs/heads/", ""), detached = w.ContainsKey("detached") }).ToArray();
        }
    }

    internal static class GitReview {
        public sealed class DiffFile { public string path, oldPath, status = "modified"; public bool binary; internal string header = ""; public List<Hunk> hunks = new List<Hunk>(); }
        public sealed class Hunk { public int index; public string header, text; internal int oldLeft, newLeft; }

        /// <summary>list the unstaged hunks, or stage or revert the hunk at data.index; answers the hunks left.</summary>
        public static async Task<object> Run(Dictionary<string, object> d, CancellationToken ct) {
            var root = Files.Root(d.S("id"));
            var files = await Hunks(root, ct);
            var op = d.S("op", "list");
            if (op == "list") return files;
            if (op != "stage" && op != "revert") throw new Exception("未知审阅操作");
            var index = Convert.ToInt32(d.TryGetValue("index", out var i) ? i : -1);
            var file = files.FirstOrDefault(f => f.hunks.Any(h => h.index == index)) ?? throw new Exception("找不到该修改块");
            var patch = file.header + file.hunks.First(h => h.index == index).text;
            await Git(root, ct, patch, op == "stage" ? new[] { "apply", "--cached", "-" } : new[] { "apply", "-R", "-" });
            return await Hunks(root, ct);
        }

        static async Task<List<DiffFile>> Hunks(string root, CancellationToken ct) => Parse(await Git(root, ct, null, "-c", "core.quotepath=false", "diff", "--no-color", "--no-ext-diff"));

        /// <summary>
        /// Reads a unified diff (git's, or a plain one) into files and hunks numbered across the whole
        /// diff. Each hunk's line counts say where it ends, so a removed line that starts with "--"
        /// is not taken for the next file.
        /// </summary>
        internal static List<DiffFile> Parse(string diff) {
            var files = new List<DiffFile>();
            DiffFile file = null; Hunk hunk = null; var count = 0;
            foreach (var raw in Regex.Split(diff ?? "", "(?<=\n)")) {
                if (raw == "") continue;
                var line = raw.TrimEnd('\r', '\n');
                if (hunk != null && (hunk.oldLeft > 0 || hunk.newLeft > 0) && (line == "" || " +-".IndexOf(line[0]) >= 0)) {
                    if (line == "" || line[0] == ' ') { hunk.oldLeft--; hunk.newLeft--; } else if (line[0] == '-') hunk.oldLeft--; else hunk.newLeft--;
                    hunk.text += raw.EndsWith("\n") ? raw : raw + "\n";
                    continue;
                }
                if (line.StartsWith("\\") && hunk != null) { hunk.text += raw.EndsWith("\n") ? raw : raw + "\n"; continue; }
                var m = Regex.Match(line, @"^@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@");
                if (m.Success && file != null) {
                    hunk = new Hunk { index = count++, header = line, text = line + "\n", oldLeft = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1, newLeft = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 1 };
                    file.hunks.Add(hunk);
                    continue;
                }
                if (line.StartsWith("diff --git ") || line.StartsWith("--- ") && (file == null || file.hunks.Count > 0)) {
                    file = new DiffFile(); hunk = null; files.Add(file);
                    var names = Regex.Match(line, @"^diff --git a/(.*) b/(.*)$");
                    if (names.Success) { file.oldPath = names.Groups[1].Value; file.path = names.Groups[2].Value; }
                }
                if (file == null) continue;
                file.header += line + "\n";
                if (line.StartsWith("--- ")) file.oldPath = Name(line, file.oldPath);
                else if (line.StartsWith("+++ ")) file.path = Name(line, file.path);
                else if (line.StartsWith("new file mode")) file.status = "added";
                else if (line.StartsWith("deleted file mode")) file.status = "deleted";
                else if (line.StartsWith("rename from ")) { file.status = "renamed"; file.oldPath = line.Substring(12); }
                else if (line.StartsWith("rename to ")) file.path = line.Substring(10);
                else if (line.StartsWith("Binary files ") || line == "GIT binary patch") file.binary = true;
                if (line == "--- /dev/null") file.status = "added";
                if (line == "+++ /dev/null") { file.status = "deleted"; file.path = file.oldPath; }
            }
            return files;
        }

        static string Name(string line, string known) {
            var name = line.Substring(4).Split('\t')[0];
            if (name == "/dev/null") return known;
            return name.StartsWith("a/") || name.StartsWith("b/") ? name.Substring(2) : name;
        }

        /// <summary>Runs git in dir with input on its standard input; a failure throws git's error text.</summary>
        internal static async Task<string> Git(string dir, CancellationToken ct, string input, params string[] args) {
            var start = new ProcessStartInfo("git", string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) {
                WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(start))
            using (ct.Register(() => { try { p.Kill(); } catch (InvalidOperationException) { } })) {
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                if (input != null) { var bytes = new UTF8Encoding(false).GetBytes(input); await p.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length); }
                p.StandardInput.Close();
                await Task.Run(() => p.WaitForExit());
                ct.ThrowIfCancellationRequested();
                if (p.ExitCode != 0) throw new Exception((await error).Trim());
                return await output;
            }
        }
    }

    internal static class RemoteReview {
        /// <summary>The diff at an HTTPS address (Core.Send, so Core.Endpoint's rules hold) as files and hunks.</summary>
        public static async Task<object> Fetch(string url, CancellationToken ct) => GitReview.Parse(await Core.Send("GET", url, null, null, ct));
    }
}
