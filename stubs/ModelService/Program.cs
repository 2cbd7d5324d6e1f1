/*
 * STAND-IN for a model service (an OpenAI-compatible HTTP API), for tests and trying Lanravik by
 * hand: `mono ModelService.exe PORT KEY MODEL…` listens on http://127.0.0.1:PORT/v1 and wants
 * "Authorization: Bearer KEY". It is no model: each answer is worked out from the request. A chat
 * answers with the last user message, its length and the number of messages, thinks aloud about
 * it first, and calls the first tool (its string parameters filled with that message) when tools
 * are sent; streamed replies come a few characters at a time. Images are drawn from the prompt,
 * and usage counts the characters served so far at one cent per hundred.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class ModelService {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16000000 };
    static string key; static string[] models; static long served;

    static void Main(string[] args) {
        key = args[1]; models = args.Skip(2).ToArray();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/v1");
        while (true) { var c = listener.GetContext(); new Thread(() => Serve(c)).Start(); }
    }

    static void Serve(HttpListenerContext c) {
        var res = c.Response;
        try {
            if (c.Request.Headers["Authorization"] != "Bearer " + key) { Send(res, 401, new { error = new { message = "invalid api key" } }); return; }
            var path = c.Request.Url.AbsolutePath;
            var body = c.Request.HttpMethod == "POST" ? (Dictionary<string, object>)Json.DeserializeObject(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()) : null;
            if (path.EndsWith("/models")) Send(res, 200, new { data = models.Select(m => new { id = m, @object = "model" }) });
            else if (path.EndsWith("/dashboard/billing/subscription")) Send(res, 200, new { hard_limit_usd = 100.0 });
            else if (path.EndsWith("/dashboard/billing/usage")) Send(res, 200, new { total_usage = Interlocked.Read(ref served) / 100.0 });
            else if (path.EndsWith("/images/generations")) Send(res, 200, new { data = new[] { new { b64_json = Convert.ToBase64String(Draw((string)body["prompt"], (string)body["size"])) } } });
            else if (path.EndsWith("/chat/completions") || path.EndsWith("/responses")) Chat(res, body, path.EndsWith("/responses"));
            else Send(res, 404, new { error = new { message = "no such path " + path } });
        } catch (Exception ex) { try { Send(res, 400, new { error = new { message = ex.Message } }); } catch (Exception) { } }
    }

    static void Send(HttpListenerResponse res, int status, object o) {
        var bytes = Encoding.UTF8.GetBytes(Json.Serialize(o));
        res.StatusCode = status; res.ContentType = "application/json";
        res.OutputStream.Write(bytes, 0, bytes.Length); res.Close();
    }

    static string Text(object content) => content is string s ? s : string.Join("", ((object[])content).Cast<Dictionary<string, object>>().Select(p => p.ContainsKey("text") ? (string)p["text"] : ""));

    static void Chat(HttpListenerResponse res, Dictionary<string, object> body, bool responses) {
        var model = (string)body["model"];
        if (!models.Contains(model)) throw new Exception("unknown model " + model);
        var messages = ((object[])body[responses ? "input" : "messages"]).Cast<Dictionary<string, object>>().ToArray();
        var last = messages.Last(m => (string)m["role"] == "user");
        var said = Text(last["content"]);
        var images = last["content"] is object[] parts ? parts.Cast<Dictionary<string, object>>().Count(p => ((string)p["type"]).Contains("image")) : 0;
        var thought = "用户说了 " + said.Length + " 个字" + (images > 0 ? "，附 " + images + " 张图" : "") + "。";
        var answer = "第 " + messages.Length + " 条消息：" + said;
        var tool = body.ContainsKey("tools") ? ((object[])body["tools"]).Cast<Dictionary<string, object>>().First() : null;
        var function = tool == null ? null : responses ? tool : (Dictionary<string, object>)tool["function"];
        var properties = function == null ? null : ((Dictionary<string, object>)function["parameters"]).TryGetValue("properties", out var p) ? (Dictionary<string, object>)p : new Dictionary<string, object>();
        var arguments = function == null ? null : Json.Serialize(properties.Keys.ToDictionary(k => k, k => (object)said));
        Interlocked.Add(ref served, said.Length + answer.Length);
        var stream = body.ContainsKey("stream") && (bool)body["stream"];
        if (!stream) {
            var call = function == null ? null : new Dictionary<string, object> { { "name", function["name"] }, { "arguments", arguments } };
            if (responses) Send(res, 200, new { model, output = new object[] { new { type = "reasoning", summary = new[] { new { type = "summary_text", text = thought } } }, new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = answer } } } }.Concat(call == null ? new object[0] : new object[] { new Dictionary<string, object>(call) { { "type", "function_call" } } }).ToArray() });
            else Send(res, 200, new { model, choices = new[] { new { index = 0, message = new Dictionary<string, object> { { "role", "assistant" }, { "content", answer }, { "reasoning_content", thought }, { "tool_calls", call == null ? new object[0] : new object[] { new { index = 0, id = "call_0", type = "function", function = call } } } } } } });
            return;
        }
        res.ContentType = "text/event-stream"; res.SendChunked = true;
        var output = res.OutputStream;
        void Event(object e) { var b = Encoding.UTF8.GetBytes("data: " + Json.Serialize(e) + "\n\n"); output.Write(b, 0, b.Length); output.Flush(); Thread.Sleep(20); }
        foreach (var piece in Pieces(thought)) Event(responses ? (object)new { type = "response.reasoning_summary_text.delta", delta = piece } : new { choices = new[] { new { index = 0, delta = new { reasoning_content = piece } } } });
        foreach (var piece in Pieces(answer)) Event(responses ? (object)new { type = "response.output_text.delta", delta = piece } : new { choices = new[] { new { index = 0, delta = new { content = piece } } } });
        if (function != null) {
            if (responses) Event(new { type = "response.output_item.added", output_index = 2, item = new { type = "function_call", name = function["name"], arguments = "" } });
            foreach (var piece in Pieces(arguments).Select((x, i) => new { x, i }))
                Event(responses ? (object)new { type = "response.function_call_arguments.delta", output_index = 2, delta = piece.x } : new { choices = new[] { new { index = 0, delta = new { tool_calls = new[] { new { index = 0, function = new { name = piece.i == 0 ? function["name"] : null, arguments = piece.x } } } } } } });
        }
        if (responses) Event(new { type = "response.completed" });
        var done = Encoding.UTF8.GetBytes("data: [DONE]\n\n"); output.Write(done, 0, done.Length);
        res.Close();
    }

    static IEnumerable<string> Pieces(string s) { for (var i = 0; i < s.Length; i += 4) yield return s.Substring(i, Math.Min(4, s.Length - i)); }

    static byte[] Draw(string prompt, string size) {
        var wh = (size ?? "256x256").Split('x').Select(int.Parse).ToArray();
        using (var bmp = new Bitmap(wh[0], wh[1]))
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font(FontFamily.GenericSansSerif, 24)) {
            var hash = prompt.Aggregate(17, (h, ch) => h * 31 + ch);
            g.Clear(Color.FromArgb(255, hash & 0x7f, (hash >> 8) & 0x7f, (hash >> 16) & 0x7f));
            g.DrawString(prompt, font, Brushes.White, new RectangleF(10, 10, wh[0] - 20, wh[1] - 20));
            using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); return ms.ToArray(); }
        }
    }
}
