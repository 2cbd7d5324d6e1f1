/*
 * Reads a Drive file's name and MIME type, then downloads its bytes, either directly or, for
 * Google-native types, through the export endpoint as an Office or PNG file. The name is made into
 * a usable file name before any bytes are fetched. The download loop allows at most one redirect,
 * and it must go to an HTTPS googleusercontent.com host on the default port. The bearer token goes
 * only with the first request. The body is buffered up to 25 MB and handed to Files.Store, whose
 * result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lanravik
{
    internal static class Drive
    {
        public static async Task<object> Download(Dictionary<string, object> d, string token, CancellationToken ct)
        {
            var id = Core.S(d, "file", "");
            // The ID is checked before it is appended to the URL, so it cannot add path segments
            // or query parts; an empty ID fails here.
            if (!Regex.IsMatch(id, "^[a-zA-Z0-9_-]{1,220}$")) throw new Exception("无效文件 ID");
            var baseUrl = "https://www.googleapis.com/drive/v3/files/" + id;
            var meta = Core.Obj(await Core.Send("GET", baseUrl + "?fields=name,mimeType", token, null, ct));
            var name = Core.S(meta, "name", "Drive 文件");
            var mime = Core.S(meta, "mimeType", "");
            string ext = null, exportMime = null;
            switch (mime)
            {
                case "application/vnd.google-apps.document":
                    ext = "docx"; exportMime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"; break;
                case "application/vnd.google-apps.spreadsheet":
                    ext = "xlsx"; exportMime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
                case "application/vnd.google-apps.presentation":
                    ext = "pptx"; exportMime = "application/vnd.openxmlformats-officedocument.presentationml.presentation"; break;
                case "application/vnd.google-apps.drawing":
                    ext = "png"; exportMime = "image/png"; break;
            }
            // Other Google-native types have no export mapping and are rejected, while any other
            // MIME type, even an empty one, is fetched with alt=media.
            if (exportMime == null && mime.StartsWith("application/vnd.google-apps.")) throw new Exception("此类型不支持下载本地副本");
            var requestUrl = exportMime == null ? baseUrl + "?alt=media" : baseUrl + "/export?mimeType=" + Uri.EscapeDataString(exportMime);
            // Each invalid character becomes '_', the name is cut to 120 characters, and then
            // leading and trailing dots and spaces are trimmed, so "a/b?." becomes "a_b_".
            name = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).Take(120).ToArray()).Trim('.', ' ');
            if (name == "") name = "Drive 文件";
            // The extension is added only for exported types and is matched case-insensitively, so
            // "Report.DOCX" is left unchanged.
            if (ext != null && !name.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase)) name += "." + ext;
            for (var attempt = 0; attempt < 2; attempt++)
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                {
                    if (attempt == 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // ResponseHeadersRead lets the body be streamed, so the size cap applies while
                    // reading rather than after the whole body is buffered.
                    using (var res = await Core.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        // A 3xx status is handled only on the first pass; on the second pass it
                        // reaches EnsureSuccessStatusCode and throws.
                        if (attempt == 0 && (int)res.StatusCode >= 300 && (int)res.StatusCode <= 399)
                        {
                            var loc = res.Headers.Location;
                            // No Authorization header is sent on the second pass.
                            if (loc == null || !loc.IsAbsoluteUri || loc.Scheme != "https" || loc.UserInfo != "" || !loc.IsDefaultPort
                                || !loc.Host.EndsWith(".googleusercontent.com", StringComparison.OrdinalIgnoreCase)) throw new Exception("不支持的下载重定向");
                            requestUrl = loc.AbsoluteUri;
                            continue;
                        }
                        res.EnsureSuccessStatusCode();
                        using (var s = await res.Content.ReadAsStreamAsync())
                        using (var ms = new MemoryStream())
                        {
                            var buf = new byte[32768];
                            int r;
                            while ((r = await s.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                            {
                                // 25L << 20 is 26,214,400 bytes, and the check runs before each
                                // write, so a body of exactly that size passes while one more byte
                                // throws.
                                if (ms.Length + r > 25L << 20) throw new Exception("文件超过 25 MB");
                                ms.Write(buf, 0, r);
                            }
                            return Files.Store(name, ms.ToArray());
                        }
                    }
                }
            }
            throw new Exception("下载失败");
        }
    }
}
