/*
 * Installs offline packs through IModelDownloader from the server that ServiceFixture runs, then
 * checks offline translation, the WordNet dictionary and OCR against what was installed. Pack
 * builds a DownloadItem from the server's languageModels answer, and Download runs one transfer to
 * its completed event under an inline synchronization context. Install combines the two and
 * records the item in _installed. xUnit calls Dispose after each test; it deletes those packs and
 * removes their language pairs from both the in-memory list and languagePairs.xml, so the next
 * install registers its pairs afresh. Tests in the "services" collection run one at a time and
 * share the services from GSP.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Xunit;

namespace Evnelor.Translator.Tests
{
    /// <summary>
    /// Offline packs: download and install through the stand-in server, offline translation, dictionary and
    /// OCR through the stand-ins of the native engines. Each test deletes the packs it installed, as the
    /// settings screen does.
    /// </summary>
    [Collection("services")]
    public class OfflineTests : IDisposable
    {
        private static IModelDownloader Downloader => GSP.Get<IModelDownloader>();

        private static IOfflineTranslationService Offline => GSP.Get<IOfflineTranslationService>();

        private static string ModelsFolder => GSP.Get<ISettingsService>().GetModelsFolder();

        /// <summary>
        /// Packs installed by the current test. xUnit creates a new instance for each test, so this
        /// list holds only this test's packs.
        /// </summary>
        private readonly List<DownloadItem> _installed = new List<DownloadItem>();

        /// <summary>
        /// The item the WPF takes from Language.DownloadItems: built as GetLanguagesResponse.ConvertToLanguages
        /// builds it from the stand-in's languageModels answer.
        /// </summary>
        private static DownloadItem Pack(string serverPath)
        {
            using (var client = new WebClient())
            {
                // Asks for the opennmt-desktop catalogue, with version 2 posted as a form field.
                var answer = client.UploadValues(ServiceFixture.ServerUrl + "/v2/api/v3/languageModels?type=opennmt-desktop", new NameValueCollection { { "version", "2" } });
                // Single requires exactly one package with this URL in the catalogue; otherwise
                // the test fails here.
                var package = new JavaScriptSerializer().Deserialize<LanguageModelsResponse>(Encoding.UTF8.GetString(answer)).Result.Single(p => p.Model.Url == serverPath);
                // SimplifyDownloadTypeName reduces the catalogue's type to an enum name. An
                // unknown type fails the assert instead of falling back to a default.
                Assert.True(Enum.TryParse(package.Type.SimplifyDownloadTypeName(), out ModelType type));
                // Version and sizes arrive as strings. Size is later compared with the unpacked
                // file, and CompressedSize bounds the partial archive.
                return new DownloadItem
                {
                    Language = new Language { Code = package.Full_Code, TwoLetterCode = package.Lang },
                    Type = type,
                    Version = Version.Parse(package.Version),
                    Size = long.Parse(package.Model.Size),
                    CompressedSize = long.Parse(package.Model.CompressedSize),
                    ServerPath = package.Model.Url,
                };
            }
        }

        /// <summary>
        /// Runs a download to its DownloadModelCompleted. Progress events run on the download's thread, so a
        /// pause or cancel made in the first one lands before the next piece arrives.
        /// </summary>
        private static DownloadModelCompletedArgs Download(IDownloadItem item, Action<int> progress = null)
        {
            DownloadModelCompletedArgs completed = null;
            var done = new ManualResetEventSlim();
            // Both handlers filter on UserState because the downloader's events are shared, and
            // another item's completion must not release this wait.
            DownloadModelCompletedEventHandler onCompleted = (s, e) => { if (e.UserState == item) { completed = e; done.Set(); } };
            DownloadModelProgressChangedEventHandler onProgress = (s, e) => { if (e.UserState == item) progress?.Invoke(e.ProgressPercentage); };
            // The caller's context is saved so the finally block can put it back for the rest of
            // the test.
            var context = SynchronizationContext.Current;
            Downloader.DownloadModelCompleted += onCompleted;
            Downloader.DownloadProgressChanged += onProgress;
            try
            {
                // Set before DownloadItem, so if the downloader captures a context when it starts,
                // its posts run inline on the posting thread.
                SynchronizationContext.SetSynchronizationContext(new InlineContext());
                // DownloadItem must accept the item, or the wait below would only time out.
                Assert.True(Downloader.DownloadItem(item));
                // Waits up to 60 seconds. completed is assigned before done is set, so it is not
                // null here.
                Assert.True(done.Wait(60000), "no DownloadModelCompleted");
                return completed;
            }
            finally
            {
                // Restoring the context and unsubscribing leave the next Download with only its
                // own handlers attached.
                SynchronizationContext.SetSynchronizationContext(context);
                Downloader.DownloadModelCompleted -= onCompleted;
                Downloader.DownloadProgressChanged -= onProgress;
            }
        }

        private DownloadItem Install(string serverPath)
        {
            // Any download error fails the test, so only installs that succeeded are added for
            // cleanup.
            var item = Pack(serverPath);
            Assert.Null(Download(item).Error);
            _installed.Add(item);
            return item;
        }

        /// <summary>
        /// As the settings screen's delete button: the folder, then the installed list.
        /// </summary>
        private static void Delete(IDownloadItem item)
        {
            // The folder may already be gone, for example when a test deleted the pack itself, so
            // its absence is not an error.
            if (Directory.Exists(item.LocalPath))
            {
                Directory.Delete(item.LocalPath, true);
            }
            Downloader.DeleteInstalledItem(item);
        }

        /// <summary>
        /// Reads installed_models.json from disk each time, so assertions see what the downloader
        /// last saved.
        /// </summary>
        private static InstalledItem[] InstalledList() =>
            new JavaScriptSerializer().Deserialize<InstalledItem[]>(File.ReadAllText(Path.Combine(GSP.Get<ISettingsService>().GetCylaniaUserFolder(), "Resources", "installed_models.json")));

        /// <summary>
        /// Deletes the packs, and the language pairs they registered from the list and languagePairs.xml, so
        /// that each install registers its pairs afresh.
        /// </summary>
        public void Dispose()
        {
            // Deleting comes first. The pair cleanup below still matches paths against the
            // LocalPath each item held.
            _installed.ForEach(Delete);
            // A pair belongs to a pack when its model path plus export directory starts with the
            // pack's folder.
            Func<string, bool> inPack = path => _installed.Any(i => path.StartsWith(i.LocalPath));
            GSP.Get<ILanguagePairsService>().LanguagePairs.RemoveAll(p => inPack(p.ModelPath + p.ExportModelDir));
            var file = Path.Combine(GSP.Get<ISettingsService>().GetCylaniaUserFolder(), "languagePairs.xml");
            var pairs = XDocument.Load(file);
            // exportModelDir may be missing: ?. then yields null, which concatenation treats as an
            // empty string.
            pairs.Descendants("languagePair").Where(e => inPack(e.Attribute("model").Value + e.Attribute("exportModelDir")?.Value)).Remove();
            File.WriteAllText(file, pairs.ToString());
        }

        [Fact]
        public void APackDownloadsWithProgressStopsOnPauseAndCancelResumesWithRangeInstallsAndIsDeleted()
        {
            var item = Pack("tesseract/en.zip");
            // The partial archive lives in the temp folder under the server path. A leftover from
            // an earlier run is removed so the first download starts from zero.
            var zip = Path.Combine(GSP.Get<ISettingsService>().GetTempFolder(), item.ServerPath);
            if (File.Exists(zip))
            {
                File.Delete(zip);
            }

            // Cancelling in the first progress event ends the download as cancelled, not paused,
            // and removes the partial file.
            var cancelled = Download(item, p => Downloader.CancelDownload(item));
            Assert.True(cancelled.Cancelled && !cancelled.IsPaused);
            Assert.False(File.Exists(zip));

            // Pausing keeps a partial archive, larger than zero and smaller than the full
            // compressed size.
            var paused = Download(item, p => Downloader.PauseDownload(item));
            Assert.True(paused.Cancelled && paused.IsPaused);
            Assert.InRange(new FileInfo(zip).Length, 1, item.CompressedSize - 1);

            var percentages = new List<int>();
            // The third download resumes from the kept part, and percentages.Add records each
            // progress value.
            var completed = Download(item, percentages.Add);
            // Added as soon as the download has run, so Dispose cleans up even if an assertion
            // below fails.
            _installed.Add(item);

            Assert.Null(completed.Error);
            Assert.False(completed.Cancelled || completed.IsPaused);
            Assert.NotEmpty(percentages);
            // Percentages must never go down, and the last one must lie between 1 and 100.
            Assert.Equal(percentages.OrderBy(p => p), percentages);
            Assert.InRange(percentages.Last(), 1, 100);
            Assert.False(File.Exists(zip));
            // The pack unpacks into the models folder under the server folder and language, here
            // tesseract/en.
            Assert.Equal(Path.Combine(ModelsFolder, "tesseract", "en"), item.LocalPath);
            // The rest of the file came with Range: the archive pieced together unpacks whole.
            Assert.Equal(item.Size, new FileInfo(Path.Combine(item.LocalPath, "en.traineddata")).Length);
            Assert.Contains(InstalledList(), i => i.LanguageCode == "en" && i.Type == ModelType.ocr && i.Version == "1.0" && i.LocalPath == item.LocalPath);

            // Deleting also removes the pack's entry from installed_models.json.
            Delete(item);
            Assert.DoesNotContain(InstalledList(), i => i.LanguageCode == "en" && i.Type == ModelType.ocr);

            // A pack with an update (here its own archive): a cancel or a pause of the first transfer ends
            // there, and the resume installs the pack and then its update.
            item.UpdatePath = item.ServerPath;
            // stopped asks for the cancel only until a call first returns true; after that the ||
            // short-circuits, so later progress events, including those of the update transfer, do
            // not cancel again.
            var stopped = false;
            cancelled = Download(item, p => stopped = stopped || Downloader.CancelDownload(item));
            Assert.True(cancelled.Cancelled && !cancelled.IsPaused);
            // A cancelled first transfer leaves no unpacked folder.
            Assert.False(Directory.Exists(Path.Combine(ModelsFolder, "tesseract", "en")));
            stopped = false;
            paused = Download(item, p => stopped = stopped || Downloader.PauseDownload(item));
            Assert.True(paused.Cancelled && paused.IsPaused);
            // While the download is paused, LocalPath points at the partial archive in the temp
            // folder, not at the models folder.
            Assert.Equal(zip, item.LocalPath);
            // Resuming runs both transfers, the pack and then its update, and IsUpdateInstalling
            // is false once it ends.
            completed = Download(item);
            Assert.Null(completed.Error);
            Assert.False(completed.Cancelled || completed.IsPaused || item.IsUpdateInstalling);
            Assert.Equal(item.Size, new FileInfo(Path.Combine(item.LocalPath, "en.traineddata")).Length);
        }

        [Fact]
        public void InstalledPacksTranslateOfflineInChunksThroughEnglishAndReportUnknownWords()
        {
            Install("opennmt/de.zip");
            Install("language_pack_2/fr.zip");
            // Each pack registers pairs in both directions with English.
            Assert.All(new[] { "en-de", "de-en", "en-fr", "fr-en" }, p => Assert.True(Offline.CheckModelsExists(p.Split('-')[0], p.Split('-')[1]), p));

            // Chunks of at most 500 characters, cut after a full stop; the line breaks stay.
            var lines = Enumerable.Repeat("Bob drinks milk in the garden today.", 20);
            // 20 lines of 36 characters with CRLF make 758 characters, more than one 500-character
            // chunk. The result joins the lines with \n.
            Assert.Equal(string.Join("\n", lines.Select(l => "Bob trinkt Milch in die Garten heute.")), Offline.Translate(string.Join("\r\n", lines), "en_US", "de_DE").Result);

            var storage = GSP.Get<IStorageService>();
            // Cleared first so only the unknown words from the translations below are compared.
            storage.ClearUnknownWords();
            Assert.Equal("Bob trinkt Milch in die Garten heute.", Offline.Translate("Bob drinks milk in the garden today.", "en_US", "de_DE").Result);
            Assert.Equal("Over the Street, Zebra and 42 Bäume.", Offline.Translate("Über die Straße, Zebra und 42 Bäume.", "de_DE", "en_US").Result);
            Assert.Equal("Bonjour, mon ami lit un nouveau livre dans le été.", Offline.Translate("Hello, my friend reads a new book in the summer.", "en_US", "fr_FR").Result);
            // de -> en with pack 1, then en -> fr with pack 2.
            Assert.Equal("Over le Rue, Zebra et 42 Bäume.", Offline.Translate("Über die Straße, Zebra und 42 Bäume.", "de_DE", "fr_FR").Result);
            // One entry per translation that had unknown words, in order. The two-hop de to fr
            // translation is recorded under its own pair, and en to fr reports none.
            Assert.Equal(new[] { "en de Bob", "de en Zebra Bäume", "de fr Zebra Bäume" }, storage.GetUnknownWords().Select(w => $"{w.From} {w.To} {w.Words}"));
            storage.ClearUnknownWords();
        }

        [Fact]
        public void AMissingPackGivesTheErrorOfTheDownloadPrompt()
        {
            var pack = Install("opennmt/de.zip");
            // The pair is used once before its pack is deleted.
            Offline.Translate("milk", "en_US", "de_DE");
            Delete(pack);

            // Both the removed pack's pair and a pair that never had a pack report
            // DownloadLanguageFile.
            Assert.Equal(TranslateError.DownloadLanguageFile, Assert.Throws<TranslateException>(() => Offline.Translate("Milch", "de_DE", "en_US")).Error);
            Assert.Equal(TranslateError.DownloadLanguageFile, Assert.Throws<TranslateException>(() => Offline.Translate("milk", "en_US", "ja_JP")).Error);
        }

        [Fact]
        public void APackTheEngineCannotLoadGivesItsErrorAndThePairBeforeLoadsAgain()
        {
            Install("opennmt/de.zip");
            var fr = Install("language_pack_2/fr.zip");
            Assert.Equal("Milch", Offline.Translate("milk", "en_US", "de_DE").Result);
            // Removing one file from the en-fr folder breaks only that pair.
            File.Delete(Path.Combine(fr.LocalPath, "en-fr", "glossary.tsv"));

            // The exception message names the missing file.
            Assert.Contains("glossary.tsv", Assert.Throws<TranslateException>(() => Offline.Translate("milk", "en_US", "fr_FR")).Message);
            // After the failed load, en-de still translates.
            Assert.Equal("Milch", Offline.Translate("milk", "en_US", "de_DE").Result);
        }

        [Fact]
        public void TheDictionaryPackAnswersMeaningsAndAutocomplete()
        {
            Install("wordNet_pack/en.zip");
            // As at the next start: the library is given the pack's folder when the service is created.
            var dictionary = new WordNetService();

            // The word comes back lower-cased, and the parts of speech come back in this order.
            var meaning = dictionary.GetLexicalMeaning("Book", "en_US", "de_DE").Result;
            Assert.Equal("book", meaning.Word);
            Assert.Equal(new[] { "noun", "verb" }, meaning.PartsOfSpeech.Keys);
            // The prefix "boo" gives these four words, in this order.
            Assert.Equal(new[] { "book", "bookcase", "bookmark", "bookshop" }, dictionary.GetWordDictionary("boo", "en_US").Cast<string>());
        }

        [Fact]
        public void TheDictionaryPackStaysWhenItsFolderIsChosenAgainAndMovesToAnotherDrive()
        {
            var pack = Install("wordNet_pack/en.zip");
            var settings = GSP.Get<ISettingsService>();
            // Kept so the finally block can restore the original folder.
            var saved = settings.GetDownloadsFolder();
            // Another drive: /dev/shm is a file system of its own.
            var chosen = Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(chosen);
            try
            {
                // Choosing the current folder again leaves the pack where it is.
                settings.SetDownloadsFolder(saved);
                Assert.True(File.Exists(Path.Combine(pack.LocalPath, "wordnet.tsv")));

                // Choosing another folder moves the pack under Models in it, and the dictionary
                // service from GSP then finds it there.
                settings.SetDownloadsFolder(chosen);
                Assert.True(File.Exists(Path.Combine(chosen, "Models", "wordNet_pack", "en", "wordnet.tsv")));
                Assert.Equal("book", GSP.Get<IDictionaryService>().GetLexicalMeaning("Book", "en_US", "de_DE").Result.Word);
            }
            finally
            {
                settings.SetDownloadsFolder(saved);
                Directory.Delete(chosen, true);
            }
        }

        [Fact]
        public void AnInstalledOcrPackReadsAPictureAndTranslatesItOffline()
        {
            Install("opennmt/de.zip");
            Install("tesseract/en.zip");
            var ocr = GSP.Get<IImageOfflineTranslationService>();
            Assert.True(ocr.CheckRecognitonModelExists("en"));
            var picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            // A white picture with two lines of black text 100 pixels apart, so the OCR finds two
            // lines.
            using (var bitmap = new Bitmap(900, 220))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 40))
            {
                graphics.Clear(Color.White);
                graphics.DrawString("Bob drinks milk", font, Brushes.Black, 20, 20);
                graphics.DrawString("in the garden today", font, Brushes.Black, 20, 120);
                bitmap.Save(picture);
            }

            // The call returns a finished result, so the source picture can be deleted right after
            // it.
            var image = ocr.TranslateImage(picture, "en_US", "de_DE");
            File.Delete(picture);

            // The lines, and the texts the main window puts in the history.
            Assert.Equal(new[] { "Bob drinks milk", "in the garden today" }, image.SourceData.Select(l => l.Trim()));
            Assert.Equal("Bob drinks milk\nin the garden today", image.SourceText);
            Assert.Equal("Bob trinkt Milch\nin die Garten heute", image.ResultText);
            // The result image keeps the size of the source picture.
            using (var result = Image.FromFile(image.FilePath))
            {
                Assert.Equal(new Size(900, 220), result.Size);
            }
            File.Delete(image.FilePath);
        }

        /// <summary>
        /// Runs each posted callback at once on the posting thread instead of queueing it.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => d(state);
        }
    }
}
