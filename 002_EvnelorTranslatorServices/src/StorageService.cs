using System.Collections.Generic;
using System.Linq;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// History (bookmarks are its favourite items), recent languages and unknown words, kept in
    /// one JSON file under the user folder. The file is read on first use and written after every
    /// change. The history items stay the caller's objects, so a value the caller sets after a
    /// call (the FavouriteId that the server gives a new bookmark) is written with the next change.
    /// </summary>
    public class StorageService : IStorageService
    {
        private const string FILE_NAME = "storage.json";

        private readonly object _sync = new object();

        private Store _store;

        public StorageService()
        {
            GSP.Add<IStorageService>(this);
        }

        /// <summary>
        /// Read on first use; a failed read is retried on the next call.
        /// </summary>
        private Store Data => _store ?? (_store = JsonStore.Read<Store>(FILE_NAME));

        /// <summary>
        /// Returns the stored items themselves, in the order they were added.
        /// </summary>
        public List<HistoryItem> LoadHistory()
        {
            lock (_sync)
                return Data.History.ToList();
        }

        /// <summary>
        /// Gives the item the next Id, one more than any Id given before.
        /// </summary>
        public void AddHistoryItem(HistoryItem item)
        {
            lock (_sync)
            {
                item.Id = ++Data.LastId;
                Data.History.Add(item);
                Save();
            }
        }

        /// <summary>
        /// Replaces the stored item with the same Id by this one.
        /// </summary>
        public void UpdateHistoryItem(HistoryItem item)
        {
            lock (_sync)
            {
                var index = Data.History.FindIndex(h => h.Id == item.Id);
                if (index < 0)
                    Logger.Log?.Warn($"UpdateHistoryItem: no history item with Id {item.Id}");
                else
                    Data.History[index] = item;
                Save();
            }
        }

        public void RemoveHistoryItem(HistoryItem item)
        {
            lock (_sync)
            {
                Data.History.RemoveAll(h => h.Id == item.Id);
                Save();
            }
        }

        /// <summary>
        /// Copies of the languages of allLanguages whose codes were stored, most recent first, so
        /// the caller can tag them as recent and keep the originals in their own group. Stored
        /// codes that allLanguages lacks are skipped.
        /// </summary>
        public List<Language> GetRecentLanguages(IEnumerable<Language> allLanguages)
        {
            lock (_sync)
                return Data.RecentLanguages.Select(code => allLanguages.FirstOrDefault(l => l.Code == code)?.GetCopy()).Where(l => l != null).ToList();
        }

        /// <summary>
        /// Stores the codes of the languages in the order given, most recent first.
        /// </summary>
        public void UpdateRecentLanguages(IEnumerable<Language> languages)
        {
            lock (_sync)
            {
                Data.RecentLanguages = languages.Select(l => l.Code).ToList();
                Save();
            }
        }

        public IEnumerable<UnknownWords> GetUnknownWords()
        {
            lock (_sync)
                return Data.UnknownWords.ToList();
        }

        public void AddUnknownWords(List<UnknownWords> unknownWords)
        {
            lock (_sync)
            {
                Data.UnknownWords.AddRange(unknownWords);
                Save();
            }
        }

        public void ClearUnknownWords()
        {
            lock (_sync)
            {
                Data.UnknownWords.Clear();
                Save();
            }
        }

        /// <summary>
        /// Writes only the stored fields of the history items, not their Language objects.
        /// </summary>
        private void Save()
        {
            JsonStore.Write(FILE_NAME, new
            {
                _store.LastId,
                History = _store.History.Select(h => new
                {
                    h.Id, h.SourceText, h.TargetText, h.Transliteration, h.SourceLanguageCode, h.TargetLanguageCode,
                    h.IsFavourite, h.FavouriteId, h.SourceFile
                }),
                _store.RecentLanguages,
                _store.UnknownWords
            });
        }

        private class Store
        {
            public long LastId { get; set; }

            public List<HistoryItem> History { get; set; } = new List<HistoryItem>();

            public List<string> RecentLanguages { get; set; } = new List<string>();

            public List<UnknownWords> UnknownWords { get; set; } = new List<UnknownWords>();
        }
    }
}
