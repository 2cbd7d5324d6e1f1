/*
 * Shared helpers for JSON through JavaScriptSerializer, dictionary lookups, per-user file storage
 * under Root, DPAPI-protected secrets and HTTP calls to model services. Save writes through a temp
 * file, and Secret builds on Save and Load. Send checks each URL with Endpoint, adds the bearer
 * key, calls inspect before reading the body, and caps the body's size. A failed call to a
 * /responses URL gets a more specific message from ModelError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lanravik {
 internal static class Core {
  /// <summary>
  /// Per-user data folder, set in the static constructor to LocalApplicationData\Lanravik\Windows.
  /// </summary>
  public static string Root;
  public static string App;
  public static readonly HttpClient Http;
  /// <summary>
  /// Raises the serializer's length limit to 16,000,000 characters; Obj uses the same limit.
  /// </summary>
  public static string Json(object o) { return new JavaScriptSerializer { MaxJsonLength = 16000000 }.Serialize(o); }
  public static Dictionary<string, object> Obj(string s) {
   return new JavaScriptSerializer { MaxJsonLength = 16000000 }.Deserialize<Dictionary<string, object>>(s);
  }
  public static string S(this Dictionary<string, object> d, string k, string fallback = "") {
   // A null dictionary, a missing key or a null value gives the fallback. Anything else goes
   // through Convert.ToString, so true comes back as "True".
   return d == null || !d.ContainsKey(k) || d[k] == null ? fallback : Convert.ToString(d[k]);
  }
  public static Dictionary<string, object> Dict(params object[] kv) {
   var d = new Dictionary<string, object>();
   // Takes alternating key and value arguments. A repeated key keeps its last value.
   for (var i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
   return d;
  }
  public static void Save(string file, string value) {
   Directory.CreateDirectory(Root);
   var path = Path.Combine(Root, file);
   // Content goes to a uniquely named temp file first, then replaces the target with File.Replace,
   // or File.Move when there is no target. The finally removes the temp file if a step failed.
   var tmp = path + "." + Guid.NewGuid() + ".tmp";
   try {
    File.WriteAllText(tmp, value, new UTF8Encoding(false));
    if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
   } finally { if (File.Exists(tmp)) File.Delete(tmp); }
  }
  /// <summary>
  /// A missing file yields the fallback.
  /// </summary>
  public static string Load(string file, string fallback = "") { var p = Path.Combine(Root, file); return File.Exists(p) ? File.ReadAllText(p) : fallback; }
  /// <summary>
  /// Encrypts with DPAPI for the current Windows user and stores the result as Base64. An empty
  /// value still produces a file, which reads back as empty.
  /// </summary>
  public static void Secret(string name, string value) { Save(name, Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser))); }
  public static string Secret(string name) {
   var raw = Load(name);
   // A missing or empty file reads as empty. Data protected by another user fails to decrypt and
   // throws.
   return raw == "" ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(raw), null, DataProtectionScope.CurrentUser));
  }
  public static Uri Endpoint(string url) {
   Uri u;
   // Accepts only absolute HTTPS URLs, or HTTP to a loopback host, with no user info and no
   // fragment.
   if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.UserInfo != "" || u.Fragment != "" || (u.Scheme != Uri.UriSchemeHttps && (u.Scheme != Uri.UriSchemeHttp || !u.IsLoopback))) throw new Exception("连接地址需要 HTTPS，本机地址也可使用 HTTP。");
   return u;
  }
  internal static async Task<string> ModelError(HttpResponseMessage res, System.Threading.CancellationToken ct) {
   // Only 400, 415 and 422 bodies are inspected, and only their first 16 KiB.
   if ((int)res.StatusCode == 400 || (int)res.StatusCode == 415 || (int)res.StatusCode == 422) using (var stream = await res.Content.ReadAsStreamAsync()) {
    var buf = new byte[16384]; var offset = 0; int n;
    while (offset < buf.Length && (n = await stream.ReadAsync(buf, offset, buf.Length - offset, ct)) > 0) offset += n;
    var text = Encoding.UTF8.GetString(buf, 0, offset).ToLowerInvariant();
    // The image-specific message needs both a word naming images and a phrase refusing them.
    if (new[] { "image", "vision", "multimodal", "图片", "图像" }.Any(text.Contains) && new[] { "not support", "unsupported", "doesn't support", "not allowed", "text-only", "text only", "only supports text", "不支持" }.Any(text.Contains))
     return "当前模型或接口不接受图片输入。请切换支持视觉的模型，或在新对话里粘贴截图后选择「仅发文字」。";
   }
   return "模型服务返回 HTTP " + (int)res.StatusCode + "。请检查模型、额度和接口设置。";
  }
  public static async Task<string> Send(string method, string url, string key, HttpContent body, System.Threading.CancellationToken ct, Dictionary<string, string> headers = null, Action<HttpResponseMessage> inspect = null) {
   using (var req = new HttpRequestMessage(new HttpMethod(method), Endpoint(url))) {
    // A blank key sends no Authorization header.
    if (!string.IsNullOrWhiteSpace(key)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
    if (headers != null) foreach (var item in headers) req.Headers.TryAddWithoutValidation(item.Key, item.Value);
    req.Content = body;
    // ResponseHeadersRead lets the status check and inspect run before the body is read.
    using (var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)) {
     if (!res.IsSuccessStatusCode) {
      if (url.EndsWith("/responses", StringComparison.Ordinal)) throw new Exception(await ModelError(res, ct));
      throw new Exception("服务返回 HTTP " + (int)res.StatusCode + "，请检查连接、授权及模型。");
     }
     if (inspect != null) inspect(res);
     using (var stream = await res.Content.ReadAsStreamAsync()) {
      using (var ms = new MemoryStream()) {
       var buf = new byte[8192]; int n;
       // Throws once the body would exceed 12,000,000 bytes.
       while ((n = await stream.ReadAsync(buf, 0, buf.Length, ct)) > 0) { if (ms.Length + n > 12000000) throw new Exception("服务返回的数据过大。"); ms.Write(buf, 0, n); }
       return Encoding.UTF8.GetString(ms.ToArray());
      }
     }
    }
   }
  }
  public static StringContent Body(object data) { return new StringContent(Json(data), Encoding.UTF8, "application/json"); }
  /// <summary>
  /// Base64 with padding removed and + and / mapped to - and _. A 32-byte hash gives 43 characters.
  /// </summary>
  public static string Base64url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
  public static string Hash(string s) { using (var x = SHA256.Create()) return Base64url(x.ComputeHash(Encoding.UTF8.GetBytes(s))); }
  /// <summary>
  /// The current user's SID on Windows; Mono has none, so there the user name stands in for it.
  /// </summary>
  public static string User => Environment.OSVersion.Platform == PlatformID.Unix ? Environment.UserName : System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
  static System.Net.Sockets.Socket gate;
  /// <summary>
  /// Mono keeps named mutexes inside one process, so on Unix a listening abstract socket of that
  /// name is held for the process's life as well; false when another process holds it.
  /// </summary>
  public static bool Alone(string name) {
   if (Environment.OSVersion.Platform != PlatformID.Unix) return true;
   gate = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
   try { gate.Bind(new UnixName(name)); gate.Listen(1); return true; } catch (System.Net.Sockets.SocketException) { return false; }
  }
  sealed class UnixName : System.Net.EndPoint {
   readonly byte[] name;
   public UnixName(string n) { name = Encoding.UTF8.GetBytes("\0" + n); }
   public override System.Net.Sockets.AddressFamily AddressFamily => System.Net.Sockets.AddressFamily.Unix;
   public override System.Net.SocketAddress Serialize() { var a = new System.Net.SocketAddress(AddressFamily, 2 + name.Length); for (var i = 0; i < name.Length; i++) a[2 + i] = name[i]; return a; }
  }
  public static void Open(string path) {
   // Mono 6.8's shell execute gives up before its xdg-open fallback, so under Mono xdg-open is called itself.
   if (Type.GetType("Mono.Runtime") != null) { Process.Start(new ProcessStartInfo("xdg-open", "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") { UseShellExecute = false }); return; }
   Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
  }
  static Core() {
   Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanravik", "Windows");
   App = AppDomain.CurrentDomain.BaseDirectory;
   // Redirects are not followed and cookies are not kept. Each call has up to three minutes.
   Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(3) };
  }
 }
}
