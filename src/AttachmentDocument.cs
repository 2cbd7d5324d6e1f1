/*
 * Converts an attachment at a path into plain text capped at Limit characters. Read dispatches on
 * extension: Office packages go through Office, PDFs through Pdf and PdfContent, and everything
 * else is decoded as strict UTF-8. A PDF that yields only whitespace is passed to the caller's
 * recognize callback instead. Office and PDF readers each keep a running budget of decompressed
 * bytes, so a small archive cannot inflate without bound. Both stop early once their output passes
 * Limit and let Cap add the truncation notice.
 */
namespace Lanravik;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;

static class AttachmentDocument
{
    internal const int MaxBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Maximum length of returned text in UTF-16 chars, including the truncation notice that Cap
    /// appends.
    /// </summary>
    const int Limit = 120000;
    /// <summary>
    /// Decompressed-byte budget per document, shared by all parts of one Office package or all
    /// Flate streams of one PDF.
    /// </summary>
    const int ExpansionLimit = 64 * 1024 * 1024;
    /// <summary>
    /// ISO-8859-1 maps every byte to exactly one char, so indexes into the decoded PDF string equal
    /// byte offsets into the original array, which Pdf relies on when it slices streams out of the
    /// raw bytes.
    /// </summary>
    static readonly Encoding Latin = Encoding.GetEncoding(28591);
    static readonly HashSet<string> Extensions =
        new HashSet<string>((
            "pdf docx xlsx pptx csv tsv txt md json yaml yml xml html htm css js mjs cjs ts tsx jsx " +
            "py swift cs go rs java c cpp cc h hpp sh bash ps1 sql log toml ini rb kt vue"
        ).Split(' '), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Compares the extension without its dot and ignoring case; a path with no extension yields an
    /// empty string, which is not in the set.
    /// </summary>
    internal static bool Supported(string path)
    {
        return Extensions.Contains(Path.GetExtension(path).TrimStart('.'));
    }
    /// <summary>
    /// Text at or under Limit is returned unchanged, so capping an already capped string is a
    /// no-op. For a 200,000-char string, take is Limit minus the notice length; if the last kept
    /// char is a high surrogate it is dropped too, so a surrogate pair is never split and the
    /// result never exceeds Limit.
    /// </summary>
    static string Cap(string s)
    {
        if (s.Length <= Limit) return s;
        int take = Limit - "\n[… 文档已截取前 120,000 字 …]".Length;
        if (char.IsHighSurrogate(s[take - 1])) take--;
        return s.Substring(0, take) + "\n[… 文档已截取前 120,000 字 …]";
    }
    /// <summary>
    /// Runs file reading on a worker thread and checks size before parsing: 32 MB for any file, 1
    /// MB for text files. Cap runs again after recognition because the recognize callback's output
    /// is not otherwise bounded.
    /// </summary>
    internal static async Task<string> Read(string path, CancellationToken token,
        Func<string, CancellationToken, Task<string>> recognize)
    {
        string text = await Task.Run(() =>
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            using (FileStream data = File.OpenRead(path))
            {
                if (data.Length > MaxBytes) throw new IOException("文件超过 32 MB。");
                // Office packages are handed the open stream, because ZipArchive needs to seek;
                // PDFs are read whole since Pdf slices raw byte ranges.
                if (ext == ".docx" || ext == ".xlsx" || ext == ".pptx") return Office(data, ext, token);
                if (ext == ".pdf") return Pdf(new BinaryReader(data).ReadBytes((int)data.Length), token);
                if (data.Length > 1024 * 1024) throw new IOException("文本附件上限为 1 MB。");
                // The decoder is built with throwOnInvalidBytes set, so non-UTF-8 input fails here
                // rather than producing replacement characters.
                string raw = new UTF8Encoding(false, true).GetString(new BinaryReader(data).ReadBytes((int)data.Length));
                if (raw.Contains("\0")) throw new IOException("请选择 UTF-8 文本。");
                // A leading byte-order mark decodes to U+FEFF and is stripped before capping.
                return Cap(raw.TrimStart('\uFEFF'));
            }
        }, token).ConfigureAwait(false);
        // Pdf returns an empty string for fonts it cannot map and for scanned pages, which routes
        // those files to recognition.
        if (string.IsNullOrWhiteSpace(text) && Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            text = await recognize(path, token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text)) throw new IOException("PDF 中没有识别到文字。");
        }
        return Cap(text);
    }
    /// <summary>
    /// Walks the package parts that hold visible text, checking cancellation and the expansion
    /// budget before each part is opened.
    /// </summary>
    static string Office(Stream input, string ext, CancellationToken token)
    {
        using (var zip = new System.IO.Compression.ZipArchive(input, System.IO.Compression.ZipArchiveMode.Read))
        {
            // Word keeps body text in one part; workbooks need the shared-string table plus every
            // numbered sheet; presentations need every numbered slide.
            var pattern = new Regex(ext == ".docx" ? "^word/document\\.xml$"
                : ext == ".xlsx" ? "^xl/(?:sharedStrings|worksheets/sheet[0-9]+)\\.xml$"
                : "^ppt/slides/slide[0-9]+\\.xml$");
            StringBuilder output = new StringBuilder();
            List<string> strings = new List<string>(); long expanded = ExpansionLimit;
            // Parts are ordered by the first number in their name, so slide10 follows slide2.
            // sharedStrings has no number and sorts as 0, so it loads before numbered sheets whose
            // cells refer to it.
            foreach (System.IO.Compression.ZipArchiveEntry part in zip.Entries.Where(e => pattern.IsMatch(e.FullName))
                .OrderBy(e => { int n; return int.TryParse(Regex.Match(e.Name, "[0-9]+").Value, out n) ? n : 0; }))
            {
                token.ThrowIfCancellationRequested();
                // Uses the uncompressed size declared in the archive entry. For example, three 30
                // MB sheets exhaust the 64 MB budget on the third part.
                if ((expanded -= part.Length) < 0) throw new IOException("文档解压后过大。");
                using (Stream item = part.Open())
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    // Also caps what the reader will parse at the declared size. Math.Max keeps
                    // the value at least 1, because 0 would mean no limit.
                    settings.MaxCharactersInDocument = Math.Max(1L, part.Length);
                    using (XmlReader reader = XmlReader.Create(item, settings))
                    {
                        var doc = System.Xml.Linq.XDocument.Load(reader);
                        // Shared strings are stored in order, so a cell value "3" later resolves
                        // to strings[3]; this part itself adds nothing to the output.
                        if (part.Name == "sharedStrings.xml")
                        {
                            strings.AddRange(
                                doc.Descendants()
                                    .Where(e => e.Name.LocalName == "si")
                                    .Select(Runs)
                            );
                            continue;
                        }
                        // Sheets and slides get a bracketed part-name header so their boundaries
                        // stay visible in the text.
                        if (ext != ".docx") output.AppendLine("[" + part.Name + "]");
                        if (ext == ".xlsx")
                        {
                            foreach (var row in doc.Descendants().Where(e => e.Name.LocalName == "row"))
                            {
                                foreach (var cell in row.Elements().Where(e => e.Name.LocalName == "c"))
                                {
                                    var value = cell.Elements().FirstOrDefault(e => e.Name.LocalName == "v");
                                    string text = value == null ? Runs(cell) : value.Value;
                                    // Only cells of type "s" hold an index into the shared-string
                                    // list; an unparsable or out-of-range index leaves the raw
                                    // value in place.
                                    int index; if ((string)cell.Attribute("t") == "s" && int.TryParse(text, out index) && index >= 0 && index < strings.Count) text = strings[index];
                                    // Cells are tab-separated and rows end with a newline, keeping
                                    // the sheet grid readable as TSV.
                                    output.Append(text).Append('\t'); if (output.Length > Limit) return Cap(output.ToString());
                                }
                                output.AppendLine();
                            }
                        }
                        else
                        {
                            foreach (var paragraph in doc.Descendants().Where(e => e.Name.LocalName == "p"))
                            {
                                output.AppendLine(Runs(paragraph));
                                if (output.Length > Limit) return Cap(output.ToString());
                            }
                        }
                    }
                }
            }
            return Cap(output.ToString().Trim());
        }
    }
    /// <summary>
    /// Joins every descendant element whose local name is t, whatever its namespace, so the same
    /// helper serves Word, spreadsheet and slide markup.
    /// </summary>
    static string Runs(System.Xml.Linq.XElement item)
    { return string.Concat(item.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)); }
    /// <summary>
    /// Scans the whole file as ISO-8859-1 text instead of parsing its object structure, extracting
    /// text-showing operators from content streams. Encrypted files are rejected.
    /// </summary>
    static string Pdf(byte[] bytes, CancellationToken token)
    {
        string source = Latin.GetString(bytes);
        if (!source.StartsWith("%PDF-")) throw new IOException("无效 PDF 文档。");
        if (Regex.IsMatch(source, "/Encrypt\\b")) throw new IOException("该 PDF 已加密，请先解除密码保护。");
        // Text in these font encodings goes through glyph mappings this scanner does not apply, so
        // returning empty hands the file to recognition.
        if (Regex.IsMatch(source, "/(?:Identity-[HV]|ToUnicode)\\b")) return "";
        // A stream keyword must be followed by an end-of-line; its dictionary is taken as the text
        // from the nearest preceding "<<" to the keyword.
        var startRegex = new Regex("\\bstream(?:\\r\\n|\\r|\\n)"); var output = new StringBuilder(); long expand = ExpansionLimit;
        var match = startRegex.Match(source);
        while (match.Success)
        {
            token.ThrowIfCancellationRequested(); int start = match.Index + match.Length;
            int end = source.IndexOf("endstream", start, StringComparison.Ordinal);
            if (end < 0) break;
            int dictionaryStart = source.LastIndexOf("<<", match.Index, StringComparison.Ordinal);
            string dictionary = dictionaryStart < 0 ? "" : source.Substring(dictionaryStart, match.Index - dictionaryStart);
            // The next search starts 9 chars after end, just past "endstream", so bytes inside
            // this stream are never matched as a new start.
            match = startRegex.Match(source, end + 9);
            if (Regex.IsMatch(dictionary, "/Subtype\\s*/Image\\b")) continue;
            string decoded;
            if (dictionary.Contains("/FlateDecode"))
            {
                // The first two bytes are the zlib header, which DeflateStream cannot read, so
                // they are skipped; very short bodies are ignored.
                if (end - start < 6) continue;
                using (var input = new MemoryStream(bytes, start + 2, end - start - 2))
                using (var deflate = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress))
                using (var decompressed = new MemoryStream())
                {
                    byte[] buffer = new byte[8192]; int count;
                    while ((count = deflate.Read(buffer, 0, buffer.Length)) > 0)
                    { if ((expand -= count) < 0) throw new IOException("PDF 解压后过大。"); decompressed.Write(buffer, 0, count); }
                    decoded = Latin.GetString(decompressed.GetBuffer(), 0, (int)decompressed.Length);
                }
            }
            else if (dictionary.Contains("/Filter")) continue;
            else decoded = source.Substring(start, end - start);
            // Output length is checked after each stream so scanning stops soon after reaching
            // Limit.
            PdfContent(decoded, output); if (output.Length > Limit) break;
        }
        return Cap(output.ToString().Trim());
    }
    /// <summary>
    /// Tokenises a content stream. String operands are gathered into op only between BT and ET, and
    /// each text-showing operator writes op as one line. Any operator clears op. For [(Hel) -20
    /// (lo)] TJ, numbers and brackets are skipped, both strings join in op, and TJ emits "Hello".
    /// </summary>
    static void PdfContent(string s, StringBuilder body)
    {
        bool text = false; StringBuilder op = new StringBuilder();
        for (int i = 0; i < s.Length && body.Length <= Limit;)
        {
            char c = s[i++];
            // Comments run to the end of the line and are skipped whole.
            if (c == '%') { while (i < s.Length && s[i] != '\r' && s[i] != '\n') i++; }
            else if (c == '<' && i < s.Length && s[i] == '<') i++;
            else if (c == '(' || c == '<')
            {
                List<byte> bytes = new List<byte>();
                if (c == '(')
                {
                    // Literal strings may nest balanced parentheses, so depth counts them and only
                    // the closing parenthesis that brings depth to 0 ends the string.
                    int depth = 1;
                    while (i < s.Length && depth > 0)
                    {
                        c = s[i++];
                        if (c == '\\' && i < s.Length)
                        {
                            c = s[i++];
                            // A backslash before a line break is a continuation, so both
                            // characters, and a CRLF pair, are dropped.
                            if (c == '\r' || c == '\n')
                            { if (c == '\r' && i < s.Length && s[i] == '\n') i++; continue; }
                            if (c >= '0' && c <= '7')
                            {
                                int value = c - 48;
                                // Reads up to three octal digits; for example \101 gives 65, 'A'.
                                // The value is masked to one byte.
                                for (int j = 1; j < 3 && i < s.Length && s[i] >= '0' && s[i] <= '7'; j++) value = value * 8 + (s[i++] - 48);
                                c = (char)(value & 255);
                            }
                            else { int index = "nrtbf".IndexOf(c); if (index >= 0) c = "\n\r\t\b\f"[index]; }
                        }
                        else if (c == '(') depth++;
                        else if (c == ')') { if (--depth == 0) break; }
                        if (text && bytes.Count < 240000) bytes.Add((byte)c);
                    }
                }
                else
                {
                    int first = -1;
                    // Hex strings take digit pairs as bytes and ignore whitespace; an odd final
                    // digit is padded with 0, so <4> gives 0x40.
                    while (i < s.Length && (c = s[i++]) != '>')
                        if (text && !char.IsWhiteSpace(c) && Uri.IsHexDigit(c))
                        {
                            int v = Convert.ToInt32(c.ToString(), 16);
                            if (first < 0) first = v;
                            else { if (bytes.Count < 240000) bytes.Add((byte)(first * 16 + v)); first = -1; }
                        }
                    if (first >= 0) bytes.Add((byte)(first * 16));
                }
                if (text && op.Length <= Limit)
                {
                    byte[] b = bytes.ToArray();
                    // A leading FE FF marks UTF-16BE text, which is decoded after those two bytes;
                    // otherwise bytes are read as Windows-1252.
                    op.Append(b.Length >= 2 && b[0] == 254 && b[1] == 255 ? Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2) : Encoding.GetEncoding(1252).GetString(b));
                }
            }
            else if (char.IsLetter(c) || c == '\'' || c == '"')
            {
                // An operator is a letter, quote or double quote followed by any further letters,
                // so "'" and "\"" stand alone as names.
                int start = i - 1; while (i < s.Length && char.IsLetter(s[i])) i++;
                string name = s.Substring(start, i - start);
                if (name == "BT") text = true;
                if (text && (name == "Tj" || name == "TJ" || name == "'" || name == "\"")) body.AppendLine(op.ToString());
                if (name == "ET") text = false;
                op.Clear();
            }
        }
    }
}
