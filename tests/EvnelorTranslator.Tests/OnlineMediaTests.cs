/*
 * Runs speech, image, document and web-page jobs of the online translation service from GSP
 * against the server that ServiceFixture runs, and checks the formats and texts that come back.
 * The files the tests create go to the temp folder under GUID names and are deleted before the
 * test ends. The web-page test serves its own page from an HttpListener on a port taken from
 * OnlineTextTests.FreePort. Document jobs return a result that can be successful, canceled or
 * failed, and the tests reach each of these outcomes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evnelor.Translator.Common;
using Xunit;

namespace Evnelor.Translator.Tests
{
    /// <summary>
    /// Issue 4: speech, image, document and web page jobs of CylaniaTranslationService through the
    /// stand-in server.
    /// </summary>
    [Collection("services")]
    public class OnlineMediaTests
    {
        private static IOnlineTranslationService Online => GSP.Get<IOnlineTranslationService>();

        /// <summary>
        /// A uniquely named temp file holding the text; the caller deletes it.
        /// </summary>
        private static string TempFile(string extension, string text)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SpeechFromTextIsAWavThatGrowsWithTheTextAndShrinksWithTheSpeed()
        {
            var hello = Online.GetSpeechFromText("Hello", "en", 100);
            var helloWorld = Online.GetSpeechFromText("Hello world", "en", 100);
            var fast = Online.GetSpeechFromText("Hello", "en", 200);

            // A WAV file starts with the ASCII bytes "RIFF".
            Assert.Equal("RIFF", Encoding.ASCII.GetString(hello, 0, 4));
            // 100 bytes of slack cover the fixed header. Going from 5 to 11 characters must
            // roughly double the length, and doubling the speed from 100 to 200 must roughly halve
            // it.
            Assert.True(helloWorld.Length > 2 * hello.Length - 100 && fast.Length < hello.Length / 2 + 100);
            // Empty text and an unknown language both give null rather than throwing.
            Assert.Null(Online.GetSpeechFromText("", "en", 100));
            Assert.Null(Online.GetSpeechFromText("Hello", "xx", 100));
        }

        [Fact]
        public void TextFromSpeechIsWhatTheServerHeard()
        {
            // German speech made by the server is heard back as the same text, while 1000 zero
            // bytes give null.
            Assert.Equal("Hallo Welt", Online.GetTextFromSpeech(Online.GetSpeechFromText("Hallo Welt", "de", 150), "de"));
            Assert.Null(Online.GetTextFromSpeech(new byte[1000], "de"));
        }

        [Fact]
        public void TranslateImageGivesAPngAndTheTextsOfThePicture()
        {
            var picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(700, 160))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 48))
            {
                graphics.Clear(Color.White);
                graphics.DrawString("Hello world", font, Brushes.Black, 30, 30);
                bitmap.Save(picture, ImageFormat.Png);
            }

            // The call returns the finished image result directly.
            var image = Online.TranslateImage(picture, "en", "de");

            Assert.Equal("Hello world", image.SourceText);
            Assert.Equal("Hallo Welt", image.ResultText);
            using (var png = Image.FromFile(image.FilePath))
            {
                // The result is a PNG of the same size as the input.
                Assert.Equal(ImageFormat.Png, png.RawFormat);
                Assert.Equal(new Size(700, 160), png.Size);
            }
            File.Delete(picture);
        }

        [Fact]
        public async Task ConvertDocumentOpensAFileAsRtfAndSavesTheRtfAsDocx()
        {
            var path = TempFile(".txt", "Hello world");

            // The target format is accepted with or without a leading dot, as this call and the
            // .docx call show.
            var result = await Online.ConvertDocument(path, "rtf", CancellationToken.None);

            Assert.True(result.IsSuccessful, result.ErrorMessage);
            // Value holds the converted bytes, and RTF begins with {\rtf1.
            Assert.StartsWith(@"{\rtf1", Encoding.ASCII.GetString(result.Value));
            Assert.Contains("Hello world", Encoding.ASCII.GetString(result.Value));
            File.Delete(path);

            // Saving sends the editor's RTF under the program's own ".rtflngv" name.
            path = Path.ChangeExtension(path, ".rtflngv");
            File.WriteAllBytes(path, result.Value);
            var docx = await Online.ConvertDocument(path, ".docx", CancellationToken.None);

            Assert.True(docx.IsSuccessful, docx.ErrorMessage);
            // A .docx file is a zip archive, and its text sits in word/document.xml as a run.
            using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(docx.Value)))
            using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open()))
            {
                Assert.Contains(">Hello world<", reader.ReadToEnd());
            }
            File.Delete(path);
        }

        [Fact]
        public async Task TranslateDocumentReportsItsStagesAndGivesTheTranslatedFile()
        {
            var path = TempFile(".txt", "Hello world\nGood night");
            // A concurrent queue, because the stage callback may run on pool threads.
            var stages = new System.Collections.Concurrent.ConcurrentQueue<string>();

            var result = await Online.TranslateDocument(path, "en", "de", 0, (stage, percent) => stages.Enqueue(stage), CancellationToken.None);

            Assert.True(result.IsSuccessful, result.ErrorMessage);
            // Value is the path of the translated file.
            Assert.Equal("Hallo Welt\nGut Nacht", File.ReadAllText(result.Value));
            // Download progress is posted to the thread pool here (the program's UI thread keeps it
            // in order), so it may arrive after the end (null) is reported.
            SpinWait.SpinUntil(() => stages.Contains("downloading"), 5000);
            // The first two distinct stages must come in this order. The full set, including the
            // null end report, is then compared without regard to order.
            Assert.Equal(new[] { "converting", "translating" }, stages.Distinct().Take(2));
            Assert.Equal(new[] { "converting", "translating", "downloading", null }.OrderBy(x => x), stages.Distinct().OrderBy(x => x));
            File.Delete(path);
            File.Delete(result.Value);
        }

        [Fact]
        public async Task DocumentJobsAreCanceledAndAMissingFileFails()
        {
            var path = TempFile(".txt", "Hello world");
            var cancel = new CancellationTokenSource();

            // A token that is already cancelled makes the conversion report IsCanceled.
            var converted = await Online.ConvertDocument(path, "rtf", new CancellationToken(true));
            // Canceled as the user does, once the server reports its first stage.
            var translated = await Online.TranslateDocument(path, "en", "de", 0, (stage, percent) => cancel.Cancel(), cancel.Token);

            Assert.True(converted.IsCanceled, converted.ErrorMessage);
            Assert.True(translated.IsCanceled, translated.ErrorMessage);
            // A missing file is a failure, neither a success nor a cancellation.
            var missing = await Online.ConvertDocument(path + ".missing", "rtf", CancellationToken.None);
            Assert.False(missing.IsSuccessful || missing.IsCanceled);
            File.Delete(path);
        }

        [Fact]
        public async Task TranslateWebPageGivesTheAddressOfTheTranslatedPage()
        {
            var url = $"http://127.0.0.1:{OnlineTextTests.FreePort()}/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Serves one request, the service's fetch of the page, then closes the response.
                var serve = listener.GetContextAsync().ContinueWith(t =>
                {
                    var page = Encoding.UTF8.GetBytes("<html><body><p>Good morning, my friend.</p></body></html>");
                    t.Result.Response.ContentType = "text/html; charset=utf-8";
                    t.Result.Response.OutputStream.Write(page, 0, page.Length);
                    t.Result.Response.Close();
                });

                var response = await Online.TranslateWebPage(url, "en", "de", 1000);

                // Awaiting the serve task makes any error from writing the page show up here.
                await serve;
                Assert.Null(response.Err);
                // response.Result is the address of the translated page, downloaded here as UTF-8.
                Assert.Contains("<p>Gut Morgen, mein Freund.</p>", new WebClient { Encoding = Encoding.UTF8 }.DownloadString(response.Result));
            }
        }
    }
}
