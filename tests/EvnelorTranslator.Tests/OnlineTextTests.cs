using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Xunit;

namespace Evnelor.Translator.Tests
{
    /// <summary>
    /// Issue 3: the online text jobs of CylaniaTranslationService through the stand-in server.
    /// </summary>
    [Collection("services")]
    public class OnlineTextTests
    {
        /// <summary>
        /// Evaluated on every access, so it returns whatever GSP holds at that moment, including an
        /// instance registered later by a constructor call.
        /// </summary>
        private static IOnlineTranslationService Online => GSP.Get<IOnlineTranslationService>();

        private static IActivationService Activation => GSP.Get<IActivationService>();

        [Fact]
        public void TranslateGivesTheGlossaryTranslationAndLeavesUnknownWords()
        {
            // The outer spaces of the input are not kept in TranslatedText. "Zorblax" passes
            // through unchanged, and From echoes the source code that was given.
            var response = Online.Translate("  Hello world, Zorblax!  ", "en", "de");

            Assert.Equal("Hallo Welt, Zorblax!", response.TranslatedText);
            Assert.Equal("en", response.From);
            Assert.Null(response.Err);
        }

        [Fact]
        public void TranslateShortcutsAndErrors()
        {
            // Whitespace-only input, and a source language equal to the target, both come back
            // unchanged in Result. An unsupported target raises TranslateException carrying the
            // message checked below.
            Assert.Equal(" ", Online.Translate(" ", "en", "de").Result);
            Assert.Equal("Hello", Online.Translate("Hello", "de", "de").Result);
            var error = Assert.Throws<TranslateException>(() => Online.Translate("Hello", "en", "xx"));
            Assert.Contains("The language 'xx' is not supported", error.Message);
        }

        [Fact]
        public void TranslateArrayTranslatesEachRowInBatchesWithinTheLimit()
        {
            // Each translated row keeps the outer spaces it was sent with.
            var rows = new[] { "hello ", "good morning", "thanks", "the cat", " world" };

            var all = Online.TranslateArray(rows, "en", "de", 1000, CancellationToken.None, 2, 0);
            // The budget (20 characters) ends within the third row: it and the rest come back as they are.
            var limited = Online.TranslateArray(rows, "en", "de", 20, CancellationToken.None, 2, 0);

            Assert.Equal(new object[] { "Hallo ", "gut Morgen", "danke", "die Katze", " Welt" }, all.TranslatedArray);
            // Counting characters: "hello " (6) plus "good morning" (12) gives 18, and "thanks"
            // would bring the total to 24, past 20, so only the first two rows are translated.
            Assert.Equal(new object[] { "Hallo ", "gut Morgen", "thanks", "the cat", " world" }, limited.TranslatedArray);
            // A null source language is accepted, and the single row still comes back translated.
            Assert.Equal(new object[] { "Hallo" }, Online.TranslateArray(new[] { "hello" }, null, "de", 100, CancellationToken.None).TranslatedArray);
            // When source equals target, the very same array object is returned, not a copy, as
            // Assert.Same checks.
            Assert.Same(rows, Online.TranslateArray(rows, "de", "de", 1000, CancellationToken.None).Result);
            // A token that is already cancelled makes the call throw OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => Online.TranslateArray(rows, "en", "de", 1000, new CancellationToken(true)));
        }

        [Fact]
        public void DictionaryGivesMeaningsSentencesAndWords()
        {
            // GetWordDictionary returns an untyped sequence, hence the Cast<string> before
            // searching it.
            var meaning = Online.GetLexicalMeaning("house", "en", "de").Result;
            var sentences = Online.GetSentencesByWord("book", "en", "de").Result;
            var words = Online.GetWordDictionary("hou", "en").Cast<string>();

            Assert.Equal("haʊs", meaning.Transcription);
            // PartsOfSpeech is keyed by part-of-speech name with a list of entries per key, and
            // Syn holds the synonyms as one comma-separated string.
            Assert.Equal("home,dwelling,residence", meaning.PartsOfSpeech["noun"][0].Syn);
            Assert.Equal("to give shelter to", meaning.PartsOfSpeech["verb"][0].Meaning);
            Assert.Contains(sentences, s => s.FromText == "I read a book today." && s.ToText == "Ich lese ein Buch heute.");
            Assert.Contains("house", words);
        }

