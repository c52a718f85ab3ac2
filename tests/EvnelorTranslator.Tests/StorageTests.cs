/*
 * Tests the storage, counting and tagger services against their files in the Storage folder under
 * the user folder. Most tests write through the registered service, then construct a new instance
 * and read back from it, so they check what reached disk rather than in-memory state. WithFile
 * replaces a store file's content for the length of one action and then restores it, which lets
 * the corrupt-file tests run without losing existing data. TranslatedCharacters reads the counter
 * straight from counters.json with a regex.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Xunit;

namespace Evnelor.Translator.Tests
{
    /// <summary>
    /// History, recent languages, unknown words, counters and the tagger. A new instance of a
    /// service reads what the registered one wrote (and registers itself in its place).
    /// </summary>
    [Collection("services")]
    public class StorageTests
    {
        /// <summary>
        /// Evaluated on each access, so after a test constructs a new StorageService the next
        /// access returns whatever GSP then holds.
        /// </summary>
        private static IStorageService Storage => GSP.Get<IStorageService>();

        private static string StorageFile(string name) =>
            Path.Combine(GSP.Get<ISettingsService>().GetCylaniaUserFolder(), "Storage", name);

        /// <summary>
        /// Puts every stored field in one array, so that a single Assert.Equal compares them all.
        /// </summary>
        private static object[] Fields(HistoryItem h) =>
            new object[] { h.Id, h.SourceText, h.TargetText, h.Transliteration, h.SourceLanguageCode, h.TargetLanguageCode, h.IsFavourite, h.FavouriteId, h.SourceFile };

        [Fact]
        public void HistoryItemsGetIncreasingIdsAndKeepTheirFieldsInANewInstance()
        {
            var first = new HistoryItem { SourceText = "Hello\nworld", TargetText = "Hallo Welt", Transliteration = "ha-lo", SourceLanguageCode = "en_GB", TargetLanguageCode = "de_DE", IsFavourite = true, FavouriteId = 42, SourceFile = "/tmp/letter.docx" };
            var second = new HistoryItem { SourceText = "cat", TargetText = "Katze", SourceLanguageCode = "en_GB", TargetLanguageCode = "de_DE" };
            // AddHistoryItem sets Id on the passed object itself, which the Id assertion below
            // depends on.
            Storage.AddHistoryItem(first);
            Storage.AddHistoryItem(second);

            Assert.True(first.Id > 0 && second.Id > first.Id);
            // The newline in SourceText and every optional field must survive the round trip
            // through the file.
            var loaded = new StorageService().LoadHistory();
            Assert.Equal(Fields(first), Fields(loaded.Single(h => h.Id == first.Id)));
            Assert.Equal(Fields(second), Fields(loaded.Single(h => h.Id == second.Id)));
            // Both items are removed afterwards so that the stored history does not keep growing
            // across runs.
            Storage.RemoveHistoryItem(first);
            Storage.RemoveHistoryItem(second);
        }

        [Fact]
        public void UpdateAndRemoveGoByIdAndAFavouriteIdSetAfterTheCallIsStoredWithTheNextChange()
        {
            var item = new HistoryItem { SourceText = "dog", TargetText = "Hund", SourceLanguageCode = "en_GB", TargetLanguageCode = "de_DE" };
            var other = new HistoryItem { SourceText = "tree", TargetText = "Baum", SourceLanguageCode = "en_GB", TargetLanguageCode = "de_DE" };
            Storage.AddHistoryItem(item);
            Storage.AddHistoryItem(other);
            // As AddBookmark: updated first, FavouriteId assigned when the server answers.
            item.IsFavourite = true;
            // The item is stored while FavouriteId is still unset.
            Storage.UpdateHistoryItem(item);
            item.FavouriteId = 77;
            // A new object carrying only other's Id and new texts updates the stored row, so
            // updating matches by Id, not by reference.
            Storage.UpdateHistoryItem(new HistoryItem { Id = other.Id, SourceText = "trees", TargetText = "Bäume" });

            var loaded = new StorageService().LoadHistory();
            var stored = loaded.Single(h => h.Id == item.Id);
            Assert.True(stored.IsFavourite);
            // The value 77 is found even though it was set after the update call; the test name
            // attributes this to the next change being stored.
            Assert.Equal(77, stored.FavouriteId);
            Assert.Equal("Bäume", loaded.Single(h => h.Id == other.Id).TargetText);

            Storage.RemoveHistoryItem(new HistoryItem { Id = item.Id });
            Assert.DoesNotContain(new StorageService().LoadHistory(), h => h.Id == item.Id);
            Storage.RemoveHistoryItem(other);
        }

        [Fact]
        public void RecentLanguagesAreCopiesFromThePassedListMostRecentFirstAndStayTheSameOverRestarts()
        {
            // xx_XX is not among the languages passed below and does not come back from
            // GetRecentLanguages.
            Storage.UpdateRecentLanguages(new[] { new Language { Code = "fr_FR" }, new Language { Code = "xx_XX" }, new Language { Code = "de_DE" } });
            var all = new[] { "de_DE", "en_GB", "fr_FR" }.Select(code => new Language { Code = code, GroupName = "all" }).ToList();

            // As the main window starts: the recents are tagged and put ahead of all languages,
            // then what stands in the recent group is stored again.
            var recent = new StorageService().GetRecentLanguages(all);
            // Tagging the returned objects must leave all untouched, which the final assertion
            // checks.
            recent.ForEach(l => l.GroupName = "recent");
            // Only the items tagged as recent pass the filter, so fr_FR and then de_DE are stored
            // again.
            Storage.UpdateRecentLanguages(recent.Concat(all).Where(l => l.GroupName == "recent"));

            Assert.Equal(new[] { "fr_FR", "de_DE" }, new StorageService().GetRecentLanguages(all).Select(l => l.Code));
            Assert.All(all, l => Assert.Equal("all", l.GroupName));
        }

        [Fact]
        public void UnknownWordsAreAddedReadAndCleared()
        {
            // Cleared first so that words left by other tests do not enter the expected list.
            Storage.ClearUnknownWords();
            Storage.AddUnknownWords(new[] { new UnknownWords { From = "en", To = "de", Words = "foo bar" } }.ToList());
            Storage.AddUnknownWords(new[] { new UnknownWords { From = "en", To = "fr", Words = "baz" } }.ToList());

            // Entries come back in insertion order, each with its Words string left whole.
            Assert.Equal(new[] { "foo bar", "baz" }, new StorageService().GetUnknownWords().Select(w => w.Words));
            Storage.ClearUnknownWords();
            Assert.Empty(new StorageService().GetUnknownWords());
        }

        [Fact]
        public void ACorruptStoreFileGivesStorageException()
        {
            // Truncated JSON makes LoadHistory throw StorageException rather than return an empty
            // history.
            WithFile("storage.json", "{\"History\": [", () =>
                Assert.Throws<StorageException>(() => new StorageService().LoadHistory()));
        }

        [Fact]
        public void CountersArePersisted()
        {
            var counting = GSP.Get<ICountingService>();
            // Starting values are read first, since the files keep counts from earlier runs.
            var runs = counting.ApplicationRuns;
            var characters = TranslatedCharacters();
            counting.IncrementApplicationRuns();
            counting.IncrementPurchasesWindow();
            counting.IncrementTranslation(5);
            counting.IncrementTranslation("abc");
            // The number adds 5, "abc" adds 3 and null adds nothing, so the assertion below
            // expects 8 more.
            counting.IncrementTranslation((string)null);

            // A new instance that reads the file shows the run count was written.
            Assert.Equal(runs + 1, new CountingService().ApplicationRuns);
            Assert.Equal(characters + 8, TranslatedCharacters());
        }

        [Fact]
        public void ACorruptCountersFileNeitherStopsTheStartNorTheCounting()
        {
            // With an unreadable counters.json the constructor does not throw and counting starts
            // from zero, so one increment gives 1.
            WithFile("counters.json", "not json", () =>
            {
                new CountingService().IncrementApplicationRuns();

                Assert.Equal(1, new CountingService().ApplicationRuns);
            });
            // Runs after the original file is back, creating a CountingService that reads it
            // again.
            new CountingService();
        }

        /// <summary>
        /// Runs the action with the store file holding the content, then puts the file back.
        /// </summary>
        private static void WithFile(string name, string content, System.Action action)
        {
            var path = StorageFile(name);
            // The Storage folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Null marks that there was no file, so finally deletes the file instead of restoring
            // it.
            var saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                File.WriteAllText(path, content);
                action();
            }
            finally
            {
                if (saved != null) File.WriteAllText(path, saved); else File.Delete(path);
            }
        }

        private static long TranslatedCharacters()
        {
            var path = StorageFile("counters.json");
            // A missing file or a missing key gives 0.
            var match = Regex.Match(File.Exists(path) ? File.ReadAllText(path) : "", "\"TranslatedCharacters\":(\\d+)");
            return match.Success ? long.Parse(match.Groups[1].Value) : 0;
        }

        [Fact]
        public void TaggerTagsASentence()
        {
            var tagger = GSP.Get<ITaggerService>();

            Assert.Contains("en", tagger.GetAvailableLangs());
            // Each tag holds the word's character offset, the word and a part-of-speech label; the
            // final period gets no entry.
            Assert.Equal(new[] { (0, "She", "PRON"), (4, "is", "AUX"), (7, "reading", "VERB"), (15, "a", "DET"), (17, "wonderful", "ADJ"), (27, "book", "NOUN"), (32, "slowly", "ADV") },
                tagger.Tag("She is reading a wonderful book slowly.", "en"));
        }

        [Fact]
        public void TaggerTakesCapitalisedWordsPastTheFirstAsNounsAndRefusesUnknownLanguages()
        {
            var tagger = GSP.Get<ITaggerService>();

            // "Hund" is capitalised and not the first word, so it is tagged NOUN. An unknown
            // language code throws ArgumentException.
            Assert.Equal(new[] { "PRON", "AUX", "ADP", "DET", "NOUN", "ADJ" }, tagger.Tag("Er ist mit dem Hund glücklich", "de").Select(t => t.PartOfSpeech));
            Assert.Throws<System.ArgumentException>(() => tagger.Tag("bonjour", "xx"));
        }
    }
}
