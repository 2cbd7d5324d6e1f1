/*
 * Local tool servers spoken to over standard input and output. Choose picks the server program
 * and answers the plugin id "stdio:" plus its path. Run starts it, sends the same JSON-RPC order as
 * Plugins.Run (initialize, the initialized notification, then tools/call, or tools/list trimmed by
 * Plugins.NormalizeTools), one JSON message per line, and ends the process afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lanravik {
    internal static class StdioPlugin {
        /// <summary>The chosen program as a plugin id, or null when the dialog is cancelled.</summary>
        public static object Choose(IWin32Window owner) {
            using (var f = new OpenFileDialog { Title = "选择本机工具服务器程序" })
                return f.ShowDialog(owner) == DialogResult.OK ? "stdio:" + f.FileName : null;
        }

        public static async Task<object> Run(Dictionary<string, object> d, CancellationToken ct) {
            if (Core.S(d, "op") == "disconnect") return true;
            var path = Core.S(d, "id").Substring("stdio:".Length);
            if (!File.Exists(path)) throw new Exception("找不到工具服务器：" + path);
            using (var p = OfficialCli.Start(path, "", Path.GetDirectoryName(path)))
            using (ct.Register(() => { try { p.Kill(); } catch (InvalidOperationException) { } })) {
                var input = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                p.ErrorDataReceived += (s, e) => { }; p.BeginErrorReadLine();
                var seq = 0;
                // Lines that are not the reply to the current request (notifications, logs) are skipped.
                async Task<Dictionary<string, object>> Rpc(string method, object param, bool notify) {
                    var payload = Core.Dict("jsonrpc", "2.0", "method", method, "params", param);
                    if (!notify) payload["id"] = ++seq;
                    await input.WriteLineAsync(Core.Json(payload));
                    if (notify) return null;
                    string line;
                    while ((line = await p.StandardOutput.ReadLineAsync()) != null) {
                        ct.ThrowIfCancellationRequested();
                        if (!line.TrimStart().StartsWith("{")) continue;
                        var m = Core.Obj(line);
                        if (Core.S(m, "id") != seq.ToString()) continue;
                        if (m.ContainsKey("error") && m["error"] != null) throw new Exception(Core.S(m["error"] as Dictionary<string, object>, "message", "工具服务器出错"));
                        return m["result"] as Dictionary<string, object> ?? new Dictionary<string, object>();
                    }
                    ct.ThrowIfCancellationRequested();
                    throw new Exception("工具服务器已退出");
                }
                try {
                    await Rpc("initialize", new { protocolVersion = "2025-03-26", capabilities = new Dictionary<string, object>(), clientInfo = new { name = "Lanravik Windows", version = UpdateFeed.Current } }, false);
                    await Rpc("notifications/initialized", new Dictionary<string, object>(), true);
                    if (Core.S(d, "op") == "call") return await Rpc("tools/call", new { name = Core.S(d, "name"), arguments = d.ContainsKey("args") ? d["args"] : new Dictionary<string, object>() }, false);
                    return Plugins.NormalizeTools(await Rpc("tools/list", new Dictionary<string, object>(), false));
                } finally {
                    try { p.StandardInput.Close(); if (!p.WaitForExit(2000)) p.Kill(); } catch (Exception) { }
                }
            }
        }
    }
}
