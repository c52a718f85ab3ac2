// Stand-in for a part-of-speech tagging engine (no served package tags parts of speech), written from
// TaggerService: a small rule and lexicon tagger for the languages of the lexicon.txt it ships. A word is
// tagged by its lexicon entry, else as a noun when capitalised past the first word, else by its longest
// listed suffix, else as a number or a noun.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PosTagging
{
    public class PosTagger
    {
        /// <summary>
        /// Language code -> lower-case word (or "-suffix") -> tag; the first entry of a word wins.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _lexicons = LoadLexicons();

        private readonly Dictionary<string, string> _lexicon;

        public static string[] Languages => _lexicons.Keys.ToArray();

        public PosTagger(string language)
        {
            if (language == null || !_lexicons.TryGetValue(language, out _lexicon))
            {
                throw new ArgumentException("No part-of-speech lexicon for language " + language, nameof(language));
            }
        }

        public string[] Tag(string[] words)
        {
            return words.Select((word, i) =>
            {
                var lower = word.ToLowerInvariant();
                if (_lexicon.TryGetValue(lower, out var tag))
                    return tag;
                if (i > 0 && char.IsUpper(word[0]))
                    return "NOUN";
                for (var start = 1; start < lower.Length - 1; start++)
                {
                    if (_lexicon.TryGetValue("-" + lower.Substring(start), out tag))
                        return tag;
                }
                return word.All(char.IsDigit) ? "NUM" : "NOUN";
            }).ToArray();
        }

        private static Dictionary<string, Dictionary<string, string>> LoadLexicons()
        {
            var lexicons = new Dictionary<string, Dictionary<string, string>>();
            using (var reader = new StreamReader(typeof(PosTagger).Assembly.GetManifestResourceStream("lexicon.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 3 || parts[0] == "#")
                        continue;
                    if (!lexicons.TryGetValue(parts[0], out var lexicon))
                        lexicons[parts[0]] = lexicon = new Dictionary<string, string>();
                    foreach (var word in parts.Skip(2).Where(w => !lexicon.ContainsKey(w)))
                        lexicon[word] = parts[1];
                }
            }
            return lexicons;
        }
    }
}
