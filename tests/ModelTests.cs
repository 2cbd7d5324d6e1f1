/*
 * Tests model connections and chat against a local model service process. It covers saving,
 * listing, fetching and deleting connections, streaming chat over both wire protocols with
 * cancellation, image generation and a command-line engine connection. It also tests Model's
 * stream reader and protocol choice in isolation. Service starts once per test class through
 * IClassFixture and is killed when the class is done. The tests point saved connections at its
 * Base with key k1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Lanravik.Tests {
    /// <summary>The model service stand-in (stubs/ModelService) on a free loopback port, key k1.</summary>
    public sealed class Service : IDisposable {
        public readonly string Base;
        readonly Process process;
        /// <summary>
        /// Passes the port, the key and two model names. Reading one line of output blocks until
        /// the service has printed it.
        /// </summary>
        public Service() {
            var port = App.FreePort(); Base = "http://127.0.0.1:" + port + "/v1";
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(App.Dir, "ModelService.exe") + "\" " + port + " k1 alpha beta") { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine();
        }
        public void Dispose() => process.Kill();
    }

    [Collection("app")]
    public class ModelTests : IClassFixture<Service> {
        readonly App app; readonly Service service;
        public ModelTests(App app, Service service) { this.app = app; this.service = service; }

        Dictionary<string, object> Save(object data) => (Dictionary<string, object>)app.Ok("configure", data);
        static Dictionary<string, object>[] List(object o) => Model.ToArray(o).Cast<Dictionary<string, object>>().ToArray();
        /// <summary>
        /// Builds a one-message conversation in the user role.
        /// </summary>
        static object Say(string text) => new[] { new { role = "user", content = text } };

        [Fact]
        public void ConnectionsAreSavedListedFetchedAndDeleted() {
            // The key is sent once when saving. The config read back must not contain it, only a
            // hasKey flag.
            var saved = Save(new { op = "saveConnection", name = "本机", @base = service.Base, key = "k1", protocol = "chat" });
            var id = (string)saved["savedConnectionId"];
            var config = (Dictionary<string, object>)app.Ok("config");
            Assert.DoesNotContain("k1", Core.Json(config));
            Assert.True((bool)List(config["connections"]).Single(c => (string)c["id"] == id)["hasKey"]);
            // fetchModels returns the two names the service was started with.
            Assert.Equal(new object[] { "alpha", "beta" }, app.Ok("configure", new { op = "fetchModels", connectionId = id }));
            Assert.Equal(2, ((Dictionary<string, object>)app.Ok("configure", new { op = "testConnection", connectionId = id }))["models"]);
            // A wrong key makes testConnection answer ok false rather than fail the op.
            Assert.False((bool)((Dictionary<string, object>)app.Ok("configure", new { op = "testConnection", @base = service.Base, key = "wrong" }))["ok"]);
            // Saves the model lists first, so beta can be selected from them.
            Save(new { op = "saveConnection", connectionId = id, models = new[] { "alpha", "beta" }, enabledModels = new[] { "alpha", "beta" } });
            Assert.Equal("beta", Save(new { op = "selectModel", connectionId = id, model = "beta" })["model"]);
            Assert.Equal(new object[] { "alpha", "beta" }, app.Ok("models"));
            Assert.Equal(100.0, Convert.ToDouble(((Dictionary<string, object>)app.Ok("usage"))["limit"]));
            // A base with a trailing slash still saves as a second connection.
            var second = (string)Save(new { op = "saveConnection", @base = service.Base + "/", name = "第二", activate = "false" })["savedConnectionId"];
            Assert.DoesNotContain(List(Save(new { op = "deleteConnection", connectionId = second })["connections"]), c => (string)c["id"] == second);
            // An empty base is refused with the HTTPS-required message.
            Assert.Equal("连接地址需要 HTTPS，本机地址也可使用 HTTP。", app.Error("configure", new { op = "saveConnection", @base = "" }));
        }

        [Fact]
        public void ChatStreamsOverChatAndResponsesAndStops() {
            var id = (string)Save(new { op = "saveConnection", @base = service.Base, key = "k1", protocol = "chat", model = "alpha" })["savedConnectionId"];
            // The same exchange runs over the chat and responses protocols on one saved
            // connection. Both must give the same delta and reasoning, a draft naming the tool,
            // and a tool call whose arguments echo the message.
            foreach (var protocol in new[] { "chat", "responses" }) {
                Save(new { op = "saveConnection", connectionId = id, protocol });
                var r = app.Op("chat", new { messages = Say("你好，世界"), tools = new[] { new { name = "find", parameters = new { type = "object", properties = new { q = new { type = "string" } } } } } });
                // The op's error text becomes the assert message, so a failure shows why.
                Assert.True((bool)r["ok"], Core.S(r, "error"));
                Assert.Equal("第 1 条消息：你好，世界", r["delta"]);
                Assert.Equal("用户说了 5 个字。", r["reasoning"]);
                Assert.Contains("find", (string)r["draft"]);
                Assert.Equal("{\"q\":\"你好，世界\"}", List(((Dictionary<string, object>)r["result"])["toolCalls"])[0]["arguments"]);
            }
            // A 3000-character prompt keeps the stream going long enough to cancel midway. Page
            // script waits until the last run shows delta text, then sends cancel for that run.
            var running = app.OpAsync("chat", new { messages = Say(new string('长', 3000)) });
            while (!(bool)app.Eval("runs[last].querySelector('.delta').textContent.length>0")) Thread.Sleep(50);
            app.Eval("send('cancel',{id:last})");
            Assert.Equal("已停止", running.Result["error"]);
        }

        [Fact]
        public void ImagesAreStoredAndCliConnectionsRun() {
            Save(new { op = "saveConnection", @base = service.Base, key = "k1", model = "alpha" });
            // The stored image's height follows the second number in size, 128x96 giving 96.
            var image = (Dictionary<string, object>)app.Ok("generateImage", new { prompt = "一只猫", size = "128x96" });
            using (var bmp = new System.Drawing.Bitmap((string)image["path"])) Assert.Equal(96, bmp.Height);
            var engine = List(app.Ok("engines")).Single(e => (string)e["id"] == "codex");
            Assert.Equal("codex stand-in 1.0", engine["version"]);
            Save(new { op = "saveConnection", @base = "cli://codex" });
            Assert.Equal("3 个词\nc b a\n", ((Dictionary<string, object>)app.Ok("chat", new { messages = Say("a b c") }))["text"]);
        }

        [Fact]
        public void StreamsAndProtocolsAreRead() {
            var seen = new List<string>();
            // Each callback records with a tag (d for content, r for reasoning, tool calls as
            // index, name and arguments), so seen shows the order of arrival.
            var reply = new Model.Reply(t => seen.Add("d" + t), t => seen.Add("r" + t), (i, n, f) => seen.Add(i + n + f));
            Model.Read(new StringReader("event: x\ndata: {\"choices\":[{\"delta\":{\"reasoning\":\"想\"}}]}\n\ndata: {\"choices\":[{\"delta\":{\"content\":\"答\"}}]}\ndata: [DONE]\ndata: {\"choices\":[{\"delta\":{\"content\":\"后\"}}]}\n"), false, true, reply).Wait();
            Model.Read(new StringReader("{\"output\":[{\"type\":\"function_call\",\"name\":\"f\",\"arguments\":\"{}\"}]}"), true, false, reply).Wait();
            // The event line is skipped and reading stops at [DONE], so the later content is
            // dropped. The JSON body gives the call as index 0, name f and arguments {}.
            Assert.Equal(new[] { "r想", "d答", "0f{}" }, seen);
            // An error event fails the task with its message, found through GetBaseException.
            Assert.Contains("坏了", Assert.ThrowsAny<Exception>(() => Model.Read(new StringReader("data: {\"type\":\"error\",\"message\":\"坏了\"}\n"), true, true, reply).Wait()).GetBaseException().Message);
            // With protocol auto, responses is chosen when the vendor or base marks that service,
            // and chat otherwise.
            Assert.Equal("responses", Model.Protocol(Core.Dict("protocol", "auto", "vendor", "openai", "base", "https://x.example")));
            Assert.Equal("responses", Model.Protocol(Core.Dict("protocol", "auto", "base", "https://api.openai.com/v1")));
            Assert.Equal("chat", Model.Protocol(Core.Dict("protocol", "auto", "base", "https://x.example")));
            // An explicit protocol wins over vendor and base.
            Assert.Equal("chat", Model.Protocol(Core.Dict("protocol", "chat", "vendor", "openai", "base", "https://api.openai.com/v1")));
        }
    }
}
