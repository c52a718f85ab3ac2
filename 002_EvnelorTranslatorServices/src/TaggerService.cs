using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Evnelor.Translator.Common;
using PosTagging;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Part-of-speech tagging for "Highlight parts of speech", over the PosTagger engine.
    /// </summary>
    public class TaggerService : ITaggerService
    {
        /// <summary>
        /// A word: letters or digits, joined by inner apostrophes or hyphens ("don't", "e-mail").
        /// </summary>
        private static readonly Regex _wordRegex = new Regex(@"\w+(?:['’-]\w+)*");

        public TaggerService()
        {
            GSP.Add<ITaggerService>(this);
        }

        public string[] GetAvailableLangs()
        {
            return PosTagger.Languages;
        }

        public List<(int Start, string Word, string PartOfSpeech)> Tag(string text, string twoLetterCode)
        {
            var tagger = new PosTagger(twoLetterCode);
            var words = _wordRegex.Matches(text ?? string.Empty).Cast<Match>().ToList();
            var tags = tagger.Tag(words.Select(w => w.Value).ToArray());
            return words.Select((w, i) => (w.Index, w.Value, tags[i])).ToList();
        }
    }
}
