/*
 * STAND-IN for the Windows window and input calls (user32's EnumWindows, GetWindowText,
 * GetWindowRect, SetForegroundWindow and SendInput) that Lanravik's Desktop and ScreenTool use.
 * Here, under X (Xvfb), they hand on to Debian's xdotool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Lanravik.Native {
    public sealed class TopWindow {
        public long Handle; public string Title; public Rectangle Bounds;
    }

    public static class User32 {
        static string Run(params string[] args) {
            var start = new ProcessStartInfo("xdotool") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            start.Arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
            using (var p = Process.Start(start)) {
                var output = p.StandardOutput.ReadToEnd(); var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 && error.Trim() != "") throw new Exception(error.Trim());
                return output;
            }
        }

        /// <summary>The visible top-level windows (the root window's children) that have a title.</summary>
        public static List<TopWindow> Windows() {
            var found = new List<TopWindow>();
            foreach (var id in Run("search", "--maxdepth", "1", "--onlyvisible", "--name", ".").Split('\n').Where(x => x != "")) {
                try {
                    var geometry = Run("getwindowgeometry", "--shell", id).Split('\n').Where(x => x.Contains("=")).ToDictionary(x => x.Split('=')[0], x => int.Parse(x.Split('=')[1]));
                    found.Add(new TopWindow { Handle = long.Parse(id), Title = Run("getwindowname", id).TrimEnd('\n'), Bounds = new Rectangle(geometry["X"], geometry["Y"], geometry["WIDTH"], geometry["HEIGHT"]) });
                } catch (Exception) { } // closed while listing
            }
            return found.Where(w => w.Title != "").ToList();
        }

        public static void Foreground(long handle) { Run("windowraise", handle.ToString()); Run("windowfocus", "--sync", handle.ToString()); }
        public static void Click(int x, int y) => Run("mousemove", "--sync", x.ToString(), y.ToString(), "click", "1");
        public static void Type(string text) => Run("type", "--delay", "30", "--", text);
        public static void Key(string key) => Run("key", "--", key);
    }
}
