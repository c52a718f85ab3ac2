// Stand-in for the vendor's backend (see Program.cs): speech as tone WAVs, text recognition through the
// tesseract program, and the model zips packed from the folders under packs/.
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Backend;

/// <summary>
/// The stand-in's "voice": one tone per character, frequency 200 Hz + 6 Hz * code point (code points up to
/// U+04FF: Latin, Greek, Cyrillic; others become '?'), 80 ms at rate=100% plus 20 ms of silence, both scaled
/// by 100/rate. Speech recognition reads such WAVs back; any other audio is not recognised.
/// </summary>
public static class Speech
{
    const int SampleRate = 22050, BaseHz = 200, StepHz = 6;

    public static byte[] Synthesize(string text, int ratePercent)
    {
        ratePercent = Math.Clamp(ratePercent <= 0 ? 100 : ratePercent, 10, 400);
        int tone = SampleRate * 80 / 1000 * 100 / ratePercent, gap = SampleRate * 20 / 1000 * 100 / ratePercent;
        var pcm = new MemoryStream();
        var w = new BinaryWriter(pcm);
        foreach (var c in text)
        {
            var hz = BaseHz + StepHz * (c <= '\u04ff' ? c : '?');
            for (var i = 0; i < tone; i++) w.Write((short)(12000 * Math.Sin(2 * Math.PI * hz * i / SampleRate)));
            for (var i = 0; i < gap; i++) w.Write((short)0);
        }
        var wav = new MemoryStream();
        var h = new BinaryWriter(wav);
        h.Write("RIFF"u8); h.Write((int)(36 + pcm.Length)); h.Write("WAVEfmt "u8); h.Write(16); h.Write((short)1); h.Write((short)1);
        h.Write(SampleRate); h.Write(SampleRate * 2); h.Write((short)2); h.Write((short)16); h.Write("data"u8); h.Write((int)pcm.Length);
        h.Write(pcm.ToArray());
        return wav.ToArray();
    }

    /// <summary>The text of a WAV made by Synthesize (16-bit PCM, any rate, first channel); null for other audio.</summary>
    public static string Recognize(byte[] wav)
    {
        int pos = 12, channels = 0, rate = 0, bits = 0, len;
        short[] s = null;
        if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8)) return null;
        for (; pos + 8 <= wav.Length && (len = Math.Min(BitConverter.ToInt32(wav, pos + 4), wav.Length - pos - 8)) >= 0; pos += 8 + len + (len & 1))
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
            if (id == "fmt " && len >= 16) (channels, rate, bits) = (BitConverter.ToInt16(wav, pos + 10), BitConverter.ToInt32(wav, pos + 12), BitConverter.ToInt16(wav, pos + 22));
            if (id == "data" && bits == 16 && channels > 0)
                s = Enumerable.Range(0, len / 2 / channels).Select(i => BitConverter.ToInt16(wav, pos + 8 + i * 2 * channels)).ToArray();
        }
        if (s == null) return null;
        // Tones are the runs of samples between silences of 2 ms or more.
        var text = new System.Text.StringBuilder();
        int start = -1, last = 0, quiet = 0, minGap = Math.Max(2, rate / 500);
        for (var i = 0; i <= s.Length; i++)
        {
            if (i < s.Length && Math.Abs((int)s[i]) >= 64) { if (start < 0) start = i; last = i; quiet = 0; continue; }
            if (start < 0 || (++quiet < minGap && i < s.Length)) continue;
            // Frequency from the first and last zero crossing, each placed between its two samples.
            var crossings = Enumerable.Range(start, last - start).Where(k => s[k] <= 0 && s[k + 1] > 0 || s[k] >= 0 && s[k + 1] < 0)
                .Select(k => k + (double)s[k] / (s[k] - s[k + 1])).ToList();
            if (crossings.Count < 3) return null;
            // A tone crosses zero at even steps; noise and speech do not.
            var half = (crossings[^1] - crossings[0]) / (crossings.Count - 1);
            if (crossings.Select((t, k) => Math.Abs(t - crossings[0] - k * half)).Max() > 0.5) return null;
            var hz = rate / (2 * half);
            var code = (int)Math.Round((hz - BaseHz) / StepHz);
            if (code < 0 || Math.Abs(hz - BaseHz - code * StepHz) > StepHz / 3.0) return null;
            text.Append((char)code);
            start = -1;
        }
        return text.Length > 0 ? text.ToString() : null;
    }
}

