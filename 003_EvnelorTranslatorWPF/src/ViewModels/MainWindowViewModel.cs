/*
 * Holds the busy flags and file-translation progress that the main window binds to, along with a
 * command that cancels the running translation. Each setter raises change notification even when
 * the value is unchanged, so bound controls refresh on every assignment.
 */
namespace Evnelor.Translator.WPF.ViewModels
{
    using System.Threading;

    public class MainWindowViewModel : ViewModelBase
    {
        private bool _isFileTranslationInProgress;
        private string _fileTranslationProgressText;
        private bool _isSourceTextBusy;
        private bool _isStorageBusy;
        private bool _isImageTranslationBusy;
        private bool _isTargetTextBusy;
        private int? _fileTranslationProgress;
        /// <summary>
        /// The main screen starts out enabled, while every busy flag starts false.
        /// </summary>
        private bool _isMainScreenEnabled = true;

        public MainWindowViewModel()
        {
            // The command parameter is ignored.
            CancelTranslationCommand = new RelayCommand(_ => CancelTranslation());
        }

        public RelayCommand CancelTranslationCommand { get; }
        
        /// <summary>
        /// Whoever starts a translation stores its source here. The cancel command acts on whatever
        /// source is stored when it runs, and does nothing while this is null.
        /// </summary>
        public CancellationTokenSource TranslationCancellationToken { get; set; }

        public bool IsMainScreenEnabled
        {
            get => _isMainScreenEnabled;
            set
            {
                _isMainScreenEnabled = value;
                NotifyPropertyChanged(nameof(IsMainScreenEnabled));
            }
        }

        public bool IsStorageBusy
        {
            get => _isStorageBusy;
            set
            {
                _isStorageBusy = value;
                NotifyPropertyChanged(nameof(IsStorageBusy));
            }
        }

        public bool IsImageTranslationBusy
        {
            get => _isImageTranslationBusy;
            set
            {
                _isImageTranslationBusy = value;
                NotifyPropertyChanged(nameof(IsImageTranslationBusy));
            }
        }

        public bool IsSourceTextBusy
        {
            get => _isSourceTextBusy;
            set
            {
                _isSourceTextBusy = value;
                NotifyPropertyChanged(nameof(IsSourceTextBusy));
            }
        }

        public bool IsTargetTextBusy
        {
            get => _isTargetTextBusy;
            set
            {
                _isTargetTextBusy = value;
                NotifyPropertyChanged(nameof(IsTargetTextBusy));
            }
        }

        public bool IsFileTranslationInProgress
        {
            get => _isFileTranslationInProgress;
            set
            {
                _isFileTranslationInProgress = value;
                NotifyPropertyChanged(nameof(IsFileTranslationInProgress));
            }
        }

        public string FileTranslationProgressText
        {
            get => _fileTranslationProgressText;
            set
            {
                _fileTranslationProgressText = value;
                NotifyPropertyChanged(nameof(FileTranslationProgressText));
            }
        }

        /// <summary>
        /// Nullable, so bindings can tell an unset progress apart from zero.
        /// </summary>
        public int? FileTranslationProgress
        {
            get => _fileTranslationProgress;
            set
            {
                _fileTranslationProgress = value;
                NotifyPropertyChanged(nameof(FileTranslationProgress));
            }
        }

        private void CancelTranslation()
        {
            // With false, all registered cancellation callbacks run, and their exceptions are
            // gathered into one AggregateException instead of stopping at the first.
            TranslationCancellationToken?.Cancel(false);
        }
    }
}
