/*
 * Outcome of a translation: the output path or text, an RTF flag for that text, success and cancel
 * flags, and an error message.
 */
namespace Evnelor.Translator.WPF
{
    public class TranslateFileResult
    {
        public string ResultPath { get; set; }
        public string ResultText { get; set; }
        public bool IsRtfText { get; set; }

        public bool IsSuccess { get; set; }

        public bool IsCanceled { get; set; }

        public string ErrorMessage { get; set; }
    }
}
