/*
 * Hosts the main translation window: it pulls its services from the shared GSP registry, wires
 * drag-and-drop, paste, focus, window-state and closing handlers, and keeps the language pickers,
 * the source and target text and the tool buttons in step through dependency-property wrappers.
 * Setting SourceText, TargetText, SourceLanguage or TargetLanguage re-evaluates the Can*
 * properties and enables or disables the speak, speech, photo, web and document buttons, so those
 * setters are the single path for state changes. Dropped files are routed by extension to image,
 * audio or document opening, using an online or offline format list depending on server
 * reachability. Layout is loaded at construction and saved on closing, and the updates manager is
 * disposed once the window has closed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using static Evnelor.Translator.Services.Logger;
using Evnelor.Translator.Services.Misc;
using Evnelor.Translator.WPF.Misc;

namespace Evnelor.Translator.WPF
{
    public partial class MainWindowNew : WindowBase, IMainWindow
    {
        public ViewModels.MainWindowViewModel ViewModel { get; }

        /// <summary>
        /// Highlight brush built once per window and reused, so selections in this window share a
        /// single brush object.
        /// </summary>
        private readonly Brush SELECTED_TEXT_COLOR = new SolidColorBrush(Color.FromRgb(252, 252, 186));

        private readonly IOnlineTranslationService _onlineTranslationService;
        private readonly IOfflineTranslationService _offlineTranslationService;
        private readonly ISettingsService _settingsService;
        private readonly IStorageService _storageService;
        /// <summary>
        /// Resolved at field initialisation, before the constructor body runs, so these services
        /// must already be registered in GSP when the window is created.
        /// </summary>
        private readonly ICountingService _countingService = Evnelor.Translator.Common.GSP.Get<ICountingService>();
        private readonly IActivationService _activationService = GSP.Get<IActivationService>();
        private Languages _languages;
        private Languages _allLanguages;
        private Languages _targetLanguages;
        private FileInfo _currentFile;
        private bool _fileHasChanges;
        private bool _sourceClicked;
        private bool _targetClicked;
        private readonly IUpdatesManager _updatesManager = UpdatesManager.Instance;
        /// <summary>
        /// Timer, config, response and the refresh flag and lock below form the state refreshed
        /// through RefreshBackensterConfig; the lock object guards that shared state against
        /// concurrent refreshes.
        /// </summary>
        private DispatcherTimer _backensterTimer;
        private BackensterConfig _backensterConfig;
        private BackensterResponse _backensterResponse;
        private bool _isRefreshingBackenster;

        /// <summary>
        /// Pseudo-language offered at the top of the source list; its blank code keeps the swap
        /// button disabled and keeps it out of the recents, and its Name is re-read from resources
        /// when the UI language changes.
        /// </summary>
        private readonly Language _autoDetectLanguage = new Language()
        {
            Code = "",
            Name = $"{Application.Current.TryFindResource("_loc_auto_detect")}",
            AssetName = "Resources/auto_detect_flag",
            GroupName = $"{Application.Current.TryFindResource("_loc_language_all_languages")}"
        };

        /// <summary>
        /// Set while languages are being swapped so the SourceLanguage and TargetLanguage setters
        /// skip UpdateRecents and OnLanguagePairChanged for the intermediate states.
        /// </summary>
        private bool _isSwaping;
        public event Action<Language, Language> LanguagePairChanged;
        private string _sourceLanguageQueryString;
        private string _targetLanguageQueryString;

        private ObservableCollection<HistoryItem> _historyItems = new ObservableCollection<HistoryItem>();
        private ObservableCollection<HistoryItem> _bookmarks = new ObservableCollection<HistoryItem>();
        private RichTextBox _lastFocusedTextBox;
        private bool _blocksSynced;
        private readonly ImageSourceConverter _imageSourceConverter = new ImageSourceConverter();
        private IAnalyticsService _analyticsService;
        private string _translationEngine = string.Empty;
        private bool _globalTextAutodetect = true;
        private object _backensterLock = new object();

        private double _headerSize = 1;
        private double _footerSize = 1;
        private double _sideWidth = 3;
        private WindowState _lastVisibleState = WindowState.Normal;
        /// <summary>
        /// Upper bound on text captured by the global agent; longer captures are cut to this many
        /// characters before reaching the source box.
        /// </summary>
        public const int MAX_AGENT_TEXT_LENGTH = 500;
        private int _previousLength;
        private List<Block> sourceBlocks;
        private List<Block> targetBlocks;

        public MainWindowNew()
        {
            // The window registers itself as IMainWindow before anything else, so services
            // resolved afterwards can already reach it through GSP.
            Evnelor.Translator.Common.GSP.Add<IMainWindow>(this);

            _settingsService = Evnelor.Translator.Common.GSP.Get<ISettingsService>();
            _onlineTranslationService = Evnelor.Translator.Common.GSP.Get<IOnlineTranslationService>();
            _offlineTranslationService = Evnelor.Translator.Common.GSP.Get<IOfflineTranslationService>();
            _analyticsService = Evnelor.Translator.Common.GSP.Get<IAnalyticsService>();
            _storageService = Evnelor.Translator.Common.GSP.Get<IStorageService>();

            // Backenster config is refreshed before the view model and XAML are built, so anything
            // bound during InitializeComponent can read BackensterConfig.
            RefreshBackensterConfig();

            ViewModel = new ViewModels.MainWindowViewModel();

            // DataContext is this window, not ViewModel, so XAML bindings resolve against the
            // properties declared here.
            DataContext = this;
            InitializeComponent();

            Loaded += MainWindowNew_Loaded;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

            // handledEventsToo makes these handlers fire even when the RichTextBox marks drag
            // events as handled itself, so file drops reach MainWindow_Drop.
            rtbSource.AddHandler(DragOverEvent, new DragEventHandler(MainWindow_DragOver), handledEventsToo: true);
            rtbSource.AddHandler(DropEvent, new DragEventHandler(MainWindow_Drop), handledEventsToo: true);
            rtbTarget.AddHandler(DragOverEvent, new DragEventHandler(MainWindow_DragOver), handledEventsToo: true);
            rtbTarget.AddHandler(DropEvent, new DragEventHandler(MainWindow_Drop), handledEventsToo: true);

            // Activation and source focus both refresh the paste button, because the clipboard can
            // change while the window is in the background.
            Activated += MainWindow_Activated;
            this.rtbSource.GotFocus += MainWindow_Activated;
            StateChanged += MainWindow_StateChanged;
            Closing += MainWindow_Closing;
            DataObject.AddPastingHandler(this.rtbSource, this.rtbSource_OnPaste);
            // Both text boxes share the same paste handler.
            DataObject.AddPastingHandler(this.rtbTarget, this.rtbSource_OnPaste);

            App.LanguageChanged += App_LanguageChanged;

            // The purchases button is always hidden and the activate button always shown at
            // startup, whatever the activation state.
            btnPurchases.Visibility = Visibility.Collapsed;
            btnActivate.Visibility = Visibility.Visible;

            // LoadLayout runs last, after the controls exist; its counterpart SaveLayout runs on
            // Closing.
            LoadLayout();
        }

        private async Task initAnalyticsInfo()
        {
            // Fills the shared analytics record; font_size is read from the font size selector, so
            // this must run after InitializeComponent and with an item selected, or the cast
            // fails.
            AnalyticsInfo.Instance.app_store = "cylania";
            AnalyticsInfo.Instance.FillSettingsInfo();
            AnalyticsInfo.Instance.font_size = (double)fontSizeControl.SelectedItem;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await initAnalyticsInfo();
        }

        /// <summary>
        /// Only Normal and Maximized count as visible states; minimizing leaves _lastVisibleState
        /// at the previous value so the window can be restored to it.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized || WindowState == WindowState.Normal)
            {
                _lastVisibleState = WindowState;
                if (_onlineTranslationService != null)
                {
                    // Languages are refreshed without awaiting, and bookmarks are synced only when
                    // the syncBookmarks setting parses as true; neither runs when the online
                    // service could not be resolved.
                    UpdateLangsAsync(false);
                    if (IsSyncBookmarks) SyncBookmarks();
                }
            }
        }

        private void MainWindow_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                // Any file drop is accepted; the extension check happens only on Drop, so
                // unsupported files are rejected there with a warning.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Scroll | DragDropEffects.Copy | DragDropEffects.Move
                    : DragDropEffects.None;
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
            }
        }

        private async void MainWindow_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // Only the first of several dropped files is used; missing or non-existent paths
                // are ignored silently and nothing is recorded.
                string fileName = (e.Data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
                {
                    string extension = Path.GetExtension(fileName).ToLowerInvariant();
                    // Offline mode is chosen when there is no online service or the server check
                    // fails, which narrows the accepted formats; for example, a .xlsx file is
                    // accepted online but triggers the warning offline.
                    bool isOffline = _onlineTranslationService == null ||
                                     !_onlineTranslationService.CheckServerAvailable();
                    string[] supportedFormats = isOffline ? _supportedOfflineFormats : _supportedOnlineFormats;

                    // The extension is compared in lower case, as the lists hold it.
                    if (supportedFormats.Contains(extension))
                    {
                        // Before opening, the window drops the current file, resets the title to
                        // the plain app name and clears the change flag, so the new content starts
                        // as an unsaved, unmodified session.
                        TargetText = SourceText = string.Empty;
                        _currentFile = null;
                        Title = $"{TryFindResource("_loc_mac_cylania")}";
                        _fileHasChanges = false;

                        switch (extension)
                        {
                            case ".bmp":
                            case ".jpg":
                            case ".png":
                                // Images remember their path in _currentImageFileName before
                                // OpenImage; audio and documents are awaited so exceptions land in
                                // the catch below.
                                _currentImageFileName = fileName;
                                OpenImage(fileName);
                                break;

                            case ".wav":
                            case ".mp3":
                                await OpenAudio(fileName, true);
                                break;
                            default:
                                await OpenDocument(fileName, isOffline);
                                break;
                        }
                    }
                    else
                    {
                        MessageBox.Show(this,
                            $"{Application.Current.TryFindResource("DocFormatWarning")}",
                            $"{Application.Current.TryFindResource("msgWarningTitle")}",
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Warning);
                    }

                    // The drop is recorded for any existing file, whether or not its format was
                    // supported.
                    _analyticsService?.RecordEvent("Main screen", "Drop File");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported to analytics but never shown to the user.
                Log.Warn(ex.Message, ex);
                _analyticsService?.RecordException(ex);
            }
        }

        #region File events
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveLayout();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The updates manager is disposed after the base close logic, by casting, since
            // IUpdatesManager itself is not declared disposable here.
            base.OnClosed(e);
            ((IDisposable)_updatesManager).Dispose();
        }
        #endregion

        #region Menu events
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            // Paste is enabled only when the clipboard holds text; files or images on the
            // clipboard leave it disabled.
            btnPaste.IsEnabled = CanBePaste;
        }

        private async void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Opens the purchase flow; the click is recorded only after that flow completes.
            await TranslateHelper.PurchaseFullVersion1(true, true);
            _analyticsService?.RecordEvent("Main screen", "Activate Button - Click");
        }

        private async void btnAgent_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Agent button");
            // The main window minimizes before the tray popup opens, so the popup appears on its
            // own.
            WindowState = WindowState.Minimized;
            await TrayHelper.Instance.ShowPopup();
        }

        private async void btnNew_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click New file button");

            // Ongoing speech is cancelled before asking to close the current file, so audio does
            // not continue over the confirmation.
            if (SpeakHelper.Instance.State == SynthesizerState.Speaking)
            {
                SpeakHelper.Instance.SpeakAsyncCancelAll();
            }

            if (await ConfirmClosingCurrentFile())
            {
                imageGrid.Visibility = Visibility.Collapsed;
                SourceText = TargetText = string.Empty;
                string newFileName = "NewDocument.rtf";
                // The new document is named NewDocument.rtf in the user's Personal folder, but
                // nothing is written to disk here; _fileHasChanges stays false until edits are
                // made.
                _currentFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), newFileName));
                Title = $"{TryFindResource("_loc_mac_cylania")} ({newFileName})";
                _fileHasChanges = false;
            }
        }
        #endregion

        #region GlobalEvents
        private async void GlobalTextCaptured(string text, double x, double y)
        {
            // Example: a 620-character capture keeps its first 500 characters.
            if (text.Length > MAX_AGENT_TEXT_LENGTH)
            {
                text = text.Substring(0, MAX_AGENT_TEXT_LENGTH);
            }

            // Runs on a pool thread; BeginInvoke at Send priority queues the text update, and the
            // ContextIdle Invoke then blocks that thread until the dispatcher is idle, so the
            // popup opens after the new source text has been applied.
            await Task.Factory.StartNew(() =>
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    // With autodetect on, the source language is forced to auto-detect for each
                    // capture, overriding the user's choice.
                    if (_globalTextAutodetect)
                    {
                        SourceLanguage = _autoDetectLanguage;
                    }

                    SourceText = text;
                    TargetText = string.Empty;
                }));

                Dispatcher.Invoke(DispatcherPriority.ContextIdle, new Action(async () =>
                {
                    await TrayHelper.Instance.ShowPopup(x, y, true, true);
                }));
            });
        }
        #endregion

        private void App_LanguageChanged(object sender, EventArgs e)
        {
            // Runs only after languages have been loaded; group and display names are rebuilt from
            // the offline service's language list in the newly selected UI language.
            if (_allLanguages != null)
            {
                var languageList = _offlineTranslationService.GetLanguages();

                if (languageList != null)
                {
                    string instLanguage = $"{Application.Current.TryFindResource("_loc_language_all_languages")}";
                    RECENT_GROUP_NAME = $"{Application.Current.TryFindResource("_loc_language_recently_used")}";
                    _autoDetectLanguage.Name = $"{Application.Current.TryFindResource("_loc_auto_detect")}";

                    foreach (var lang in _allLanguages)
                    {
                        // Languages in _languages and the auto-detect entry go to the
                        // all-languages group, and every other entry is treated as a recently used
                        // one.
                        lang.GroupName = _languages.Contains(lang) || lang == _autoDetectLanguage
                            ? instLanguage
                            : RECENT_GROUP_NAME;

                        // Names are matched by code; a language absent from the offline list keeps
                        // its previous name.
                        var destLang = languageList?.FirstOrDefault(l => l != null && l.Code == lang.Code);

                        if (destLang != null)
                        {
                            lang.Name = destLang.Name;
                        }
                    }
                }
            }
        }

        private const string TRANSLITERATION_TAG = "Transliteration";
        private const string SPAN_POS_TAG = "PartOfSpeech";

        #region Properties
        public Language SourceLanguage
        {
            get
            {
                return (Language)GetValue(SourceLanguageProperty);
            }
            set
            {
                // Changes are detected by Code, not by reference, so assigning a different
                // Language object with the same code does nothing, including no picker update and
                // no analytics.
                var sourceLangCodeOld = SourceLanguage?.Code;
                if (sourceLangCodeOld != value?.Code)
                {
                    SetValue(SourceLanguageProperty, value);
                    selectSourceLanguage.SelectedItem = value;

                    // Any exception from updating the buttons is discarded, so the setter still
                    // reaches the swap button, recents and analytics.
                    try
                    {
                        btnSpeakSource.IsEnabled = CanSpeakSource;
                        btnRecognizeSpeech.IsEnabled = btnAudioFile.IsEnabled = CanRecognizeSpeech;
                        btnPhoto.IsEnabled = CanRecognizeImage;
                        btnOpenSite.IsEnabled = CanTranslateWeb;
                        btnDocument.IsEnabled = CanTranslateDocument;
                    }
                    catch
                    {
                    }

                    UpdateSwapButton();

                    // Auto-detect never enters the recents and never raises LanguagePairChanged.
                    if (!_isSwaping && value != _autoDetectLanguage)
                    {
                        UpdateRecents(value);
                        OnLanguagePairChanged();
                    }

                    // The first assignment, when no language was set yet, is not recorded as a
                    // user choice.
                    if (sourceLangCodeOld != null)
                        _analyticsService?.RecordEvent("Main screen", "List Language - Choice Language", GetChoiceLanguageInfo(selectSourceLanguage.QueryString));
                    
                    AnalyticsInfo.Instance.language_from = SourceLanguage?.Name;
                }
            }
        }

        
        public Language TargetLanguage
        {
            get
            {
                return (Language)GetValue(TargetLanguageProperty);
            }
            set
            {
                var targetLangCodeOld = TargetLanguage?.Code;
                if (targetLangCodeOld != value?.Code)
                {
                    SetValue(TargetLanguageProperty, value);
                    selectTargetLanguage.SelectedItem = value;

                    // Unlike the source setter, here UpdateRecents and OnLanguagePairChanged are
                    // inside the try, so an exception in the speak button update skips them.
                    try
                    {
                        btnSpeakTarget.IsEnabled = CanSpeakTarget;

                        if (!_isSwaping)
                        {
                            UpdateRecents(value);
                            OnLanguagePairChanged();
                        }
                    }
                    catch
                    {
                    }

                    UpdateSwapButton();

                    if (targetLangCodeOld != null)
                        _analyticsService?.RecordEvent("Main screen", "List Language - Choice Language", GetChoiceLanguageInfo(selectTargetLanguage.QueryString));
                    AnalyticsInfo.Instance.language_to = TargetLanguage?.Name;
                }
            }
        }

        private void UpdateSwapButton()
        {
            // Swapping needs a concrete code on both sides; auto-detect or a missing language
            // disables it.
            btnSwap.IsEnabled = !string.IsNullOrWhiteSpace(SourceLanguage?.Code) &&
                                !string.IsNullOrWhiteSpace(TargetLanguage?.Code);
        }

        public string SourceLanguageSearchQuery
        {
            get => _sourceLanguageQueryString;
            set
            {
                // Plain backing fields with no change notification; nothing here reacts when the
                // query changes.
                if (_sourceLanguageQueryString != value)
                {
                    _sourceLanguageQueryString = value;
                }
            }
        }

        public string TargetLanguageSearchQuery
        {
            get => _targetLanguageQueryString;
            set
            {
                if (_targetLanguageQueryString != value)
                {
                    _targetLanguageQueryString = value;
                }
            }
        }

        public string SourceText
        {
            get
            {
                return (string)GetValue(SourceTextProperty);
            }
            set
            {
                // Text is trimmed before comparison, so "  hi \n" is stored as "hi" and setting it
                // again with other surrounding whitespace is a no-op.
                if (value != null)
                    value = value.Trim();

                if (value != SourceText)
                {
                    SetValue(SourceTextProperty, value);
                    // The clear button is shown only when there is text; the tool buttons are then
                    // re-evaluated because the Can* checks depend on the text.
                    btnClearSource.Visibility = string.IsNullOrEmpty(SourceText)
                        ? Visibility.Collapsed
                        : Visibility.Visible;

					try
					{
					    btnSpeakSource.IsEnabled = CanSpeakSource;
                        btnRecognizeSpeech.IsEnabled = btnAudioFile.IsEnabled = CanRecognizeSpeech;
                        btnPhoto.IsEnabled = CanRecognizeImage;
                        btnOpenSite.IsEnabled = CanTranslateWeb;
                        btnDocument.IsEnabled = CanTranslateDocument;
					}
					catch
					{
					}
                }
            }
        }

        public string TargetText
        {
            get
            {
                return (string)GetValue(TargetTextProperty);
            }
            set
            {
                if (value != null)
                    value = value.Trim();

                // The buttons below are refreshed on every assignment, even when the trimmed value
                // is unchanged.
                if (value != TargetText)
                    SetValue(TargetTextProperty, value);

                try
                {
                    btnSpeakTarget.IsEnabled = CanSpeakTarget;
                    UpdateTargetButtons();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Strips a trailing transliteration from the target text. The first Run tagged
        /// TRANSLITERATION_TAG in each paragraph is taken, and a later paragraph overrides an
        /// earlier one; the text is cut at the last occurrence of that run's text. Example:
        /// TargetText "abc xyz" with transliteration "xyz" gives index 4 and returns "abc ".
        /// </summary>
        public string TargetTextWithoutTransliteration
        {
            get
            {
                if (string.IsNullOrWhiteSpace(TargetText))
                    return TargetText;

                string res = string.Empty;

                try
                {
                    string transliteration = string.Empty;

                    var flowDocument = rtbTarget.Document;
                    foreach (var block in flowDocument.Blocks)
                    {
                        if (block is Paragraph p)
                        {
                            foreach (var inline in p.Inlines)
                            {
                                if (inline is Run r && r.Tag?.ToString() == TRANSLITERATION_TAG)
                                {
                                    transliteration = r.Text;
                                    break;
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(transliteration))
                    {
                        int ind = TargetText.LastIndexOf(transliteration);
                        res = TargetText.Substring(0, ind);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex.Message, ex);
                }

                // If the cut leaves only whitespace, for example when the transliteration starts
                // the text, the full target text is returned instead.
                if (string.IsNullOrWhiteSpace(res))
                {
                    res = TargetText;
                }

                return res;
            }
        }

        public Languages Languages
        {
            get
            {
                return _languages;
            }
        }

        public Languages AllLanguages
        {
            get
            {
                return _allLanguages;
            }
        }

        /// <summary>
        /// Each Can* check needs both content and a language flag; a null language or a blank text
        /// gives false.
        /// </summary>
        public bool CanSpeakSource
        {
            get
            {
                bool can = !string.IsNullOrWhiteSpace(SourceText) && SourceLanguage != null && SourceLanguage.CanProduceVoice;
                return can;
            }
        }

        public bool CanSpeakTarget
        {
            get
            {
                bool can = !string.IsNullOrWhiteSpace(TargetText) && TargetLanguage != null && TargetLanguage.CanProduceVoice;
                return can;
            }
        }

        public bool CanBePaste
        {
            get
            {
                // Checks the clipboard on each read, so callers get the current state rather than
                // a cached one.
                bool canPaste = System.Windows.Clipboard.ContainsText();
                return canPaste;
            }
        }

        public bool CanRecognizeSpeech
        {
            get
            {
                bool can = SourceLanguage != null && SourceLanguage.CanRecognizeSpeech;
                return can;
            }
        }

        public bool CanRecognizeImage
        {
            get
            {
                bool can = SourceLanguage != null && SourceLanguage.CanRecognizeImage;
                return can;
            }
        }

        public bool CanTranslateWeb
        {
            get
            {
                bool can = SourceLanguage != null && SourceLanguage.CanTranslateWeb;
                return can;
            }
        }

        public bool CanTranslateDocument
        {
            get
            {
                bool can = SourceLanguage != null && SourceLanguage.CanTranslateDocument;
                return can;
            }
        }

        private readonly char[] _spaceCharArr = { ' ' };
        private readonly char[] _trimCharArr = { ' ', '\r', '\n', '\t', '.', ',', ':', '?', '!', '(', ')', '\'', '\"', ';' };

        /// <summary>
        /// Display name of the recently used group, shared by all instances and reset on each UI
        /// language change.
        /// </summary>
        public static string RECENT_GROUP_NAME { get; private set; }

        public BackensterConfig BackensterConfig
        {
            get
            {
                return _backensterConfig;
            }
        }
        #endregion Public properties'


        private string[] _posLangs = new string[0];

        /// <summary>
        /// Extensions are listed in lower case with the dot, matching Path.GetExtension after
        /// ToLowerInvariant in MainWindow_Drop.
        /// </summary>
        private string[] _supportedOnlineFormats = new string[]
        {
            ".docx",
            ".pdf",
            ".rtf",
            ".txt",
            ".doc",
            ".xls",
            ".xlsx",
            ".odt",
            ".ods",
            ".html",
            ".bmp",
            ".jpg",
            ".png",
            ".wav",
            ".mp3"
        };

        /// <summary>
        /// The offline set keeps only the four document formats plus the image and audio formats,
        /// so .doc, spreadsheets, .odt, .ods and .html require the online service.
        /// </summary>
        private string[] _supportedOfflineFormats = new string[]
        {
            ".docx",
            ".pdf",
            ".rtf",
            ".txt",
            ".bmp",
            ".jpg",
            ".png",
            ".wav",
            ".mp3"
        };

        #region Properties from XAML layout
        /// <summary>
        /// HeaderSize, FooterSize and SideWidth are plain stored values with defaults 1, 1 and 3;
        /// setting them raises no notification.
        /// </summary>
        public double HeaderSize
        {
            get
            {
                return _headerSize;
            }
            set
            {
                _headerSize = value;
            }
        }

        public double FooterSize
        {
            get
            {
                return _footerSize;
            }
            set
            {
                _footerSize = value;
            }
        }

        public double SideWidth
        {
            get
            {
                return _sideWidth;
            }
            set
            {
                _sideWidth = value;
            }
        }

        /// <summary>
        /// Read by GlobalTextCaptured on the dispatcher to decide whether a capture resets the
        /// source language to auto-detect.
        /// </summary>
        public bool GlobalTextAutodetect
        {
            get
            {
                return _globalTextAutodetect;
            }
            set
            {
                _globalTextAutodetect = value;
            }
        }

        public bool IsSyncBookmarks
        {
            get
            {
                // A missing or unparsable setting leaves the out value false, so syncing is off
                // unless the stored text parses as true, such as "True" or "true".
                bool.TryParse(SettingsHelper.GetSetting("syncBookmarks"), out bool isSyncBookmarks);

                return isSyncBookmarks;
            }
        }

        /// <summary>
        /// Holds the last Normal or Maximized state recorded by MainWindow_StateChanged, never
        /// Minimized.
        /// </summary>
        public WindowState LastVisibleState
        {
            get
            {
                return _lastVisibleState;
            }
            set
            {
                _lastVisibleState = value;
            }
        }
        #endregion Properties from XAML layout

        #region Image
        /// <summary>
        /// Path of the last image opened by drag-and-drop; it starts empty and is set before
        /// OpenImage is called.
        /// </summary>
        private string _currentImageFileName = "";
        #endregion
    }
}
