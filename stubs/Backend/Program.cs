// Stand-in for the vendor's backend (api.backend.example), accounts server (accounts.example) and the
// Piwik and Amplitude analytics servers, which can't be had here; written from the client's calls
// (CylaniaTranslationService, TranslateDocumentClient, the analytics services). Every answer is computed
// from the request and from the small data files under Data/; model zips are packed from packs/.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5180
// Options (command line "--Name value" or environment): BackendDataDir (users, zips, results; default a
// temp folder), BackendPacksDir (default packs/ beside this file).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Backend;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5180");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var home = typeof(Api).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProjectDir").Value;
var dataDir = Path.Combine(home, "Data");
var root = Directory.CreateDirectory(app.Configuration["BackendDataDir"] ?? Path.Combine(Path.GetTempPath(), "evnelor-backend")).FullName;
var staticDir = Directory.CreateDirectory(Path.Combine(root, "static")).FullName;
var docsDir = Directory.CreateDirectory(Path.Combine(root, "documents")).FullName;
Packs.PacksDir = app.Configuration["BackendPacksDir"] ?? Path.Combine(home, "packs");
Packs.ZipDir = Path.Combine(root, "zips");
Texts.Load(dataDir);
_ = Task.Run(() => Packs.List().ForEach(p => Packs.Zip(p)));
var english = Texts.Find("en");
var pages = new ConcurrentDictionary<string, string>();
var fetcher = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };

IResult Ok(object result) => Results.Json(new { err = (string)null, result });
IResult Err(string message) => Results.Json(new { err = message, result = (object)null });
IResult Unsupported(string code) => Err($"The language '{code}' is not supported");
Lang Source(string code, string text) => Texts.IsAuto(code) ? Texts.Detect(text) ?? english : Texts.Find(code);
JsonNode Data(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, name)));
string Language(IFormCollection f) => f["language"].ToString() is { Length: > 0 } l ? l : "en";

#region api.backend.example

