/*
 * Keeps the list of model service connections in connections.json, and stores each API key
 * separately through Core.Secret under "conn-" plus the connection id. Every entry point starts
 * from Load, which on first run builds the list from model.json and the relays in workspace.json,
 * then saves it. Fields merges request values over an existing entry and normalises the result.
 * Configure applies delete, select and save operations, saves the list before writing any new key,
 * and returns the view that Public builds. Probe builds an unsaved candidate together with the key
 * to test it with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanravik {
 internal static class Connections {
  private const string Store = "connections.json";
  /// <summary>
  /// Returns trimmed, non-empty, distinct strings. A missing field, a string value or a non-list
  /// gives an empty array, and non-string items are dropped.
  /// </summary>
  internal static string[] Strings(Dictionary<string, object> d, string field) {
   object value;
   return d.TryGetValue(field, out value) && value is IEnumerable && !(value is string) ? Model.ToArray(value).OfType<string>().Select(x => x.Trim()).Where(x => x != "").Distinct().ToArray() : Array.Empty<string>();
  }
  private static List<Dictionary<string, object>> Entries(Dictionary<string, object> state) {
   // Expects state to hold a connections list of objects.
   return Model.ToArray(state["connections"]).Cast<Dictionary<string, object>>().ToList();
  }
  private static Dictionary<string, object> Load() {
   var raw = Core.Load(Store);
   // Once connections.json has content, the stored list is used as it is and migration is skipped.
   if (raw != "") return Core.Obj(raw);
   var legacy = Core.Load("model.json");
   var state = Core.Dict("activeConnectionId", "", "connections", new Dictionary<string, object>[0]);
   var legacies = new List<Dictionary<string, object>>();
   if (legacy != "") legacies.Add(Core.Obj(legacy));
   object relays;
   if (Core.Obj(Core.Load("workspace.json", "{}")).TryGetValue("relays", out relays) && relays is IEnumerable && !(relays is string))
    legacies.AddRange(Model.ToArray(relays).OfType<Dictionary<string, object>>());
   var migrated = new List<Dictionary<string, object>>();
   foreach (var old in legacies) {
    Uri parsed;
    // Applies the same address rule as Core.Endpoint and also rejects any query. Entries that fail
    // are skipped rather than raising an error.
    if (!Uri.TryCreate(Core.S(old, "base"), UriKind.Absolute, out parsed) || parsed.UserInfo != "" || parsed.Fragment != "" || parsed.Query != "" || (parsed.Scheme != Uri.UriSchemeHttps && (parsed.Scheme != Uri.UriSchemeHttp || !parsed.IsLoopback))) continue;
    var connection = Fields(old, null);
    // Keeps the first entry for each normalised base, so model.json wins over a relay with the
    // same address.
    if (migrated.Any(x => Core.S(x, "base") == Core.S(connection, "base"))) continue;
    // The old key name is api- plus the SHA-256 hash of the raw base. Any key found there is
    // copied to the new per-connection name, and legacyKey keeps the old name so that Key can fall
    // back to it.
    var legacyKey = "api-" + Core.Hash(Core.S(old, "base"));
    var sharedKey = Core.Secret(legacyKey);
    if (sharedKey != "") Core.Secret("conn-" + Core.S(connection, "id"), sharedKey);
    connection["legacyKey"] = legacyKey;
    connection["hasKey"] = sharedKey != "";
    migrated.Add(connection);
   }
   state["connections"] = migrated.ToArray();
   // The first migrated entry becomes active. With no entries, S on a null dictionary yields an
   // empty id.
   state["activeConnectionId"] = Core.S(migrated.FirstOrDefault(), "id");
   Core.Save(Store, Core.Json(state));
   return state;
  }
  private static Dictionary<string, object> Fields(Dictionary<string, object> d, Dictionary<string, object> old) {
   // Each field takes the request value first, then the old entry's value, then a default.
   var url = Core.S(d, "base", Core.S(old, "base"));
   // URLs that OfficialCli.IsLocal accepts skip Endpoint's checks. All others must be HTTPS or
   // loopback HTTP.
   var parsed = OfficialCli.IsLocal(url) ? new Uri(url) : Core.Endpoint(url);
   if (parsed.Query != "") throw new Exception("基础地址不能含查询参数");
   var protocol = Core.S(d, "protocol", Core.S(old, "protocol", "auto"));
   if (!new[] { "auto", "chat", "responses" }.Contains(protocol)) throw new Exception("无效模型协议");
   var current = Core.S(d, "model", Core.S(old, "model")).Trim();
   // Without a models field, the list is the old models plus the current model. For example, old
   // [a] with model b gives [a, b].
   var models = d.ContainsKey("models") ? Strings(d, "models") : Strings(old ?? new Dictionary<string, object>(), "models").Concat(new[] { current }).Where(x => x != "").Distinct().ToArray();
   // Enabled models stay within models. Sending model without enabledModels, or saving a new
   // entry, enables every model.
   var enabled = d.ContainsKey("enabledModels") ? Strings(d, "enabledModels").Intersect(models).ToArray() : old != null && !d.ContainsKey("model") ? Strings(old, "enabledModels").Intersect(models).ToArray() : models;
   return Core.Dict(
    "id", Core.S(old, "id", Guid.NewGuid().ToString("N")),
    "name", Core.S(d, "name", Core.S(old, "name", parsed.Host)),
    "base", parsed.AbsoluteUri.TrimEnd('/'),
    "vendor", Core.S(d, "vendor", Core.S(old, "vendor", "custom")),
    "stream", Core.S(d, "stream", Core.S(old, "stream", "true")).ToLowerInvariant() == "false" ? "false" : "true",
    "protocol", protocol,
    "models", models,
    "enabledModels", enabled,
    "model", enabled.Contains(current) ? current : enabled.FirstOrDefault() ?? ""
   );
  }
  private static Dictionary<string, object> Find(Dictionary<string, object> state, string id) {
   return Entries(state).FirstOrDefault(x => Core.S(x, "id") == id);
  }
  internal static Dictionary<string, object> Current(Dictionary<string, object> request = null) {
   var state = Load();
   // A connectionId in the request overrides the active one. An id with no match throws.
   return Find(state, Core.S(request, "connectionId", Core.S(state, "activeConnectionId"))) ?? throw new Exception("请选择 API 连接");
  }
  internal static string Key(Dictionary<string, object> c) {
   // Connections that OfficialCli.IsLocal accepts return an empty key without reading any stored
   // secret.
   if (OfficialCli.IsLocal(Core.S(c, "base"))) return "";
   var key = Core.Secret("conn-" + Core.S(c, "id"));
   // Falls back to the migrated secret only when the per-connection secret is empty.
   return key == "" && Core.S(c, "legacyKey") != "" ? Core.Secret(Core.S(c, "legacyKey")) : key;
  }
  internal static Dictionary<string, object> Public() {
   var state = Load();
   var entries = Entries(state);
   // Entries are fresh copies from Load, so setting hasKey and removing legacyKey change only the
   // returned view.
   foreach (var c in entries) { c["hasKey"] = Key(c) != ""; c.Remove("legacyKey"); }
   var current = entries.Find(x => Core.S(x, "id") == Core.S(state, "activeConnectionId"));
   // The active connection's fields are copied to the top level. With no active connection,
   // defaults fill them.
   var result = current == null ? Core.Dict("base", "", "model", "", "protocol", "auto", "stream", "true", "hasKey", false) : new Dictionary<string, object>(current);
   result["activeConnectionId"] = Core.S(state, "activeConnectionId");
   result["connections"] = entries;
   return result;
  }
  internal static Dictionary<string, object> Configure(Dictionary<string, object> d) {
   var state = Load();
   var entries = Entries(state);
   var op = Core.S(d, "op");
   var id = Core.S(d, "connectionId", Core.S(d, "id"));
   // Without an id, a plain save (empty op) updates the entry whose base matches the request base
   // after trailing slashes are trimmed.
   var old = id != "" ? entries.Find(x => Core.S(x, "id") == id)
    : op == "" ? entries.Find(x => Core.S(x, "base") == Core.S(d, "base").TrimEnd('/'))
    : null;
   if (id != "" && old == null) throw new Exception("连接已删除");
   string secret = null, savedId = null;
   if (op == "deleteConnection") {
    if (old == null) throw new Exception("请选择连接");
    entries.Remove(old);
    // Deleting the active entry activates the first remaining entry, or none if the list is empty.
    if (Core.S(state, "activeConnectionId") == id) state["activeConnectionId"] = Core.S(entries.FirstOrDefault(), "id");
   } else if (op == "selectModel") {
    if (old == null || !Strings(old, "enabledModels").Contains(Core.S(d, "model"))) throw new Exception("模型未启用");
    old["model"] = Core.S(d, "model");
    state["activeConnectionId"] = id;
   } else if (op == "" || op == "saveConnection") {
    var next = Fields(d, old);
    var clear = string.Equals(Core.S(d, "clear"), "true", StringComparison.OrdinalIgnoreCase);
    var moved = old != null && Core.S(old, "base") != Core.S(next, "base");
    // The migrated key name carries over only when the address is unchanged, the key is not
    // cleared and no new key is sent.
    if (!moved && !clear && Core.S(d, "key") == "" && Core.S(old, "legacyKey") != "") next["legacyKey"] = old["legacyKey"];
    // A changed address or a clear overwrites the stored key with an empty one, so the old key
    // does not follow the connection to a new address.
    if (moved || clear) Core.Secret("conn-" + Core.S(next, "id"), "");
    if (!clear && Core.S(d, "key") != "") secret = "conn-" + Core.S(next, "id");
    if (old == null) entries.Add(next); else entries[entries.IndexOf(old)] = next;
    savedId = Core.S(next, "id");
    // A save makes its entry active unless activate is "false" and another entry is already
    // active.
    if (Core.S(state, "activeConnectionId") == "" || !string.Equals(Core.S(d, "activate"), "false", StringComparison.OrdinalIgnoreCase)) state["activeConnectionId"] = savedId;
   } else throw new Exception("未知连接操作");
   // hasKey also counts the key about to be written, because that key is stored only after the
   // state file is saved.
   foreach (var c in entries) c["hasKey"] = secret == "conn-" + Core.S(c, "id") || Key(c) != "";
   state["connections"] = entries;
   Core.Save(Store, Core.Json(state));
   if (secret != null) Core.Secret(secret, Core.S(d, "key"));
   // Removes the key file of a deleted connection.
   if (old != null && !entries.Any(c => Core.S(c, "id") == Core.S(old, "id"))) File.Delete(Path.Combine(Core.Root, "conn-" + Core.S(old, "id")));
   // Reloads from disk, so the result matches what was saved.
   var result = Public();
   if (savedId != null) result["savedConnectionId"] = savedId;
   return result;
  }
  internal static Dictionary<string, object> Probe(Dictionary<string, object> d, out string key) {
   // A non-empty connectionId must name an existing connection, or Current throws.
   var old = Core.S(d, "connectionId") == "" ? null : Current(d);
   var c = Fields(d, old); key = Core.S(d, "key");
   // Reuses the stored key only when the address is unchanged.
   if (key == "" && old != null && Core.S(c, "base") == Core.S(old, "base")) key = Key(old);
   return c;
  }
 }
}