        [Fact]
        public void DictionaryShortWordsGiveNullAndErrorsThrow()
        {
            // A two-letter prefix and a one-letter word give null rather than an empty result,
            // while an unsupported language code makes each of the three calls throw.
            Assert.Null(Online.GetWordDictionary("ho", "en"));
            Assert.Null(Online.GetSentencesByWord("b", "en", "de"));
            Assert.Throws<TranslateException>(() => Online.GetLexicalMeaning("house", "en", "xx"));
            Assert.Throws<TranslateException>(() => Online.GetSentencesByWord("book", "en", "xx"));
            Assert.Throws<TranslateException>(() => Online.GetWordDictionary("house", "xx"));
        }

        [Fact]
        public void ConfigIsFetchedAndCachedWithServerTimeAndCrossPromotions()
        {
            // Deleting the cached config file makes GetBackensterConfig fetch it again. The
            // assertion below then reads the rewritten file back through FromBase64 and finds the
            // server's JSON in it.
            var configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CylaniaTranslator", "configuration.bcknst");
            File.Delete(configFile);

            var config = Activation.GetBackensterConfig().Config;
            var time = Activation.GetActualUtcTime();

            Assert.Equal(5000, config.FileTranslationCharacterLimitRequest);
            Assert.Contains("\"fileTranslationCharacterLimitRequest\":5000", File.ReadAllText(configFile).FromBase64());
            Assert.True(Online.CheckServerAvailable());
            // Server time comes in whole milliseconds; the local fallback rarely does.
            Assert.Equal(0, time.Ticks % TimeSpan.TicksPerMillisecond);
            Assert.InRange(time, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
            // GetCrossPromotionList is called on the concrete CylaniaTranslationService type. The
            // server's list is expected to hold exactly two entries whose store links start with
            // https.
            Assert.Equal(2, ((CylaniaTranslationService)Online).GetCrossPromotionList().Result.Count(p => p.PlayMarketUrl.StartsWith("https://")));
        }

        [Theory]
        [InlineData("de-DE", "Willkommen", "Eine neue Version ist verfügbar.")]
        [InlineData("ja-JP", "Welcome", "A new version is available.")]
        public void NewsAndVersionComeInTheCultureLanguageOrEnglish(string culture, string firstTitle, string message)
        {
            // The culture is changed on the current thread only and put back in finally, so later
            // tests in the collection run under the culture they started with.
            var saved = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                // With de-DE the German entries come back; ja-JP falls back to English, as the
                // second data row expects.
                Assert.Equal(firstTitle, Activation.GetNews().NewsData.First().Title);
                var version = Activation.GetVersionUpdate().VersionUpdateData;
                Assert.Equal(message, version.Message);
                // The stand-in offers the program's own version: nothing newer.
                Assert.Equal(typeof(CylaniaTranslationService).Assembly.GetName().Version, version.VersionParsed);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void SuggestionIsKeptByTheServer()
        {
            // A fresh GUID makes the source unique, so the Contains check cannot match a
            // suggestion recorded earlier on the same server.
            var source = "suggested " + Guid.NewGuid().ToString("N");

            Assert.True(Online.SuggestTranslation("auto-detection", "de", source, "vorgeschlagen", "besser", "Stand-in glossary"));
            // The recorded JSON shows how the arguments map: the third becomes source, the fourth
            // translatedText and the fifth target.
            Assert.Contains($"\"source\":\"{source}\",\"translatedText\":\"vorgeschlagen\",\"target\":\"besser\"", ServiceFixture.Received("feedback"));
        }

        [Fact]
        public void AnOnlineTranslateSendsTheStoredUnknownWords()
        {
            // A random word keeps this test's stored entry apart from any other.
            var word = "qx" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var storage = GSP.Get<IStorageService>();
            // The one entry holds the same word twice in its Words string.
            storage.AddUnknownWords(new[] { new UnknownWords { From = "en", To = "fr", Words = word + " " + word } }.ToList());

            // The test treats the upload of stored words as asynchronous. The loop below polls up
            // to 50 times at 100 ms, about five seconds, until the store is empty.
            Online.Translate("hello", "en", "de");

            for (var i = 0; i < 50 && storage.GetUnknownWords().Any(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Empty(storage.GetUnknownWords());
            Assert.Contains($"{{\"to\":\"fr\",\"word\":\"{word}\"}}", ServiceFixture.Received("unknownWords"));
            // Splitting the recorded JSON on the word and skipping the first piece must leave
            // exactly one piece, so the duplicated word was sent once; "a{w}b{w}c" would leave
            // two.
            Assert.Single(ServiceFixture.Received("unknownWords").Split(new[] { word }, StringSplitOptions.None).Skip(1));
        }

        [Fact]
        public void AnUnreachableServerGivesNullTheCachedConfigAndLocalTime()
        {
            // The config is cached by a call that reached the server.
            var supportEmail = Activation.GetBackensterConfig().Config.SupportEmail;
            // No server listens on this loopback port, so connections to it are refused.
            var port = FreePort();
            var config = Path.Combine(Path.GetTempPath(), $"evnelor-down-{port}.config");
            // The test configuration is copied with its serverUrl value swapped to the closed port
            // by exact text match.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("\"serverUrl\" value=\"http://127.0.0.1:5180\"", $"\"serverUrl\" value=\"http://127.0.0.1:{port}\""));
            // The new domain reads that copied config, so services created there see the closed
            // port while this domain keeps the running server.
            var domain = AppDomain.CreateDomain("server down", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(ServerDown);
                // Results cross the domain boundary through SetData and GetData: a bool, a bool, a
                // string array, a string and a DateTime, in that order.
                var results = (object[])domain.GetData("results");

                // When the server cannot be reached: it is reported unavailable, Translate returns
                // null, TranslateArray hands the rows back untranslated, and the support email
                // comes from the config cached by the call above.
                Assert.Equal(new object[] { false, true, new object[] { "hello" }, supportEmail }, results.Take(4));
                // The time comes from the local clock and lies within the last ten seconds.
                Assert.InRange((DateTime)results[4], DateTime.UtcNow.AddSeconds(-10), DateTime.UtcNow);
            }
            finally
            {
                // The domain is unloaded and the temporary config removed even when an assertion
                // failed.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        /// <summary>
        /// Runs in an application domain whose serverUrl names a closed port.
        /// </summary>
        private static void ServerDown()
        {
            // Only the two services needed: Entity Framework (analytics) loaded in a second domain later crashed Mono.
            new SettingsService();
            // Each constructor registers its service in GSP within this domain, SettingsService
            // first, as in App.config.
            new CylaniaTranslationService();
            var online = GSP.Get<IOnlineTranslationService>();
            var activation = GSP.Get<IActivationService>();
            // The caller indexes this array by position, so its order must not change.
            AppDomain.CurrentDomain.SetData("results", new object[]
            {
                online.CheckServerAvailable(),
                online.Translate("hello", "en", "de") == null,
                online.TranslateArray(new[] { "hello" }, "en", "de", 100, CancellationToken.None).TranslatedArray,
                activation.GetBackensterConfig()?.Config?.SupportEmail,
                activation.GetActualUtcTime()
            });
        }

        internal static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port, which is read back and
            // released at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