app.MapGet("/v2/api/v3/getActualTime", () => Ok(new { time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));

// all=true&code=de_AT gives the names in that language.
app.MapGet("/v2/api/v3/getLanguages", (string code) =>
{
    var ui = Texts.Find(code)?.Code ?? "en";
    return Ok(Texts.Langs.Select(l => new
    {
        full_Code = l.Full_Code, code_Alpha_1 = l.Code, englishName = l.Names.GetValueOrDefault(ui) ?? l.Names["en"], codeName = l.Names[l.Code], flagPath = "flags/" + l.Code,
        modes = l.Modes.Select(m => new { name = m, value = true }).Append(new { name = "Image recognition", value = Ocr.Has(l) })
    }));
});

app.MapPost("/v2/api/v3/languageModels", () =>
{
    var id = 0;
    return Ok(Packs.List().Select(p => new
    {
        id = ++id, lang = p.Lang, full_Code = Texts.Find(p.Lang)?.Full_Code ?? p.Lang, local_Name = Texts.Find(p.Lang)?.Names[p.Lang] ?? p.Lang, type = p.Type, version = "1.0",
        model = new { url = p.Path + ".zip", size = p.Files.Sum(f => new FileInfo(f.File).Length).ToString(), compressedSize = new FileInfo(Packs.Zip(p)).Length.ToString() },
        update = (object)null
    }).ToList());
});

// A form with one "text", or (TranslateArray) a JSON body whose "text" is an array.
app.MapPost("/v2/api/v3/translate", async (HttpRequest r) =>
{
    string[] texts;
    string from, to;
    if (r.HasFormContentType)
    {
        var f = await r.ReadFormAsync();
        (texts, from, to) = (new[] { f["text"].ToString() }, f["from"], f["to"]);
    }
    else
    {
        var body = await JsonNode.ParseAsync(r.Body);
        (texts, from, to) = (body?["text"]?.AsArray().Select(t => (string)t).ToArray() ?? [], (string)body?["from"], (string)body?["to"]);
    }
    var target = Texts.Find(to);
    var source = Source(from, string.Join("\n", texts));
    if (target == null || source == null) return Unsupported(target == null ? to : from);
    var result = texts.Select(t => Texts.Translate(t, source.Code, target.Code)).ToArray();
    return Results.Json(new
    {
        err = (string)null, result = r.HasFormContentType ? (object)result[0] : result, from = Texts.Reply(source, to),
        translator = "Stand-in glossary", translatorLink = (string)null, cacheUse = 0, targetTransliteration = (object)null
    });
});

app.MapPost("/v2/api/v3/getLexicalMeaning", async (HttpRequest r) =>
{
    var f = await Api.Form(r);
    var word = f["word"].ToString().Trim();
    var from = Source(f["from"], word);
    return from == null || Texts.Find(f["to"]) == null ? Unsupported(from == null ? f["from"] : f["to"]) : Ok(Texts.Meaning(word, from.Code));
});

app.MapGet("/v2/api/v3/wordDictionary", (string text, string lang) =>
    Texts.Find(lang) is { } l ? Ok(Texts.WordsStartingWith(text ?? "", l.Code)) : Unsupported(lang));

app.MapGet("/v2/api/v3/getSentencesByWord", (string word, string from, string to) =>
{
    var source = Source(from, word);
    return source == null || Texts.Find(to) == null ? Unsupported(source == null ? from : to) : Ok(Texts.SentencesWith(word ?? "", source.Code, Texts.Find(to).Code));
});

// The picture's text lines (tesseract), translated and drawn over the picture in an SVG kept under /v2/static/.
app.MapPost("/v2/api/v3/parseImage", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    var to = Texts.Find(f["to"]);
    var from = Texts.IsAuto(f["from"]) ? null : Texts.Find(f["from"]);
    if (to == null || (from == null && !Texts.IsAuto(f["from"]))) return Unsupported(to == null ? f["to"] : f["from"]);
    var langs = from != null && Ocr.Has(from) ? from.Iso3 : string.Join("+", Texts.Langs.Where(Ocr.Has).Select(l => l.Iso3));
    if (f.Files["file"] is not { Length: > 0 } || langs.Length == 0) return Err("Text recognition is not available");
    var image = await Api.Bytes(f.Files["file"]);
    var tmp = Path.GetTempFileName();
    (int Width, int Height, List<Ocr.Line> Lines) page;
    try
    {
        await File.WriteAllBytesAsync(tmp, image);
        page = await Ocr.Recognize(tmp, langs);
    }
    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return Err("Text recognition failed: " + e.Message); }
    finally { File.Delete(tmp); }
    from ??= Texts.Detect(string.Join("\n", page.Lines.Select(l => l.Text))) ?? english;
    var translated = page.Lines.Select(l => Texts.Translate(l.Text, from.Code, to.Code)).ToArray();
    XNamespace svg = "http://www.w3.org/2000/svg", xlink = "http://www.w3.org/1999/xlink";
    var mime = image[0] == 0x89 ? "image/png" : image[0] == 'B' ? "image/bmp" : image[0] == 'G' ? "image/gif" : "image/jpeg";
    var doc = new XElement(svg + "svg", new XAttribute(XNamespace.Xmlns + "xlink", xlink), new XAttribute("width", page.Width), new XAttribute("height", page.Height),
        new XElement(svg + "image", new XAttribute("width", page.Width), new XAttribute("height", page.Height), new XAttribute(xlink + "href", $"data:{mime};base64,{Convert.ToBase64String(image)}")),
        page.Lines.Zip(translated).SelectMany(p => new[]
        {
            new XElement(svg + "rect", new XAttribute("x", p.First.Left), new XAttribute("y", p.First.Top), new XAttribute("width", p.First.Width), new XAttribute("height", p.First.Height), new XAttribute("fill", "rgb(255,255,255)")),
            new XElement(svg + "text", new XAttribute("x", p.First.Left), new XAttribute("y", p.First.Top + p.First.Height), new XAttribute("font-size", p.First.Height + "px"), new XAttribute("fill", "rgb(0,0,0)"), p.Second)
        }));
    var name = $"images/{Guid.NewGuid():N}.svg";
    Directory.CreateDirectory(Path.Combine(staticDir, "images"));
    await File.WriteAllTextAsync(Path.Combine(staticDir, name), doc.ToString());
    return Results.Json(new
    {
        err = (string)null, result = name, from = Texts.Reply(from, f["to"]), sourceData = page.Lines.Select(l => l.Text), translatedText = translated,
        sourceText = string.Join("\n", page.Lines.Select(l => l.Text)), resultText = string.Join("\n", translated)
    });
});

