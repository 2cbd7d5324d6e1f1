/*
 * Shell sessions in a project's folder (the system's command interpreter, ComSpec, or /bin/sh where
 * there is none). What a session prints is gathered until the page reads it; CloseAll ends every
 * session when the window closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Lanravik {
    internal static class Terminals {
        sealed class Session { public Process Process; public readonly StringBuilder Output = new StringBuilder(); }
        static readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();

        /// <summary>start (in project data.id), input (data.text), read (what was printed since the last read) or close.</summary>
        public static object Run(Dictionary<string, object> d) {
            if (d.S("op") == "start") {
                var p = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "/bin/sh") {
                    WorkingDirectory = Files.Root(d.S("id")), UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                });
                var id = Guid.NewGuid().ToString("N").Substring(0, 12);
                var session = sessions[id] = new Session { Process = p };
                Pump(p.StandardOutput, session); Pump(p.StandardError, session);
                return new { id, pid = p.Id };
            }
            if (!sessions.TryGetValue(d.S("session"), out var s)) throw new Exception("终端已关闭");
            switch (d.S("op")) {
                case "input": s.Process.StandardInput.Write(d.S("text")); s.Process.StandardInput.Flush(); return true;
                case "read": lock (s.Output) { var text = s.Output.ToString(); s.Output.Clear(); return new { text, exited = s.Process.HasExited }; }
                case "close": if (sessions.TryRemove(d.S("session"), out s)) End(s); return true;
                default: throw new Exception("未知终端操作");
            }
        }

        static void Pump(StreamReader reader, Session s) => Task.Run(async () => {
            var buffer = new char[4096]; int n;
            while ((n = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0) lock (s.Output) s.Output.Append(buffer, 0, n);
        });

        public static void CloseAll() { foreach (var id in sessions.Keys.ToArray()) if (sessions.TryRemove(id, out var s)) End(s); }

        static void End(Session s) {
            try { if (!s.Process.HasExited) s.Process.Kill(); } catch (InvalidOperationException) { }
            s.Process.Dispose();
        }
    }
}