public static class Ocr
{
    public static string TessdataDir = Directory.Exists("/usr/share/tesseract-ocr") ? Directory.GetDirectories("/usr/share/tesseract-ocr").Select(d => Path.Combine(d, "tessdata")).FirstOrDefault(Directory.Exists) : null;

    public static bool Has(Lang l) => TessdataDir != null && File.Exists(Path.Combine(TessdataDir, l.Iso3 + ".traineddata"));

    public record Line(string Text, int Left, int Top, int Width, int Height);

    /// <summary>Runs "tesseract FILE stdout -l LANGS tsv": the page size and its text lines with their boxes.</summary>
    public static async Task<(int Width, int Height, List<Line> Lines)> Recognize(string file, string langs)
    {
        var psi = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { file, "stdout", "-l", langs, "tsv" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var tsv = await p.StandardOutput.ReadToEndAsync();
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + err.Trim());
        int width = 0, height = 0;
        var lines = new Dictionary<string, (int[] box, List<string> words)>();
        // Columns: level page block par line word left top width height conf text.
        foreach (var c in tsv.Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t')).Where(c => c.Length >= 12))
        {
            var n = c[..10].Select(int.Parse).ToArray();
            var key = $"{n[2]}.{n[3]}.{n[4]}";
            if (n[0] == 1) (width, height) = (n[8], n[9]);
            if (n[0] == 4) lines[key] = (n[6..10], []);
            if (n[0] == 5 && c[11].Trim().Length > 0 && lines.TryGetValue(key, out var line)) line.words.Add(c[11].Trim());
        }
        return (width, height, lines.Values.Where(l => l.words.Count > 0).Select(l => new Line(string.Join(" ", l.words), l.box[0], l.box[1], l.box[2], l.box[3])).ToList());
    }
}

/// <summary>
/// The offline packs: every folder packs/&lt;top&gt;/.../&lt;xx&gt; (xx a two-letter language code) is one pack, served as
/// "&lt;top&gt;/.../&lt;xx&gt;.zip" and packed on first request. Each language with a system tesseract model gets
/// "tesseract/&lt;xx&gt;.zip" holding it as &lt;xx&gt;.traineddata.
/// </summary>
public static class Packs
{
    public static string PacksDir, ZipDir;
    static readonly Lock Gate = new();
    static readonly Dictionary<string, string> Types = new() { ["opennmt"] = "opennmt-desktop", ["language_pack_2"] = "opennmt-desktop", ["wordNet_pack"] = "Dictionary-desktop", ["tesseract"] = "ocr-desktop" };

    public record Pack(string Path, string Type, string Lang, (string File, string Entry)[] Files);

    public static List<Pack> List()
    {
        var packs = new List<Pack>();
        foreach (var top in Directory.Exists(PacksDir) ? Directory.GetDirectories(PacksDir).Order().ToArray() : [])
            if (Types.TryGetValue(Path.GetFileName(top), out var type))
                foreach (var dir in Directory.GetDirectories(top, "*", SearchOption.AllDirectories).Order().Where(d => Regex.IsMatch(Path.GetFileName(d), "^[a-z]{2}$")))
                    packs.Add(new(Path.GetRelativePath(PacksDir, dir).Replace('\\', '/'), type, Path.GetFileName(dir),
                        Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order().Select(f => (f, Path.GetRelativePath(dir, f).Replace('\\', '/'))).ToArray()));
        foreach (var l in Texts.Langs.Where(l => Ocr.Has(l) && packs.All(p => p.Path != "tesseract/" + l.Code)))
            packs.Add(new("tesseract/" + l.Code, Types["tesseract"], l.Code, [(Path.Combine(Ocr.TessdataDir, l.Iso3 + ".traineddata"), l.Code + ".traineddata")]));
        return packs;
    }

    /// <summary>The zip of a pack, packed again when a file of the pack is newer than it.</summary>
    public static string Zip(Pack pack)
    {
        var zip = Path.Combine(ZipDir, pack.Path + ".zip");
        lock (Gate)
        {
            if (!File.Exists(zip) || pack.Files.Any(f => File.GetLastWriteTimeUtc(f.File) > File.GetLastWriteTimeUtc(zip)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
                using var archive = ZipFile.Open(zip + ".part", ZipArchiveMode.Create);
                foreach (var (file, entry) in pack.Files) archive.CreateEntryFromFile(file, entry);
                archive.Dispose();
                File.Move(zip + ".part", zip, true);
            }
        }
        return zip;
    }
}