app.MapPost("/v2/api/v3/speechToText", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    if (Texts.Find(f["lang"]) is not { } lang || !lang.Modes.Contains("Speech recognition")) return Unsupported(f["lang"]);
    var text = f.Files["file"] == null ? null : Speech.Recognize(await Api.Bytes(f.Files["file"]));
    return text == null ? Err("No speech was recognised") : Ok(text);
});

// rate=<n>% is the speed in percent; the WAV grows with the text and shrinks with the rate.
app.MapGet("/v2/api/v3/textToSpeech", (string lang, string text, string rate) =>
{
    if (Texts.Find(lang) is not { } l || !l.Modes.Contains("Speech synthesis")) return Unsupported(lang);
    if (string.IsNullOrEmpty(text)) return Err("No text");
    int.TryParse(System.Text.RegularExpressions.Regex.Match(rate ?? "", @"-?\d+").Value, out var speed);
    return Results.File(Speech.Synthesize(text, speed), "audio/wav");
});

app.MapPost("/v2/api/v3/sendUnknownWords", async (HttpRequest r) =>
{
    var f = await Api.Form(r);
    foreach (var item in JsonNode.Parse(f["data"].ToString() is { Length: > 0 } d ? d : "[]")!.AsArray()) Received.Record("unknownWords", item!.DeepClone());
    return Ok("ok");
});

app.MapPost("/v2/api/v3/feedBackDictionary", async (HttpRequest r) =>
{
    Received.Record("feedback", Api.Fields(await Api.Form(r)));
    return Ok("ok");
});

app.MapPost("/v2/api/v3/getWindowsOneStoreToken", async (HttpRequest r) =>
{
    Received.Record("store", Api.Fields(await Api.Form(r)));
    return Results.Json(new { err = "The store stand-in sells nothing", result = "" });
});

// Only pages on this machine (127.0.0.1 or localhost) are fetched.
app.MapPost("/translateWebpageAPI", async (HttpRequest r) =>
{
    var f = await Api.Form(r);
    if (!Uri.TryCreate(f["url"], UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https") || url.Host is not ("127.0.0.1" or "localhost"))
        return Err("Only pages on 127.0.0.1 or localhost can be translated here");
    if (Texts.Find(f["to"]) is not { } to) return Unsupported(f["to"]);
    string html;
    try { html = await fetcher.GetStringAsync(url); }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return Err($"The page could not be read: {e.Message}"); }
    if (Source(f["from"], Texts.Read(Encoding.UTF8.GetBytes(html), "html")) is not { } from) return Unsupported(f["from"]);
    var budget = new Budget(int.TryParse(f["character_limit"], out var limit) && limit > 0 ? limit : int.MaxValue);
    var id = Guid.NewGuid().ToString("N");
    pages[id] = Texts.TranslateMarkup(html, t => Texts.Translate(t, from.Code, to.Code, budget));
    return Ok($"{r.Scheme}://{r.Host}/translatedPages/{id}");
});
app.MapGet("/translatedPages/{id}", (string id) => pages.TryGetValue(id, out var html) ? Results.Content(html, "text/html; charset=utf-8") : Results.NotFound());

// Multipart "file" (document.<ext>) and "to" (e.g. "rtf" or ".docx"); answers the converted bytes.
app.MapPost("/convertDocument", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    try
    {
        var file = f.Files["file"] ?? throw new InvalidDataException("No file was sent");
        return Results.File(Texts.Write(Texts.Read(await Api.Bytes(file), Path.GetExtension(file.FileName)), f["to"]), "application/octet-stream");
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
        return Results.Json(new { err = e.Message }, statusCode: 400);
    }
});

