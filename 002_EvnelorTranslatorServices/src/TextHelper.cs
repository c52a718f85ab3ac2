using System.Collections.Generic;

namespace Evnelor.Translator.Services
{
    public static class TextHelper
    {
        /// <summary>
        /// Splits text into chunks of at most chunkSize characters, cutting after the last split
        /// symbol inside the limit (or at the limit when there is none). Line breaks stay in the
        /// chunks, so a chunk can start with one.
        /// </summary>
        public static List<string> SplitText(string text, int chunkSize, char[] splitSymbols)
        {
            var result = new List<string>();
            while (text.Length > chunkSize)
            {
                var cut = text.LastIndexOfAny(splitSymbols, chunkSize - 1) + 1;
                if (cut <= 0)
                {
                    cut = chunkSize;
                }
                result.Add(text.Substring(0, cut));
                text = text.Substring(cut);
            }
            if (text.Length > 0)
            {
                result.Add(text);
            }
            return result;
        }
    }
}
