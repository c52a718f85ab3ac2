using System.Threading;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Which parts of the main window are busy while DoAsyncWithWaiter runs, and the token that
    /// cancels the work.
    /// </summary>
    public class MainWindowProgressData
    {
        public bool IsSourceBusy { get; set; }
        public bool IsTargetBusy { get; set; }
        public bool IsStorageBusy { get; set; }
        public bool IsFileTranslationInProgress { get; set; }
        public bool IsImageTranslationBusy { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