// One DocRequest frame in; "converting", "translating" (percent) and then "finalResponse" ("UUID/FILENAME") or "error" out.
app.UseWebSockets();
app.Map("/translateDocument", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    Task Send(string type, object result) => ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type, result }), WebSocketMessageType.Text, true, c.RequestAborted);
    try
    {
        var message = new MemoryStream();
        var buffer = new byte[65536];
        WebSocketReceiveResult received;
        do message.Write(buffer, 0, (received = await ws.ReceiveAsync(buffer, c.RequestAborted)).Count);
        while (!received.EndOfMessage && received.MessageType != WebSocketMessageType.Close);
        var req = JsonNode.Parse(message.ToArray()) ?? throw new InvalidDataException("Empty request");
        var ext = ((string)req["extension"] ?? "").Trim('.').ToLowerInvariant();
        var to = Texts.Find((string)req["to"]) ?? throw new NotSupportedException($"The language '{req["to"]}' is not supported");
        await Send("converting", null);
        var data = Convert.FromBase64String((string)req["image"] ?? "");
        var from = Source((string)req["from"], Texts.Read(data, ext)) ?? throw new NotSupportedException($"The language '{req["from"]}' is not supported");
        await Send("translating", 0);
        var limit = (int?)req["translateLimit"] ?? 0;
        var budget = new Budget(limit > 0 ? limit : int.MaxValue);
        var translated = Texts.TranslateDocument(data, ext, t => Texts.Translate(t, from.Code, to.Code, budget));
        await Send("translating", 100);
        var id = Guid.NewGuid().ToString("N");
        await File.WriteAllBytesAsync(Path.Combine(docsDir, $"{id}_{to.Code}.{ext}"), translated);
        await Send("finalResponse", $"{id}/{id}_{to.Code}.{ext}");
    }
    catch (Exception e) when (e is not OperationCanceledException and not WebSocketException)
    {
        await Send("error", e.Message);
    }
    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    return Results.Empty;
});
// The client asks for the part after the first '/' only, so the file name alone finds the document.
app.MapGet("/parseDocumentStatic/{**path}", (string path) =>
    File.Exists(Path.Combine(docsDir, Path.GetFileName(path))) ? Results.File(Path.Combine(docsDir, Path.GetFileName(path)), "application/octet-stream", Path.GetFileName(path)) : Results.NotFound());

app.MapPost("/api/app/config", () => Results.Json(new { err = (string)null, config = Data("config.json") }));
app.MapPost("/api/versionUpdate/getVersionUpdateForApp", async (HttpRequest r) =>
{
    var version = Data("version.json");
    var texts = version["texts"]![Language(await Api.Form(r))] ?? version["texts"]!["en"]!;
    return Results.Json(new { err = (string)null, versionUpdateData = new { version = (string)version["version"], description = (string)texts["description"], message = (string)texts["message"] } });
});
app.MapPost("/api/news/getNewsForApp", async (HttpRequest r) =>
{
    var lang = Language(await Api.Form(r));
    var news = Data("news.json")!.AsArray();
    if (news.All(n => (string)n!["language"] != lang)) lang = "en";
    return Results.Json(new { err = (string)null, newsData = news.Where(n => (string)n!["language"] == lang).Select(n => new { id = (int)n!["id"], title = (string)n["title"], description = (string)n["description"] }) });
});
app.MapPost("/api/crossPromotionTable/config", () => Ok(Data("crosspromo.json")));

