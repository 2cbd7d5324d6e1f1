/*
 * Builds Office files in memory. Sheet splits tab-separated text into rows and cells, Workbook
 * writes them into a single-sheet xlsx package, and the result goes to Files.Store. Document turns
 * a small Markdown subset into a docx: title, up to three heading levels, bullets, bold spans and
 * pipe tables. Paragraph and Table build WordprocessingML elements, and Add writes each package
 * part as UTF-8 without a byte-order mark.
 */
namespace Lanravik;
using System;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

static class Books {
  /// <summary>
  /// Matches plain decimals only, with no exponent, plus sign or leading zeros, so values such as
  /// "007" stay text and keep their zeros.
  /// </summary>
  static readonly Regex DecimalCell = new Regex(@"\A-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?\z");
  static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
  /// <summary>
  /// Carriage returns are removed before splitting, so CRLF and LF input give the same rows; each
  /// row is split on tabs into cells.
  /// </summary>
  public static object Sheet(string name,string raw){var rows=raw.Replace("\r","").Split('\n');if(rows.Length>10000)throw new Exception("最多 10000 行");return Files.Store(Path.ChangeExtension(Path.GetFileName(name),".xlsx"),Workbook(rows.Select(r=>r.Split('\t')).ToArray()));}
  /// <summary>
  /// Removes control characters and the two noncharacters that XML 1.0 does not allow; tab, LF and
  /// CR are kept.
  /// </summary>
  static string Clean(string value){ return Regex.Replace(value,@"[\x00-\x08\x0B\x0C\x0E-\x1F\uFFFE\uFFFF]",""); }
  /// <summary>
  /// Bijective base 26: index 0 gives A, 25 gives Z, 26 gives AA. For index 26, n=27 gives
  /// (26%26)=0, 'A', then n=1 gives 'A', so the result is "AA".
  /// </summary>
  static string Column(int index) { string name = ""; for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)(65 + ((n - 1) % 26)) + name; return name; }
  static void Add(ZipArchive zip, string path, string xml) { using (var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false))) w.Write(xml); }
  internal static byte[] Workbook(string[][] rows) {
    // The archive is opened with leaveOpen so it is disposed, writing its central directory,
    // before ms.ToArray reads the bytes.
    using (var ms = new MemoryStream()) { using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
      Action<string,string> add = (p,x) => Add(zip,p,x);
      string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
      string pack = "http://schemas.openxmlformats.org/package/2006/relationships";
      add("[Content_Types].xml","<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Override PartName='/xl/workbook.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml'/><Override PartName='/xl/worksheets/sheet1.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml'/></Types>");
      add("_rels/.rels","<Relationships xmlns='"+pack+"'><Relationship Id='r1' Type='"+rel+"/officeDocument' Target='xl/workbook.xml'/></Relationships>");
      add("xl/_rels/workbook.xml.rels","<Relationships xmlns='"+pack+"'><Relationship Id='r1' Type='"+rel+"/worksheet' Target='worksheets/sheet1.xml'/></Relationships>");
      add("xl/workbook.xml","<workbook xmlns='"+main+"' xmlns:r='"+rel+"'><sheets><sheet name='Sheet1' sheetId='1' r:id='r1'/></sheets></workbook>");
      var sheet=new StringBuilder("<worksheet xmlns='"+main+"'><sheetData>");
      // 16384 columns and 32767 characters per cell are Excel's limits; bigger input is rejected
      // rather than written.
      for(int r=0;r<rows.Length;r++){ string[] row=rows[r]; if(row.Length>16384) throw new ArgumentException("Excel 每行最多支持 16384 列"); sheet.Append("<row r='"+(r+1)+"'>");
        for(int c=0;c<row.Length;c++){ string value=row[c]; if(value.Length>32767) throw new ArgumentException("Excel 单元格内容过长"); sheet.Append("<c r='"+Column(c)+(r+1)+"' ");
          // Numeric cells keep the exact input text as their value, so "-12.50" is stored as
          // typed; the infinity check is a guard before the value is used.
          double number; if(DecimalCell.IsMatch(value) && double.TryParse(value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out number) && !double.IsInfinity(number)) sheet.Append("t='n'><v>"+value+"</v></c>");
          else { string escaped=Regex.Replace(Clean(value),@"_(?=[xX][0-9a-fA-F]{4}_)","_x005F_"); sheet.Append("t='inlineStr'><is><t xml:space='preserve'>"+SecurityElement.Escape(escaped)+"</t></is></c>"); }
        } sheet.Append("</row>"); } add("xl/worksheets/sheet1.xml",sheet+"</sheetData></worksheet>"); } return ms.ToArray(); }
  }
  /// <summary>
  /// Sizes are in half-points, so 22 is 11 pt; a nonzero heading sets outline level heading-1.
  /// </summary>
  static XElement Paragraph(string text, int size = 22, bool bold = false, int heading = 0) {
    var p = new XElement(Word+"p", new XElement(Word+"pPr", new XElement(Word+"spacing", new XAttribute(Word+"after",120)), heading == 0 ? null : new XElement(Word+"outlineLvl", new XAttribute(Word+"val",heading-1))));
    // Odd-indexed pieces between "**" markers are bold. "a **b** c" splits into "a ", "b", " c",
    // and only b is bold.
    string[] parts = Clean(text).Split(new[] { "**" }, StringSplitOptions.None);
    for (int i = 0; i < parts.Length; i++) {
      // With an odd number of markers, the last piece has no closing "**"; for "a **b", it is
      // written as plain "**b".
      bool unmatchedClosing = i % 2 == 1 && i == parts.Length - 1;
      string value = (unmatchedClosing ? "**" : "") + parts[i];
      if (value == "") continue;
      var properties = new XElement(Word+"rPr", new XElement(Word+"rFonts", new XAttribute(Word+"ascii","Calibri"), new XAttribute(Word+"eastAsia","Microsoft YaHei")), bold || (i % 2 == 1 && !unmatchedClosing) ? new XElement(Word+"b") : null, new XElement(Word+"sz",new XAttribute(Word+"val",size)));
      p.Add(new XElement(Word+"r", properties, new XElement(Word+"t", new XAttribute(XNamespace.Xml+"space","preserve"), value)));
    }
    return p;
  }
  static string[] Cells(string line) {
    // An escaped pipe at the end is kept as cell text; the remaining line is split on pipes not
    // preceded by a backslash, then "\|" is unescaped.
    string value = line.Trim(); if (value.StartsWith("|")) value = value.Substring(1); if (value.EndsWith("|") && !value.EndsWith("\\|")) value = value.Substring(0, value.Length - 1);
    return Regex.Split(value, "(?<!\\\\)\\|").Select(cell => cell.Trim().Replace("\\|", "|")).ToArray();
  }
  /// <summary>
  /// Column width is 9000 twentieths of a point split evenly; for example 4 columns gives 2250.
  /// Rows with more cells than the header are cut, and shorter rows are padded with empty cells.
  /// </summary>
  static XElement Table(string[] lines, ref int index, string[] header) {
    if (header.Length > 63) throw new ArgumentException("Word 表格最多支持 63 列");
    int width = 9000 / header.Length;
    var borders = new XElement(Word+"tblBorders", new[]{"top","left","bottom","right","insideH","insideV"}.Select(edge=>new XElement(Word+edge,new XAttribute(Word+"val","single"),new XAttribute(Word+"sz",6),new XAttribute(Word+"color","BAC6D6"))));
    var table = new XElement(Word+"tbl", new XElement(Word+"tblPr",borders), new XElement(Word+"tblGrid",header.Select(cell => new XElement(Word+"gridCol",new XAttribute(Word+"w",width)))));
    Action<string[],bool> row = (cells, first) => {
      var r = new XElement(Word+"tr");
      for (int c = 0; c < header.Length; c++) { var properties = new XElement(Word+"tcPr",new XElement(Word+"tcW",new XAttribute(Word+"w",width),new XAttribute(Word+"type","dxa"))); if(first)properties.Add(new XElement(Word+"shd",new XAttribute(Word+"val","clear"),new XAttribute(Word+"fill","E5EDF6"))); r.Add(new XElement(Word+"tc",properties,Paragraph(cells.ElementAtOrDefault(c)??"",21,first))); }
      table.Add(r);
    };
    // The index++ steps over the separator row. Body rows are taken while the next line contains a
    // pipe, and index is left on the last consumed line for the caller's loop to advance.
    row(header, true); index++;
    while (index + 1 < lines.Length && lines[index+1].Contains("|")) row(Cells(lines[++index]), false);
    return table;
  }
  internal static byte[] Document(string title, string markdown) {
    var body = new XElement(Word+"body");
    if(!string.IsNullOrWhiteSpace(title))body.Add(Paragraph(title.Trim(),40,true));
    string[] lines=markdown.Replace("\r\n","\n").Replace('\r','\n').Split('\n');
    for(int index=0;index<lines.Length;index++){ string raw=lines[index].Trim();
      // A table starts only when the next line is a separator with the same cell count, each cell
      // like ---, :--- or ---:. An empty paragraph follows so the next table or text does not join
      // onto it.
      if(raw.Contains("|")&&index+1<lines.Length&&lines[index+1].Contains("|")){ string[] header=Cells(raw), marker=Cells(lines[index+1]); if(marker.Length==header.Length && marker.All(item=>Regex.IsMatch(item,"^:?-+:?$"))){ body.Add(Table(lines,ref index,header),new XElement(Word+"p")); continue; } }
      var match=Regex.Match(raw,"^(#{1,3})\\s+(.+)$");
      // Heading levels 1 to 3 give sizes 32, 28 and 24 half-points. Lines starting with "-" or "*"
      // and a space become bullets, and blank lines are dropped.
      if(match.Success){int level=match.Groups[1].Length;body.Add(Paragraph(match.Groups[2].Value,36-level*4,true,level));}
      else if(raw!="")body.Add(Paragraph(Regex.Replace(raw,@"^[-*]\s+","•  ")));
    }
    var document=new XElement(Word+"document",new XAttribute(XNamespace.Xmlns+"w",Word.NamespaceName),body);
    // Only the content types, root relationship and main document parts are written, since the
    // body uses no styles, numbering or other parts.
    using (var ms=new MemoryStream()) { using (var zip=new ZipArchive(ms,ZipArchiveMode.Create,true)) {
      Add(zip,"[Content_Types].xml","<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Override PartName='/word/document.xml' ContentType='application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml'/></Types>");
      Add(zip,"_rels/.rels","<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument' Target='word/document.xml'/></Relationships>");
      Add(zip,"word/document.xml",document.ToString(SaveOptions.DisableFormatting));
    } return ms.ToArray(); }
  }
}
