using System.Collections.Generic;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Counts application runs, purchase-window openings and translated characters in a JSON file
    /// under the user folder. A counter is only a figure: a file that cannot be read or written is
    /// logged and counting goes on in memory (a corrupt file is then replaced by the next write).
    /// </summary>
    public class CountingService : ICountingService
    {
        private const string FILE_NAME = "counters.json";

        private readonly object _sync = new object();

        private readonly Dictionary<string, long> _counters;

        public CountingService()
        {
            try
            {
                _counters = JsonStore.Read<Dictionary<string, long>>(FILE_NAME);
            }
            catch (StorageException e)
            {
                Logger.Log?.Warn(e.Message, e);
                _counters = new Dictionary<string, long>();
            }
            GSP.Add<ICountingService>(this);
        }

        public int ApplicationRuns
        {
            get
            {
                lock (_sync)
                    return _counters.TryGetValue(nameof(ApplicationRuns), out var runs) ? (int)runs : 0;
            }
        }

        public void IncrementApplicationRuns() => Increment(nameof(ApplicationRuns), 1);

        public void IncrementPurchasesWindow() => Increment("PurchasesWindow", 1);

        public void IncrementTranslation(int characters) => Increment("TranslatedCharacters", characters);

        /// <summary>
        /// Counts the length of the text; null counts 0.
        /// </summary>
        public void IncrementTranslation(string text) => IncrementTranslation(text?.Length ?? 0);

        private void Increment(string counter, long value)
        {
            lock (_sync)
            {
                _counters.TryGetValue(counter, out var count);
                _counters[counter] = count + value;
                try
                {
                    JsonStore.Write(FILE_NAME, _counters);
                }
                catch (StorageException e)
                {
                    Logger.Log?.Warn(e.Message, e);
                }
            }
        }
    }
}
