// Stand-in for the vendor's backend (see Program.cs): languages, the word-by-word glossary translator,
// the dictionary and the document formats, all read from the files under Data/.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Backend;

public record Lang(string Code, string Full_Code, string Iso3, Dictionary<string, string> Names, string[] Modes);

/// <summary>Characters still to be translated; words past the limit stay as they are.</summary>
public class Budget(int left) { public int Left = left; }

public static class Texts
{
    public static Lang[] Langs;
    static readonly Dictionary<string, Dictionary<string, string>> Pairs = new();
    static readonly Dictionary<string, SortedSet<string>> Vocab = new();
    static Dictionary<string, JsonNode> Entries;
    static string[] Sentences;
    static readonly Regex Token = new(@"[\p{L}\p{M}]+(?:['’][\p{L}\p{M}]+)*");

    public static void Load(string dataDir)
    {
        Langs = JsonSerializer.Deserialize<Lang[]>(File.ReadAllText(Path.Combine(dataDir, "languages.json")), JsonSerializerOptions.Web);
        foreach (var l in Langs) Vocab[l.Code] = new(StringComparer.OrdinalIgnoreCase);
        // glossary/en-de.tsv: "english<TAB>german" lines, read in both directions; the first line for a word wins.
        foreach (var file in Directory.GetFiles(Path.Combine(dataDir, "glossary"), "*.tsv"))
        {
            var codes = Path.GetFileNameWithoutExtension(file).Split('-');
            foreach (var cols in File.ReadLines(file).Select(l => l.Split('\t')).Where(c => c.Length == 2))
                for (var d = 0; d < 2; d++)
                {
                    var map = Pairs.TryGetValue(codes[d] + ">" + codes[1 - d], out var m) ? m : Pairs[codes[d] + ">" + codes[1 - d]] = new();
                    map.TryAdd(cols[d].ToLowerInvariant(), cols[1 - d]);
                    Vocab.GetValueOrDefault(codes[d])?.Add(cols[d]);
                }
        }
        Entries = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "dictionary.json"))).AsObject().ToDictionary(p => p.Key, p => p.Value);
        Vocab["en"].UnionWith(Entries.Keys);
        Sentences = File.ReadAllLines(Path.Combine(dataDir, "sentences.txt")).Where(s => s.Length > 0).ToArray();
    }

    /// <summary>"de", "de_DE", "de-AT" and "DE" all give German; unknown codes give null.</summary>
    public static Lang Find(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        code = code.Trim().Replace('-', '_');
        return Langs.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase) || l.Full_Code.Equals(code, StringComparison.OrdinalIgnoreCase))
               ?? (code.Contains('_') ? Find(code[..code.IndexOf('_')]) : null);
    }

    public static bool IsAuto(string code) => string.IsNullOrWhiteSpace(code) || code is "auto-detection" or "auto";

    /// <summary>Answers in the caller's style: full codes when it sent one (e.g. "to=de_DE").</summary>
    public static string Reply(Lang lang, string styleOf) => styleOf?.Contains('_') == true ? lang.Full_Code : lang.Code;

    /// <summary>The language whose words the text holds most often, null when none is known.</summary>
    public static Lang Detect(string text)
    {
        var words = Token.Matches(text ?? "").Select(m => m.Value).ToList();
        var best = Langs.Select(l => (l, n: words.Count(Vocab[l.Code].Contains))).MaxBy(x => x.n);
        return best.n > 0 ? best.l : null;
    }

    /// <summary>One word, directly or through English; null when the glossaries don't know it.</summary>
    public static string Word(string word, string from, string to)
    {
        word = word.ToLowerInvariant();
        if (from == to) return word;
        if (Pairs.TryGetValue(from + ">" + to, out var map)) return map.GetValueOrDefault(word);
        var en = from == "en" || to == "en" ? null : Word(word, from, "en");
        return en == null ? null : Word(en, "en", to);
    }

    /// <summary>Replaces each known word, keeping its capital or upper case; everything else stays as it is.</summary>
    public static string Translate(string text, string from, string to, Budget budget = null) => Token.Replace(text ?? "", m =>
    {
        var t = budget != null && (budget.Left -= m.Length) < 0 ? null : Word(m.Value, from, to);
        if (t == null || t.Length == 0) return m.Value;
        if (m.Length > 1 && m.Value.All(c => !char.IsLower(c))) return t.ToUpperInvariant();
        return char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(t[0]) + t[1..] : t;
    });

    public static object Meaning(string word, string from)
    {
        var key = from == "en" ? word.ToLowerInvariant() : Word(word, from, "en");
        var e = key == null ? null : Entries.GetValueOrDefault(key);
        return e == null ? null : new { word, transcription = (string)e["transcription"], partsOfSpeech = e["partsOfSpeech"] };
    }

    public static string[] WordsStartingWith(string prefix, string lang) =>
        Vocab[lang].Where(w => w.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Take(20).ToArray();

    /// <summary>Example sentences (English data, carried into both languages) holding the word.</summary>
    public static object[] SentencesWith(string word, string from, string to) => Sentences
        .Select(s => (src: Translate(s, "en", from), dst: Translate(s, "en", to)))
        .Where(p => Token.Matches(p.src).Any(m => m.Value.Equals(word, StringComparison.OrdinalIgnoreCase)))
        .Take(10).Select(p => (object)new { fromText = p.src, toText = p.dst }).ToArray();

    #region Documents

    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252);
    static readonly Regex Markup = new(@"(<script[\s\S]*?</script>|<style[\s\S]*?</style>|<!--[\s\S]*?-->|<[^>]*>)", RegexOptions.IgnoreCase);
    static readonly Regex DocxText = new(@"(<w:t(?:\s[^>]*)?>)([^<]*)(</w:t>)");

    static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Translates the text between the tags of an HTML page or XML part.</summary>
    public static string TranslateMarkup(string html, Func<string, string> tr) =>
        string.Concat(Markup.Split(html).Select((part, i) => i % 2 == 1 ? part : Esc(tr(WebUtility.HtmlDecode(part)))));

    /// <summary>The same document with its text translated: html and docx keep their markup, other formats keep their text only.</summary>
    public static byte[] TranslateDocument(byte[] data, string ext, Func<string, string> tr)
    {
        ext = ext.Trim('.').ToLowerInvariant();
        if (ext is "html" or "htm") return Encoding.UTF8.GetBytes(TranslateMarkup(Encoding.UTF8.GetString(data), tr));
        if (ext != "docx") return Write(tr(Read(data, ext)), ext);
        using var ms = new MemoryStream();
        ms.Write(data);
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("The document has no word/document.xml");
            string xml;
            using (var r = new StreamReader(entry.Open())) xml = r.ReadToEnd();
            xml = DocxText.Replace(xml, m => m.Groups[1].Value + Esc(tr(WebUtility.HtmlDecode(m.Groups[2].Value))) + m.Groups[3].Value);
            entry.Delete();
            using var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
            w.Write(xml);
        }
        return ms.ToArray();
    }

    /// <summary>The plain text of a txt, html, rtf (also as the program's "rtflngv"), docx or pdf file, paragraphs split by '\n'.</summary>
    public static string Read(byte[] data, string ext) => ext.Trim('.').ToLowerInvariant() switch
    {
        "txt" => new StreamReader(new MemoryStream(data), Encoding.UTF8).ReadToEnd(),
        "html" or "htm" => WebUtility.HtmlDecode(Regex.Replace(Markup.Replace(Encoding.UTF8.GetString(data), m => Regex.IsMatch(m.Value, @"^<(/?(p|div|br|li|h\d|tr)\b)", RegexOptions.IgnoreCase) ? "\n" : ""), @"\n\s*\n+", "\n")).Trim(),
        "rtf" or "rtflngv" => RtfToText(Ansi.GetString(data)),
        "docx" => string.Join("\n", XDocument.Load(new ZipArchive(new MemoryStream(data)).GetEntry("word/document.xml")!.Open())
            .Descendants(W + "p").Select(p => string.Concat(p.Descendants(W + "t").Select(t => t.Value)))),
        "pdf" => PdfToText(Encoding.Latin1.GetString(data)),
        var e => throw new NotSupportedException($"The format '{e}' is not supported")
    };

    /// <summary>The text in its plainest working txt, html, rtf, docx or pdf file.</summary>
    public static byte[] Write(string text, string ext)
    {
        var lines = text.Replace("\r", "").TrimEnd('\n').Split('\n');
        switch (ext.Trim('.').ToLowerInvariant())
        {
            case "txt": return Encoding.UTF8.GetBytes(text);
            case "html" or "htm":
                return Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + string.Concat(lines.Select(l => $"<p>{Esc(l)}</p>")) + "</body></html>");
            case "rtf":
                var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0 Arial;}}\f0\fs24 ");
                foreach (var c in string.Join("\n", lines))
                    rtf.Append(c switch { '\\' or '{' or '}' => "\\" + c, '\n' => "\\par\n", '\t' => "\\tab ", > '\x7f' => $"\\u{(short)c}?", _ => c.ToString() });
                return Encoding.ASCII.GetBytes(rtf.Append('}').ToString());
            case "docx":
                using (var ms = new MemoryStream())
                {
                    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        void Add(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml); }
                        Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                        Add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                        Add("word/document.xml", $"<w:document xmlns:w=\"{W}\"><w:body>" + string.Concat(lines.Select(l => $"<w:p><w:r><w:t xml:space=\"preserve\">{Esc(l)}</w:t></w:r></w:p>")) + "</w:body></w:document>");
                    }
                    return ms.ToArray();
                }
            case "pdf": return TextToPdf(lines);
            case var e: throw new NotSupportedException($"The format '{e}' is not supported");
        }
    }

    static readonly Regex RtfControl = new(@"\\([a-zA-Z]+)(-?\d+)? ?|\\'([0-9a-fA-F]{2})|\\([\s\S])");
    static readonly HashSet<string> RtfSkipped = ["fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer", "listtable", "listoverridetable", "rsidtbl", "generator", "latentstyles", "themedata", "colorschememapping", "datastore", "xmlnstbl"];

    static string RtfToText(string rtf)
    {
        var sb = new StringBuilder();
        var groups = new Stack<bool>();
        var skip = false;
        for (var i = 0; i < rtf.Length; i++)
        {
            var c = rtf[i];
            if (c == '{') groups.Push(skip);
            else if (c == '}') skip = groups.Count > 0 && groups.Pop();
            else if (c == '\\')
            {
                var m = RtfControl.Match(rtf, i);
                i += m.Length - 1;
                var word = m.Groups[1].Value;
                string text = word switch { "par" or "line" => "\n", "tab" => "\t", "u" => ((char)(short)int.Parse(m.Groups[2].Value)).ToString(), _ => null };
                if (m.Groups[3].Success) text = Ansi.GetString([Convert.ToByte(m.Groups[3].Value, 16)]);
                if (m.Groups[4].Success) text = m.Groups[4].Value is "\\" or "{" or "}" ? m.Groups[4].Value : null;
                if (RtfSkipped.Contains(word) || m.Groups[4].Value == "*") skip = true;
                if (word == "u" && i + 1 < rtf.Length && rtf[i + 1] == '?') i++;
                if (!skip) sb.Append(text);
            }
            else if (c is not ('\r' or '\n') && !skip) sb.Append(c);
        }
        return sb.ToString().TrimEnd('\n');
    }

    static byte[] TextToPdf(string[] lines)
    {
        string Str(string s) => "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
        var objects = new List<string> { "<</Type/Catalog/Pages 2 0 R>>", null, "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>" };
        var kids = new List<int>();
        foreach (var page in lines.Chunk(50))
        {
            var content = "BT /F1 12 Tf 14 TL 50 800 Td " + string.Concat(page.Select(l => Str(l) + " Tj T* ")) + "ET";
            objects.Add($"<</Length {Ansi.GetByteCount(content)}>>\nstream\n{content}\nendstream");
            objects.Add($"<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 3 0 R>>>>/Contents {objects.Count} 0 R>>");
            kids.Add(objects.Count);
        }
        objects[1] = $"<</Type/Pages/Kids[{string.Join(" ", kids.Select(k => k + " 0 R"))}]/Count {kids.Count}>>";
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(Ansi.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Ansi.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        pdf.Append($"trailer\n<</Size {objects.Count + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        return Ansi.GetBytes(pdf.ToString());
    }

    static readonly Regex PdfStream = new(@"<<((?:(?!>>\s*stream|\bobj\b|endobj)[\s\S])*)>>\s*stream\r?\n");
    static readonly Regex PdfText = new(@"\((?:\\[\s\S]|[^\\)])*\)|<[0-9A-Fa-f\s]*>|\b(?:Tj|TJ|Td|TD|ET)\b|T\*|'");

    /// <summary>The text shown by Tj/TJ in the page streams (plain or Flate), one line per line move. pdf holds one char per byte.</summary>
    static string PdfToText(string pdf)
    {
        var sb = new StringBuilder();
        foreach (Match s in PdfStream.Matches(pdf))
        {
            var start = s.Index + s.Length;
            var end = pdf.IndexOf("endstream", start, StringComparison.Ordinal);
            if (end < 0) continue;
            var body = pdf[start..end];
            if (s.Groups[1].Value.Contains("/FlateDecode"))
                try
                {
                    using var z = new ZLibStream(new MemoryStream(Encoding.Latin1.GetBytes(body)), CompressionMode.Decompress);
                    var raw = new MemoryStream();
                    z.CopyTo(raw);
                    body = Encoding.Latin1.GetString(raw.ToArray());
                }
                catch (InvalidDataException) { continue; }
            var line = new StringBuilder();
            foreach (Match m in PdfText.Matches(body))
            {
                var v = m.Value;
                if (v[0] == '(') line.Append(Ansi.GetString(Encoding.Latin1.GetBytes(Regex.Replace(v[1..^1], @"\\([nrt()\\])", x => x.Groups[1].Value switch { "n" => "\n", "r" => "", "t" => "\t", var o => o }))));
                else if (v[0] == '<') line.Append(Ansi.GetString(Convert.FromHexString(Regex.Replace(v[1..^1], @"\s", "").PadRight(2, '0'))));
                else if (v is "Tj" or "TJ") continue;
                else if (line.Length > 0) { sb.Append(line).Append('\n'); line.Clear(); }
            }
            sb.Append(line);
        }
        return sb.ToString().TrimEnd('\n');
    }

    #endregion
}
