/*
 * Input for a translation request: an offline flag, a numeric limit, source and target languages,
 * the source text, and the source file.
 */
using System.IO;

namespace Evnelor.Translator.WPF
{
    public class TranslateFileParameters
    {
        public bool IsOfflineTranslate { get; set; }
        public int Limit { get; set; }
        public string SourceLanguage { get; set; }
        public string TargetLanguage { get; set; }
        public string SourceText { get; set; }
        public FileInfo SourceFileInfo { get; set; }
    }
}
