/*
 * Tests the git features on throwaway repositories: worktrees, per-hunk stage and revert, a diff
 * fetched from a URL, and a terminal session in the project folder. It also runs the GitReview
 * diff parser on its own. Repository makes a uniquely named project, writes a 25-line a.txt and
 * commits it, so each test starts from a clean tree with edits at known lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Lanravik.Tests {
    [Collection("app")]
    public class GitTests {
        readonly App app;
        public GitTests(App app) { this.app = app; }

        static readonly string Lines = string.Concat(Enumerable.Range(1, 25).Select(i => "第 " + i + " 行\n"));

        /// <summary>A new project holding a git repository with one commit of a.txt.</summary>
        (string id, string dir) Repository() {
            // Six characters of a GUID keep project names from colliding across tests and runs.
            var name = "仓库" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var id = Core.S((Dictionary<string, object>)app.Ok("newProject", new { name }), "id");
            var dir = Path.Combine(app.Root, "projects", name);
            File.WriteAllText(Path.Combine(dir, "a.txt"), Lines);
            // The inline -c settings let the commit succeed without a global git identity, and -b
            // main fixes the branch name.
            foreach (var args in new[] { "init -q -b main", "add a.txt", "-c user.name=T -c user.email=t@localhost commit -qm 一" }) App.Run("git", args, dir);
            return (id, dir);
        }

        /// <summary>
        /// Array results come back as object, so each element is cast to a dictionary.
        /// </summary>
        static List<Dictionary<string, object>> List(object o) => Model.ToArray(o).Cast<Dictionary<string, object>>().ToList();

        [Fact]
        public void WorktreesAreAddedAndRemoved() {
            var (id, dir) = Repository();
            // A fresh repository lists only its main worktree.
            Assert.Single(List(app.Ok("worktree", new { id, op = "list" })));
            // add returns the full worktree list. The new entry is found by branch name and must
            // hold a checkout of a.txt.
            var added = List(app.Ok("worktree", new { id, op = "add", branch = "feature/x" }));
            var tree = added.Single(w => (string)w["branch"] == "feature/x");
            Assert.True(File.Exists(Path.Combine((string)tree["path"], "a.txt")));
            // An invalid branch name fails with git's own message passed through.
            Assert.Contains("not a valid branch name", app.Error("worktree", new { id, op = "add", branch = "a..b" }));
            // remove brings the list back to one entry and deletes the folder.
            Assert.Single(List(app.Ok("worktree", new { id, op = "remove", path = tree["path"] })));
            Assert.False(Directory.Exists((string)tree["path"]));
        }

        [Fact]
        public void HunksAreStagedAndRevertedOneByOne() {
            var (id, dir) = Repository();
            var file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, Lines.Replace("第 2 行", "第二行").Replace("第 12 行", "第十二行").Replace("第 22 行", "第二十二行"));
            // Each file entry holds its hunks, and the three separated edits give three.
            Assert.Equal(3, List(List(app.Ok("hunks", new { id }))[0]["hunks"]).Count);
            app.Ok("hunks", new { id, op = "stage", index = 0 });
            var left = List(app.Ok("hunks", new { id, op = "revert", index = 0 }));
            Assert.Equal("+第二十二行", List(left.Single()["hunks"]).Single()["text"].ToString().Split('\n').Single(l => l.StartsWith("+")));
            Assert.Equal(Lines.Replace("第 2 行", "第二行").Replace("第 22 行", "第二十二行"), File.ReadAllText(file));
            // The staged line-2 change shows in the index diff, and core.quotepath=false keeps
            // non-ASCII text unescaped.
            Assert.Contains("+第二行", App.Run("git", "-c core.quotepath=false diff --cached", dir));
            // An index past the hunk count is an error.
            Assert.Equal("找不到该修改块", app.Error("hunks", new { id, op = "stage", index = 5 }));
        }

        [Fact]
        public void RemoteDiffIsReadOnlyOverAllowedAddresses() {
            // A loopback URL may use plain HTTP, which remoteDiff otherwise refuses.
            var url = "http://127.0.0.1:" + App.FreePort() + "/change/";
            using (var server = new HttpListener()) {
                server.Prefixes.Add(url);
                server.Start();
                // The listener answers one request with a fixed one-file diff. The callback is
                // registered before remoteDiff is called so the request is served.
                server.BeginGetContext(r => {
                    var c = server.EndGetContext(r);
                    var body = Encoding.UTF8.GetBytes("diff --git a/x.txt b/x.txt\n--- a/x.txt\n+++ b/x.txt\n@@ -1 +1 @@\n-旧\n+新\n");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }, null);
                var files = List(app.Ok("remoteDiff", new { url }));
                Assert.Equal("x.txt", files.Single()["path"]);
                Assert.Equal("@@ -1 +1 @@", List(files[0]["hunks"]).Single()["header"]);
            }
            Assert.Equal("连接地址需要 HTTPS，本机地址也可使用 HTTP。", app.Error("remoteDiff", new { url = "http://example.org/change.diff" }));
        }

        [Fact]
        public void TerminalRunsCommandsAndEndsWithTheWindow() {
            var (id, dir) = Repository();
            // start opens a shell in the project folder and returns its session id and process id.
            var session = (Dictionary<string, object>)app.Ok("terminal", new { id, op = "start" });
            app.Ok("terminal", new { op = "input", session = session["id"], text = "echo 你好\npwd\n" });
            var output = "";
            // Output is read in pieces and appended, polling up to 5 s for the folder path. The
            // exact match then requires that the shell prints neither a prompt nor the typed
            // input.
            for (var i = 0; i < 50 && !output.Contains(dir); i++) { Thread.Sleep(100); output += Core.S((Dictionary<string, object>)app.Ok("terminal", new { op = "read", session = session["id"] }), "text"); }
            Assert.Equal("你好\n" + dir + "\n", output);
            try {
                // Closing the app must end the shell, so after half a second GetProcessById throws
                // ArgumentException for the pid. The finally restarts the app for later tests.
                app.Close();
                Thread.Sleep(500);
                Assert.Throws<ArgumentException>(() => Process.GetProcessById((int)session["pid"]));
            } finally { app.Start(); }
        }

        [Fact]
        public void DiffParserReadsNewDeletedAndSeveralHunks() {
            // Three files: a new one, a deleted one ending in a no-newline marker, and a plain
            // unified diff with no git header whose first hunk removes a line starting with
            // dashes.
            var files = GitReview.Parse(
                "diff --git a/new.txt b/new.txt\nnew file mode 100644\n--- /dev/null\n+++ b/new.txt\n@@ -0,0 +1,2 @@\n+a\n+b\n" +
                "diff --git a/old.txt b/old.txt\ndeleted file mode 100644\n--- a/old.txt\n+++ /dev/null\n@@ -1 +0,0 @@\n-x\n\\ No newline at end of file\n" +
                "--- m.txt\t2026-01-01\n+++ m.txt\t2026-01-02\n@@ -1,2 +1,2 @@\n--- dashes\n+x\n y\n@@ -9 +9 @@\n-p\n+q\n");
            Assert.Equal(new[] { "new.txt:added", "old.txt:deleted", "m.txt:modified" }, files.Select(f => f.path + ":" + f.status));
            Assert.EndsWith("\\ No newline at end of file\n", files[1].hunks[0].text);
            // Hunk indices continue across files, so the third file's two hunks are numbered 2 and
            // 3.
            Assert.Equal(new[] { 2, 3 }, files[2].hunks.Select(h => h.index));
            // The removed line "--- dashes" inside a hunk stays hunk text instead of starting a
            // new file.
            Assert.StartsWith("@@ -1,2 +1,2 @@\n--- dashes\n", files[2].hunks[0].text);
        }
    }
}
