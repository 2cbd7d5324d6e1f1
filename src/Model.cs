/*
 * Talks to the active model connection. Models lists the service's models, Usage asks for the
 * month's spend and limit, Image stores a generated picture through Files.Store, and Chat sends the
 * conversation over chat completions or responses (auto picks responses for OpenAI itself), streamed
 * as Server-Sent Events when the connection's stream is "true". Read turns either protocol's
 * events or plain reply into delta, reasoning and draft pieces and the whole answer. A connection
 * that OfficialCli.IsLocal accepts runs that CLI on the prompt instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lanravik {
    internal static class Model {
        /// <summary>A deserialized JSON list (object[] or ArrayList) as an array; anything else is empty.</summary>
        internal static object[] ToArray(object list) => list is object[] a ? a : list is System.Collections.IEnumerable e && !(list is string) && !(list is Dictionary<string, object>) ? e.Cast<object>().ToArray() : new object[0];
        public static object Config() => Connections.Public();
        public static object Configure(Dictionary<string, object> d) => Connections.Configure(d);

        static Dictionary<string, object> Connection(Dictionary<string, object> d, bool probe, out string key) {
            if (probe) return Connections.Probe(d, out key);
            var c = Connections.Current(d); key = Connections.Key(c); return c;
        }

        /// <summary>The ids the service lists; testConnection answers whether it answered at all.</summary>
        public static async Task<object> Models(Dictionary<string, object> d, CancellationToken ct, bool probe) {
            var c = Connection(d, probe, out var key);
            try {
                var ids = ToArray(Core.Obj(await Core.Send("GET", Core.S(c, "base") + "/models", key, null, ct))["data"]).Cast<Dictionary<string, object>>().Select(m => Core.S(m, "id")).Where(x => x != "").Distinct().ToArray();
                return Core.S(d, "op") == "testConnection" ? (object)Core.Dict("ok", true, "models", ids.Length) : ids;
            } catch (Exception ex) when (Core.S(d, "op") == "testConnection" && !(ex is OperationCanceledException)) { return Core.Dict("ok", false, "message", ex.GetBaseException().Message); }
        }

        /// <summary>This month's spend and the hard limit, in US dollars.</summary>
        public static async Task<object> Usage(CancellationToken ct) {
            var c = Connections.Current(); var key = Connections.Key(c); var root = Core.S(c, "base") + "/dashboard/billing/";
            var limit = Convert.ToDouble(Core.Obj(await Core.Send("GET", root + "subscription", key, null, ct))["hard_limit_usd"]);
            var today = DateTime.UtcNow.Date;
            var cents = Convert.ToDouble(Core.Obj(await Core.Send("GET", root + "usage?start_date=" + today.ToString("yyyy-MM-01") + "&end_date=" + today.AddDays(1).ToString("yyyy-MM-dd"), key, null, ct))["total_usage"]);
            return Core.Dict("name", Core.S(c, "name"), "used", cents / 100, "limit", limit, "remaining", limit - cents / 100);
        }

        public static async Task<object> Image(Dictionary<string, object> d, CancellationToken ct) {
            var c = Connections.Current(d);
            var prompt = Core.S(d, "prompt").Trim();
            if (prompt == "") throw new Exception("请输入图片描述");
            var reply = Core.Obj(await Core.Send("POST", Core.S(c, "base") + "/images/generations", Connections.Key(c), Core.Body(Core.Dict("model", Core.S(d, "model", Core.S(c, "model")), "prompt", prompt, "size", Core.S(d, "size", "1024x1024"), "n", 1)), ct));
            var first = ToArray(reply.ContainsKey("data") ? reply["data"] : null).OfType<Dictionary<string, object>>().FirstOrDefault();
            if (Core.S(first, "b64_json") == "") throw new Exception("模型服务没有返回图片");
            return Files.Store("图片-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png", Convert.FromBase64String(Core.S(first, "b64_json")));
        }

        /// <summary>"chat" or "responses": the connection's own choice, or for auto, responses on OpenAI's service.</summary>
        internal static string Protocol(Dictionary<string, object> c) {
            var p = Core.S(c, "protocol", "auto");
            if (p != "auto") return p;
            return Core.S(c, "vendor") == "openai" || new Uri(Core.S(c, "base")).Host == "api.openai.com" ? "responses" : "chat";
        }

        public static async Task<object> Chat(Dictionary<string, object> d, CancellationToken ct, Action<string> delta, Action<string> reasoning, Action<int, string, string> draft) {
            var c = Connections.Current(d);
            var messages = ToArray(d.ContainsKey("messages") ? d["messages"] : null).OfType<Dictionary<string, object>>().ToArray();
            if (messages.Length == 0) throw new Exception("请输入内容");
            var reply = new Reply(delta, reasoning, draft);
            if (OfficialCli.IsLocal(Core.S(c, "base"))) {
                await OfficialCli.Run(new Uri(Core.S(c, "base")).Host, Core.S(messages.Last(), "content"), Core.S(d, "project"), reply, ct);
                return reply.Result(Core.S(c, "base"), "cli");
            }
            var model = Core.S(d, "model", Core.S(c, "model"));
            if (model == "") throw new Exception("请选择模型");
            var protocol = Protocol(c); var responses = protocol == "responses"; var stream = Core.S(c, "stream") != "false";
            // Responses takes the function's fields beside its type; chat completions nests them under "function".
            var tools = ToArray(d.ContainsKey("tools") ? d["tools"] : null).OfType<Dictionary<string, object>>()
                .Select(t => Core.Dict("name", Core.S(t, "name"), "description", Core.S(t, "description"), "parameters", t.ContainsKey("parameters") ? t["parameters"] : Core.Dict("type", "object")))
                .Select(f => { if (!responses) return Core.Dict("type", "function", "function", f); f["type"] = "function"; return f; }).ToArray();
            var body = Core.Dict("model", model, "stream", stream, responses ? "input" : "messages", messages.Select(m => Message(m, responses)).ToArray());
            if (tools.Length > 0) body["tools"] = tools;
            var url = Core.S(c, "base") + (responses ? "/responses" : "/chat/completions");
            using (var req = new HttpRequestMessage(HttpMethod.Post, Core.Endpoint(url)) { Content = Core.Body(body) }) {
                var key = Connections.Key(c);
                if (!string.IsNullOrWhiteSpace(key)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                using (var res = await Core.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct))
                using (ct.Register(res.Dispose)) {
                    if (!res.IsSuccessStatusCode) throw new Exception(responses ? await Core.ModelError(res, ct) : "服务返回 HTTP " + (int)res.StatusCode + "，请检查连接、授权及模型。");
                    try {
                        using (var text = new StreamReader(await res.Content.ReadAsStreamAsync(), Encoding.UTF8)) await Read(text, responses, stream, reply, ct);
                    } catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                }
            }
            return reply.Result(model, protocol);
        }

        static Dictionary<string, object> Message(Dictionary<string, object> m, bool responses) {
            var role = Core.S(m, "role", "user"); var text = Core.S(m, "content");
            var images = ToArray(m.ContainsKey("images") ? m["images"] : null).OfType<string>().ToArray();
            if (images.Length == 0) return Core.Dict("role", role, "content", text);
            var parts = new List<object> { responses ? Core.Dict("type", role == "assistant" ? "output_text" : "input_text", "text", text) : Core.Dict("type", "text", "text", text) };
            parts.AddRange(images.Select(i => responses ? Core.Dict("type", "input_image", "image_url", i) : Core.Dict("type", "image_url", "image_url", Core.Dict("url", i))));
            return Core.Dict("role", role, "content", parts.ToArray());
        }

        /// <summary>Reads a streamed ("data: …" lines) or whole reply of either protocol into the reply's pieces.</summary>
        internal static async Task Read(TextReader text, bool responses, bool stream, Reply reply, CancellationToken ct = default) {
            if (!stream) { Event(Core.Obj(await text.ReadToEndAsync()), responses, reply); return; }
            string line;
            while ((line = await text.ReadLineAsync()) != null) {
                ct.ThrowIfCancellationRequested();
                if (!line.StartsWith("data:")) continue;
                var data = line.Substring(5).Trim();
                if (data == "[DONE]") break;
                if (data != "") Event(Core.Obj(data), responses, reply);
            }
        }

        static void Event(Dictionary<string, object> e, bool responses, Reply reply) {
            if (e.ContainsKey("error") && e["error"] != null) throw new Exception("模型服务出错：" + Core.S(e["error"] as Dictionary<string, object>, "message", Core.S(e, "error")));
            if (!responses) {
                foreach (var choice in ToArray(e.ContainsKey("choices") ? e["choices"] : null).OfType<Dictionary<string, object>>().Take(1)) {
                    var part = (choice.ContainsKey("delta") ? choice["delta"] : choice.ContainsKey("message") ? choice["message"] : null) as Dictionary<string, object>;
                    reply.Think(Core.S(part, "reasoning_content", Core.S(part, "reasoning")));
                    reply.Text(Core.S(part, "content"));
                    var n = 0;
                    foreach (var call in ToArray(part != null && part.ContainsKey("tool_calls") ? part["tool_calls"] : null).OfType<Dictionary<string, object>>()) {
                        var f = call.ContainsKey("function") ? call["function"] as Dictionary<string, object> : null;
                        reply.Tool(call.ContainsKey("index") ? Convert.ToInt32(call["index"]) : n, Core.S(f, "name"), Core.S(f, "arguments")); n++;
                    }
                }
                return;
            }
            switch (Core.S(e, "type")) {
                case "response.output_text.delta": reply.Text(Core.S(e, "delta")); break;
                case "response.reasoning_summary_text.delta": case "response.reasoning_text.delta": reply.Think(Core.S(e, "delta")); break;
                case "response.output_item.added":
                    var item = e["item"] as Dictionary<string, object>;
                    if (Core.S(item, "type") == "function_call") reply.Tool(Convert.ToInt32(e["output_index"]), Core.S(item, "name"), Core.S(item, "arguments"));
                    break;
                case "response.function_call_arguments.delta": reply.Tool(Convert.ToInt32(e["output_index"]), "", Core.S(e, "delta")); break;
                case "response.failed": case "error": throw new Exception("模型服务出错：" + Core.S((e.ContainsKey("response") ? (e["response"] as Dictionary<string, object>)?["error"] : null) as Dictionary<string, object>, "message", Core.S(e, "message")));
                case "": // a whole reply: its output items in order
                    var index = 0;
                    foreach (var o in ToArray(e.ContainsKey("output") ? e["output"] : null).OfType<Dictionary<string, object>>()) {
                        if (Core.S(o, "type") == "function_call") reply.Tool(index, Core.S(o, "name"), Core.S(o, "arguments"));
                        foreach (var p in ToArray(o.ContainsKey("content") ? o["content"] : null).Concat(ToArray(o.ContainsKey("summary") ? o["summary"] : null)).OfType<Dictionary<string, object>>())
                            if (Core.S(o, "type") == "reasoning") reply.Think(Core.S(p, "text")); else reply.Text(Core.S(p, "text"));
                        index++;
                    }
                    break;
            }
        }

        /// <summary>Hands each piece on as it comes and keeps the whole answer.</summary>
        internal sealed class Reply {
            readonly Action<string> delta, reasoning; readonly Action<int, string, string> draft;
            readonly StringBuilder text = new StringBuilder(), thought = new StringBuilder();
            readonly SortedDictionary<int, string[]> calls = new SortedDictionary<int, string[]>();
            public Reply(Action<string> delta, Action<string> reasoning, Action<int, string, string> draft) { this.delta = delta; this.reasoning = reasoning; this.draft = draft; }
            public void Text(string s) { if (s != "") { text.Append(s); delta(s); } }
            public void Think(string s) { if (s != "") { thought.Append(s); reasoning(s); } }
            public void Tool(int index, string name, string fragment) {
                if (!calls.TryGetValue(index, out var call)) calls[index] = call = new[] { "", "" };
                if (name != "") call[0] = name;
                call[1] += fragment;
                draft(index, name, fragment);
            }
            public object Result(string model, string protocol) => Core.Dict("text", text.ToString(), "reasoning", thought.ToString(),
                "toolCalls", calls.Values.Select(x => Core.Dict("name", x[0], "arguments", x[1])).ToArray(), "model", model, "protocol", protocol);
        }
    }

    /// <summary>
    /// The official coding CLIs: a connection base cli://NAME runs that CLI on the prompt, Discover
    /// lists the ones on PATH with their versions, and Launch opens one in a project's folder.
    /// </summary>
    internal static class OfficialCli {
        // Each CLI and the arguments that run one prompt without asking.
        static readonly Dictionary<string, string> Prompt = new Dictionary<string, string> { { "codex", "exec" }, { "claude", "-p" }, { "gemini", "-p" }, { "qwen", "-p" } };

        public static bool IsLocal(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "cli" && Prompt.ContainsKey(u.Host);

        static string Find(string name) {
            var exts = Environment.OSVersion.Platform == PlatformID.Unix ? new[] { "" } : new[] { ".cmd", ".exe", ".bat" };
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(x => x != "").SelectMany(dir => exts.Select(ext => Path.Combine(dir, name + ext))).FirstOrDefault(File.Exists);
        }

        internal static Process Start(string path, string args, string folder) {
            var cmd = path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
            return Process.Start(new ProcessStartInfo(cmd ? Environment.GetEnvironmentVariable("ComSpec") : path, cmd ? "/c \"\"" + path + "\" " + args + "\"" : args) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = folder ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            });
        }

        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        public static async Task<object> Discover(CancellationToken ct) {
            var found = new List<object>();
            foreach (var name in Prompt.Keys) {
                var path = Find(name);
                if (path == null) continue;
                using (var p = Start(path, "--version", null)) {
                    p.StandardInput.Close();
                    var version = await p.StandardOutput.ReadToEndAsync();
                    found.Add(Core.Dict("id", name, "base", "cli://" + name, "path", path, "version", version.Trim().Split('\n')[0].Trim()));
                }
                ct.ThrowIfCancellationRequested();
            }
            return found;
        }

        /// <summary>
        /// Opens the chosen CLI in its own console (a terminal window on Unix) in the project's folder
        /// when one is named; as with cmd /k, a shell stays open there after the CLI ends.
        /// </summary>
        public static object Launch(Dictionary<string, object> d) {
            var name = Core.S(d, "id"); var path = Prompt.ContainsKey(name) ? Find(name) : null;
            if (path == null) throw new Exception("未找到 " + name);
            var folder = Core.S(d, "project") == "" ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : Files.Root(Core.S(d, "project"));
            var start = Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("x-terminal-emulator", "-e sh -c " + Quote("\"$0\" " + Core.S(d, "args") + "; exec \"${SHELL:-sh}\"") + " " + Quote(path)) : new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec"), "/k \"\"" + path + "\" " + Core.S(d, "args") + "\"");
            start.UseShellExecute = false; start.WorkingDirectory = folder;
            using (var p = Process.Start(start)) return Core.Dict("id", name, "pid", p.Id, "folder", folder);
        }

        /// <summary>Runs the CLI on one prompt and streams its output as the answer; cancelling ends it.</summary>
        internal static async Task Run(string name, string prompt, string project, Model.Reply reply, CancellationToken ct) {
            var path = Find(name) ?? throw new Exception("未找到 " + name);
            using (var p = Start(path, Prompt[name] + " " + Quote(prompt), project == "" ? null : Files.Root(project)))
            using (ct.Register(() => { try { p.Kill(); } catch (InvalidOperationException) { } })) {
                p.StandardInput.Close();
                var error = p.StandardError.ReadToEndAsync();
                var buf = new char[1024]; int n;
                while ((n = await p.StandardOutput.ReadAsync(buf, 0, buf.Length)) > 0) reply.Text(new string(buf, 0, n));
                p.WaitForExit();
                ct.ThrowIfCancellationRequested();
                if (p.ExitCode != 0) throw new Exception(name + " 退出码 " + p.ExitCode + "：" + (await error).Trim());
            }
        }
    }
}
