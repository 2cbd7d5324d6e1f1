/*
 * Exercises the app's "plugin" operation against MCP tool servers: a local stdio server picked
 * through the native file dialog, the same server run over streamable HTTP, sign-in through a
 * broker process, a hand-built HttpListener server, and schema trimming in Plugins.NormalizeTools.
 * The tests share the App fixture of the "app" collection, send operations with Ok, Error or
 * OpAsync, and read replies with the Tools and Text helpers. Listening blocks until a spawned
 * server accepts TCP connections, so no request is sent before that server is up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Lanravik.Tests {
    [Collection("app")]
    public class PluginTests {
        readonly App app;
        public PluginTests(App app) { this.app = app; }

        // The MCP test server from npm, which .ci/run installs under tests/node_modules.
        static readonly string Server = Path.GetFullPath(Path.Combine(App.Dir, "../../../node_modules/.bin/mcp-server-everything"));

        /// <summary>
        /// Casts the reply to a dictionary, turns its "tools" member into an array and returns each
        /// tool's "name"; any other reply shape throws and fails the test.
        /// </summary>
        static string[] Tools(object list) => Model.ToArray(((Dictionary<string, object>)list)["tools"]).Cast<Dictionary<string, object>>().Select(t => (string)t["name"]).ToArray();
        /// <summary>
        /// Returns the "text" of the first item in the reply's "content" array, which for the echo
        /// tool is "Echo: " followed by the message.
        /// </summary>
        static string Text(object result) => (string)Model.ToArray(((Dictionary<string, object>)result)["content"]).Cast<Dictionary<string, object>>().First()["text"];

        [Fact]
        public void StdioServerIsChosenListedAndCalled() {
            // OpAsync is used because the operation waits on the file dialog; the dialog is found
            // by its title and sent ctrl+a, so the path typed next replaces the field's contents
            // before Return confirms it.
            var chosen = app.OpAsync("stdioChoose");
            App.Answer("选择本机工具服务器程序", "ctrl+a");
            App.Run("xdotool", "type --delay 20 -- " + Server);
            App.Run("xdotool", "key Return");
            Assert.True(chosen.Wait(30000), "the file dialog did not answer");
            // The chosen id is "stdio:" plus the full path, and later plugin calls name the server
            // by this id.
            var id = (string)chosen.Result["result"];
            Assert.Equal("stdio:" + Server, id);
            Assert.Contains("echo", Tools(app.Ok("plugin", new { id, op = "list" })));
            Assert.Equal("Echo: 你好", Text(app.Ok("plugin", new { id, op = "call", name = "echo", args = new { message = "你好" } })));
        }

        [Fact]
        public void HttpServerIsListedAndCalled() {
            var port = App.FreePort();
            // The same server binary runs in streamableHttp mode, listening on the port given in
            // the PORT environment variable.
            var start = new ProcessStartInfo(Server, "streamableHttp") { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            using (var server = Process.Start(start)) {
                try {
                    Listening(port);
                    var id = "http://127.0.0.1:" + port + "/mcp";
                    // For an HTTP URL id, "connect" returns the tool list directly, with no
                    // sign-in step.
                    Assert.Contains("echo", Tools(app.Ok("plugin", new { id, op = "connect" })));
                    Assert.Equal("Echo: 你好", Text(app.Ok("plugin", new { id, op = "call", name = "echo", args = new { message = "你好" } })));
                    // An empty id is refused with an error reply while a live server is still
                    // running.
                    Assert.Equal("无效插件", app.Error("plugin", new { id = "" }));
                } finally { server.Kill(); }
            }
        }
        /// <summary>
        /// Tries a TCP connection every 100 ms, treating a SocketException as not yet listening,
        /// and returns only once a connection succeeds.
        /// </summary>
        internal static void Listening(int port) { for (var up = false; !up; Thread.Sleep(100)) try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) up = true; } catch (System.Net.Sockets.SocketException) { } }

        // Sign-in through the broker stand-in (stubs/broker.py), which publisher.json names for this run.
        // The plugins' own servers are remote, so after sign-in their lists fail here without network.
        [Fact]
        public void BrokerPluginConnectsReusesAndDisconnects() {
            var port = App.FreePort();
            var publisher = Path.Combine(App.Dir, "publisher.json");
            // The app reads the broker address from publisher.json in App.Dir; the finally block
            // deletes the file, so other tests do not see it.
            File.WriteAllText(publisher, "{\"broker\":\"http://127.0.0.1:" + port + "\"}");
            using (var broker = Process.Start(new ProcessStartInfo("python3", Path.GetFullPath(Path.Combine(App.Dir, "../../../../stubs/broker.py")) + " " + port) { UseShellExecute = false })) {
                try {
                    Listening(port);
                    // Counts the lines in the file at app.Opened, and Connect treats a new last
                    // line as the page the app has just opened.
                    int Opened() => File.Exists(app.Opened) ? File.ReadAllLines(app.Opened).Length : 0;
                    // Starts "connect" without waiting, waits for a new opened page, then fetches
                    // that page as a browser would. The reply must finish only after this round
                    // trip, and it must leave a grant file in app.Root named from Core.Hash(id).
                    void Connect(string id) {
                        var before = Opened();
                        var reply = app.OpAsync("plugin", new { id, op = "connect" });
                        // If the reply completes before any page opens, the connect answered
                        // without sign-in, and the assertion message shows the reply's error.
                        while (Opened() == before) { Assert.False(reply.IsCompleted, id + " answered before sign-in: " + (reply.IsCompleted ? Core.S(reply.Result, "error") : "")); Thread.Sleep(100); }
                        var page = File.ReadAllLines(app.Opened).Last();
                        Assert.StartsWith("http://127.0.0.1:" + port + "/authorize?", page);
                        // The browser follows the broker's redirect back to Lanravik's loopback listener.
                        using (var browser = new System.Net.Http.HttpClient()) Assert.Equal("请返回 Lanravik 查看连接结果。", browser.GetStringAsync(page).Result);
                        Assert.True(reply.Wait(30000));
                        Assert.True(File.Exists(Path.Combine(app.Root, "grant-" + Core.Hash(id))));
                    }
                    Connect("github");
                    // Listing after connect may still fail without network, but it must not give
                    // the not-connected error or open another sign-in page, since the stored grant
                    // is reused.
                    var opened = Opened();
                    Assert.NotEqual("请先在插件页连接 github", app.Error("plugin", new { id = "github", op = "list" }));
                    Assert.Equal(opened, Opened());
                    // Disconnect returns true and drops the grant, so the next list gives the
                    // not-connected error again.
                    Assert.Equal(true, app.Ok("plugin", new { id = "github", op = "disconnect" }));
                    Assert.Equal("请先在插件页连接 github", app.Error("plugin", new { id = "github", op = "list" }));
                    // Drive signs in the same way without a client id; its file id is checked before any request.
                    Connect("drive");
                    // A file id such as "../x" is rejected with an error before any request is
                    // made.
                    Assert.Equal("无效文件 ID", app.Error("plugin", new { id = "drive", op = "import", file = "../x" }));
                } finally { broker.Kill(); File.Delete(publisher); }
            }
        }

        // A server that answers initialize as plain JSON, tools/list as an event stream led by another
        // request's message, and tools/call with an error member.
        [Fact]
        public void RepliesArePlainJsonOrEventStreams() {
            // HttpListener prefixes must end in "/", and this URL also serves as the plugin id.
            var url = "http://127.0.0.1:" + App.FreePort() + "/";
            using (var server = new System.Net.HttpListener()) {
                server.Prefixes.Add(url);
                server.Start();
                // Answers each request in a loop and echoes back its JSON-RPC id. tools/list gets
                // two event-stream events, and the first has id 99, which the client must skip.
                // tools/call gets an error member, and every other method gets an empty result.
                System.Threading.Tasks.Task.Run(() => {
                    while (true) {
                        var c = server.GetContext();
                        var m = Core.Obj(new StreamReader(c.Request.InputStream).ReadToEnd());
                        // A message without an id gets "0" as its reply id.
                        var id = Core.S(m, "id", "0");
                        var text = (string)m["method"] == "tools/list" ? "data: {\"id\":99}\n\ndata: {\"id\":" + id + ",\"result\":{\"tools\":[{\"name\":\"plain\"}]}}\n\n"
                            : "{\"id\":" + id + ((string)m["method"] == "tools/call" ? ",\"error\":{\"message\":\"坏了\"}}" : ",\"result\":{}}");
                        var body = System.Text.Encoding.UTF8.GetBytes(text);
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                });
                // The list holds "plain" only if the client picks the event whose id matches its
                // own request.
                Assert.Equal(new[] { "plain" }, Tools(app.Ok("plugin", new { id = url, op = "list" })));
                // The server's error message is carried into the error text that the app returns.
                Assert.Equal("插件请求失败：坏了", app.Error("plugin", new { id = url, op = "call", name = "plain" }));
            }
        }

        [Fact]
        public void ToolSchemasAreTrimmed() {
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Wraps a schema as the only tool "t", passes it through NormalizeTools and returns
            // that tool's inputSchema.
            object Schema(string json) => ((Dictionary<string, object>)Model.ToArray(Plugins.NormalizeTools(Core.Obj("{\"tools\":[{\"name\":\"t\",\"inputSchema\":" + json + "}]}"))["tools"])[0])["inputSchema"];
            // The top-level $ref to N is inlined and $defs dropped. "a" resolves to S's string
            // type, and the self-reference "me" is reduced to {"type":"object"}.
            Assert.Equal("{\"properties\":{\"a\":{\"type\":\"string\"},\"me\":{\"type\":\"object\"}},\"type\":\"object\"}",
                js.Serialize(Schema("{\"type\":\"object\",\"$defs\":{\"S\":{\"type\":\"string\"},\"N\":{\"properties\":{\"a\":{\"$ref\":\"#/$defs/S\"},\"me\":{\"$ref\":\"#/$defs/N\"}}}},\"$ref\":\"#/$defs/N\"}")));
            // Twelve nested "items" levels put the string type deeper than the trimmed result
            // keeps, so "string" does not appear in it.
            var deep = string.Concat(Enumerable.Repeat("{\"items\":", 12)) + "{\"type\":\"string\"}" + new string('}', 12);
            Assert.DoesNotContain("string", js.Serialize(Schema(deep)));
            // With 5000 properties, p0 keeps its string type while p4999 is reduced to type
            // "object".
            var wide = "{\"properties\":{" + string.Join(",", Enumerable.Range(0, 5000).Select(i => "\"p" + i + "\":{\"type\":\"string\"}")) + "}}";
            var props = (Dictionary<string, object>)((Dictionary<string, object>)Schema(wide))["properties"];
            Assert.Equal("object", ((Dictionary<string, object>)props["p4999"])["type"]);
            Assert.Equal("string", ((Dictionary<string, object>)props["p0"])["type"]);
        }
    }
}
