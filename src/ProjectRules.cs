/*
 * Gathers rule texts for a project into a list of path/text entries. At the project root,
 * AGENTS.override.md is tried before AGENTS.md, and the first one that is non-empty after trimming
 * is kept, cut to 12,000 characters. When a skill name is given, that skill's SKILL.md is added,
 * cut to 24,000 characters. If no file is found, the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Lanravik {
    internal static class ProjectRules {
        public static object Get(Dictionary<string, object> d) {
            var root = Files.Root(Core.S(d, "id"));
            var skill = Core.S(d, "skill");
            var rules = new List<object>();
            foreach (var name in new[] { "AGENTS.override.md", "AGENTS.md" }) {
                var path = Files.Within(root, name);
                if (File.Exists(path)) {
                    var text = Files.Read(path).Trim();
                    if (text.Length != 0) { rules.Add(new { path = name, text = text.Substring(0, Math.Min(12000, text.Length)) }); break; }
                }
            }
            if (skill != "") {
                // Skill names may hold only 1 to 80 word characters or hyphens, so slashes and
                // dots cannot lead the path out of the skills folder.
                if (!Regex.IsMatch(skill, "^[\\w-]{1,80}$")) throw new Exception("技能名称无效");
                var rel = ".agents/skills/" + skill + "/SKILL.md";
                var path = Files.Within(root, rel);
                if (File.Exists(path)) { var text = Files.Read(path); rules.Add(new { path = rel, text = text.Substring(0, Math.Min(text.Length, 24000)) }); }
            }
            return rules;
        }
    }
}
