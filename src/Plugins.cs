/*
 * Connects the assistant to cloud tool servers, with Run as the single entry taking a request
 * dictionary that holds an id and an op. Run first gets an access token through Token, which
 * reuses or refreshes a stored grant or runs a browser sign-in against a loopback listener, while
 * Exchange posts to either the Google token endpoint or the publisher's broker. Drive requests
 * then go straight to the Drive files API. Other plugins are spoken to over JSON-RPC in a fixed
 * order: initialize, an initialized notification, then one tools call or tools list, whose input
 * schemas NormalizeTools trims before they are returned.
 */
using System; using System.Net.Http; using System.Threading.Tasks; using System.Threading; using System.Linq; using System.Collections.Generic;
namespace Lanravik { static class Plugins {
/// <summary>
/// A list with no tools entry comes back unchanged, and tools without a dictionary inputSchema are
/// left as they are. Each tool gets its own SchemaLimiter with a 4096-node budget, so one large
/// schema does not use up the next one's allowance. The adapted schema is then forced to a
/// top-level object type with at least an empty properties map, whatever its original top level
/// was, and the list is edited in place.
/// </summary>
internal static Dictionary<string,object> NormalizeTools(Dictionary<string,object> list) { object tools; if (!list.TryGetValue("tools", out tools) || tools == null) { return list; }
      foreach (var tool in Model.ToArray(tools).Cast<Dictionary<string,object>>()) { SchemaLimiter limiter = new SchemaLimiter(); object schema; if (tool.TryGetValue("inputSchema", out schema)) { limiter.root = schema as Dictionary<string,object>; if (limiter.root != null) { limiter.budget = 4096; Dictionary<string,object> s = (Dictionary<string,object>)limiter.Adapt(limiter.root, 0, new HashSet<string>()); s["type"] = "object"; if (!s.ContainsKey("properties")) { s["properties"] = new Dictionary<string,object>(); } tool["inputSchema"] = s; } } }
      return list; }
/// <summary>
/// Walks a JSON schema held as nested dictionaries and lists and builds an adapted copy. root is
/// the whole schema, where local references are looked up, and budget counts the nodes visited
/// across the entire walk.
/// </summary>
sealed class SchemaLimiter { public int budget; public Dictionary<string,object> root;
/// <summary>
/// Past depth 8, or once the budget is spent, a node becomes a bare object schema. Only references
/// of the form #/$defs/Name or #/definitions/Name are inlined: the split must give exactly three
/// parts, and root must hold that table with that name. A reference already on the current path, as
/// in a type that refers to itself, also collapses to a bare object, which stops endless expansion.
/// The inlined target forms the base of the result, and the node's own keys are laid over it.
/// </summary>
internal object Adapt(object node, int depth, HashSet<string> stack) { if (depth > 8 || --budget < 0) { return Core.Dict("type", "object"); } var map = node as Dictionary<string,object>; if (map != null) { var result = new Dictionary<string,object>(); string reference = Core.S(map, "$ref", ""); if (reference != "") { string[] parts = reference.Split('/'); object defs; Dictionary<string,object> table = null; object target = null; if (parts.Length != 3 || parts[0] != "#" || (parts[1] != "$defs" && parts[1] != "definitions") || stack.Contains(reference) || !root.TryGetValue(parts[1], out defs) || (table = defs as Dictionary<string,object>) == null || !table.TryGetValue(parts[2], out target)) { return Core.Dict("type", "object"); } var next = new HashSet<string>(stack); next.Add(reference); result = Adapt(target, depth + 1, next) as Dictionary<string,object> ?? new Dictionary<string,object>(); }
      // Reference and definition keywords are dropped because references were inlined above. Under
      // properties the keys are property names rather than schema keywords, so each value is
      // adapted on its own instead of the map as a whole. Scalars count against the budget too, so
      // once more than 4096 nodes have been visited, even a type string comes back as an object
      // schema.
      foreach (var entry in map) { if (new[] { "$ref", "$defs", "definitions", "$schema", "$id" }.Contains(entry.Key)) { continue; } var props = entry.Key == "properties" ? entry.Value as Dictionary<string,object> : null; result[entry.Key] = props != null ? (object)props.ToDictionary(x => x.Key, x => Adapt(x.Value, depth + 1, stack)) : Adapt(entry.Value, depth + 1, stack); } return result; }
      // Lists are adapted item by item into arrays, while strings, numbers and other scalars are
      // kept as they are.
      if (node is System.Collections.IList) { return Model.ToArray(node).Select(x => Adapt(x, depth + 1, stack)).ToArray(); } return node; } }
/// <summary>
/// Plugin ids that sign in with a Google read-only scope, where each value is appended to the auth
/// scope prefix in Token. Being listed here also marks an id as needing a token.
/// </summary>
static readonly Dictionary<string,string> scopes = new Dictionary<string,string>{ {"gmail","gmail.readonly"}, {"drive","drive.readonly"}, {"calendar","calendar.readonly"}, {"docs","documents.readonly"}, {"sheets","spreadsheets.readonly"}, {"slides","presentations.readonly"}, {"tasks","tasks.readonly"}, {"contacts","contacts.readonly"} };
/// <summary>
/// Fixed server addresses. Apart from learn, which Token lets through without a token, these ids
/// sign in through the broker because they have no scope entry.
/// </summary>
static readonly Dictionary<string,string> endpoints = new Dictionary<string,string>{ {"learn","https://learn.microsoft.com/api/mcp"}, {"github","https://api.githubcopilot.com/mcp/"}, {"slack","https://mcp.slack.com/mcp"}, {"outlook","https://agent365.svc.cloud.microsoft/agents/servers/mcp_MailTools"} };
/// <summary>
/// Lookup order is the fixed table, then contacts, then a host built from the scope id itself, then
/// Core.Endpoint for anything else. Drive is excluded because Run answers drive requests from the
/// Drive API before an endpoint is needed.
/// </summary>
static string Endpoint(string id) { if (endpoints.ContainsKey(id)) { return endpoints[id]; } if (id == "contacts") { return "https://people.googleapis.com/mcp/v1"; } if (scopes.ContainsKey(id) && id != "drive") { return "https://" + id + "mcp.googleapis.com/mcp/v1"; } return Core.Endpoint(id).AbsoluteUri; }
/// <summary>
/// The stored grant is keyed by a hash of the plugin id, so each plugin keeps one grant, and
/// disconnect clears it under the same key.
/// </summary>
static string SecretKey(string id) { return "grant-" + Core.Hash(id); }
/// <summary>
/// The file is read on every access. A missing file gives an empty map with no client id and no
/// broker, so Token refuses sign-in for every id that needs one.
/// </summary>
static Dictionary<string,object> Publisher { get { string f = System.IO.Path.Combine(Core.App,"publisher.json"); return System.IO.File.Exists(f) ? Core.Obj(System.IO.File.ReadAllText(f)) : new Dictionary<string,object>(); } }
/// <summary>
/// Encodes 32 bytes from the system cryptographic generator as base64url, and serves as both the
/// sign-in state and the code verifier.
/// </summary>
static string Random() { byte[] b = new byte[32]; using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) { r.GetBytes(b); } return Core.Base64url(b); }
/// <summary>
/// Keys and values are both escaped, so a Drive query containing spaces and quotes stays one
/// parameter.
/// </summary>
static string Query(Dictionary<string,string> p) { return string.Join("&", p.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value))); }
/// <summary>
/// Adds the client fields to p itself. The Google path sends a form body with client_id, plus
/// client_secret only when the publisher has one, while the broker path adds the plugin id and
/// posts to the broker's token path. A reply without access_token throws. expiry is stored as
/// absolute Unix seconds, so expires_in 3599 at time 1000 gives 4599, and a missing value counts as
/// 3600. A refresh reply that omits refresh_token keeps the one that was sent, so the grant can be
/// refreshed again.
/// </summary>
static async Task<Dictionary<string,object>> Exchange(string id, Dictionary<string,string> p, bool google, CancellationToken ct) { var pub = Publisher; HttpContent body; string url; if (google) { p["client_id"] = Core.S(pub,"client_id",""); if (Core.S(pub,"client_secret","") != "") { p["client_secret"] = Core.S(pub,"client_secret",""); } body = new FormUrlEncodedContent(p); url = "https://oauth2.googleapis.com/token"; } else { p["plugin"] = id; url = Core.Endpoint(Core.S(pub,"broker","")).AbsoluteUri.TrimEnd('/') + "/token"; body = Core.Body(p); } var t = Core.Obj(await Core.Send("POST", url, "", body, ct)); if (Core.S(t,"access_token","") == "") { throw new Exception("服务没有返回授权"); } long n; t["expiry"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long.TryParse(Core.S(t,"expires_in",""), out n) ? n : 3600); if (!t.ContainsKey("refresh_token") && p.ContainsKey("refresh_token")) { t["refresh_token"] = p["refresh_token"]; } return t; }
/// <summary>
/// Ids in neither table, as well as learn, need no token and get an empty string. A cached token is
/// used only if it stays valid for more than 90 more seconds. A failed refresh is swallowed only
/// during a connect that was not cancelled, which then falls through to a fresh sign-in; otherwise
/// its error propagates.
/// </summary>
static async Task<string> Token(string id, bool login, CancellationToken ct) { if (id == "learn" || (!scopes.ContainsKey(id) && !endpoints.ContainsKey(id))) { return ""; } var pub = Publisher; bool google = scopes.ContainsKey(id) && Core.S(pub,"client_id","") != ""; if (!google && Core.S(pub,"broker","") == "") { throw new Exception("发布方尚未为此插件配置浏览器授权。"); } string raw = Core.Secret(SecretKey(id)); var grant = raw == "" ? new Dictionary<string,object>() : Core.Obj(raw); long exp; if (long.TryParse(Core.S(grant,"expiry",""), out exp) && exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 90) { return Core.S(grant,"access_token",""); } if (Core.S(grant,"refresh_token","") != "") { try { var refreshed = await Exchange(id, new Dictionary<string,string>{{"refresh_token", Core.S(grant,"refresh_token","")},{"grant_type","refresh_token"}}, google, ct); Core.Secret(SecretKey(id), Core.Json(refreshed)); return Core.S(refreshed,"access_token",""); } catch when (login && !ct.IsCancellationRequested) { } }
// Without login, a missing or unrefreshable grant ends here as an error instead of opening the
// browser.
if (!login) { throw new Exception("请先在插件页连接 " + id); }
// Port 0 lets the system pick a free loopback port, which then goes into the redirect address.
// State and verifier are fresh for each sign-in.
var state = Random(); var verifier = Random(); var server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0); server.Start();
// Sign-in ends after 180 seconds or on the caller's cancellation, and either one stops the
// listener so the pending accept fails; the finally stops it on every exit. Each connection is
// read up to its first line end or 16000 characters. Anything other than a GET to the callback
// path with the matching state is skipped while the loop waits for the next connection. The reply
// page goes out before the code is checked, so the browser gets an answer even when sign-in was
// refused and this throws.
using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct)) { limit.CancelAfter(180000); var stop = limit.Token; using (stop.Register(()=>server.Stop())) { try { string redirect = "http://127.0.0.1:" + ((System.Net.IPEndPoint)server.LocalEndpoint).Port + "/oauth2/callback"; var p = new Dictionary<string,string>{{"redirect_uri", redirect},{"state", state},{"code_challenge", Core.Hash(verifier)}}; string u; if (google) { p["client_id"] = Core.S(pub,"client_id",""); p["scope"] = "https://www.googleapis.com/auth/" + scopes[id]; p["access_type"] = "offline"; p["prompt"] = "consent"; p["response_type"] = "code"; p["code_challenge_method"] = "S256"; u = "https://accounts.google.com/o/oauth2/v2/auth"; } else { p["plugin"] = id; u = Core.Endpoint(Core.S(pub,"broker","")).AbsoluteUri.TrimEnd('/') + "/authorize"; } Core.Open(u + "?" + Query(p)); while (true) { var client = await server.AcceptTcpClientAsync(); using (client) { using (stop.Register(()=>client.Close())) { using (var st = client.GetStream()) { var b = new byte[1024]; string q = ""; while (!q.Contains("\r\n") && q.Length < 16000) { int c = await st.ReadAsync(b,0,b.Length,stop); if (c == 0) { break; } q += System.Text.Encoding.ASCII.GetString(b,0,c); } var r = q.Split('\r')[0].Split(' '); if (r.Length != 3 || r[0] != "GET" || !r[1].StartsWith("/oauth2/callback?")) { continue; } var pq = System.Web.HttpUtility.ParseQueryString(new Uri(new Uri(redirect), r[1]).Query); if (pq["state"] != state) { continue; } byte[] page = System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n请返回 Lanravik 查看连接结果。"); await st.WriteAsync(page,0,page.Length,stop); if (string.IsNullOrEmpty(pq["code"])) { throw new Exception("登录已取消"); } var tok = await Exchange(id, new Dictionary<string,string>{{"code", pq["code"]},{"redirect_uri", redirect},{"code_verifier", verifier},{"grant_type", "authorization_code"}}, google, ct); Core.Secret(SecretKey(id), Core.Json(tok)); return Core.S(tok,"access_token",""); } } } } } finally { server.Stop(); } } } }
/// <summary>
/// An empty id or one longer than 1500 characters is rejected first. disconnect only clears the
/// stored grant and needs no network. Only connect may open a browser sign-in, so for plugins that
/// need a token, other ops fail without a usable grant.
/// </summary>
public static async Task<object> Run(Dictionary<string,object> d, CancellationToken ct) { string id = Core.S(d, "id", ""); if (id == "" || id.Length > 1500) { throw new Exception("无效插件"); } string op = Core.S(d, "op", ""); if (op == "disconnect") { Core.Secret(SecretKey(id), ""); return true; } string token = await Token(id, op == "connect", ct);
// Drive never uses the tool protocol: import downloads through Drive.Download, and every other op
// lists files. Backslashes are escaped before quotes so the added escapes are not doubled, which
// turns O'Brien into name contains 'O\'Brien'. shared applies only for the exact string true, and
// a folder id that fails the pattern is left out of the query. At most 100 files come back, most
// recently modified first.
if (id == "drive") { if (op == "import") { return await Drive.Download(d, token, ct); } string q = "trashed = false"; if (Core.S(d, "query", "") != "") { q += " and name contains '" + Core.S(d, "query", "").Replace("\\", "\\\\").Replace("'", "\\'") + "'"; } if (Core.S(d, "shared", "") == "true") { q += " and sharedWithMe = true"; } if (System.Text.RegularExpressions.Regex.IsMatch(Core.S(d, "folder", ""), "^[A-Za-z0-9_-]{1,220}$")) { q += " and '" + Core.S(d, "folder", "") + "' in parents"; } string u = "https://www.googleapis.com/drive/v3/files?" + Query(new Dictionary<string,string>{{"q", q}, {"pageSize", "100"}, {"fields", "files(id,name,mimeType,webViewLink),nextPageToken"}, {"orderBy", "modifiedTime desc"}}); return Core.Obj(await Core.Send("GET", u, token, null, ct)); }
// headers and seq are shared by every rpc call below, so a session id captured from one reply is
// sent on all later requests.
string ep = Endpoint(id); var headers = new Dictionary<string,string>{{"Accept","application/json, text/event-stream"}}; int seq = 0;
// Notifications carry no id, and their reply body is ignored. A reply may be a single JSON object
// or an event stream whose data lines are scanned in order. Only the message whose id equals the
// current seq as text counts, so other messages are skipped. An error member throws, and so does a
// reply with no matching message.
Func<string,object,bool,Task<Dictionary<string,object>>> rpc = async (method, param, notify) => { var payload = Core.Dict("jsonrpc", "2.0", "method", method, "params", param); if (!notify) { payload["id"] = ++seq; } string text = await Core.Send("POST", ep, token, Core.Body(payload), ct, headers, res => { IEnumerable<string> sid; if (res.Headers.TryGetValues("Mcp-Session-Id", out sid)) { headers["Mcp-Session-Id"] = sid.First(); } }); if (notify) { return new Dictionary<string,object>(); } IEnumerable<string> lines = text.TrimStart().StartsWith("{") ? new[] { text } : text.Split('\n').Where(x => x.StartsWith("data:")).Select(x => x.Substring(5).Trim()); foreach (string line in lines) { if (string.IsNullOrEmpty(line)) { continue; } var m = Core.Obj(line); if (Core.S(m, "id", "") == seq.ToString()) { if (m.ContainsKey("error")) { throw new Exception("插件请求失败：" + Core.S(m["error"] as Dictionary<string,object>, "message", "")); } return (Dictionary<string,object>)m["result"]; } } throw new Exception("插件没有返回本次请求结果"); };
// The server's protocol version, which defaults to the one offered, goes out as a header on all
// following requests. initialize sits outside the try, so a failed initialize sends no session
// delete. Any op other than call, connect included, lists the tools. An issued session is deleted
// afterwards, and failures of that delete are ignored so they never hide the result or the
// original error.
var init = await rpc("initialize", new { protocolVersion = "2025-03-26", capabilities = new Dictionary<string,object>(), clientInfo = new { name = "Lanravik Windows", version = UpdateFeed.Current } }, false); headers["MCP-Protocol-Version"] = Core.S(init, "protocolVersion", "2025-03-26"); try { await rpc("notifications/initialized", new Dictionary<string,object>(), true); Dictionary<string,object> result; if (op == "call") { result = await rpc("tools/call", new { name = Core.S(d,"name",""), arguments = d.ContainsKey("args") ? d["args"] : new Dictionary<string,object>() }, false); } else { result = NormalizeTools(await rpc("tools/list", new Dictionary<string,object>(), false)); } return result; } finally { if (headers.ContainsKey("Mcp-Session-Id")) { try { await Core.Send("DELETE", ep, token, null, ct, headers); } catch { } } } }
} }