// Model zips (with Range support) and the pictures made by parseImage.
app.MapGet("/v2/static/{**path}", (string path) =>
{
    if (path.EndsWith(".zip"))
        return Packs.List().FirstOrDefault(p => p.Path + ".zip" == path) is { } pack ? Results.File(Packs.Zip(pack), "application/zip", enableRangeProcessing: true) : Results.NotFound();
    var file = Path.GetFullPath(Path.Combine(staticDir, path));
    return file.StartsWith(staticDir + Path.DirectorySeparatorChar) && File.Exists(file)
        ? Results.File(file, path.EndsWith(".svg") ? "image/svg+xml" : "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
});

#endregion

app.MapAccounts(root);

#region Analytics and inspection

// Piwik: each tracking request's fields (query, form, or a bulk {"requests":["?idsite=…",…]} body),
// with the User-Agent and Accept-Language headers as "ua" and "lang" unless the request sets those.
app.MapMethods("/piwik.php", ["GET", "POST"], async (HttpRequest r) =>
{
    var queries = new List<string> { r.QueryString.Value ?? "" };
    if (r.HasJsonContentType())
        queries.AddRange((await JsonNode.ParseAsync(r.Body))?["requests"]?.AsArray().Select(q => (string)q) ?? []);
    var form = await Api.Form(r);
    foreach (var q in queries.Where(q => q.Length > 1 || form.Count > 0))
    {
        var fields = Api.Fields(Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(q).Concat(form));
        fields.TryAdd("ua", r.Headers.UserAgent.ToString());
        fields.TryAdd("lang", r.Headers.AcceptLanguage.ToString());
        Received.Record("piwik", fields);
    }
    // Matomo's tracker answers a tracking request with a transparent GIF, or with 204 when the
    // request sets send_image=0; this stub always answers an empty 200.
    return Results.Ok();
});

// Amplitude: form or multipart fields api_key + event / identification (JSON), or a JSON body.
foreach (var endpoint in new[] { "/httpapi", "/identify" })
    app.MapPost(endpoint, async (HttpRequest r) =>
    {
        var record = r.HasJsonContentType() ? await JsonNode.ParseAsync(r.Body) as JsonObject ?? new JsonObject() : Api.Fields(await Api.Form(r));
        record["endpoint"] = endpoint;
        Received.Record("amplitude", record);
        return Results.Text("success");
    });

// For tests: what the stand-in was sent, by kind (piwik, amplitude, unknownWords, feedback, serialCheck, passwordForgot).
app.MapGet("/stand-in/received", () => Received.Kinds.ToDictionary(k => k.Key, k => k.Value.Count));
app.MapGet("/stand-in/received/{kind}", (string kind) => Received.Kinds.TryGetValue(kind, out var q) ? q.ToArray() : []);
app.MapDelete("/stand-in/received/{kind?}", (string kind) =>
{
    if (kind == null) Received.Kinds.Clear();
    else Received.Kinds.TryRemove(kind, out _);
    return Results.Ok();
});

#endregion

app.Run();

namespace Backend
{
    public static class Api
    {
        public static async Task<IFormCollection> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;

        public static async Task<byte[]> Bytes(IFormFile file)
        {
            var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return ms.ToArray();
        }

        /// <summary>The fields as a JSON object; values that are JSON objects or arrays are kept as JSON.</summary>
        public static JsonObject Fields(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> fields)
        {
            var o = new JsonObject();
            foreach (var (key, value) in fields)
            {
                var s = value.ToString();
                try { o[key] = s.TrimStart() is ['{' or '[', ..] ? JsonNode.Parse(s) : s; }
                catch (JsonException) { o[key] = s; }
            }
            return o;
        }
    }

    public static class Received
    {
        public static readonly ConcurrentDictionary<string, ConcurrentQueue<JsonNode>> Kinds = new(StringComparer.OrdinalIgnoreCase);

        public static void Record(string kind, object item) => Kinds.GetOrAdd(kind, _ => new()).Enqueue(item as JsonNode ?? JsonSerializer.SerializeToNode(item, JsonSerializerOptions.Web));
    }
}
